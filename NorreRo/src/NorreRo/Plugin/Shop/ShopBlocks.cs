/*
 * Renders two shop blocks that editors place on pages and returns each as an HTML fragment.
 * Register declares the editor's option lists and field forms and binds each block to its
 * renderer. Both renderers read trimmed field values through Field, query ShopStore, and prepend
 * an inline copy of BlockCss to their markup. ProductsAsync turns the chosen source into a
 * ProductQuery, loads the products and their active variants, and outputs cards as a grid, list or
 * carousel. ProductAsync renders one active product as a wide feature card. Both return an empty
 * fragment when nothing matches, so a misconfigured block renders nothing.
 */
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin.Shop;

// Zestawienia prezentacyjne produktów: shop_products (wybieralne źródłem N produktów) i
// shop_product (jeden produkt).
internal static class ShopBlocks
{
    // Ikonki do definicji bloków (ścieżki SVG).
    private const string SvgBag = "<path d=\"M6 7h12l1 13H5L6 7z\"/><path d=\"M9 7a3 3 0 0 1 6 0\"/>";

    /// <summary>
    /// Icon for the single-product block, passed as IconSvg in Register. The shared BlockCss below
    /// is written into every rendered block, so a page with three blocks carries three copies of
    /// it.
    /// </summary>
    private const string SvgOne = "<rect x=\"3\" y=\"4\" width=\"10\" height=\"10\" rx=\"1\"/>"
        + "<path d=\"M16 6h5M16 10h5M3 18h18\"/>";

    // Styl wyróżnionego produktu (szeroka karta).
    private const string FeatureCss =
        ".shop-feature .shop-price-lg{font-size:1.4em}";

    // Wspólny styl list i kart sklepu osadzany w blokach.
    private const string BlockCss =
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

