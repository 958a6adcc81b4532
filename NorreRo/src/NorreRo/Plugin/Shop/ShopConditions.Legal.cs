/*
 * Renders the legal page as one table. It lists the three legal-text addresses from the settings,
 * the terms version and the guarantee page, each with an edit button to the legal settings group.
 */
namespace NorreRo.Plugin.Shop;

internal static partial class ShopConditions
{
    // ------------------------------------------------------------------------
    // Legal
    // ------------------------------------------------------------------------

    public static Task<PluginResult> LegalAsync(IPluginContext ctx, CancellationToken ct)
    {
        var cfg = ShopConfig.From(ctx.Settings);
        var rows = new UiTableRow[]
        {
            Text(ctx.T("shop.terms"), cfg.TermsUrl),
            Text(ctx.T("shop.withdrawal"), cfg.WithdrawalUrl),
            Text(ctx.T("shop.privacy"), cfg.PrivacyUrl),
            Ui.Row(Name(ctx.T("shop.cond.version")), cfg.TermsVersion,
                Ui.Badge(ctx.T("shop.cond.versionKept"), UiTone.Info), Edit(ctx, "set.groupLegal")),
            Ui.Row(Name(ctx.T("shop.cond.guarantee")), "/shop/gewaehrleistung",
                cfg.GuaranteeNotice ? Ui.Badge(ctx.T("shop.cond.shown"), UiTone.Success) : Ui.Badge(ctx.T("shop.cond.off"), UiTone.Warning),
                Edit(ctx, "set.groupLegal")),
        };
        return Task.FromResult(Page(ctx, "legal", ctx.T("shop.tab.legal"), null,
            Ui.Table(
            [
                Ui.Column(ctx.T("shop.cond.text")), Ui.Column(ctx.T("shop.cond.address")),
                Ui.Column(ctx.T("shop.adm.status")), Ui.Column("", alignRight: true),
            ],
            rows,
            emptyText: "—")));

        // An empty address shows as a dash with a warning badge, and any non-empty value counts as
        // set.
        UiTableRow Text(string title, string url) => Ui.Row(Name(title), url.Length > 0 ? url : "—",
            url.Length > 0 ? Ui.Badge(ctx.T("shop.cond.set"), UiTone.Success) : Ui.Badge(ctx.T("shop.cond.missing"), UiTone.Warning),
            Edit(ctx, "set.groupLegal"));
    }
}
