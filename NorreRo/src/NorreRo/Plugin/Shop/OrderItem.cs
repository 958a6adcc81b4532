/*
 * Stores one purchased order line as init-only values for quantity, unit price, tax and discount
 * share. Its two computed properties build the line's net total and its display title from those
 * values.
 */
using System.Linq;
using System.Text.Json;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

// One line of an order: what was bought, at what price, plus a snapshot of
// the tax on it.
internal sealed record OrderItem
{
    public long Id { get; init; }
    public long OrderId { get; init; }
    public long ProductId { get; init; }
    public long VariantId { get; init; }
    public string Title { get; init; } = "";
    public string VariantTitle { get; init; } = "";
    public string Sku { get; init; } = "";
    /// <summary>
    /// Defaults to the physical catalog kind when no kind is set.
    /// </summary>
    public string Kind { get; init; } = ProductKind.Physical;
    public int Qty { get; init; }
    public long UnitCents { get; init; }
    public int TaxBp { get; init; }
    public long TaxCents { get; init; }
    /// <summary>
    /// NetOfDiscountCents subtracts DiscountCents from this value, so a 1500 line with a 300
    /// discount share nets 1200.
    /// </summary>
    public long LineCents { get; init; }

    /// <summary>This line's share of the order discount (cents). Subtracted
    /// from LineCents.</summary>
    public long DiscountCents { get; init; }

    /// <summary>What this line actually totals once its coupon discount is
    /// taken off.</summary>
    public long NetOfDiscountCents => LineCents - DiscountCents;

    /// <summary>"Kettle" when there's no variant, "Kettle – Steel" when there is.</summary>
    public string DisplayTitle => VariantTitle.Length != 0 ? Title + " – " + VariantTitle : Title;
}
