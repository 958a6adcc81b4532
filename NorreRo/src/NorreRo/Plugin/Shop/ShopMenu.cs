/*
 * Builds the shop's navigation pieces for the site builder: menu elements, link-target groups for
 * the page editor's picker, and four page blocks, all wired up in Register. Every callback gets an
 * IPluginContext and opens its own ShopStore, either ShopStore.Public(ctx) or new
 * ShopStore(ctx.Data), then turns categories, facets, cart lines or orders into MenuEntry,
 * LinkTarget or HTML. The only state is the constant CSS; nothing is cached between calls.
 * FacetsAsync yields per-category counts keyed by slug plus a tag list, and menus and blocks both
 * keep a category only if its slug is a key there. Block HTML always passes through Wrap, which
 * adds the styles and the optional heading.
 */
using System.Globalization;
using System.Text;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Menüelemente, Linkziele und Blöcke des Shops. Texte laufen über ctx.T.
/// </summary>
internal static class ShopMenu
{
    // 24×24-SVGs für die Designer-Icons der Blöcke; nur innerer Inhalt.
    private const string SvgCats = "<path d=\"M4 6h16M4 12h16M4 18h10\"/>";
    private const string SvgSearch = "<circle cx=\"11\" cy=\"11\" r=\"6\"/><path d=\"M20 20l-4.5-4.5\"/>";
    private const string SvgCart = "<circle cx=\"9\" cy=\"20\" r=\"1.5\"/><circle cx=\"18\" cy=\"20\" r=\"1.5\"/><path d=\"M3 4h2l2.5 11h11L21 7H6\"/>";
    private const string SvgUser = "<circle cx=\"12\" cy=\"8\" r=\"4\"/><path d=\"M4 21c1-4 4-6 8-6s7 2 8 6\"/>";

    #region Styles

    /// <summary>
    /// Rules for the markup the blocks in this class emit: chips, link lists, the panel used by the
    /// cart and account blocks, and the search bar. Wrap writes it after baseCss and before any
    /// extraCss, so with equal specificity a later rule wins. Every line colour falls back from
    /// --shop-line to --line and then to a fixed rgba.
    /// </summary>
    const string BlockCss =
        ".shop-links{display:flex;gap:8px;flex-wrap:wrap}.shop-links a{padding:7px 14px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));border-radius:99px;text-decoration:none}\r\n"
        + ".shop-links a span{opacity:.6;margin-left:4px;font-size:.85em}.shop-links a.big{border-radius:8px}\r\n"
        + ".shop-linklist{list-style:none;padding:0;margin:0;display:grid;gap:6px}.shop-linklist a{text-decoration:none}\r\n"
        + ".shop-panel{border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)));border-radius:10px;padding:16px 18px;max-width:520px}\r\n"
        + ".shop-panel table{width:100%;border-collapse:collapse;margin:8px 0}.shop-panel td{padding:5px 0;border-bottom:1px solid var(--shop-line,var(--line,rgba(0,0,0,.08)))}.shop-panel td.r{text-align:right}\r\n"
        + ".shop-searchbar{display:flex;gap:8px;max-width:520px}.shop-searchbar input{flex:1;padding:10px 12px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.25)));border-radius:8px;font:inherit}";
    #endregion

    #region Menüelemente

