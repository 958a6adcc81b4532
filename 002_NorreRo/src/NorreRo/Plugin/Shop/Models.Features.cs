namespace NorreRo.Plugin.Shop;

// ---------------------------------------------------------------------------
// Brand
// ---------------------------------------------------------------------------
public sealed record Brand(
    long Id, string Slug, string Name, string? PhotoPath,
    string? Summary, string? DescriptionHtml, int Sort);

// ---------------------------------------------------------------------------
// Category
// ---------------------------------------------------------------------------
public sealed record Category(
    long Id, string Slug, string Name, string? PhotoPath,
    string? Summary, string? DescriptionHtml, int Sort);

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
