/*
 * Builds the shop's page paths and catalogue links. Slugs and query values are URL-escaped.
 * Catalog adds filters, tag, search, sort and page as a query string.
 */
namespace NorreRo.Plugin.Shop;

/// <summary>
/// Adressen der Shop-Seiten: Kategorien, Marken, Artikel und Katalog-Links.
/// </summary>
internal static class ShopUrls
{
    public const string Root = "/shop";
    public const string CategoriesPage = "/shop/categories";
    public const string TagsPage = "/shop/tags";
    public const string BrandsPage = "/shop/brands";

    /// <summary>
    /// Brand and product paths hang under Root, while categories use CategoriesPage.
    /// </summary>
    public static string Category(string slug) => CategoriesPage + "/" + Uri.EscapeDataString(slug);
    public static string Brand(string slug) => Root + "/brands/" + Uri.EscapeDataString(slug);
    public static string Product(string slug) => Root + "/" + Uri.EscapeDataString(slug);

    // Kommas bleiben unescaped, damit Listen im Link lesbar bleiben.
    private static string V(string value) => Uri.EscapeDataString(value).Replace("%2C", ",");

    /// <summary>
    /// Link einer Katalogansicht mit Filtern, Tag, Suche, Sortierung und Seite.
    /// <paramref name="cat"/> leer = Shop-Startseite.
    /// </summary>
    public static string Catalog(
        string cat, string tag = "", string q = "", string sort = "",
        int page = 1, IEnumerable<KeyValuePair<string, string>>? extra = null)
    {
        // Parameter order is fixed: extra filters in the given order, then tag, q, sort and page.
        List<string> qs = [];
        foreach (var f in extra ?? [])
            qs.Add(Uri.EscapeDataString(f.Key) + "=" + V(f.Value));
        if (tag.Length > 0) qs.Add("tag=" + V(tag));
        // Search and sort escape commas too; only filter and tag values keep them readable.
        if (q.Length > 0) qs.Add("q=" + Uri.EscapeDataString(q));
        if (sort.Length > 0) qs.Add("sort=" + Uri.EscapeDataString(sort));
        // Page 1 and below is left out. Example: Catalog("shoes", tag: "red,blue", page: 2) gives
        // "/shop/categories/shoes?tag=red,blue&page=2".
        if (page > 1) qs.Add("page=" + page.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var u = cat.Length > 0 ? Category(cat) : Root;
        // Without parameters the bare path is returned, with no trailing '?'.
        return qs.Count == 0 ? u : u + "?" + string.Join("&", qs);
    }
}
