// Stand-in for the NorreRo host's plug-in SDK: the builder a plug-in registers its parts with.
using System.Text.Json.Nodes;

namespace NorreRo.Plugin;

/// <summary>A plug-in the host loads: the host creates it and calls Configure once with its builder.</summary>
public interface IPlugin
{
    void Configure(IPluginBuilder b);
}

/// <summary>What a plug-in registers. The host implements it and keeps every registration for its own routing, menus and jobs.</summary>
public interface IPluginBuilder
{
    /// <summary>Table declarations; the host creates and migrates the tables.</summary>
    IDataBuilder Data { get; }
    /// <summary>Setting declarations; the host shows them on the plug-in's settings page and stores the values.</summary>
    ISettingsBuilder Settings { get; }
    /// <summary>Admin sections, tiles, attention notes and dashboard cards.</summary>
    IAdminBuilder Admin { get; }
    /// <summary>Install hooks.</summary>
    IPluginLifecycle Lifecycle { get; }

    /// <summary>A public page under the site root. Pattern values in braces ({slug}) reach the handler as RequestData.R(name).
    /// The host enforces the options (methods, antiforgery on posts, post rate, signed-in member; webhooks skip antiforgery).</summary>
    void Route(string pattern, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler, PublicRouteOptions options);
    /// <summary>A REST route under /api/plugin/{plugin}/v1/{path}; the host checks the caller's key against options.Access
    /// and sets RequestData.ApiCaller.</summary>
    void Api(string method, string path, Func<IPluginContext, CancellationToken, Task<PluginResult>> handler, ApiOptions options);
    /// <summary>Translations for one language; ctx.T looks keys up here (falling back to the default language, then the key).</summary>
    void Strings(string lang, Dictionary<string, string> strings);
    /// <summary>A mail template the operator may edit; ctx.Mail.SendAsync renders it by key.</summary>
    void MailTemplate(MailTemplateSpec spec);
    /// <summary>Extra sitemap entries (site-relative URLs), asked for whenever the host builds the sitemap.</summary>
    void Sitemap(Func<IPluginContext, CancellationToken, Task<List<SitemapEntry>>> entries);
    /// <summary>Media URLs the plug-in still points at, so the host's media library does not delete them.</summary>
    void MediaReferences(Func<IPluginContext, CancellationToken, Task<List<string>>> urls);
    /// <summary>A recurring job the host runs on the schedule.</summary>
    void Job(string name, JobSchedule schedule, Func<IPluginContext, CancellationToken, Task> run);
    /// <summary>Listens to an event some part of the host or another plug-in emits (IPluginEvents.EmitAsync).</summary>
    void On(string eventName, Func<IPluginContext, JsonNode?, Task> handler);
    /// <summary>Answers an event that is collected (IPluginEvents.CollectAsync); the answer joins the collected list.</summary>
    void On(string eventName, Func<IPluginContext, JsonNode?, CancellationToken, Task<JsonNode?>> handler);
    /// <summary>An automation operation: JSON arguments in, JSON result out.</summary>
    void Operation(PluginOperationSpec spec, Func<IPluginContext, JsonNode, CancellationToken, Task<JsonNode?>> handler);
    /// <summary>A named list of choices that block fields can refer to (FieldSpec.OptionsSource).</summary>
    void OptionsSource(string name, Func<IPluginContext, CancellationToken, Task<List<FieldOption>>> options);
    /// <summary>A page block; the host renders it with ctx.Block holding the block's field values.</summary>
    void Block(BlockSpec spec, Func<IPluginContext, CancellationToken, Task<PluginResult>> render);
    /// <summary>An element operators can place into a site menu; a null entry hides it.</summary>
    void MenuElement(MenuElementSpec spec, Func<IPluginContext, CancellationToken, Task<MenuEntry?>> render);
    /// <summary>A group of link targets the host offers in its link pickers.</summary>
    void LinkTargets(string labelKey, Func<IPluginContext, CancellationToken, Task<IEnumerable<LinkTarget>>> targets);
    /// <summary>A page role: a site page the operator designs, which the plug-in renders through ctx.RenderPageAsync.</summary>
    void PageRole(PageRoleSpec spec);
    /// <summary>An operator-editable template part rendered through ctx.RenderPart.</summary>
    void TemplatePart(TemplatePartSpec spec);
}

/// <summary>Options of a public route (init-only).</summary>
public sealed record PublicRouteOptions
{
    /// <summary>Methods the route accepts; Any (the default) is GET and POST.</summary>
    public PluginMethod Methods { get; init; } = PluginMethod.Any;
    /// <summary>Posts must carry the antiforgery field that ctx.Antiforgery renders.</summary>
    public bool Antiforgery { get; init; }
    /// <summary>Posts per minute and client before the host answers 429; 0 means no cap.</summary>
    public int PostsPerMinute { get; init; }
    /// <summary>Only signed-in members; others are sent to the login page.</summary>
    public bool RequireMember { get; init; }
    /// <summary>A machine endpoint: raw body kept, no antiforgery, no session.</summary>
    public bool Webhook { get; init; }
}

[Flags]
public enum PluginMethod
{
    Get = 1,
    Post = 2,
    Any = Get | Post,
}

/// <summary>Options of an API route.</summary>
public sealed record ApiOptions
{
    public ApiAccess Access { get; init; } = ApiAccess.Read;
    public string Summary { get; init; } = "";
    public string? Example { get; init; }
}

/// <summary>The key scope an API route needs.</summary>
public enum ApiAccess
{
    Read,
    Write,
    Orders,
}

/// <summary>When a job runs.</summary>
public sealed record JobSchedule(TimeSpan Interval)
{
    public static JobSchedule EveryInterval(TimeSpan interval) => new(interval);
}

/// <summary>One sitemap line: a site-relative URL and when it last changed.</summary>
public sealed record SitemapEntry(string Url, DateTime? LastModified);

/// <summary>Install hooks; the host runs them once when the plug-in is installed.</summary>
public interface IPluginLifecycle
{
    void OnInstall(Func<IPluginContext, Task> run);
}
