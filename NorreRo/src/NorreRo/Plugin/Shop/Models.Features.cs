/*
 * Holds two immutable data records, a brand and a category, whose properties are set only by
 * object initializers or with-expressions. Unset text properties default to empty strings rather
 * than null.
 */
namespace NorreRo.Plugin.Shop;

// ---------------------------------------------------------------------------
// Brand
// ---------------------------------------------------------------------------
public sealed record Brand
{
    public long Id { get; init; }
    public string Slug { get; init; } = "";
    public string Name { get; init; } = "";
    public string Logo { get; init; } = "";
    public string Image { get; init; } = "";
    public string Summary { get; init; } = "";
    public string DetailsHtml { get; init; } = "";
    public string Website { get; init; } = "";
    public string SeoTitle { get; init; } = "";
    public string SeoDescription { get; init; } = "";
    public bool Featured { get; init; }
    public string Badge { get; init; } = "";
    /// <summary>
    /// Defaults to true, so a brand built without setting this flag is active.
    /// </summary>
    public bool Active { get; init; } = true;
    public int Sort { get; init; }
    /// <summary>
    /// Stamped with the current UTC time when an instance is created, unless an initializer sets
    /// it; a with-expression copies the existing value rather than restamping it.
    /// </summary>
    public DateTime UpdatedUtc { get; init; } = DateTime.UtcNow;
}

// ---------------------------------------------------------------------------
// Category
// ---------------------------------------------------------------------------
public sealed record Category
{
    public long Id { get; init; }
    public string Slug { get; init; } = "";
    public string Name { get; init; } = "";
    public int Sort { get; init; }
    /// <summary>
    /// Defaults to 0 when unset; only the number is stored, not a reference to another record.
    /// </summary>
    public long ParentId { get; init; }
    public string Image { get; init; } = "";
    public string Description { get; init; } = "";
    public string Tags { get; init; } = "";
    public string Rule { get; init; } = "";
}

