/*
 * Builds HTML fragments for the catalog's browsing controls from a CatalogState (the current
 * query, category, brands, tags, attribute filters and price bounds) plus facet counts supplied by
 * the caller. Each option link and chip gets an Href that is the current state with one value
 * toggled, so a click both adds and removes filters without any form. Long option lists are cut
 * down by Entries. Its "show more" link is picked up by MoreScript, which fetches the full list
 * (rendered by AllBoxes) into a dialog. Prices move between the URL and the page as integer cents
 * via Cents and Euros, and ReadPrice swaps crossed bounds.
 */
using System.Text;

namespace NorreRo.Plugin.Shop;

// Filter form, sort control, category nav, active chips.
// Server contract: ProductQuery.Sorts; design tokens.
internal static class ShopCatalogUi
{
    /// <summary>
    /// Inline SVG icon placed at the start of the search form; aria-hidden keeps it out of the
    /// accessible name.
    /// </summary>
    private const string Magnifier = "<svg class=\"ico\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><circle cx=\"11\" cy=\"11\" r=\"7\"/><path d=\"m20 20-3.5-3.5\"/></svg>";
    /// <summary>
    /// Group names passed to Entries for brands and tags; they end up in the "more" query value and
    /// the /shop/filters group parameter.
    /// </summary>
    public const string BrandKey = "brand";
    public const string TagKey = "tag";

    // "Show more" expands an overflowing filter list into a native <dialog> fetched
    // from /shop/filters (same renderer, so the full list is checkable + filterable).
    // Progressive: without JS the link navigates to the crawlable catalog page.
    public const string MoreCss =
        ".shop-price-lg{font-size:1.5em}.shop-ptags{margin-top:14px}\r\n" +
        ".shop-fmore{display:inline-block;margin-top:8px;font-size:.9em;color:var(--shop-accent,var(--accent,inherit));text-decoration:underline;text-underline-offset:3px;cursor:pointer}\r\n" +
        ".shop-tagsgroup .shop-fmore{display:block}\r\n" +
        ".shop-fdialog{border:0;border-radius:var(--shop-radius,12px);padding:0;width:min(440px,92vw);max-height:80vh;background:var(--shop-bg,var(--bg,#fff));color:inherit;box-shadow:0 20px 60px rgba(0,0,0,.25)}\r\n" +
        ".shop-fdialog[open]{display:flex;flex-direction:column}.shop-fdialog::backdrop{background:rgba(0,0,0,.4)}\r\n" +
        ".shop-fdialog .hd{display:flex;justify-content:space-between;align-items:center;gap:12px;padding:14px 18px;border-bottom:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)))}\r\n" +
        ".shop-fdialog .x{border:0;background:none;color:inherit;font-size:1.6em;line-height:1;cursor:pointer;padding:0 4px}\r\n" +
        ".shop-fdialog .q{margin:12px 18px 4px;padding:9px 12px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));border-radius:8px;font:inherit;background:transparent;color:inherit}\r\n" +
        ".shop-fdialog .body{overflow:auto;padding:0 18px 16px;border:0}.shop-fdialog .body .opts{margin-top:4px}\r\n" +
        ".shop-wd-orderrow{display:flex;gap:8px;align-items:center}.shop-wd-orderrow input{flex:1}.shop-wd-items{border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:10px;padding:12px 14px;display:grid;gap:6px}\r\n" +
        ".shop-wd-items legend{padding:0 6px;font-weight:600}.shop-check{display:flex;gap:8px;align-items:center}.shop-wd-sum{display:grid;grid-template-columns:max-content 1fr;gap:6px 18px;margin:12px 0}.shop-wd-sum dt{font-weight:600}.shop-wd-sum dd{margin:0;white-space:pre-wrap}\r\n" +
        ".shop-wd-orders{display:grid;gap:4px;margin-top:6px}.shop-wd-order{display:grid;gap:2px;padding:10px 12px;border-radius:8px;text-decoration:none;color:inherit;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)))}\r\n" +
        ".shop-wd-order:hover{border-color:var(--shop-accent,var(--accent,#1a1a1a))}.shop-wd-order .t{font-size:.9em;opacity:.75}.shop-wd-actions{display:flex;gap:10px;flex-wrap:wrap;align-items:center}.shop-wd .shop-card-box{max-width:760px}";

