// Stands in for the NorreRo host: the context each plug-in call gets (strings, site, settings, page roles,
// template parts) and the host services behind it (settings, mail outbox, members, files, events).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorreRo.Plugin;

namespace NorreRo.Host;

/// <summary>One call's view of the host.</summary>
public sealed class HostContext(PluginHost host, RequestData request, string locale, PluginMember? member, PluginUser user,
    HttpContext? http, string antiforgery) : IPluginContext
{
    public PluginHost Host => host;
    public HttpContext? Http => http;
    public RequestData Request => request;
    public IPluginSite Site { get; } = new HostSite(host, locale, http);
    public PluginMember? Member { get; internal set; } = member;
    public PluginUser User => user;
    public IPluginData Data => host.Registry.Store.Access();
    public IPluginSettings Settings => host.Settings;
    public IPluginMail Mail => host.Mail;
    public IPluginMembers Members => new HostMembers(host, this);
    public IPluginFiles Files => host.Files;
    public IPluginEvents Events => new HostEvents(host, locale);
    public string Locale => locale;
    public string Antiforgery => antiforgery;
    public BlockData? Block { get; init; }
    public PageScope PageScope { get; init; } = PageScope.Empty;

    public void Log(string message) => host.Log("shop: " + message);

    public string T(string key, params object?[] args)
    {
        var text = host.Text(locale, key);
        if (args is not { Length: > 0 }) return text;
        try { return string.Format(CultureInfo.GetCultureInfo(locale), text, args); }
        catch (FormatException) { return text; }
    }

    /// <summary>The same call, rendering one block with its field values inside a page scope.</summary>
    public HostContext ForBlock(BlockData block, PageScope scope) =>
        new(host, request, locale, Member, user, http, antiforgery) { Block = block, PageScope = scope };

    public async Task<string?> RenderPageAsync(string role, PageScope scope, CancellationToken ct)
    {
        if (!host.Registry.PageRoles.TryGetValue(role, out var spec) || spec.Layout is null) return null;
        var seeds = spec.Layout(new PageSeedContext(role, locale));
        if (seeds.Count == 0) return null;
        // Values are addressed as "role.name" in the layout's texts and slots.
        var values = scope.Values.ToDictionary(kv => role + "." + kv.Key, kv => kv.Value);
        var html = new HashSet<string>(scope.HtmlNames.Select(n => role + "." + n));
        var prefixed = new PageScope(values, html);
        var sb = new StringBuilder();
        foreach (var seed in seeds) await SeedAsync(sb, seed, prefixed, html, ct);
        return sb.ToString();
    }

    async Task SeedAsync(StringBuilder sb, PageBlockSeed seed, PageScope scope, HashSet<string> html, CancellationToken ct)
    {
        if (seed.Data.TryGetValue("_showIf", out var showIf)
            && (!scope.TryGetValue(showIf, out var shown) || string.IsNullOrWhiteSpace(shown)))
            return;
        string Fill(string template) => Templates.Render(template, scope.Values, n => html.Contains(n) || n.EndsWith("_html"));
        switch (seed.Type)
        {
            case "el-section":
            case "el-columns":
            case "el-column":
                var tag = seed.Type == "el-section" ? "section" : "div";
                sb.Append('<').Append(tag).Append(" class=\"").Append(seed.Type).Append('"');
                if (seed.Data.TryGetValue("layout", out var layout)) sb.Append(" data-layout=\"").Append(WebUtility.HtmlEncode(layout)).Append('"');
                sb.Append('>');
                foreach (var child in seed.Children) await SeedAsync(sb, child, scope, html, ct);
                sb.Append("</").Append(tag).Append('>');
                break;
            case "el-heading":
                var level = seed.Data.TryGetValue("level", out var l) && Regex.IsMatch(l, "^h[1-6]$") ? l : "h2";
                sb.Append('<').Append(level).Append('>').Append(Fill(seed.Data.GetValueOrDefault("text", ""))).Append("</").Append(level).Append('>');
                break;
            case "el-text":
                sb.Append("<div>").Append(Fill(seed.Data.GetValueOrDefault("body", ""))).Append("</div>");
                break;
            default:
                if (host.Registry.Blocks.TryGetValue(seed.Type, out var block))
                {
                    var result = await block.Render(ForBlock(new BlockData(seed.Data), scope), ct);
                    sb.Append(result.Body);
                }
                break;
        }
    }

    public string RenderPart(string partName, IReadOnlyDictionary<string, string> vars)
    {
        if (!host.Registry.Parts.TryGetValue(partName, out var spec)) return "";
        var html = spec.Placeholders.Where(p => p.Html).Select(p => p.Name).ToHashSet();
        return Templates.Render(spec.DefaultTemplate, vars, n => html.Contains(n) || n.EndsWith("_html"));
    }
}

