/*
 * Holds one shop order as an immutable record: properties are set only at creation, so a change
 * means copying it with a with-expression. Money amounts are whole cents in a long, timestamps are
 * UTC, and unset text fields default to the empty string. RefundableCents subtracts RefundedCents
 * from TotalCents and clamps at zero, so total 1000 with 1200 refunded gives 0.
 */
namespace NorreRo.Plugin.Shop;

/// <summary>
/// The order. Money is kept in integer cents.
/// </summary>
internal sealed record Order
{
    public long Id { get; init; }

    public string Number { get; init; } = "";

    /// <summary>
    /// Starts as "awaiting_payment" when not given; any other string is accepted here unchecked.
    /// </summary>
    public string Status { get; init; } = "awaiting_payment";

    /// <summary>Why it was cancelled or expired.</summary>
    public string CancelReason { get; init; } = "";

    /// <summary>The member who placed the order.</summary>
    public long MemberId { get; init; }

    public string Email { get; init; } = "";

    public string Name { get; init; } = "";

    /// <summary>"" = not provided.</summary>
    public string Phone { get; init; } = "";

    public Address Billing { get; init; } = new();

    public Address Shipping { get; init; } = new();

    /// <summary>Name snapshot, so later catalogue/config changes don't move history.</summary>
    public string ShippingMethod { get; init; } = "";

    /// <summary>
    /// Whole cents of Currency, so 19.99 is stored as 1999.
    /// </summary>
    public long SubtotalCents { get; init; }

    public long ShippingCents { get; init; }

    public long TaxCents { get; init; }

    /// <summary>
    /// Not computed from the other amounts in this record; RefundableCents is derived from it.
    /// </summary>
    public long TotalCents { get; init; }

    /// <summary>
    /// Running sum of refunds.
    /// </summary>
    public long RefundedCents { get; init; }

    public string Currency { get; init; } = "EUR";

    public string PaymentProvider { get; init; } = "";

    /// <summary>The provider's own reference.</summary>
    public string PaymentRef { get; init; } = "";

    public string PaymentIntent { get; init; } = "";

    /// <summary>
    /// Null when no payment time is recorded.
    /// </summary>
    public DateTime? PaidUtc { get; init; }

    public string AccessToken { get; init; } = "";

    /// <summary>The terms version accepted at checkout and its acceptance time.</summary>
    public string TermsVersion { get; init; } = "";

    public DateTime? TermsAcceptedUtc { get; init; }

    public bool WithdrawalWaiver { get; init; }

    public string Note { get; init; } = "";

    public string Tracking { get; init; } = "";

    public string Carrier { get; init; } = "";

    public string InvoiceNumber { get; init; } = "";

    /// <summary>What the site spoke at checkout — kept for the record.</summary>
    public string Locale { get; init; } = "de";

    public bool SmallBusiness { get; init; }

    /// <summary>The coupon discount taken off — for the record.</summary>
    public long DiscountCents { get; init; }

    /// <summary>The coupon code this order redeemed, if any.</summary>
    public string CouponCode { get; init; } = "";

    /// <summary>The tax statement printed for the order.</summary>
    public string TaxNote { get; init; } = "";

    /// <summary>-1 = unknown.</summary>
    public int ShippingTaxBp { get; init; } = -1;

    /// <summary>
    /// Null when no reservation deadline is set.
    /// </summary>
    public DateTime? ReservedUntilUtc { get; init; }

    /// <summary>
    /// Defaults to the time the record is built, in UTC.
    /// </summary>
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// A with-expression copy keeps the source's value rather than taking the current time.
    /// </summary>
    public DateTime UpdatedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>What may still be refunded.</summary>
    public long RefundableCents => Math.Max(0, TotalCents - RefundedCents);
}