    /// <summary>
    /// window.__shopMore makes repeated inclusion register the click handler only once. The handler
    /// is delegated on document, so it also covers links added later. Without fetch or dialog
    /// support it returns before preventDefault and the link navigates normally. The dialog is
    /// removed on close and closes on a backdrop click, where the target is the dialog itself. A
    /// non-OK response throws, and the catch then navigates to the link's href. The search box
    /// hides options whose text lacks the typed value, ignoring case.
    /// </summary>
    public const string MoreScript =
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
    // Parse a euro amount humanely: "20", "19.90", "19,95", "  45.5 " → cents.
    // Rejects negatives, non-numbers, and absurd bounds (>1,000,000 €).
    internal static long? Cents(string? s)
    {
        // Null, empty and whitespace-only input all mean "no bound".
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        // A comma is read as the decimal point, so "19,95" becomes "19.95". "1.000,50" turns into
        // "1.000.50", which does not parse, so the result is null.
        if (!decimal.TryParse(s.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var eur) || eur < 0 || eur > 1_000_000)
        {
            return null;
        }

        // The cap of 1,000,000 € keeps eur * 100 at or below 100,000,000, which fits in a long.
        // Half cents round away from zero: "45.555" → 4555.5 → 4556 cents.
        return checked((long)decimal.Round(eur * 100m, MidpointRounding.AwayFromZero));
    }

    // Cents → the canonical euro string the URL keeps.
    internal static string Euros(long cents) =>
        ((cents / 100m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));

    // Swap reversed bounds so a crossed min/max still filters sanely.
    public static (long? Min, long? Max) ReadPrice(Func<string, string?> q)
    {
        // Each bound is parsed on its own, so an invalid min is dropped while a valid max is still
        // kept.
        var a = Cents(q("price.min"));
        var b = Cents(q("price.max"));
        // Swaps only when both bounds exist: min 50 € and max 20 € give (2000, 5000). A single
        // bound is never reordered.
        return a is not null && b is not null && a > b ? (b, a) : (a, b);
    }

    // Query pairs for price.min/price.max in canonical euros; bounds keep their
    // order (ReadPrice sanitizes).
    public static IEnumerable<KeyValuePair<string, string>> PricePairs(long? min, long? max)
    {
        // A null bound emits no pair, so the URL never carries an empty price.min or price.max.
        if (min is { } a)
        {
            yield return new("price.min", Euros(a));
        }

        if (max is { } b)
        {
            yield return new("price.max", Euros(b));
        }
    }

    public static string BrandGroup(IPluginContext ctx, CatalogState s, IReadOnlyList<Brand> brands,
        IReadOnlyDictionary<string, int> counts, int limit = 0)
    {
        // Computes the entries once, both for the visibility test and for rendering.
        var entries = BrandEntries(s, brands, counts);
        // Hidden when there are no brands, or when there is only one brand and none is selected,
        // since that lone option would not narrow anything. A limit of 0 disables truncation in
        // Entries.
        return entries.Count == 0 || (entries.Count == 1 && s.BrandList.Count == 0) ? ""
            : $"<details class=\"shop-fgroup\" open><summary>{ShopHtml.E(ctx.T("shop.brand"))}</summary>" +
              Entries(ctx, s, BrandKey, ctx.T("shop.brand"), entries, limit) + "</details>";
    }

    // One facet row / tag chip. Stateless; used by AllBoxes (/shop/filters) and
    // the limited group renderers. Clicking toggles the value.
    private static string Box(FilterEntry e) =>
        $"<a href=\"{ShopHtml.E(e.Href)}\" class=\"{(e.On ? "on" : "")}\" rel=\"nofollow\"><i class=\"box\" aria-hidden=\"true\"></i>{ShopHtml.E(e.Label)} <span>{ShopHtml.Intl(e.Count)}</span></a>";

