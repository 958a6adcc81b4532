/*
 * Splits a numbered checklist text into muted lines and renders the taxes page. That page lists
 * every built-in EU rate, replaced by the settings' own rate where one exists for that country.
 */
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Shop;

internal static partial class ShopConditions
{
    /// <summary>
    /// Splits at whitespace followed by a single digit, a closing parenthesis and whitespace. So
    /// "Intro 1) Add key 2) Save" becomes "Intro", "1) Add key" and "2) Save", while a marker such
    /// as "10)" does not start a new line.
    /// </summary>
    private static UiNode Checklist(string text) =>
        Ui.Stack([.. Regex.Split(text, @"\s+(?=\d\)\s)").Select(s => (UiNode)(Ui.Text(s.Trim()) with { Muted = true }))]);

    // ------------------------------------------------------------------------
    // Taxes
    // ------------------------------------------------------------------------

    public static Task<PluginResult> TaxesAsync(IPluginContext ctx, CancellationToken ct)
    {
        var cfg = ShopConfig.From(ctx.Settings);
        // Rows are sorted by the country name in the current locale, not by country code.
        var rows = ShopTax.Eu.OrderBy(kv => Countries.Name(kv.Key, ctx.Locale)).Select(kv =>
        {
            // A configured rate replaces the built-in one for the same country code.
            var mine = cfg.TaxRates.TryGetValue(kv.Key, out var own);
            var r = mine ? own! : kv.Value;
            return Ui.RowFor(Countries.Name(kv.Key, ctx.Locale) + " " + kv.Key,
                Ui.Text(Countries.Name(kv.Key, ctx.Locale)) with { Inline = true, Strong = kv.Key == cfg.HomeCountry },
                kv.Key,
                Money.Percent(r.StandardBp) + " %",
                r.ReducedBp > 0 ? Money.Percent(r.ReducedBp) + " %" : "—",
                kv.Key == cfg.HomeCountry ? Ui.Badge(ctx.T("shop.cond.home"), UiTone.Info)
                    : mine ? Ui.Badge(ctx.T("shop.cond.ownRate"), UiTone.Warning)
                    : Ui.Badge(ctx.T("shop.cond.builtIn"), UiTone.Muted));
        });

        // Small-business mode takes precedence over OSS. With neither set, the product mode is
        // shown.
        var mode = cfg.SmallBusiness ? ctx.T("shop.cond.modeSmall")
            : cfg.Oss ? ctx.T("shop.cond.modeOss") : ctx.T("shop.cond.modeProduct");

        return Task.FromResult(Page(ctx, "taxes", ctx.T("shop.tab.taxes"), Edit(ctx, "set.groupMoney", ctx.T("shop.cond.editTax")),
            Ui.KeyValue(
            [
                (ctx.T("shop.cond.taxMode"), mode),
                (ctx.T("shop.cond.defaultTax"), Money.Percent(cfg.DefaultTaxBp) + " %"),
                (ctx.T("shop.cond.shippingTax"), Money.Percent(cfg.ShippingTaxBp) + " %"),
                (ctx.T("shop.cond.currency"), cfg.Currency),
            ]),
            Ui.Table(
            [
                Ui.Column(ctx.T("shop.country")), Ui.Column(ctx.T("shop.cond.code")),
                Ui.Column(ctx.T("shop.cond.standard"), numeric: true), Ui.Column(ctx.T("shop.cond.reduced"), numeric: true),
                Ui.Column(ctx.T("shop.cond.origin")),
            ],
            rows,
            ctx.T("action.search"), 30, "—")));
    }
}
