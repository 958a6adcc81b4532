/*
 * Builds the shop's brand section. Register connects two public GET routes, a block type with its
 * fields, a brand options source, a menu element and link targets to the handlers below. The
 * overview page and each brand page load brands and products from ShopStore and render tiles and
 * product cards as HTML strings. They fill a variable dictionary for the page templates, append
 * schema.org JSON-LD, and pass the PageView to ShopPageHost. Tile, BadgeOf, LogoHtml and
 * InPageLanguage are shared by the pages, the block and other shop code, so a change to them
 * affects every brand tile or badge. The block renders standalone, so it inlines both stylesheets
 * and, for the carousel style, a small script.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

/// <summary>Markenwelt: Startseite, Markenseiten, Markenblock, Menüelement und Linkziele.</summary>
internal static class ShopBrands
{
    /// <summary>
    /// Registration order does not matter here. Every handler reads its settings and block fields
    /// again on each call, so no state is kept between requests.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        // One options object is shared by both routes, so the overview and the brand pages answer
        // only GET and are reachable without a login.
        var pub = new PublicRouteOptions { Methods = PluginMethod.Get };
        // The fixed path "/shop/brands" is also hard-coded in the breadcrumbs, the back links, the
        // block's all-brands link, the menu element and the link targets. Changing it here means
        // changing those strings too.
        b.Route("/shop/brands", BrandsPageAsync, pub);
        // The {slug} segment is read back in BrandPageAsync through ctx.Request.R("slug") and
        // trimmed before the store lookup.
        b.Route("/shop/brands/{slug}", BrandPageAsync, pub);
        // Feeds the "brands" multi-select below, whose OptionsSource names this key. The stored
        // values are brand slugs, which BlockAsync later matches exactly against Brand.Slug when
        // source is "pick". The store is called with true here, the same argument the public
        // handlers pass.
        b.OptionsSource("brands", async (ctx, ct) =>
            (await new ShopStore(ctx.Data).BrandsAsync(true, ct)).Select(x => new FieldOption(x.Slug, x.Name)).ToList());
        // Shared by the four yes/no fields. BlockAsync compares their values with the literal
        // strings "yes" and "no", so the option keys must stay as they are.
        var yesNo = new FieldOption[] { new("yes", "shop.block.yes"), new("no", "shop.block.no") };
        // Each field id here must match the string BlockAsync passes to Field. A renamed id
        // silently falls back to the empty string, which then behaves like the default branch in
        // BlockAsync.
        b.Block(new("shop_brands", "shop.blockb.name", "shop.blockb.desc")
        {
            Category = "design", IconSvg = SvgBrands,
            Fields = [
                new("heading", "shop.block.heading", FieldKind.Text),
                new("source", "shop.blockb.source", FieldKind.Select)
                {
                    Default = "all", Options = [new("all", "shop.blockb.src.all"), new("featured", "shop.blockb.src.featured"), new("pick", "shop.blockb.src.pick")]
                },
                new("brands", "shop.blockb.brands", FieldKind.Multi)
                {
                    OptionsSource = "brands", Help = "shop.blockb.brandsHelp", ShowWhenField = "source", ShowWhenValue = "pick"
                },
                new("style", "shop.blockb.style", FieldKind.Select)
                {
                    Default = "logos", Options = [new("logos", "shop.blockb.style.logos"), new("cards", "shop.blockb.style.cards"), new("carousel", "shop.blockb.style.carousel")]
                },
                new("columns", "shop.block.columns", FieldKind.Select)
                {
                    Default = "auto", Options = [new("auto", "shop.block.columns.auto"), new("3", "shop.block.columns.3"), new("4", "shop.block.columns.4"), new("5", "shop.blockb.columns.5"), new("6", "shop.blockb.columns.6")]
                },
                new("showName", "shop.blockb.showName", FieldKind.Select) { Default = "yes", Options = yesNo },
                new("showCount", "shop.blockb.showCount", FieldKind.Select) { Default = "no", Options = yesNo },
                new("frame", "shop.blockb.frame", FieldKind.Select) { Default = "yes", Options = yesNo },
                new("grey", "shop.blockb.grey", FieldKind.Select) { Default = "no", Options = yesNo, Help = "shop.blockb.greyHelp" },
                new("limit", "shop.blockb.limit", FieldKind.Text) { Default = "", Help = "shop.blockb.limitHelp" },
                new("allLink", "shop.block.allLink", FieldKind.Select) { Default = "no", Options = yesNo }
            ]
        }, BlockAsync);
        // The menu element's children are produced on each call by MenuElementAsync, so newly
        // added brands appear without re-registering.
        b.MenuElement(new MenuElementSpec("brands", "shop.el.brands") { Help = "shop.el.brandsHelp", Icon = "award" }, MenuElementAsync);
        // The label key is shown to editors choosing a link; the targets themselves come from
        // LinkTargetsAsync.
        b.LinkTargets("shop.lt.brands", LinkTargetsAsync);
    }

    /// <summary>
    /// Inner SVG markup for the block's editor icon: four rounded rectangles laid out as a
    /// two-by-two grid.
    /// </summary>
    private const string SvgBrands = "<rect x=\"3\" y=\"5\" width=\"7\" height=\"6\" rx=\"1\"/><rect x=\"14\" y=\"5\" width=\"7\" height=\"6\" rx=\"1\"/><rect x=\"3\" y=\"14\" width=\"7\" height=\"6\" rx=\"1\"/><rect x=\"14\" y=\"14\" width=\"7\" height=\"6\" rx=\"1\"/>";

    /// <summary>
    /// Serves two limits: the maximum badge length in CleanBadge and the maximum number of brand
    /// children in MenuElementAsync.
    /// </summary>
    internal const int MaxBadge = 40;

    /// <summary>
    /// Styles for every brand element this class emits: tiles (.shop-brand with badge, logo, name,
    /// count and card variants), the bare and grey modifiers, the brand page head and hero, and the
    /// product page brand link. The default grid fills columns of at least 170px. The cols-N
    /// classes fix the count, cols-5 and cols-6 fall back to three columns below 900px, and every
    /// variant drops to two columns below 600px.
    /// </summary>
    internal const string BrandCss =
        ".shop-brands{display:grid;grid-template-columns:repeat(auto-fill,minmax(170px,1fr));gap:16px}\r\n" +
        ".shop-brands.cols-3{grid-template-columns:repeat(3,minmax(0,1fr))}.shop-brands.cols-4{grid-template-columns:repeat(4,minmax(0,1fr))}.shop-brands.cols-5{grid-template-columns:repeat(5,minmax(0,1fr))}.shop-brands.cols-6{grid-template-columns:repeat(6,minmax(0,1fr))}\r\n" +
        "@media(max-width:900px){.shop-brands.cols-5,.shop-brands.cols-6{grid-template-columns:repeat(3,minmax(0,1fr))}}\r\n" +
        "@media(max-width:600px){.shop-brands,.shop-brands.cols-3,.shop-brands.cols-4,.shop-brands.cols-5,.shop-brands.cols-6{grid-template-columns:repeat(2,minmax(0,1fr));gap:10px}}\r\n" +
        ".shop-brand{display:flex;flex-direction:column;align-items:center;gap:8px;padding:16px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)));border-radius:var(--shop-radius,12px);text-decoration:none;color:inherit;background:var(--shop-card,transparent);transition:transform .2s ease,box-shadow .2s ease}\r\n" +
        ".shop-brand:hover{transform:translateY(-2px);box-shadow:0 12px 28px rgba(0,0,0,.08)}@media(prefers-reduced-motion:reduce){.shop-brand{transition:none}.shop-brand:hover{transform:none}}\r\n" +
        ".shop-brand .logo{display:flex;align-items:center;justify-content:center;width:100%;aspect-ratio:3/2}.shop-brand .logo img{max-width:100%;max-height:100%;object-fit:contain}\r\n" +
        ".shop-brand .logo .ph{font-weight:700;font-size:1.15em;text-align:center;font-family:var(--shop-font-head,var(--font-head,inherit))}\r\n" +
        ".shop-brand{position:relative}.shop-brand .badge,.shop-brandbadge{display:inline-block;padding:3px 9px;border-radius:999px;background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff);font-size:.72em;font-weight:600;letter-spacing:.02em;line-height:1.4;white-space:nowrap}\r\n" +
        ".shop-brand .badge{position:absolute;top:8px;right:8px;z-index:1;max-width:calc(100% - 16px);overflow:hidden;text-overflow:ellipsis}.shop-brandbadge{margin-bottom:6px}\r\n" +
        ".shop-brand.featured{border-color:var(--shop-accent,var(--accent,#1a1a1a));box-shadow:inset 0 0 0 1px var(--shop-accent,var(--accent,#1a1a1a))}\r\n" +
        ".shop-brands.bare .shop-brand.featured,.shop-carousel.bare .shop-brand.featured{border-color:var(--shop-accent,var(--accent,#1a1a1a));background:transparent}\r\n" +
        ".shop-brandsec{margin:0 0 36px}.shop-brandsec>h2{margin:0 0 16px;font-family:var(--shop-font-head,var(--font-head,inherit))}\r\n" +
        ".shop-brand .name{font-weight:600;text-align:center;font-family:var(--shop-font-head,var(--font-head,inherit))}.shop-brand .count{font-size:.8em;opacity:.65}\r\n" +
        ".shop-brand.card{align-items:stretch;text-align:left}.shop-brand.card .logo{aspect-ratio:auto;height:120px;padding:6px 0}.shop-brand.card .name{text-align:left}.shop-brand.card .summary{font-size:.9em;opacity:.8;margin:0}\r\n" +
        ".shop-brands.bare .shop-brand,.shop-carousel.bare .shop-brand{border-color:transparent;background:transparent}.shop-brands.bare .shop-brand:hover,.shop-carousel.bare .shop-brand:hover{box-shadow:none}\r\n" +
        ".shop-brands.grey .shop-brand img,.shop-carousel.grey .shop-brand img{filter:grayscale(1);opacity:.7;transition:filter .2s ease,opacity .2s ease}.shop-brands.grey .shop-brand:hover img,.shop-carousel.grey .shop-brand:hover img{filter:none;opacity:1}\r\n" +
        ".shop-carousel .track .shop-brand{flex:0 0 min(190px,44%);scroll-snap-align:start}\r\n" +
        ".shop-brandhead{display:flex;gap:28px;align-items:center;margin:0 0 22px}.shop-brandhead .logo{flex:none;width:200px;max-height:130px;display:flex;align-items:center;justify-content:center}\r\n" +
        ".shop-brandhead .logo img{max-width:100%;max-height:130px;object-fit:contain}.shop-brandhead h1{margin:0 0 8px}.shop-brandhead p{margin:0 0 8px}\r\n" +
        "@media(max-width:640px){.shop-brandhead{flex-direction:column;align-items:flex-start;gap:14px}.shop-brandhead .logo{width:150px}}\r\n" +
        ".shop-brandhero{aspect-ratio:21/8;border-radius:var(--shop-radius,12px);background:rgba(0,0,0,.06) center/cover no-repeat;margin:0 0 26px}\r\n" +
        ".shop-branddetails{margin:0 0 30px;max-width:860px}.shop-brandsite{font-size:.92em}.shop-brandlink{display:inline-flex;align-items:center;gap:10px;margin:0 0 8px;text-decoration:none;font-size:.9em;opacity:.85}\r\n" +
        ".shop-brandlink img{height:34px;max-width:120px;object-fit:contain}.shop-brandlink:hover{opacity:1}";

    /// <summary>
    /// General shop rules the block relies on when it renders outside a shop page. These cover the
    /// .shop container, buttons, .shop-more and the .shop-carousel track and arrow buttons.
    /// BlockAsync always writes this before BrandCss, so later brand rules such as the carousel
    /// tile width override the generic card width.
    /// </summary>
    private const string BlockBaseCss =
        ".shop{max-width:1100px;margin:0 auto;padding:24px 16px;color:inherit}.shop.shop-block{max-width:none;padding:0}\r\n" +
        ".shop h1,.shop h2,.shop h3{font-family:var(--shop-font-head,var(--font-head,inherit))}.shop h1{margin:0 0 16px}.shop h2{margin:28px 0 12px}.shop.shop-block h2{margin-top:0}.shop a{color:var(--shop-link,inherit)}\r\n" +
        ".shop-muted{opacity:.7}.shop-small{font-size:.85em}\r\n" +
        ".shop-grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(230px,1fr));gap:20px}\r\n" +
        ".shop-grid.cols-2{grid-template-columns:repeat(2,minmax(0,1fr))}.shop-grid.cols-3{grid-template-columns:repeat(3,minmax(0,1fr))}.shop-grid.cols-4{grid-template-columns:repeat(4,minmax(0,1fr))}\r\n" +
        "@media(max-width:900px){.shop-grid.cols-3,.shop-grid.cols-4{grid-template-columns:repeat(2,minmax(0,1fr))}}\r\n" +
        "@media(max-width:520px){.shop-grid,.shop-grid.cols-2,.shop-grid.cols-3,.shop-grid.cols-4{grid-template-columns:repeat(2,minmax(0,1fr));gap:12px}.shop-card .body{padding:9px 10px;gap:3px}.shop-card .title{font-size:.94em;line-height:1.3}.shop-card .shop-tags{display:none}.shop-card .shop-btn{padding:8px 10px}}\r\n" +
        "@media(max-width:340px){.shop-grid,.shop-grid.cols-2,.shop-grid.cols-3,.shop-grid.cols-4{grid-template-columns:minmax(0,1fr)}}\r\n" +
        ".shop-card{display:flex;flex-direction:column;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)));border-radius:var(--shop-radius,12px);overflow:hidden;background:var(--shop-card,transparent);transition:transform .2s ease,box-shadow .2s ease}\r\n" +
        ".shop-card:hover{transform:translateY(-3px);box-shadow:0 14px 34px rgba(0,0,0,.09)}@media(prefers-reduced-motion:reduce){.shop-card,.shop-subcat{transition:none}.shop-card:hover,.shop-subcat:hover{transform:none}}\r\n" +
        ".shop-card .img{aspect-ratio:4/3;background:rgba(0,0,0,.06) center/cover no-repeat}.shop-card .body{padding:12px 14px;display:flex;flex-direction:column;gap:6px;flex:1}\r\n" +
        ".shop-card .title{font-weight:600;text-decoration:none;font-family:var(--shop-font-head,var(--font-head,inherit));font-size:1.05em;line-height:1.3}.shop-price{font-weight:700}.shop-card .shop-price{font-size:1.08em;margin-top:auto}\r\n" +
        "[data-shop-price]{font-size:1.7em;font-weight:700;font-family:var(--shop-font-head,var(--font-head,inherit));line-height:1.2}\r\n" +
        ".shop-list{display:grid;gap:14px}.shop-list .shop-card{flex-direction:row}.shop-list .shop-card .img{aspect-ratio:auto;width:170px;min-height:130px;flex:none}\r\n" +
        "@media(max-width:520px){.shop-list .shop-card .img{width:100px;min-height:100px}}\r\n" +
        ".shop-feature{display:grid;grid-template-columns:minmax(0,1fr) minmax(0,1fr);gap:28px;align-items:center}@media(max-width:700px){.shop-feature{grid-template-columns:minmax(0,1fr)}}\r\n" +
        ".shop-feature .img{display:block;aspect-ratio:4/3;border-radius:10px;background:rgba(0,0,0,.06) center/cover no-repeat}.shop-feature h3{margin:0 0 8px;font-size:1.5em}\r\n" +
        ".shop-express{display:flex;flex-wrap:wrap;gap:8px;align-items:center;margin-top:10px}.shop-express .shop-btn{flex:1 1 auto;text-align:center}\r\n" +
        ".shop-remind{margin-top:14px;padding-top:12px;border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.15)))}.shop-remind-row{display:flex;gap:8px;margin:6px 0}.shop-remind-row input{flex:1;min-width:0}\r\n" +
        ".shop-est{margin:14px 0;padding:12px 14px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.15)));border-radius:10px}.shop-est-form{display:flex;gap:8px;align-items:center;flex-wrap:wrap;margin:0 0 8px}.shop-est-form label{font-weight:600}.shop-est select{padding:7px 30px 7px 10px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));border-radius:8px;font:inherit;background-color:transparent;color:inherit;cursor:pointer;max-width:100%}\r\n" +
        ".shop-est-list{list-style:none;margin:0 0 8px;padding:0}.shop-est-list li,.shop-est-total{display:flex;justify-content:space-between;gap:12px;padding:3px 0}.shop-est-total{border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.15)));margin:6px 0}\r\n" +
        ".shop-opts{display:grid;gap:14px;margin-bottom:14px}.shop-optlabel{font-size:.85em;opacity:.7;margin-bottom:6px}.shop-chips{display:flex;gap:8px;flex-wrap:wrap}\r\n" +
        ".shop-chip{padding:8px 16px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.25)));border-radius:var(--shop-radius,10px);background:transparent;color:inherit;font:inherit;cursor:pointer}\r\n" +
        ".shop-chip[aria-checked=true]{border-color:var(--shop-accent,var(--accent,#1a1a1a));box-shadow:0 0 0 1px var(--shop-accent,var(--accent,#1a1a1a));font-weight:600}\r\n" +
        ".shop-chip.na{opacity:.45;text-decoration:line-through}.shop-chip:focus-visible{outline:2px solid var(--shop-accent,var(--accent,#1a1a1a));outline-offset:2px}.shop-form button[disabled]{opacity:.5;cursor:not-allowed}\r\n" +
        ".shop-tags{display:flex;gap:6px;flex-wrap:wrap}.shop-tags a{padding:2px 10px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));border-radius:99px;font-size:.8em;text-decoration:none}\r\n" +
        ".shop-tags a.on{background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff)}\r\n" +
        ".shop-btn,.shop a.shop-btn{display:inline-block;padding:11px 22px;border-radius:var(--btn-radius,8px);border:1px solid var(--shop-accent,var(--accent,#1a1a1a));background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff);font:inherit;font-weight:600;cursor:pointer;text-decoration:none;transition:filter .15s ease,transform .15s ease}\r\n" +
        ".shop-btn:hover:not([disabled]){filter:brightness(.92)}.shop-btn:active:not([disabled]){transform:translateY(1px)}\r\n" +
        ".shop-btn.ghost,.shop a.shop-btn.ghost{background:transparent;color:inherit}.shop-btn[disabled]{opacity:.5;cursor:not-allowed}\r\n" +
        ".shop-badge{display:inline-block;padding:2px 10px;border-radius:99px;font-size:.8em;background:rgba(0,0,0,.08)}.shop-badge.ok{background:#d9f0dc;color:#1d5b28}.shop-badge.warn{background:#fdf0cf;color:#6b4e00}.shop-badge.bad{background:#f8d9d9;color:#8a1f1f}.shop-badge.pickup{background:#fdf0cf;color:#6b4e00}\r\n" +
        ".shop-pickup{margin:12px 0;padding:10px 14px;border-radius:var(--shop-radius,8px);border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.15)));background:#fdf6e3;font-size:.92em}\r\n" +
        ".shop-carousel{position:relative}.shop-carousel .track{display:flex;gap:20px;overflow-x:auto;scroll-snap-type:x mandatory;scroll-behavior:smooth;padding:2px 2px 12px;scrollbar-width:thin}\r\n" +
        ".shop-carousel .track .shop-card{flex:0 0 min(260px,78%);scroll-snap-align:start}\r\n" +
        ".shop-carousel button{position:absolute;top:38%;z-index:2;width:42px;height:42px;border-radius:50%;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));background:var(--shop-bg,var(--bg,#fff));color:inherit;font-size:26px;line-height:1;cursor:pointer;box-shadow:0 2px 8px rgba(0,0,0,.15)}\r\n" +
        ".shop-carousel button[hidden]{display:none}.shop-carousel .prev{left:-10px}.shop-carousel .next{right:-10px}\r\n" +
        ".shop-trust{list-style:none;margin:18px 0 0;padding:14px 0 0;border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)));display:grid;gap:9px;font-size:.92em}\r\n" +
        ".shop-guarantee{margin:12px 0}.shop-guarantee.compact{margin:0}.shop-guarantee>summary{cursor:pointer;list-style:none;text-decoration:underline;text-underline-offset:3px}.shop-guarantee>summary::-webkit-details-marker{display:none}\r\n" +
        ".shop-guarantee>summary .close{display:none}.shop-guarantee[open]>summary{position:fixed;top:14px;right:16px;z-index:9991;width:44px;height:44px;border-radius:50%;background:#fff;color:#111;text-decoration:none;display:flex;align-items:center;justify-content:center;font-size:28px;line-height:1;box-shadow:0 2px 12px rgba(0,0,0,.35)}\r\n" +
        ".shop-guarantee[open]>summary .open{display:none}.shop-guarantee[open]>summary .close{display:block}\r\n" +
        ".shop-guarantee-body{position:fixed;inset:0;z-index:9990;background:rgba(0,0,0,.92);overflow:auto;padding:64px 16px 32px;display:flex;justify-content:center;align-items:flex-start}\r\n" +
        ".shop-guarantee-sheet{width:min(595px,100%)}.shop-guarantee-sheet img,.shop-guarantee-page img{display:block;width:100%;height:auto;background:#fff}.shop-guarantee-sheet p{margin:10px 0 0;text-align:center}.shop-guarantee-sheet p a{color:#fff}\r\n" +
        ".shop-guarantee-page{max-width:595px}.shop-guarantee-page p{margin:10px 0 0}\r\n" +
        ".shop-trust li{display:flex;align-items:center;gap:10px}.shop-trust svg{flex:none;width:20px;height:20px;fill:none;stroke:var(--shop-accent,var(--accent,currentColor));stroke-width:1.8;stroke-linecap:round;stroke-linejoin:round}\r\n" +
        ".shop input[type=radio],.shop input[type=checkbox],.shop-form input[type=radio],.shop-form input[type=checkbox]{accent-color:var(--shop-accent,var(--accent,currentColor))}\r\n" +
        ".shop-more{margin-top:16px}.shop-was{font-weight:400;opacity:.6;margin-left:4px}.shop-coupon{margin-top:18px;display:flex;gap:8px;align-items:center;flex-wrap:wrap}\r\n" +
        ".shop-coupon input[type=text]{padding:9px 12px;border:1px solid rgba(0,0,0,.25);border-radius:6px;font:inherit;text-transform:uppercase}";

    /// <summary>
    /// The 640 passed to ShopImages.Url is the requested image width. When the resolved URL is
    /// empty, the brand name is shown as styled text in the .ph placeholder instead of an image, so
    /// a tile is never blank.
    /// </summary>
    internal static string LogoHtml(IPluginContext ctx, Brand x)
    {
        var url = ShopImages.Url(ctx, x.Logo, 640);
        return url.Length > 0
            ? $"<img src=\"{ShopHtml.E(url)}\" alt=\"{ShopHtml.E(x.Name)}\" loading=\"lazy\">"
            : $"<span class=\"ph\">{ShopHtml.E(x.Name)}</span>";
    }

    /// <summary>Text/Badge der Kachel: Whitespace-Normalisierung + Längenbegrenzung.</summary>
    internal static string CleanBadge(string? s)
    {
        // Splitting on a null separator splits on any whitespace, and the empty entries are
        // dropped. For example, "  New\n  in  stock " becomes "New in stock". Null input yields an
        // empty string.
        var t = string.Join(' ', (s ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Text over 40 characters is cut to the first 40 and then trailing spaces are trimmed, so
        // a cut that lands after a space returns fewer than 40 characters.
        return t.Length > MaxBadge ? t[..MaxBadge].TrimEnd() : t;
    }

    /// <summary>Anzeige-Badge: eigenes Badge, sonst (Marke hervorgehoben) der Standard-Text.</summary>
    internal static string BadgeOf(IPluginContext ctx, Brand x) =>
        x.Badge.Length > 0 ? x.Badge
        : x.Featured ? CleanBadge(InPageLanguage(ctx, "brands.featuredBadge", "shop.brands.featuredBadge")) : "";

    /// <summary>Feste Seitentexte: ein eigener Admin-Wert hat Vorrang; die unveränderte deutsche
    /// Vorgabe wird in die Sprache des Besuchers übersetzt.</summary>
    internal static string InPageLanguage(IPluginContext ctx, string key, string textKey)
    {
        // An admin who clears the setting gets an empty string back, which callers treat as "hide
        // this". For example, an empty featured heading suppresses the featured section on the
        // overview page.
        var v = ctx.Settings.Get(key).Trim();
        // Only a value identical to the German default (after trimming) is swapped for the
        // translated text key. Any edited value, even a small change, is shown exactly as entered
        // in every language.
        return v == ShopConfig.GermanDefault(key) ? ctx.T(textKey) : v;
    }

    /// <summary>Eine Markenkachel: Badge · Logo · Name · Anzahl.</summary>
    internal static string Tile(IPluginContext ctx, Brand x, bool card, bool name, int? count)
    {
        // Bei aria-label den Badge mitsprechen (sonst geht die Heraushebung verloren).
        var badge = BadgeOf(ctx, x);
        // The " featured" class gives highlighted brands the accent border from BrandCss. " card"
        // switches to the left-aligned layout with a fixed-height logo.
        var cls = "shop-brand" + (card ? " card" : "") + (x.Featured ? " featured" : "");
        // The aria-label and title are only added when neither a name nor a card is shown. In that
        // case the tile holds just a logo, so the link needs its text from these attributes.
        var sb = new StringBuilder($"<a class=\"{cls}\" href=\"{ShopHtml.E(ShopUrls.Brand(x.Slug))}\"" +
            (name || card ? "" : $" aria-label=\"{ShopHtml.E(x.Name + (badge.Length > 0 ? " – " + badge : ""))}\" title=\"{ShopHtml.E(x.Name)}\"") + ">");
        // Das Badge liegt absolut zur Kachel → die Logo-Flex-Box mittig ganz unangetastet.
        if (badge.Length > 0) sb.Append($"<span class=\"badge\">{ShopHtml.E(badge)}</span>");
        // The logo span is always written, so every tile has the same logo box with a fixed aspect
        // ratio and tiles line up in the grid.
        sb.Append($"<span class=\"logo\">{LogoHtml(ctx, x)}</span>");
        // The name span is only appended when the logo passes ShopPublic.SafeUrl. Without such a
        // logo, LogoHtml can fall back to its name placeholder, so the name is not printed twice.
        if ((name || card) && ShopPublic.SafeUrl(x.Logo).Length > 0) sb.Append($"<span class=\"name\">{ShopHtml.E(x.Name)}</span>");
        // Cards cut summaries longer than 160 characters to the first 160, trim them and add an
        // ellipsis. The visible text is therefore at most 161 characters.
        if (card && x.Summary.Length > 0) sb.Append($"<p class=\"summary\">{ShopHtml.E(x.Summary.Length > 160 ? x.Summary[..160].TrimEnd() + "…" : x.Summary)}</p>");
        // A null count writes nothing. A zero is still shown, and callers that pass
        // GetValueOrDefault on an int dictionary always get a number, so brands missing from the
        // counts display 0.
        if (count is { } c) sb.Append($"<span class=\"count\">{ShopHtml.E(ShopPublic.ProductCount(ctx, c))}</span>");
        return sb.Append("</a>").ToString();
    }

    /// <summary>
    /// Only root-relative paths get the site origin prepended, as og:image and JSON-LD need
    /// absolute URLs. A path like "/media/logo.png" becomes origin + "/media/logo.png", and values
    /// not starting with '/' are returned unchanged.
    /// </summary>
    private static string Abs(IPluginContext ctx, string url) => url.StartsWith('/') ? ctx.Site.Origin + url : url;

    /// <summary>Herstellerseite prüfen: nur http(s) mit Hostnamen und ohne Zeichen, die ein Attribut verlassen könnten.</summary>
    internal static string SafeWebsite(string? url)
    {
        // Null becomes an empty string, and surrounding whitespace is removed before every check,
        // so the returned value is the trimmed form.
        var u = (url ?? "").Trim();
        // Empty input and anything longer than 300 characters return an empty string, which
        // callers read as "no website".
        if (u.Length == 0 || u.Length > 300) return "";
        if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) u = "https://" + u;
        // Four checks must all pass. The URL must parse as absolute, its scheme must be http or
        // https, and its host must contain a dot, which rejects single-label hosts such as
        // "localhost". The string must also contain none of the listed quote, angle, space or
        // backslash characters. The returned string is the possibly prefixed input, not the parsed
        // Uri.
        return Uri.TryCreate(u, UriKind.Absolute, out var x) && (x.Scheme is "http" or "https") && x.Host.Contains('.') && u.IndexOfAny(['"', '\'', '<', '>', ' ', '\\']) < 0 ? u : "";
    }

    /// <summary>Markenangaben zum Artikel: Name, Link, Logo und fertiges HTML für die Produktseite.</summary>
    internal static async Task<(Brand? Brand, Dictionary<string, string> Vars)> ForProductAsync(IPluginContext ctx, ShopStore store, Product p, CancellationToken ct)
    {
        // Products without a brand slug skip the store lookup entirely.
        var b = p.Brand.Length > 0 ? await store.BrandBySlugAsync(p.Brand, ct) : null;
        // A missing brand and an inactive one are handled alike. All four template keys are still
        // returned as empty strings, so product templates can use them unconditionally.
        if (b is not { Active: true })
            return (null, new() { ["brand"] = "", ["brand_url"] = "", ["brand_logo_url"] = "", ["brand_html"] = "" });
        // The same relative brand URL goes into the link and into "brand_url".
        var url = ShopUrls.Brand(b.Slug);
        // "brand_logo_url" holds the checked original logo path, while the img tag below asks
        // ShopImages for a 320-wide version of it.
        var logo = ShopPublic.SafeUrl(b.Logo);
        // Without a usable logo the brand name is shown in bold instead. The trailing span is the
        // translated "more from" text with the brand name as its argument.
        var html = $"<a class=\"shop-brandlink\" href=\"{ShopHtml.E(url)}\">"
            + (logo.Length > 0 ? $"<img src=\"{ShopHtml.E(ShopImages.Url(ctx, logo, 320))}\" alt=\"{ShopHtml.E(b.Name)}\">" : $"<strong>{ShopHtml.E(b.Name)}</strong>")
            + $"<span>{ShopHtml.E(ctx.T("shop.brand.more", b.Name))}</span></a>";
        // The brand is returned alongside the variables so callers can use its other fields
        // without a second store lookup.
        return (b, new() { ["brand"] = b.Name, ["brand_url"] = url, ["brand_logo_url"] = logo, ["brand_html"] = html });
    }

    // ── Markenstartseite ──────────────────────────────────────────────────

    public static async Task<PluginResult> BrandsPageAsync(IPluginContext ctx, CancellationToken ct)
        => await ShopPageHost.RunAsync(ctx, "brands", await BrandsViewAsync(ctx, ct), ct);

    /// <summary>
    /// Builds the overview page from the active brand list and per-brand product counts. Both are
    /// loaded with the same true argument, and counts are looked up by slug.
    /// </summary>
    internal static async Task<PageView> BrandsViewAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The overview reads through ShopStore.Public, while the options source in Register
        // constructs a store directly from ctx.Data.
        var store = ShopStore.Public(ctx);
        // The order of this list is kept throughout: tiles, sections and JSON-LD positions all
        // follow it.
        var brands = await store.BrandsAsync(true, ct);
        var counts = await store.BrandCountsAsync(true, ct);
        // Collects the whole grid, either the empty-message paragraph or the featured and other
        // sections concatenated.
        var sb = new StringBuilder();
        // Leerer Featured-Titel = keine Hervorhebungs-Sektion (auch Design-Editor-Wert "").
        var fh = InPageLanguage(ctx, "brands.featuredHeading", "shop.brands.featuredHeading");
        // Featured brands are split out only when a heading exists. For example, with five brands
        // of which two are featured and a heading set, feat holds two and rest holds three. With
        // an empty heading, feat is empty and all five land in rest.
        var feat = fh.Length > 0 ? brands.Where(x => x.Featured).ToList() : new List<Brand>();
        // When no brand is featured, rest is every brand. This way featured brands are never lost
        // when the featured section is off.
        var rest = feat.Count > 0 ? brands.Where(x => !x.Featured).ToList() : brands.ToList();

        // Every overview tile is a card with its name, and the count is always passed. Missing
        // slugs yield 0 from GetValueOrDefault, so each card shows a count.
        string Tiles(IEnumerable<Brand> list) => Section(ctx, list, true, counts);
        static string Section(IPluginContext c, IEnumerable<Brand> list, bool card, IReadOnlyDictionary<string, int> counts) =>
            string.Concat(list.Select(x => Tile(c, x, card, name: true, counts.GetValueOrDefault(x.Slug))));

        // Alle Kacheln als Karten mit Name und Anzahl.
        string featured = feat.Count == 0 ? "" : $"<section class=\"shop-brandsec featured\"><h2>{ShopHtml.E(fh)}</h2><div class=\"shop-brands\">{Tiles(feat)}</div></section>";
        // The "all brands" heading and wrapping section appear only when a featured section
        // exists. Otherwise the grid stands alone, so a shop without featured brands shows one
        // unheaded grid.
        string others = rest.Count == 0 ? "" : $"{(feat.Count > 0 ? $"<section class=\"shop-brandsec\"><h2>{ShopHtml.E(ctx.T("shop.brands.all"))}</h2>" : "")}<div class=\"shop-brands\">{Tiles(rest)}</div>{(feat.Count > 0 ? "</section>" : "")}";
        // The empty message depends only on the brand count, so featured_html and others_html are
        // both empty strings in that case.
        if (brands.Count == 0) sb.Append($"<p class=\"shop-muted\">{ShopHtml.E(ctx.T("shop.brands.empty"))}</p>");
        else sb.Append(featured).Append(others);

        // The title is reused for the template variable, the breadcrumb, the JSON-LD list name and
        // the PageView.
        var title = ctx.T("shop.brands");
        // Besides the combined grid_html, the two sections are exposed separately, so a template
        // can place featured and other brands apart.
        var vars = new Dictionary<string, string>
        {
            ["title"] = title, ["total"] = ShopHtml.Intl(brands.Count), ["grid_html"] = sb.ToString(),
            ["featured_html"] = featured, ["others_html"] = others,
            ["crumbs_html"] = $"<p class=\"shop-crumbs\"><a href=\"/shop\">{ShopHtml.E(ctx.T("shop.title"))}</a> › {ShopHtml.E(title)}</p>"
        };
        var tail = "<script type=\"application/ld+json\">" + new JsonObject
        {
            // Lists every active brand in the order shown on the page, including featured ones, as
            // one schema.org ItemList.
            ["@context"] = "https://schema.org", ["@type"] = "ItemList", ["name"] = title,
            ["itemListElement"] = new JsonArray(brands.Select((x, i) => (JsonNode)new JsonObject
            {
                // Positions are one-based, so the first brand gets 1. URLs are made absolute with
                // the site origin.
                ["@type"] = "ListItem", ["position"] = i + 1, ["url"] = ctx.Site.Origin + ShopUrls.Brand(x.Slug), ["name"] = x.Name
            }).ToArray())
        }.ToJsonString().Replace("<", "\\u003c") + "</script>";
        // The description text receives the site name as its argument. The rendered "brands" part
        // and the same variables go to the host together with the JSON-LD tail.
        return new(null, title, ctx.T("shop.brands.description", ctx.Site.Name), vars, ctx.RenderPart("brands", vars)) { Tail = tail };
    }

    // ── Markenseite mit ihren Artikeln ───────────────────────────────────

    public static async Task<PluginResult> BrandPageAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Read only for the not-found page. BrandViewAsync reads its own copy of the
        // configuration.
        var cfg = ShopConfig.From(ctx.Settings);
        var store = ShopStore.Public(ctx);
        // An empty or unknown slug yields null and falls into the 404 branch below.
        var b = await store.BrandBySlugAsync(ctx.Request.R("slug").Trim(), ct);
        // The condition groups as "b is null" or "(inactive and not admin)". Admins can therefore
        // open inactive brands, which BrandViewAsync then marks with a notice and noindex.
        if (b is null || !b.Active && !ctx.User.IsAdmin)
            return await ShopHtml.PageAsync(ctx, cfg, ctx.T("shop.notFound"),
                $"<h1>{ShopHtml.E(ctx.T("shop.notFound"))}</h1><p><a href=\"/shop/brands\">{ShopHtml.E(ctx.T("shop.brands.back"))}</a></p>", status: 404, noIndex: true);
        // The brand page is rendered through the same host as the overview, using the "brand" page
        // key.
        return await ShopPageHost.RunAsync(ctx, "brand", await BrandViewAsync(ctx, store, b, ct), ct);
    }

    /// <summary>
    /// Renders one brand with one page of its products. Its inputs are the page number and the sort
    /// from the query string, and the page size comes from the configuration.
    /// </summary>
    internal static async Task<PageView> BrandViewAsync(IPluginContext ctx, ShopStore store, Brand x, CancellationToken ct)
    {
        var cfg = ShopConfig.From(ctx.Settings);
        // Skip is derived from the page number. For example, page 3 with PerPage 24 skips 48
        // products and takes 24.
        var page = ShopPublic.PageOf(ctx);
        // The normalised sort is also written back into pager links, so every page keeps the
        // visitor's chosen order.
        var sort = ProductQuery.NormaliseSort(ctx.Request.Q("sort"));
        var (items, total) = await store.FindProductsAsync(new() { Brands = [x.Slug], Sort = sort, Skip = (page - 1) * cfg.PerPage, Take = cfg.PerPage }, ct);
        // A page beyond the last one returns 404. For example, total 30 with PerPage 24 allows
        // pages 1 and 2, so page 3 finds no items and ends here. A brand with no products at all
        // never matches because total is 0, and it renders an empty listing instead.
        if (items.Count == 0 && total > 0 && page > 1)
            return PageView.Done(await ShopHtml.PageAsync(ctx, cfg, ctx.T("shop.notFound"),
                $"<h1>{ShopHtml.E(ctx.T("shop.notFound"))}</h1><p><a href=\"{ShopHtml.E(ShopUrls.Brand(x.Slug))}\">{ShopHtml.E(x.Name)}</a></p>", status: 404, noIndex: true));
        // Variants are loaded in one call for all products on the page. Only active variants are
        // kept, grouped into a lookup by product id.
        var varsBy = (await store.VariantsOfAsync([.. items.Select(p => p.Id)], ct))
            .Where(v => v.Active).GroupBy(v => v.ProductId).ToDictionary(g => g.Key, g => g.ToList());
        // The relative brand path is reused for the pager, the canonical og:url and the JSON-LD
        // ids.
        var path = ShopUrls.Brand(x.Slug);
        var grid = new StringBuilder();
        // With no items the grid stays empty, so the template receives an empty products_html
        // rather than an empty div.
        if (items.Count > 0)
        {
            grid.Append("<div class=\"shop-grid\">");
            // Products without active variants get an empty list. Cards use the shop's default
            // view (summary and price, no tags).
            foreach (var p in items) grid.Append(ShopPublic.CardHtml(ctx, cfg, p, varsBy.TryGetValue(p.Id, out var v) ? v : [],
                ShopPublic.CardView.Default));
            grid.Append("</div>");
        }
        var pager = new StringBuilder();
        // For example, total 50 with PerPage 24 gives Ceiling(2.08) = 3 pages. A single page
        // writes no pager at all.
        var pages = (int)Math.Ceiling(total / (double)cfg.PerPage);
        if (pages > 1)
        {
            pager.Append("<div class=\"shop-pager\">");
            for (var i = 1; i <= pages; i++)
            {
                // Page 1 without a sort links to the bare path. Page 2 sorted by "price" links to
                // path + "?sort=price&page=2". Empty parts are filtered out before joining, so no
                // stray "&" or "?" appears.
                var href = path + (i > 1 || sort.Length > 0
                    ? "?" + string.Join("&", new[] { sort.Length > 0 ? "sort=" + Uri.EscapeDataString(sort) : "", i > 1 ? "page=" + ShopHtml.Intl(i) : "" }.Where(s => s.Length > 0))
                    : "");
                // The current page is written as a span, not a link.
                pager.Append(i == page ? $"<span class=\"on\">{i}</span>" : $"<a href=\"{ShopHtml.E(href)}\">{i}</a>");
            }
            pager.Append("</div>");
        }
        // Logo and hero image go through ShopPublic.SafeUrl, and the website through SafeWebsite.
        // Each yields an empty string when it is not usable, which every following condition
        // checks.
        var logo = ShopPublic.SafeUrl(x.Logo);
        var image = ShopPublic.SafeUrl(x.Image);
        var website = SafeWebsite(x.Website);
        // The website link opens in a new tab with rel="noopener".
        var webHtml = website.Length > 0
            ? $"<p class=\"shop-brandsite\"><a href=\"{ShopHtml.E(website)}\" target=\"_blank\" rel=\"noopener\">{ShopHtml.E(ctx.T("shop.brand.website"))} ↗</a></p>" : "";
        // The page head asks for a 640-wide logo and omits the logo block when no logo is usable.
        var logoHtml = logo.Length > 0 ? $"<div class=\"logo\"><img src=\"{ShopHtml.E(ShopImages.Url(ctx, logo, 640))}\" alt=\"{ShopHtml.E(x.Name)}\"></div>" : "";
        // The badge uses the same rules as the tiles: the brand's own badge wins, and featured
        // brands otherwise get the default featured text.
        var badge = BadgeOf(ctx, x);
        // The head carries the " featured" class for highlighted brands. Each optional part (logo,
        // badge, summary, website link) is only written when non-empty.
        var head = $"<div class=\"shop-brandhead{(x.Featured ? " featured" : "")}\">{logoHtml}<div>{(badge.Length > 0 ? $"<span class=\"shop-brandbadge\">{ShopHtml.E(badge)}</span>" : "")}<h1>{ShopHtml.E(x.Name)}</h1>{(x.Summary.Length > 0 ? $"<p class=\"shop-muted\">{ShopHtml.E(x.Summary)}</p>" : "")}{webHtml}</div></div>";
        // Links to the catalog filtered by this brand's slug, starting at page 1. Used for the
        // "more" button shown when the brand has products.
        var toFilter = ShopUrls.Catalog("", "", "", "", 1, [new("brand", x.Slug)]);
        // The notice is appended to the breadcrumbs so it appears wherever the template places
        // them. Only admins reach this point for inactive brands.
        var inactive = x.Active ? "" : ShopHtml.Alert(ctx.T("shop.brand.inactiveNote"), "info");
        // Templates get both the raw values (URLs, name, summary, total) and ready-made HTML
        // pieces. Empty pieces stay as empty strings, so templates need no extra conditions.
        var vars = new Dictionary<string, string>
        {
            ["title"] = x.Name, ["name"] = x.Name, ["summary"] = x.Summary, ["url"] = path, ["logo_url"] = logo, ["image_url"] = image, ["website"] = website, ["total"] = ShopHtml.Intl(total),
            ["crumbs_html"] = $"<p class=\"shop-crumbs\"><a href=\"/shop\">{ShopHtml.E(ctx.T("shop.title"))}</a> › <a href=\"/shop/brands\">{ShopHtml.E(ctx.T("shop.brands"))}</a> › {ShopHtml.E(x.Name)}</p>" + inactive,
            ["head_html"] = head, ["logo_html"] = logoHtml, ["website_html"] = webHtml,
            ["image_html"] = image.Length > 0 ? $"<div class=\"shop-brandhero\"{ShopImages.Style(ctx, cfg, image, 1920, null)} role=\"img\" aria-label=\"{ShopHtml.E(x.Name)}\"></div>" : "",
            ["details_html"] = x.DetailsHtml.Length > 0 ? $"<div class=\"shop-desc shop-branddetails\">{x.DetailsHtml}</div>" : "",
            ["products_heading"] = total > 0 ? ctx.T("shop.brand.products", x.Name) : "", ["products_html"] = grid.ToString(), ["pager_html"] = pager.ToString(),
            ["more_html"] = total > 0 ? $"<p class=\"shop-more\"><a class=\"shop-btn ghost\" href=\"{ShopHtml.E(toFilter)}\">{ShopHtml.E(ctx.T("shop.brand.filter", x.Name))}</a></p>" : ""
        };
        // A custom SEO title wins. Otherwise the translated pattern receives the brand name and
        // the site name.
        var title = x.SeoTitle.Length > 0 ? x.SeoTitle : ctx.T("shop.brand.seoTitle", x.Name, ctx.Site.Name);
        // The custom SEO description wins. Otherwise summaries longer than 160 characters are cut
        // to 157, trimmed and given an ellipsis, keeping them near 158 characters. Without either,
        // the description is null, and no og:description is added.
        var desc = x.SeoDescription.Length > 0 ? x.SeoDescription : x.Summary.Length > 0 ? (x.Summary.Length > 160 ? x.Summary[..157].TrimEnd() + "…" : x.Summary) : null;
        // Social previews prefer the wide hero image and fall back to the logo.
        var shareImage = image.Length > 0 ? image : logo;
        // og:url is the absolute brand path without the query, so sorted and paged views share one
        // URL.
        var meta = new List<KeyValuePair<string, string>> { new("og:type", "website"), new("og:title", title), new("og:url", ctx.Site.Origin + path) };
        if (desc is not null) meta.Add(new("og:description", desc));
        if (shareImage.Length > 0) meta.Add(new("og:image", Abs(ctx, shareImage)));
        // The "#brand" fragment gives the Brand node a stable id distinct from the page URL.
        var bObj = new JsonObject { ["@type"] = "Brand", ["@id"] = ctx.Site.Origin + path + "#brand", ["name"] = x.Name, ["url"] = ctx.Site.Origin + path };
        if (logo.Length > 0) bObj["logo"] = Abs(ctx, logo);
        if (image.Length > 0) bObj["image"] = Abs(ctx, image);
        if (x.Summary.Length > 0) bObj["description"] = x.Summary;
        if (website.Length > 0) bObj["sameAs"] = new JsonArray(website); // offizielle Seite = anerkannte Herstellerseite
        // The three positions mirror the visible breadcrumbs: shop, brands overview, this brand.
        var crumbs = new JsonObject
        {
            ["@type"] = "BreadcrumbList",
            ["itemListElement"] = new JsonArray(
                new JsonObject { ["@type"] = "ListItem", ["position"] = 1, ["name"] = ctx.T("shop.title"), ["item"] = ctx.Site.Origin + "/shop" },
                new JsonObject { ["@type"] = "ListItem", ["position"] = 2, ["name"] = ctx.T("shop.brands"), ["item"] = ctx.Site.Origin + "/shop/brands" },
                new JsonObject { ["@type"] = "ListItem", ["position"] = 3, ["name"] = x.Name, ["item"] = ctx.Site.Origin + path })
        };
        // Both nodes go into one @graph inside a single script tag. The same "<" escaping as on
        // the overview page keeps the JSON inside the script element.
        var tail = "<script type=\"application/ld+json\">" + new JsonObject { ["@context"] = "https://schema.org", ["@graph"] = new JsonArray(bObj, crumbs) }.ToJsonString().Replace("<", "\\u003c") + "</script>";
        // Inactive brands are marked noindex, so the admin-only preview is kept out of search
        // engines.
        return new(null, title, desc, vars, ctx.RenderPart("brand", vars)) { Tail = tail, Meta = meta, NoIndex = !x.Active };
    }

    // ── Blöcke ────────────────────────────────────────────────────────────

    private static string Field(IPluginContext ctx, string id) => (ctx.Block?.Get(id) ?? "").Trim();

    /// <summary>
    /// Renders the block as a self-contained fragment. It selects brands by source and optional
    /// limit, builds the tiles, then wraps them in inline CSS and either a grid or a carousel.
    /// </summary>
    private static async Task<PluginResult> BlockAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = ShopStore.Public(ctx);
        // All active brands are loaded even for "featured" or "pick", because both are filtered
        // from this list in memory.
        var all = await store.BrandsAsync(true, ct);
        // Any source other than "featured" or "pick", including an empty value, keeps all brands.
        var sel = all.AsEnumerable();
        var src = Field(ctx, "source");
        if (src == "featured") sel = all.Where(x => x.Featured);
        else if (src == "pick") sel = Field(ctx, "brands").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => all.FirstOrDefault(x => x.Slug == s)).OfType<Brand>();
        // Only a positive integer limits the list, and it is capped at 200. "12" takes 12, "500"
        // takes 200, and "0", "-3", "abc" or an empty field leave the list unlimited.
        if (int.TryParse(Field(ctx, "limit"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var lim) && lim > 0) sel = sel.Take(Math.Min(lim, 200));
        var list = sel.ToList();
        // With nothing to show, the block returns an empty fragment, so neither the heading nor
        // the styles are written.
        if (list.Count == 0) return PluginResult.Fragment("");
        var style = Field(ctx, "style");
        // Only "cards" switches to card tiles. "logos", "carousel" and unknown values render plain
        // tiles.
        var card = style == "cards";
        // Names are shown unless the field is exactly "no", so an unset field behaves like the
        // default "yes".
        var name = Field(ctx, "showName") != "no";
        // Counts are loaded only when requested. A null dictionary makes every tile's count null,
        // so no count span appears.
        var counts = Field(ctx, "showCount") == "yes" ? await store.BrandCountsAsync(true, ct) : null;
        var cols = "";
        // Only the listed column values produce a class. "auto" and anything else keep the
        // auto-fill grid.
        if (Field(ctx, "columns") is "3" or "4" or "5" or "6") cols = " cols-" + Field(ctx, "columns");
        var bare = Field(ctx, "frame") == "no";
        // For example, columns "4", no frame and grey on give "shop-brands cols-4 bare grey".
        var cls = "shop-brands" + cols + (bare ? " bare" : "") + (Field(ctx, "grey") == "yes" ? " grey" : "");
        var tiles = new StringBuilder();
        foreach (var x in list) tiles.Append(Tile(ctx, x, card, name, counts?.GetValueOrDefault(x.Slug)));
        // Both stylesheets are inlined on every render, because the block may appear on pages that
        // do not load the shop styles.
        var web = new StringBuilder("<style>").Append(BlockBaseCss).Append(BrandCss).Append("</style>");
        web.Append($"<section class=\"section\"><div class=\"container\"><div class=\"shop shop-block\">");
        var heading = Field(ctx, "heading");
        if (heading.Length > 0) web.Append($"<h2>{ShopHtml.E(heading)}</h2>");
        if (style == "carousel")
        {
            // Eight hex characters from a new GUID make the element id unique per render, so
            // several carousels on one page each bind their own script.
            var cid = "shop-bcar-" + System.Guid.NewGuid().ToString("N")[..8];
            // The "shop-brands" part is removed and the remaining modifier classes move onto the
            // carousel wrapper. For example, "shop-brands cols-4 bare" becomes "shop-carousel
            // cols-4 bare", so the bare and grey rules still apply while the grid layout does not.
            web.Append($"<div class=\"shop-carousel {cls.Replace("shop-brands", "").Trim()}\" id=\"{cid}\"><button type=\"button\" class=\"prev\" aria-label=\"{ShopHtml.E(ctx.T("shop.block.prev"))}\">‹</button><div class=\"track shop-brands-track\" tabindex=\"0\">{tiles}</div><button type=\"button\" class=\"next\" aria-label=\"{ShopHtml.E(ctx.T("shop.block.next"))}\">›</button></div>");
            // The script hides the previous button within 4px of the start and the next button
            // within 4px of the end. Each click scrolls by 85% of the visible track width. It
            // rechecks on scroll and resize and runs once at load to set the initial button state.
            web.Append($"<script>(function(){{var r=document.getElementById('{cid}');if(!r)return;var t=r.querySelector('.track'),p=r.querySelector('.prev'),n=r.querySelector('.next');function u(){{p.hidden=t.scrollLeft<4;n.hidden=t.scrollLeft+t.clientWidth>=t.scrollWidth-4}}function g(d){{t.scrollBy({{left:d*t.clientWidth*.85,behavior:'smooth'}})}}p.onclick=function(){{g(-1)}};n.onclick=function(){{g(1)}};t.addEventListener('scroll',u,{{passive:true}});window.addEventListener('resize',u);u()}})()</script>");
        }
        else web.Append($"<div class=\"{cls}\">{tiles}</div>");
        // The all-brands link points at the fixed overview path registered in Register.
        if (Field(ctx, "allLink") == "yes")
            web.Append($"<p class=\"shop-more\"><a class=\"shop-btn ghost\" href=\"/shop/brands\">{ShopHtml.E(ctx.T("shop.blockb.allLinkText"))}</a></p>");
        // The three wrapper divs and the section opened before the heading are closed here in one
        // append.
        return PluginResult.Fragment(web.Append("</div></div></section>").ToString());
    }

    /// <summary>Menüelement „Marken“: Markenstartseite plus bis zu 40 Marken als Unterseiten.</summary>
    private static async Task<MenuEntry> MenuElementAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Brands come in store order, so the first 40 of that order become submenu entries.
        var brands = await ShopStore.Public(ctx).BrandsAsync(true, ct);
        // The top entry always links to the overview, even when there are no brands and the child
        // list is empty.
        return new(ctx.T("shop.nav.brands"), "/shop/brands")
        {
            Children = brands.Take(MaxBadge).Select(x => new MenuEntry(x.Name, ShopUrls.Brand(x.Slug))).ToList()
        };
    }

    /// <summary>
    /// Offers editors the overview first, followed by one target per active brand with its name as
    /// label. The result is materialised into a list.
    /// </summary>
    private static async Task<IEnumerable<LinkTarget>> LinkTargetsAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Declared as IEnumerable so the single overview target can be concatenated with the brand
        // targets below.
        IEnumerable<LinkTarget> all = [new(ctx.T("shop.lt.allBrands"), "/shop/brands")];
        // This handler creates the store directly from ctx.Data, as the options source in Register
        // does, rather than through ShopStore.Public.
        var brands = await new ShopStore(ctx.Data).BrandsAsync(true, ct);
        return all.Concat(brands.Select(x => new LinkTarget(x.Name, ShopUrls.Brand(x.Slug)))).ToList();
    }
}