/// <summary>The site as the plug-in sees it.</summary>
sealed class HostSite(PluginHost host, string locale, HttpContext? http) : IPluginSite
{
    public string Name => host.Options.SiteName;
    public string Origin => http is null ? host.Origin : $"{http.Request.Scheme}://{http.Request.Host}";
    public string DefaultCulture => host.Options.Locale;
    public string Lang => locale;
    public IEnumerable<string> Locales => host.Registry.StringsByLang.Keys.Prepend(host.Options.Locale).Distinct(StringComparer.OrdinalIgnoreCase);
    public string LocalePrefix(string l) => string.Equals(l, DefaultCulture, StringComparison.OrdinalIgnoreCase) ? "" : "/" + l;

    public string? SanitizeHtml(string? html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        html = Regex.Replace(html, @"<(script|style|iframe|object|embed)\b[\s\S]*?(</\1\s*>|$)", "", RegexOptions.IgnoreCase);
        html = Regex.Replace(html, @"\s+on\w+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", "", RegexOptions.IgnoreCase);
        return Regex.Replace(html, @"(href|src)\s*=\s*([""']?)\s*javascript:[^""'>\s]*\2", "$1=\"#\"", RegexOptions.IgnoreCase);
    }

    /// <summary>Media are served as they were uploaded; no scaled copies are made.</summary>
    public string ImageUrl(string url, int width) => url;

    public string ImageFocus(string url) => host.Media.Focus(url);

    public async Task<PluginImage?> LoadImageAsync(string path, int maxWidth, CancellationToken ct)
    {
        var bytes = await host.Media.ReadAsync(path, ct);
        return bytes is null ? null : Jpeg.Read(bytes);
    }
}

/// <summary>Reads the size of a JPEG (the only kind the stand-in hands over; it does not convert or scale).</summary>
static class Jpeg
{
    public static PluginImage? Read(byte[] b)
    {
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        int i = 2;
        while (i + 9 < b.Length)
        {
            if (b[i] != 0xFF) { i++; continue; }
            var marker = b[i + 1];
            var len = (b[i + 2] << 8) | b[i + 3];
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return new PluginImage((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6], b);
            i += 2 + len;
        }
        return null;
    }
}

/// <summary>Setting values: stored ones (data/settings.json), else the spec's default.</summary>
public sealed class HostSettings(PluginHost host) : IPluginSettings
{
    readonly Dictionary<string, string> _values = Load(host.DataPath("settings.json"));

    static Dictionary<string, string> Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new() : new();

    public string Get(string key)
    {
        lock (_values)
            if (_values.TryGetValue(key, out var v)) return v;
        return host.Registry.SettingSpecs.FirstOrDefault(s => s.Key == key)?.Default ?? "";
    }

    public bool GetBool(string key) => Get(key).Trim().ToLowerInvariant() is "1" or "true" or "on";

