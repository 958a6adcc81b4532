namespace NorreRo.Plugin.Shop;

/// <summary>
/// Filter / sort / page inputs for product listing.
/// </summary>
internal sealed record ProductQuery
{
    /// <summary>Recognised sort keys; empty means no explicit sort.</summary>
    public static readonly string[] Sorts = ["", "new", "price_asc", "price_desc", "name"];

    /// <summary>
    /// True (default) excludes inactive products (drafts); false
    /// admits them.
    /// </summary>
    public bool ActiveOnly { get; init; } = true;

    /// <summary>Category slug to filter by.</summary>
    public string Category { get; init; }

    /// <summary>Brand values to filter by.</summary>
    public IReadOnlyCollection<string> Brands { get; init; }

    /// <summary>Tag slug or name to filter by.</summary>
    public string Tag { get; init; }

    /// <summary>Free-text search term.</summary>
    public string Search { get; init; }

    /// <summary>Where the search term looks; defaults to "text".</summary>
    public string SearchIn { get; init; } = "text";

    /// <summary>Field tokens that narrow the search.</summary>
    public IReadOnlyCollection<string> SearchFields { get; init; }

    /// <summary>Show only products flagged as featured.</summary>
    public bool FeaturedOnly { get; init; }

    /// <summary>Show only products carrying a sale price.</summary>
    public bool OnSaleOnly { get; init; }

    /// <summary>Price floor in cents; null for no floor.</summary>
    public long? MinCents { get; init; }

    /// <summary>Price ceiling in cents; null for none.</summary>
    public long? MaxCents { get; init; }

    /// <summary>Explicit product ids to list.</summary>
    public IReadOnlyCollection<long> Ids { get; init; }

    /// <summary>A product id to leave out.</summary>
    public long ExceptId { get; init; }

    /// <summary>
    /// One of <see cref="Sorts"/>; empty for no explicit sort.
    /// </summary>
    public string Sort { get; init; } = "";

    /// <summary>Rows skipped after sort (paging).</summary>
    public int Skip { get; init; }

    /// <summary>Rows taken after sort (paging).</summary>
    public int Take { get; init; }

    /// <summary>Returns the sort when it is one of <see cref="Sorts"/>,
    /// otherwise empty.</summary>
    public static string NormaliseSort(string? s)
        => Sorts.Contains(s ?? "") ? s ?? "" : "";
}