    /// <summary>
    /// Top-level "/shop" entry whose children are a flat list of root categories only.
    /// Subcategories never appear here. Example: roots A and B where only A's slug is a key in the
    /// facet counts gives one child, A.
    /// </summary>
    private static async Task<MenuEntry> ShopElementAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = ShopStore.Public(ctx);
        // Only the category counts are used; the tag list from the same call is discarded.
        var (counts, _) = await store.FacetsAsync(ct);
        // Flache Liste nur der Wurzeln mit Bestand.
        var children = ShopCategories.Roots(await store.CategoriesAsync(ct))
            .Where(c => counts.ContainsKey(c.Slug)).Select(c => new MenuEntry(c.Name, ShopUrls.Category(c.Slug))).ToList();
        // The entry is returned even when no root has stock; Children is then an empty list.
        return new MenuEntry(ctx.T("shop.nav.shop"), "/shop") { Children = children };
    }

    /// <summary>
    /// Nested category menu under "/shop/categories". The tree is built from one CategoriesAsync
    /// result that the local CategorieEntry function captures, so the recursion never fetches
    /// again.
    /// </summary>
    private static async Task<MenuEntry> CategoriesElementAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = ShopStore.Public(ctx);
        var (counts, _) = await store.FacetsAsync(ct);
        // Both cats and counts are captured by CategorieEntry below, so they must be loaded before
        // the return statement runs it.
        var cats = await store.CategoriesAsync(ct);
        // Verschachtelt, wie der Baum ist — nur Zweige mit Sortiment
        // erscheinen, in jeder Ebene.
        return new MenuEntry(ctx.T("shop.nav.categories"), "/shop/categories")
        {
            Children = ShopCategories.Roots(cats)
                .Where(c => counts.ContainsKey(c.Slug))
                .Select(c => CategorieEntry(c, 1)).ToList()
        };

        // Ein Baumast für das Menü; ab der dritten Ebene ohne Kinder.
        MenuEntry CategorieEntry(Category c, int depth)
        {
            // Depth starts at 1 for roots. A root builds its children at depth 2, and those build
            // theirs at depth 3, which get an empty list, so at most three levels appear. Because
            // the stock filter runs before recursing, a child missing from counts drops its whole
            // subtree, even when a grandchild has stock.
            var e = new MenuEntry(c.Name, ShopUrls.Category(c.Slug))
            {
                Children = depth >= 3 ? [] :
                    ShopCategories.Children(cats, c.Id)
                        .Where(k => counts.ContainsKey(k.Slug))
                        .Select(k => CategorieEntry(k, depth + 1)).ToList()
            };
            return e;
        }
    }

    /// <summary>
    /// Up to 20 tags, in the order FacetsAsync returns them. Each links to the catalogue URL built
    /// by ShopUrls.Catalog with only the tag set, empty strings for the other filters and page 1.
    /// </summary>
    private static async Task<MenuEntry> TagsElementAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (_, tags) = await ShopStore.Public(ctx).FacetsAsync(ct);
        return new MenuEntry(ctx.T("shop.nav.tags"), "/shop/tags")
        {
            Children = tags.Take(20).Select(t => new MenuEntry(t.Tag, ShopUrls.Catalog("", t.Tag, "", "", 1))).ToList()
        };
    }

    /// <summary>
    /// Cart entry with a quantity badge. The badge is the sum of Qty over all cart lines, so lines
    /// of 2 and 3 show "5". It is formatted with the invariant culture so the digits don't depend
    /// on the visitor's locale, and it is null for an empty cart, which leaves the entry without a
    /// badge.
    /// </summary>
    private static async Task<MenuEntry> CartElementAsync(IPluginContext ctx, CancellationToken ct)
    {
        var lines = await ShopCart.LinesAsync(ctx, ShopStore.Public(ctx), ct);
        var qty = lines.Sum(l => l.Qty);
        return new MenuEntry(ctx.T("shop.nav.cart"), "/shop/cart")
        {
            Icon = "shopping-cart",
            Badge = qty > 0 ? qty.ToString(CultureInfo.InvariantCulture) : null
        };
    }

    /// <summary>
    /// Chooses between a sign-in link and an account link based only on whether ctx.Member is null;
    /// no store is read. The returnUrl is "/konto" percent-encoded, so after signing in the visitor
    /// lands on the account page.
    /// </summary>
    private static Task<MenuEntry> AccountElementAsync(IPluginContext ctx, CancellationToken ct)
    {
        var entry = ctx.Member is null
            ? new MenuEntry(ctx.T("shop.nav.signin"), "/anmelden?returnUrl=%2Fkonto") { Icon = "user" }
            : new MenuEntry(ctx.T("shop.nav.account"), "/konto") { Icon = "user-check" };
        return Task.FromResult(entry);
    }

    /// <summary>
    /// Search box as a menu entry. The "search" part gets the action, the translated texts, the
    /// current q request value and an inline magnifier icon. The suggestion script from ShopSuggest
    /// is appended to the rendered part and carried in Html. The entry's own link also points at
    /// "/shop".
    /// </summary>
    private static Task<MenuEntry> SearchElementAsync(IPluginContext ctx, CancellationToken ct)
    {
        var html = ctx.RenderPart("search", new Dictionary<string, string>
        {
            ["action"] = "/shop",
            ["placeholder"] = ctx.T("shop.search"),
            ["button"] = ctx.T("shop.searchButton"),
            ["query"] = ctx.Request.Q("q"),
            ["icon_html"] = "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"11\" cy=\"11\" r=\"6\"/><path d=\"M20 20l-4.5-4.5\"/></svg>" // Lupe für das Sucheingabefeld
        });
        return Task.FromResult(new MenuEntry(ctx.T("shop.nav.search"), "/shop")
        {
            Html = html + ShopSuggest.ScriptFor(ctx)
        });
    }

    #endregion

    #region Linkziele

    // Feste Seiten des Shops.
    private static Task<IEnumerable<LinkTarget>> PageTargetsAsync(IPluginContext ctx, CancellationToken ct) =>
        Task.FromResult<IEnumerable<LinkTarget>>(
        [
            new LinkTarget(ctx.T("shop.lt.all"), "/shop"),
            new LinkTarget(ctx.T("shop.lt.allCategories"), "/shop/categories"),
            new LinkTarget(ctx.T("shop.nav.cart"), "/shop/cart"),
            new LinkTarget(ctx.T("shop.checkout"), "/shop/checkout"),
            new LinkTarget(ctx.T("shop.nav.account"), "/konto"),
        ]);

    // Alle Verkaufskategorien — die vom Block "Kategorien" hat eine
    // Ebenenwahl; hier zählt der ganze Baum.
    private static async Task<IEnumerable<LinkTarget>> CategoryTargetsAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Every category in the tree, via ShopCategories.Flatten, independent of stock. The label
        // comes from ShopCategories.Label, which receives the full list as well as the category
        // itself.
        var cats = await new ShopStore(ctx.Data).CategoriesAsync(ct);
        return ShopCategories.Flatten(cats)
            .Select(t => new LinkTarget(ShopCategories.Label(cats, t.Category), ShopUrls.Category(t.Category.Slug))).ToList();
    }

    // Die Schlagwörter der Kategorien — keine Produkttags; eigene Gruppe im Picker.
    private static async Task<IEnumerable<LinkTarget>> CategoryTagTargetsAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Category keywords, not product tags. Each category's Tags string is split by
        // ShopTags.Split, duplicates are merged ignoring case (LINQ Distinct keeps the first
        // spelling met), and the result is sorted ignoring case. Example: "Holz" on one category
        // and "holz" on a later one give a single target "Holz". The tag is URL-escaped into the
        // query string.
        var cats = await new ShopStore(ctx.Data).CategoriesAsync(ct);
        return cats.SelectMany(c => ShopTags.Split(c.Tags)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .Select(t => new LinkTarget(t, "/shop/categories?tag=" + Uri.EscapeDataString(t))).ToList();
    }

    private static async Task<IEnumerable<LinkTarget>> TagTargetsAsync(IPluginContext ctx, CancellationToken ct)
    {
        // An "all tags" page comes first, then one target per facet tag. Unlike the menu element
        // there is no limit of 20, so every tag is offered.
        var (_, tags) = await new ShopStore(ctx.Data).FacetsAsync(ct);
        return new LinkTarget[] { new(ctx.T("shop.lt.allTags"), "/shop/tags") }
            .Concat(tags.Select(t => new LinkTarget(t.Tag, ShopUrls.Catalog("", t.Tag, "", "", 1)))).ToList();
    }

    private static async Task<IEnumerable<LinkTarget>> ProductTargetsAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Only the first 300 products sorted by name become targets; any product beyond that is
        // not offered in the picker. The slug is URL-escaped into "/shop/{slug}".
        var (page, _) = await new ShopStore(ctx.Data).FindProductsAsync(
            new ProductQuery { Sort = "name", Take = 300 }, ct);
        return page.Select(p => new LinkTarget(p.Title, "/shop/" + Uri.EscapeDataString(p.Slug))).ToList();
    }

    #endregion

    #region Blockgrammatik

    /// <summary>Getrimmter Text eines Blockfelds; leer, wenn nicht gesetzt.</summary>
    private static string Field(IPluginContext ctx, string id) => (ctx.Block?.Get(id) ?? "").Trim();

    /// <summary>
    /// Der gemeinsame Blockumschlag: Shopstil, optionale Überschrift, Inhalt.
    /// </summary>
    private static string Wrap(IPluginContext ctx, string inner, string extraCss = "")
    {
        // Shared rules for all shop markup (grid, cards, buttons, badges, carousel, guarantee
        // overlay, coupon field), not just this class's blocks. Wrap writes them into every block,
        // so a page holding several shop blocks carries them once per block. The
        // ".shop.shop-block" rule removes the page-level max-width and padding so a block fills
        // its container. The media queries reduce the column classes to two columns at 900px and
        // 520px and to one at 340px.
        const string baseCss =
            ".shop{max-width:1100px;margin:0 auto;padding:24px 16px;color:inherit}.shop.shop-block{max-width:none;padding:0}\r\n"
            + ".shop h1,.shop h2,.shop h3{font-family:var(--shop-font-head,var(--font-head,inherit))}.shop h1{margin:0 0 16px}.shop h2{margin:28px 0 12px}.shop.shop-block h2{margin-top:0}.shop a{color:var(--shop-link,inherit)}\r\n"
            + ".shop-muted{opacity:.7}.shop-small{font-size:.85em}\r\n"
            + ".shop-grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(230px,1fr));gap:20px}\r\n"
            + ".shop-grid.cols-2{grid-template-columns:repeat(2,minmax(0,1fr))}.shop-grid.cols-3{grid-template-columns:repeat(3,minmax(0,1fr))}.shop-grid.cols-4{grid-template-columns:repeat(4,minmax(0,1fr))}\r\n"
            + "@media(max-width:900px){.shop-grid.cols-3,.shop-grid.cols-4{grid-template-columns:repeat(2,minmax(0,1fr))}}\r\n"
            + "@media(max-width:520px){.shop-grid,.shop-grid.cols-2,.shop-grid.cols-3,.shop-grid.cols-4{grid-template-columns:repeat(2,minmax(0,1fr));gap:12px}.shop-card .body{padding:9px 10px;gap:3px}.shop-card .title{font-size:.94em;line-height:1.3}.shop-card .shop-tags{display:none}.shop-card .shop-btn{padding:8px 10px}}\r\n"
            + "@media(max-width:340px){.shop-grid,.shop-grid.cols-2,.shop-grid.cols-3,.shop-grid.cols-4{grid-template-columns:minmax(0,1fr)}}\r\n"
            + ".shop-card{display:flex;flex-direction:column;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)));border-radius:var(--shop-radius,12px);overflow:hidden;background:var(--shop-card,transparent);transition:transform .2s ease,box-shadow .2s ease}\r\n"
            + ".shop-card:hover{transform:translateY(-3px);box-shadow:0 14px 34px rgba(0,0,0,.09)}@media(prefers-reduced-motion:reduce){.shop-card,.shop-subcat{transition:none}.shop-card:hover,.shop-subcat:hover{transform:none}}\r\n"
            + ".shop-card .img{aspect-ratio:4/3;background:rgba(0,0,0,.06) center/cover no-repeat}.shop-card .body{padding:12px 14px;display:flex;flex-direction:column;gap:6px;flex:1}\r\n"
            + ".shop-card .title{font-weight:600;text-decoration:none;font-family:var(--shop-font-head,var(--font-head,inherit));font-size:1.05em;line-height:1.3}.shop-price{font-weight:700}.shop-card .shop-price{font-size:1.08em;margin-top:auto}\r\n"
            + "[data-shop-price]{font-size:1.7em;font-weight:700;font-family:var(--shop-font-head,var(--font-head,inherit));line-height:1.2}\r\n"
            + ".shop-list{display:grid;gap:14px}.shop-list .shop-card{flex-direction:row}.shop-list .shop-card .img{aspect-ratio:auto;width:170px;min-height:130px;flex:none}\r\n"
            + "@media(max-width:520px){.shop-list .shop-card .img{width:100px;min-height:100px}}\r\n"
            + ".shop-feature{display:grid;grid-template-columns:minmax(0,1fr) minmax(0,1fr);gap:28px;align-items:center}@media(max-width:700px){.shop-feature{grid-template-columns:minmax(0,1fr)}}\r\n"
            + ".shop-feature .img{display:block;aspect-ratio:4/3;border-radius:10px;background:rgba(0,0,0,.06) center/cover no-repeat}.shop-feature h3{margin:0 0 8px;font-size:1.5em}\r\n"
            + ".shop-express{display:flex;flex-wrap:wrap;gap:8px;align-items:center;margin-top:10px}.shop-express .shop-btn{flex:1 1 auto;text-align:center}\r\n"
            + ".shop-remind{margin-top:14px;padding-top:12px;border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.15)))}.shop-remind-row{display:flex;gap:8px;margin:6px 0}.shop-remind-row input{flex:1;min-width:0}\r\n"
            + ".shop-est{margin:14px 0;padding:12px 14px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.15)));border-radius:10px}.shop-est-form{display:flex;gap:8px;align-items:center;flex-wrap:wrap;margin:0 0 8px}.shop-est-form label{font-weight:600}.shop-est select{padding:7px 30px 7px 10px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));border-radius:8px;font:inherit;background-color:transparent;color:inherit;cursor:pointer;max-width:100%}\r\n"
            + ".shop-est-list{list-style:none;margin:0 0 8px;padding:0}.shop-est-list li,.shop-est-total{display:flex;justify-content:space-between;gap:12px;padding:3px 0}.shop-est-total{border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.15)));margin:6px 0}\r\n"
            + ".shop-opts{display:grid;gap:14px;margin-bottom:14px}.shop-optlabel{font-size:.85em;opacity:.7;margin-bottom:6px}.shop-chips{display:flex;gap:8px;flex-wrap:wrap}\r\n"
            + ".shop-chip{padding:8px 16px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.25)));border-radius:var(--shop-radius,10px);background:transparent;color:inherit;font:inherit;cursor:pointer}\r\n"
            + ".shop-chip[aria-checked=true]{border-color:var(--shop-accent,var(--accent,#1a1a1a));box-shadow:0 0 0 1px var(--shop-accent,var(--accent,#1a1a1a));font-weight:600}\r\n"
            + ".shop-chip.na{opacity:.45;text-decoration:line-through}.shop-chip:focus-visible{outline:2px solid var(--shop-accent,var(--accent,#1a1a1a));outline-offset:2px}.shop-form button[disabled]{opacity:.5;cursor:not-allowed}\r\n"
            + ".shop-tags{display:flex;gap:6px;flex-wrap:wrap}.shop-tags a{padding:2px 10px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));border-radius:99px;font-size:.8em;text-decoration:none}\r\n"
            + ".shop-tags a.on{background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff)}\r\n"
            + ".shop-btn,.shop a.shop-btn{display:inline-block;padding:11px 22px;border-radius:var(--btn-radius,8px);border:1px solid var(--shop-accent,var(--accent,#1a1a1a));background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff);font:inherit;font-weight:600;cursor:pointer;text-decoration:none;transition:filter .15s ease,transform .15s ease}\r\n"
            + ".shop-btn:hover:not([disabled]){filter:brightness(.92)}.shop-btn:active:not([disabled]){transform:translateY(1px)}\r\n"
            + ".shop-btn.ghost,.shop a.shop-btn.ghost{background:transparent;color:inherit}.shop-btn[disabled]{opacity:.5;cursor:not-allowed}\r\n"
            + ".shop-badge{display:inline-block;padding:2px 10px;border-radius:99px;font-size:.8em;background:rgba(0,0,0,.08)}.shop-badge.ok{background:#d9f0dc;color:#1d5b28}.shop-badge.warn{background:#fdf0cf;color:#6b4e00}.shop-badge.bad{background:#f8d9d9;color:#8a1f1f}.shop-badge.pickup{background:#fdf0cf;color:#6b4e00}\r\n"
            + ".shop-pickup{margin:12px 0;padding:10px 14px;border-radius:var(--shop-radius,8px);border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.15)));background:#fdf6e3;font-size:.92em}\r\n"
            + ".shop-carousel{position:relative}.shop-carousel .track{display:flex;gap:20px;overflow-x:auto;scroll-snap-type:x mandatory;scroll-behavior:smooth;padding:2px 2px 12px;scrollbar-width:thin}\r\n"
            + ".shop-carousel .track .shop-card{flex:0 0 min(260px,78%);scroll-snap-align:start}\r\n"
            + ".shop-carousel button{position:absolute;top:38%;z-index:2;width:42px;height:42px;border-radius:50%;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));background:var(--shop-bg,var(--bg,#fff));color:inherit;font-size:26px;line-height:1;cursor:pointer;box-shadow:0 2px 8px rgba(0,0,0,.15)}\r\n"
            + ".shop-carousel button[hidden]{display:none}.shop-carousel .prev{left:-10px}.shop-carousel .next{right:-10px}\r\n"
            + ".shop-trust{list-style:none;margin:18px 0 0;padding:14px 0 0;border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)));display:grid;gap:9px;font-size:.92em}\r\n"
            + ".shop-guarantee{margin:12px 0}.shop-guarantee.compact{margin:0}.shop-guarantee>summary{cursor:pointer;list-style:none;text-decoration:underline;text-underline-offset:3px}.shop-guarantee>summary::-webkit-details-marker{display:none}\r\n"
            + ".shop-guarantee>summary .close{display:none}.shop-guarantee[open]>summary{position:fixed;top:14px;right:16px;z-index:9991;width:44px;height:44px;border-radius:50%;background:#fff;color:#111;text-decoration:none;display:flex;align-items:center;justify-content:center;font-size:28px;line-height:1;box-shadow:0 2px 12px rgba(0,0,0,.35)}\r\n"
            + ".shop-guarantee[open]>summary .open{display:none}.shop-guarantee[open]>summary .close{display:block}\r\n"
            + ".shop-guarantee-body{position:fixed;inset:0;z-index:9990;background:rgba(0,0,0,.92);overflow:auto;padding:64px 16px 32px;display:flex;justify-content:center;align-items:flex-start}\r\n"
            + ".shop-guarantee-sheet{width:min(595px,100%)}.shop-guarantee-sheet img,.shop-guarantee-page img{display:block;width:100%;height:auto;background:#fff}.shop-guarantee-sheet p{margin:10px 0 0;text-align:center}.shop-guarantee-sheet p a{color:#fff}\r\n"
            + ".shop-guarantee-page{max-width:595px}.shop-guarantee-page p{margin:10px 0 0}\r\n"
            + ".shop-trust li{display:flex;align-items:center;gap:10px}.shop-trust svg{flex:none;width:20px;height:20px;fill:none;stroke:var(--shop-accent,var(--accent,currentColor));stroke-width:1.8;stroke-linecap:round;stroke-linejoin:round}\r\n"
            + ".shop input[type=radio],.shop input[type=checkbox],.shop-form input[type=radio],.shop-form input[type=checkbox]{accent-color:var(--shop-accent,var(--accent,currentColor))}\r\n"
            + ".shop-more{margin-top:16px}.shop-was{font-weight:400;opacity:.6;margin-left:4px}.shop-coupon{margin-top:18px;display:flex;gap:8px;align-items:center;flex-wrap:wrap}\r\n"
            + ".shop-coupon input[type=text]{padding:9px 12px;border:1px solid rgba(0,0,0,.25);border-radius:6px;font:inherit;text-transform:uppercase}";
        // Order inside the style element: baseCss, BlockCss, then the caller's extraCss. The
        // heading comes from the block's "heading" field, trimmed and HTML-escaped, and is left
        // out when empty. The inner markup is inserted as is, so callers escape their own text
        // before passing it.
        return $"<style>{baseCss}{BlockCss}{extraCss}</style>"
            + "<section class=\"section\"><div class=\"container\"><div class=\"shop shop-block\">"
            + (Field(ctx, "heading") is { Length: > 0 } h ? $"<h2>{ShopHtml.E(h)}</h2>" : "")
            + inner + "</div></div></section>";
    }
    #endregion

    #region Blockanbieter

    /// <summary>
    /// Registers everything this class offers: six menu elements, five link-target groups and four
    /// blocks, each paired with its callback. None of the callbacks is reachable by the builder
    /// unless this method has run.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        // Search, cart and account default to the toolbar menu and the shop entry to the header.
        // Categories and tags set no DefaultMenu.
        b.MenuElement(new MenuElementSpec("search", "shop.el.search")
        { Help = "shop.el.searchHelp", Icon = "search", DefaultMenu = "toolbar" }, SearchElementAsync);
        b.MenuElement(new MenuElementSpec("cart", "shop.el.cart")
        { Help = "shop.el.cartHelp", Icon = "shopping-cart", DefaultMenu = "toolbar" }, CartElementAsync);
        b.MenuElement(new MenuElementSpec("account", "shop.el.account")
        { Help = "shop.el.accountHelp", Icon = "user", DefaultMenu = "toolbar" }, AccountElementAsync);
        b.MenuElement(new MenuElementSpec("shop", "shop.el.shop")
        { Help = "shop.el.shopHelp", Icon = "building-store", DefaultMenu = "header" }, ShopElementAsync);
        b.MenuElement(new MenuElementSpec("categories", "shop.el.categories")
        { Help = "shop.el.categoriesHelp", Icon = "category" }, CategoriesElementAsync);
        b.MenuElement(new MenuElementSpec("tags", "shop.el.tags")
        { Help = "shop.el.tagsHelp", Icon = "tag" }, TagsElementAsync);

        // Linkziele nach Gruppe getrennt: der Picker zeigt so, zu welchem
        // Bereich ein Ziel gehört, wenn ein Kategoriename dasselbe heisst
        // wie ein Schlagwort.
        b.LinkTargets("shop.lt.pages", PageTargetsAsync);
        b.LinkTargets("shop.lt.categoryTags", CategoryTagTargetsAsync);
        b.LinkTargets("shop.lt.tags", TagTargetsAsync);
        b.LinkTargets("shop.lt.categories", CategoryTargetsAsync);
        b.LinkTargets("shop.lt.products", ProductTargetsAsync);

        // Gemeinsame Ja/Nein-Optionen der Auswahlfelder.
        FieldOption[] YesNo = [new FieldOption("yes", "shop.block.yes"), new FieldOption("no", "shop.block.no")];
        // Category block. "parent" is only shown while "by" is "category", through
        // ShowWhenField/ShowWhenValue, and its options come from the "categories" source.
        // CategoriesAsync treats every value other than "no" as yes for counts and allLink, so an
        // empty field behaves like the "yes" default.
        b.Block(new BlockSpec("shop_categories", "shop.blockc.name", "shop.blockc.desc")
        {
            Category = "design", IconSvg = SvgCats, Fields =
            [
                new FieldSpec("heading", "shop.block.heading"),
                new FieldSpec("by", "shop.blockc.by", FieldKind.Select)
                {
                    Default = "category",
                    Options = [new FieldOption("category", "shop.blockc.byCategory"),
                               new FieldOption("tag", "shop.blockc.byTag")]
                },
                // Nur im Kategoriemodus sichtbar — im Schlagwortmodus nutzlos.
                new FieldSpec("parent", "shop.blockc.parent", FieldKind.Select)
                {
                    OptionsSource = "categories", Help = "shop.blockc.parentHelp",
                    ShowWhenField = "by", ShowWhenValue = "category"
                },
                new FieldSpec("style", "shop.blockc.style", FieldKind.Select)
                {
                    Default = "chips", Options =
                    [new FieldOption("chips", "shop.blockc.chips"),
                     new FieldOption("list", "shop.blockc.list"),
                     new FieldOption("tiles", "shop.blockc.tiles")]
                },
                // Ja/Nein-Felder mit Standardwert "yes".
                new FieldSpec("counts", "shop.blockc.counts", FieldKind.Select) { Default = "yes", Options = YesNo },
                new FieldSpec("allLink", "shop.blockc.all", FieldKind.Select) { Default = "yes", Options = YesNo },
            ]
        }, CategoriesAsync);

        // Search block. An empty placeholder field falls back to the translated "shop.search" text
        // in SearchAsync.
        b.Block(new BlockSpec("shop_search", "shop.blocks.name", "shop.blocks.desc")
        {
            Category = "design", IconSvg = SvgSearch, Fields =
            [
                new FieldSpec("heading", "shop.block.heading"),
                new FieldSpec("placeholder", "shop.blocks.placeholder"),
            ]
        }, SearchAsync);

        // Cart summary block; its only setting is the heading, and all content comes from the
        // visitor's cart.
        b.Block(new BlockSpec("shop_cart", "shop.blockk.name", "shop.blockk.desc")
        {
            Category = "design", IconSvg = SvgCart, Fields = [new FieldSpec("heading", "shop.block.heading")]
        }, CartAsync);

        // Account block. "orders" is free text with default "5"; AccountAsync parses it, clamps it
        // to the range 0 to 20, and falls back to 5 when the text is not an integer.
        b.Block(new BlockSpec("shop_account", "shop.blocka.name", "shop.blocka.desc")
        {
            Category = "design", IconSvg = SvgUser, Fields =
            [
                new FieldSpec("heading", "shop.block.heading"),
                new FieldSpec("orders", "shop.blocka.orders") { Default = "5", Help = "shop.blocka.ordersHelp" },
            ]
        }, AccountAsync);
    }

    #endregion

    #region Blockviews

    /// <summary>
    /// Renders the category block in one of two modes. Tag mode lists the facet tags. Category mode
    /// lists the stocked children of the chosen parent, or the stocked roots, as tiles, as a nested
    /// list or as chips. Chips are the fallback for any other style value.
    /// </summary>
    private static async Task<PluginResult> CategoriesAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = ShopStore.Public(ctx);
        var (catCounts, tags) = await store.FacetsAsync(ct);
        // Only the exact value "no" hides counts; an unset field shows them.
        var counts = Field(ctx, "counts") != "no";
        // Num yields the count inside a span, or an empty string when counts are off, so the link
        // markup below needs no separate branch.
        string Num(int n) => counts ? "<span>" + n.ToString(CultureInfo.InvariantCulture) + "</span>" : "";
        var style = Field(ctx, "style");
        var sb = new StringBuilder();
        // Tag mode ignores "parent". It only distinguishes "list" from everything else, so "tiles"
        // renders as chips here.
        if (Field(ctx, "by") == "tag")
        {
            // Link auf den Schlagwortfilter des Katalogs statt auf die Freitextsuche.
            var items = tags.Select(t => (label: t.Tag, url: "/shop?tag=" + Uri.EscapeDataString(t.Tag), n: t.Count)).ToList();
            // Without tags the block returns an empty fragment: no styles and no heading.
            if (items.Count == 0) return PluginResult.Fragment("");
            var list = style == "list";
            sb.Append(list ? "<ul class=\"shop-linklist\">" : "<div class=\"shop-links\">");
            if (Field(ctx, "allLink") != "no")
                sb.Append(list ? $"<li><a href=\"/shop\">{ShopHtml.E(ctx.T("shop.allProducts"))}</a></li>"
                               : $"<a href=\"/shop\">{ShopHtml.E(ctx.T("shop.allProducts"))}</a>");
            // The list form puts a space between label and count. The chip form relies on the
            // span's margin-left from BlockCss instead.
            foreach (var (label, url, n) in items)
                sb.Append(list ? $"<li><a href=\"{ShopHtml.E(url)}\">{ShopHtml.E(label)} {Num(n)}</a></li>"
                               : $"<a href=\"{ShopHtml.E(url)}\">{ShopHtml.E(label)}{Num(n)}</a>");
            sb.Append(list ? "</ul>" : "</div>");
            return PluginResult.Fragment(Wrap(ctx, sb.ToString()));
        }
        // Categories are only loaded in category mode; tag mode returned before this.
        var cats = await store.CategoriesAsync(ct);
        // Kinder der gewählten Kategorie, mit Bestand; ohne oder mit
        // unbekanntem Feld die Wurzelebene.
        var parentSlug = Field(ctx, "parent");
        // The slug match is an ordinal, case-sensitive comparison. An empty or unmatched slug
        // leaves parent null and selects the roots.
        Category? parent = parentSlug is { Length: > 0 }
            ? cats.FirstOrDefault(c => c.Slug == parentSlug) : null;
        var level = (parent is null ? ShopCategories.Roots(cats) : ShopCategories.Children(cats, parent.Id))
            .Where(c => catCounts.ContainsKey(c.Slug)).ToList();
        // No stocked category at this level returns an empty fragment, heading included.
        if (level.Count == 0) return PluginResult.Fragment("");
        // Tiles are rendered by ShopPublic.CategoryTile with the shop configuration and the
        // category's count. catCounts[c.Slug] cannot miss because level was filtered on
        // ContainsKey. The extra CSS adds the tile grid and a badge-style count in the tile's top
        // corner.
        if (style == "tiles")
        {
            // Kachel-Raster der Kategorien.
            sb.Append("<div class=\"shop-subcats\">");
            var cfg = ShopConfig.From(ctx.Settings);
            foreach (var c in level)
                sb.Append(ShopPublic.CategoryTile(ctx, cfg, c, catCounts[c.Slug], ShopUrls.Category(c.Slug)));
            sb.Append("</div>");
            return PluginResult.Fragment(Wrap(ctx, sb.ToString(),
                ".shop-subcats{display:grid;grid-template-columns:repeat(auto-fill,minmax(200px,1fr));gap:18px;margin:0 0 24px}\r\n"
                + ".shop-subcat{position:relative;display:flex;flex-direction:column;text-decoration:none;color:inherit;"
                    + "border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)));border-radius:var(--shop-radius,12px);overflow:hidden;"
                    + "background:var(--shop-card,transparent);transition:transform .2s ease,box-shadow .2s ease}\r\n"
                + ".shop-subcat:hover{transform:translateY(-3px);box-shadow:0 12px 30px rgba(0,0,0,.1)}\r\n"
                + ".shop-subcat .img{display:block;aspect-ratio:4/3;background:var(--shop-line,var(--line,rgba(0,0,0,.08)))"
                    + " center/cover no-repeat;transition:transform .35s ease}.shop-subcat:hover .img{transform:scale(1.03)}\r\n"
                + ".shop-subcat .name{font-weight:600;padding:12px 14px 14px;font-family:var(--font-head,inherit)}\r\n"
                + ".shop-subcat .shop-muted{position:absolute;top:10px;right:10px;min-width:24px;padding:2px 9px;border-radius:99px;"
                    + "background:rgba(255,255,255,.92);color:#2a1b12;font-size:.8em;font-weight:600;text-align:center;opacity:1}"));
        }
        // The list style recurses over the whole tree with no depth limit, unlike the menu's three
        // levels.
        if (style == "list")
        {
            if (Field(ctx, "allLink") != "no")
                sb.Append($"<p><a href=\"/shop\">{ShopHtml.E(ctx.T("shop.allCategories"))}</a></p>");
            // Verschachtelte Listen pro Ebene; nur Zweige mit Bestand.
            Emit(level);
            // Appends to the shared StringBuilder and re-applies the stock filter at every level.
            // A child missing from catCounts is dropped together with everything below it.
            void Emit(IEnumerable<Category> items)
            {
                sb.Append("<ul class=\"shop-linklist\">");
                foreach (var c in items.Where(c => catCounts.ContainsKey(c.Slug)))
                {
                    // ShopMenu.Href is the same Href defined below; the name and count go into the
                    // link, and the li is closed only after any nested list.
                    sb.Append($"<li><a href=\"{ShopHtml.E(ShopMenu.Href(c))}\">{ShopHtml.E(c.Name)} {Num(catCounts[c.Slug])}</a>");
                    var kids = ShopCategories.Children(cats, c.Id);
                    // An empty child collection adds no nested ul, so leaves stay plain list
                    // items.
                    if (kids is { Count: > 0 }) Emit(kids);
                    sb.Append("</li>");
                }
                sb.Append("</ul>");
            }
        }
        else
        {
            // Chips form: one flat row of the selected level only, preceded by the optional "all
            // categories" link.
            sb.Append("<div class=\"shop-links\">");
            if (Field(ctx, "allLink") != "no")
                sb.Append($"<a href=\"/shop\">{ShopHtml.E(ctx.T("shop.allCategories"))}</a>");
            foreach (var c in level)
                sb.Append($"<a href=\"{ShopHtml.E(Href(c))}\">{ShopHtml.E(c.Name)}{Num(catCounts[c.Slug])}</a>");
            sb.Append("</div>");
        }
        return PluginResult.Fragment(Wrap(ctx, sb.ToString()));
    }

    /// <summary>
    /// Category link for other shop code; it gives the same URL as ShopUrls.Category for the slug.
    /// </summary>
    internal static string Href(Category c) => ShopUrls.Category(c.Slug);

    /// <summary>Sucheingabe + Schaltfläche, fix auf die Shopsuche; als Fragment verkapselt.</summary>
    private static Task<PluginResult> SearchAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The field is already trimmed by Field, so whitespace alone also falls back to the
        // translated default.
        var placeholder = Field(ctx, "placeholder");
        if (placeholder.Length == 0) placeholder = ctx.T("shop.search");
        // Vorschläge per Skript, dazu ein schlichtes <form> auf die Shopsuche.
        var html = ShopSuggest.ScriptFor(ctx)
            + $"<form method=\"get\" action=\"{ShopHtml.E(ctx.Site.LocalePrefix(ctx.Locale))}/shop\" class=\"shop-searchbar\">"
            + $"<input type=\"search\" name=\"q\" placeholder=\"{ShopHtml.E(placeholder)}\" aria-label=\"{ShopHtml.E(placeholder)}\">"
            + $"<button class=\"shop-btn\" type=\"submit\">{ShopHtml.E(ctx.T("shop.searchButton"))}</button></form>";
        // The form action carries the current locale's prefix from ctx.Site.LocalePrefix, whereas
        // the search menu element posts to plain "/shop". The input is named q, the parameter the
        // menu element reads back. The result is a completed task because nothing is awaited.
        return Task.FromResult(PluginResult.Fragment(Wrap(ctx, html)));
    }

    /// <summary>
    /// Cart summary. Cart lines are loaded first and then priced by ShopOrders.PriceAsync with the
    /// shop configuration, and the priced lines and subtotal drive the table.
    /// </summary>
    private static async Task<PluginResult> CartAsync(IPluginContext ctx, CancellationToken ct)
    {
        var cfg = ShopConfig.From(ctx.Settings);
        var store = ShopStore.Public(ctx);
        var priced = await ShopOrders.PriceAsync(store, await ShopCart.LinesAsync(ctx, store, ct), cfg, ctx, ct);
        var sb = new StringBuilder("<div class=\"shop-panel\">");
        // An empty cart shows a notice and a "continue shopping" link to "/shop" instead of the
        // table.
        if (priced.Lines.Count == 0)
            sb.Append($"<p class=\"shop-muted\">{ShopHtml.E(ctx.T("shop.cartEmpty"))}</p>"
                      + $"<a class=\"shop-btn ghost\" href=\"/shop\">{ShopHtml.E(ctx.T("shop.continue"))}</a>");
        else
        {
            sb.Append("<table>");
            // At most six lines are shown. Any rest is summed up as a count: 9 lines give six rows
            // and a row "… 3". Amounts are formatted with Money.Format in the configured currency
            // and the visitor's locale.
            foreach (var l in priced.Lines.Take(6))
                sb.Append($"<tr><td>{l.Qty} × {ShopHtml.E(l.DisplayTitle)}</td>"
                          + $"<td class=\"r\">{ShopHtml.E(Money.Format(l.LineCents, cfg.Currency, ctx.Locale))}</td></tr>");
            if (priced.Lines.Count > 6)
                sb.Append($"<tr><td class=\"shop-muted\" colspan=\"2\">… {priced.Lines.Count - 6}</td></tr>");
            // The subtotal row uses priced.SubtotalCents as returned, not a sum of the rows shown
            // above.
            sb.Append($"<tr><td><strong>{ShopHtml.E(ctx.T("shop.subtotal"))}</strong></td>"
                      + $"<td class=\"r\"><strong>{ShopHtml.E(Money.Format(priced.SubtotalCents, cfg.Currency, ctx.Locale))}</strong></td></tr></table>");
            sb.Append($"<a class=\"shop-btn ghost\" href=\"/shop/cart\">{ShopHtml.E(ctx.T("shop.cart"))}</a> "
                      + $"<a class=\"shop-btn\" href=\"/shop/checkout\">{ShopHtml.E(ctx.T("shop.toCheckout"))}</a>");
        }
        // Both branches close the panel div here before wrapping.
        return PluginResult.Fragment(Wrap(ctx, sb.Append("</div>").ToString()));
    }

    /// <summary>Anmeldehinweis für Gäste, sonst Begrüssung mit den letzten Bestellungen.</summary>
    private static async Task<PluginResult> AccountAsync(IPluginContext ctx, CancellationToken ct)
    {
        var cfg = ShopConfig.From(ctx.Settings);
        var sb = new StringBuilder("<div class=\"shop-panel\">");
        // A guest gets only the sign-in hint and link, with the same encoded returnUrl as the
        // account menu element; no store is queried.
        var m = ctx.Member;
        if (m is null)
            sb.Append($"<p>{ShopHtml.E(ctx.T("shop.blocka.guest"))}</p>"
                      + $"<a class=\"shop-btn\" href=\"/anmelden?returnUrl=%2Fkonto\">{ShopHtml.E(ctx.T("shop.nav.signin"))}</a>");
        else
        {
            // Examples: "12" gives 12, "50" gives 20, "-3" gives 0, while "abc" or an empty field
            // gives 5. NumberStyles.Integer allows a sign, and Field has already trimmed the text.
            var take = int.TryParse(Field(ctx, "orders"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? Math.Clamp(n, 0, 20) : 5;
            // The display name is passed as an argument to the translation and escaped together
            // with the formatted greeting.
            sb.Append($"<p>{ShopHtml.E(ctx.T("shop.blocka.hello", m.DisplayName))}</p>");
            // With take 0 the store is not queried and neither the order table nor the "no orders"
            // text appears; only the greeting and links remain.
            if (take > 0)
            {
                var store = new ShopStore(ctx.Data);
                // Take keeps the first orders in the order OrdersOfMemberAsync returns them;
                // nothing is re-sorted here.
                var orders = (await store.OrdersOfMemberAsync(m.Id, ct)).Take(take).ToList();
                if (orders.Count == 0)
                    sb.Append($"<p class=\"shop-muted\">{ShopHtml.E(ctx.T("shop.blocka.noOrders"))}</p>");
                else
                {
                    sb.Append("<table>");
                    foreach (var o in orders)
                        sb.Append($"<tr><td><a href=\"/shop/order/{ShopHtml.E(Uri.EscapeDataString(o.Number))}\">{ShopHtml.E(o.Number)}</a>"
                                  + $" <span class=\"shop-muted shop-small\">{ShopTime.Local(o.CreatedUtc).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)}</span></td>"
                                  + $"<td>{ShopHtml.E(ctx.T("shop.status." + o.Status))}</td>"
                                  + $"<td class=\"r\">{ShopHtml.E(Money.Format(o.TotalCents, o.Currency, ctx.Locale))}</td></tr>");
                    sb.Append("</table>");
                }
            }
            // Both links appear for every signed-in member, whether or not orders were listed.
            sb.Append($"<a class=\"shop-btn ghost\" href=\"/konto/bestellungen\">{ShopHtml.E(ctx.T("shop.myOrders"))}</a> "
                      + $"<a class=\"shop-btn ghost\" href=\"/konto\">{ShopHtml.E(ctx.T("shop.nav.account"))}</a>");
        }
        // The panel is closed and wrapped the same way for guests and members.
        return PluginResult.Fragment(Wrap(ctx, sb.Append("</div>").ToString()));
    }
    #endregion
}
