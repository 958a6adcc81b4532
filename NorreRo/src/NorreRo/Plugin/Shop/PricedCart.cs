using System.Collections.Generic;
using System.Linq;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// The repriced, stock-applied cart: priced lines + tax + notes + whether anything changed. Drives the modal, the checkout summary, and the order, so all three agree exactly.
/// </summary>
internal sealed record PricedCart(
	IReadOnlyList<PricedLine> Lines,
	long SubtotalCents,
	long LineTaxCents,
	bool NeedsShipping,
	int WeightGrams,
	IReadOnlyList<string> Notes,
	bool Changed)
{
	/// <summary>Total quantity across all lines.</summary>
	public int Count => Lines.Sum(l => l.Qty);
	/// <summary>True if any line contains a digital product.</summary>
	public bool HasDigital => Lines.Any(l => l.Product.IsDigital);
	/// <summary>True if some physical, pickup-only line (so it can't be shipped for now).</summary>
	public bool PickupOnly => Lines.Any(l => !l.Product.IsDigital && l.Product.PickupOnly);

	/// <summary>Tax note shown with the totals, or "" when none.</summary>
	public string TaxNote { get; init; } = "";
	/// <summary>Tax details applied to shipping.</summary>
	public ShipTax ShipTax { get; init; }

	/// <summary>Coupon discount, in cents (0 when no valid code is applied).</summary>
	public long DiscountCents { get; init; }
	/// <summary>The coupon code in effect, or "" when none.</summary>
	public string CouponCode { get; init; } = "";
	/// <summary>True when a code is applied that grants free shipping.</summary>
	public bool FreeShipping { get; init; }
	/// <summary>Goods due from the guest: subtotal less the coupon discount.</summary>
	public long GoodsCents => SubtotalCents - DiscountCents;
}
