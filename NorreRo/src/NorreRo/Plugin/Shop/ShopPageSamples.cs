/*
 * Produces preview links and current placeholder values for the shop's page roles. Real store
 * records are used where possible, and fixed sample content fills in otherwise. PreviewUrlAsync
 * maps a role to a fixed path or to the URL of the first brand, product or order the store
 * returns. ScopeAsync renders the same roles through the shop's public view helpers and falls back
 * to Mock when no usable view comes back. Each method gets its own store from ShopStore.Public, so
 * they share no state. Box, Line and M only assemble markup strings for Mock.
 */
using NorreRo.Plugin;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Beispiel-Daten für Vorschau und Ausgabekasten. Die Vorschau verwendet dieselben Render-Helfer wie die
/// echte Seite – so ist sie immer aktuell.
/// </summary>
internal static class ShopPageSamples
{
    /// <summary>Eine Vorschau-URL für die Rolle (echter Datensatz), sonst null.</summary>
    public static async Task<string?> PreviewUrlAsync(IPluginContext ctx, string role, CancellationToken ct)
    {
        // Roles with a fixed path return it without querying the store. Brand, product and order
        // read only the first record and yield null when the store has none, so an empty shop gets
        // no preview link for those roles. Checkout, account and any unknown role always return
        // null.
        ShopStore store = ShopStore.Public(ctx);
        // The order number becomes a path segment, so it is escaped with Uri.EscapeDataString.
        // Brand and product slugs are turned into URLs by ShopUrls instead.
        return role switch
        {
            "catalog" => "/shop",
            "categories" => "/shop/categories",
            "tags" => "/shop/tags",
            "brands" => "/shop/brands",
            "brand" => (await store.BrandsAsync(activeOnly: true, ct)).FirstOrDefault()
                       is Brand br ? ShopUrls.Brand(br.Slug) : null,
            "cart" => "/shop/cart",
            "product" => (await store.FindProductsAsync(new ProductQuery { Take = 1, FeaturedOnly = false }, ct))
                         .Item1.FirstOrDefault() is Product p ? ShopUrls.Product(p.Slug) : null,
            "order" => (await store.OrdersAsync(null, null, 0, 0, 1, ct)).Item1.FirstOrDefault()
                       is Order o ? $"/shop/order/{Uri.EscapeDataString(o.Number)}" : null,
            _ => null,
        };
    }

    /// <summary>Aktuelle Werte der Ausgabekästen für die Rolle – echte Ansicht oder Platzhalter.</summary>
    public static async Task<PageScope> ScopeAsync(IPluginContext ctx, string role, CancellationToken ct)
    {
        // The config is read once here because both product rendering and the sample prices in
        // Mock need it.
        ShopConfig cfg = ShopConfig.From(ctx.Settings);
        ShopStore store = ShopStore.Public(ctx);
        // Only catalog, categories, tags, brands, brand and product can produce a real view here.
        // Cart, checkout, order and account always end up with sample values, and brand or product
        // do too when the store has no record.
        PageView? view = role switch
        {
            "catalog" => await ShopPublic.CatalogViewAsync(ctx, ct),
            "categories" => await ShopPublic.CategoriesViewAsync(ctx, ct),
            "tags" => await ShopPublic.TagsViewAsync(ctx, ct),
            "brands" => await ShopBrands.BrandsViewAsync(ctx, ct),
            "brand" => (await store.BrandsAsync(true, ct)).FirstOrDefault() is Brand b
                       ? await ShopBrands.BrandViewAsync(ctx, store, b, ct) : null,
            "product" => (await store.FindProductsAsync(new ProductQuery { Take = 1 }, ct))
                         .Item1.FirstOrDefault() is Product p ? await ShopPublic.ProductViewAsync(ctx, cfg, store, p, ct) : null,
            _ => null,
        };
        // A view counts only when it exists and its Early is null; otherwise Mock supplies the
        // values. For roles other than cart, checkout, order and account, Mock returns an empty
        // dictionary. The view's values go into a new dictionary, so adding nav_html below changes
        // the copy rather than the view.
        Dictionary<string, string> values = view is not null && view.Early is null
            ? new Dictionary<string, string>(view.Values) : Mock(ctx, cfg, role);

        // Navigation steht als Startwert bereit – jede Rolle kann sie als Block einbinden, auch wenn ihr
        // Startwert sie nicht mitbringt.
        if (!values.ContainsKey("nav_html"))
        {
            // The account sample already sets nav_html to its account menu, so this check keeps
            // that menu instead of replacing it with the shop navigation.
            values["nav_html"] = await ShopHtml.NavAsync(ctx);
        }
        // The values are paired with the names ShopPageRoles.HtmlNames reports for the same role.
        return new PageScope(values, ShopPageRoles.HtmlNames(role));
    }

