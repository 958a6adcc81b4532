/*
 * Serves the guarantee notice in three forms that share one language choice and one info link: a
 * public page, a fold-out box placed inside other pages, and a per-language SVG read from embedded
 * resources and kept in memory. Register wires the page and image routes and a menu entry. The
 * page and the box point their img tags at the image route, which accepts only de or en. MailText
 * adds a line with the page address to order mails. The page, box, menu entry and mail line all
 * give nothing or not found while GuaranteeNotice is off.
 */
using System.Net;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// EU legal guarantee notice: a public page, a compact fold-out box, the
/// notice image (de/en) and an extra line for order mails.
/// </summary>
internal static class ShopGuarantee
{
    public const string PagePath = "/shop/gewaehrleistung";
    public const string ImagePath = "/shop/gewaehrleistung/notice";

    // The notice image exists in de/en ONLY: every other language falls back
    // to English.
    public static string NoticeLanguage(string locale) 
    
    => string.Equals(locale, "de", StringComparison.OrdinalIgnoreCase) ? "de" : "en";

    // Official EU "Your Europe" guarantee information page per language,
    // English when we have no special page.
    static readonly Dictionary<string, string> YourEurope = new(StringComparer.OrdinalIgnoreCase)
    {
        ["de"] = "https://europa.eu/youreurope/garantien",
        ["en"] = "https://europa.eu/youreurope/guarantees",
        ["fr"] = "https://europa.eu/youreurope/garanties",
        ["nl"] = "https://europa.eu/youreurope/garantie",
        ["it"] = "https://europa.eu/youreurope/garanzie",
        ["hr"] = "https://europa.eu/youreurope/jamstva_hr",
        ["sk"] = "https://europa.eu/youreurope/záruky_sk",
        ["pl"] = "https://europa.eu/youreurope/gwarancje",
        ["da"] = "https://europa.eu/youreurope/garantier",
        ["pt"] = "https://europa.eu/youreurope/garantias",
        ["es"] = "https://europa.eu/youreurope/garantías",
        ["sv"] = "https://europa.eu/youreurope/reklamationsrätt",
        ["cs"] = "https://europa.eu/youreurope/záruky_cs",
        ["sl"] = "https://europa.eu/youreurope/jamstva_sl",
        ["fi"] = "https://europa.eu/youreurope/virhevastuu",
    };

    /// <summary>
    /// Null becomes empty and whitespace is trimmed before a case-insensitive lookup, so " FR "
    /// finds the French page, while an unlisted or regional code such as "de-AT" falls back to the
    /// English entry.
    /// </summary>
    public static string InfoUrl(string locale) 
    
    => YourEurope.TryGetValue((locale ?? "").Trim(), out var u) ? u : YourEurope["en"];

    /// <summary>
    /// Returning null from the menu element callback leaves the menu without a guarantee link while
    /// the notice is switched off.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        // Both routes are public and answer GET only; the image route takes the language as its
        // last path segment, which ImageAsync checks.
        var pub = new PublicRouteOptions { Methods = PluginMethod.Get };
        b.Route(PagePath, PageAsync, pub) ;
        
        b.Route(ImagePath + "/{lang}", ImageAsync, pub) ;
        
