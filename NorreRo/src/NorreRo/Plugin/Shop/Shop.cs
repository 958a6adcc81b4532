/*
 * Plain records that carry checkout data between steps: the submitted form, a cart priced together
 * with its coupon result and shipping choices, the outcome of placing an order, and an exception
 * naming a sold-out item.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreRo;
using NorreRo.Plugin;

namespace NorreRo.Plugin.Shop;

internal sealed record CheckoutForm
{
    public string Email { get; init; } = "";
    public string Name { get; init; } = "";
    public string Phone { get; init; } = "";
    public Address Billing { get; init; } = new();
    public Address Shipping { get; init; } = new();
    /// <summary>
    /// Defaults to true, unlike Terms and Waiver, which default to false when not set.
    /// </summary>
    public bool ShipToBilling { get; init; } = true;
    public long RateId { get; init; }
    public string PayMethod { get; init; } = "";
    public bool Terms { get; init; }
    public bool Waiver { get; init; }
    public string Note { get; init; } = "";
    public string Coupon { get; init; } = "";
    /// <summary>
    /// Nullable so that a missing total stays distinct from a total of zero cents.
    /// </summary>
    public long? SeenTotalCents { get; init; }
    public string CartToken { get; init; } = "";
}

internal sealed record PlaceResult(Order Order, string Error)
{
    /// <summary>
    /// Init-only and false unless set with an object initializer.
    /// </summary>
    public bool CartGone { get; init; }
}

internal sealed record PricedChain(PricedCart Cart, Coupon? Coupon, string? CouponProblem,
    IReadOnlyList<ShippingOption> Options, ShippingOption Chosen);

internal sealed class SoldOutException(string title) : Exception(title)
{
    /// <summary>
    /// Keeps the title passed to the constructor, which is also the exception message.
    /// </summary>
    public string Title { get; } = title;
}