    /// <summary>
    /// The title goes through ShopHtml.E, but inner is inserted unchanged, so callers pass finished
    /// markup such as the muted placeholder paragraphs in the checkout sample.
    /// </summary>
    private static string Box(string title, string inner) =>
        $"<section class=\"shop-card-box\"><h2>{ShopHtml.E(title)}</h2>{inner}</section>";
    /// <summary>
    /// Sample amounts are given in cents and formatted by the same ShopPublic.M the real pages
    /// call, with the same context and config.
    /// </summary>
    private static string M(IPluginContext ctx, ShopConfig cfg, long cents) => ShopPublic.M(ctx, cfg, cents);
    /// <summary>
    /// The same price string fills both the unit-price line and the line-price column whatever qty
    /// is. qty only appears as the "× n" label, e.g. 2 gives "× 2".
    /// </summary>
    private static string Line(string name, string price, int qty) =>
        "<div class=\"shop-line\"><span class=\"img\"></span>" +
        $"<div class=\"info\"><span class=\"title\">{ShopHtml.E(name)}</span>" +
        $"<div class=\"shop-muted shop-small\">{ShopHtml.E(price)}</div>" +
        $"<div class=\"controls\"><span class=\"shop-small shop-muted\">× {qty}</span></div>" +
        $"</div><div class=\"lineprice\">{ShopHtml.E(price)}</div></div>";

