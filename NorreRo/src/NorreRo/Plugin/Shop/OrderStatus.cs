/*
 * Defines the text codes for order statuses and a fixed table of allowed status changes. Any pair
 * not listed is refused, including a status moved to itself or an unknown string. Matching is
 * exact and case-sensitive, so stored values must equal these constants. A cancelled order can
 * still become paid.
 */
namespace NorreRo.Plugin.Shop;

// The statuses an order moves through. Stored as text, never as an enum index, so an
// upgrade never reinterprets existing rows.
internal static class OrderStatus
{
    public const string AwaitingPayment = "awaiting_payment";
    public const string Paid = "paid";
    public const string Shipped = "shipped";
    public const string Completed = "completed";
    public const string Cancelled = "cancelled";
    public const string Refunded = "refunded";

    /// <summary>
    /// Holds each status exactly once, from awaiting payment through to refunded.
    /// </summary>
    public static readonly string[] All =
        [AwaitingPayment, Paid, Shipped, Completed, Cancelled, Refunded];

    /// <summary>Which transitions the admin UI may offer. Refunded is terminal.</summary>
    public static bool CanMove(string from, string to) => (from, to) switch
    {
        ("awaiting_payment", "paid") => true,
        ("awaiting_payment", "cancelled") => true,
        ("cancelled", "paid") => true,   // pays arrive late (Stripe redirect lost)
        ("paid", "shipped") => true,
        ("paid", "completed") => true,
        ("paid", "refunded") => true,
        ("shipped", "completed") => true,
        ("shipped", "refunded") => true,
        ("completed", "refunded") => true,
        _ => false
    };

    /// <summary>Paid (or beyond) - the order has passed the money.</summary>
    public static bool IsPaid(string status) => status is Paid or Shipped or Completed;
}