    /// <summary>
    /// Builds the category picker options. The tree is flattened, the slug becomes the stored
    /// value, and the label comes from ShopCategories.Label, which gets the whole category list as
    /// well as the item.
    /// </summary>
    private static async Task<List<FieldOption>> CategoryOptionsAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Reads through ctx.Data, not ShopStore.Public as the renderers do, so the editor lists
        // come from the plugin's own data context.
        var cats = await new ShopStore(ctx.Data).CategoriesAsync(ct);
        return ShopCategories.Flatten(cats).Select(t =>
            new FieldOption(t.Category.Slug, ShopCategories.Label(cats, t.Category))).ToList();
    }

    /// <summary>
    /// Must run before the blocks are used. The option source names registered here ("categories",
    /// "tags", "products") are the same strings the Select fields refer to through OptionsSource,
    /// so renaming one without the other leaves that picker empty.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        b.OptionsSource("categories", async (ctx, ct) => await CategoryOptionsAsync(ctx, ct));
        b.OptionsSource("tags", async (ctx, ct) =>
        {
            var (_, tags) = await new ShopStore(ctx.Data).FacetsAsync(ct);
            // The tag key is both the stored value and the start of the label, followed by its
            // product count, e.g. tag "wool" used 12 times shows as "wool (12)".
            return tags.Select(t => new FieldOption(t.Tag, $"{t.Tag} ({t.Count})")).ToList();
        });
        b.OptionsSource("products", async (ctx, ct) =>
        {
            var store = new ShopStore(ctx.Data);
            // Product picker options are sorted by name. The option value is the product id
            // written through ShopHtml.Intl, which is the text that ProductAsync and ParseIds
            // later parse back.
            var (page, _) = await store.FindProductsAsync(new ProductQuery { Sort = "name" }, ct);
            return page.Select(p => new FieldOption(ShopHtml.Intl(p.Id), p.Title)).ToList();
        });

        // Shared yes/no options for the three visibility fields. The renderers check for "no" on
        // the summary and price fields, so an empty value still shows them, but they require
        // exactly "yes" for the all-products link.
        FieldOption[] toggle =
        {
            new("yes", "shop.block.yes"), new("no", "shop.block.no")
        };

        // Zestawienie: źródłem wybieralna grupa — wszystkie / kategoria / tag / wyróżnione /
        // najczęściej kupowane / wyprzedaż / ręczny wybór. Pola zależne od źródła pokazuje ShowWhen.
        b.Block(new BlockSpec("shop_products", "shop.block.name", "shop.block.desc")
        {
            Category = "design",
            IconSvg = SvgBag,
            Fields =
            [
                new("heading", "shop.block.heading", FieldKind.Text),
                new("source", "shop.block.source", FieldKind.Select)
                {
                    Default = "all",
                    Options =
                    [
                        new("all", "shop.block.src.all"), new("category", "shop.block.src.category"),
                        new("tag", "shop.block.src.tag"), new("featured", "shop.block.src.featured"),
                        new("top", "shop.block.src.top"), new("sale", "shop.block.src.sale"),
                        new("pick", "shop.block.src.pick")
                    ]
                },
                new("category", "shop.block.category", FieldKind.Select)
                    { OptionsSource = "categories", ShowWhenField = "source", ShowWhenValue = "category" },
                new("tag", "shop.block.tag", FieldKind.Select)
                    { OptionsSource = "tags", ShowWhenField = "source", ShowWhenValue = "tag" },
                new("products", "shop.block.products", FieldKind.ProductList)
                {
                    OptionsSource = "products", Help = "shop.block.productsHelp",
                    ShowWhenField = "source", ShowWhenValue = "pick"
                },
                new("sort", "shop.block.sort", FieldKind.Select)
                {
                    Default = "",
                    Options =
                    [
                        new("", "shop.block.sort.manual"), new("new", "shop.block.sort.new"),
                        new("price_asc", "shop.block.sort.priceAsc"),
                        new("price_desc", "shop.block.sort.priceDesc"),
                        new("name", "shop.block.sort.name")
                    ]
                },
                new("limit", "shop.block.limit", FieldKind.Text)
                    { Default = "4", Help = "shop.block.limitHelp" },
                new("layout", "shop.block.layout", FieldKind.Select)
                {
                    Default = "grid",
                    Options =
                    [
                        new("grid", "shop.block.layout.grid"), new("carousel", "shop.block.layout.carousel"),
                        new("list", "shop.block.layout.list")
                    ]
                },
                new("columns", "shop.block.columns", FieldKind.Select)
                {
                    Default = "auto", ShowWhenField = "layout", ShowWhenValue = "grid",
                    Options =
                    [
                        new("auto", "shop.block.columns.auto"), new("2", "shop.block.columns.2"),
                        new("3", "shop.block.columns.3"), new("4", "shop.block.columns.4")
                    ]
                },
                new("showSummary", "shop.block.showSummary", FieldKind.Select)
                    { Default = "yes", Options = toggle },
                new("showPrice", "shop.block.showPrice", FieldKind.Select)
                    { Default = "yes", Options = toggle },
                new("allLink", "shop.block.allLink", FieldKind.Select)
                    { Default = "no", Options = toggle }
            ]
        }, ProductsAsync);

        // Pojedynczy produkt.
        b.Block(new BlockSpec("shop_product", "shop.block1.name", "shop.block1.desc")
        {
            Category = "design",
            IconSvg = SvgOne,
            Fields =
            [
                new("product", "shop.block1.product", FieldKind.Select) { OptionsSource = "products" },
                new("button", "shop.block1.button", FieldKind.Text)
                    { Help = "shop.block1.buttonHelp" }
            ]
        }, ProductAsync);
    }

    /// <summary>
    /// Returns the field value trimmed, or an empty string when there is no block or the field is
    /// missing, so callers only ever need to test Length and never null.
    /// </summary>
    private static string Field(IPluginContext ctx, string id) => (ctx.Block?.Get(id) ?? "").Trim();

    /// <summary>
    /// Accepts ids separated by commas, semicolons or spaces. Unparsable, zero and negative entries
    /// are dropped, and so are duplicates, e.g. "3, 7;3 x -2" gives [3, 7]. Empty input gives an
    /// empty list.
    /// </summary>
    internal static List<long> ParseIds(string text) =>
        text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0
                ? n : 0)
            .Where(n => n > 0).Distinct().ToList();

    // Zestawienie produktów z wybranego źródła (domyślnie wszystkie).
    private static async Task<PluginResult> ProductsAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Settings and the public store are loaded on every render. Nothing is cached between
        // calls.
        var cfg = ShopConfig.From(ctx.Settings);
        var store = ShopStore.Public(ctx);

        // Limit falls back to 4 when it isn't an integer and is otherwise clamped to 1..48, e.g.
        // "0" becomes 1, "100" becomes 48 and "" becomes 4.
        var limit = int.TryParse(Field(ctx, "limit"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? Math.Clamp(n, 1, 48) : 4;

        var source = Field(ctx, "source");
        // A block saved without a source value still works: it is treated as a category block if a
        // category is set, otherwise as all products.
        if (source.Length == 0) source = Field(ctx, "category").Length > 0 ? "category" : "all";

        // An empty sort means manual order. Several branches below test sort.Length == 0 for that
        // case.
        var sort = ProductQuery.NormaliseSort(Field(ctx, "sort"));
        var query = new ProductQuery { Sort = sort, Take = limit };
        // The target of the optional "all" link. Only a non-empty category or tag replaces the
        // shop root.
        var moreHref = "/shop";
        // Set only by the pick and top sources. When it is non-null and non-empty with no explicit
        // sort, the displayed order is taken from it.
        List<long>? picked = null;

        // Any source value not listed here, including "all", leaves the query with only sort and
        // take.
        switch (source)
        {
            // The manually picked ids restrict the query. An empty pick list still passes Ids, and
            // whatever the store returns for that decides the result.
            case "pick":
                picked = ParseIds(Field(ctx, "products"));
                query = query with { Ids = picked };
                break;
            // If the category field is empty, the query stays unfiltered and the more-link keeps
            // pointing at /shop.
            case "category":
                var category = Field(ctx, "category");
                if (category.Length > 0) { query = query with { Category = category }; moreHref = ShopUrls.Category(category); }
                break;
            // The tag is URL-escaped for the more-link query string and passed raw into the query.
            case "tag":
                var tag = Field(ctx, "tag");
                if (tag.Length > 0) { query = query with { Tag = tag }; moreHref = "/shop?tag=" + Uri.EscapeDataString(tag); }
                break;
            case "featured":
                query = query with { FeaturedOnly = true };
                break;
            case "sale":
                query = query with { OnSaleOnly = true };
                break;
            // Top sellers are ranked ids, limited to the block limit. If there are none, the block
            // falls back to featured products, and when no sort was chosen those are ordered "new"
            // instead of manual.
            case "top":
                picked = await store.TopSellerIdsAsync(limit, ct);
                query = picked.Count > 0 ? query with { Ids = picked } : query with { FeaturedOnly = true };
                if (picked.Count == 0 && sort.Length == 0) query = query with { Sort = "new" };
                break;
        }

        // Wybrane identyfikatory bez własnego sortowania: zachowujemy kolejność z listy.
        var needPage = picked is { Count: > 0 } && sort.Length == 0;
        // For picked ids with manual order, Take is set to 0 rather than the limit so the limit is
        // applied after reordering. Otherwise the store applies sort and limit itself.
        var (page, _) = await store.FindProductsAsync(needPage ? query with { Take = 0 } : query, ct);
        var products = page;
        // Restores the picked order and then cuts to the limit, e.g. picked [9, 2, 5], limit 2,
        // and the store returns 2, 5, 9: ordering by position gives 9, 2, 5, and taking two gives
        // 9, 2.
        if (needPage) products = [.. products.OrderBy(p => picked!.IndexOf(p.Id)).Take(limit)];
        // No matching products produces an empty fragment, so the block leaves no heading or empty
        // container on the page.
        if (products.Count == 0) return PluginResult.Fragment("");

        // Loads variants for all shown products in one call, keeps only active ones and groups
        // them by product id. A product with no active variant gets an empty list when its card is
        // built.
        var variants = (await store.VariantsOfAsync(products.Select(p => p.Id), ct))
            .Where(v => v.Active).GroupBy(v => v.ProductId).ToDictionary(g => g.Key, g => g.ToList());

        // Summary and price are hidden only when their field says exactly "no".
        var view = new ShopPublic.CardView(
            Field(ctx, "showSummary") != "no",
            Field(ctx, "showPrice") != "no",
            false);
        // Layout values other than "list" and "carousel", including empty, fall through to the
        // grid.
        var list = Field(ctx, "layout") == "list";
        // The columns modifier gets a leading space so it can be appended to the grid's class.
        // "auto" or any other value adds nothing and leaves the CSS auto-fill columns in effect.
        var carousel = Field(ctx, "layout") == "carousel";
        // Opcja „auto” → bez klasy modyfikującej → układ auto-fill.
        var columns = Field(ctx, "columns") is "2" or "3" or "4" ? " cols-" + Field(ctx, "columns") : "";

        var b = new StringBuilder("<style>").Append(BlockCss)
            .Append("</style><section class=\"section\"><div class=\"container\"><div class=\"shop shop-block\">");
        var heading = Field(ctx, "heading");
        // The heading is optional and HTML-escaped through ShopHtml.E.
        if (heading.Length > 0) b.Append("<h2>").Append(ShopHtml.E(heading)).Append("</h2>");

        // Cards are built once into their own buffer and then wrapped by whichever layout
        // container is chosen.
        var cards = new StringBuilder();
        foreach (var p in products)
            cards.Append(ShopPublic.CardHtml(ctx, cfg, p,
                variants.TryGetValue(p.Id, out var v) ? v : [], view));

        if (carousel)
        {
            // A random eight-character id lets several carousels on one page each bind their own
            // script to their own element.
            var id = "shop-car-" + Guid.NewGuid().ToString("N")[..8];
            // The arrow labels come from translations and are escaped. The track takes keyboard
            // focus through tabindex so it can be scrolled without the buttons.
            b.Append($"<div class=\"shop-carousel\" id=\"{id}\"><button type=\"button\" class=\"prev\" aria-label=\"{ShopHtml.E(ctx.T("shop.block.prev"))}\">‹</button>"
                + $"<div class=\"track\" tabindex=\"0\">{cards}</div>"
                + $"<button type=\"button\" class=\"next\" aria-label=\"{ShopHtml.E(ctx.T("shop.block.next"))}\">›</button></div>");
            // The doubled braces become single braces in the output. The script hides prev when
            // the track is within 4px of the start and next when it is within 4px of the end,
            // scrolls by 85% of the visible width per click, updates on scroll and resize, and
            // runs once at start to set the initial button state.
            b.Append($"<script>(function(){{var r=document.getElementById('{id}');if(!r)return;var t=r.querySelector('.track'),p=r.querySelector('.prev'),n=r.querySelector('.next');function u(){{p.hidden=t.scrollLeft<4;n.hidden=t.scrollLeft+t.clientWidth>=t.scrollWidth-4}}function g(d){{t.scrollBy({{left:d*t.clientWidth*.85,behavior:'smooth'}})}}p.onclick=function(){{g(-1)}};n.onclick=function(){{g(1)}};t.addEventListener('scroll',u,{{passive:true}});window.addEventListener('resize',u);u()}})()</script>");
        }
        else
            b.Append(list ? "<div class=\"shop-list\">" : "<div class=\"shop-grid" + columns + "\">")
                .Append(cards).Append("</div>");

        // „Wszystkie”: link do pełnej listy (kategorii, tagu albo sklepu). Domyślnie wyłączony.
        if (Field(ctx, "allLink") == "yes")
            b.Append($"<p class=\"shop-more\"><a class=\"shop-btn ghost\" href=\"{ShopHtml.E(moreHref)}\">{ShopHtml.E(ctx.T("shop.block.allLinkText"))}</a></p>");

        // Closes the shop wrapper, the container and the section. The layout div was already
        // closed where it was appended.
        return PluginResult.Fragment(b.Append("</div></div></section>").ToString());
    }

    // Jeden produkt, szeroko (obrazek + tytuł + cena + przycisk do strony produktu).
    private static async Task<PluginResult> ProductAsync(IPluginContext ctx, CancellationToken ct)
    {
        // A missing or non-numeric product field gives an empty fragment before any store access.
        if (!long.TryParse(Field(ctx, "product"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            return PluginResult.Fragment("");

        var cfg = ShopConfig.From(ctx.Settings);
        var store = ShopStore.Public(ctx);
        var product = await store.ProductAsync(id, ct);
        // Products that don't exist or are inactive render nothing instead of an error.
        if (product is null || !product.Active) return PluginResult.Fragment("");

        // Variants feed the price text, the was-price and the sold-out check below.
        var variants = (await store.VariantsAsync(product.Id, true, ct)).ToList();
        // The product URL uses the escaped slug, and the link is escaped again with ShopHtml.E
        // when written into attributes.
        var link = "/shop/" + Uri.EscapeDataString(product.Slug);
        var image = ShopPublic.SafeUrl(product.Image);
        // Uses the editor's button text when it is non-empty, otherwise the translated "shop.view"
        // label.
        var button = Field(ctx, "button") is { Length: > 0 } t ? t : ctx.T("shop.view");

        // FeatureCss is appended after BlockCss so its larger price size comes later in the
        // stylesheet than the shared rules.
        var b = new StringBuilder("<style>").Append(BlockCss).Append(FeatureCss)
            .Append("</style><section class=\"section\"><div class=\"container\"><div class=\"shop shop-block\"><div class=\"shop-feature\">");
        // Without an image an empty span fills the first grid cell, keeping the text in the second
        // column of the two-column feature layout.
        b.Append(image.Length > 0
            ? $"<a class=\"img\" href=\"{ShopHtml.E(link)}\"{ShopImages.Style(ctx, cfg, product, 1200)} " +
              $"aria-label=\"{ShopHtml.E(product.Title)}\"></a>"
            : "<span></span>");

        b.Append($"<div><h3>{ShopHtml.E(product.Title)}</h3>");
        // The summary paragraph is omitted when the summary is empty.
        if (product.Summary.Length > 0)
            b.Append($"<p class=\"shop-muted\">{ShopHtml.E(product.Summary)}</p>");
        // The current price and the optional was-price markup share one paragraph. Only the price
        // text is escaped here, since WasHtml returns markup.
        b.Append($"<p class=\"shop-price shop-price-lg\">{ShopHtml.E(ShopPublic.PriceText(ctx, cfg, product, variants))}"
            + $"{ShopPublic.WasHtml(ctx, cfg, product, variants)}</p>");
        // The sold-out badge is added alongside the price and button, which both stay in place.
        if (ShopPublic.SoldOut(product, variants))
            b.Append($"<p><span class=\"shop-badge bad\">{ShopHtml.E(ctx.T("shop.soldOut"))}</span></p>");
        // Closes the text column, feature grid, shop wrapper, container and section opened above.
        b.Append($"<p><a class=\"shop-btn\" href=\"{ShopHtml.E(link)}\">{ShopHtml.E(button)}</a></p>")
            .Append("</div></div></div></div></section>");

        // Always a fragment: markup on success, and the earlier returns give empty strings.
        return PluginResult.Fragment(b.ToString());
    }
}
