using NorreRo.Plugin;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// The texts of a product or category in one other language. Where a text is left
/// blank, the base language's text stays in place.
/// </summary>
public sealed record Translation(
    string Title, string Summary, string Description, string SeoTitle, string SeoDescription)
{
    /// <summary>Whether there is anything here that has to be saved at all.</summary>
    public bool IsEmpty =>
        Title.Trim().Length + Summary.Trim().Length + Description.Trim().Length
        + SeoTitle.Trim().Length + SeoDescription.Trim().Length == 0;
}
