// Stands in for the NorreRo host: keeps everything the plug-in registers through IPluginBuilder in Configure.
using System.Text.Json.Nodes;
using NorreRo.Plugin;

namespace NorreRo.Host;

using Handler = Func<IPluginContext, CancellationToken, Task<PluginResult>>;

public sealed record RouteReg(string Pattern, Handler Handler, PublicRouteOptions Options);
public sealed record ApiReg(string Method, string Path, Handler Handler, ApiOptions Options);
public sealed record JobReg(string Name, JobSchedule Schedule, Func<IPluginContext, CancellationToken, Task> Run);
public sealed record OperationReg(PluginOperationSpec Spec, Func<IPluginContext, JsonNode, CancellationToken, Task<JsonNode?>> Handler);
public sealed record BlockReg(BlockSpec Spec, Handler Render);
public sealed record MenuReg(MenuElementSpec Spec, Func<IPluginContext, CancellationToken, Task<MenuEntry?>> Render);
public sealed record LinkTargetsReg(string LabelKey, Func<IPluginContext, CancellationToken, Task<IEnumerable<LinkTarget>>> Targets);
public sealed record AdminPageReg(string Path, string? TabKey, Handler Handler);
public sealed record AdminLinkReg(string Key, string Path, string Icon, string? OpenUrl, bool Leaf, string[] Aliases);

/// <summary>One admin section with its pages, links and badge.</summary>
public sealed class AdminSection(string key, string icon, int order) : IAdminSection
{
    public string Key => key;
    public string Icon => icon;
    public int Order => order;
    public List<AdminPageReg> Pages { get; } = [];
    public List<AdminLinkReg> Links { get; } = [];
    public Func<IPluginContext, CancellationToken, Task<string?>>? BadgeOf { get; private set; }

    public void Page(string path, string? tabKey, Handler handler) => Pages.Add(new(path, tabKey, handler));
    public void Badge(Func<IPluginContext, CancellationToken, Task<string?>> badge) => BadgeOf = badge;
    public void Link(string key, string path, string icon, string? openUrl = null, bool leaf = false, string[]? aliases = null) =>
        Links.Add(new(key, path, icon, openUrl, leaf, aliases ?? []));
}

/// <summary>The builder handed to the plug-in's Configure; every call is kept for serving.</summary>
public sealed class Registry : IPluginBuilder, IDataBuilder, ISettingsBuilder, IAdminBuilder, IPluginLifecycle
{
    public MemoryData Store { get; } = new();
    public List<SettingSpec> SettingSpecs { get; } = [];
    public List<RouteReg> Routes { get; } = [];
    public List<ApiReg> Apis { get; } = [];
    public Dictionary<string, Dictionary<string, string>> StringsByLang { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, MailTemplateSpec> MailTemplates { get; } = new();
    public List<Func<IPluginContext, CancellationToken, Task<List<SitemapEntry>>>> SitemapSources { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task<List<string>>>> MediaSources { get; } = [];
    public List<JobReg> Jobs { get; } = [];
    public Dictionary<string, List<Func<IPluginContext, JsonNode?, Task>>> Listeners { get; } = new();
    public Dictionary<string, List<Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>>>> Answerers { get; } = new();
    public Dictionary<string, OperationReg> Operations { get; } = new();
    public Dictionary<string, Func<IPluginContext, CancellationToken, Task<List<FieldOption>>>> OptionSources { get; } = new();
    public Dictionary<string, BlockReg> Blocks { get; } = new();
    public List<MenuReg> MenuElements { get; } = [];
    public List<LinkTargetsReg> LinkTargetGroups { get; } = [];
    public Dictionary<string, PageRoleSpec> PageRoles { get; } = new();
    public Dictionary<string, TemplatePartSpec> Parts { get; } = new();
    public List<AdminSection> Sections { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task<UiStat>>> Tiles { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task<IEnumerable<AttentionNote>>>> AttentionSources { get; } = [];
    public List<Func<IPluginContext, CancellationToken, Task<DashboardCard>>> Cards { get; } = [];
    public List<Func<IPluginContext, Task>> InstallHooks { get; } = [];

    public IDataBuilder Data => this;
    public ISettingsBuilder Settings => this;
    public IAdminBuilder Admin => this;
    public IPluginLifecycle Lifecycle => this;

    public void Table(string name, Func<TableSpec, TableSpec> define) => Store.Declare(define(new TableSpec(name)));
    public void Add(SettingSpec spec) => SettingSpecs.Add(spec);
    public void OnInstall(Func<IPluginContext, Task> run) => InstallHooks.Add(run);

    public void Route(string pattern, Handler handler, PublicRouteOptions options) => Routes.Add(new(pattern, handler, options));
    public void Api(string method, string path, Handler handler, ApiOptions options) =>
        Apis.Add(new(method.ToUpperInvariant(), path.Trim('/'), handler, options));

    public void Strings(string lang, Dictionary<string, string> strings)
    {
        if (!StringsByLang.TryGetValue(lang, out var all)) StringsByLang[lang] = all = new();
        foreach (var (k, v) in strings) all[k] = v;
    }

    public void MailTemplate(MailTemplateSpec spec) => MailTemplates[spec.Key] = spec;
    public void Sitemap(Func<IPluginContext, CancellationToken, Task<List<SitemapEntry>>> entries) => SitemapSources.Add(entries);
    public void MediaReferences(Func<IPluginContext, CancellationToken, Task<List<string>>> urls) => MediaSources.Add(urls);
    public void Job(string name, JobSchedule schedule, Func<IPluginContext, CancellationToken, Task> run) => Jobs.Add(new(name, schedule, run));

    public void On(string eventName, Func<IPluginContext, JsonNode?, Task> handler)
    {
        if (!Listeners.TryGetValue(eventName, out var list)) Listeners[eventName] = list = [];
        list.Add(handler);
    }

    public void On(string eventName, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler)
    {
        if (!Answerers.TryGetValue(eventName, out var list)) Answerers[eventName] = list = [];
        list.Add(handler);
    }

    public void Operation(PluginOperationSpec spec, Func<IPluginContext, JsonNode, CancellationToken, Task<JsonNode?>> handler) =>
        Operations[spec.Name] = new(spec, handler);

    public void OptionsSource(string name, Func<IPluginContext, CancellationToken, Task<List<FieldOption>>> options) =>
        OptionSources[name] = options;

    public void Block(BlockSpec spec, Handler render) => Blocks[spec.Id] = new(spec, render);
    public void MenuElement(MenuElementSpec spec, Func<IPluginContext, CancellationToken, Task<MenuEntry?>> render) =>
        MenuElements.Add(new(spec, render));
    public void LinkTargets(string labelKey, Func<IPluginContext, CancellationToken, Task<IEnumerable<LinkTarget>>> targets) =>
        LinkTargetGroups.Add(new(labelKey, targets));
    public void PageRole(PageRoleSpec spec) => PageRoles[spec.Role] = spec;
    public void TemplatePart(TemplatePartSpec spec) => Parts[spec.Name] = spec;

    public IAdminSection Section(string key, string icon, int order = 0)
    {
        var s = new AdminSection(key, icon, order);
        Sections.Add(s);
        return s;
    }

    public void Tile(Func<IPluginContext, CancellationToken, Task<UiStat>> tile) => Tiles.Add(tile);
    public void Attention(Func<IPluginContext, CancellationToken, Task<IEnumerable<AttentionNote>>> notes) => AttentionSources.Add(notes);
    public void DashboardCard(Func<IPluginContext, CancellationToken, Task<DashboardCard>> card) => Cards.Add(card);
}
