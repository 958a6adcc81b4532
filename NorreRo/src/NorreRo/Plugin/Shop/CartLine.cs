namespace NorreRo.Plugin.Shop;

/// <summary>One line of a stored cart: the product, its variant (0 for none) and how many.</summary>
internal sealed record CartLine(long ProductId, long VariantId, int Qty);