    /// <summary>
    /// Builds sample values only for cart, checkout, order and account; every other role gets an
    /// empty dictionary. All labels come from ctx.T text keys on each call rather than being
    /// cached.
    /// </summary>
    private static Dictionary<string, string> Mock(IPluginContext ctx, ShopConfig cfg, string role)
    {
        // One totals block is built once and reused by cart, checkout and order, so all three
        // samples show the same subtotal and total.
        string summary = "<div class=\"shop-sum\">" +
            $"<div><span>{ShopHtml.E(ctx.T("shop.subtotal"))}</span><span>{ShopHtml.E(M(ctx, cfg, 5980))}</span></div>" +
            $"<div class=\"total\"><span>{ShopHtml.E(ctx.T("shop.total"))}</span><span>{ShopHtml.E(M(ctx, cfg, 6470))}</span></div></div>";
        // Flag values in these samples are "1" for set and the empty string for unset, as with
        // has_items, empty and has_errors. The order sample's date is taken from DateTime.Now on
        // every call, so it always shows the current day.
        return role switch
        {
            "cart" => new()
            {
                ["title"] = ctx.T("shop.cart"),
                ["pieces"] = "3",
                ["pieces_text"] = ctx.T("shop.cartPieces", 3),
                ["has_items"] = "1",
                ["empty"] = "",
                ["lines_html"] = "<div class=\"shop-cartlines\">" + Line("Hausmischung 250 g", M(ctx, cfg, 1780), 2) +
                                 Line("Keramik-Tasse", M(ctx, cfg, 1450), 1) + "</div>",
                ["summary_html"] = $"<aside class=\"shop-cartsum\"><h2>{ShopHtml.E(ctx.T("shop.cartSummary"))}</h2>" +
                    summary +
                    $"<a class=\"shop-btn big\" href=\"#\">{ShopHtml.E(ctx.T("shop.toCheckout"))}</a></aside>",
            },
            "checkout" => new()
            {
                ["title"] = ctx.T("shop.checkout"),
                ["has_errors"] = "",
                ["steps_html"] = $"<ol class=\"shop-steps shop-steps-mini\">" +
                    $"<li class=\"done\">{ShopHtml.E(ctx.T("shop.cart"))}</li>" +
                    $"<li class=\"done now\">{ShopHtml.E(ctx.T("shop.checkout"))}</li>" +
                    $"<li>{ShopHtml.E(ctx.T("shop.step.confirm"))}</li></ol>",
                ["form_html"] = $"<div class=\"shop-checkout\"><div class=\"shop-checkout-main\">" +
                    Box(ctx.T("shop.contact"), "<p class=\"shop-muted\">…</p>") +
                    Box(ctx.T("shop.billingAddress"), "<p class=\"shop-muted\">…</p>") +
                    Box(ctx.T("shop.payment"), "<p class=\"shop-muted\">…</p>") +
                    $"</div><aside class=\"shop-checkout-side\"><div class=\"shop-card-box shop-summary\">" +
                    $"<h2>{ShopHtml.E(ctx.T("shop.yourOrder"))}</h2>" +
                    summary +
                    $"<button class=\"shop-btn big\" type=\"button\">{ShopHtml.E(ctx.T("shop.placeOrder"))}</button></div></aside></div>",
            },
            "order" => new()
            {
                ["title"] = ctx.T("shop.orderNo", "R-1000"),
                ["number"] = "R-1000",
                ["status"] = "paid",
                ["status_label"] = ctx.T("shop.status.paid"),
                ["date"] = DateTime.Now.ToString("dd.MM.yyyy"),
                ["total"] = M(ctx, cfg, 6470),
                ["head_html"] = $"<div class=\"shop-ordhead\"><h1>{ShopHtml.E(ctx.T("shop.orderNo", "R-1000"))}</h1>" +
                                $"<span class=\"shop-badge ok\">{ShopHtml.E(ctx.T("shop.status.paid"))}</span></div>",
                ["steps_html"] = $"<ol class=\"shop-steps\"><li class=\"done\">{ShopHtml.E(ctx.T("shop.step.placed"))}</li>" +
                    $"<li class=\"done now\">{ShopHtml.E(ctx.T("shop.step.paid"))}</li>" +
                    $"<li>{ShopHtml.E(ctx.T("shop.step.shipped"))}</li><li>{ShopHtml.E(ctx.T("shop.step.done"))}</li></ol>",
                ["items_html"] = Box(ctx.T("shop.item"), Line("Hausmischung 250 g", M(ctx, cfg, 1780), 2) +
                    Line("Keramik-Tasse", M(ctx, cfg, 1450), 1)),
                ["side_html"] = "<div class=\"shop-card-box\">" + summary + "</div>",
            },
            "account" => new()
            {
                ["title"] = ctx.T("shop.acc.hello", "Erika Beispiel"),
                ["section"] = "home",
                ["name"] = "Erika Beispiel",
                ["email"] = "kundin@example.org",
                ["initials"] = "EB",
                ["profile_html"] = "<div class=\"shop-accwho\"><span class=\"avatar\" aria-hidden=\"true\">EB</span>" +
                                   "<div><strong>Erika Beispiel</strong><span class=\"mail\">kundin@example.org</span></div></div>",
                ["nav_html"] = ShopAccount.NavFor(ctx, "home"),
                ["signout_html"] = $"<div class=\"shop-accout\"><button type=\"button\">{ShopHtml.E(ctx.T("shop.acc.signOut"))}</button></div>",
                ["content_html"] = $"<div class=\"shop-stats\"><div><span class=\"n\">3</span>" +
                    $"<span class=\"l\">{ShopHtml.E(ctx.T("shop.acc.statOrders"))}</span></div>" +
                    $"<div><span class=\"n\">1</span><span class=\"l\">{ShopHtml.E(ctx.T("shop.acc.statOpen"))}</span></div></div>",
            },
            _ => new(),
        };
    }
}
