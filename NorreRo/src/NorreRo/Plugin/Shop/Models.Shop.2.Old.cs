using System;

namespace NorreRo.Plugin.Shop;

// An older positional copy of Product, moved here from Models.Shop.2.cs; Product.cs holds the copy in use
// (README, "Left out of the build").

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
