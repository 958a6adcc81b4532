using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// One priced cart line. <see cref="Product"/> is the variant's parent (for the title and physical flag); <see cref="Variant"/> is null for the base product.
/// </summary>
internal sealed record PricedLine(Product Product, Variant? Variant, int Qty, long UnitCents, long LineCents, int TaxBp, long TaxCents, long DiscountCents = 0)
{
	/// <summary>Amount actually charged for this line: the gross line total minus any coupon discount.</summary>
	public long NetOfDiscountCents => LineCents - DiscountCents;
	/// <summary>Parent product title.</summary>
	public string Title => Product.Title;
	/// <summary>The variant's own name, or "" for a base product.</summary>
	public string VariantTitle => Variant?.Name ?? "";
	/// <summary>"Title – Variant" for the cart/order/email; just the title when there is no variant.</summary>
	public string DisplayTitle => VariantTitle.Length == 0 ? Title : Title + " – " + VariantTitle;
}
