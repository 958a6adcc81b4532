/*
 * Carries one attached file's metadata as an immutable record; ProductId links it to its product.
 */
namespace NorreRo.Plugin.Shop;

/// <summary>
/// Metadata row for a file attached to a product. StorageName is the
/// physical filename; FileName is the name shown to users.
/// </summary>
internal sealed record ProductFile
{
    public long Id { get; init; }
    public long ProductId { get; init; }
    /// <summary>
    /// Both names default to empty rather than null.
    /// </summary>
    public string FileName { get; init; } = "";
    public string StorageName { get; init; } = "";
    public long Size { get; init; }
    public int Sort { get; init; }
}
