/*
 * Renders the shop's public HTML: the empty-cart page, the coupon form, the checkout form and the
 * invoice endpoint. Markup is built in StringBuilders, and every visible text or value goes
 * through ShopHtml.E. The checkout form is made of numbered sections: Section opens a section and
 * a div.shop-form, and the caller must close both with "</div></section>". ReadAddress reads the
 * same prefixed field names (b_, s_) that AddressFields writes, so a posted form can be redrawn
 * with the buyer's input. The invoice endpoint looks up the order, checks access with the t token,
 * and then returns either a PDF file or an HTML fragment.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Die öffentlichen Seiten des Shops: Warenkorb, Kasse, Bestellung und Rechnung.
/// </summary>
internal static partial class ShopPublic
{
    /// <summary>Kachel-Ausstattung.</summary>
    internal readonly partial record struct CardView(bool Summary, bool Price, bool Tags);

    // ------------------------------------------------------------------ Warenkorb

    /// <summary>Leerer Warenkorb: Hinweis, Kategorien mit Ware und ein paar Vorschläge.</summary>
    private static async Task<string> EmptyCartAsync(IPluginContext ctx, ShopConfig cfg, ShopStore store, CancellationToken ct)
    {
        // This opens the outer div.shop-cart-empty, which is closed before the suggestion grid is
        // added; the inline icon is hidden from assistive technology.
        var sb = new StringBuilder("<div class=\"shop-cart-empty\"><div class=\"icon\" aria-hidden=\"true\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><circle cx=\"9\" cy=\"20\" r=\"1.5\"/><circle cx=\"18\" cy=\"20\" r=\"1.5\"/><path d=\"M3 4h2l2.5 11h11L21 7H6\"/></svg></div>");
        sb.Append($"<h2>{ShopHtml.E(ctx.T("shop.cartEmpty"))}</h2><p><a class=\"shop-btn big\" href=\"/shop\">{ShopHtml.E(ctx.T("shop.continue"))}</a></p>");

        // Only root categories whose slug appears in the facet counts are linked, up to eight; for
        // example, roots A, B and C with counts for A and C give two links.
        var cats = await store.CategoriesAsync(ct);
        var (counts, _) = await store.FacetsAsync(ct);
        var roots = ShopCategories.Roots(cats).Where(c => counts.ContainsKey(c.Slug)).Take(8).ToList();
        if (roots.Count > 0)
            sb.Append("<div class=\"shop-cats\">"
                + string.Concat(roots.Select(c => $"<a href=\"{ShopHtml.E(ShopUrls.Category(c.Slug))}\">{ShopHtml.E(c.Name)}</a>"))
                + "</div>");
        sb.Append("</div>");

        // Vorschläge: zuerst hervorgehobene Produkte, sonst mit Neuheiten aufgefüllt.
        var picks = (await store.FindProductsAsync(new ProductQuery { FeaturedOnly = true, Take = 4 }, ct)).Item1.ToList();
        // Suggestions are topped up with the newest products until there are four. Eight are
        // fetched so that enough remain after dropping duplicates: with one featured product that
        // is also among the eight newest, the filter removes it and Take(3) fills the grid to
        // four.
        if (picks.Count < 4)
        {
            var (fresh, _) = await store.FindProductsAsync(new ProductQuery { Sort = "new", Take = 8 }, ct);
            picks.AddRange(fresh.Where(p => picks.All(x => x.Id != p.Id)).Take(4 - picks.Count));
        }
        if (picks.Count > 0)
        {
            // Variants for all suggestions come from one call, keeping only active ones and
            // grouping them by product. A product with no active variant gets an empty list on the
            // card.
            var variants = (await store.VariantsOfAsync(picks.Select(p => p.Id), ct))
                .Where(v => v.Active)
                .GroupBy(v => v.ProductId)
                .ToDictionary(g => g.Key, g => g.ToList());
            sb.Append($"<h2 class=\"shop-cartpicks\">{ShopHtml.E(ctx.T("shop.cartPicks"))}</h2><div class=\"shop-grid\">");
            foreach (var p in picks)
                sb.Append(CardHtml(ctx, cfg, p, variants.TryGetValue(p.Id, out var vs) ? vs : new List<Variant>(), new CardView(true, true, true)));
            sb.Append("</div>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Both branches post to /shop/cart with the CSRF field. An empty CouponCode means no coupon is
    /// applied and gives the entry form with action=coupon; otherwise the code appears as a badge
    /// next to a button that sends action=coupon-remove.
    /// </summary>
    private static string CouponBox(IPluginContext ctx, PricedCart priced)
    {
        if (priced.CouponCode.Length <= 0)
            return $"<form method=\"post\" action=\"/shop/cart\" class=\"shop-coupon\">{Csrf(ctx)}"
                + "<input type=\"hidden\" name=\"action\" value=\"coupon\">"
                + $"<input type=\"text\" name=\"code\" maxlength=\"32\" autocomplete=\"off\" placeholder=\"{ShopHtml.E(ctx.T("shop.coupon.placeholder"))}\" aria-label=\"{ShopHtml.E(ctx.T("shop.coupon.label"))}\"> "
                + $"<button class=\"shop-btn ghost\" type=\"submit\">{ShopHtml.E(ctx.T("shop.coupon.apply"))}</button></form>";
        return $"<form method=\"post\" action=\"/shop/cart\" class=\"shop-coupon\">{Csrf(ctx)}"
            + "<input type=\"hidden\" name=\"action\" value=\"coupon-remove\">"
            + $"<span class=\"shop-badge ok\">{ShopHtml.E(ctx.T("shop.coupon.badge", priced.CouponCode))}</span> "
            + $"<button class=\"shop-btn ghost\" type=\"submit\">{ShopHtml.E(ctx.T("shop.coupon.remove"))}</button></form>";
    }

    /// <summary>An amount in the shop's currency, written the visitor's way (Money.Format).</summary>
    internal static string M(IPluginContext ctx, ShopConfig cfg, long cents) => Money.Format(cents, cfg.Currency, ctx.Locale);

    /// <summary>A number for attributes, ids and URLs: invariant digits (ShopHtml.Intl).</summary>
    internal static string Intl(long n) => ShopHtml.Intl(n);

    /// <summary>The host's antiforgery field for a posted form.</summary>
    private static string Csrf(IPluginContext ctx) => ctx.Antiforgery;

    /// <summary>
    /// Null becomes empty, then the text is trimmed and cut to max characters; "  Berlin  " with
    /// max 3 gives "Ber". A negative max makes Substring throw.
    /// </summary>
    internal static string Clip(string text, int max)
    {
        var s = (text ?? "").Trim();
        return s.Length > max ? s.Substring(0, max) : s;
    }

    /// <summary>
    /// Reads the fields written by AddressFields under the same prefix. An empty or blank name
    /// falls back to fallbackName, and each field is clipped to its limit. The country is cut to
    /// two characters and uppercased, so "de" becomes "DE".
    /// </summary>
    private static Address ReadAddress(RequestData f, string prefix, string fallbackName)
    {
        var name = f.F(prefix + "name").Trim();
        return new Address
        {
            Name = Clip(name.Length > 0 ? name : fallbackName, 120),
            Line1 = Clip(f.F(prefix + "line1"), 120),
            Line2 = Clip(f.F(prefix + "line2"), 120),
            Zip = Clip(f.F(prefix + "zip"), 20),
            City = Clip(f.F(prefix + "city"), 80),
            Country = Clip(f.F(prefix + "country"), 2).ToUpperInvariant(),
        };
    }

    /// <summary>
    /// Order number and access token are both URL-escaped for the redirect to the order page, and
    /// new=1 is appended.
    /// </summary>
    private static PluginResult OrderRedirect(Order o) =>
        PluginResult.Redirect($"/shop/order/{Uri.EscapeDataString(o.Number)}?t={Uri.EscapeDataString(o.AccessToken)}&new=1");

    /// <summary>
    /// The prefix keeps billing and shipping fields apart in the same form, and the name input
    /// appears only when name is true. Values are escaped so that a redrawn form shows the posted
    /// input unchanged.
    /// </summary>
    private static string AddressFields(IPluginContext ctx, string prefix, Address a, bool name)
    {
        var sb = new StringBuilder();
        if (name)
            sb.Append($"<div><label>{ShopHtml.E(ctx.T("shop.fullName"))}</label><input type=\"text\" name=\"{prefix}name\" value=\"{ShopHtml.E(a.Name)}\" autocomplete=\"name\"></div>");
        sb.Append($"<div><label>{ShopHtml.E(ctx.T("shop.street"))}</label><input type=\"text\" name=\"{prefix}line1\" value=\"{ShopHtml.E(a.Line1)}\" autocomplete=\"address-line1\"></div>");
        sb.Append($"<div><label>{ShopHtml.E(ctx.T("shop.street2"))}</label><input type=\"text\" name=\"{prefix}line2\" value=\"{ShopHtml.E(a.Line2)}\" autocomplete=\"address-line2\"></div>");
        sb.Append($"<div class=\"shop-row shop-zipcity\"><div><label>{ShopHtml.E(ctx.T("shop.zip"))}</label><input type=\"text\" name=\"{prefix}zip\" value=\"{ShopHtml.E(a.Zip)}\" autocomplete=\"postal-code\"></div>");
        sb.Append($"<div><label>{ShopHtml.E(ctx.T("shop.city"))}</label><input type=\"text\" name=\"{prefix}city\" value=\"{ShopHtml.E(a.City)}\" autocomplete=\"address-level2\"></div></div>");
        // An address without a country preselects DE in the country list.
        sb.Append($"<div><label>{ShopHtml.E(ctx.T("shop.country"))}</label>{ShopHtml.Select(prefix + "country", string.IsNullOrEmpty(a.Country) ? "DE" : a.Country, ShopHtml.CountryOptions(ctx.Locale), null)}</div>");
        return sb.ToString();
    }

    // ------------------------------------------------------------------ Kasse

    /// <summary>Die Kassenseite: Kontakt, Rechnungsadresse, Versand, Zahlung, Konto und
    /// Zusammenfassung in einem Formular. Die Seite bleibt <c>noindex</c>.</summary>
    private static async Task<PluginResult> CheckoutPageAsync(IPluginContext ctx, ShopConfig cfg, ShopStore store,
        PricedCart priced, IReadOnlyList<ShippingOption> options, ShippingOption? chosen,
        ShopOrders.Totals totals, IReadOnlyList<PayMethod> methods, List<string> errors,
        string email, Address billing, Address shipping, bool shipOther, string phone, string payMethod,
        bool accountRequired, CancellationToken ct)
    {
        // ---- Kopf ----
        var head = "<div class=\"shop-ordhead\"><h1>" + ShopHtml.E(ctx.T("shop.checkout")) + "</h1></div>";
        // The progress list marks cart and checkout as done, with checkout as the current step;
        // the cart step stays a link back.
        var steps = $"<ol class=\"shop-steps shop-steps-mini\">"
            + $"<li class=\"done\"><a href=\"/shop/cart\">{ShopHtml.E(ctx.T("shop.cart"))}</a></li>"
            + $"<li class=\"done now\">{ShopHtml.E(ctx.T("shop.checkout"))}</li>"
            + $"<li>{ShopHtml.E(ctx.T("shop.step.confirm"))}</li></ol>";
        // Each error becomes its own alert. The joined block goes both into the template values
        // and into the fallback page HTML.
        string errBlock = string.Concat(errors.Select(e => ShopHtml.Alert(e, "error")));

        // The form is posted with action=place. seen_total records, in invariant format, the total
        // shown when this page was drawn.
        var form = new StringBuilder(
            $"<form method=\"post\" action=\"/shop/checkout\" class=\"shop-checkoutform\">{Csrf(ctx)}"
            + "<input type=\"hidden\" name=\"action\" value=\"place\">"
            + $"<input type=\"hidden\" name=\"seen_total\" value=\"{Intl(totals.Total)}\">");
        form.Append("<div class=\"shop-checkout\"><div class=\"shop-checkout-main\">");

        // ---- 1. Kontakt ----
        int n = 0;
        // Sections are numbered through n, which Section increments before printing, so contact is
        // 1. Sections that are skipped take no number, which keeps the numbering without gaps. A
        // signed-in member cannot edit the e-mail.
        form.Append(Section(ctx.T("shop.contact"), ref n))
            .Append($"<div><label>{ShopHtml.E(ctx.T("shop.email"))}</label><input type=\"email\" " +
                $"name=\"email\" value=\"{ShopHtml.E(email)}\" autocomplete=\"email\"{(ctx.Member is null ? "" : " readonly")}></div>");

        // Closes the contact section opened above.
        form
            .Append($"<div><label>{ShopHtml.E(ctx.T("shop.phone"))}</label><input type=\"tel\" " +
                $"name=\"phone\" value=\"{ShopHtml.E(phone)}\" autocomplete=\"tel\"></div>")
            .Append("</div></section>");

        // ---- 2. Rechnungsadresse ----
        form.Append(Section(ctx.T("shop.billingAddress"), ref n)).Append(AddressFields(ctx, "b_", billing, name: true));

        // ---- 3. Versand ----
        if (priced.NeedsShipping)
        {
            // The shipping checkbox and the shipping address box sit inside the billing section,
            // which stays open and is closed further down or in the else branch.
            form.Append($"<label class=\"shop-check\"><input type=\"checkbox\" name=\"ship_other\" value=\"1\"{(shipOther ? " checked" : "")}> " +
                           $"<span>{ShopHtml.E(ctx.T("shop.shipOther"))}</span></label>");
            // When ship_other is not checked, the box starts hidden with an inline display:none,
            // and the script below toggles it when the checkbox changes.
            form.Append("<div id=\"ship-box\" class=\"shop-form\" " +
                "style=\"padding-left:12px;border-left:3px solid rgba(0,0,0,.1)" + (shipOther ? "" : ";display:none") + "\">" +
                $"<h3 style=\"margin:0\">{ShopHtml.E(ctx.T("shop.shippingAddress"))}</h3>");
            // Shipping fields use the s_ prefix, so ReadAddress can tell them from the b_ billing
            // fields.
            form.Append(AddressFields(ctx, "s_", shipping, name: true));
            form.Append("</div>");
            // Ohne JS bleibt die Adresse sichtbar.
            form.Append("<noscript><style>#ship-box{display:grid!important}</style></noscript>")
                .Append("<script>(function(){var c=document.querySelector('input[name=ship_other]'),b=document.getElementById('ship-box');" +
                    "if(c&&b)c.addEventListener('change',function(){b.style.display=c.checked?'':'none'})})()</script>");
            // Closes the billing section, which was left open for the shipping box.
            form.Append("</div></section>");

            // The shipping-method section gets the next number.
            form.Append(Section(ctx.T("shop.shippingMethod"), ref n));
            if (priced.PickupOnly)
                form.Append($"<p class=\"shop-muted\">{ShopHtml.E(ctx.T("shop.pickupOnlyCart"))}</p>");
            // With no options there is one message. A pickup-only cart gets the no-pickup error;
            // any other cart names the country that has no shipping, taken from the shipping
            // address when ship_other is set and from the billing address otherwise.
            if (options.Count == 0)
                form.Append($"<p class=\"shop-muted\">{ShopHtml.E(priced.PickupOnly ? ctx.T("shop.err.noPickup") : ctx.T("shop.noShippingFor", Countries.Name((shipOther ? shipping : billing).Country, ctx.Locale)))}</p>");
            foreach (var o in options)
            {
                // Each radio value is the rate id in invariant format, and the one matching the
                // chosen rate is checked. A price of zero is shown with the free text instead of
                // an amount.
                form.Append(Option($"<input type=\"radio\" name=\"rate\" value=\"{Intl(o.Rate.Id)}\""
                        + (chosen?.Rate.Id == o.Rate.Id ? " checked" : "") + ">",
                    o.Rate.Name,
                    price: o.PriceCents == 0 ? ctx.T("shop.free") : M(ctx, cfg, o.PriceCents),
                    hint: (o.Rate.Pickup ? ctx.T("shop.pickupHint") : "")));
            }
            // Die Schaltfläche schickt „action=recalc“ und lädt dieselbe Seite neu.
            form.Append($"<div><button class=\"shop-btn ghost\" type=\"submit\" name=\"action\" value=\"recalc\" " +
                           $"formnovalidate>{ShopHtml.E(ctx.T("shop.refreshShipping"))}</button></div></div></section>");
        }
        else
        {
            // Without shipping, only the billing section needs closing.
            form.Append("</div></section>");
        }

        // ---- 4. Zahlung ----
        if (totals.Total > 0)
        {
            // The payment section exists only when there is something to pay, so a free order
            // skips it and keeps the section numbers continuous.
            form.Append(Section(ctx.T("shop.payment"), ref n));
            if (methods.Count == 0)
                form.Append(ShopHtml.Alert(ctx.T("shop.noPayment"), "error"));
            // A method is checked when its id equals payMethod. When payMethod is empty, the first
            // method is checked; for example, an empty payMethod with methods a and b checks a.
            foreach (var m in methods)
                form.Append(Option($"<input type=\"radio\" name=\"pay\" value=\"{ShopHtml.E(m.Id)}\"" + (payMethod == m.Id || (payMethod.Length == 0 && m == methods[0]) ? " checked" : "") + ">",
                    m.Label, hint: m.Hint));
            form.Append("</div></section>");
        }

        // ---- 5. Konto / Anmerkung ----
        form.Append(Section(ctx.T("shop.checkoutMore"), ref n));
        // There are three cases. A guest who must have an account gets a hidden create_account=1
        // and a password field. A guest with an optional account gets a checkbox, restored from
        // the posted form, plus the password field. A member gets save_address, checked by
        // default. With accounts turned off, a guest sees neither.
        if (ctx.Member is null && cfg.AccountsAtCheckout && accountRequired)
        {
            form.Append($"<input type=\"hidden\" name=\"create_account\" value=\"1\"><p class=\"shop-muted\">{ShopHtml.E(ctx.T("shop.accountRequired"))}</p>")
                .Append($"<div><label>{ShopHtml.E(ctx.T("shop.password"))}</label><input type=\"password\" name=\"password\" autocomplete=\"new-password\">" +
                           $"<div class=\"shop-small shop-muted\">{ShopHtml.E(ctx.T("shop.passwordHint"))}</div></div>");
        }
        else if (ctx.Member is null && cfg.AccountsAtCheckout)
        {
            form.Append($"<label class=\"shop-check\"><input type=\"checkbox\" name=\"create_account\" value=\"1\"" +
                           (ctx.Request.Form.ContainsKey("create_account") ? " checked" : "") + $"> <span>{ShopHtml.E(ctx.T("shop.createAccount"))}</span></label>")
                .Append($"<div><label>{ShopHtml.E(ctx.T("shop.password"))}</label><input type=\"password\" name=\"password\" autocomplete=\"new-password\">" +
                           $"<div class=\"shop-small shop-muted\">{ShopHtml.E(ctx.T("shop.passwordHint"))}</div></div>");
        }
        else if (ctx.Member is not null)
        {
            form.Append($"<label class=\"shop-check\"><input type=\"checkbox\" name=\"save_address\" value=\"1\" checked> <span>{ShopHtml.E(ctx.T("shop.saveAddress"))}</span></label>");
        }
        // The note is echoed escaped from the request, so it survives a re-render. This line also
        // closes the last section of the main column.
        form.Append($"<div><label>{ShopHtml.E(ctx.T("shop.note"))}</label><textarea name=\"note\" rows=\"3\">{ShopHtml.E(ctx.Request.F("note"))}</textarea></div></div></section>");

        form.Append("</div>"); // Hauptspalte

        // ---- Seitenleiste: Zusammenfassung ----
        form.Append($"<aside class=\"shop-checkout-side\"><div class=\"shop-card-box shop-summary\"><h2>{ShopHtml.E(ctx.T("shop.yourOrder"))}</h2>");
        // Each summary line shows the image, the quantity over it, the title and the line total.
        foreach (var ln in priced.Lines)
            form.Append($"<div class=\"shop-sline\"><span class=\"img\"{LineImage(ctx, cfg, ln.Product, ln.Variant)}><b>{ln.Qty}</b></span><span class=\"t\">{ShopHtml.E(ln.DisplayTitle)}</span><span class=\"p\">{ShopHtml.E(M(ctx, cfg, ln.LineCents))}</span></div>");
        // The totals block shows the subtotal, the discount and shipping when they apply, the
        // total and a tax note.
        form.Append("<div class=\"shop-sum\" style=\"max-width:none\">");
        form.Append($"<div><span>{ShopHtml.E(ctx.T("shop.subtotal"))}</span><span>{ShopHtml.E(M(ctx, cfg, totals.Subtotal))}</span></div>");
        // The discount line appears only for a positive discount, with a minus sign before the
        // amount.
        if (totals.Discount > 0)
            form.Append($"<div><span>{ShopHtml.E(ctx.T("shop.coupon.line", priced.CouponCode))}</span><span>−{ShopHtml.E(M(ctx, cfg, totals.Discount))}</span></div>");
        // Until a rate is chosen, shipping shows a dash. A free-shipping coupon is named next to
        // the label.
        if (priced.NeedsShipping)
            form.Append($"<div><span>{ShopHtml.E(ctx.T("shop.shipping"))}{(priced.FreeShipping ? " · " + ShopHtml.E(ctx.T("shop.coupon.line", priced.CouponCode)) : "")}</span><span>{ShopHtml.E(chosen is null ? "—" : M(ctx, cfg, totals.Shipping))}</span></div>");
        form.Append($"<div class=\"total\"><span>{ShopHtml.E(ctx.T("shop.total"))}</span><span>{ShopHtml.E(M(ctx, cfg, totals.Total))}</span></div>");
        // The small-business note takes precedence over the export note, and otherwise the
        // included VAT amount is shown.
        form.Append("<div class=\"shop-muted shop-small\"><span>" + ShopHtml.E(
            cfg.SmallBusiness
                ? ctx.T("shop.smallBusinessNote")
                : priced.TaxNote == "export" ? ctx.T("shop.taxExport") : ctx.T("shop.vatIncluded", M(ctx, cfg, totals.Tax))) + "</span><span></span></div>");
        form.Append("</div>");

        // Der Gutschein wird im Warenkorb eingelöst oder entfernt; hier führt nur ein Link dorthin.
        form.Append("<div class=\"shop-small\" style=\"margin-top:8px\">"
            + $"<a href=\"/shop/cart\">{ShopHtml.E(priced.CouponCode.Length > 0 ? ctx.T("shop.coupon.change") : ctx.T("shop.coupon.have"))}</a>"
            + "</div>");

        // A legal text with a configured URL becomes a link opening in a new tab with noopener;
        // without a URL only the label is shown.
        var terms = cfg.TermsUrl.Length > 0 ? $"<a href=\"{ShopHtml.E(cfg.TermsUrl)}\" target=\"_blank\" rel=\"noopener\">{ShopHtml.E(ctx.T("shop.terms"))}</a>" : ShopHtml.E(ctx.T("shop.terms"));
        var withdrawal = cfg.WithdrawalUrl.Length > 0 ? $"<a href=\"{ShopHtml.E(cfg.WithdrawalUrl)}\" target=\"_blank\" rel=\"noopener\">{ShopHtml.E(ctx.T("shop.withdrawal"))}</a>" : ShopHtml.E(ctx.T("shop.withdrawal"));
        var privacy = cfg.PrivacyUrl.Length > 0 ? $"<a href=\"{ShopHtml.E(cfg.PrivacyUrl)}\" target=\"_blank\" rel=\"noopener\">{ShopHtml.E(ctx.T("shop.privacy"))}</a>" : ShopHtml.E(ctx.T("shop.privacy"));

        // Der Zusatz zu physischer Ware steht nur da, wo er stimmt.
        if (priced.Lines.Any(l => !l.Product.IsDigital))
        {
            // The guarantee notice is shown only when at least one line is not a digital product.
            form.Append(ShopGuarantee.Html(ctx, cfg, false));
        }
        // The consent text is escaped first and then formatted with the three link fragments,
        // which are already HTML, so the links stay live. The translation may contain only the
        // placeholders {0} to {2} and no other braces, or string.Format throws. The box stays
        // checked after a re-render.
        form.Append("<label class=\"shop-check shop-confirm\"><input type=\"checkbox\" name=\"terms\" value=\"1\"" +
            (ctx.Request.Form.ContainsKey("terms") ? " checked" : "") +
            $"> <span>{string.Format(CultureInfo.InvariantCulture, ShopHtml.E(ctx.T("shop.termsAccept")).Replace("{0}", "{0}").Replace("{1}", "{1}").Replace("{2}", "{2}"), terms, withdrawal, privacy)}</span></label>");
        // The waiver consent appears only for carts with digital goods, and a posted tick is kept.
        if (priced.HasDigital)
            form.Append("<label class=\"shop-check shop-confirm\"><input type=\"checkbox\" name=\"waiver\" value=\"1\"" +
                (ctx.Request.Form.ContainsKey("waiver") ? " checked" : "") +
                $"> <span>{ShopHtml.E(ctx.T("shop.waiver"))}</span></label>");

        // The button label differs between paid and free orders.
        form.Append($"<button class=\"shop-btn big\" type=\"submit\">{ShopHtml.E(totals.Total > 0 ? ctx.T("shop.placeOrder") : ctx.T("shop.placeFree"))}</button>");
        form.Append("</div></aside></div></form>");

        // Schutz gegen den Doppelklick: Eine zweite Einsendung binnen zehn Sekunden wird blockiert.
        form.Append("<script>(function(){var f=document.querySelector('form.shop-checkoutform');if(!f)return;var t=0;" +
            "f.addEventListener('submit',function(e){var n=Date.now();if(n-t<10000){e.preventDefault();return}t=n});" +
            "window.addEventListener('pageshow',function(){t=0})})()</script>");

        // The page host gets the parts as template values plus the full HTML as a fallback. The
        // page is never indexed and returns 422 when there are errors.
        return await ShopPageHost.RunAsync(ctx, "checkout", new PageView(null, ctx.T("shop.checkout"), null,
            new Dictionary<string, string>
            {
                ["title"] = ctx.T("shop.checkout"),
                ["has_errors"] = errors.Count > 0 ? "1" : "",
                ["steps_html"] = steps,
                ["errors_html"] = errBlock,
                ["form_html"] = form.ToString(),
            },
            head + steps + errBlock + form) { NoIndex = true, Status = errors.Count > 0 ? 422 : 200 }, ct);
    }

    /// <summary>
    /// Pre-increments n, so the first call prints 1. The opened section and div.shop-form must be
    /// closed by the caller.
    /// </summary>
    private static string Section(string title, ref int n) =>
        $"<section class=\"shop-card-box shop-sec\"><h2><span class=\"n\">{++n}</span>{ShopHtml.E(title)}</h2><div class=\"shop-form\">";

    /// <summary>
    /// title, hint and price are escaped, but input is inserted as given, so callers pass only
    /// markup they built themselves. An empty hint or price leaves out its span.
    /// </summary>
    internal static string Option(string input, string title, string price = "", string hint = "") =>
        $"<label class=\"shop-opt\">{input}<span class=\"t\"><strong>{ShopHtml.E(title)}</strong>{(hint.Length > 0 ? "<span class=\"shop-muted shop-small\">" + ShopHtml.E(hint) + "</span>" : "")}</span>{(price.Length > 0 ? "<span class=\"p\">" + ShopHtml.E(price) + "</span>" : "")}</label>";

    /// <summary>
    /// The stored time is converted with ShopTime.Local and printed as day.month.year, independent
    /// of the request culture.
    /// </summary>
    internal static string LocalDate(DateTime d)
        => ShopTime.Local(d).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------ Bestellung

    private static string DownloadsLeft(IPluginContext ctx, ShopStore.DownloadRow d)
    {
        // Downloads left are clamped at zero; for example, a limit of 5 with 7 downloads shows 0.
        // Exactly one left uses the singular key.
        int left = Math.Max(0, d.MaxDownloads - d.Count);
        return left == 1 ? ctx.T("shop.dlLeftOne") : ctx.T("shop.dlLeft", left);
    }

    /// <summary>Dateigröße zur Anzeige, 1024-basiert.</summary>
    public static string FileSize(long bytes) =>
        bytes < 1024 ? bytes + " B"
        : bytes < 1048576 ? (bytes / 1024d).ToString("0.#", CultureInfo.InvariantCulture) + " KB"
        : bytes < 1073741824 ? (bytes / 1048576d).ToString("0.#", CultureInfo.InvariantCulture) + " MB"
        : (bytes / 1073741824d).ToString("0.##", CultureInfo.InvariantCulture) + " GB";

    // ------------------------------------------------------------------ Rechnung

    /// <summary>Abruf einer Rechnung: als PDF (mit <c>pdf=1</c>) oder als Seite. Ohne
    /// <c>doc</c> kommt die Rechnung des Auftrags, sonst das genannte Dokument.</summary>
    public static async Task<PluginResult> InvoiceAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The order number comes from the route and the token from query t. An unknown order and a
        // failed access check give the same NotFound.
        var store = ShopStore.Public(ctx);
        var order = await store.OrderByNumberAsync(ctx.Request.R("number"), ct);
        if (order is null || !ShopAccess.May(ctx, order, ctx.Request.Q("t")))
            return PluginResult.NotFound();

        // Without doc the order's invoice is loaded; otherwise the named document is looked up
        // only within this order.
        var wanted = ctx.Request.Q("doc");
        var doc = wanted.Length == 0
            ? await store.InvoiceOfOrderAsync(order.Id, ct)
            : await store.DocumentOfOrderAsync(order.Id, wanted, ct);
        if (doc is null)
            return PluginResult.NotFound();

        // With pdf=1 the stored PDF is returned as a download, and an empty PDF gives NotFound.
        if (ctx.Request.Q("pdf") == "1")
        {
            var pdf = doc.Pdf;
            if (pdf.Length == 0)
                return PluginResult.NotFound();
            // Orders with locale en get English file names and all others German; for example, a
            // credit note numbered N on an en order downloads as Credit-note-N.pdf.
            bool en = order.Locale == "en";
            var name = doc.IsCredit ? (en ? "Credit-note" : "Gutschrift") : (en ? "Invoice" : "Rechnung");
            // The headers forbid caching, keep the file out of indexes and send no referrer.
            return PluginResult.File(pdf, "application/pdf", name + "-" + doc.Number + ".pdf")
                .WithHeader("Cache-Control", "private, no-store")
                .WithHeader("X-Robots-Tag", "noindex")
                .WithHeader("Referrer-Policy", "no-referrer");
        }

        // The PDF link repeats the token and doc parameters, so the download passes the same
        // access check and returns the same document.
        var pdfUrl = "/shop/invoice/" + Uri.EscapeDataString(order.Number) + "?pdf=1"
            + (ctx.Request.Q("t").Length > 0 ? "&t=" + Uri.EscapeDataString(ctx.Request.Q("t")) : "")
            + (wanted.Length > 0 ? "&doc=" + Uri.EscapeDataString(wanted) : "");
        // The stored HTML holds a %%PDF%% marker, which is replaced with the escaped PDF link
        // before the fragment is returned.
        return PluginResult.Fragment(doc.Html.Replace("%%PDF%%", ShopHtml.E(pdfUrl)))
            .WithHeader("Cache-Control", "private, no-store")
            .WithHeader("X-Robots-Tag", "noindex")
            .WithHeader("Referrer-Policy", "no-referrer");
    }

    /// <summary>Pfade unter /shop, die nicht als Slug vergeben werden dürfen.</summary>
    public static readonly string[] ReservedSlugs =
    {
        "categories", "brands", "tags", "cart", "checkout", "order", "download", "invoice", "webhook",
        "pay", "account", "suggest", "filters", "widerrufen", "gewaehrleistung",
    };
}
