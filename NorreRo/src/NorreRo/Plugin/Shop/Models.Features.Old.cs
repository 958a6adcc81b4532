namespace NorreRo.Plugin.Shop;

// Older positional copies of Coupon, Variant and ShopAttribute, moved here from Models.Features.cs;
// Coupons.cs, Variant.cs and Attributes.cs hold the copies in use (README, "Left out of the build").

// ---------------------------------------------------------------------------
// Coupon
// ---------------------------------------------------------------------------
public sealed record Coupon(
    long Id,
    string Code,
    int DiscountKind,
    long DiscountValue,
    System.DateTime ValidFromUtc,
    System.DateTime ValidToUtc,
    int UsageLimit,
    int UsedCount,
    long MinOrderCents,
    bool Active,
    int Sort);

// ---------------------------------------------------------------------------
// Variant
// ---------------------------------------------------------------------------
public sealed record Variant(
    long Id,
    long ProductId,
    string Sku,
    string? OptionsJson,
    long PriceCents,
    long CompareCents,
    int TaxBp,
    bool TrackStock,
    long Stock,
    int WeightGrams,
    string? PhotoPath,
    int Sort);

// ---------------------------------------------------------------------------
// Attribute (reusable shop attribute)
// ---------------------------------------------------------------------------
public sealed record ShopAttribute(
    long Id, string Slug, string Name, string ValueType, string? UnitLabel, int Sort);