        // Offered as a theme menu element (default: footer) — the theme
        // places it like any other link.
        b.MenuElement(new MenuElementSpec("guarantee", "shop.el.guarantee")
        {
            Help = "shop.el.guaranteeHelp",
            Icon = "shield-check",
            DefaultMenu = "footer",
        }, (ctx, ct) => Task.FromResult<MenuEntry?>(
            ShopConfig.From(ctx.Settings).GuaranteeNotice
                ? new MenuEntry(ctx.T("shop.guarantee.link"), PagePath) : null));
    }

    // A compact "Guarantee" toggle opening the notice image.
    // Native <details> — no JS needed for opening and closing.
    public static string Html(IPluginContext ctx, ShopConfig cfg, bool compact = false)
    {
        static string E(string s) => WebUtility.HtmlEncode(s);

        if (!cfg.GuaranteeNotice) {
            return "";
        }

        // Only a German locale gets the German image, but the link follows the full locale table,
        // so a French visitor sees the English image linked to the French page.
        var lang = NoticeLanguage(ctx.Locale);
        var info = InfoUrl(ctx.Locale);
        
        return $"<details class=\"shop-guarantee{(compact ? " compact" : "")}\">" +
            $"<summary><span class=\"open\">{E(ctx.T("shop.guarantee.link"))}</span>" +
            $"<span class=\"close\" aria-label=\"{E(ctx.T("shop.guarantee.close"))}\">×</span></summary>" +
            "<div class=\"shop-guarantee-body\"><div class=\"shop-guarantee-sheet\">" +
            $"<a href=\"{E(info)}\" target=\"_blank\" rel=\"noopener\">" +
            $"<img src=\"{ImagePath}/{lang}\" alt=\"{E(ctx.T("shop.guarantee.alt"))}\" width=\"595\" height=\"842\" loading=\"lazy\"></a>" +
            $"<p><a href=\"{E(info)}\" target=\"_blank\" rel=\"noopener\">{E(info.Replace("https://", ""))}</a></p>" +
            "</div></div></details>";
    }

    // Appended to transactional mails unless the order holds only digital
    // items — an extra notice line, nothing removed.
    public static string MailText(IPluginContext ctx, ShopConfig cfg,
        Order o, IReadOnlyList<OrderItem> items)
    {
        // One non-digital item is enough to add the line; an order without items gets none.
        if (!cfg.GuaranteeNotice || items.Count == 0 || items.All(i => i.Kind == "digital")) {
            return "";
        }

        // Only an exact "en" order locale switches to English text and every other locale reads
        // German, though InfoUrl still picks the link by that locale, so a French order gets
        // German text with the French page.
        var en = o.Locale == "en";
        return "\n" + (en ? "Your legal guarantee rights (EU notice): "
            : "Ihre gesetzlichen Gewährleistungsrechte (EU-Hinweis): ")
            + ctx.Site.Origin + PagePath + "\n"
            + (en ? "More information: " : "Mehr dazu: ") + InfoUrl(o.Locale) + "\n";
    }

    static async Task<PluginResult> PageAsync(IPluginContext ctx, CancellationToken ct)
    {
        var cfg = ShopConfig.From(ctx.Settings);
        // With the notice off the page answers not found rather than an empty page.
        if (!cfg.GuaranteeNotice) {
            return PluginResult.NotFound();
        }

        var lang = NoticeLanguage(ctx.Locale);
        var info = InfoUrl(ctx.Locale);
        var head = $"<h1>{Encode(ctx.T("shop.guarantee.title"))}</h1>" +
            "<div class=\"shop-guarantee-page\">" +
            $"<a href=\"{Encode(info)}\" target=\"_blank\" rel=\"noopener\"><img src=\"{ImagePath}/{lang}\" alt=\"{Encode(ctx.T("shop.guarantee.alt"))}\" width=\"595\" height=\"842\"></a>" +
            $"<p><a href=\"{Encode(info)}\" target=\"_blank\" rel=\"noopener\">{Encode(info.Replace("https://", ""))}</a></p>" +
            "</div>";
        
        // The built markup becomes the body of the shop's shared page layout under the translated
        // title.
        return await ShopHtml.PageAsync(ctx, cfg, ctx.T("shop.guarantee.title"), head);
    }

    static Task<PluginResult> ImageAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Locale validated into (de|en) — no route value ever becomes a path.
        var lang = ctx.Request.R("lang") == "de" ? "de" : ctx.Request.R("lang") == "en" ? "en" : "";
        return lang.Length == 0
            ? Task.FromResult(PluginResult.NotFound())
            : Task.FromResult(PluginResult.File(Svg(lang), "image/svg+xml")
                .WithHeader("Content-Security-Policy", "default-src 'none'; style-src 'unsafe-inline'; img-src data:; sandbox")
                .WithHeader("X-Content-Type-Options", "nosniff")
                .WithHeader("Cache-Control", "public, max-age=86400"));
    }
    
    /// <summary>
    /// Resource bytes per language, filled lazily by Svg and guarded by locking this dictionary
    /// itself.
    /// </summary>
    static readonly Dictionary<string, byte[]> Files = [];
    
    internal static byte[] Svg(string lang) 
    {
        lock (Files) {
            if (Files.TryGetValue(lang, out var c))
                return c;
        
            // The read happens under the lock, so concurrent first requests load a language only
            // once; a missing resource throws and nothing is cached for it.
            using var s =  typeof(ShopGuarantee).Assembly
                        .GetManifestResourceStream("NorreRo.Plugin.Shop.Resources.guarantee-notice-" + lang + ".svg")
                        ?? throw new InvalidOperationException("guarantee notice missing: " + lang);
        
            using var m =  new MemoryStream();
        
            s.CopyTo(m);
        
            return Files[lang] = m.ToArray();
        }
    }
    
    internal static string Encode(string s) 
    
    => WebUtility.HtmlEncode(s);
}
