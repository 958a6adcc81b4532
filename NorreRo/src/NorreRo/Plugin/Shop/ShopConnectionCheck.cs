/*
 * Checks the saved Stripe and PayPal settings against each gateway and turns the results into a
 * report card. StripeAsync and PayPalAsync each build an ordered list of CheckLine entries and
 * stop early when keys are absent or rejected. Covers and SameUrl compare a registered webhook
 * with the URL built from ctx.Site.Origin and with the required event arrays. Render then reduces
 * the lines to a single verdict and a table. Every gateway request made here is a GET.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// How a single check of the saved provider connection turned out.
/// </summary>
internal sealed record CheckLine(CheckState State, string Label, string Detail);

/// <summary>The connection check itself.  No money moves, no state changes.</summary>
internal static class ShopConnectionCheck
{
    /// <summary>The events a Stripe webhook has to be subscribed to.</summary>
    public static readonly string[] StripeEvents = ["checkout.session.completed", "checkout.session.expired", "charge.refunded"];

    /// <summary>
    /// Trimming trailing slashes from the origin means an origin of "x/" and one of "x" both give
    /// "x/shop/webhook/stripe".
    /// </summary>
    public static string StripeWebhookUrl(string origin) => origin.TrimEnd('/') + "/shop/webhook/stripe";

    /// <summary>
    /// The events a PayPal webhook has to be subscribed to.
    /// </summary>
    public static readonly string[] PayPalEvents = ["CHECKOUT.ORDER.APPROVED", "PAYMENT.CAPTURE.COMPLETED", "PAYMENT.CAPTURE.DENIED", "PAYMENT.CAPTURE.REFUNDED", "PAYMENT.CAPTURE.REVERSED"];

    public static string PayPalWebhookUrl(string origin) => origin.TrimEnd('/') + "/shop/webhook/paypal";

    /// <summary>
    /// Only Ok lets the detail default to an empty string; Warn and Fail always need a detail.
    /// </summary>
    private static CheckLine Ok(string label, string detail = "") => new(CheckState.Ok, label, detail);
    private static CheckLine Warn(string label, string detail) => new(CheckState.Warn, label, detail);
    private static CheckLine Fail(string label, string detail) => new(CheckState.Fail, label, detail);

    /// <summary>True when the subscribed events include every needed one (case-insensitive), or the wildcard.</summary>
    internal static bool Covers(IEnumerable<string> subscribed, IEnumerable<string> needed)
    {
        // Building the set with a case-insensitive comparer also makes the Contains calls below
        // ignore case, and duplicate subscriptions collapse into one entry.
        var have = subscribed.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A subscription list of ["*"] covers any needed list. An empty needed list is covered by
        // anything, including an empty subscription.
        return have.Contains("*") || needed.All(have.Contains);
    }

    /// <summary>
    /// Trailing slashes are ignored and case is ignored across the whole URL, path included.
    /// </summary>
    internal static bool SameUrl(string a, string b) => string.Equals(
        a.TrimEnd('/'), b.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks run in this order: key presence and shape, the balance call for reachability and
    /// mode, the webhook secret, then the registered endpoint. A missing or misshaped key, a 401 or
    /// an unexpected error on the balance call returns early, so the later checks never appear in
    /// the report.
    /// </summary>
    public static async Task<IReadOnlyList<CheckLine>> StripeAsync(IPluginContext ctx, ShopConfig cfg, CancellationToken ct)
    {
        var lines = new List<CheckLine>();

        // An empty secret produces a one-line report, and no client is created.
        if (cfg.StripeSecret.Length == 0) return [Fail(ctx.T("shop.chk.key"), ctx.T("shop.chk.keyMissing"))];
        // The prefix test is ordinal and case-sensitive, so only keys starting with lower-case sk_
        // or rk_ pass.
        if (!cfg.StripeSecret.StartsWith("sk_", StringComparison.Ordinal) && !cfg.StripeSecret.StartsWith("rk_", StringComparison.Ordinal))
            return [Fail(ctx.T("shop.chk.key"), ctx.T("shop.chk.stripeKeyShape"))];
        lines.Add(Ok(ctx.T("shop.chk.key"), ctx.T(cfg.StripeTestMode ? "shop.chk.modeTest" : "shop.chk.modeLive")));

        var client = new StripeClient(cfg.StripeSecret);
        var url = StripeWebhookUrl(ctx.Site.Origin);

        // the authenticated no-op — the one call whose answer is "will a checkout work?"
        bool? livemode = null;
        try
        {
            var balance = await client.GetAsync("/v1/balance", ct);
            // If the response has no livemode field, livemode stays null and no mismatch can be
            // reported.
            livemode = (bool?)balance["livemode"];
            lines.Add(Ok(ctx.T("shop.chk.reach"), ctx.T("shop.chk.accepted")));
            // A mismatch is when livemode equals the test flag. For example, livemode=true with
            // StripeTestMode=true means a live key is saved in a test configuration.
            if (livemode.HasValue && livemode.Value == cfg.StripeTestMode)
                lines.Add(Fail(ctx.T("shop.chk.mode"), ctx.T("shop.chk.modeMismatch")));
            else lines.Add(Ok(ctx.T("shop.chk.mode"), ctx.T(cfg.StripeTestMode ? "shop.chk.modeTest" : "shop.chk.modeLive")));
        }
        catch (StripeException e) when (e.Status == 401) { return [.. lines, Fail(ctx.T("shop.chk.reach"), ctx.T("shop.chk.rejected", e.Message))]; }
        // a restricted key: it authenticated, and the remaining checks do not depend on its scopes.
        catch (StripeException e) when (e.Status == 403) { lines.Add(Warn(ctx.T("shop.chk.reach"), ctx.T("shop.chk.restricted"))); }
        catch (StripeException e) { return [.. lines, Fail(ctx.T("shop.chk.reach"), e.Message)]; }

        // URL + secret are ours — nothing to ask the gateway
        if (cfg.StripeWebhookSecret.Length == 0)
            lines.Add(Fail(ctx.T("shop.chk.secret"), ctx.T("shop.chk.secretMissing")));
        else if (!cfg.StripeWebhookSecret.StartsWith("whsec_", StringComparison.Ordinal))
            lines.Add(Warn(ctx.T("shop.chk.secret"), ctx.T("shop.chk.secretShape")));
        else lines.Add(Ok(ctx.T("shop.chk.secret"), ctx.T("shop.chk.set")));

        // is the endpoint registered, live, pointed here — and subscribed to the three events we act on
        try
        {
            // Only this first page of up to 100 endpoints is searched.
            var list = await client.GetAsync("/v1/webhook_endpoints?limit=100", ct);
            // The first endpoint whose url equals the expected one under SameUrl is used. A
            // missing data array counts as empty.
            var mine = (list["data"] as JsonArray ?? []).OfType<JsonObject>()
                .FirstOrDefault(e => SameUrl((string?)e["url"] ?? "", url));
            if (mine is null)
            {
                lines.Add(Warn(ctx.T("shop.chk.hook"), ctx.T("shop.chk.hookNone", url)));
            }
            else
            {
                // Null entries in enabled_events become empty strings, and these never match a
                // needed event.
                var events = (mine["enabled_events"] as JsonArray ?? []).Select(e => (string?)e ?? "").ToList();
                var status = (string?)mine["status"];
                // A missing status counts as enabled; only an explicit value other than "enabled"
                // fails.
                if (status is not null and not "enabled")
                    lines.Add(Fail(ctx.T("shop.chk.hook"), ctx.T("shop.chk.hookDisabled")));
                else if (!Covers(events, StripeEvents))
                    lines.Add(Warn(ctx.T("shop.chk.hook"), ctx.T("shop.chk.hookEvents", string.Join(", ", StripeEvents))));
                else lines.Add(Ok(ctx.T("shop.chk.hook"), url));
            }
        }
        catch (StripeException e) when (e.Status is 401 or 403)
        {
            // webhook_endpoints:read missing — say so rather than call the hook missing
            lines.Add(Warn(ctx.T("shop.chk.hook"), ctx.T("shop.chk.hookUnreadable", url)));
        }
        catch (StripeException e) { lines.Add(Warn(ctx.T("shop.chk.hook"), e.Message)); }

        // The list always holds at least the key line and a reach line when it gets here.
        return lines;
    }

    /// <summary>
    /// Both the client id and the secret must be set. A single webhook listing then serves both as
    /// the credential check and as the hook lookup.
    /// </summary>
    public static async Task<IReadOnlyList<CheckLine>> PayPalAsync(IPluginContext ctx, ShopConfig cfg, CancellationToken ct)
    {
        var lines = new List<CheckLine>();
        if (cfg.PayPalClientId.Length == 0 || cfg.PayPalSecret.Length == 0)
            return [Fail(ctx.T("shop.chk.key"), ctx.T("shop.chk.paypalMissing"))];
        lines.Add(Ok(ctx.T("shop.chk.key"), ctx.T(cfg.PayPalSandbox ? "shop.chk.modeSandbox" : "shop.chk.modeLive")));

        var client = new PayPalClient(cfg.PayPalClientId, cfg.PayPalSecret, cfg.PayPalSandbox);
        PayPalClient.ForgetTokens();
        var url = PayPalWebhookUrl(ctx.Site.Origin);
        try
        {
            // Reaching the next line means the gateway accepted the credentials.
            var list = await client.GetAsync("/v1/notifications/webhooks", ct);
            lines.Add(Ok(ctx.T("shop.chk.reach"), ctx.T("shop.chk.accepted")));
            var hooks = (list["webhooks"] as JsonArray ?? []).OfType<JsonObject>().ToList();

            // The webhook id is only judged after the listing succeeds. A 403 judges it in its own
            // catch instead.
            if (cfg.PayPalWebhookId.Length == 0)
            {
                // without a webhook id incoming events cannot be verified
                lines.Add(Fail(ctx.T("shop.chk.hookId"), ctx.T("shop.chk.hookIdMissing")));
            }
            else
            {
                // The id match is exact and case-sensitive.
                var mine = hooks.FirstOrDefault(h => (string?)h["id"] == cfg.PayPalWebhookId);
                if (mine is null)
                {
                    lines.Add(Fail(ctx.T("shop.chk.hookId"), ctx.T("shop.chk.hookIdUnknown")));
                }
                else
                {
                    // Each event_types entry is an object, and its name field is taken. Missing
                    // names become empty strings.
                    var events = (mine["event_types"] as JsonArray ?? []).Select(e => (string?)e?["name"] ?? "").ToList();
                    // The URL is checked before the events, so a hook at another URL gets only the
                    // URL warning even if its events are also incomplete.
                    if (!SameUrl((string?)mine["url"] ?? "", url))
                        lines.Add(Warn(ctx.T("shop.chk.hook"), ctx.T("shop.chk.hookOtherUrl", (string?)mine["url"] ?? "", url)));
                    else if (!Covers(events, PayPalEvents))
                        lines.Add(Warn(ctx.T("shop.chk.hook"), ctx.T("shop.chk.hookEvents", string.Join(", ", PayPalEvents))));
                    else lines.Add(Ok(ctx.T("shop.chk.hook"), url));
                }
            }
        }
        catch (PayPalException e) when (e.Status == 401)
        {
            // On a 401, no hook lines are added, so the report ends with the key line and this
            // failure.
            lines.Add(Fail(ctx.T("shop.chk.reach"), ctx.T("shop.chk.rejected", e.Message)));
        }
        catch (PayPalException e) when (e.Status == 403)
        {
            // Listing webhooks may need a scope this client lacks: a missing webhook id is
            // still a failure, otherwise the hook cannot be inspected.
            lines.Add(Warn(ctx.T("shop.chk.reach"), ctx.T("shop.chk.restricted")));
            // With no webhook id saved, this still fails as it would after a successful listing.
            // With an id saved, the hook can only be reported as unreadable.
            lines.Add(cfg.PayPalWebhookId.Length == 0
                ? Fail(ctx.T("shop.chk.hookId"), ctx.T("shop.chk.hookIdMissing"))
                : Warn(ctx.T("shop.chk.hook"), ctx.T("shop.chk.hookUnreadable", url)));
        }
        catch (PayPalException e) { lines.Add(Fail(ctx.T("shop.chk.reach"), e.Message)); }

        // Unexpected PayPal errors add a failing reach line but, unlike Stripe, do not return
        // early.
        return lines;
    }

    /// <summary>The report as a card: an overall verdict, then one table row per line.</summary>
    public static UiNode Render(IPluginContext ctx, string title, IReadOnlyList<CheckLine> lines)
    {
        // The worst state wins: any Fail gives Danger, otherwise any Warn gives Warning, otherwise
        // Success. An empty list therefore renders as Success.
        var tone = lines.Any(l => l.State == CheckState.Fail) ? UiTone.Danger
            : lines.Any(l => l.State == CheckState.Warn) ? UiTone.Warning : UiTone.Success;
        // Table rows follow the order of the list, so the report reads in the same order the
        // checks ran.
        return Ui.Card(title,
            Ui.Alert(ctx.T(tone == UiTone.Danger ? "shop.chk.bad" : tone == UiTone.Warning ? "shop.chk.mostly" : "shop.chk.good"), tone),
            Ui.Table(
                [Ui.Column(ctx.T("shop.chk.step")), Ui.Column(ctx.T("shop.adm.status")),
                 Ui.Column(ctx.T("shop.cond.note"))],
                lines.Select(l => Ui.Row(
                    Ui.Text(l.Label) with { Inline = true, Strong = true },
                    Ui.Badge(ctx.T(l.State == CheckState.Ok ? "shop.chk.ok" : l.State == CheckState.Warn ? "shop.chk.warn" : "shop.chk.fail"),
                        l.State == CheckState.Ok ? UiTone.Success : l.State == CheckState.Warn ? UiTone.Warning : UiTone.Danger),
                    (object?)l.Detail))),
            Ui.Muted(ctx.T("shop.chk.noMoney")));
    }
}
