/*
 * Renders the catalog page for a category, search or filter set, or, when a filter group is named,
 * only that group's full option list as an HTML fragment. Legacy links are answered first with
 * permanent redirects. A first product query is then run with only category, tag and search, and
 * its results give the tag counts, price range, brand counts and attribute facets that build the
 * filter panel. A second query copies the first and adds the price, brand and attribute-match
 * filters plus paging, and fills the grid and pager. All the HTML pieces go into a named map that
 * the editable "catalog" part renders.
 */
using System.Text;
using NorreRo.Plugin.Shop.Infrastructure;

namespace NorreRo.Plugin.Shop;

internal static partial class ShopPublic
{
    /// <summary>/shop and /shop/categories/{slug}: the catalog page in the "catalog" role.</summary>
    public static async Task<PluginResult> CatalogAsync(IPluginContext ctx, CancellationToken ct)
        => await ShopPageHost.RunAsync(ctx, "catalog", await CatalogViewAsync(ctx, ct), ct);

    /// <summary>The whole catalog page as a view, also for the page role's preview.</summary>
    internal static Task<PageView> CatalogViewAsync(IPluginContext ctx, CancellationToken ct)
        => CategoryAsync(null, ctx, ct);

    /// <summary>
    /// /shop/filters?group=…: the full option list of one filter group for the "show more" dialog.
    /// A named group always ends in an answer of its own (fragment or 404), which RunAsync hands
    /// back as it is.
    /// </summary>
    public static async Task<PluginResult> FilterOptionsAsync(IPluginContext ctx, CancellationToken ct)
        => await ShopPageHost.RunAsync(ctx, "catalog", await CategoryAsync(ctx.Request.Q("group").Trim(), ctx, ct), ct);

    /// <summary>The page number from <c>?page=</c>; anything missing, unreadable or below 1 is page 1.</summary>
    internal static int PageOf(IPluginContext ctx)
        => int.TryParse(ctx.Request.Q("page"), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var page) && page > 0 ? page : 1;

    /// <summary>Label of a sort key from <see cref="ProductQuery.Sorts"/>; the empty key is the shop's own order.</summary>
    internal static string SortLabel(IPluginContext ctx, string key) => ctx.T(key switch
    {
        "new" => "shop.sort.new",
        "price_asc" => "shop.sort.priceAsc",
        "price_desc" => "shop.sort.priceDesc",
        "name" => "shop.sort.name",
        _ => "shop.sort.manual",
    });

    /// <summary>"1 Produkt" or "{n} Produkte".</summary>
    internal static string ProductCount(IPluginContext ctx, int n)
        => n == 1 ? ctx.T("shop.productOne") : ctx.T("shop.productMany", n);

    /// <summary>
    /// One category as a tile (picture, name, product count) for the subcategory row and the
    /// category block; without a usable picture the image area stays an empty placeholder.
    /// </summary>
    internal static string CategoryTile(IPluginContext ctx, ShopConfig cfg, Category c, int count, string url)
        => $"<a class=\"shop-subcat\" href=\"{ShopHtml.E(url)}\"><span class=\"img\"{ShopImages.Style(ctx, cfg, c.Image, 640)}></span>"
           + $"<span class=\"name\">{ShopHtml.E(c.Name)}</span><span class=\"shop-muted\" title=\"{ShopHtml.E(ProductCount(ctx, count))}\">{Intl(count)}</span></a>";

