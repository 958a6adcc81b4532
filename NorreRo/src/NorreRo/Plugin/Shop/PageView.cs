/*
 * Describes one storefront page for ShopPageHost.RunAsync, which either returns Early as it is or
 * renders the page from these values.
 */
namespace NorreRo.Plugin.Shop;

/// One storefront page: title, description, layout values, fallback markup and response options.
internal sealed record PageView(
    PluginResult? Early,
    string Title,
    string? Description,
    Dictionary<string, string> Values,
    string Fallback
)
{
    public PluginResult? Early { get; init; } = Early;
    public string Title { get; init; } = Title;
    public string? Description { get; init; } = Description;
    public Dictionary<string, string> Values { get; init; } = Values;
    public string Fallback { get; init; } = Fallback;

    /// <summary>
    /// Appended after whichever markup is chosen, rendered layout or Fallback; it is empty by
    /// default, so nothing is added unless set.
    /// </summary>
    public string Tail { get; init; } = "";
    public bool NoIndex { get; init; }
    /// <summary>
    /// Passed through as the response status; it is 200 unless a caller sets it.
    /// </summary>
    public int Status { get; init; } = 200;
    public IReadOnlyList<KeyValuePair<string, string>>? Meta { get; init; }

    /// A view that returns an already computed result instead of rendering a page.
    public static PageView Done(PluginResult answer) => new(answer, "", null, [], "");
}
