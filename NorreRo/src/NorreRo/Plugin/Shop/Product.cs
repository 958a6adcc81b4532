/*
 * Holds one shop product as an immutable record whose defaults are empty strings, empty JSON
 * arrays, physical kind and active. Prices are whole cents, and the sale state and saving
 * percentage are derived from the price and compare price rather than stored.
 */
namespace NorreRo.Plugin.Shop;

internal sealed record Product
{
    public long Id { get; init; }
    public string Slug { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public string DescriptionHtml { get; init; } = "";
    public string Image { get; init; } = "";
    public string GalleryJson { get; init; } = "[]";
    public string VariantOptions { get; init; } = "[]";
    public string Kind { get; init; } = ProductKind.Physical;

    /// <summary>
    /// This is an exact, case-sensitive match on the raw Kind, which isn't passed through
    /// ProductKind.Normalise here, so "Digital" reads as not digital.
    /// </summary>
    public bool IsDigital => Kind == ProductKind.Digital;
    public long PriceCents { get; init; }
    public long CompareCents { get; init; }
    public int TaxBp { get; init; } = 1900;
    public string Sku { get; init; } = "";
    public string Gtin { get; init; } = "";
    public bool TrackStock { get; init; }
    public long Stock { get; init; }
    public int WeightGrams { get; init; }
    public string Category { get; init; } = "";
    // Comma-separated extra categories so one product shows under several.
    public string ExtraCategories { get; init; } = "";
    public string SeoTitle { get; init; } = "";
    public string SeoDescription { get; init; } = "";
    public string Tags { get; init; } = "";
    public bool Featured { get; init; }
    // Cap on one order so a drop or a scalper cannot take the whole stock.
    public int MaxPerOrder { get; init; }
    public bool PickupOnly { get; init; }
    public string Brand { get; init; } = "";
    public string ImageFocus { get; init; } = "";
    public bool Active { get; init; } = true;
    public int Sort { get; init; }
    /// <summary>
    /// Each new instance stamps the current time, but a with-expression copy keeps the original's
    /// values.
    /// </summary>
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// A compare price of zero never counts, because it must exceed a non-negative price.
    /// </summary>
    public bool OnSale => CompareCents > PriceCents && PriceCents >= 0;

    /// <summary>
    /// OnSale guarantees CompareCents is positive, so this cannot divide by zero. Integer division
    /// truncates, so 2500 and 1999 give 501*100/2500 = 20.
    /// </summary>
    public int SavePercent => OnSale
        ? (int)((CompareCents - PriceCents) * 100 / CompareCents)
        : 0;
}
