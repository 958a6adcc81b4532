/*
 * Serves the cart page, with GET requests rendering it and POST requests changing it. A restore
 * link swaps the cart cookie to a saved cart. Coupon and reminder posts change only the stored
 * cart row and then fall through to rendering, so their notice shows on the same response. Every
 * other post rewrites the line list, saves it under the cart token and redirects back. Rendering
 * prices the stored lines, saves them again if pricing dropped any, and checks the stored coupon
 * again before building the line form, summary and separate remove forms.
 */
namespace NorreRo.Plugin.Shop;

internal static partial class ShopPublic
{
    /// <summary>Карточка /shop/cart.</summary>
    public static async Task<PluginResult> CartAsync(IPluginContext ctx, CancellationToken ct)
    {
        var config = ShopConfig.From(ctx.Settings);
        ShopStore store = ShopStore.Public(ctx);
        // An empty token means the visitor has no cart yet: coupon and reminder posts then do
        // nothing, and the first line change makes a new token.
        string token = ShopCart.Token(ctx);

        // Restoring works only on GET. A saved cart that is found replaces the cookie and
        // redirects to the bare cart URL. An unknown restore value falls through and shows the
        // visitor's current cart.
        if (ctx.Request.IsPost == false && ctx.Request.Q("restore").Length > 0)
        {
            ShopStore.CartRow? restored = await ShopReminders.FindForRestoreAsync(store, ctx.Request.Q("restore"), ct).ConfigureAwait(false);
            if (restored is not null)
                return ShopCart.WithCartCookie(PluginResult.Redirect("/shop/cart"), restored.Token);
        }

        string? cartNotice = null;
        string cartNoticeType = "info";

        // The is-pattern binds to Action only, so this reads as IsPost and (Action is "coupon" or
        // "coupon-remove"). The same holds for the reminder check.
        bool isCouponAction = ctx.Request.IsPost
            && ctx.Request.Action is "coupon" or "coupon-remove";
        // A coupon post needs an existing cart row. Without one, the flag still keeps it out of
        // the line-edit branch, so the page renders with no notice.
        if (isCouponAction && token.Length > 0
            && await store.CartAsync(token, ct).ConfigureAwait(false) is not null)
        {
            if (ctx.Request.Action == "coupon-remove")
                await store.SetCartCouponAsync(token, "", ct).ConfigureAwait(false);
            else
            {
                string code = Coupon.NormaliseCode(ctx.Request.F("code"));
                // The coupon is resolved against the freshly priced current lines, because a code
                // can depend on what the cart holds.
                PricedCart priced = await ShopOrders.PriceAsync(store, await ShopCart.LinesAsync(ctx, store, ct).ConfigureAwait(false),
                    config, ctx, ct).ConfigureAwait(false);
                CouponResult? resolved = null;
                if (code.Length == 0)
                {
                    cartNotice = ctx.T("shop.coupon.empty");
                    cartNoticeType = "error";
                }
                else if (!ShopCoupons.AttemptAllowed(ctx.Request.ClientIp))
                {
                    cartNotice = ctx.T("shop.coupon.tooMany");
                    cartNoticeType = "error";
                }
                else
                {
                    resolved = await ShopCoupons.ResolveAsync(ctx, store, priced, code,
                        ctx.Member?.Email ?? "", ct).ConfigureAwait(false);
                    if (resolved.Problem is not null)
                    {
                        ShopCoupons.RecordFailure(ctx.Request.ClientIp);
                        cartNotice = resolved.Problem;
                        cartNoticeType = "error";
                    }
                    else
                    {
                        // The code from the resolved coupon is stored, not the raw input.
                        await store.SetCartCouponAsync(token, resolved.Coupon!.Code, ct).ConfigureAwait(false);
                        cartNotice = ctx.T("shop.coupon.applied", resolved.Coupon.Code);
                        cartNoticeType = "ok";
                    }
                }
            }
        }

        bool isReminderAction = ctx.Request.IsPost
            && ctx.Request.Action is "remind" or "remind-off";
        // Reminder posts are ignored entirely while reminders are turned off in the settings.
        if (isReminderAction && config.RemindEnabled && token.Length > 0)
        {
            if (ctx.Request.Action == "remind-off")
            {
                await store.SetCartReminderAsync(token, "", false, ct).ConfigureAwait(false);
                cartNotice = ctx.T("shop.rem.offDone");
            }
            else
            {
                string remindMail = ctx.Request.F("email").Trim();
                if (!ShopReminders.ValidEmail(remindMail))
                {
                    cartNotice = ctx.T("shop.rem.badMail");
                    cartNoticeType = "error";
                }
                else if (await store.SetCartReminderAsync(token, remindMail.ToLowerInvariant(), true, ct).ConfigureAwait(false))
                {
                    cartNotice = ctx.T("shop.rem.onDone", remindMail);
                    cartNoticeType = "ok";
                }
            }
        }

        if (ctx.Request.IsPost && !isCouponAction && !isReminderAction)
        {
            // Lines are edited as a mutable copy, and the whole list is saved afterwards.
            List<CartLine> lines = (await ShopCart.LinesAsync(ctx, store, ct).ConfigureAwait(false)).ToList();
            switch (ctx.Request.Action)
            {
                case "add":
                    // A missing or non-numeric product or variant field leaves the id at 0.
                    long.TryParse(ctx.Request.F("product"), out long addPid);
                    long.TryParse(ctx.Request.F("variant"), out long addVid);
                    // The quantity falls back to 1 when missing and is clamped to 1–999, so "5000"
                    // becomes 999 and "0" becomes 1.
                    int addQty = Math.Clamp(int.TryParse(ctx.Request.F("qty"), out int q) ? q : 1, 1, 999);
                    Product? addProduct = await store.ProductAsync(addPid, ct).ConfigureAwait(false);
                    if (addProduct is null || !addProduct.Active)
                        return PluginResult.Redirect("/shop/cart");
                    // A product without variants always goes in with variant id 0, so repeated
                    // adds find the same line instead of creating one per posted variant value.
                    if ((await store.VariantsAsync(addPid, true, ct).ConfigureAwait(false)).Count == 0)
                        addVid = 0;
                    // Adding to an existing line sums the quantities but caps them, so 998 + 5
                    // gives 999.
                    int at = lines.FindIndex(l => l.ProductId == addPid && l.VariantId == addVid);
                    if (at >= 0)
                        lines[at] = lines[at] with { Qty = Math.Min(999, lines[at].Qty + addQty) };
                    else
                        lines.Add(new CartLine(addPid, addVid, addQty));
                    break;

                case "update":
                    // Quantity inputs are named "q:{product}:{variant}", as in the line form
                    // below. A key such as "q:12" without three parts is skipped.
                    foreach (KeyValuePair<string, string> idv in ctx.Request.Form.Where(kv => kv.Key.StartsWith("q:", StringComparison.Ordinal)))
                    {
                        string[] parts = idv.Key.Split(':');
                        if (parts.Length != 3 || !long.TryParse(parts[1], out long pid) || !long.TryParse(parts[2], out long vid))
                            continue;
                        int at2 = lines.FindIndex(l => l.ProductId == pid && l.VariantId == vid);
                        if (at2 < 0)
                            continue;
                        // A blank, non-numeric, zero or negative quantity removes the line. Values
                        // above 999 are capped.
                        if (!int.TryParse(idv.Value, out int newQty) || newQty <= 0)
                            lines.RemoveAt(at2);
                        else
                            lines[at2] = lines[at2] with { Qty = Math.Min(newQty, 999) };
                    }
                    break;

                case "remove":
                    // The value comes from the hidden "line" field of a remove form, as
                    // "{product}:{variant}". Removing a line that is not there changes nothing.
                    string[] rp = ctx.Request.F("line").Split(':');
                    if (rp.Length == 2 && long.TryParse(rp[0], out long rpid) && long.TryParse(rp[1], out long rvid))
                        lines.RemoveAll(l => l.ProductId == rpid && l.VariantId == rvid);
                    break;

                case "clear":
                    lines.Clear();
                    break;
            }

            // Guests are saved with member id 0. The redirect sets the cookie and turns the POST
            // into a GET, so reloading does not post again.
            if (token.Length == 0)
                token = ShopOrders.NewToken(24);
            await store.SaveCartAsync(token, ctx.Member?.Id ?? 0, lines, ct).ConfigureAwait(false);
            return ShopCart.WithCartCookie(PluginResult.Redirect("/shop/cart"), token);
        }

        IReadOnlyList<CartLine> existing = await ShopCart.LinesAsync(ctx, store, ct).ConfigureAwait(false);
        PricedCart cart = await ShopOrders.PriceAsync(store, existing, config, ctx, ct).ConfigureAwait(false);
        // Lines removed in the meantime (product archived/deleted) must not leave the
        // cart page empty while the bar still says they are there.
        if (cart.Changed && token.Length > 0)
            await store.SaveCartAsync(token, ctx.Member?.Id ?? 0, cart.Lines.Select(l =>
                new CartLine(l.Product.Id, l.Variant?.Id ?? 0, l.Qty)).ToList(), ct).ConfigureAwait(false);

        ShopStore.CartRow? cartRow = token.Length > 0
            ? await store.CartAsync(token, ct).ConfigureAwait(false) : null;
        // The uncoupled priced cart is kept for the shipping estimate, which gets the coupon code
        // separately.
        PricedCart baseCart = cart;
        // The stored coupon is checked again on every view. A code that no longer applies is
        // cleared, and its notice appears only if this request has not already set one.
        if (cartRow?.Coupon is { Length: > 0 } && cart.Lines.Count > 0)
        {
            CouponResult check = await ShopCoupons.ResolveAsync(ctx, store, cart, cartRow.Coupon,
                ctx.Member?.Email ?? "", ct).ConfigureAwait(false);
            if (check.Problem is not null)
            {
                await store.SetCartCouponAsync(token, "", ct).ConfigureAwait(false);
                if (cartNotice is null)
                    cartNotice = ctx.T("shop.coupon.removed", cartRow.Coupon, check.Problem);
            }
            else
            {
                // On success the discounted cart replaces the plain one for all totals below.
                cart = check.Cart!;
            }
        }

        // Pieces count quantities, not lines: lines of 3 and 1 give 4.
        int cartQty = cart.Lines.Sum(l => l.Qty);
        string summaryHtml;
        summaryHtml = "<h1>" + ShopHtml.E(ctx.T("shop.cart"))
            + (cartQty > 0 ? " <span class=\"shop-muted shop-cartcount\">" + ShopHtml.E(ctx.T("shop.cartPieces", cartQty)) + "</span>" : "")
            + "</h1>";

        var notices = new System.Text.StringBuilder();
        if (cartNotice is not null)
            notices.Append(ShopHtml.Alert(cartNotice, cartNoticeType));
        // Duplicate pricing notes are collapsed, and each remaining one is shown as an info alert.
        foreach (string sameAs in cart.Notes.Distinct())
            notices.Append(ShopHtml.Alert(sameAs, "info"));

        var linesHtml = new System.Text.StringBuilder();
        var summaryCell = new System.Text.StringBuilder();
        var removeForms = new System.Text.StringBuilder();
        string emptyHtml = "";
        if (cart.Lines.Count == 0)
            emptyHtml = await EmptyCartAsync(ctx, config, store, ct).ConfigureAwait(false);
        else
        {
            var f = new System.Text.StringBuilder();
            // One form holds every quantity input. Remove buttons cannot sit in nested forms, so
            // they target separate forms through the form attribute, and those forms are appended
            // after the page block.
            f.Append($"<form method=\"post\" action=\"/shop/cart\" class=\"shop-cartlines\">{Csrf(ctx)}<input type=\"hidden\" name=\"action\" value=\"update\">");
            foreach (PricedLine ln in cart.Lines)
            {
                // The key gives each remove form a unique id, such as "rm-12-0" for product 12
                // without a variant.
                string key = $"{Intl(ln.Product.Id)}-{Intl(ln.Variant?.Id ?? 0)}";
                string link = ShopUrls.Product(ln.Product.Slug);
                f.Append("<div class=\"shop-line\">");
                f.Append($"<a class=\"img\" href=\"{ShopHtml.E(link)}\"{LineImage(ctx, config, ln.Product, ln.Variant)} aria-label=\"{ShopHtml.E(ln.Title)}\"></a>");
                f.Append($"<div class=\"info\"><a class=\"title\" href=\"{ShopHtml.E(link)}\">{ShopHtml.E(ln.Title)}</a>"
                    + (ln.VariantTitle.Length > 0 ? $"<div class=\"shop-muted shop-small\">{ShopHtml.E(ln.VariantTitle)}</div>" : "")
                    + (ln.Product.IsDigital ? $"<div class=\"shop-small\"><span class=\"shop-badge\">{ShopHtml.E(ctx.T("shop.digital"))}</span></div>"
                        : ln.Product.PickupOnly ? $"<div class=\"shop-small\"><span class=\"shop-badge pickup\">{ShopHtml.E(ctx.T("shop.pickupOnly"))}</span></div>"
                        : ""));
                f.Append($"<div class=\"shop-muted shop-small\">{ShopHtml.E(M(ctx, config, ln.UnitCents))}</div>");
                // Changing a quantity submits the update form at once. Because min is 0, entering
                // 0 removes the line through the update branch.
                f.Append($"<div class=\"controls\"><label class=\"shop-qtylabel\"><span class=\"shop-small shop-muted\">{ShopHtml.E(ctx.T("shop.qty"))}</span> "
                    + $"<input class=\"shop-qty\" type=\"number\" min=\"0\" max=\"999\" name=\"q:{Intl(ln.Product.Id)}:{Intl(ln.Variant?.Id ?? 0)}\" value=\"{ln.Qty}\" onchange=\"this.form.submit()\"></label>"
                    + $"<button class=\"shop-linkbtn\" type=\"submit\" form=\"rm-{key}\">{ShopHtml.E(ctx.T("shop.remove"))}</button></div></div>");
                f.Append($"<div class=\"lineprice\">{ShopHtml.E(M(ctx, config, ln.LineCents))}</div></div>");
                removeForms.Append($"<form id=\"rm-{key}\" method=\"post\" action=\"/shop/cart\">{Csrf(ctx)}"
                    + $"<input type=\"hidden\" name=\"action\" value=\"remove\"><input type=\"hidden\" name=\"line\" value=\"{Intl(ln.Product.Id)}:{Intl(ln.Variant?.Id ?? 0)}\"></form>");
            }
            f.Append("<p class=\"shop-cartupdate\"><button class=\"shop-btn ghost\" type=\"submit\">" + ShopHtml.E(ctx.T("shop.update")) + "</button> "
                + $"<a class=\"shop-small\" href=\"/shop\">{ShopHtml.E(ctx.T("shop.continue"))}</a></p></form>");
            linesHtml.Clear();
            linesHtml.Append(f);
            summaryCell.Append($"<aside class=\"shop-cartsum\"><h2>{ShopHtml.E(ctx.T("shop.cartSummary"))}</h2>"
                + $"<div class=\"shop-sum\"><div><span>{ShopHtml.E(ctx.T("shop.subtotal"))}</span><span>{ShopHtml.E(M(ctx, config, cart.SubtotalCents))}</span></div>");
            // A discount shows its own row plus the goods total. A coupon without a discount can
            // still grant free shipping, which gets a label-only row.
            if (cart.DiscountCents > 0)
                summaryCell.Append($"<div><span>{ShopHtml.E(ctx.T("shop.coupon.line", cart.CouponCode!))}</span><span>−{ShopHtml.E(M(ctx, config, cart.DiscountCents))}</span></div>"
                    + $"<div class=\"total\"><span>{ShopHtml.E(ctx.T("shop.goodsTotal"))}</span><span>{ShopHtml.E(M(ctx, config, cart.GoodsCents))}</span></div>");
            else if (cart.FreeShipping)
                summaryCell.Append($"<div><span>{ShopHtml.E(ctx.T("shop.coupon.line", cart.CouponCode!))}</span><span>{ShopHtml.E(ctx.T("shop.coupon.freeShipping"))}</span></div>");
            // A cart with no item that needs shipping says so. Otherwise the text depends on
            // whether the cart can only be picked up.
            summaryCell.Append($"<div class=\"shop-muted shop-small\"><span>{ShopHtml.E(cart.NeedsShipping ? (cart.PickupOnly ? ctx.T("shop.pickupOnlyCart") : ctx.T("shop.shippingLater")) : ctx.T("shop.noShipping"))}</span><span></span></div></div>");
            summaryCell.Append(await ShippingEstimateAsync(ctx, config, store, baseCart,
                cart.CouponCode, ct).ConfigureAwait(false));
            summaryCell.Append($"<a class=\"shop-btn big\" href=\"/shop/checkout\">{ShopHtml.E(ctx.T("shop.toCheckout"))}</a>");
            summaryCell.Append(CouponBox(ctx, cart));
            summaryCell.Append(ExpressHtml(ctx, config));
            summaryCell.Append(ShopReminders.BoxHtml(ctx, config, cartRow));
            summaryCell.Append("</aside>");
        }

        // innerHtml is the complete page body. metaCart exposes the same parts one by one, so the
        // page template can lay them out itself.
        string innerHtml = summaryHtml + notices + (cart.Lines.Count > 0
            ? "<div class=\"shop-cartpage\">" + linesHtml + summaryCell + "</div>" + removeForms
            : emptyHtml);

        // Flags are "1" for true and an empty string for false.
        var metaCart = new Dictionary<string, string>
        {
            ["title"] = ctx.T("shop.cart"), ["pieces"] = Intl(cartQty),
            ["pieces_text"] = cartQty > 0 ? ctx.T("shop.cartPieces", cartQty) : "",
            ["has_items"] = cartQty > 0 ? "1" : "",
            ["empty"] = cart.Lines.Count > 0 ? "" : "1",
            ["notices_html"] = notices.ToString(),
            ["lines_html"] = linesHtml.ToString() + removeForms,
            ["summary_html"] = summaryCell.ToString(),
            ["empty_html"] = emptyHtml,
        };
        // The cart page is marked NoIndex, so search engines are told not to index it.
        return await ShopPageHost.RunAsync(ctx, "cart", new PageView(null, ctx.T("shop.cart"), null, metaCart, innerHtml) { NoIndex = true }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shipping estimate on the cart page for a country the visitor picks (?country=, else the
    /// shop's home country). It runs the same chain the checkout runs (tax for the destination,
    /// the coupon, the rates that cover the country and the cart's weight) and lists every option,
    /// the total with the option the checkout would preselect, and how much is missing to that
    /// option's free-shipping threshold. Carts without goods to ship get nothing.
    /// </summary>
    private static async Task<string> ShippingEstimateAsync(IPluginContext ctx, ShopConfig cfg, ShopStore store,
        PricedCart cart, string couponCode, CancellationToken ct)
    {
        if (!cart.NeedsShipping)
            return "";
        var wanted = ctx.Request.Q("country").Trim().ToUpperInvariant();
        var country = Countries.Known(wanted) ? wanted : cfg.HomeCountry;
        var chain = await ShopOrders.ChainAsync(ctx, cfg, store, cart, await store.RatesAsync(true, ct).ConfigureAwait(false),
            country, country, couponCode, ctx.Member?.Email ?? "", 0, ct).ConfigureAwait(false);
        var sb = new System.Text.StringBuilder("<div class=\"shop-est\">");
        sb.Append($"<form method=\"get\" action=\"/shop/cart\" class=\"shop-est-form\"><label>{ShopHtml.E(ctx.T("shop.est.title"))}</label>")
            .Append(ShopHtml.Select("country", country, ShopHtml.CountryOptions(ctx.Locale)))
            .Append($"<button class=\"shop-btn ghost\" type=\"submit\">{ShopHtml.E(ctx.T("shop.est.show"))}</button></form>");
        if (chain.Options.Count == 0)
            sb.Append($"<p class=\"shop-muted\">{ShopHtml.E(ctx.T("shop.est.none", Countries.Name(country, ctx.Locale)))}</p>");
        else
        {
            sb.Append("<ul class=\"shop-est-list\">");
            foreach (ShippingOption o in chain.Options)
                sb.Append($"<li><span>{ShopHtml.E(o.Rate.Name)}</span><span>{ShopHtml.E(o.PriceCents == 0 || chain.Cart.FreeShipping ? ctx.T("shop.free") : M(ctx, cfg, o.PriceCents))}</span></li>");
            sb.Append("</ul>");
            ShopOrders.Totals totals = ShopOrders.Compute(chain.Cart, chain.Chosen, cfg);
            sb.Append($"<div class=\"shop-est-total\"><span>{ShopHtml.E(ctx.T("shop.est.total"))}</span><span>{ShopHtml.E(M(ctx, cfg, totals.Total))}</span></div>");
            if (chain.Chosen is { PriceCents: > 0 } chosen && !chain.Cart.FreeShipping && chosen.Rate.FreeFromCents > chain.Cart.SubtotalCents)
                sb.Append($"<p class=\"shop-small\">{ShopHtml.E(ctx.T("shop.est.untilFree", M(ctx, cfg, chosen.Rate.FreeFromCents - chain.Cart.SubtotalCents)))}</p>");
        }
        return sb.Append($"<p class=\"shop-muted shop-small\">{ShopHtml.E(ctx.T("shop.est.note"))}</p></div>").ToString();
    }

    /// <summary>
    /// Shortcuts from the cart straight to the checkout with PayPal or the card provider already
    /// chosen (the checkout reads ?pay= on its first view); only providers that are ready appear.
    /// </summary>
    private static string ExpressHtml(IPluginContext ctx, ShopConfig cfg)
    {
        string buttons = (cfg.PayPalReady ? $"<a class=\"shop-btn ghost\" href=\"/shop/checkout?pay={Payments.PayPal}\">{ShopHtml.E(ctx.T("shop.express.paypal"))}</a>" : "")
            + (cfg.StripeReady ? $"<a class=\"shop-btn ghost\" href=\"/shop/checkout?pay={Payments.Stripe}\">{ShopHtml.E(ctx.T("shop.express.card"))}</a>" : "");
        return buttons.Length == 0 ? "" : $"<div class=\"shop-express\"><span class=\"shop-muted shop-small\">{ShopHtml.E(ctx.T("shop.express.or"))}</span>{buttons}</div>";
    }
}
