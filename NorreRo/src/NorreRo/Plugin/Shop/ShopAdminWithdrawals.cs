/*
 * Shows the staff list of declared withdrawals and a detail page per withdrawal. ListAsync loads
 * every withdrawal and lists them in a searchable table, with a status filter that shows a count
 * per status. OneAsync reads the id and loads that withdrawal. A POST with action "save" stores
 * the status and note, adds an order event when the status changed on a matched order, and then
 * redirects back. Any other request shows the declared details beside the handling form.
 * Customer-typed text that goes into raw HTML is passed through E first.
 */
using System.Net;
using System.Text.Json.Nodes;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

/// <summary>The admin side of the withdrawal register: a list and a page per declared withdrawal, the form a person
/// fills in at /shop/widerrufen, with its status and an internal note. The register has no menu of its own - like the
/// order pages, it is reached from the Shop admin pages and opened here.</summary>
internal static class ShopAdminWithdrawals
{
    /// <summary>
    /// Base path for every admin link built here, including withdrawal and order pages.
    /// </summary>
    private const string Section = "/admin/p/shop";

    private static string Url(long id) => Section + "/withdrawals/" + id;
    private static string Intl(long n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps a status to its badge colour; any status not listed here, including an unknown one,
    /// gets Warning.
    /// </summary>
    private static UiTone Tone(string status) => status switch
    {
        "received" => UiTone.Accent,
        "return" or "returned" => UiTone.Info,
        "refunded" or "closed" => UiTone.Success,
        _ => UiTone.Warning
    };

    /// <summary>
    /// Converts through ShopWithdrawals.Local and formats as day.month.year hours:minutes with
    /// leading zeros, independent of the server culture.
    /// </summary>
    private static string When(DateTime utc) => ShopWithdrawals.Local(utc).ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    public static async Task<PluginResult> ListAsync(IPluginContext ctx, CancellationToken ct)
    {
        ShopStore store = new(ctx.Data);
        IReadOnlyList<Withdrawal> all = await store.WithdrawalsAsync(ct);
        // Each row's search text joins number, order number, name, email and description. Tags
        // carries the status so the list filter can match it. An order id of 0 marks an unmatched
        // order, which is shown as text instead of a link. Descriptions over 80 characters are cut
        // to 80 plus an ellipsis.
        UiTable table = Ui.Table([
            Ui.Column(ctx.T("shop.wd.number")), Ui.Column(ctx.T("shop.wd.order")), Ui.Column(ctx.T("shop.wd.name")),
            Ui.Column(ctx.T("shop.wd.what")), Ui.Column(ctx.T("shop.adm.status")), Ui.Column("", end: true)
        ], all.Select(w => Ui.RowFor(w.Number + " " + w.OrderNumber + " " + w.Name + " " + w.Email + " " + w.What, [
            Ui.Html("<a href=\"" + Url(w.Id) + "\"><strong>" + E(w.Number) + "</strong></a><div class=\"muted\">" + E(When(w.CreatedUtc)) + "</div>"),
            w.OrderId > 0 ? Ui.Link(w.OrderNumber, Section + "/orders/" + w.OrderId)
                          : Ui.Html(E(w.OrderNumber) + " <span class=\"muted\">(" + E(ctx.T("shop.wd.unmatchedShort")) + ")</span>"),
            Ui.Html(E(w.Name) + "<div class=\"muted\">" + E(w.Email) + "</div>"),
            Ui.Text(w.What.Length > 80 ? w.What[..80] + "…" : w.What) with { Inline = true },
            Ui.Badge(ctx.T("shop.wd.st." + w.Status), Tone(w.Status)),
            Ui.Button(ctx.T("action.edit"), Url(w.Id), UiButtonKind.Ghost, null, Compact: true)
        ]) with { Tags = w.Status }).ToArray(),
            ctx.T("action.search"), emptyText: ctx.T("shop.wd.none")) with
        {
            Filter = Ui.ListFilter(ctx.T("shop.adm.filter"), [("", ctx.T("shop.adm.all") + " (" + all.Count + ")"),
                .. ShopWithdrawals.Statuses.Select(s => (Value: s, Label: ctx.T("shop.wd.st." + s) + " (" + all.Count(w => w.Status == s) + ")"))]),
            // The public form stays reachable from here, below the list.
            Below = [Ui.Button(ctx.T("shop.wd.publicPage"), "/shop/widerrufen", UiButtonKind.Ghost, "ti-external-link") with { NewTab = true }]
        };
        return PluginResult.Page(Ui.Stack(
            Ui.Muted(ctx.T("shop.wd.adminIntro")),
            table),
            ctx.T("shop.tab.withdrawals"));
    }

    /// <summary>HTML-encodes text a person typed, so it is always shown as text, never as markup.</summary>
    private static string E(string t) => WebUtility.HtmlEncode(t ?? "");

    public static async Task<PluginResult> OneAsync(IPluginContext ctx, CancellationToken ct)
    {
        ShopStore store = new(ctx.Data);
        // A missing or non-numeric id leaves id at 0, which is passed to the lookup as is.
        long.TryParse(ctx.Request.R("id"), out long id);
        Withdrawal? w = await store.WithdrawalAsync(id, ct);
        if (w is null) return PluginResult.Redirect(Section + "/withdrawals", ctx.T("shop.adm.notFound"), true);

        if (ctx.Request.IsPost && ctx.Request.Action == "save")
        {
            // Only the status and the internal note can be changed; what the customer declared is kept as given.
            string status = ShopWithdrawals.Statuses.Contains(ctx.Request.F("status")) ? ctx.Request.F("status") : w.Status;
            string note = ctx.Request.F("note").Trim();
            // The note is trimmed first, then capped at 4000 characters.
            if (note.Length > 4000) note = note[..4000];
            // The withdrawal is written before the order event, and the event is compared against
            // the status loaded before the save.
            await store.SetWithdrawalAsync(w.Id, status, note, ct);
            // A status change also goes into the order's own history, with the admin as actor; the internal note
            // stays with the withdrawal alone.
            if (status != w.Status && w.OrderId > 0)
                await store.AddEventAsync(w.OrderId, "withdrawal",
                    "Widerruf " + w.Number + ": " + ctx.T("shop.wd.st." + status), "admin:" + ctx.User.Name, ct: ct);
            // Redirecting after the save means a browser reload does not post the form again.
            return PluginResult.Redirect(Url(w.Id), ctx.T("shop.adm.saved"));
        }

        List<string> what = [];
        try { if (JsonNode.Parse(w.ItemsJson) is JsonArray items) what.AddRange(items.OfType<JsonObject>().Select(o => $"{o["qty"]} × {o["title"]}")); }
        catch { }

        // This card is read-only. An unmatched order shows a help text instead of the order
        // button, and an empty message shows as a dash.
        UiCard declared = Ui.Card(ctx.T("shop.wd.declared"),
            Ui.KeyValue([
                (ctx.T("shop.wd.receivedAt"), When(w.CreatedUtc)),
                (ctx.T("shop.wd.name"), w.Name),
                (ctx.T("shop.wd.email"), w.Email),
                (ctx.T("shop.wd.order"), w.OrderNumber + (w.OrderId > 0 ? "" : " – " + ctx.T("shop.wd.unmatched"))),
                (ctx.T("shop.wd.what"), w.What),
                (ctx.T("shop.wd.message"), w.Message.Length > 0 ? w.Message : "–")
            ]),
            w.OrderId > 0 ? Ui.Button(ctx.T("shop.wd.toOrder"), Section + "/orders/" + w.OrderId, UiButtonKind.Primary, "ti-receipt") : Ui.Muted(ctx.T("shop.wd.unmatchedHelp")));

        // The hidden "save" action is what the POST branch checks. The select opens on the stored
        // status.
        UiCard handling = Ui.Card(ctx.T("shop.wd.handling"), Ui.Form(
            Ui.Hidden("action", "save"),
            Ui.Select("status", ctx.T("shop.adm.status"), w.Status, [.. ShopWithdrawals.Statuses.Select(s => Ui.Option(s, ctx.T("shop.wd.st." + s)))]) with { Help = ctx.T("shop.wd.statusHelp") },
            Ui.TextArea("note", ctx.T("shop.wd.note"), w.Note, 4),
            Ui.FormActions(Ui.Submit(ctx.T("action.save")))));

        // Declared details and the handling form sit side by side, and the page title includes the
        // withdrawal number.
        return PluginResult.Page(Ui.Columns([declared], [handling]), ctx.T("shop.wd.one", w.Number));
    }
}