    public long GetInt(string key, long fallback) =>
        long.TryParse(Get(key).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    public void Set(IReadOnlyDictionary<string, string> values)
    {
        lock (_values)
        {
            foreach (var (k, v) in values) _values[k] = v;
            File.WriteAllText(host.DataPath("settings.json"), JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

/// <summary>Renders mail templates and writes each mail as a file into the outbox folder.</summary>
public sealed class HostMail(PluginHost host) : IPluginMail
{
    int _count;

    public async Task<MailResult> SendAsync(string templateKey, IReadOnlyList<string> recipients, IReadOnlyDictionary<string, string> values,
        IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, string>>>? lists = null, string? replyTo = null,
        CancellationToken ct = default)
    {
        if (!host.Registry.MailTemplates.TryGetValue(templateKey, out var spec)) return MailResult.Failed("unknown template " + templateKey);
        var to = recipients.Where(r => !string.IsNullOrWhiteSpace(r) && r.Contains('@')).ToList();
        if (to.Count == 0) return MailResult.Failed("no recipient");
        var subject = Templates.Render(spec.Subject, values, _ => true, encode: false, lists);
        var body = Templates.Render(spec.Body, values, _ => true, encode: false, lists);
        var text = new StringBuilder()
            .Append("Date: ").AppendLine(DateTime.UtcNow.ToString("R"))
            .Append("From: ").AppendLine(host.Options.MailFrom)
            .Append("To: ").AppendLine(string.Join(", ", to));
        if (!string.IsNullOrWhiteSpace(replyTo)) text.Append("Reply-To: ").AppendLine(replyTo);
        text.Append("Subject: ").AppendLine(subject.ReplaceLineEndings(" ")).Append("X-Template: ").AppendLine(templateKey)
            .AppendLine().Append(body);
        var dir = host.DataPath("outbox");
        Directory.CreateDirectory(dir);
        var name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _count):D4}-{templateKey}.eml";
        await File.WriteAllTextAsync(Path.Combine(dir, name), text.ToString(), ct);
        host.Log($"mail {templateKey} to {string.Join(", ", to)} -> outbox/{name}");
        return MailResult.Sent();
    }
}

/// <summary>Files of the plug-in under data/files.</summary>
public sealed class HostFiles(PluginHost host) : IPluginFiles
{
    string PathOf(string key)
    {
        var safe = Regex.Replace(key, @"[^A-Za-z0-9._-]", "_");
        if (safe.Length == 0 || safe.Trim('.').Length == 0) throw new ArgumentException("bad file key", nameof(key));
        var dir = host.DataPath("files");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, safe);
    }

    public async Task SaveAsync(string key, Stream content, CancellationToken ct = default)
    {
        await using var f = File.Create(PathOf(key));
        await content.CopyToAsync(f, ct);
    }

    public Task<Stream?> OpenAsync(string key, CancellationToken ct = default)
    {
        var p = PathOf(key);
        return Task.FromResult<Stream?>(File.Exists(p) ? File.OpenRead(p) : null);
    }

    public Task DeleteAsync(string key, CancellationToken ct = default)
    {
        var p = PathOf(key);
        if (File.Exists(p)) File.Delete(p);
        return Task.CompletedTask;
    }
}

/// <summary>The in-process event bus: emitted events reach every handler; collected ones return their answers.</summary>
sealed class HostEvents(PluginHost host, string locale) : IPluginEvents
{
    public async Task EmitAsync(string name, JsonNode payload, CancellationToken ct = default)
    {
        host.Log($"event {name} {payload.ToJsonString()}");
        var ctx = host.Background(locale);
        foreach (var h in host.Registry.Listeners.GetValueOrDefault(name) ?? [])
        {
            try { await h(ctx, payload.DeepClone()); }
            catch (Exception e) { host.Log($"event {name} handler failed: {e.Message}"); }
        }
        foreach (var h in host.Registry.Answerers.GetValueOrDefault(name) ?? [])
        {
            try { await h(ctx, payload.DeepClone(), ct); }
            catch (Exception e) { host.Log($"event {name} handler failed: {e.Message}"); }
        }
    }

    public async Task<IEnumerable<JsonNode?>> CollectAsync(string name, JsonNode payload, CancellationToken ct = default)
    {
        var ctx = host.Background(locale);
        var answers = new List<JsonNode?>();
        foreach (var h in host.Registry.Answerers.GetValueOrDefault(name) ?? [])
        {
            var a = await h(ctx, payload.DeepClone(), ct);
            if (a is not null) answers.Add(a);
        }
        return answers;
    }
}
