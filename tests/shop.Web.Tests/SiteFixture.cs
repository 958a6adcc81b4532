using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace shop.Web.Tests;

/// <summary>
/// The site at NorreRo/src/shop, started once per test run with its own start.sh (after "start.sh reset", so the
/// database holds the sample data only) and stopped when the run ends. Test classes join [Collection(SiteCollection.Name)].
/// </summary>
public sealed class SiteFixture
{
    static readonly Lazy<ShopSite> site = new(() => new ShopSite());

    /// <summary>Starts the site on first use; every fixture shares that one site.</summary>
    public SiteFixture() => _ = site.Value;

    public string SiteDir => site.Value.SiteDir;
    public Uri BaseAddress => site.Value.BaseAddress;

    /// <summary>A new browser: its own cookies (session, userCookie), following redirects.</summary>
    public Browser NewBrowser() => new(BaseAddress);
}

sealed class ShopSite
{
    public string SiteDir { get; }
    public Uri BaseAddress { get; }

    public ShopSite()
    {
        var dir = new DirectoryInfo(SourceDir());
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "EnterpriseApplications.sln"))) dir = dir.Parent;
        if (dir == null) throw new InvalidOperationException("repository root not found above " + SourceDir());
        SiteDir = Path.Combine(dir.FullName, "NorreRo", "src", "shop");
        Run("reset");
        var output = Run("");
        var address = Regex.Match(output, @"http://\S+").Value;
        BaseAddress = new Uri(new Uri(address), "/");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Run("stop");
    }

    static string SourceDir([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    string Run(string args)
    {
        var psi = new ProcessStartInfo("bash", $"start.sh {args}")
        {
            WorkingDirectory = SiteDir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
        };
        using var p = Process.Start(psi)!;
        p.StandardInput.Close();
        var stderr = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"start.sh {args} failed: {stdout}{stderr.Result}");
        return stdout;
    }
}

[CollectionDefinition(Name)]
public sealed class SiteCollection : ICollectionFixture<SiteFixture>
{
    public const string Name = "shop site";
}

/// <summary>A page as the browser got it: address after redirects, status and HTML.</summary>
public sealed record Page(Uri Address, HttpStatusCode Status, string Html)
{
    public bool Contains(string text) => Html.Contains(text);
}

/// <summary>
/// Posts forms as a browser does: every field of the page's form with its current value (hidden fields such as
/// __VIEWSTATE and __EVENTVALIDATION included), the values the test types, and the button clicked or the
/// __EVENTTARGET of a LinkButton.
/// </summary>
public sealed class Browser
{
    readonly HttpClient http;
    public CookieContainer Cookies { get; } = new();

    public Browser(Uri baseAddress)
    {
        http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = true }) { BaseAddress = baseAddress };
    }

    public async Task<Page> Get(string path) => await Read(await http.GetAsync(path));

    /// <summary>Clicks a submit button (name=value) or an image button (name.x/name.y) on the page.</summary>
    public Task<Page> Click(Page page, string button, Dictionary<string, string>? typed = null, bool image = false)
    {
        var fields = FormFields(page.Html);
        foreach (var kv in typed ?? new()) fields[kv.Key] = kv.Value;
        if (image) { fields[button + ".x"] = "5"; fields[button + ".y"] = "5"; }
        else fields[button] = Regex.Match(page.Html, $"name=\"{Regex.Escape(button)}\"[^>]*value=\"([^\"]*)\"").Groups[1].Value;
        return Post(page, fields);
    }

    /// <summary>A LinkButton's postback: __doPostBack('target','').</summary>
    public Task<Page> PostBack(Page page, string target, Dictionary<string, string>? typed = null)
    {
        var fields = FormFields(page.Html);
        foreach (var kv in typed ?? new()) fields[kv.Key] = kv.Value;
        fields["__EVENTTARGET"] = target;
        fields["__EVENTARGUMENT"] = "";
        return Post(page, fields);
    }

    public async Task<Page> PostMultipart(Page page, string button, string fileField, string fileName, byte[] content)
    {
        var form = new MultipartFormDataContent();
        foreach (var kv in FormFields(page.Html)) form.Add(new StringContent(kv.Value), kv.Key);
        form.Add(new StringContent("上传"), button);
        form.Add(new ByteArrayContent(content), fileField, fileName);
        return await Read(await http.PostAsync(page.Address, form));
    }

    async Task<Page> Post(Page page, Dictionary<string, string> fields) =>
        await Read(await http.PostAsync(page.Address, new FormUrlEncodedContent(fields)));

    static async Task<Page> Read(HttpResponseMessage r) =>
        new(r.RequestMessage!.RequestUri!, r.StatusCode, await r.Content.ReadAsStringAsync());

    /// <summary>The fields a browser sends by default: inputs (not buttons), checked boxes, selected options, text areas.</summary>
    public static Dictionary<string, string> FormFields(string html)
    {
        var fields = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(html, @"<input\b[^>]*>", RegexOptions.IgnoreCase))
        {
            var tag = m.Value;
            var name = Attr(tag, "name");
            if (name == null) continue;
            var type = (Attr(tag, "type") ?? "text").ToLowerInvariant();
            if (type is "submit" or "image" or "button" or "file" or "reset") continue;
            if (type is "checkbox" or "radio" && !tag.Contains("checked")) continue;
            fields[name] = WebUtility.HtmlDecode(Attr(tag, "value") ?? (type is "checkbox" or "radio" ? "on" : ""));
        }
        foreach (Match m in Regex.Matches(html, @"<select\b[^>]*>(.*?)</select>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
        {
            var name = Attr(m.Value, "name");
            if (name == null) continue;
            var options = Regex.Matches(m.Groups[1].Value, @"<option\b([^>]*)>([^<]*)", RegexOptions.IgnoreCase);
            var chosen = options.FirstOrDefault(o => o.Groups[1].Value.Contains("selected")) ?? options.FirstOrDefault();
            if (chosen != null) fields[name] = WebUtility.HtmlDecode(Attr(chosen.Value, "value") ?? chosen.Groups[2].Value);
        }
        foreach (Match m in Regex.Matches(html, @"<textarea\b[^>]*>(.*?)</textarea>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
        {
            var name = Attr(m.Value, "name");
            if (name != null) fields[name] = WebUtility.HtmlDecode(m.Groups[1].Value);
        }
        return fields;
    }

    static string? Attr(string tag, string name)
    {
        var m = Regex.Match(tag, $@"\b{name}\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
        return m.Success ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) : null;
    }
}