    /// <summary>
    /// Tag-style variant of Box, without the count or the checkbox glyph.
    /// </summary>
    private static string Chip(FilterEntry e) =>
        $"<a href=\"{ShopHtml.E(e.Href)}\" class=\"{(e.On ? "on" : "")}\" rel=\"nofollow\">{ShopHtml.E(e.Label)}</a>";

    // Full option list for the "show more" dialog (/shop/filters).
    public static string AllBoxes(IEnumerable<FilterEntry> entries) =>
        "<div class=\"opts\">" + string.Concat(entries.Select(Box)) + "</div>";

    // Render a facet entry list; past `limit`, keeps every ON selection and the most
    // frequent remaining ones and adds a "show more" link.
    internal static string Entries(IPluginContext ctx, CatalogState s, string group, string title,
        IReadOnlyList<FilterEntry> all, int limit, bool chips = false)
    {
        // With limit at 0 or below, or a list already within the limit, every entry is rendered
        // and no "more" link appears.
        var entries = all;
        if (limit > 0 && all.Count > limit)
        {
            // Selected entries come first, then unselected ones by falling count, and the list is
            // cut at the larger of the limit and the number of selected entries, so a selection is
            // never hidden. Example: limit 3, one selected entry, others with counts 9, 7, 4 and 2
            // → keeps the selected one, 9 and 7.
            var keep = all.Where(e => e.On)
                .Concat(all.Where(e => !e.On).OrderByDescending(e => e.Count))
                .Take(Math.Max(limit, all.Count(e => e.On)))
                .Select(e => e.Href).ToHashSet(StringComparer.Ordinal);
            // The kept set is matched by Href, and filtering `all` keeps the entries in their
            // original order, not the frequency order used for picking.
            entries = all.Where(e => keep.Contains(e.Href)).ToList();
        }

        // The chip container carries the title as its aria-label; the box list uses a plain opts
        // div, the same wrapper AllBoxes emits.
        var sb = new StringBuilder(chips
            ? "<div class=\"shop-tags\" aria-label=\"" + ShopHtml.E(title) + "\">"
            : "<div class=\"opts\">");
        foreach (var e in entries)
        {
            sb.Append(chips ? Chip(e) : Box(e));
        }

        sb.Append("</div>");
        // The "more" link appears only when something was dropped, and its text gets the number of
        // hidden entries.
        if (entries.Count < all.Count)
        {
            // Used as the no-JS href and as the fallback when the fetch fails; it adds a "more"
            // parameter naming this group to the current state.
            var more = s.Url(extra: s.Extra(null, true, true, true).Append(new KeyValuePair<string, string>("more", group)))!;
            // Filter fetch URL: the group plus the current canvas state's query.
            var current = s.Url()!;
            // The query string of the current state URL is reused, so the dialog's list reflects
            // the same filters as the page.
            var qi = current.IndexOf('?');
            // Example: group "brand", Cat "shoes", current URL "/shop/shoes?sort=price" →
            // "/shop/filters?group=brand&cat=shoes&sort=price". The category is passed explicitly
            // because it is not read from the current URL's path.
            var fetchPath = "/shop/filters?group=" + Uri.EscapeDataString(group)
                + (s.Cat.Length > 0 ? "&cat=" + Uri.EscapeDataString(s.Cat) : "")
                + (qi < 0 ? "" : "&" + current[(qi + 1)..]);
            sb.Append(
                $"<a class=\"shop-fmore\" href=\"{ShopHtml.E(more)}\" data-more=\"{ShopHtml.E(fetchPath)}\" data-title=\"{ShopHtml.E(title)}\" data-search=\"{ShopHtml.E(ctx.T("shop.filterSearch"))}\" data-close=\"{ShopHtml.E(ctx.T("shop.filterClose"))}\" rel=\"nofollow\">{ShopHtml.E(ctx.T("shop.filterMore", all.Count - entries.Count))}</a>");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Brands with a count, or already selected, are listed. A selected brand with no count stays,
    /// shown with 0, so it can still be removed. Names are sorted ignoring case in the current
    /// culture.
    /// </summary>
    public static List<FilterEntry> BrandEntries(CatalogState s, IReadOnlyList<Brand> brands,
        IReadOnlyDictionary<string, int> counts) =>
        brands.Where(b => counts.ContainsKey(b.Slug) || s.BrandList.Contains(b.Slug))
            .OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(b =>
            {
                var on = s.BrandList.Contains(b.Slug);
                // Clicking a selected brand drops its slug; clicking an unselected one appends it,
                // so other selected brands are always kept.
                var next = on ? s.BrandList.Where(x => x != b.Slug).ToList()
                    : s.BrandList.Append(b.Slug).ToList();
                return new FilterEntry(s.Url(extra: s.WithBrands(next))!, b.Name, on,
                    counts.GetValueOrDefault(b.Slug));
            })
            .ToList();

    // On/off by value; toggling keeps the attribute's other selected values.
    public static List<FilterEntry> AttrEntries(IPluginContext ctx, CatalogState s, ShopAttribute a, AttributeFacet fc)
    {
        // The current selection for this attribute, or null when it is unfiltered.
        var mine = s.Filters.FirstOrDefault(f => f.Attr.Id == a.Id);
        return fc.Values.Select(vc =>
        {
            // Values are matched ignoring case, so "Red" in the URL marks the facet value "red" as
            // on.
            var on = mine?.Values.Contains(vc.Value, StringComparer.OrdinalIgnoreCase) == true;
            // Example: selection "red,blue", clicking "red" → keep ["blue"]; clicking "green" →
            // ["red", "blue", "green"].
            var keep = on ? mine!.Values.Where(x => !string.Equals(x, vc.Value, StringComparison.OrdinalIgnoreCase)).ToList()
                : (mine?.Values ?? []).Append(vc.Value).ToList();
            var extra = s.Extra(a.Id);
            // When the last value is removed, no key is added, so the link clears this attribute
            // entirely.
            if (keep.Count > 0)
            {
                extra.Add(new(ShopAttributes.Key(a), string.Join(",", keep)));
            }

            // For bool attributes every value is labelled with the same "shop.attrYes" text
            // instead of the raw value.
            return new FilterEntry(s.Url(extra: extra)!, a.Kind == "bool" ? ctx.T("shop.attrYes") : vc.Value, on, vc.Count);
        }).ToList();
    }

    // Selected tags stay visible (0) even when they carry no facet count.
    public static List<FilterEntry> TagEntries(CatalogState s, IReadOnlyList<(string Tag, int Count)> tags)
    {
        // Copied into a new list so selected tags missing from the facet can be appended without
        // changing the caller's list.
        var sel = s.TagList;
        var all = tags.ToList();
        foreach (var t in sel)
        {
            // Matching ignores case, so a selected "Sale" does not duplicate a facet tag "sale".
            // Missing ones go at the end with count 0.
            if (!all.Any(x => string.Equals(x.Tag, t, StringComparison.OrdinalIgnoreCase)))
            {
                all.Add((t, 0));
            }
        }

        // Each link toggles its own tag within the selected set, and On is decided by the same
        // case-insensitive match.
        return all.Select(t => new FilterEntry(
                s.Url(tags: ShopTags.Toggle(sel, t.Tag))!, t.Tag, sel.Any(x => string.Equals(x, t.Tag, StringComparison.OrdinalIgnoreCase)), t.Count))
            .ToList();
    }

    public static string TagGroup(IPluginContext ctx, CatalogState s, IReadOnlyList<(string Tag, int Count)> tags, int limit)
    {
        var entries = TagEntries(s, tags);
        // Renders nothing when there are neither facet tags nor selected tags. The tags show as
        // chips, which omit counts.
        return entries.Count == 0 ? ""
            : $"<div class=\"shop-fgroup shop-tagsgroup\">" +
              $"<h3>{ShopHtml.E(ctx.T("shop.tags"))}</h3>{Entries(ctx, s, TagKey, ctx.T("shop.tags"), entries, limit, chips: true)}</div>";
    }

    // Price placeholder: a bound of the price extent, in the locale's plain
    // number style.
    internal static string PricePlaceholder(IPluginContext ctx, long cents) =>
        ctx.Locale == "de"
            ? (cents % 100 == 0 ? (cents / 100).ToString(System.Globalization.CultureInfo.InvariantCulture) : ((cents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')))
            : (cents % 100 == 0 ? (cents / 100).ToString(System.Globalization.CultureInfo.InvariantCulture) : (cents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));

    // Header product search (config-gated). Native GET to the action URL so it
    // narrows the current category; the hidden fields keep the other state.
    // Suggestions attach via the script appended after the form.
    public static string Find(IPluginContext ctx, ShopConfig cfg, CatalogState s)
    {
        var form = FindForm(ctx, cfg, s);
        // The suggestion script is appended only when a form was rendered, so disabled search
        // emits nothing at all.
        return form is { Length: > 0 } ? form + ShopSuggest.ScriptFor(ctx) : "";
    }

    private static string FindForm(IPluginContext ctx, ShopConfig cfg, CatalogState s)
    {
        if (!cfg.ShowSearch)
        {
            return "";
        }

        var label = ShopHtml.E(ctx.T("shop.search"));
        // The q input is prefilled with the current query, so a new search replaces the old one
        // while the hidden fields carry the remaining state.
        return $"<form method=\"get\" action=\"{ShopHtml.E(s.Action)}\" class=\"shop-find\" role=\"search\">{Magnifier}" +
               $"<input type=\"search\" name=\"q\" value=\"{ShopHtml.E(s.Q)}\" placeholder=\"{label}\" aria-label=\"{label}\">" +
               s.Hidden(false, true, true, null, true, true, true) +
               $"<button class=\"shop-btn\" type=\"submit\">{ShopHtml.E(ctx.T("shop.searchButton"))}</button></form>";
    }

    public static string Sort(IPluginContext ctx, ShopConfig cfg, CatalogState s)
    {
        if (!cfg.ShowSort)
        {
            return "";
        }

        var sb = new StringBuilder(
            $"<form method=\"get\" action=\"{ShopHtml.E(s.Action)}\" class=\"shop-sort\">" +
            $"<label><span>{ShopHtml.E(ctx.T("shop.sort.label"))}</span><select name=\"sort\" onchange=\"this.form.submit()\">");
        // Options follow the order of ProductQuery.Sorts, and the one equal to the current sort is
        // pre-selected.
        foreach (var v in ProductQuery.Sorts)
        {
            sb.Append($"<option value=\"{ShopHtml.E(v)}\"{(v == s.Sort ? " selected" : "")}>{ShopHtml.E(ShopPublic.SortLabel(ctx, v))}</option>");
        }

        // Changing the select submits at once. The noscript button is the only submit control
        // without JS.
        return sb.Append("</select></label>")
            .Append(s.Hidden(true, true, false, null, true, true, true))
            .Append("<noscript><button class=\"shop-btn ghost\" type=\"submit\">OK</button></noscript></form>")
            .ToString();
    }

    // Nested category nav: counts for visible categories, the active branch
    // expanded by URL state (breadcrumb path).
    public static string CategoryNav(IPluginContext ctx, ShopConfig cfg, CatalogState s,
        IReadOnlyList<Category> cats, IReadOnlyDictionary<string, int> counts, IReadOnlyList<Category> path)
    {
        // The roots are computed before the config check, and an empty tree also hides the whole
        // nav.
        var roots = ShopCategories.Roots(cats);
        if (!cfg.ShowCategories || roots.Count == 0)
        {
            return "";
        }

        var label = ShopHtml.E(ctx.T("shop.categories"));
        var sb = new StringBuilder($"<nav class=\"shop-catnav\" aria-label=\"{label}\"><h3>{label}</h3><ul>");
        void Level(IEnumerable<Category> items)
        {
            foreach (var c in items)
            {
                // Categories absent from counts get n = 0 through TryGetValue's default.
                counts.TryGetValue(c.Slug, out var n);
                // A category on the breadcrumb path is "open": it is always shown, even with no
                // count, gets class "on", and is the only kind that expands its children.
                var open = path.Any(x => x.Id == c.Id);
                if (n == 0 && !open)
                {
                    continue;
                }

                var current = c.Slug == s.Cat; // aria-current marks the current category
                // Category links carry only the slug, tag, query and sort from the current state.
                sb.Append(
                    $"<li><a href=\"{ShopHtml.E(ShopUrls.Catalog(c.Slug, s.Tag, s.Q, s.Sort))}\"{(open ? " class=\"on\"" : "")}{(current ? " aria-current=\"page\"" : "")}>{ShopHtml.E(c.Name)} <span>{ShopHtml.Intl(n)}</span></a>");
                // Recursion descends only along the path, so the depth is bounded by the
                // breadcrumb length.
                if (open && (ShopCategories.Children(cats, c.Id) is { Count: > 0 } kids))
                {
                    sb.Append("<ul>");
                    Level(kids);
                    sb.Append("</ul>");
                }

                sb.Append("</li>");
            }
        }

        // The "all categories" entry comes first and is marked current when no category is
        // selected.
        sb.Append($"<li><a href=\"{ShopHtml.E(ShopUrls.Catalog("", s.Tag, s.Q, s.Sort))}\"{(s.Cat.Length == 0 ? " class=\"on\" aria-current=\"page\"" : "")}>{ShopHtml.E(ctx.T("shop.allCategories"))}</a></li>");
        Level(roots);
        return sb.Append("</ul></nav>").ToString();
    }

    // Brand / attribute / price facets.
    public static string Filters(IPluginContext ctx, ShopConfig cfg, CatalogState s,
        IReadOnlyList<ShopAttribute> attrs, IReadOnlyDictionary<long, AttributeFacet> facets,
        (long Min, long Max)? priceExtent, string brandGroup = "", Func<string, int>? limitFor = null)
    {
        var sb = new StringBuilder();
        // The price group appears when the extent spans a range, or when a price filter is already
        // set even though every product has the same price, so it can still be edited.
        if (priceExtent is { } ext && (ext.Min != ext.Max || s.HasPrice))
        {
            // plain GET form; placeholders hint the price extent
            sb.Append(
                $"<details class=\"shop-fgroup\" open><summary>{ShopHtml.E(ctx.T("shop.price"))}</summary>" +
                $"<form method=\"get\" action=\"{ShopHtml.E(s.Action)}\" class=\"shop-frange\">{s.Hidden(true, true, true, null, true, false, true)}" +
                $"<input type=\"number\" inputmode=\"decimal\" step=\"any\" min=\"0\" name=\"price.min\" value=\"{(s.PriceMin is { } pmn ? Euros(pmn) : "")}\" placeholder=\"{ShopHtml.E(PricePlaceholder(ctx, ext.Min))}\" aria-label=\"{ShopHtml.E(ctx.T("shop.price"))} {ShopHtml.E(ctx.T("shop.attrFrom"))}\">" +
                $"<span aria-hidden=\"true\">–</span><input type=\"number\" inputmode=\"decimal\" step=\"any\" min=\"0\" name=\"price.max\" value=\"{(s.PriceMax is { } pmx ? Euros(pmx) : "")}\" placeholder=\"{ShopHtml.E(PricePlaceholder(ctx, ext.Max))}\" aria-label=\"{ShopHtml.E(ctx.T("shop.price"))} {ShopHtml.E(ctx.T("shop.attrTo"))}\">" +
                $"<span class=\"cur\">{ShopHtml.E(cfg.Currency)}</span><button class=\"shop-btn ghost\" type=\"submit\">{ShopHtml.E(ctx.T("shop.attrApply"))}</button></form></details>");
        }

        // The brand group arrives pre-rendered and sits between the price group and the attribute
        // groups.
        sb.Append(brandGroup);
        foreach (var a in attrs)
        {
            // Attributes without a facet for this result set are skipped.
            if (!facets.TryGetValue(a.Id, out var fc))
            {
                continue;
            }

            var mine = s.Filters.FirstOrDefault(f => f.Attr.Id == a.Id);
            // The unit is appended only for number attributes. This title is already escaped,
            // while Entries receives the raw a.Name.
            var title = ShopHtml.E(a.Name) + (a.Unit.Length > 0 && a.Kind == "number" ? " (" + ShopHtml.E(a.Unit) + ")" : "");
            if (a.Kind == "number")
            {
                // Number ranges need both extent bounds. A single-value range is hidden unless a
                // filter on it exists, so an active filter stays editable.
                if (fc.Min is not { } min || fc.Max is not { } max || (min == max && mine is null))
                {
                    continue;
                }

                sb.Append(
                    $"<details class=\"shop-fgroup\" open><summary>{title}</summary>" +
                    $"<form method=\"get\" action=\"{ShopHtml.E(s.Action)}\" class=\"shop-frange\">{s.Hidden(true, true, true, a.Id, true, true, true)}" +
                    $"<input type=\"number\" step=\"any\" name=\"{ShopHtml.E(ShopAttributes.Key(a))}.min\" value=\"{N(mine?.Min)}\" placeholder=\"{ShopHtml.E(ctx.T("shop.attrFrom"))} {ShopHtml.E(Hint(min))}\" aria-label=\"{ShopHtml.E(a.Name)} {ShopHtml.E(ctx.T("shop.attrFrom"))}\">" +
                    $"<span aria-hidden=\"true\">–</span><input type=\"number\" step=\"any\" name=\"{ShopHtml.E(ShopAttributes.Key(a))}.max\" value=\"{N(mine?.Max)}\" placeholder=\"{ShopHtml.E(ctx.T("shop.attrTo"))} {ShopHtml.E(Hint(max))}\" aria-label=\"{ShopHtml.E(a.Name)} {ShopHtml.E(ctx.T("shop.attrTo"))}\">" +
                    $"<button class=\"shop-btn ghost\" type=\"submit\">{ShopHtml.E(ctx.T("shop.attrApply"))}</button></form></details>");
            }
            else if (fc.Values.Count > 0)
            {
                var key = ShopAttributes.Key(a);
                // Limits come per key from limitFor; without it the limit is 0, meaning the full
                // list.
                sb.Append($"<details class=\"shop-fgroup\" open><summary>{title}</summary>{Entries(ctx, s, key, a.Name, AttrEntries(ctx, s, a, fc), limitFor?.Invoke(key) ?? 0)}</details>");
            }

            // Input values use invariant "0.##" because number inputs need a dot (16.2 → "16.2"),
            // while placeholders use the locale-styled Hint.
            string N(double? x) => x is not { } v ? "" : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            string Hint(double v) => ShopAttributes.FormatNumber(v, ctx.Locale); // locale-styled
        }

        // Nothing was rendered, so no empty wrapper and no lone reset link are emitted.
        if (sb.Length == 0)
        {
            return "";
        }

        // The reset link appears only when attribute filters or brands are selected. A price-only
        // filter does not show it.
        var clear = s.Filters.Count > 0 || s.BrandList.Count > 0
            ? $"<a class=\"clear\" href=\"{ShopHtml.E(s.Url(extra: s.Extra(null, false, true, false)))}\" rel=\"nofollow\">{ShopHtml.E(ctx.T("shop.attrFilterReset"))}</a>"
            : "";
        return $"<div class=\"shop-filters\">{sb}{clear}</div>";
    }

    // Value formatting: numbers locale-styled ("16,2 kg"), bool yes/no; ≤ ≥ wording
    // covers one-sided number bounds like the facet ranges.
    public static string Active(IPluginContext ctx, ShopConfig cfg, CatalogState s,
        IReadOnlyDictionary<string, string>? brandNames = null)
    {
        string N(double x) => ShopAttributes.FormatNumber(x, ctx.Locale, grouped: true);
        var chips = new List<(string Label, string Href)>();
        // Chip order is brands, search, tags, attribute filters, then price. Each href is the
        // current state minus that one item.
        foreach (var b in s.BrandList)
        {
            // A brand missing from brandNames, or with no map given, is labelled by its slug.
            chips.Add((ctx.T("shop.chip.brand",
                brandNames is not null && brandNames.TryGetValue(b, out var nm) ? nm : b),
                s.Url(extra: s.WithBrands(s.BrandList.Where(x => x != b).ToList()))!));
        }

        if (s.Q.Length > 0)
        {
            // Removing the search chip sets q to empty and leaves the other state.
            chips.Add((ctx.T("shop.chip.search", s.Q), s.Url(q: "")!));
        }

        foreach (var t in s.TagList)
        {
            chips.Add((ctx.T("shop.chip.tag", t), s.Url(tags: ShopTags.Toggle(s.TagList, t))!));
        }

        foreach (var f in s.Filters)
        {
            // The state without this attribute; number chips use it as is, so removing a range
            // chip clears both bounds.
            var extra = s.Extra(f.Attr.Id);
            var unit = f.Attr.Unit.Length > 0 ? " " + f.Attr.Unit : "";
            if (f.Attr.Kind == "number")
            {
                // Both bounds give "a–b", only min gives "≥ a", only max gives "≤ b". A filter
                // with neither yields an empty range and no chip.
                var range = f.Min is { } mn && f.Max is { } mx ? N(mn) + "–" + N(mx)
                    : f.Min is { } lo ? "≥ " + N(lo) : f.Max is { } hi ? "≤ " + N(hi) : "";
                if (range.Length > 0)
                {
                    chips.Add((f.Attr.Name + ": " + range + unit, s.Url(extra: extra)!));
                }
            }
            else
            {
                foreach (var v in f.Values)
                {
                    // One chip per selected value; its link keeps the attribute's other values,
                    // matched ignoring case.
                    var keep = f.Values.Where(x => !string.Equals(x, v, StringComparison.OrdinalIgnoreCase)).ToList();
                    // A fresh copy for each value, so the kept values of one chip never leak into
                    // the next chip's extra list.
                    var e2 = new List<KeyValuePair<string, string>>(extra);
                    if (keep.Count > 0)
                    {
                        e2.Add(new(ShopAttributes.Key(f.Attr), string.Join(",", keep)));
                    }

                    chips.Add((f.Attr.Name + ": " + (f.Attr.Kind == "bool" ? ctx.T("shop.attrYes") : v), s.Url(extra: e2)!));
                }
            }
        }

        string M(long c) => Money.Format(c, cfg.Currency, ctx.Locale);
        if (s.HasPrice)
        {
            // Same wording as attribute ranges, formatted as money through M.
            var range = s.PriceMin is { } mn && s.PriceMax is { } mx ? M(mn) + " – " + M(mx)
                : s.PriceMin is { } lo ? "≥ " + M(lo) : "≤ " + M(s.PriceMax!.Value);
            chips.Add((ctx.T("shop.price") + ": " + range, s.Url(extra: s.Extra(null, true, false, true))!));
        }

        if (chips.Count == 0)
        {
            return "";
        }

        var sb = new StringBuilder("<div class=\"shop-active\">");
        foreach (var (label, href) in chips)
        {
            sb.Append(
                $"<a class=\"chip\" href=\"{ShopHtml.E(href)}\" rel=\"nofollow\" aria-label=\"{ShopHtml.E(ctx.T("shop.chip.remove", label))}\">{ShopHtml.E(label)}<span aria-hidden=\"true\">×</span></a>");
        }

        // The final reset link keeps only the current category and clears query, tags, sort and
        // all filters.
        sb.Append($"<a class=\"clear\" href=\"{ShopHtml.E(ShopUrls.Catalog(s.Cat, "", "", ""))}\" rel=\"nofollow\">{ShopHtml.E(ctx.T("shop.resetFilter"))}</a></div>");
        return sb.ToString();
    }

    /// <summary>
    /// Href doubles as the entry's identity when Entries picks which entries to keep.
    /// </summary>
    internal readonly record struct FilterEntry(string Href, string Label, bool On, int Count);
}
