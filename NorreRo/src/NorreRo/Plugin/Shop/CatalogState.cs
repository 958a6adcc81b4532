/*
 * Holds the catalog's current filter state: category, tag, search text, sort, attribute filters,
 * price range and brands. It turns that state into query pairs for links and hidden inputs, so
 * following a link or submitting a form keeps the other active filters. Extra is the shared source
 * of brand, attribute and price pairs, and Url, WithBrands and Hidden all build on it. Its flags
 * let a caller leave out one kind of filter when a control supplies that value itself.
 */
using System.Text;
using NorreRo.Plugin.Abstractions;
using Ga = NorreRo.Plugin.Shop.ShopTheme.GallerySlider;

namespace NorreRo.Plugin.Shop;

internal sealed partial record CatalogState(string Cat, string Tag,
    string Q, string Sort, IReadOnlyList<AttributeFilter> Filters,
    long? PriceMin, long? PriceMax, IReadOnlyList<string>? Brands = null)
{
    /// <summary>Selected brands (possibly empty).</summary>
    public IReadOnlyList<string> BrandList => Brands ?? Array.Empty<string>();
    /// <summary>
    /// Prefix is used only by Action; Url and Hidden never add it.
    /// </summary>
    public string Prefix { get; init; } = "";

    /// <summary>Filter form's action page. In a widget, the search page (Prefix); in a category, the category page; outside, /shop.</summary>
    public string Action => Prefix + (Cat.Length > 0 ? ShopUrls.Category(Cat) : "/shop");

    /// <summary>Active tags (URL value; multiple when tags is set, otherwise a single one).</summary>
    public IReadOnlyList<string> TagList => ShopTags.Selection(Tag);

    /// <summary>
    /// Sort is left out, so a state with only a sort order still counts as unfiltered.
    /// </summary>
    public bool Filtered => Cat.Length > 0 || Tag.Length > 0 || Q.Length > 0
        || Filters.Count > 0 || HasPrice || BrandList.Count > 0;

    /// <summary>Additional pairs (brand + attributes + price), without the given attr.</summary>
    public List<KeyValuePair<string, string>> Extra(long? withoutAttr = null, bool attrs = true, bool price = true, bool brand = true)
    {
        // Filters whose attribute id equals withoutAttr are dropped. With null, none is dropped,
        // because no id equals null.
        var pairs = attrs
            ? ShopAttributes.ToQuery(Filters.Where(f => f.Attr.Id != withoutAttr).ToList())
            : [];
        if (brand && BrandList.Count > 0)
        {
            // The brand pair is put first, ahead of the attribute pairs, and the brands are joined
            // with commas, for example ["a","b"] gives brand=a,b.
            pairs.Insert(0, new KeyValuePair<string, string>("brand", string.Join(",", BrandList)));
        }

        if (price)
        {
            // Price pairs always come last.
            pairs.AddRange(ShopCatalogUi.PricePairs(PriceMin, PriceMax));
        }

        return pairs;
    }

    /// <summary>Catalog URL with the given changes.</summary>
    public string Url(string? tags = null, string? q = null, string? sort = null,
        IEnumerable<KeyValuePair<string, string>>? extra = null)
        => ShopUrls.Catalog(Cat, tags ?? Tag, q ?? Q, sort ?? Sort, 1, extra ?? Extra());

    /// <summary>Extra pairs of this state + the given brand instead of the currently selected ones.</summary>
    public List<KeyValuePair<string, string>> WithBrands(IReadOnlyCollection<string> brands)
    {
        // The current brands are excluded and the given ones are used instead. An empty collection
        // yields no brand pair, which clears the brand filter.
        var pairs = Extra(brand: false);
        if (brands.Count > 0)
        {
            pairs.Insert(0, new KeyValuePair<string, string>("brand", string.Join(",", brands)));
        }

        return pairs;
    }

    /// <summary>Hidden fields of the form (search q / tag / sort + extras).</summary>
    public string Hidden(bool q = true, bool tag = true, bool sort = true, long? withoutAttr = null,
        bool attrs = true, bool price = true, bool brand = true)
    {
        var sb = new System.Text.StringBuilder();
        void Add(string name, string value)
            => sb.Append($"<input type=\"hidden\" name=\"{ShopHtml.E(name)}\" value=\"{ShopHtml.E(value)}\">");
        // Empty values are skipped, so the form never submits blank q, tag or sort parameters.
        if (q && Q.Length > 0)
        {
            Add("q", Q);
        }

        if (tag && Tag.Length > 0)
        {
            Add("tag", Tag);
        }

        if (sort && Sort.Length > 0)
        {
            Add("sort", Sort);
        }

        // The same flags as Extra apply, so the hidden inputs match the query pairs a link would
        // carry. Add escapes both the name and the value.
        foreach (var (k, v) in Extra(withoutAttr, attrs, price, brand))
        {
            Add(k, v);
        }

        return sb.ToString();
    }
}
