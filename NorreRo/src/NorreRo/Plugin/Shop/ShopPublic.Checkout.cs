/*
 * Runs the whole checkout in one request. It loads and prices the cart lines, then takes form
 * values from the member's stored data on a first view or from the posted fields on "place" or
 * "recalc". ChainAsync then settles the coupon and the shipping options. Validation runs only when
 * a "place" post carries no coupon problem. If it passes, the code may create and sign in an
 * account, places the order, then marks it paid or starts payment. Every failure lands at the Page
 * label, which renders the form again with the collected errors.
 */
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

internal static partial class ShopPublic
{
    internal static async Task<PluginResult> CheckoutAsync(IPluginContext ctx, CancellationToken ct)
    {
        var cfg = ShopConfig.From(ctx.Settings);
        var store = ShopStore.Public(ctx);

        // An empty cart has nothing to check out, so the customer goes back to the cart.
        var lines = await ShopCart.LinesAsync(ctx, store, ct);
        if (lines.Count == 0) return PluginResult.Redirect("/shop/cart");

        // Gast-Checkout aus und kein Konto im Checkout möglich: zur Anmeldung.
        // Der returnUrl bringt den Gast hierher zurück, wenn er sich anmeldet.
        bool needsLogin = !cfg.GuestCheckout && ctx.Member is null;
        // If needsLogin is true and AccountsAtCheckout is on, the flow continues, and
        // createAccount is forced true further down.
        if (needsLogin && !cfg.AccountsAtCheckout)
            return PluginResult.Redirect("/anmelden?returnUrl=%2Fshop%2Fcheckout");

        var priced = await ShopOrders.PriceAsync(store, lines, cfg, ctx, ct);
        var token = ShopCart.Token(ctx);
        // When pricing reports a change, the customer must review the cart before any form is read
        // or validated.
        if (priced.Changed) return PluginResult.Redirect("/shop/cart"); // erst neu ansehen

        // Vorbelegung: die Standardadresse des Kunden, sonst die erste.
        var account = ctx.Member is { } m
            ? (await store.AddressesAsync(m.Id, ct)).FirstOrDefault(a => a.IsDefault)
              ?? (await store.AddressesAsync(m.Id, ct)).FirstOrDefault()
            : null;

        // Any other posted action is treated like a first view, so the form is filled from stored
        // data.
        var isPost = ctx.Request.IsPost
            && ctx.Request.Action is "place" or "recalc";

        // A signed-in member's non-empty email always wins over the posted field; a guest's posted
        // email is clipped to 254 characters.
        var email = ctx.Member?.Email is { Length: > 0 } e ? e
            : isPost ? ShopPublic.Clip(ctx.Request.F("email"), 254) : (ctx.Member?.Email ?? "");
        // A first view uses the member's address or a blank one with Country DE; a post reads the
        // b_ fields and passes the posted name as a fallback.
        var billing = !isPost ? account?.Address ?? new Address
        {
            Name = ctx.Member?.DisplayName ?? "", Country = "DE",
        } : ShopPublic.ReadAddress(ctx.Request, "b_", ctx.Request.F("b_name"));
        // A separate shipping address counts only when the cart needs shipping and ship_other was
        // posted; otherwise shipping is the billing address itself.
        bool otherShip = isPost && priced.NeedsShipping && ctx.Request.Form.ContainsKey("ship_other");
        var shipping = otherShip ? ShopPublic.ReadAddress(ctx.Request, "s_", billing.Name) : billing;
        var phone = !isPost ? account?.Address.Phone ?? "" : ShopPublic.Clip(ctx.Request.F("phone"), 40);

        var payMethod = isPost ? ctx.Request.F("pay") : ctx.Request.Q("pay"); // Neuvergleich-Links tragen ihn im Query
        // A missing or unparsable rate becomes 0, and ChainAsync receives that value.
        if (!long.TryParse(ctx.Request.F("rate"), out var rateId)) rateId = 0;
        var shipCountry = (otherShip ? shipping.Country : billing.Country).ToUpperInvariant();

        string? couponProblem = null;
        // The coupon comes from the stored cart, not from the form.
        var couponCode = (await store.CartAsync(token, ct))?.Coupon ?? "";
        var chain = await ShopOrders.ChainAsync(ctx, cfg, store, priced, await store.RatesAsync(true, ct),
            shipCountry, billing.Country.ToUpperInvariant(), couponCode, email, rateId, ct);
        // A rejected coupon is cleared from the cart so the next request prices without it, and
        // its message also blocks placing this order.
        if (chain.CouponProblem is not null)
        {
            couponProblem = ctx.T("shop.coupon.removed", couponCode, chain.CouponProblem);
            await store.SetCartCouponAsync(token, "", ct);
        }
        priced = chain.Cart; var coupon = chain.Coupon;
        var options = chain.Options; var chosen = chain.Chosen;
        var totals = ShopOrders.Compute(priced, chosen, cfg);
        // NumberStyles.None accepts only plain digits: "1999" gives 1999, while "-5" or " 1999"
        // give null, which skips the total check.
        long? seenTotal = long.TryParse(ctx.Request.F("seen_total"),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var possled) ? possled : null;

        // The offered methods depend on the computed total, so they are fetched after Compute.
        var methods = await Payments.MethodsAsync(ctx, cfg, totals.Total, ct);
        // On a first view, a pay value from the query that isn't offered is dropped; a posted
        // value is kept and checked below.
        if (!isPost && !methods.Any(m => m.Id == payMethod)) payMethod = "";

        var errors = new List<string>();
        if (couponProblem is not null) errors.Add(couponProblem);
        bool createAccount = false;
        if (ctx.Request.IsPost && ctx.Request.Action == "place" && couponProblem is null)
        {
            if (!ShopOrdersValidation.ValidEmail(email))    errors.Add(ctx.T("shop.err.email"));
            if (billing.Name.Trim().Length == 0)            errors.Add(ctx.T("shop.err.name"));
            if (!billing.IsComplete)                        errors.Add(ctx.T("shop.err.address"));
            else if (!Countries.Known(billing.Country))     errors.Add(ctx.T("shop.err.country"));
            // Because && binds tighter than ||, both conditions apply only when otherShip is true.
            if (otherShip && !shipping.IsComplete
                || otherShip && !Countries.Known(shipping.Country))
                                                            errors.Add(ctx.T("shop.err.shipAddress"));
            if (priced.NeedsShipping && chosen is null)
                errors.Add(priced.PickupOnly ? ctx.T("shop.err.noPickup")
                    : ctx.T("shop.err.noShipping", Countries.Name(shipCountry, ctx.Locale)));
            // A payment method is required only when something is left to pay.
            if (totals.Total > 0 && methods.All(m => m.Id != payMethod))
                                                            errors.Add(ctx.T("shop.err.payMethod"));
            if (!ctx.Request.Form.ContainsKey("terms"))     errors.Add(ctx.T("shop.err.terms"));
            if (priced.HasDigital && !ctx.Request.Form.ContainsKey("waiver"))
                                                            errors.Add(ctx.T("shop.err.waiver"));

            createAccount = ctx.Member is null && cfg.AccountsAtCheckout
                && (needsLogin || ctx.Request.Form.ContainsKey("create_account"));
            // A new account needs a password of at least 8 characters.
            if (createAccount && ctx.Request.F("password").Length < 8)
                                                            errors.Add(ctx.T("shop.err.password", 8));
            if (ctx.Member is null && !cfg.GuestCheckout && !createAccount)
                                                            errors.Add(ctx.T("shop.err.accountNeeded"));
            // This guards against a total that changed after the page was shown: a shown total of
            // 1999 against a computed 2099 adds an error quoting the new amount.
            if (seenTotal is { } shown && shown != totals.Total)
                errors.Add(ctx.T("shop.err.totalChanged", ShopPublic.M(ctx, cfg, totals.Total)));
        }

        if (errors.Count == 0 && ctx.Request.IsPost && ctx.Request.Action == "place")
        {
            // A memberId of 0 stands for a guest order.
            var memberId = ctx.Member?.Id ?? 0;

            // Konto anlegen und anmelden.
            if (createAccount)
            {
                // The account is created before the order, and any failure here adds an error so
                // the order is not placed.
                var created = await ctx.Members.CreateAsync(
                    email, ctx.Request.F("password"), billing.Name, ct);
                if (created.Status == MemberCreateStatus.EmailTaken)
                    errors.Add(ctx.T("shop.err.emailTaken"));
                else if (created.Status != MemberCreateStatus.Success)
                    errors.Add(ctx.T("shop.err.email"));
                else
                {
                    memberId = created.Account!.Id;
                    await ctx.Members.SignInAsync(created.Account, false, ct);
                }
            }

            if (errors.Count == 0)
            {
                var form = new CheckoutForm
                {
                    Email = email,
                    Name = billing.Name,
                    Phone = phone,
                    Billing = billing,
                    Shipping = shipping,
                    ShipToBilling = !otherShip,
                    RateId = chosen?.Rate.Id ?? 0,
                    PayMethod = payMethod,
                    Terms = true,
                    Waiver = ctx.Request.Form.ContainsKey("waiver"),
                    Note = ShopPublic.Clip(ctx.Request.F("note"), 1000),
                    Coupon = coupon?.Code ?? "",
                    SeenTotalCents = seenTotal,
                    CartToken = token,
                };
                // A zero total gives "free"; stripe, paypal and bank pass through unchanged; any
                // other method id becomes "external".
                var kind = totals.Total == 0 ? "free"
                    : payMethod is "stripe" or "paypal" or "bank" ? payMethod : "external";

                var placed = await ShopOrders.PlaceAsync(ctx, cfg, form, lines, memberId, kind, ct);
                if (placed.CartGone) return PluginResult.Redirect("/shop/cart");
                // Without an order, the page is shown again with the returned error or a generic
                // one.
                if (placed.Order is null) { errors.Add(placed.Error ?? ctx.T("shop.err.generic")); goto Page; }

                var order = placed.Order;
                var orderItems = await store.ItemsAsync(order.Id);

                // An address is saved only for a member who asked for it, and it becomes the
                // default only when no stored address was found earlier.
                if (memberId > 0 && ctx.Request.Form.ContainsKey("save_address"))
                    await store.SaveAddressAsync(0, memberId, billing.Line1,
                        billing with { Phone = phone }, isDefault: account is null);

                // The placed event fires before payment handling, so it also fires for orders that
                // are cancelled below.
                await ShopOrders.EmitPlacedAsync(ctx, order);

                // Betrag 0: nichts zu zahlen, die Bestellung gilt sofort als
                // bezahlt.
                if (order.TotalCents == 0)
                {
                    // The test above reads the stored order's TotalCents, not the locally computed
                    // total.
                    await ShopOrders.MarkPaidAsync(ctx, cfg, order.Id, "system",
                        "Bestellung ohne Zahlbetrag");
                    await store.DeleteCartAsync(token);
                    return ShopPublic.OrderRedirect(order).WithoutCookie("cart");
                }

                // Ein Ausfall des Zahlungsanbieters wird wie ein Fehler beim
                // Start der Zahlung behandelt.
                PaymentStart start;
                try
                {
                    // CancellationToken.None keeps an aborted request from cutting off the payment
                    // start once the order exists.
                    start = await Payments.StartAsync(ctx, cfg, order, orderItems, payMethod, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged; the customer sees the shop.err.payment
                    // text.
                    ctx.Log($"Zahlung für {order.Number} nicht gestartet: {ex.Message}");
                    start = new PaymentStart(null, ctx.T("shop.err.payment"));
                }
                if (start.Error is not null)
                {
                    // Die Zahlung kommt nicht zustande: die Bestellung wird
                    // storniert und der Warenkorb wiederhergestellt, damit der
                    // Kunde es erneut versuchen kann.
                    await ShopOrders.CancelAsync(ctx, cfg, order.Id, "payment_failed",
                        "system", "Zahlung konnte nicht gestartet werden", false);
                    // The original lines are saved again under the same token, so the cart looks
                    // as it did before placing.
                    await store.SaveCartAsync(token, memberId, lines);
                    // The "unknown" error maps to the payment-method message; any other error text
                    // is shown as it is.
                    errors.Add(start.Error == "unknown" ? ctx.T("shop.err.payMethod") : start.Error);
                    goto Page;
                }

                // The cart is deleted only once payment has started; a provider URL starting with
                // '/' is redirected internally, and any other URL externally.
                await store.DeleteCartAsync(token);
                // Weiterleitung zum Anbieter oder, wo es keine gibt, zur
                // Bestellung selbst.
                return (start.RedirectUrl is { Length: > 0 } url
                    ? (url.StartsWith('/') ? PluginResult.Redirect(url) : PluginResult.RedirectExternal(url))
                    : ShopPublic.OrderRedirect(order)).WithoutCookie("cart");
            }
        }

        // Reached by falling through or by goto. It renders with the current values, so posted
        // input and errors are kept.
        Page:
        return await ShopPublic.CheckoutPageAsync(ctx, cfg, store, priced, options, chosen, totals,
            methods, errors, email, billing, shipping, otherShip, phone, payMethod,
            needsLogin, ct);
    }
}
