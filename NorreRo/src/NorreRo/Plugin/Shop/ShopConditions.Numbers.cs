/*
 * Shows the next order, invoice and credit-note numbers. It reads each stored counter from the
 * sequences table and adds one. The page only reads the counters and never advances them.
 */
using System.Globalization;

namespace NorreRo.Plugin.Shop;

internal static partial class ShopConditions
{
    // ------------------------------------------------------------------------
    // Numbers — orders, invoices and credit notes are three separate circles, each with its
    // own prefix.
    // ------------------------------------------------------------------------

    public static async Task<PluginResult> NumbersAsync(IPluginContext ctx, CancellationToken ct)
    {
        var cfg = ShopConfig.From(ctx.Settings);
        var order = await Seq("order");
        var invoice = await Seq("invoice");
        var credit = await Seq("credit");

        static UiTableRow Row(IPluginContext c, string title, string prefix, string next) =>
            Ui.Row(Name(title), prefix.Length > 0 ? prefix : "—", next, Edit(c, "set.groupNumbers"));

        var table = Ui.Table(
        [
            Ui.Column(ctx.T("shop.cond.number")), Ui.Column(ctx.T("shop.cond.prefix")),
            Ui.Column(ctx.T("shop.cond.next")), Ui.Column("", alignRight: true),
        ],
        [
            Row(ctx, ctx.T("shop.cond.orderNo"), cfg.OrderPrefix,
                cfg.OrderPrefix + (order == 0 ? cfg.OrderStart : order + 1).ToString(CultureInfo.InvariantCulture)),
            Row(ctx, ctx.T("shop.invoice"), cfg.InvoicePrefix, ShopInvoice.InvoiceNumber(cfg, invoice + 1)),
            Row(ctx, ctx.T("shop.creditNote"), cfg.CreditPrefix, ShopInvoice.CreditNumber(cfg, credit + 1)),
        ],
        emptyText: "—");
        return Page(ctx, "numbers", ctx.T("shop.tab.numbers"), null, table);

        async Task<long> Seq(string name)
        {
            var row = await ctx.Data.Table("sequences").FindByAsync("name", name, ct);
            // A missing row reads as 0, which the order row treats as not yet started.
            return row is not null ? row.Int("value") : 0L;
        }
    }

    // ------------------------------------------------------------------------
    // Small
    // ------------------------------------------------------------------------

    internal static UiNode Action(string method, string label) =>
        Ui.Action(label, new Dictionary<string, string> { ["action"] = "check", ["method"] = method }, UiButtonKind.Secondary);
}
