/*
 * Holds one variant row as an immutable record: its properties are init-only, so edits go through
 * a with-expression copy, and equality compares every field.
 */
namespace NorreRo.Plugin.Shop;

/// <summary>
/// A product variant (SKU row). <c>image</c> names a product file.
/// </summary>
internal sealed record Variant
{
    public string Image { get; init; } = "";
    public long Id { get; init; }
    public long ProductId { get; init; }
    public string Name { get; init; } = "";
    public string Sku { get; init; } = "";
    public string Gtin { get; init; } = "";
    public long PriceDeltaCents { get; init; }
    public bool TrackStock { get; init; }
    public long Stock { get; init; }
    /// <summary>
    /// Unset, a variant counts as active.
    /// </summary>
    public bool Active { get; init; } = true;
    public int Sort { get; init; }
}
