/*
 * Holds a shipping address as an init-only class and a product as a positional record whose
 * computed properties derive flags from its stored fields. Sale checks compare the compare-at
 * price with the current price, both in integer cents.
 */
using System;

namespace NorreRo.Plugin.Shop;

public sealed class Address
{
    public long? Id { get; init; }
    public string Name { get; init; } = "";
    public string Line1 { get; init; } = "";
    public string? Line2 { get; init; }
    public string City { get; init; } = "";
    public string? Region { get; init; }
    public string Postal { get; init; } = "";
    public string Country { get; init; } = "";
    public string? Phone { get; init; }
}

// ---------------------------------------------------------------------------
// Product
// ---------------------------------------------------------------------------
public sealed record Product(
    long Id,
    string Slug,
    string Title,
    string Summary,
    string DescriptionHtml,
    string Image,
    string GalleryJson,
    string VariantOptions,
    // Physical / digital / recurring.
    string Kind,
    // All amounts are integer minor-units (cents) to avoid float rounding.
    long PriceCents,
    long CompareCents,      // 0 if not on sale
    int TaxBp,              // tax rate as basis-points
    string Sku,
    string Gtin,
    bool TrackStock,
    long Stock,
    int WeightGrams,
    string Category,
    string ExtraCategories,
    string SeoTitle,
    string SeoDescription,
    string Tags,
    bool Featured,
    int MaxPerOrder,
    bool PickupOnly,
    string Brand,
    string ImageFocus,
    bool Active,
    int Sort,
    DateTime CreatedUtc,
    DateTime UpdatedUtc)
{
    /// <summary>
    /// Matches only the exact lowercase string "digital", so any other casing counts as not
    /// digital.
    /// </summary>
    public bool IsDigital => Kind == "digital";
    public bool OnSale => CompareCents > PriceCents;
    /// <summary>
    /// Rounds the discount share of CompareCents to a whole percent, e.g. 2000 and 1500 give 25,
    /// while 800 and 700 give 12.5, which rounds to even as 12; the guard returns 0 otherwise and
    /// prevents dividing by zero.
    /// </summary>
    public int SavePercent => (CompareCents > 0 && PriceCents < CompareCents)
        ? (int)Math.Round((CompareCents - PriceCents) * 100.0 / CompareCents)
        : 0;
}
