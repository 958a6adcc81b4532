/*
 * Starts a Stripe Checkout payment for an order and turns Stripe's answers into order changes.
 * StartAsync builds the session form, adds an optional one-time coupon and stores the session id
 * as the order's payment_ref. Signed webhooks, ReconcileAsync and RestartAsync all find the order
 * through that payment_ref, or through the order number when it is not stored yet. A completed
 * session goes through ApplySessionAsync, which marks the order paid only when amount and currency
 * match. Expired or failed sessions cancel the order only when they are the latest session.
 * RefundAsync books a refund only after Stripe has accepted it.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

/// <summary>Die Stripe-Anbindung: Bezahlung mit Stripe Checkout, ihre Erstattung und der Webhook, der über Wahrheit und Lüge entscheidet.
/// Stripe ist die einzige Stelle, die sagt, ob jemand bezahlt hat — Rückkehr von der Zahlung sagt das nicht, und nur der Webhook ist echt.</summary>
internal static class StripePayments
{
    /// <summary>Eine Stripe-Sitzung für die Bestellung eröffnen und die Seite geben, zu der der Besucher muss. In test_mode ist die Seite mit den Testkarten <c>4242 4242 4242 4242</c> (<c>https://docs.stripe.com/testing</c>).</summary>
    public static async Task<PaymentStart> StartAsync(IPluginContext ctx, ShopConfig cfg, Order order, IReadOnlyList<OrderItem> items, CancellationToken ct = default, string attempt = "")
    {
        StripeClient client = new(cfg.StripeSecret);
        // Return address for both outcomes, carrying the order number and access token. The
        // success and cancel addresses below only add a flag to it.
        string backTo = ctx.Site.Origin + "/shop/order/" + Uri.EscapeDataString(order.Number) + "?t=" + Uri.EscapeDataString(order.AccessToken);
        List<KeyValuePair<string, string>> form =
        [
            new("mode", "payment"),
            // Der Besucher sieht diese Adresse (Stripes Hinweis: success_url nach der Zahlung für den Besucher gedacht) — nur der Webhook ändert Bestelldaten, bestätigt wird hier nichts.
            new("success_url", backTo + "&paid=1&session_id={CHECKOUT_SESSION_ID}"),
            new("cancel_url", backTo + "&cancelled=1"),
            new("client_reference_id", order.Number),
            new("customer_email", order.Email),
            new("metadata[order_number]", order.Number),
            new("metadata[order_id]", order.Id.ToString(CultureInfo.InvariantCulture)),
            new("payment_intent_data[description]", ctx.Site.Name + " – " + order.Number),
            new("payment_intent_data[metadata][order_number]", order.Number),
            new("locale", order.Locale == "en" ? "en" : "de"),
            new("expires_at", DateTimeOffset.UtcNow.AddMinutes(31).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)),
        ];
        // Running index for line_items; each call to line uses it and then increments it.
        int n = 0;
        // Appends one Stripe line item with the order's currency, unit amount in cents and
        // quantity. Names are cut to 250 characters. Example: two items plus shipping fill
        // line_items[0], [1] and [2].
        void line(string name, long unit, int qty)
        {
            var prefix = "line_items[" + n++ + "]";
            form.Add(new(prefix + "[price_data][currency]", Payments.Currency(order)));
            form.Add(new(prefix + "[price_data][unit_amount]", unit.ToString(CultureInfo.InvariantCulture)));
            form.Add(new(prefix + "[price_data][product_data][name]", name.Length > 250 ? name[..250] : name));
            form.Add(new(prefix + "[quantity]", qty.ToString(CultureInfo.InvariantCulture)));
        }

        foreach (OrderItem item in items) line(item.DisplayTitle, item.UnitCents, item.Qty);
        // Shipping becomes its own line with quantity 1, only when it costs something. Without a
        // method name the generic translated label is used.
        if (order.ShippingCents > 0) line(string.IsNullOrWhiteSpace(order.ShippingMethod) ? ctx.T("shop.shipping") : ctx.T("shop.shippingNamed", order.ShippingMethod), order.ShippingCents, 1);

        try
        {
            // Der Nachlass geht als einmaliger, einmal einlösbarer Stripe-Kupon mit amount_off in der Bestellwährung in die Sitzung.
            if (order.DiscountCents > 0)
            {
                // Label for the coupon from the translation, filled with the code the visitor
                // entered, or empty when there was none. It is cut to 40 characters below.
                string coupon = ctx.T("shop.coupon.line", order.CouponCode.Length > 0 ? order.CouponCode : "");
                var created = await client.PostAsync("/v1/coupons", [
                    new("amount_off", order.DiscountCents.ToString(CultureInfo.InvariantCulture)),
                    new("currency", Payments.Currency(order)),
                    new("duration", "once"),
                    new("max_redemptions", "1"),
                    new("name", coupon.Length > 40 ? coupon[..40] : coupon),
                    new("metadata[order_number]", order.Number),
                ], "coupon-" + order.Number + (attempt.Length > 0 ? "-" + attempt : ""), ct);
                // The created coupon's id is attached as the session's only discount, so Stripe
                // subtracts DiscountCents once from the line-item total.
                form.Add(new("discounts[0][coupon]", created["id"]?.GetValue<string>() ?? ""));
            }

            // Same keying scheme as the coupon. The first attempt uses "order-" plus the number; a
            // restart appends the eight-character attempt value.
            JsonObject session = await client.PostAsync("/v1/checkout/sessions", form, "order-" + order.Number + (attempt.Length > 0 ? "-" + attempt : ""), ct);
            string id = session["id"]?.GetValue<string>() ?? "", url = session["url"]?.GetValue<string>() ?? "";
            // Without both id and url no visitor can be sent anywhere. Nothing is stored and the
            // generic payment error is returned.
            if (id.Length == 0 || url.Length == 0) return new(null, ctx.T("shop.err.payment"));
            ShopStore store = new(ctx.Data);
            // The session id is stored before the visitor leaves. Webhooks, reconciliation and
            // restarts look the order up by this value.
            await store.UpdateOrderAsync(order.Id, new Dictionary<string, object> { ["payment_ref"] = id }, ct);
            await store.AddPaymentAsync(order.Id, "stripe", id, order.TotalCents, order.Currency, "created", ct);
            await store.AddEventAsync(order.Id, "payment", "Stripe Checkout gestartet" + (cfg.StripeTestMode ? " (Testmodus)" : ""), "system", null, ct);
            return new(url, null);
        }
        catch (StripeException ex)
        {
            ctx.Log("Stripe Checkout für " + order.Number + ": " + ex.Message);
            await new ShopStore(ctx.Data).AddEventAsync(order.Id, "payment-failed", "Stripe: " + ex.Message, "system", null, ct);
            return new(null, ctx.T("shop.err.payment"));
        }
    }

    /// <summary>Eine neue Zahlung für dieselbe Bestellung, nachdem die letzte nicht zustande kam. Erst wird die alte Sitzung bei Stripe abgefragt: ist sie schon bezahlt, wird das übernommen; ist sie noch offen, wird sie beendet, damit dieselbe Bestellung nicht zweimal bezahlt werden kann.</summary>
    public static async Task<PaymentStart> RestartAsync(IPluginContext ctx, ShopConfig cfg, Order order, IReadOnlyList<OrderItem> items, CancellationToken ct = default)
    {
        StripeClient client = new(cfg.StripeSecret);
        // Without a stored session there is nothing to check, and a new session is started
        // directly.
        if (order.PaymentRef.Length > 0)
        {
            try
            {
                JsonObject old = await client.GetAsync("/v1/checkout/sessions/" + Uri.EscapeDataString(order.PaymentRef), ct);
                string status = old["status"]?.GetValue<string>() ?? "";
                // The old session was already paid. Its result is applied and the visitor gets an
                // "already paid" error instead of a second checkout.
                if (status == "complete") { await ApplySessionAsync(ctx, cfg, new ShopStore(ctx.Data), old, ct); return new(null, ctx.T("shop.err.alreadyPaid")); }
                if (status == "open")
                {
                    // payment_ref is cleared before the old session is expired. The
                    // checkout.session.expired webhook that follows then no longer matches the
                    // order and cannot cancel it.
                    await new ShopStore(ctx.Data).UpdateOrderAsync(order.Id, new Dictionary<string, object> { ["payment_ref"] = "" }, ct);
                    await client.PostAsync("/v1/checkout/sessions/" + Uri.EscapeDataString(order.PaymentRef) + "/expire", [], null, ct);
                }
            }
            catch (StripeException ex)
            {
                ctx.Log("Alte Sitzung von " + order.Number + ": " + ex.Message);
                await new ShopStore(ctx.Data).UpdateOrderAsync(order.Id, new Dictionary<string, object> { ["payment_ref"] = order.PaymentRef }, ct);
                return new(null, ctx.T("shop.err.payment"));
            }
        }

        // The attempt value is the first eight hex characters of a new Guid. It makes the coupon
        // and session keys differ from every earlier attempt.
        return await StartAsync(ctx, cfg, order, items, ct, Guid.NewGuid().ToString("N")[..8]);
    }

    /// <summary>Der Stripe-Webhook. Signatur prüfen, beantworten, für die Wiederholung merken — nur bei Erfolg, damit ein Absturz ihn nochmal zustellen lässt.</summary>
    public static async Task<PluginResult> WebhookAsync(IPluginContext ctx, CancellationToken ct)
    {
        ShopConfig cfg = ShopConfig.From(ctx.Settings);
        // Without a webhook secret no signature can be checked, so every call is refused with 503.
        if (!cfg.StripeEnabled || cfg.StripeWebhookSecret.Length == 0)
            return PluginResult.Text("Stripe is not set up", status: 503);

        // The check uses the raw body exactly as received, plus the current time. Parsing only
        // happens after it succeeds.
        if (!StripeClient.VerifySignature(ctx.Request.Header("Stripe-Signature"), ctx.Request.Body, cfg.StripeWebhookSecret, DateTimeOffset.UtcNow))
        {
            ctx.Log("Stripe-Webhook mit ungültiger Signatur abgewiesen");
            return PluginResult.Text("invalid signature", status: 400);
        }

        JsonObject? evt = null;
        // Unparseable JSON leaves evt null, which the check two lines below answers with 400.
        try { evt = JsonNode.Parse(ctx.Request.Body) as JsonObject; }
        catch (System.Text.Json.JsonException) { }
        string id = evt?["id"]?.GetValue<string>() ?? "", type = evt?["type"]?.GetValue<string>() ?? "";
        JsonObject? obj = evt?["data"]?["object"] as JsonObject;
        if (evt is null || id.Length == 0 || obj is null) return PluginResult.Text("bad event", status: 400);

        ShopStore store = new(ctx.Data);
        // Schon verarbeitete Ereignisse nur beantworten, nicht noch einmal ausführen.
        if (await store.HasSeenWebhookAsync(id, ct)) return PluginResult.Text("duplicate");
        // Any failure except cancellation answers 500 and leaves the id unrecorded. Cancellation
        // propagates.
        try { await HandleAsync(ctx, cfg, store, type, obj, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { ctx.Log("Stripe-Ereignis " + type + " " + id + ": " + ex.Message); return PluginResult.Text("error", status: 500); }
        // Recorded only after HandleAsync succeeded. Event types HandleAsync ignores are recorded
        // too.
        await store.TryRecordWebhookAsync(id, "stripe", ct);
        return PluginResult.Text("ok");
    }

    /// <summary>Ein Stripe-Ereignis ausführen: abgeschlossene Sitzungen übernehmen, abgelaufene oder fehlgeschlagene stornieren, Erstattungen nachziehen.</summary>
    private static async Task HandleAsync(IPluginContext ctx, ShopConfig cfg, ShopStore store, string type, JsonObject obj, CancellationToken ct)
    {
        // Unlisted event types fall through without any effect.
        switch (type)
        {
            case "checkout.session.completed":
            case "checkout.session.async_payment_succeeded":
                await ApplySessionAsync(ctx, cfg, store, obj, ct);
                break;
            case "checkout.session.expired":
            case "checkout.session.async_payment_failed":
            {
                Order? order = await OrderOfSessionAsync(store, obj, ct);
                string sessionId = obj["id"]?.GetValue<string>() ?? "";
                // Nur die zuletzt gestartete Sitzung darf die Bestellung stornieren.
                if (order is null || sessionId.Length == 0 || order.PaymentRef != sessionId) break;
                // Both event types here end in either "expired" or "failed". The suffix picks the
                // cancel reason and the event text; stock is returned in both cases.
                bool failed = type.EndsWith("failed", StringComparison.Ordinal);
                await ShopOrders.CancelAsync(ctx, cfg, order.Id, failed ? "payment_failed" : "expired", "stripe", failed ? "Zahlung fehlgeschlagen" : "Stripe-Sitzung abgelaufen, nicht bezahlt", true, ct);
                break;
            }
            case "charge.refunded":
            {
                // Refund events carry no session, so the order is found by its payment intent.
                // Without one, the lookup uses an empty string.
                Order? order = await store.OrderByPaymentIntentAsync(obj["payment_intent"]?.GetValue<string>() ?? "", ct);
                // amount_refunded is the charge's running total, not this refund alone.
                // ApplyRefundAsync receives that total, the same kind of value RefundAsync passes.
                if (order is not null && obj["amount_refunded"] is JsonValue refunded && refunded.TryGetValue(out long refundedCents))
                    await ShopOrders.ApplyRefundAsync(ctx, order.Id, refundedCents, "stripe", "Erstattung bei Stripe", false, ct, false);
                break;
            }
        }
    }

    /// <summary>Das Ergebnis einer Stripe-Sitzung übernehmen — der einzige Weg, der eine Bestellung bezahlt macht. Betrag und Währung müssen zur Bestellung passen.</summary>
    internal static async Task ApplySessionAsync(IPluginContext ctx, ShopConfig cfg, ShopStore store, JsonObject session, CancellationToken ct)
    {
        Order? order = await OrderOfSessionAsync(store, session, ct);
        if (order is null)
        {
            ctx.Log("Stripe-Sitzung ohne passende Bestellung: " + (session["id"]?.GetValue<string>() ?? "?"));
            return;
        }
        string status = session["payment_status"]?.GetValue<string>() ?? "";
        string intent = session["payment_intent"]?.GetValue<string>() ?? "";
        // no_payment_required counts as paid, for example when the coupon covers the whole total.
        if (status == "paid" || status == "no_payment_required")
        {
            // Was die Bank wirklich bewegt hat, steht bei Stripe, nicht beim Besucher — deshalb gegen die Bestellung prüfen: stimmt das Geld nicht, wird die Bestellung nicht als bezahlt geführt.
            long paidCents = session["amount_total"] is JsonValue amount && amount.TryGetValue(out long c) ? c : -1;
            // Stripe's currency is lowercased before it is compared with Payments.Currency(order).
            string paidCurrency = (session["currency"]?.GetValue<string>() ?? "").ToLowerInvariant();
            if (paidCents != order.TotalCents || paidCurrency != Payments.Currency(order))
            {
                await store.AddEventAsync(order.Id, "warning", "Stripe meldet Zahlung über " + paidCents + " " + paidCurrency + ", die Bestellung kostet " + order.TotalCents + " " + Payments.Currency(order) + " — nicht als bezahlt übernommen.", "stripe", null, ct);
                return;
            }
            await ShopOrders.MarkPaidAsync(ctx, cfg, order.Id, "stripe", "Zahlung per Stripe erhalten", session["id"]?.GetValue<string>(), intent, ct);
        }
        else if (order.Status == "awaiting_payment" && !Payments.HeldFor(order, intent))
        {
            // Verzögerte Zahlungsart (z. B. SEPA-Lastschrift): veranlasst, aber das Geld ist noch nicht da — die Bestellung eine Woche reserviert halten, bis Stripe das Ergebnis meldet.
            await store.UpdateOrderAsync(order.Id, new Dictionary<string, object> { ["reserved_until"] = DateTime.UtcNow.AddDays(7), ["payment_intent"] = intent }, ct);
            await store.AddEventAsync(order.Id, "payment", "Stripe: Zahlung wurde veranlasst, das Geld ist noch nicht da (verzögerte Zahlungsart)", "stripe", null, ct);
        }
    }

    /// <summary>Falls der Webhook ausbleibt: eine noch offene Stripe-Zahlung direkt bei Stripe nachfragen und das Ergebnis übernehmen.</summary>
    public static async Task ReconcileAsync(IPluginContext ctx, ShopConfig cfg, Order order, CancellationToken ct = default)
    {
        // Only a Stripe order that still awaits payment and has a session is queried. Anything
        // else returns without a network call.
        if (!cfg.StripeReady || order.PaymentProvider != "stripe" || order.PaymentRef.Length == 0 || order.Status != "awaiting_payment") return;
        ShopStore store = new(ctx.Data);
        try
        {
            JsonObject session = await new StripeClient(cfg.StripeSecret).GetAsync("/v1/checkout/sessions/" + Uri.EscapeDataString(order.PaymentRef), ct);
            string status = session["status"]?.GetValue<string>() ?? "";
            // An open session is left as it is. Only complete and expired change the order.
            if (status == "complete")
                await ApplySessionAsync(ctx, cfg, store, session, ct);
            else if (status == "expired")
                await ShopOrders.CancelAsync(ctx, cfg, order.Id, "expired", "stripe", "Stripe-Sitzung abgelaufen, nicht bezahlt", notifyCustomer: true, ct: ct);
        }
        catch (StripeException ex) { ctx.Log("Abgleich " + order.Number + ": " + ex.Message); }
    }

    /// <summary>Eine Erstattung an Stripe schicken. Erst danach wird im Laden erstattet — schlägt es fehl, wird nichts verbucht.</summary>
    public static async Task RefundAsync(IPluginContext ctx, ShopConfig cfg, Order order, long amountCents, string actor, bool restock, CancellationToken ct = default)
    {
        // Without a payment intent nothing can be refunded. The StripeException uses status 0 and
        // the code no_payment_intent.
        if (order.PaymentIntent.Length == 0)
            throw new StripeException("Zu dieser Bestellung ist keine Stripe-Zahlung bekannt.", 0, "no_payment_intent");
        StripeClient client = new(cfg.StripeSecret);
        // If Stripe rejects the refund, the exception propagates and ApplyRefundAsync below is
        // never reached.
        await client.PostAsync("/v1/refunds", [
            new("payment_intent", order.PaymentIntent),
            new("amount", amountCents.ToString(CultureInfo.InvariantCulture)),
            new("metadata[order_number]", order.Number),
        ], "refund-" + order.Number + "-" + order.RefundedCents + "-" + amountCents, ct);
        // latest_charge is expanded so that the charge's refunded total arrives in the same
        // response.
        JsonObject intentData = await client.GetAsync("/v1/payment_intents/" + Uri.EscapeDataString(order.PaymentIntent) + "?expand[]=latest_charge", ct);
        // Stripe meldet die Summe aller Erstattungen; fehlt sie, gilt das Bisherige plus diese Erstattung.
        long total = intentData["latest_charge"]?["amount_refunded"] is JsonValue t && t.TryGetValue(out long tc) ? tc : order.RefundedCents + amountCents;
        await ShopOrders.ApplyRefundAsync(ctx, order.Id, total, actor, "Erstattung über Stripe", restock, ct, false);
    }

    /// <summary>Die Bestellung zu einer Stripe-Sitzung — über die Zahlungs-Kennung, und, falls die noch fehlt, über die Bestellnummer, die Stripe zuerst schickt.</summary>
    private static async Task<Order?> OrderOfSessionAsync(ShopStore store, JsonObject session, CancellationToken ct)
    {
        // The lookup by session id fails while StartAsync has not stored payment_ref yet. The
        // client_reference_id, which StartAsync set to the order number, covers that case.
        Order? order = await store.OrderByPaymentRefAsync(session["id"]?.GetValue<string>() ?? "", ct);
        if (order is null && session["client_reference_id"]?.GetValue<string>() is { Length: > 0 } number)
            order = await store.OrderByNumberAsync(number, ct);
        return order;
    }
}
