/*
 * Builds the list of payment methods offered for a basket and starts checkout for a placed order.
 * MethodsAsync adds the configured built-ins, then asks add-ons through the shop.payment.methods
 * event and prefixes their ids with "x:". StartAsync dispatches on that id. Built-ins go to their
 * provider classes or to the bank-transfer mail path. Prefixed ids have the prefix stripped and go
 * out through shop.payment.start, where the first answer carrying an error or a redirect decides.
 * The two methods share only this id convention, so the ids MethodsAsync offers must be the ones
 * StartAsync receives.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Which payment methods are offered and how their checkouts start. The methods are assembled
/// per request: the built-ins the operator has configured, then whatever payment providers
/// contributed through <c>shop.payment.methods</c>.
///
/// <para>An external provider lists its method, which the shop offers with id
/// <c>x:&lt;provider&gt;</c>, and handles <c>shop.payment.start</c> with the order's data:
/// method, order number, total (integer minor units), currency, email, return URL. It answers
/// either <c>{"redirect":"<url>"}</c> or <c>{"error":"<machine key>"}</c>.</para>
/// </summary>
internal static class Payments
{
    public const string Stripe = "stripe";
    public const string PayPal = "paypal";
    public const string Bank = "bank";
    public const string ExternalProvider = "external";

    /// <summary>
    /// Marks add-on ids; StartAsync strips exactly its length, so "x:giro" reaches providers as
    /// "giro".
    /// </summary>
    private const string External = "x:";

    /// <summary>
    /// The methods on offer for a basket of that total. The event payload carries the
    /// total and currency so a provider may decide whether to offer its method.
    /// </summary>
    public static async Task<IReadOnlyList<PayMethod>> MethodsAsync(
        IPluginContext ctx, ShopConfig cfg, long totalCents, CancellationToken ct = default)
    {
        // Built-ins come first, in the order Stripe, PayPal, bank, each only when its config flag
        // holds; add-on methods follow in the order their answers arrive.
        var methods = new List<PayMethod>();
        if (cfg.StripeReady)
            methods.Add(new PayMethod(Stripe, ctx.T("shop.pay.stripe"), ctx.T("shop.pay.stripeHint")));
        if (cfg.PayPalReady)
            methods.Add(new PayMethod(PayPal, ctx.T("shop.pay.paypal"), ctx.T("shop.pay.paypalHint")));
        if (cfg.BankEnabled)
            methods.Add(new PayMethod(Bank, ctx.T("shop.pay.bank"), ctx.T("shop.pay.bankHint")));

        var payload = new JsonObject { ["total"] = totalCents, ["currency"] = cfg.Currency };
        foreach (var answer in await ctx.Events.CollectAsync("shop.payment.methods", payload, ct))
        {
            // An answer may be one object or an array of them; non-object array elements are
            // dropped, and a non-object single answer becomes null, which the null-conditional
            // reads below turn into an empty id that is skipped.
            foreach (var item in answer is JsonArray arr ? arr.OfType<JsonObject>() : new[] { answer as JsonObject })
            {
                var id = item?["id"]?.GetValue<string>() ?? "";
                // Empty ids and ids longer than 60 characters are skipped; duplicates are not
                // filtered, so two providers answering the same id both appear.
                if (id.Length is 0 or > 60) continue;
                // The label falls back to the bare id, the hint to an empty string.
                methods.Add(new PayMethod(External + id,
                    item?["label"]?.GetValue<string>() ?? id,
                    item?["hint"]?.GetValue<string>() ?? ""));
            }
        }
        return methods;
    }

    /// <summary>Start the checkout for a placed order: a redirect to follow, or an error.</summary>
    public static async Task<PaymentStart> StartAsync(
        IPluginContext ctx, ShopConfig cfg, Order order, IReadOnlyList<OrderItem> items,
        string method, CancellationToken ct = default)
    {
        // Built-in ids match exactly and case-sensitively; any other id must carry the add-on
        // prefix or it yields the "unknown" error.
        switch (method)
        {
            case Stripe:
                return await StripePayments.StartAsync(ctx, cfg, order, items, ct, "");
            case PayPal:
                return await PayPalPayments.StartAsync(ctx, cfg, order, items, ct, "");
            case Bank:
                return await BankAsync(ctx, cfg, order, items, ct);
        }

        if (!method.StartsWith(External, StringComparison.Ordinal))
            return new PaymentStart(null, "unknown");

        // The return URL escapes both the order number and the access token, so order "A/1"
        // becomes ".../shop/order/A%2F1?t=...".
        var payload = new JsonObject
        {
            ["method"] = method[External.Length..],
            ["order"] = order.Number,
            ["total"] = order.TotalCents,
            ["currency"] = order.Currency,
            ["email"] = order.Email,
            ["return_url"] = $"{ctx.Site.Origin}/shop/order/{Uri.EscapeDataString(order.Number)}?t={Uri.EscapeDataString(order.AccessToken)}",
        };
        // Within one answer the error is checked before the redirect, so an answer carrying both
        // reports the error.
        foreach (var answer in await ctx.Events.CollectAsync("shop.payment.start", payload, ct))
        {
            if (answer is not JsonObject obj) continue;
            if (obj["error"]?.GetValue<string>() is { Length: > 0 } err) return new PaymentStart(null, err);
            if (obj["redirect"]?.GetValue<string>() is { Length: > 0 } url) return new PaymentStart(url, null);
        }
        // When no answer gives a usable redirect or error, the method is reported as unknown,
        // so the order is not taken for a bank order.
        return new PaymentStart(null, "unknown");
    }

    /// <summary>Bank transfer needs no provider: the customer gets the order by mail with the
    /// transfer instructions, and the operator is told if a notification address is set.</summary>
    private static async Task<PaymentStart> BankAsync(
        IPluginContext ctx, ShopConfig cfg, Order order, IReadOnlyList<OrderItem> items,
        CancellationToken ct)
    {
        // The customer mail is always sent, with the instructions as payment_info; the operator
        // mail goes out only when a notification address is configured.
        var store = new ShopStore(ctx.Data);
        await ShopMail.SendAsync(ctx, store, "shop.order.placed", order, items,
            vars => vars["payment_info"] = BankInstructions(ctx, cfg, order), ct: ct);
        if (cfg.NotifyEmail.Length > 0)
            await ShopMail.SendAsync(ctx, store, "shop.admin.placed", order, items,
                vars =>
                {
                    vars["admin_url"] = $"{ctx.Site.Origin}/admin/p/shop/orders/{order.Id}";
                    // A blank or whitespace-only note is shown as a dash.
                    vars["note"] = string.IsNullOrWhiteSpace(order.Note) ? "—" : order.Note;
                },
                cfg.NotifyEmail, ct);
        return new PaymentStart(null, null);
    }

    /// <summary>The transfer instructions: the amount due and the order number as
    /// <c>"Verwendungszweck"</c>, then the configured account details.</summary>
    public static string BankInstructions(IPluginContext ctx, ShopConfig cfg, Order order)
    {
        var due = Money.Format(order.TotalCents, order.Currency, order.Locale);
        // Only the exact locale "en" gets English text; every other locale, including "en-GB",
        // gets German.
        var text = order.Locale == "en"
            ? $"Please transfer {due} to the following account, quoting the order number {order.Number}. We ship as soon as the money has arrived."
            : $"Bitte überweisen Sie {due} auf das folgende Konto und geben Sie die Bestellnummer {order.Number} als Verwendungszweck an. Wir liefern, sobald das Geld eingegangen ist.";
        // Account details are appended after a blank line, and only when they are configured.
        return text + (cfg.BankDetails.Length > 0 ? "\n\n" + cfg.BankDetails : "");
    }

    /// <summary>
    /// Whether this order is carried by a reservation for <paramref name="paymentId"/>.
    /// With a payment id, the order's payment intent must match it; without one, the order
    /// must hold a reservation reaching more than a day past its creation.
    /// </summary>
    internal static bool HeldFor(Order order, string paymentId)
    {
        // Without a payment id the comparison is strict, so a reservation ending exactly 24 hours
        // after creation gives false.
        if (paymentId.Length == 0)
            return order.ReservedUntilUtc > order.CreatedUtc.AddDays(1);
        return order.PaymentIntent == paymentId;
    }

    /// <summary>The order currency in lower case.</summary>
    public static string Currency(Order o) => o.Currency.ToLowerInvariant();
}

/// <summary>A payment method on offer. Ids prefixed <c>x:</c> belong to other plugins.</summary>
internal sealed record PayMethod(string Id, string Label, string Hint);

/// <summary>The outcome of starting a payment: somewhere to go, or why not.</summary>
internal sealed record PaymentStart(string? RedirectUrl, string? Error);
