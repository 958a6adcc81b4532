/*
 * Renders the payment page. It shows a status table for Stripe, PayPal and bank transfer built
 * from the shop settings, an optional connection-check result, and a card with check buttons,
 * webhook addresses, event lists and a checklist. A check runs only on a POST whose action is
 * "check", which is what the buttons made by Action send.
 */
namespace NorreRo.Plugin.Shop;

// ============================================================================
// Payment
// ============================================================================

internal static partial class ShopConditions
{
    public static async Task<PluginResult> PaymentAsync(IPluginContext ctx, CancellationToken ct)
    {
        var cfg = ShopConfig.From(ctx.Settings);

        // Every row ends with an edit button that points at the given settings group.
        UiTableRow Row(string title, string mode, UiNode state, string note, string group) =>
            Ui.Row(Name(title), mode, state, note, Edit(ctx, group));

        var table = Ui.Table(
        [
            Ui.Column(ctx.T("shop.cond.method")), Ui.Column(ctx.T("shop.cond.mode")),
            Ui.Column(ctx.T("shop.adm.status")), Ui.Column(ctx.T("shop.cond.note")), Ui.Column("", alignRight: true),
        ],
        [
            Row(ctx.T("shop.cond.stripe"),
                cfg.StripeReady ? ctx.T(cfg.StripeTestMode ? "shop.cond.test" : "shop.cond.live") : "—",
                State(ctx, cfg.StripeEnabled, cfg.StripeReady),
                cfg.StripeReady
                    ? ctx.T(cfg.StripeWebhookSecret.Length == 0 ? "shop.cond.webhookMissing" : "shop.cond.webhookSet")
                    : ctx.T("shop.cond.stripeKey"),
                "set.groupStripe"),
            Row(ctx.T("shop.cond.paypal"),
                cfg.PayPalReady ? ctx.T(cfg.PayPalSandbox ? "shop.cond.sandbox" : "shop.cond.live") : "—",
                State(ctx, cfg.PayPalEnabled, cfg.PayPalReady),
                cfg.PayPalReady
                    ? ctx.T(cfg.PayPalWebhookId.Length == 0 ? "shop.cond.webhookMissing" : "shop.cond.webhookSet")
                    : ctx.T("shop.cond.paypalKey"),
                "set.groupPayPal"),
            Row(ctx.T("shop.cond.bank"), "—",
                State(ctx, cfg.BankEnabled),
                cfg.BankEnabled ? ctx.T("shop.cond.bankHold", cfg.BankHoldDays) : ctx.T("shop.cond.bankDetails"),
                "set.groupBank"),
        ],
        emptyText: "—");

        UiNode? result = null;
        // Any other request, or a method other than "stripe" or "paypal", leaves result null, so
        // no result card appears.
        if (ctx.Request.IsPost && ctx.Request.Action == "check")
        {
            var method = ctx.Request.F("method");
            if (method == "stripe")
                result = ShopConnectionCheck.Render(ctx, ctx.T("shop.cond.stripe"), await ShopConnectionCheck.StripeAsync(ctx, cfg, ct));
            else if (method == "paypal")
                result = ShopConnectionCheck.Render(ctx, ctx.T("shop.cond.paypal"), await ShopConnectionCheck.PayPalAsync(ctx, cfg, ct));
        }

        var checks = Ui.Card(ctx.T("shop.chk.title"),
        [
            Ui.Inline([Action("stripe", ctx.T("shop.chk.checkStripe")), Action("paypal", ctx.T("shop.chk.checkPayPal"))]),
            Ui.KeyValue(
            [
                (ctx.T("shop.chk.urlStripe"), ShopConnectionCheck.StripeWebhookUrl(ctx.Site.Origin)),
                (ctx.T("shop.chk.eventsStripe"), string.Join(", ", ShopConnectionCheck.StripeEvents)),
                (ctx.T("shop.chk.urlPayPal"), ShopConnectionCheck.PayPalWebhookUrl(ctx.Site.Origin)),
                (ctx.T("shop.chk.eventsPayPal"), string.Join(", ", ShopConnectionCheck.PayPalEvents)),
            ]),
            Ui.Heading(ctx.T("shop.chk.listTitle"), 3),
            Checklist(ctx.T("shop.chk.list")),
        ]);

        var head = Ui.PageHead(null, ctx.T("shop.tab.payment"), []);
        // When a check was run, its result sits between the heading and the method table.
        return result is null
            ? PluginResult.Page(Frame(ctx, "payment", head, Ui.Card(table), checks), ctx.T("shop.tab.payment"))
            : PluginResult.Page(Frame(ctx, "payment", head, result, Ui.Card(table), checks), ctx.T("shop.tab.payment"));
    }
}
