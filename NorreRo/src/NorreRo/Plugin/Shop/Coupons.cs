/*
 * Defines the allowed coupon kinds and the discount-code record, with helpers that force free text
 * into a known form. An unrecognised kind becomes percent, and a typed code is trimmed,
 * upper-cased and stripped, so " summer sale-10 " becomes "SUMMERSALE-10".
 */
using System.Linq;

namespace NorreRo.Plugin.Shop;

// How a coupon knocks money off an order.
internal static class CouponKind
{
    public const string Percent  = "percent";
    public const string Fixed    = "fixed";
    public const string Shipping = "shipping";

    /// <summary>
    /// Normalise checks against this array, so a new kind must also be added here or it will be
    /// turned into Percent.
    /// </summary>
    public static readonly string[] All = [Percent, Fixed, Shipping];

    /// <summary>
    /// Matching is ordinal and case-sensitive, so null, empty, "Fixed" or any unknown value falls
    /// back to Percent. The k! is reached only when k matched a listed kind, so it isn't null
    /// there.
    /// </summary>
    public static string Normalise(string? k) => All.Contains(k ?? "") ? k! : Percent;
}

// A discount code.
internal sealed record Coupon
{
    public long Id { get; init; }
    public string Code { get; init; } = "";
    public string Kind { get; init; } = CouponKind.Percent;

    /// <summary>Bps for Percent, cents for Fixed; Shipping ignores it.</summary>
    public long Value { get; init; }

    public long MinOrderCents { get; init; }
    public int MaxUses { get; init; }         // 0 = unlimited
    public int Used { get; init; }

    /// <summary>One redemption per distinct Customer on the order.</summary>
    public bool OncePerCustomer { get; init; }

    public DateTime? StartsUtc { get; init; }
    public DateTime? ExpiresUtc { get; init; }

    /// <summary>Bare category name, no "category/" prefix. Empty = everything.</summary>
    public string Category { get; init; } = "";

    public bool Active { get; init; } = true;
    public string Note { get; init; } = "";      // admin's memory of why they made it
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Trims, upper-cases, keeps only ASCII letters, digits, '-' and '_',
    /// and caps the result at 32 characters. Codes are typed on phones and read
    /// off paper.</summary>
    public static string NormaliseCode(string? code)
        => new((code ?? "").Trim().ToUpperInvariant().Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').Take(32).ToArray());
}