    /// <summary>
    /// A non-null group is the name of the filter group whose full option list is returned as a
    /// fragment; null renders the whole page.
    /// </summary>
    public static async Task<PageView> CategoryAsync(string? group, IPluginContext ctx, CancellationToken ct)
    {
        var cfg = ShopConfig.From(ctx.Settings);
        var store = ShopStore.Public(ctx);
        var tag = string.Join(",", ShopTags.Selection(ctx.Request.Q("tag")));
        var search = ctx.Request.Q("q").Trim();
        var more = ctx.Request.Q("more").Trim();
        var sort = ProductQuery.NormaliseSort(ctx.Request.Q("sort"));
        var page = PageOf(ctx);
        // The full page takes its category from the route slug, while a fragment request takes it
        // from the cat query parameter.
        var cat = group is null ? ctx.Request.R("slug").Trim() : ctx.Request.Q("cat").Trim();

        // «?cat=» была параллельно и «другим сортом»: везде строят ?slug=, «всё» так не открыть (P1.17).
        if (group is null && cat.Length == 0)
        {
            var c0 = ctx.Request.Q("cat").Trim();
            if (c0 is { Length: > 0 })
                return PageView.Done(PluginResult.RedirectPermanent(ShopUrls.Catalog(c0, tag, search, sort, page, null)));
        }

        var cats = await store.CategoriesAsync(ct);

        // Holds only the category, tag, search and sort selections; it serves as the base for both
        // product queries.
        var query = new ProductQuery
        {
            Category = cat.Length > 0 ? cat : null,
            Tag = tag.Length > 0 ? tag : null,
            Search = search.Length > 0 ? search : null,
            SearchIn = cfg.SearchIn,
            SearchFields = cfg.SearchFields,
            Sort = sort,
        };

        // With filters hidden, the price bounds stay null, so price parameters in the URL have no
        // effect.
        long? minCents = null, maxCents = null;
        if (cfg.ShowFilters)
            (minCents, maxCents) = ShopCatalogUi.ReadPrice(ctx.Request.Q);

        // Only filterable attributes are used, and attribute filters are read from this list
        // alone.
        var attrs = cfg.ShowFilters
            ? (await store.AttributesAsync(ct)).Where(a => a.Filterable).ToList()
            : new List<ShopAttribute>();
        var attrFilters = ShopAttributes.ReadFilters(attrs, ctx.Request.Q);

        var brandsAll = await store.BrandsAsync(true, ct);
        // Brand slugs are split on commas and trimmed, and only exact slug matches to known brands
        // are kept, without duplicates and at most 20. For example "acme, ,acme,zzz" gives
        // ["acme"] when zzz is unknown.
        var brands = ctx.Request.Q("brand")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(b => brandsAll.Any(x => x.Slug == b))
            .Distinct()
            .Take(20)
            .ToList();

        // When a brand attribute exists but is not filterable, its a.<slug> parameter is turned
        // into the brand parameter. Each value matches a brand by exact slug or by
        // case-insensitive name, and values with no match are dropped. For example a.brand=Acme,
        // where Acme has slug acme, becomes brand=acme.
        if (brandsAll.Count > 0)
        {
            // The unfiltered attribute list is read again here, because a non-filterable brand
            // attribute is never in attrs.
            var brandAttr = ShopAdminBrands.BrandAttribute(await store.AttributesAsync(ct));
            if (brandAttr is not null && !brandAttr.Filterable)
            {
                var raw = ctx.Request.Q("a." + brandAttr.Slug);
                if (raw is { Length: > 0 })
                {
                    var merged = raw
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(v => brandsAll.FirstOrDefault(b => b.Slug == v || string.Equals(b.Name, v, StringComparison.OrdinalIgnoreCase))?.Slug)
                        .OfType<string>()
                        .Concat(brands)
                        .Distinct()
                        .ToList();
                    // The redirect query lists brand first, then the attribute filters, then the
                    // price pairs. The a.<slug> value is not copied, so the redirect happens even
                    // when no value matched.
                    var extra = new List<KeyValuePair<string, string>>(ShopAttributes.ToQuery(attrFilters));
                    if (merged.Count > 0)
                        extra.Insert(0, new KeyValuePair<string, string>("brand", string.Join(",", merged)));
                    extra.AddRange(ShopCatalogUi.PricePairs(minCents, maxCents));
                    return PageView.Done(PluginResult.RedirectPermanent(ShopUrls.Catalog(cat, tag, search, sort, page, extra)));
                }
            }
        }

        var state = new CatalogState(cat, tag, search, sort, attrFilters, minCents, maxCents, brands)
        {
            Prefix = ctx.Site.LocalePrefix(ctx.Locale),
        };
        // These pairs are passed as the extra query of every pager link.
        var pageExtra = state.Extra(null, true, true, true);
        var facets = new Dictionary<long, AttributeFacet>();
        IReadOnlyCollection<long>? ids = null;
        (long, long)? priceRange = null;
        var brandGroup = "";
        var tagCounts = new List<(string, int)>();
        var brandCounts = new Dictionary<string, int>();

        // Gives 0 for the group named by the more parameter, otherwise cfg.FilterLimit when it is
        // positive, and 14 when it is not.
        int Limit(string key) => more == key ? 0 : cfg.FilterLimit > 0 ? cfg.FilterLimit : 14;

        // The facet pass ignores price, brand and attribute filters, so counts and the price range
        // come from the whole category/tag/search set; its total is discarded. When neither
        // filters nor tags are shown, facets stay empty and ids stays null.
        if (cfg.ShowFilters || cfg.ShowTags)
        {
            var (all, _) = await store.FindProductsAsync(query, ct);
            if (cfg.ShowTags)
            {
                // Tags are grouped case-insensitively and keep the spelling seen first, sorted by
                // count and then by name. For example "Red","red","Blue" gives (Red,2),(Blue,1).
                tagCounts = all
                    .SelectMany(p => ShopTags.Split(p.Tags))
                    .GroupBy(t => t, StringComparer.OrdinalIgnoreCase)
                    .Select(g => (g.First(), g.Count()))
                    .OrderByDescending(x => x.Item2)
                    .ThenBy(x => x.Item1, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            // The empty-set check matters because Min and Max throw on an empty sequence;
            // priceRange then stays null.
            if (cfg.ShowFilters && all.Count > 0)
                priceRange = (all.Min(p => p.PriceCents), all.Max(p => p.PriceCents));
            // Grouping uses the exact Brand string, so names that differ only in case are counted
            // apart.
            brandCounts = all
                .Where(p => p.Brand.Length > 0)
                .GroupBy(p => p.Brand)
                .ToDictionary(g => g.Key, g => g.Count());
            if (cfg.ShowFilters && brandsAll.Count > 0)
                brandGroup = ShopCatalogUi.BrandGroup(ctx, state, brandsAll, brandCounts, Limit("brand"));
            if (cfg.ShowFilters && attrs.Count > 0)
            {
                // Attribute rows for every product in the set feed the facets. Only when attribute
                // filters are active does Match narrow the later paged query to the matching ids.
                var allIds = all.Select(p => p.Id).ToList();
                var rows = await store.AttrRowsAsync(allIds, attrs.Select(a => a.Id).ToList(), ct);
                facets = ShopAttributes.Facets(attrs, rows);
                if (attrFilters.Count > 0)
                    ids = ShopAttributes.Match(allIds, attrFilters, rows).ToList();
            }
        }

        // A brand or tag request is served only when its group is shown. Any other name, including
        // brand or tag while hidden, is looked up as an attribute slug and needs a facet entry.
        // Otherwise the answer is 404.
        if (group is not null)
        {
            List<ShopCatalogUi.FilterEntry>? entries;
            if (group == "brand" && cfg.ShowFilters)
                entries = ShopCatalogUi.BrandEntries(state, brandsAll, brandCounts);
            else if (group == "tag" && cfg.ShowTags)
                entries = ShopCatalogUi.TagEntries(state, tagCounts);
            else
            {
                var attr = attrs.FirstOrDefault(a => a.Slug == group);
                entries = attr is not null && facets.TryGetValue(attr.Id, out var facet)
                    ? ShopCatalogUi.AttrEntries(ctx, state, attr, facet)
                    : null;
            }
            return PageView.Done(entries is null
                ? PluginResult.NotFound()
                : PluginResult.Fragment(ShopCatalogUi.AllBoxes(entries)));
        }

        // Paging is applied here; for example page 3 with PerPage 24 skips 48 and takes 24.
        var (products, total) = await store.FindProductsAsync(query with
        {
            Ids = ids,
            MinCents = minCents,
            MaxCents = maxCents,
            Brands = brands.Count > 0 ? brands : null,
            Skip = (page - 1) * cfg.PerPage,
            Take = cfg.PerPage,
        }, ct);
        var (catCounts, _) = await store.FacetsAsync(ct);
        // Only active variants are kept, grouped per product for the cards.
        var variants = (await store.VariantsOfAsync(products.Select(p => p.Id), ct))
            .Where(v => v.Active)
            .GroupBy(v => v.ProductId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var current = cats.FirstOrDefault(c => c.Slug == cat);
        // An unknown category slug gives 404, and so does a page past the last one while results
        // exist. For example total 30, PerPage 24, page 3 skips 48 and finds nothing. An empty
        // first page is not a 404.
        if ((cat.Length > 0 && current is null) || (products.Count == 0 && total > 0 && page > 1))
        {
            return PageView.Done(await ShopHtml.PageAsync(ctx, cfg, ctx.T("shop.notFound"),
                $"<h1>{ShopHtml.E(ctx.T("shop.notFound"))}</h1><p><a href=\"/shop\">{ShopHtml.E(ctx.T("shop.backToShop"))}</a></p>",
                null, 404, true, false, null));
        }

        var path = current is null ? new List<Category>() : ShopCategories.Path(cats, cat);
        var title = current?.Name
            ?? (search.Length > 0 ? ctx.T("shop.resultsFor", search) : ctx.T("shop.title"));
        var searchHtml = ShopCatalogUi.Find(ctx, cfg, state);
        var sortHtml = ShopCatalogUi.Sort(ctx, cfg, state);
        var activeHtml = ShopCatalogUi.Active(ctx, cfg, state, brandsAll.ToDictionary(b => b.Slug, b => b.Name));
        var categoriesHtml = ShopCatalogUi.CategoryNav(ctx, cfg, state, cats, catCounts, path);
        var filters = cfg.ShowFilters
            ? ShopCatalogUi.Filters(ctx, cfg, state, attrs, facets, priceRange, brandGroup, Limit)
            : "";

        var crumbs = new StringBuilder();
        var children = new StringBuilder();
        var imageHtml = "";
        if (current is not null)
        {
            // The breadcrumb starts at the shop root and links each ancestor; the current category
            // is plain text. The links carry no filters and point to page 1.
            crumbs.Append($"<p class=\"shop-crumbs\"><a href=\"/shop\">{ShopHtml.E(ctx.T("shop.title"))}</a>");
            foreach (var crumb in path)
            {
                crumbs.Append(crumb.Id == current.Id
                    ? " › " + ShopHtml.E(crumb.Name)
                    : $" › <a href=\"{ShopHtml.E(ShopUrls.Catalog(crumb.Slug, "", "", "", 1, null))}\">{ShopHtml.E(crumb.Name)}</a>");
            }
            crumbs.Append("</p>");

            // The hero image is emitted only when SafeUrl keeps the category image.
            if (SafeUrl(current.Image).Length > 0)
                imageHtml = $"<div class=\"shop-cathero\"{ShopImages.Style(ctx, cfg, current.Image, 1920, null)} role=\"img\" aria-label=\"{ShopHtml.E(current.Name)}\"></div>";

            // Only subcategories with a positive product count are shown.
            var subs = ShopCategories.Children(cats, current.Id)
                .Where(c => catCounts.GetValueOrDefault(c.Slug) > 0)
                .ToList();
            if (subs.Count > 0)
            {
                children.Append("<div class=\"shop-subcats\">");
                foreach (var sub in subs)
                    children.Append(CategoryTile(ctx, cfg, sub, catCounts.GetValueOrDefault(sub.Slug), ShopUrls.Catalog(sub.Slug, "", "", "", 1, null)));
                children.Append("</div>");
            }
        }

        // The window.__shopMore guard makes the handler attach only once. Clicks on a.shop-fmore
        // open a dialog and fetch its data-more fragment, and the search box hides options whose
        // text lacks the typed substring. Without fetch or dialog support the click is left alone;
        // a failed fetch navigates to the link's href.
        const string moreScript =
            "<script>(function(){if(window.__shopMore)return;window.__shopMore=1;\r\n" +
            "document.addEventListener('click',function(e){var a=e.target.closest&&e.target.closest('a.shop-fmore');if(!a||!window.fetch||!window.HTMLDialogElement)return;e.preventDefault();\r\n" +
            "var d=document.createElement('dialog');d.className='shop-fdialog';\r\n" +
            "d.innerHTML='<div class=\"hd\"><strong></strong><button type=\"button\" class=\"x\">×</button></div><input type=\"search\" class=\"q\"><div class=\"shop-fgroup body\"><p class=\"shop-muted\">…</p></div>';\r\n" +
            "d.querySelector('strong').textContent=a.getAttribute('data-title')||'';var x=d.querySelector('.x');x.setAttribute('aria-label',a.getAttribute('data-close')||'');\r\n" +
            "var q=d.querySelector('.q');q.placeholder=a.getAttribute('data-search')||'';q.setAttribute('aria-label',q.placeholder);var body=d.querySelector('.body');\r\n" +
            "document.body.appendChild(d);d.showModal();d.addEventListener('close',function(){d.remove()});x.addEventListener('click',function(){d.close()});\r\n" +
            "d.addEventListener('click',function(ev){if(ev.target===d)d.close()});\r\n" +
            "fetch(a.getAttribute('data-more'),{credentials:'same-origin'}).then(function(r){if(!r.ok)throw 0;return r.text()}).then(function(h){body.innerHTML=h;q.focus()}).catch(function(){location.href=a.href});\r\n" +
            "q.addEventListener('input',function(){var v=q.value.trim().toLowerCase();Array.prototype.forEach.call(body.querySelectorAll('.opts a'),function(o){o.style.display=!v||o.textContent.toLowerCase().indexOf(v)>=0?'':'none'})});\r\n" +
            "});})();</script>";

        // Uses the same limit rule as Limit("tag").
        var tags = new StringBuilder(cfg.ShowTags
            ? ShopCatalogUi.TagGroup(ctx, state, tagCounts, more == "tag" ? 0 : cfg.FilterLimit > 0 ? cfg.FilterLimit : 14)
            : "");
        // The script is appended at most once: to the tags when they contain a more link,
        // otherwise to the filters when those do.
        if (tags.ToString().Contains("shop-fmore", StringComparison.Ordinal))
            tags.Append(moreScript);
        else if (filters.Contains("shop-fmore", StringComparison.Ordinal))
            filters += moreScript;

        var filtered = state.Filtered;
        // The singular text is used only for exactly one result; zero uses the plural form.
        var countHtml = "<p class=\"shop-count\">"
            + ShopHtml.E(total == 1 ? ctx.T("shop.resultOne") : ctx.T("shop.resultMany", total))
            + "</p>";

        var grid = new StringBuilder();
        var pager = new StringBuilder();
        if (products.Count == 0)
        {
            // A spelling suggestion is sought only for an empty result with a search. Its link
            // keeps category, tag and sort, resets to page 1 and carries no extra filters.
            var suggestion = search.Length > 0
                ? ShopSuggest.DidYouMean(search, await ShopSuggest.VocabularyAsync(store, ct))
                : null;
            var dym = suggestion is null
                ? ""
                : $"<p class=\"shop-dym\">{ShopHtml.E(ctx.T("shop.sg.didYouMean"))} <a href=\"{ShopHtml.E(ShopUrls.Catalog(cat, tag, suggestion, sort, 1, null))}\"><strong>{ShopHtml.E(suggestion)}</strong></a>?</p>";
            // The no-match box with a reset link, which keeps only the category, appears only when
            // the state is filtered and a search, tag, attribute, price or brand filter is active.
            // Otherwise the plain empty message is shown.
            grid.Append(filtered && (search.Length > 0 || tag.Length > 0 || attrFilters.Count > 0 || state.HasPrice || brands.Count > 0)
                ? $"<div class=\"shop-nomatch\"><p>{ShopHtml.E(ctx.T("shop.noMatch"))}</p>{dym}<a class=\"shop-btn\" href=\"{ShopHtml.E(ShopUrls.Catalog(cat, "", "", "", 1, null))}\" rel=\"nofollow\">{ShopHtml.E(ctx.T("shop.resetFilter"))}</a></div>"
                : "<p class=\"shop-muted\">" + ShopHtml.E(ctx.T("shop.empty")) + "</p>");
        }
        else
        {
            grid.Append("<div class=\"shop-grid\">");
            foreach (var product in products)
            {
                grid.Append(CardHtml(ctx, cfg, product,
                    variants.TryGetValue(product.Id, out var productVariants) ? productVariants : new List<Variant>(),
                    new CardView(true, true, true)));
            }
            grid.Append("</div>");

            // The pager lists every page number; for example total 50 with PerPage 24 gives 3
            // pages.
            var pages = (int)Math.Ceiling((double)total / cfg.PerPage);
            if (pages > 1)
            {
                pager.Append("<div class=\"shop-pager\">");
                for (var n = 1; n <= pages; n++)
                {
                    pager.Append(n == page
                        ? $"<span class=\"on\">{n}</span>"
                        : $"<a href=\"{ShopHtml.E(ShopUrls.Catalog(cat, tag, search, sort, n, pageExtra))}\">{n}</a>");
                }
                pager.Append("</div>");
            }
        }

        // With no categories, filters or tags, the side panel is omitted and layout_class becomes
        // "no-side".
        var sideEmpty = categoriesHtml.Length + filters.Length + tags.Length == 0;
        // The panel is rendered open, and the inline script closes it on load when the viewport is
        // at most 900px wide.
        var panel = sideEmpty
            ? ""
            : $"<details class=\"shop-fpanel\" open><summary class=\"shop-ftbtn\">{ShopHtml.E(ctx.T("shop.filters"))}</summary>{categoriesHtml}{filters}{tags}</details>"
              + "<script>if(window.matchMedia('(max-width:900px)').matches){var fp=document.querySelectorAll('.shop-fpanel');for(var i=0;i<fp.length;i++)fp[i].removeAttribute('open')}</script>";

        // These keys are the names the catalog template can use; category and image values are
        // empty when there is no current category.
        var parts = new Dictionary<string, string>
        {
            ["toolbar_html"] = $"<div class=\"shop-toolbar\">{countHtml}{sortHtml}</div>",
            ["panel_html"] = panel,
            ["sort_html"] = sortHtml,
            ["active_html"] = activeHtml,
            ["title"] = title,
            ["search_html"] = searchHtml,
            ["categories_html"] = categoriesHtml,
            ["tags_html"] = tags.ToString(),
            ["count_html"] = countHtml,
            ["filter_label"] = ctx.T("shop.filters"),
            ["layout_class"] = sideEmpty ? "no-side" : "",
            ["grid_html"] = grid.ToString(),
            ["pager_html"] = pager.ToString(),
            ["filters_html"] = filters,
            ["category"] = current?.Name ?? "",
            ["query"] = search,
            ["total"] = Intl(total),
            ["crumbs_html"] = crumbs.ToString(),
            ["category_description"] = current?.Description ?? "",
            ["category_image_url"] = current is null ? "" : SafeUrl(current.Image),
            ["category_image_html"] = imageHtml,
            ["subcategories_html"] = children.ToString(),
        };

        // Search, attribute, price and brand filters mark the page noindex, while plain category,
        // tag and sort views stay indexable.
        var noIndex = search.Length > 0 || attrFilters.Count > 0 || state.HasPrice || brands.Count > 0;
        // The meta description is the category description truncated to 160, or null when it is
        // empty.
        var description = current?.Description is { Length: > 0 } d ? Trunc(d, 160) : null;
        // Часть catalog — один редактируемый шаблон страницы (plugin#7).
        return new PageView(null, title, description, parts, ctx.RenderPart("catalog", parts)) { NoIndex = noIndex };
    }
}
