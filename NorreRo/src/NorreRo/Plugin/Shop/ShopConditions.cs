/*
 * Shared shell for the shop's admin pages. Frame builds the left navigation from Areas and marks
 * the current area. Page wraps a heading and one card in that frame. The small helpers build the
 * name cells, status badges and edit buttons that link each row to its settings group.
 */
namespace NorreRo.Plugin.Shop;

/// <summary>
/// Admin pages for the shop's settings: payment methods, taxes, legal texts and the number circles.
/// Same shell as every other area: left rail, heading, card.
/// </summary>
internal static partial class ShopConditions
{
    private const string Section = "/admin/p/shop";

    /// <summary>
    /// Area is compared with the string each page passes to Frame to mark the active entry. Path
    /// forms the link under /admin/p/shop/, Label is a translation key and Icon is an icon class.
    /// </summary>
    private static readonly (string Area, string Path, string Label, string Icon)[] Areas =
    [
        ("shipping", "shipping", "shop.tab.shipping", "ti-truck-delivery"),
        ("payment", "payment", "shop.tab.payment", "ti-credit-card"),
        ("taxes", "taxes", "shop.tab.taxes", "ti-percentage"),
        ("legal", "legal", "shop.tab.legal", "ti-scale"),
        ("numbers", "numbers", "shop.tab.numbers", "ti-123"),
    ];

    private static string Settings(string group) =>
        "/admin/p/shop/_settings?group=" + Uri.EscapeDataString(group);

    private static UiNode Edit(IPluginContext ctx, string group, string? label = null) =>
        Ui.Button(label ?? ctx.T("action.edit"), Settings(group), UiButtonKind.Secondary);

    private static UiNode Name(string text) => Ui.Text(text) with { Inline = true, Strong = true };

    /// <summary>
    /// Enabled and complete gives the active badge, and enabled but incomplete gives a warning
    /// badge. Disabled gives the muted off badge whatever complete is.
    /// </summary>
    private static UiNode State(IPluginContext ctx, bool on, bool complete = true) =>
        on && complete ? Ui.Badge(ctx.T("shop.adm.active"), UiTone.Success)
        : on ? Ui.Badge(ctx.T("shop.cond.incomplete"), UiTone.Warning)
        : Ui.Badge(ctx.T("shop.cond.off"), UiTone.Muted);

    public static UiNode Frame(IPluginContext ctx, string area, params UiNode[] body) =>
        Ui.Split(Areas.Select(a => Ui.NavItem(ctx.T(a.Label), "/admin/p/shop/" + a.Path, a.Icon, a.Area == area)), body);

    /// <summary>
    /// All body nodes are copied into one card, so every page built here shows a single card under
    /// its heading.
    /// </summary>
    private static PluginResult Page(IPluginContext ctx, string area, string title, UiNode? action, params UiNode[] body)
    {
        var parts = new List<UiNode>();
        parts.AddRange(body);
        return PluginResult.Page(Frame(ctx, area,
            Ui.PageHead(null, title, [action]),
            Ui.Card(parts.ToArray())), title);
    }
}
