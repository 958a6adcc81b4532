/*
 * Models a consumer's withdrawal request. Its public number is computed from Id and CreatedUtc on
 * every read rather than stored, so both must be set before the number is shown. The items are
 * kept twice: as JSON so credit note lines can be rebuilt, and as flat text for mail and display.
 * Properties are init-only, so a changed record is a new copy. Status starts as received, and both
 * timestamps default to the current UTC time when the record is built.
 */
using System.Globalization;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// A consumer's request to withdraw from a purchase.
/// </summary>
internal sealed record Withdrawal
{
    /// <summary>
    /// Derived rather than generated independently, so the number printed at the top of the
    /// response form and the one on the record can never disagree about which request they
    /// mean.
    /// </summary>
    public string Number => NumberOf(Id, CreatedUtc);

    /// <summary>
    /// The number formed from the two things that determine it.
    /// </summary>
    public static string NumberOf(long id, DateTime at) =>
        "WR-" + at.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-" +
        id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Number reads this on every access. If Id is left at its default of 0, the number ends in
    /// "-0".
    /// </summary>
    public long Id { get; init; }
    public long OrderId { get; init; }
    /// <summary>
    /// Carried from the order, so the number a consumer was given at checkout is the one on
    /// every refund made against the request and the one printed on any credit note that
    /// results, rather than a second identifier nobody is ever told. Empty for a request this
    /// host could not match to an order.
    /// </summary>
    public string OrderNumber { get; init; } = "";
    public long MemberId { get; init; }
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    /// <summary>What was bought, in full, as a JSON array of <see cref="Cart.Item"/> so a credit
    /// note can rebuild its lines later without a second table that would need upkeeping.</summary>
    public string ItemsJson { get; init; } = "[]";
    /// <summary>The same lines flattened to text, because that is what gets mailed and shown to
    /// the trader and round-tripping JSON through every consumer of it is not worth the saving.</summary>
    public string ItemsText { get; init; } = "";
    public string What { get; init; } = "";
    public string Message { get; init; } = "";
    /// <summary>
    /// Status is free text, not an enum, so every reader and writer must agree on its spellings.
    /// Every new request starts as received.
    /// </summary>
    public string Status { get; init; } = "received";
    /// <summary>Why a request was refused, shown to the customer. Empty unless that happened,
    /// because Article 11 makes refusal harder rather than impossible and a consumer is owed
    /// the reasoning or they have lost the only practical means they had of overturning it.</summary>
    public string Note { get; init; } = "";
    /// <summary>
    /// This supplies the date part of Number, formatted as yyyyMMdd with the invariant culture. The
    /// value's Kind is never consulted, so its own calendar day is used as it stands.
    /// </summary>
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// This default comes from a separate DateTime.UtcNow call, so it can differ slightly from
    /// CreatedUtc on a new record.
    /// </summary>
    public DateTime UpdatedUtc { get; init; } = DateTime.UtcNow;
}
