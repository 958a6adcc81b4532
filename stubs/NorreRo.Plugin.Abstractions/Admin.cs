// Stand-in for the NorreRo host's plug-in SDK: the admin area a plug-in adds to (sections, pages, tiles, notes, cards).
namespace NorreRo.Plugin;

/// <summary>The admin area; the host implements it and shows what is registered in its admin shell.</summary>
public interface IAdminBuilder
{
    /// <summary>A navigation section of the plug-in (label key, icon, place in the side bar). Its pages live under /admin/p/{plugin}/.</summary>
    IAdminSection Section(string key, string icon, int order = 0);
    /// <summary>A tile on the host's admin start page.</summary>
    void Tile(Func<IPluginContext, CancellationToken, Task<UiStat>> tile);
    /// <summary>Notes the host lists as "needs attention" (start page, notifications).</summary>
    void Attention(Func<IPluginContext, CancellationToken, Task<IEnumerable<AttentionNote>>> notes);
    /// <summary>A card on the host's dashboard.</summary>
    void DashboardCard(Func<IPluginContext, CancellationToken, Task<DashboardCard>> card);
}

/// <summary>One admin section; the host implements it.</summary>
public interface IAdminSection
{
    /// <summary>An admin page at /admin/p/{plugin}/{path} ({id} style values reach the handler as RequestData.R);
    /// tabKey names the tab it is listed under, null for pages reached by links only. The handler returns PluginResult.Page(UiNode, title).</summary>
    void Page(string path, string? tabKey, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler);
    /// <summary>A count or short text the host shows next to the section's name; null shows none.</summary>
    void Badge(Func<IPluginContext, CancellationToken, Task<string?>> badge);
    /// <summary>A navigation link to one of the section's pages; "_settings" is the host's settings page of the plug-in.
    /// openUrl overrides the target, leaf marks a link without sub pages, aliases are further page paths that highlight this link.</summary>
    void Link(string key, string path, string icon, string? openUrl = null, bool leaf = false, string[]? aliases = null);
}

/// <summary>A note for the operator.</summary>
public sealed record AttentionNote(string Title, string Text, string Url)
{
    public UiTone Tone { get; init; } = UiTone.Info;
    public string? Icon { get; init; }
}

/// <summary>A dashboard card: a title and a few rows.</summary>
public sealed record DashboardCard(string Title, IEnumerable<DashboardRow> Rows)
{
    public string? AllUrl { get; init; }
    public string? AllLabel { get; init; }
    public string? EmptyText { get; init; }
}

/// <summary>One row of a dashboard card.</summary>
public sealed record DashboardRow(string Text, string Url)
{
    public string? Icon { get; init; }
    public string? Meta { get; init; }
    public string? Badge { get; init; }
}
