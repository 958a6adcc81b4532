/*
 * Drives a PayPal checkout for a shop order from start to settlement. StartAsync builds a PayPal
 * order from the shop order's totals and items, stores the returned id as payment_ref and hands
 * back the approval link. CaptureAsync, which RestartAsync and ReconcileAsync also use, re-reads
 * that PayPal order and captures it once approved. It then passes the result through
 * ApplyOrderAsync to ApplyCaptureAsync, which marks the order paid only when amount, currency and
 * custom_id match. WebhookAsync checks the signature over the raw body, skips event ids it has
 * already seen, and sends each event through HandleAsync to the same apply, refund and warning
 * paths. Refunds, whether sent here or reported by webhook, are counted once per refund id through
 * CountRefundAsync.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

// PayPal via the REST API.
// The approval happens on paypal.com; back here we capture the approved order server-side and take
// the money exactly then, and never without NorreRo having built the order itself. Whatever the browser
// says about the state of an order is ignored; if something is off the payment is *reported*, not applied.
internal static class PayPalPayments
{
    /// <summary>
    /// A new client is built from the configured id, secret and sandbox flag on every call, so
    /// nothing is kept between calls.
    /// </summary>
    private static PayPalClient Client(ShopConfig cfg) =>
        new(cfg.PayPalClientId, cfg.PayPalSecret, cfg.PayPalSandbox);

    /// <summary>
    /// Formats minor units as a two-decimal amount in invariant culture, so the separator is always
    /// a dot: 1999 gives "19.99" and 5 gives "0.05".
    /// </summary>
    internal static string Value(long cents) =>
        (cents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a PayPal money object into whole cents and an upper-cased currency code. It returns
    /// false when the value is missing or not a number, and cents then stays at -1.
    /// </summary>
    internal static bool TryAmount(JsonNode? amount, out long cents, out string currency)
    {
        cents = -1;
        // The currency is filled before the value is checked, so callers get it even when parsing
        // fails; a missing code becomes the empty string.
        currency = (amount?["currency_code"]?.GetValue<string>() ?? "").ToUpperInvariant();
        var s = amount?["value"]?.ToString();
        // Parsing in invariant culture makes "12.34" read the same whatever culture the server
        // runs in.
        if (!decimal.TryParse(s, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var v)) return false;
        // Rounds to whole cents away from zero: "10.005" gives 1000.5 and then 1001, while
        // "10.004" gives 1000.
        cents = (long)Math.Round(v * 100m, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// Shapes an amount as the {currency_code, value} object used throughout the requests, with the
    /// value formatted by Value.
    /// </summary>
    private static JsonObject Money_(string currency, long cents) => new()
    {
        ["currency_code"] = currency,
        ["value"] = Value(cents),
    };

    // Creates the PayPal order for an already-created order number. The items go along so the buyer's
    // PayPal receipt says what it is for.
    public static async Task<PaymentStart> StartAsync(
        IPluginContext ctx, ShopConfig cfg, Order order, IReadOnlyList<OrderItem> items,
        CancellationToken ct = default, string attempt = "")
    {
        // The return and cancel URLs both lead back to the order page with the escaped number and
        // access token. They differ only in the paypal=1 or cancelled=1 flag appended below.
        var baseUrl = $"{ctx.Site.Origin}/shop/order/{Uri.EscapeDataString(order.Number)}" +
                      $"?t={Uri.EscapeDataString(order.AccessToken)}";
        var cur = order.Currency.ToUpperInvariant();

        // Subtotal, shipping and discount are sent separately, and shipping and discount only when
        // positive. For example, subtotal 5000 and shipping 490 with no discount give item_total
        // "50.00" and shipping "4.90", with no discount entry.
        var breakdown = new JsonObject { ["item_total"] = Money_(cur, order.SubtotalCents) };
        if (order.ShippingCents > 0) breakdown["shipping"] = Money_(cur, order.ShippingCents);
        if (order.DiscountCents > 0) breakdown["discount"] = Money_(cur, order.DiscountCents);

        var jitems = new JsonArray();
        foreach (var it in items)
        {
            // Item names and SKUs are cut to their first 127 characters, and an empty SKU is left
            // out entirely.
            var nm = it.DisplayTitle;
            var pi = new JsonObject
            {
                ["name"] = nm.Length > 127 ? nm[..127] : nm,
                ["quantity"] = it.Qty.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["unit_amount"] = Money_(cur, it.UnitCents),
                ["category"] = it.Kind == "digital" ? "DIGITAL_GOODS" : "PHYSICAL_GOODS",
            };
            if (it.Sku.Length > 0) pi["sku"] = it.Sku.Length > 127 ? it.Sku[..127] : it.Sku;
            jitems.Add(pi);
        }

        // With intent CAPTURE, money moves only on the later capture call in CaptureAsync.
        // custom_id carries the shop order number, which ApplyCaptureAsync compares and
        // OrderOfAsync searches by. Only locale "en" becomes en-US; every other locale is sent as
        // de-DE.
        var newOrder = new JsonObject
        {
            ["intent"] = "CAPTURE",
            ["purchase_units"] = new JsonArray(new JsonObject
            {
                ["reference_id"] = "default",
                ["custom_id"] = order.Number,
                ["description"] = $"{ctx.Site.Name} – {order.Number}",
                ["amount"] = new JsonObject
                {
                    ["currency_code"] = cur,
                    ["value"] = Value(order.TotalCents),
                    ["breakdown"] = breakdown,
                },
                ["items"] = jitems,
            }),
            ["payment_source"] = new JsonObject
            {
                ["paypal"] = new JsonObject
                {
                    ["experience_context"] = new JsonObject
                    {
                        ["brand_name"] = ctx.Site.Name.Length > 127 ? ctx.Site.Name[..127] : ctx.Site.Name,
                        ["locale"] = order.Locale == "en" ? "en-US" : "de-DE",
                        ["landing_page"] = "NO_PREFERENCE",
                        ["shipping_preference"] = "NO_SHIPPING",
                        ["user_action"] = "PAY_NOW",
                        ["return_url"] = baseUrl + "&paypal=1",
                        ["cancel_url"] = baseUrl + "&cancelled=1",
                    },
                },
            },
        };

        var store = new ShopStore(ctx.Data);
        // The request key is "order-" plus the order number, with "-attempt" added when
        // RestartAsync passes one. A repeated start therefore reuses the key, while each restart
        // gets its own.
        try
        {
            // One idempotent string per place order: a double click must not create two orders.
            var r = await Client(cfg).PostAsync("/v2/checkout/orders", newOrder,
                "order-" + order.Number + (attempt.Length > 0 ? "-" + attempt : ""), ct);
            // The start fails unless an id came back together with an https approval link whose
            // rel is payer-action or approve. In that case nothing is stored and the buyer sees
            // the generic payment error.
            var id = r["id"]?.GetValue<string>() ?? "";
            var approval = (r["links"] as JsonArray)?.OfType<JsonObject>()
                .FirstOrDefault(l => l["rel"]?.GetValue<string>() is "payer-action" or "approve")
                ?["href"]?.GetValue<string>() ?? "";
            if (id.Length == 0 || !approval.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return new PaymentStart(null, ctx.T("shop.err.payment"));

            // The PayPal order id becomes payment_ref, which CaptureAsync needs and OrderOfAsync
            // looks up. A payment row in status "created" for the full total follows, then an
            // event noting sandbox mode.
            await store.UpdateOrderAsync(order.Id, new Dictionary<string, object?> { ["payment_ref"] = id }, ct);
            await store.AddPaymentAsync(order.Id, "paypal", id, order.TotalCents, order.Currency,
                "created", ct);
            await store.AddEventAsync(order.Id, "payment", "PayPal-Zahlung gestartet" +
                (cfg.PayPalSandbox ? " (Sandbox)" : ""), "system", null, ct);
            return new PaymentStart(approval, null);
        }
        catch (PayPalException ex)
        {
            // Only PayPalException is caught here, and other exceptions reach the caller. The
            // failure is logged and kept as an order event before the generic error is returned.
            ctx.Log($"PayPal-Bestellung für {order.Number}: {ex.Message}");
            await store.AddEventAsync(order.Id, "payment-failed", "PayPal: " + ex.Message, "system",
                null, ct);
            return new PaymentStart(null, ctx.T("shop.err.payment"));
        }
    }

    // An abandoned PayPal approval: the order stays with an unused PayPal order — the customer may
    // simply approve later, and the capture catches it up. Only when that one did not work out is a
    // new PayPal order created for the same Shop order.
    public static async Task<PaymentStart> RestartAsync(
        IPluginContext ctx, ShopConfig cfg, Order order, IReadOnlyList<OrderItem> items,
        CancellationToken ct = default)
    {
        // The capture runs first, so an old PayPal order the buyer already approved is taken
        // rather than replaced. If that marks the order paid, the reloaded status is no longer
        // awaiting_payment and no new PayPal order is created.
        await CaptureAsync(ctx, cfg, order, ct);
        // The order is reloaded because the passed object shows the state from before the capture
        // attempt.
        var fresh = await new ShopStore(ctx.Data).OrderAsync(order.Id, ct);
        if (fresh is null || fresh.Status != "awaiting_payment")
            return new PaymentStart(null, ctx.T("shop.err.alreadyPaid"));
        // A random eight-hex-character attempt suffix makes this request key differ from the first
        // start for the same order number.
        return await StartAsync(ctx, cfg, fresh, items, ct,
            Guid.NewGuid().ToString("N")[..8]);
    }

    // Back from the approving app, and again from a periodic reconcile: ask what became of the
    // PayPal order.
    public static async Task CaptureAsync(
        IPluginContext ctx, ShopConfig cfg, Order order, CancellationToken ct = default)
    {
        // Nothing happens unless PayPal is configured, the order uses PayPal, has a payment_ref
        // and still awaits payment. This makes later calls from the return page, the sweep or a
        // webhook do nothing once the order is paid.
        if (!cfg.PayPalReady || order.PaymentProvider != "paypal" || order.PaymentRef.Length == 0 ||
            order.Status != "awaiting_payment") return;
        var store = new ShopStore(ctx.Data);
        var client = Client(cfg);
        var path = "/v2/checkout/orders/" + Uri.EscapeDataString(order.PaymentRef);
        try
        {
            // An APPROVED order is captured with a key fixed per PayPal order id, and the capture
            // response replaces o so ApplyOrderAsync sees its captures. A COMPLETED order is
            // applied as read.
            var o = await client.GetAsync(path, ct);
            var status = o["status"]?.GetValue<string>() ?? "";
            if (status == "APPROVED")
                o = await client.PostAsync(path + "/capture", new JsonObject(),
                    "capture-" + order.PaymentRef, ct);
            else if (status != "COMPLETED")
                return; // created, payer_action_required, …: nothing has been paid
            await ApplyOrderAsync(ctx, cfg, store, order, o, ct);
        }
        catch (PayPalException ex)
        {
            // Failures are logged and kept as an order event without rethrowing, so the return
            // page or sweep carries on.
            ctx.Log($"PayPal {order.Number}: {ex.Message}");
            await store.AddEventAsync(order.Id, "payment-failed", "PayPal: " + ex.Message,
                "system", null, ct);
        }
    }

    // A full PayPal order (with payments.captures): is it already captured, declined or only
    // pending? Decided on the capture, never on the PayPal order's own status, which can read
    // "COMPLETED" while the capture is set to settle later.
    internal static async Task ApplyOrderAsync(
        IPluginContext ctx, ShopConfig cfg, ShopStore store, Order order, JsonObject paypalOrder,
        CancellationToken ct)
    {
        // Only the first purchase unit and its first capture are read, matching the single unit
        // StartAsync sends. With no capture nothing changes, and a missing PayPal id falls back to
        // the stored payment_ref.
        var pu = (paypalOrder["purchase_units"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
        var capture = ((pu?["payments"] as JsonObject)?["captures"] as JsonArray)?
            .OfType<JsonObject>().FirstOrDefault();
        if (capture is null) return;
        await ApplyCaptureAsync(ctx, cfg, store, order, capture,
            paypalOrder["id"]?.GetValue<string>() ?? order.PaymentRef,
            pu?["custom_id"]?.GetValue<string>(), ct);
    }

    /// <summary>
    /// Applies one capture object, coming either from a capture response or from a capture webhook.
    /// A matching COMPLETED capture marks the order paid, while a mismatch only adds a warning.
    /// PENDING or no status places a hold, DECLINED or FAILED records a failure, and any other
    /// status changes nothing.
    /// </summary>
    internal static async Task ApplyCaptureAsync(
        IPluginContext ctx, ShopConfig cfg, ShopStore store, Order order, JsonObject capture,
        string? paypalOrderId, string? customId, CancellationToken ct)
    {
        var status = capture["status"]?.GetValue<string>() ?? "";
        var captureId = capture["id"]?.GetValue<string>() ?? "";
        if (status == "COMPLETED")
        {
            // All checks must pass: the amount parses, the cents are equal, the upper-cased
            // currencies are equal, and custom_id, when present, equals the order number. Against
            // an order of 2500 EUR, "25.00" with "eur" passes, while "24.99" gives 2499 and is
            // only reported.
            if (!TryAmount(capture["amount"], out var cents, out var cur) ||
                cents != order.TotalCents ||
                cur != order.Currency.ToUpperInvariant() ||
                (customId is { Length: > 0 } && customId != order.Number))
            {
                // Never mark an order paid for money that is not exactly what it costs — it is
                // *reported* rather than returned without asking.
                await store.AddEventAsync(order.Id, "warning", $"PayPal meldet eine Zahlung über " +
                    $"{(TryAmount(capture["amount"], out var c2, out _) ? Value(c2) : "?")} " +
                    $"{cur}, die Bestellung kostet {Value(order.TotalCents)} {order.Currency} — " +
                    "nicht als bezahlt übernommen.", "paypal", null, ct);
                return;
            }
            // This is the only path in this class that marks an order paid; both the PayPal order
            // id and the capture id are handed on.
            await ShopOrders.MarkPaidAsync(ctx, cfg, order.Id, "paypal",
                "Zahlung per PayPal erhalten", paypalOrderId, captureId, ct);
            return;
        }
        // A capture without a status is treated like PENDING, so it is held rather than failed.
        var needs = status is "PENDING" or "";
        if (needs)
        {
            // Only while the order awaits payment, and only if Payments.HeldFor is false for this
            // capture id, the reservation moves to seven days from now. The capture id is also
            // stored as payment_intent, which RefundAsync and the refund webhook rely on.
            if (order.Status == "awaiting_payment" && !Payments.HeldFor(order, captureId))
            {
                await store.UpdateOrderAsync(order.Id, new Dictionary<string, object?>
                    { ["reserved_until"] = DateTime.UtcNow.AddDays(7), ["payment_intent"] = captureId }, ct);
                await store.AddEventAsync(order.Id, "payment", "PayPal: Zahlung wurde veranlasst, " +
                    "das Geld ist noch nicht da", "paypal", null, ct);
            }
            return;
        }
        if (status is "DECLINED" or "FAILED")
            await store.AddEventAsync(order.Id, "payment-failed", "PayPal: Zahlung " + status,
                "paypal", null, ct);
    }

    // A due-date sweep does the same work as the browser's return: ask, and take what is there.
    public static Task ReconcileAsync(IPluginContext ctx, ShopConfig cfg, Order order,
        CancellationToken ct = default) => CaptureAsync(ctx, cfg, order, ct);

    // --- webhook ----------------------------------------------------------------------------
    // Declared open to everyone and authenticated inside by verifying the signature with PayPal.
    public static async Task<PluginResult> WebhookAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Settings are read per request. Without PayPal credentials or a webhook id, the answer is
        // 503 before the body is touched.
        var cfg = ShopConfig.From(ctx.Settings);
        if (!cfg.PayPalReady || cfg.PayPalWebhookId.Length == 0)
            return PluginResult.Text("PayPal is not set up", "text/plain; charset=utf-8", 503);
        // The document, *as received* — the signature is over these bytes, not over a parse and a
        // re-serialisation of them.
        var raw = System.Text.Encoding.UTF8.GetString(ctx.Request.Body);
        // The five transmission headers are collected by name and checked with the webhook id
        // against the raw text; a failed check is logged and answered with 400.
        var headers = new[] { "PAYPAL-AUTH-ALGO", "PAYPAL-CERT-URL", "PAYPAL-TRANSMISSION-ID",
            "PAYPAL-TRANSMISSION-SIG", "PAYPAL-TRANSMISSION-TIME" }
            .ToDictionary(h => h, h => ctx.Request.Header(h));
        if (!await Client(cfg).VerifyWebhookAsync(headers, cfg.PayPalWebhookId, raw, ct))
        {
            ctx.Log("PayPal-Webhook mit ungültiger Signatur abgewiesen");
            return PluginResult.Text("invalid signature", "text/plain; charset=utf-8", 400);
        }
        JsonObject? evt;
        // Malformed JSON, a non-object root, a missing event id or a missing resource are answered
        // with 400, even after the signature passed.
        try { evt = JsonNode.Parse(raw) as JsonObject; }
        catch (JsonException) { evt = null; }
        var eventId = evt?["id"]?.GetValue<string>() ?? "";
        var type = evt?["event_type"]?.GetValue<string>() ?? "";
        var resource = evt?["resource"] as JsonObject;
        if (evt is null || eventId.Length == 0 || resource is null)
            return PluginResult.Text("bad event", "text/plain; charset=utf-8", 400);
        var store = new ShopStore(ctx.Data);
        // An event id already recorded is answered with 200 and not handled again.
        if (await store.HasSeenWebhookAsync(eventId, ct))
            return PluginResult.Text("duplicate", "text/plain; charset=utf-8", 200);
        try
        {
            await HandleAsync(ctx, cfg, store, type, resource, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The event is not recorded as seen, so it may be delivered again.
            ctx.Log($"PayPal-Ereignis {type} {eventId}: {ex.Message}");
            return PluginResult.Text("error", "text/plain; charset=utf-8", 500);
        }
        // The id is recorded only after handling succeeded, and the answer is 200 either way.
        await store.TryRecordWebhookAsync(eventId, "paypal", ct);
        return PluginResult.Text("ok", "text/plain; charset=utf-8", 200);
    }

    /// <summary>
    /// Finds the shop order for a webhook resource, first by PayPal order id against payment_ref
    /// and then by custom_id against the order number.
    /// </summary>
    private static async Task<Order?> OrderOfAsync(ShopStore store, JsonObject resource, CancellationToken ct)
    {
        // A capture carries the order's id in "supplementary_data.related_ids.order_id"; the order
        // event carries its own. Our custom_id (the Shop number) is the human-matchable fallback.
        var paypalOrderId = (resource["supplementary_data"]?["related_ids"] as JsonObject)
                                ?["order_id"]?.GetValue<string>()
                            ?? (resource["intent"] is not null ? resource["id"]?.GetValue<string>() : null)
                            ?? "";
        var order = await store.OrderByPaymentRefAsync(paypalOrderId, ct);
        if (order is null)
        {
            var custom = resource["custom_id"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(custom))
                order = await store.OrderByNumberAsync(custom, ct);
        }
        // An order found by number may belong to another provider, and returning null keeps PayPal
        // events away from it.
        return order?.PaymentProvider == "paypal" ? order : null;
    }

    private static async Task HandleAsync(
        IPluginContext ctx, ShopConfig cfg, ShopStore store, string type, JsonObject resource,
        CancellationToken ct)
    {
        // Event types not listed do nothing, and WebhookAsync still records them as seen.
        switch (type)
        {
            case "CHECKOUT.ORDER.APPROVED":
                // An approval notice runs the same capture path as the return page, which covers a
                // buyer who never comes back.
                if (await OrderOfAsync(store, resource, ct) is { } o) await CaptureAsync(ctx, cfg, o, ct);
                break;
            case "PAYMENT.CAPTURE.COMPLETED":
            case "PAYMENT.CAPTURE.PENDING":
            case "PAYMENT.CAPTURE.DENIED":
            {
                var order = await OrderOfAsync(store, resource, ct);
                if (order is null)
                {
                    ctx.Log("PayPal-Zahlung ohne passende Bestellung: " + (resource["id"]?.GetValue<string>() ?? "?"));
                    break;
                }
                // A denied capture is relabelled DECLINED so that ApplyCaptureAsync records a
                // payment failure; COMPLETED and PENDING keep their own status.
                if (type.EndsWith("DENIED", StringComparison.Ordinal))
                    resource["status"] = "DECLINED";
                // The PayPal order id comes from the capture's related ids, or else from the
                // stored payment_ref.
                await ApplyCaptureAsync(ctx, cfg, store, order, resource,
                    (resource["supplementary_data"]?["related_ids"] as JsonObject)?["order_id"]?.GetValue<string>()
                        ?? order.PaymentRef,
                    resource["custom_id"]?.GetValue<string>(), ct);
                break;
            }
            case "PAYMENT.CAPTURE.REFUNDED":
            {
                // A refund made in the PayPal *dashboard*: the refund object's "up" link is the
                // capture, and that capture is our payment_intent.
                var refundLink = (resource["links"] as JsonArray)?.OfType<JsonObject>()
                    .FirstOrDefault(l => l["rel"]?.GetValue<string>() == "up")?["href"]
                    ?.GetValue<string>() ?? "";
                // The capture id is the last path segment of the "up" link: ".../captures/ABC/"
                // trims to ".../captures/ABC" and yields "ABC".
                var captureId = refundLink.TrimEnd('/').Split('/').LastOrDefault() ?? "";
                var byCapture = captureId.Length == 0 ? null : await store.OrderByPaymentIntentAsync(captureId, ct);
                // The refund is skipped when no PayPal order has this capture as payment_intent,
                // or when the refund amount is unreadable or not positive.
                if (byCapture is not { PaymentProvider: "paypal" } o2 ||
                    !TryAmount(resource["amount"], out var cents, out _) || cents <= 0) break;
                // Refunds made in the dashboard never restock. Their refund id keeps them from
                // being counted twice when RefundAsync already booked the same refund.
                await CountRefundAsync(ctx, store, o2, resource["id"]?.GetValue<string>() ?? "", cents, "paypal",
                    "Erstattung bei PayPal", false, ct);
                break;
            }
            case "PAYMENT.CAPTURE.REVERSED":
                // A chargeback.
                if (await OrderOfAsync(store, resource, ct) is { } o3)
                    await store.AddEventAsync(o3.Id, "warning", "PayPal: Die Zahlung wurde rückgängig " +
                        "gemacht (Rückbuchung) — bitte im PayPal-Konto prüfen.", "paypal", null, ct);
                break;
        }
    }

    /// <summary>
    /// Counts each PayPal refund once. "refund:" plus the refund id goes into the same table as
    /// webhook event ids, and only the call whose record succeeds applies the amount. When applying
    /// fails the record is removed again, so that a retry books the refund. An empty refund id
    /// counts nothing.
    /// </summary>
    private static async Task CountRefundAsync(
        IPluginContext ctx, ShopStore store, Order order, string refundId, long cents, string actor,
        string text, bool restock, CancellationToken ct)
    {
        if (refundId.Length == 0 ||
            !await store.TryRecordWebhookAsync("refund:" + refundId, "paypal", ct)) return;
        try
        {
            await ShopOrders.ApplyRefundAsync(ctx, order.Id, cents, actor, text, restock, ct, isIncrease: true);
        }
        catch
        {
            await store.ForgetWebhookAsync("refund:" + refundId, CancellationToken.None);
            throw;
        }
    }

    // Money back through PayPal.
    public static async Task RefundAsync(
        IPluginContext ctx, ShopConfig cfg, Order order, long amountCents, string actor, bool restock,
        CancellationToken ct = default)
    {
        // Without a stored capture id no request is sent, and the exception carries status 0 and
        // code no_capture.
        if (order.PaymentIntent.Length == 0)
            throw new PayPalException("Zu dieser Bestellung ist keine PayPal-Zahlung bekannt.", 0, "no_capture");
        // The request key joins the order number, the cents refunded so far and this amount.
        // Refunding 1000 and then 500 gives "refund-N-0-1000" and then "refund-N-1000-500", while
        // repeating a refund from the same state reuses its key.
        var r = await Client(cfg).PostAsync("/v2/payments/captures/" +
            Uri.EscapeDataString(order.PaymentIntent) + "/refund",
            new JsonObject
            {
                ["amount"] = Money_(order.Currency.ToUpperInvariant(), amountCents),
                ["note_to_payer"] = order.Number ?? "",
            }, $"refund-{order.Number}-{order.RefundedCents}-{amountCents}", ct);
        // Only FAILED or CANCELLED throw; any other status is counted at once with the caller's
        // restock choice.
        var status = r["status"]?.GetValue<string>() ?? "";
        if (status is "FAILED" or "CANCELLED")
            throw new PayPalException("PayPal hat die Erstattung abgelehnt (" + status + ").", 0, "refund_failed");
        // PENDING counts as well.
        await CountRefundAsync(ctx, new ShopStore(ctx.Data), order,
            r["id"]?.GetValue<string>() ?? "", amountCents, actor, "Erstattung über PayPal", restock, ct);
    }
}
