/*
 * Names the product fields the storefront search can cover and turns a comma-separated setting
 * into a list of them. Legacy maps older search_in values to fixed field sets.
 */
namespace NorreRo.Plugin.Shop;

// The product fields the storefront search can look in.
internal static class ShopSearchFields
{
    public const string Sku = "sku";
    public const string Summary = "summary";
    public const string Description = "description";
    public const string Tags = "tags";
    public const string Category = "category";
    public const string Brand = "brand";
    public const string Attributes = "attributes";

    public static readonly string[] All =
        [Sku, Summary, Description, Tags, Category, Brand, Attributes];

    /// <summary>The untouched setting: what the storefront has always searched.</summary>
    public const string Default = "sku,summary,tags,category,brand";

    // Order follows All, whatever order the operator listed.
    public static List<string> Parse(string? value)
    {
        // Entries are trimmed and empty ones dropped, so "tags, sku,," yields sku and tags.
        var have = (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Keeps only known names, matched exactly and case-sensitively, and ignores repeats, so
        // "sku,SKU,sku,brand" gives [sku, brand]. An empty value, or one with only unknown names,
        // gives an empty list rather than Default.
        return All.Where(f => have.Contains(f, StringComparer.Ordinal)).ToList();
    }

    /// <summary>
    /// The pre-setting search_in names, so ?q=&amp;search_in= links already in the
    /// wild and the admin filter keep meaning what they meant. Unknown values
    /// fall through to the default.
    /// </summary>
    public static IReadOnlyCollection<string> Legacy(string? searchIn) => searchIn switch
    {
        "title" => [Sku],
        "all" => [Sku, Summary, Description, Tags],
        _ => Parse(Default)
    };
}
