// Stand-in for the NorreRo host's plug-in SDK: the context every handler gets, and the request it carries.
using System.Text.Json.Nodes;

namespace NorreRo.Plugin;

/// <summary>What a handler sees of the host during one request, job or event. The host implements it per call.</summary>
public interface IPluginContext
{
    /// <summary>The text for a string key in the current locale (see IPluginBuilder.Strings), with {0}-style arguments
    /// filled in by string.Format; an unknown key yields the key itself.</summary>
    string T(string key, params object?[] args);
    /// <summary>The current request (an empty one for jobs and events).</summary>
    RequestData Request { get; }
    IPluginSite Site { get; }
    /// <summary>The signed-in site member, null when anonymous.</summary>
    PluginMember? Member { get; }
    /// <summary>The admin user, for admin pages; IsAdmin false elsewhere.</summary>
    PluginUser User { get; }
    /// <summary>The plug-in's own tables.</summary>
    IPluginData Data { get; }
    /// <summary>The plug-in's setting values.</summary>
    IPluginSettings Settings { get; }
    IPluginMail Mail { get; }
    IPluginMembers Members { get; }
    IPluginFiles Files { get; }
    IPluginEvents Events { get; }
    /// <summary>The current locale, e.g. "de".</summary>
    string Locale { get; }
    /// <summary>Writes a line to the host's log under the plug-in's name.</summary>
    void Log(string message);
    /// <summary>The hidden antiforgery input (HTML) that posts to routes with Antiforgery must carry.</summary>
    string Antiforgery { get; }
    /// <summary>The field values of the block being rendered; null outside a block.</summary>
    BlockData? Block { get; }
    /// <summary>The values of the page role being rendered (slots a shop_slot block shows); empty outside one.</summary>
    PageScope PageScope { get; }
    /// <summary>Renders the operator's page for the role with these values in the site's shell; null when no page is set up for it.</summary>
    Task<string?> RenderPageAsync(string role, PageScope scope, CancellationToken ct);
    /// <summary>Renders the operator's version (else the default template) of a template part, filling {{name}} with vars
    /// (HTML-encoded unless the placeholder is declared as HTML).</summary>
    string RenderPart(string partName, IReadOnlyDictionary<string, string> vars);
}

/// <summary>The site the plug-in runs in; the host implements it.</summary>
public interface IPluginSite
{
    string Name { get; }
    /// <summary>Scheme and host without a trailing slash, e.g. https://shop.example.</summary>
    string Origin { get; }
    /// <summary>The site's default language, e.g. "de".</summary>
    string DefaultCulture { get; }
    /// <summary>The language of the current request.</summary>
    string Lang { get; }
    /// <summary>Every language the site serves.</summary>
    IEnumerable<string> Locales { get; }
    /// <summary>The URL prefix of a locale: "" for the default language, else "/en" and so on.</summary>
    string LocalePrefix(string locale);
    /// <summary>Strips scripts, event attributes and unsafe URLs from HTML; null stays null.</summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(html))]
    string? SanitizeHtml(string? html);
    /// <summary>The URL of a media image scaled to at most width pixels.</summary>
    string ImageUrl(string url, int width);
    /// <summary>The focus point the media library keeps for an image ("x% y%"), "" when none.</summary>
    string ImageFocus(string url);
    /// <summary>Loads a media image, scaled to at most maxWidth pixels, as JPEG; null when it cannot be read.</summary>
    Task<PluginImage?> LoadImageAsync(string path, int maxWidth, CancellationToken ct);
}

/// <summary>A signed-in site member.</summary>
public sealed record PluginMember(long Id, string Email, string DisplayName, string Username);

/// <summary>The admin user of an admin request.</summary>
public sealed record PluginUser(bool IsAdmin, string Name)
{
    public static PluginUser Nobody { get; } = new(false, "");
}

/// <summary>The field values of a placed block.</summary>
public sealed record BlockData(IReadOnlyDictionary<string, string> Values)
{
    /// <summary>A field's value, null when the block has none.</summary>
    public string? Get(string fieldId) => Values.TryGetValue(fieldId, out var v) ? v : null;
}

/// <summary>Values a page role is rendered with; names listed in HtmlNames hold HTML, the rest plain text.</summary>
public sealed record PageScope(IReadOnlyDictionary<string, string> Values, IEnumerable<string> HtmlNames)
{
    public static PageScope Empty { get; } = new(new Dictionary<string, string>(), Array.Empty<string>());

    public bool TryGetValue(string name, out string value)
    {
        if (Values.TryGetValue(name, out var v)) { value = v; return true; }
        value = "";
        return false;
    }
}

/// <summary>A request as the host hands it over. The host fills the init properties; the rest are lookups.</summary>
public sealed class RequestData
{
    public string Method { get; init; } = "GET";
    public string Path { get; init; } = "";
    public IReadOnlyDictionary<string, string> Form { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> QueryValues { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> RouteValues { get; init; } = new Dictionary<string, string>();
    /// <summary>Header names are matched case-insensitively if the host passes such a dictionary.</summary>
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, string> Cookies { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, UploadedFile> Files { get; init; } = new Dictionary<string, UploadedFile>();
    /// <summary>The raw body (kept for webhooks and JSON).</summary>
    public byte[] Body { get; init; } = Array.Empty<byte>();
    public string ClientIp { get; init; } = "";
    /// <summary>The name of the API key that called an API route.</summary>
    public string ApiCaller { get; init; } = "";

    public bool IsPost => string.Equals(Method, "POST", StringComparison.OrdinalIgnoreCase);
    /// <summary>The posted "action" field.</summary>
    public string Action => F("action");
    /// <summary>A form field, "" when absent.</summary>
    public string F(string name) => Form.TryGetValue(name, out var v) ? v : "";
    /// <summary>A query value, "" when absent.</summary>
    public string Q(string name) => QueryValues.TryGetValue(name, out var v) ? v : "";
    /// <summary>A query value, null when absent.</summary>
    public string? Query(string name) => QueryValues.TryGetValue(name, out var v) ? v : null;
    /// <summary>A route value, "" when absent.</summary>
    public string R(string name) => RouteValues.TryGetValue(name, out var v) ? v : "";
    /// <summary>A request header, "" when absent.</summary>
    public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : "";
    /// <summary>A cookie value, null when absent.</summary>
    public string? Cookie(string name) => Cookies.TryGetValue(name, out var v) ? v : null;
    public UploadedFile? File(string name) => Files.TryGetValue(name, out var f) && f.Length > 0 ? f : null;
    /// <summary>The body parsed as JSON, null when it is empty or not JSON.</summary>
    public JsonNode? Json()
    {
        if (Body.Length == 0) return null;
        try { return JsonNode.Parse(Body); }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

/// <summary>An uploaded file, held in memory.</summary>
public sealed record UploadedFile(string FileName, string ContentType, byte[] Content)
{
    public long Length => Content.Length;
    public Stream OpenRead() => new MemoryStream(Content, writable: false);
}
