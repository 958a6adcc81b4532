// Stands in for the NorreRo host: turns HTTP requests into plug-in calls (public routes with their options, member
// sign-in at /anmelden, the admin under /admin/p/<plugin>/, the REST API, operations, sitemap, media, site search)
// and the plug-in's results into responses, inside a plain HTML shell.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using NorreRo.Plugin;

namespace NorreRo.Host;

public sealed partial class WebFront(PluginHost host)
{
    const string AfCookie = "nr_af", AfField = "__af", FlashCookie = "nr_flash", AdminCookie = "nr_admin";
    readonly ConcurrentDictionary<string, bool> _adminSessions = new();
    readonly ConcurrentDictionary<string, Queue<DateTime>> _posts = new();
    Registry R => host.Registry;

    static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>Per request: locale, visitor, antiforgery token and the parsed request.</summary>
    sealed class Call
    {
        public required HttpContext Http { get; init; }
        public required string Path { get; init; }
        public required string Locale { get; init; }
        public required string Af { get; init; }
        public required RequestData Request { get; init; }
        public PluginMember? Member { get; init; }
        public bool Admin { get; init; }
    }

    public async Task DispatchAsync(HttpContext http)
    {
        var ct = http.RequestAborted;
        var path = http.Request.Path.Value ?? "/";
        var locale = host.Options.Locale;
        foreach (var lang in R.StringsByLang.Keys)
        {
            if (string.Equals(lang, host.Options.Locale, StringComparison.OrdinalIgnoreCase)) continue;
            var prefix = "/" + lang;
            if (path.Equals(prefix, StringComparison.OrdinalIgnoreCase) || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
            {
                locale = lang;
                path = path.Length == prefix.Length ? "/" : path[prefix.Length..];
                break;
            }
        }
        if (path.Length > 1) path = path.TrimEnd('/');

        var af = http.Request.Cookies[AfCookie];
        if (string.IsNullOrEmpty(af))
        {
            af = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            http.Response.Cookies.Append(AfCookie, af, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax, Path = "/" });
        }
        var call = new Call
        {
            Http = http, Path = path, Locale = locale, Af = af,
            Request = await ReadRequestAsync(http, path, ct),
            Member = host.Members.FromSession(http.Request.Cookies[MemberStore.Cookie]),
            Admin = http.Request.Cookies[AdminCookie] is { } a && _adminSessions.ContainsKey(a),
        };

        try
        {
            if (path == "/") await HomeAsync(call);
            else if (path == "/sitemap.xml") await SitemapAsync(call);
            else if (path.StartsWith("/media/", StringComparison.Ordinal)) await MediaAsync(call);
            else if (path == "/anmelden" || path.StartsWith("/anmelden/", StringComparison.Ordinal)) await MemberPagesAsync(call);
            else if (path == "/suche") await SearchAsync(call);
            else if (path == "/admin" || path.StartsWith("/admin/", StringComparison.Ordinal)) await AdminAsync(call);
            else if (path.StartsWith($"/api/plugin/{host.PluginName}/", StringComparison.Ordinal)) await ApiAsync(call);
            else await PublicAsync(call);
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            host.Log($"{http.Request.Method} {http.Request.Path} failed: {e}");
            if (!http.Response.HasStarted)
            {
                http.Response.Clear();
                await ShellAsync(call, "Error", $"<h1>500</h1><pre>{E(e.GetType().Name + ": " + e.Message)}</pre>", 500);
            }
        }
    }

    // ------------------------------------------------------------ request

    static async Task<RequestData> ReadRequestAsync(HttpContext http, string path, CancellationToken ct)
    {
        var req = http.Request;
        req.EnableBuffering();
        using var ms = new MemoryStream();
        await req.Body.CopyToAsync(ms, ct);
        req.Body.Position = 0;
        var form = new Dictionary<string, string>();
        var files = new Dictionary<string, UploadedFile>();
        if (req.HasFormContentType)
        {
            var f = await req.ReadFormAsync(ct);
            foreach (var kv in f) form[kv.Key] = string.Join(",", kv.Value.ToArray());
            foreach (var file in f.Files)
            {
                using var fs = new MemoryStream();
                await file.CopyToAsync(fs, ct);
                files[file.Name] = new UploadedFile(file.FileName, file.ContentType, fs.ToArray());
            }
        }
        return new RequestData
        {
            Method = req.Method == "HEAD" ? "GET" : req.Method,
            Path = path,
            Form = form,
            Files = files,
            QueryValues = req.Query.ToDictionary(q => q.Key, q => string.Join(",", q.Value.ToArray())),
            Headers = req.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase),
            Cookies = req.Cookies.ToDictionary(c => c.Key, c => c.Value),
            Body = ms.ToArray(),
            ClientIp = http.Connection.RemoteIpAddress?.ToString() ?? "",
        };
    }

    static RequestData With(RequestData r, IReadOnlyDictionary<string, string> route, string apiCaller = "") => new()
    {
        Method = r.Method, Path = r.Path, Form = r.Form, Files = r.Files, QueryValues = r.QueryValues, Headers = r.Headers,
        Cookies = r.Cookies, Body = r.Body, ClientIp = r.ClientIp, RouteValues = route, ApiCaller = apiCaller,
    };

    /// <summary>Matches "/shop/{slug}"-style patterns segment by segment; null when the path does not fit.</summary>
    public static Dictionary<string, string>? Match(string pattern, string path)
    {
        var ps = pattern.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var xs = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (ps.Length != xs.Length) return null;
        var values = new Dictionary<string, string>();
        for (int i = 0; i < ps.Length; i++)
        {
            if (ps[i].StartsWith('{') && ps[i].EndsWith('}')) values[ps[i][1..^1]] = Uri.UnescapeDataString(xs[i]);
            else if (!string.Equals(ps[i], xs[i], StringComparison.OrdinalIgnoreCase)) return null;
        }
        return values;
    }

    HostContext Context(Call c, RequestData? request = null, bool admin = false) =>
        new(host, request ?? c.Request, c.Locale, c.Member, admin ? new PluginUser(true, "admin") : PluginUser.Nobody, c.Http,
            $"<input type=\"hidden\" name=\"{AfField}\" value=\"{c.Af}\">");

    bool AntiforgeryOk(Call c) =>
        c.Request.Form.TryGetValue(AfField, out var sent) && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(sent), Encoding.ASCII.GetBytes(c.Af));

    bool PostAllowed(Call c, string key, int perMinute)
    {
        var q = _posts.GetOrAdd(c.Request.ClientIp + " " + key, _ => new Queue<DateTime>());
        lock (q)
        {
            var now = DateTime.UtcNow;
            while (q.Count > 0 && now - q.Peek() > TimeSpan.FromMinutes(1)) q.Dequeue();
            if (q.Count >= perMinute) return false;
            q.Enqueue(now);
            return true;
        }
    }

    // ------------------------------------------------------------ public routes

    async Task PublicAsync(Call c)
    {
        foreach (var route in R.Routes)
        {
            var values = Match(route.Pattern, c.Path);
            if (values is null) continue;
            var o = route.Options;
            var post = c.Request.IsPost;
            if (c.Request.Method is not ("GET" or "POST") || post && !o.Methods.HasFlag(PluginMethod.Post)
                || !post && !o.Methods.HasFlag(PluginMethod.Get))
            {
                await PlainAsync(c, 405, "Method not allowed");
                return;
            }
            if (o.RequireMember && c.Member is null)
            {
                c.Http.Response.Redirect("/anmelden?returnUrl=" + Uri.EscapeDataString(c.Http.Request.Path + c.Http.Request.QueryString));
                return;
            }
            if (post && !o.Webhook)
            {
                if (o.Antiforgery && !AntiforgeryOk(c)) { await PlainAsync(c, 400, "The form has expired; please reload the page."); return; }
                if (o.PostsPerMinute > 0 && !PostAllowed(c, route.Pattern, o.PostsPerMinute)) { await PlainAsync(c, 429, "Too many requests"); return; }
            }
            // A signed-in admin is the admin on the shop pages too (invoices, order views, inactive products).
            var result = await route.Handler(Context(c, With(c.Request, values), admin: c.Admin), c.Http.RequestAborted);
            await WriteAsync(c, result, admin: false);
            return;
        }
        await ShellAsync(c, "404", "<h1>404</h1><p>Not found.</p>", 404);
    }

    async Task PlainAsync(Call c, int status, string text)
    {
        c.Http.Response.StatusCode = status;
        c.Http.Response.ContentType = "text/plain; charset=utf-8";
        await c.Http.Response.WriteAsync(text);
    }

    async Task WriteAsync(Call c, PluginResult r, bool admin, AdminPageReg? page = null)
    {
        var res = c.Http.Response;
        foreach (var (name, value) in r.Headers) res.Headers.Append(name, value);
        foreach (var k in r.Cookies)
            res.Cookies.Append(k.Name, k.Value ?? "", new CookieOptions { Path = "/", HttpOnly = true, SameSite = SameSiteMode.Lax, MaxAge = k.MaxAge });
        switch (r.Kind)
        {
            case PluginResultKind.AdminPage:
                // A tree that starts with its own page head shows the title there.
                var head = r.Ui is UiPageHead || r.Ui is UiStack { Children: [UiPageHead, ..] };
                await AdminShellAsync(c, r.Title ?? "", UiRender.Html(r.Ui, Context(c).Antiforgery), page, r.StatusCode, heading: !head);
                break;
            case PluginResultKind.Page:
                await ShellAsync(c, r.Title ?? "", r.Body ?? "", r.StatusCode, r.Description, r.Meta);
                break;
            case PluginResultKind.Redirect:
                if (r.Message is { Length: > 0 })
                    res.Cookies.Append(FlashCookie, Uri.EscapeDataString((r.Error ? "!" : "") + r.Message), new CookieOptions { Path = "/" });
                res.StatusCode = r.StatusCode;
                res.Headers.Location = r.Url ?? "/";
                break;
            case PluginResultKind.Json:
                res.StatusCode = r.StatusCode;
                res.ContentType = r.ContentType ?? "application/json; charset=utf-8";
                await res.WriteAsync(r.JsonBody?.ToJsonString() ?? "null");
                break;
            case PluginResultKind.NotFound:
                if (admin) await AdminShellAsync(c, "404", "<p>Not found.</p>", page, 404);
                else await ShellAsync(c, "404", "<h1>404</h1><p>Not found.</p>", 404);
                break;
            case PluginResultKind.Status:
                res.StatusCode = r.StatusCode;
                if (r.Body is { Length: > 0 }) await res.WriteAsync(r.Body);
                break;
            case PluginResultKind.File:
                res.StatusCode = r.StatusCode;
                res.ContentType = r.ContentType ?? "application/octet-stream";
                if (r.FileName is { Length: > 0 })
                    res.Headers.ContentDisposition = new System.Net.Mime.ContentDisposition { FileName = r.FileName }.ToString();
                if (r.Bytes is not null) await res.Body.WriteAsync(r.Bytes);
                if (r.Stream is not null) await using (r.Stream) await r.Stream.CopyToAsync(res.Body);
                break;
            default: // Fragment, Html, Text
                res.StatusCode = r.StatusCode;
                res.ContentType = r.ContentType ?? "text/html; charset=utf-8";
                await res.WriteAsync(r.Body ?? "");
                break;
        }
    }

    string? TakeFlash(Call c, out bool error)
    {
        error = false;
        var raw = c.Http.Request.Cookies[FlashCookie];
        if (string.IsNullOrEmpty(raw)) return null;
        c.Http.Response.Cookies.Delete(FlashCookie, new CookieOptions { Path = "/" });
        var text = Uri.UnescapeDataString(raw);
        error = text.StartsWith('!');
        return error ? text[1..] : text;
    }

    /// <summary>The site shell: title and meta, the menu elements in header, toolbar and footer, a flash message, the page.</summary>
    async Task ShellAsync(Call c, string title, string body, int status, string? description = null,
        IReadOnlyList<KeyValuePair<string, string>>? meta = null)
    {
        var ctx = Context(c);
        var sb = new StringBuilder("<!doctype html>\n<html lang=\"").Append(E(c.Locale)).Append("\"><head><meta charset=\"utf-8\">")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>")
            .Append(E(title.Length > 0 ? title + " – " + host.Options.SiteName : host.Options.SiteName)).Append("</title>");
        if (description is { Length: > 0 }) sb.Append("<meta name=\"description\" content=\"").Append(E(description)).Append("\">");
        foreach (var (name, content) in meta ?? [])
            sb.Append(name.StartsWith("og:") ? "<meta property=\"" : "<meta name=\"").Append(E(name)).Append("\" content=\"").Append(E(content)).Append("\">");
        sb.Append("</head><body><header><a href=\"").Append(E(ctx.Site.LocalePrefix(c.Locale))).Append("/\"><b>").Append(E(host.Options.SiteName)).Append("</b></a> ");
        sb.Append(await MenuAsync(ctx, "header")).Append(' ').Append(await MenuAsync(ctx, "toolbar"));
        sb.Append(" <small>").Append(c.Member is null ? "<a href=\"/anmelden\">Anmelden</a>" : $"<a href=\"/anmelden/konto\">{E(c.Member.Email)}</a>")
            .Append(" · <a href=\"/suche\">Suche</a>");
        foreach (var lang in ctx.Site.Locales)
            sb.Append(" · <a href=\"").Append(E(ctx.Site.LocalePrefix(lang))).Append(E(c.Path == "/" ? "/" : c.Path)).Append("\">").Append(E(lang)).Append("</a>");
        sb.Append("</small></header><hr><main>");
        if (TakeFlash(c, out var error) is { } flash) sb.Append("<p><b>").Append(error ? "Error: " : "").Append(E(flash)).Append("</b></p>");
        sb.Append(body).Append("</main><hr><footer>").Append(await MenuAsync(ctx, "footer")).Append("</footer></body></html>");
        c.Http.Response.StatusCode = status;
        c.Http.Response.ContentType = "text/html; charset=utf-8";
        await c.Http.Response.WriteAsync(sb.ToString());
    }

    async Task<string> MenuAsync(HostContext ctx, string menu)
    {
        var sb = new StringBuilder();
        foreach (var m in R.MenuElements.Where(m => m.Spec.DefaultMenu == menu))
        {
            var entry = await m.Render(ctx, ctx.Http?.RequestAborted ?? default);
            if (entry is not null) sb.Append("<span>").Append(Entry(entry)).Append("</span> ");
        }
        return sb.ToString();
    }

    static string Entry(MenuEntry e)
    {
        var sb = new StringBuilder();
        if (e.Html is { Length: > 0 }) sb.Append(e.Html);
        else sb.Append("<a href=\"").Append(E(e.Url)).Append("\">").Append(E(e.Label)).Append("</a>");
        if (e.Badge is { Length: > 0 }) sb.Append(" (").Append(E(e.Badge)).Append(')');
        if (e.Children.Count > 0) sb.Append("<ul>").Append(string.Concat(e.Children.Select(ch => "<li>" + Entry(ch) + "</li>"))).Append("</ul>");
        return sb.ToString();
    }

    async Task HomeAsync(Call c)
    {
        var ctx = Context(c);
        var sb = new StringBuilder("<h1>").Append(E(host.Options.SiteName)).Append("</h1><ul>");
        foreach (var r in R.Routes.Where(r => !r.Pattern.Contains('{') && !r.Options.Webhook && !r.Options.RequireMember))
            sb.Append("<li><a href=\"").Append(E(ctx.Site.LocalePrefix(c.Locale) + r.Pattern)).Append("\">").Append(E(r.Pattern)).Append("</a></li>");
        sb.Append("<li><a href=\"/anmelden\">/anmelden</a></li><li><a href=\"/admin\">/admin</a></li><li><a href=\"/sitemap.xml\">/sitemap.xml</a></li></ul>");
        await ShellAsync(c, "", sb.ToString(), 200);
    }

    // ------------------------------------------------------------ sitemap, media, search

    async Task SitemapAsync(Call c)
    {
        var ctx = Context(c);
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\n");
        foreach (var source in R.SitemapSources)
            foreach (var entry in await source(ctx, c.Http.RequestAborted))
            {
                sb.Append("<url><loc>").Append(E(ctx.Site.Origin + entry.Url)).Append("</loc>");
                if (entry.LastModified is { } m) sb.Append("<lastmod>").Append(m.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append("</lastmod>");
                sb.Append("</url>\n");
            }
        sb.Append("</urlset>\n");
        c.Http.Response.ContentType = "application/xml; charset=utf-8";
        await c.Http.Response.WriteAsync(sb.ToString());
    }

    async Task MediaAsync(Call c)
    {
        var bytes = await host.Media.ReadAsync(c.Path, c.Http.RequestAborted);
        if (bytes is null) { await ShellAsync(c, "404", "<h1>404</h1>", 404); return; }
        var ext = System.IO.Path.GetExtension(MediaLibrary.NameOf(c.Path) ?? "").ToLowerInvariant();
        c.Http.Response.ContentType = ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp",
            ".svg" => "image/svg+xml", ".pdf" => "application/pdf", _ => "application/octet-stream",
        };
        await c.Http.Response.Body.WriteAsync(bytes);
    }

    async Task SearchAsync(Call c)
    {
        var q = c.Request.Q("q").Trim();
        var sb = new StringBuilder("<h1>Suche</h1><form method=\"get\"><input type=\"search\" name=\"q\" value=\"").Append(E(q)).Append("\"> <button>Suchen</button></form>");
        if (q.Length > 0)
        {
            var ctx = Context(c);
            var answers = await ctx.Events.CollectAsync("site.search", new JsonObject { ["q"] = q, ["max"] = 10 }, c.Http.RequestAborted);
            var items = answers.SelectMany(a => a?["items"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            sb.Append("<p>").Append(items.Count).Append(" Treffer</p><ol>");
            foreach (var i in items)
                sb.Append("<li><a href=\"").Append(E(i["url"]?.ToString())).Append("\">").Append(E(i["title"]?.ToString())).Append("</a> <small>")
                    .Append(E(i["kind"]?.ToString())).Append("</small><br>").Append(E(i["text"]?.ToString())).Append("</li>");
            sb.Append("</ol>");
        }
        await ShellAsync(c, "Suche", sb.ToString(), 200);
    }

    // ------------------------------------------------------------ members

    static string LocalUrl(string? url, string fallback) =>
        url is { Length: > 0 } && url.StartsWith('/') && !url.StartsWith("//") && !url.StartsWith("/\\") ? url : fallback;

    async Task MemberPagesAsync(Call c)
    {
        var ctx = Context(c);
        var req = c.Request;
        var ct = c.Http.RequestAborted;
        var returnUrl = LocalUrl(req.F("returnUrl") is { Length: > 0 } f ? f : req.Q("returnUrl"), "/konto");
        if (req.IsPost && !AntiforgeryOk(c)) { await PlainAsync(c, 400, "The form has expired; please reload the page."); return; }

        if (c.Path == "/anmelden" && string.Equals(req.Q("handler"), "Logout", StringComparison.OrdinalIgnoreCase))
        {
            await ctx.Members.SignOutAsync(ct);
            c.Http.Response.Redirect(LocalUrl(req.F("returnUrl") is { Length: > 0 } r ? r : req.Q("returnUrl"), "/"));
            return;
        }
        string? error = null;
        switch (c.Path)
        {
            case "/anmelden":
                if (req.IsPost)
                {
                    var account = host.Members.Check(req.F("email"), req.F("password"));
                    if (account is not null)
                    {
                        await ctx.Members.SignInAsync(account, req.F("remember") == "1", ct);
                        c.Http.Response.Redirect(returnUrl);
                        return;
                    }
                    error = "E-Mail oder Passwort stimmt nicht.";
                }
                await ShellAsync(c, "Anmelden", Err(error) + "<h1>Anmelden</h1><form method=\"post\">" + ctx.Antiforgery
                    + $"<input type=\"hidden\" name=\"returnUrl\" value=\"{E(returnUrl)}\">"
                    + $"<p><label>E-Mail<br><input type=\"email\" name=\"email\" value=\"{E(req.F("email"))}\" required></label></p>"
                    + "<p><label>Passwort<br><input type=\"password\" name=\"password\" required></label></p>"
                    + "<p><label><input type=\"checkbox\" name=\"remember\" value=\"1\"> angemeldet bleiben</label></p>"
                    + "<p><button type=\"submit\">Anmelden</button></p></form>"
                    + $"<p><a href=\"/anmelden/registrieren?returnUrl={Uri.EscapeDataString(returnUrl)}\">Konto anlegen</a></p>", 200);
                return;
            case "/anmelden/registrieren":
                if (req.IsPost)
                {
                    var r = await ctx.Members.CreateAsync(req.F("email"), req.F("password"), req.F("name"), ct);
                    if (r.Account is not null)
                    {
                        await ctx.Members.SignInAsync(r.Account, false, ct);
                        c.Http.Response.Redirect(returnUrl);
                        return;
                    }
                    error = r.Status switch
                    {
                        MemberCreateStatus.EmailTaken => "Für diese E-Mail gibt es schon ein Konto.",
                        MemberCreateStatus.InvalidEmail => "Die E-Mail-Adresse ist ungültig.",
                        MemberCreateStatus.InvalidPassword => "Das Passwort braucht mindestens 8 Zeichen.",
                        _ => "Das Konto konnte nicht angelegt werden.",
                    };
                }
                await ShellAsync(c, "Konto anlegen", Err(error) + "<h1>Konto anlegen</h1><form method=\"post\">" + ctx.Antiforgery
                    + $"<input type=\"hidden\" name=\"returnUrl\" value=\"{E(returnUrl)}\">"
                    + $"<p><label>Name<br><input name=\"name\" value=\"{E(req.F("name"))}\"></label></p>"
                    + $"<p><label>E-Mail<br><input type=\"email\" name=\"email\" value=\"{E(req.F("email"))}\" required></label></p>"
                    + "<p><label>Passwort (mindestens 8 Zeichen)<br><input type=\"password\" name=\"password\" required></label></p>"
                    + "<p><button type=\"submit\">Konto anlegen</button></p></form>", 200);
                return;
            case "/anmelden/konto":
            case "/anmelden/export":
                if (c.Member is null) { c.Http.Response.Redirect("/anmelden?returnUrl=" + Uri.EscapeDataString(c.Path)); return; }
                break;
            default:
                await ShellAsync(c, "404", "<h1>404</h1>", 404);
                return;
        }

        var me = c.Member;
        var payload = new JsonObject { ["id"] = me.Id, ["email"] = me.Email };
        if (c.Path == "/anmelden/export")
        {
            var account = host.Members.Find(me.Id)!;
            var export = new JsonObject
            {
                ["account"] = new JsonObject
                {
                    ["id"] = account.Id, ["email"] = account.Email, ["name"] = account.DisplayName,
                    ["created"] = account.CreatedUtc.ToString("O", CultureInfo.InvariantCulture),
                },
                ["plugins"] = new JsonArray((await ctx.Events.CollectAsync("host.member.export", payload, ct)).Select(a => a?.DeepClone()).ToArray()),
            };
            await WriteAsync(c, PluginResult.File(Encoding.UTF8.GetBytes(export.ToJsonString(new() { WriteIndented = true })),
                "application/json", "meine-daten.json"), admin: false);
            return;
        }
        string? done = null;
        if (req.IsPost && req.Action == "password")
        {
            if (await ctx.Members.ChangePasswordAsync(me.Id, req.F("current"), req.F("password"), ct)) done = "Das Passwort ist geändert.";
            else error = "Das Passwort wurde nicht geändert (aktuelles Passwort falsch oder neues zu kurz).";
        }
        else if (req.IsPost && req.Action == "delete")
        {
            if (host.Members.Check(me.Email, req.F("current")) is null) error = "Das Passwort stimmt nicht.";
            else
            {
                await ctx.Members.DeleteAsync(me.Id, ct);
                await ctx.Members.SignOutAsync(ct);
                c.Http.Response.Redirect("/");
                return;
            }
        }
        var data = await ctx.Events.CollectAsync("member.data", new JsonObject { ["member_id"] = me.Id }, ct);
        var sb = new StringBuilder(Err(error)).Append(done is null ? "" : $"<p><b>{E(done)}</b></p>")
            .Append("<h1>Mein Zugang</h1><p>").Append(E(me.DisplayName)).Append(" &lt;").Append(E(me.Email)).Append("&gt;</p>")
            .Append("<p><a href=\"/konto\">Mein Konto im Shop</a> · <a href=\"/anmelden/export\">Meine Daten herunterladen</a></p>")
            .Append("<form method=\"post\" action=\"/anmelden?handler=Logout\">").Append(ctx.Antiforgery).Append("<button>Abmelden</button></form>")
            .Append("<h2>Passwort ändern</h2><form method=\"post\">").Append(ctx.Antiforgery)
            .Append("<input type=\"hidden\" name=\"action\" value=\"password\"><p><label>Aktuelles Passwort<br><input type=\"password\" name=\"current\" required></label></p>")
            .Append("<p><label>Neues Passwort<br><input type=\"password\" name=\"password\" required></label></p><p><button>Ändern</button></p></form>")
            .Append("<h2>Konto löschen</h2><form method=\"post\" onsubmit=\"return confirm('Konto löschen?')\">").Append(ctx.Antiforgery)
            .Append("<input type=\"hidden\" name=\"action\" value=\"delete\"><p><label>Passwort<br><input type=\"password\" name=\"current\" required></label></p><p><button>Konto löschen</button></p></form>");
        if (data.Any())
        {
            sb.Append("<h2>Daten der Erweiterungen</h2>");
            foreach (var d in data) sb.Append("<pre>").Append(E(d?.ToJsonString(new() { WriteIndented = true }))).Append("</pre>");
        }
        await ShellAsync(c, "Mein Zugang", sb.ToString(), 200);
    }

    static string Err(string? error) => error is null ? "" : $"<p><b>Error: {E(error)}</b></p>";

    // ------------------------------------------------------------ REST API and operations

    async Task ApiAsync(Call c)
    {
        var root = $"/api/plugin/{host.PluginName}/";
        var rest = c.Path[root.Length..];
        var auth = c.Request.Header("Authorization");
        var key = c.Request.Header("X-Api-Key") is { Length: > 0 } k ? k
            : auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
        var caller = key.Length == 0 ? null : ApiCaller(key);
        if (caller is null)
        {
            await WriteAsync(c, PluginResult.Json(new JsonObject { ["error"] = "missing or wrong API key" }, 401), admin: false);
            return;
        }
        var ctx = Context(c);
        var ct = c.Http.RequestAborted;
        if (rest == "ops" || rest.StartsWith("ops/", StringComparison.Ordinal))
        {
            if (rest == "ops")
            {
                var list = new JsonArray(R.Operations.Values.Select(o => (JsonNode)new JsonObject
                {
                    ["name"] = o.Spec.Name, ["description"] = o.Spec.Description, ["args"] = o.Spec.ArgsTemplate,
                    ["destructive"] = o.Spec.Destructive, ["undo"] = o.Spec.Undo, ["writes"] = o.Spec.Writes, ["system"] = o.Spec.System,
                }).ToArray());
                await WriteAsync(c, PluginResult.Json(list), admin: false);
                return;
            }
            if (!Enum.GetValues<ApiAccess>().All(caller.Value.Access.Contains))
            {
                await WriteAsync(c, PluginResult.Json(new JsonObject { ["error"] = "operations need a key with every access" }, 403), admin: false);
                return;
            }
            var name = Uri.UnescapeDataString(rest["ops/".Length..]);
            if (!R.Operations.TryGetValue(name, out var op))
            {
                await WriteAsync(c, PluginResult.Json(new JsonObject { ["error"] = "unknown operation " + name }, 404), admin: false);
                return;
            }
            if (!c.Request.IsPost) { await WriteAsync(c, PluginResult.Json(new JsonObject { ["error"] = "POST the JSON arguments" }, 405), admin: false); return; }
            var args = c.Request.Json() ?? new JsonObject();
            JsonNode? result;
            try { result = await op.Handler(Context(c, With(c.Request, new Dictionary<string, string>(), "api")), args, ct); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // An operation throws on arguments it cannot take (not an object and the like): the caller gets the reason.
                host.Log($"operation {name} failed: {e}");
                await WriteAsync(c, PluginResult.Json(new JsonObject { ["operation"] = name, ["error"] = e.Message }, 400), admin: false);
                return;
            }
            await WriteAsync(c, PluginResult.Json(new JsonObject { ["operation"] = name, ["result"] = result?.DeepClone() }), admin: false);
            return;
        }
        if (rest == "v1")
        {
            var docs = new JsonArray(R.Apis.Select(a => (JsonNode)new JsonObject
            {
                ["method"] = a.Method, ["path"] = root + "v1/" + a.Path, ["access"] = a.Options.Access.ToString(),
                ["summary"] = a.Options.Summary, ["example"] = a.Options.Example,
            }).ToArray());
            await WriteAsync(c, PluginResult.Json(docs), admin: false);
            return;
        }
        if (rest.StartsWith("v1/", StringComparison.Ordinal))
        {
            var sub = rest[3..];
            var method = c.Http.Request.Method == "HEAD" ? "GET" : c.Http.Request.Method;
            foreach (var api in R.Apis)
            {
                if (api.Method != method) continue;
                var values = Match(api.Path, sub);
                if (values is null) continue;
                if (!caller.Value.Access.Contains(api.Options.Access))
                {
                    await WriteAsync(c, PluginResult.Json(new JsonObject { ["error"] = $"this key lacks {api.Options.Access} access" }, 403), admin: false);
                    return;
                }
                var result = await api.Handler(Context(c, With(c.Request, values, caller.Value.Name)), ct);
                await WriteAsync(c, result, admin: false);
                return;
            }
        }
        await WriteAsync(c, PluginResult.Json(new JsonObject { ["error"] = "no such API route" }, 404), admin: false);
    }

    /// <summary>Who a key belongs to: the host's ApiKey ("api-key", every access) or a named key of ApiKeys with its access.</summary>
    (string Name, ApiAccess[] Access)? ApiCaller(string key)
    {
        static bool Same(string a, string b) => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
        if (Same(key, host.Options.ApiKey)) return ("api-key", Enum.GetValues<ApiAccess>());
        foreach (var (name, k) in host.Options.ApiKeys)
            if (k.Key.Length > 0 && Same(key, k.Key)) return (name, k.Access);
        return null;
    }

    // ------------------------------------------------------------ admin

    async Task AdminAsync(Call c)
    {
        var req = c.Request;
        var ct = c.Http.RequestAborted;
        if (c.Path == "/admin/login")
        {
            string? error = null;
            if (req.IsPost)
            {
                if (!AntiforgeryOk(c)) { await PlainAsync(c, 400, "The form has expired; please reload the page."); return; }
                if (CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(req.F("password")), Encoding.UTF8.GetBytes(host.Options.AdminPassword)))
                {
                    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                    _adminSessions[token] = true;
                    c.Http.Response.Cookies.Append(AdminCookie, token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax, Path = "/" });
                    c.Http.Response.Redirect(LocalUrl(req.F("returnUrl"), "/admin"));
                    return;
                }
                error = "Wrong password.";
            }
            await ShellAsync(c, "Admin", Err(error) + "<h1>Admin sign-in</h1><form method=\"post\">" + Context(c).Antiforgery
                + $"<input type=\"hidden\" name=\"returnUrl\" value=\"{E(LocalUrl(req.Q("returnUrl"), "/admin"))}\">"
                + "<p><label>Password<br><input type=\"password\" name=\"password\" autofocus></label></p><p><button>Sign in</button></p></form>", 200);
            return;
        }
        if (!c.Admin)
        {
            c.Http.Response.Redirect("/admin/login?returnUrl=" + Uri.EscapeDataString(c.Http.Request.Path + c.Http.Request.QueryString));
            return;
        }
        if (req.IsPost && !AntiforgeryOk(c)) { await PlainAsync(c, 400, "The form has expired; please reload the page."); return; }
        if (c.Path == "/admin/logout")
        {
            if (c.Http.Request.Cookies[AdminCookie] is { } t) _adminSessions.TryRemove(t, out _);
            c.Http.Response.Cookies.Delete(AdminCookie, new CookieOptions { Path = "/" });
            c.Http.Response.Redirect("/");
            return;
        }
        if (c.Path == "/admin") { await AdminHomeAsync(c); return; }
        if (c.Path == "/admin/media") { await AdminMediaAsync(c); return; }
        if (c.Path == "/admin/outbox") { await AdminOutboxAsync(c); return; }
        if (c.Path == "/admin/site") { await AdminSiteAsync(c); return; }
        var root = $"/admin/p/{host.PluginName}";
        if (c.Path == root) { c.Http.Response.Redirect(root + "/" + (R.Sections.FirstOrDefault()?.Pages.FirstOrDefault()?.Path ?? "_settings")); return; }
        if (c.Path.StartsWith(root + "/", StringComparison.Ordinal))
        {
            var sub = c.Path[(root.Length + 1)..];
            if (sub == "_settings") { await SettingsPageAsync(c); return; }
            foreach (var section in R.Sections)
                foreach (var page in section.Pages)
                {
                    var values = Match(page.Path, sub);
                    if (values is null) continue;
                    var ctx = Context(c, With(req, values), admin: true);
                    await WriteAsync(c, await page.Handler(ctx, ct), admin: true, page);
                    return;
                }
        }
        await AdminShellAsync(c, "404", "<p>Not found.</p>", null, 404);
    }

    /// <summary>The admin shell: the host's links, the plug-in's sections with badge and links, the page's tabs, a flash message.</summary>
    async Task AdminShellAsync(Call c, string title, string body, AdminPageReg? page, int status, bool heading = true)
    {
        var ctx = Context(c, admin: true);
        var ct = c.Http.RequestAborted;
        var root = $"/admin/p/{host.PluginName}/";
        var sb = new StringBuilder("<!doctype html>\n<html><head><meta charset=\"utf-8\"><title>").Append(E(title)).Append(" – Admin</title></head><body>")
            .Append("<p><a href=\"/admin\">Admin</a> · <a href=\"/admin/site\">Pages and blocks</a> · <a href=\"/admin/media\">Media</a> · <a href=\"/admin/outbox\">Outbox</a> · <a href=\"/\">Site</a>")
            .Append(" · <a href=\"/admin/logout\">Sign out</a></p><table><tr><td style=\"vertical-align:top;padding-right:2em\">");
        foreach (var s in R.Sections.OrderBy(s => s.Order))
        {
            var badge = s.BadgeOf is null ? null : await s.BadgeOf(ctx, ct);
            sb.Append("<p><b>").Append(E(ctx.T(s.Key))).Append("</b>").Append(badge is { Length: > 0 } ? $" ({E(badge)})" : "").Append("</p><ul>");
            var current = c.Path.StartsWith(root) ? c.Path[root.Length..] : "";
            foreach (var l in s.Links)
            {
                var active = current == l.Path || l.Aliases.Contains(current) || !l.Leaf && current.StartsWith(l.Path + "/");
                sb.Append("<li>").Append(active ? "<b>" : "").Append("<a href=\"").Append(E(l.OpenUrl ?? root + l.Path)).Append("\">")
                    .Append(E(ctx.T(l.Key))).Append("</a>").Append(active ? "</b>" : "").Append("</li>");
            }
            sb.Append("</ul>");
        }
        sb.Append("</td><td style=\"vertical-align:top\">");
        if (page?.TabKey is not null)
        {
            var section = R.Sections.First(s => s.Pages.Contains(page));
            sb.Append("<p>");
            foreach (var tab in section.Pages.Where(p => p.TabKey is not null))
                sb.Append(tab == page ? "<b>" : "").Append("<a href=\"").Append(E(root + tab.Path)).Append("\">").Append(E(ctx.T(tab.TabKey!)))
                    .Append("</a>").Append(tab == page ? "</b>" : "").Append(" | ");
            sb.Append("</p>");
        }
        if (TakeFlash(c, out var error) is { } flash) sb.Append("<p><b>").Append(error ? "Error: " : "").Append(E(flash)).Append("</b></p>");
        if (heading) sb.Append("<h1>").Append(E(title)).Append("</h1>");
        sb.Append(body).Append("</td></tr></table>").Append(UiRender.Script).Append("</body></html>");
        c.Http.Response.StatusCode = status;
        c.Http.Response.ContentType = "text/html; charset=utf-8";
        await c.Http.Response.WriteAsync(sb.ToString());
    }

    /// <summary>The host's admin start page: the plug-in's tiles, attention notes and dashboard cards, its jobs.</summary>
    async Task AdminHomeAsync(Call c)
    {
        var ctx = Context(c, admin: true);
        var ct = c.Http.RequestAborted;
        if (c.Request.IsPost && c.Request.Action == "job" && R.Jobs.FirstOrDefault(j => j.Name == c.Request.F("job")) is { } job)
        {
            await host.RunJobAsync(job, ct);
            await WriteAsync(c, PluginResult.Redirect("/admin", $"Job {job.Name} ran."), admin: true);
            return;
        }
        var sb = new StringBuilder();
        foreach (var tile in R.Tiles) sb.Append(UiRender.Html(await tile(ctx, ct), ctx.Antiforgery));
        var notes = new List<AttentionNote>();
        foreach (var source in R.AttentionSources) notes.AddRange(await source(ctx, ct));
        if (notes.Count > 0)
        {
            sb.Append("<h2>Needs attention</h2><ul>");
            foreach (var n in notes)
                sb.Append("<li>[").Append(n.Tone).Append("] <a href=\"").Append(E(n.Url)).Append("\"><b>").Append(E(n.Title)).Append("</b></a> ").Append(E(n.Text)).Append("</li>");
            sb.Append("</ul>");
        }
        foreach (var card in R.Cards)
        {
            var d = await card(ctx, ct);
            sb.Append("<fieldset><legend>").Append(E(d.Title)).Append("</legend>");
            var rows = d.Rows.ToList();
            if (rows.Count == 0) sb.Append("<p><i>").Append(E(d.EmptyText)).Append("</i></p>");
            else
            {
                sb.Append("<ul>");
                foreach (var r in rows)
                    sb.Append("<li><a href=\"").Append(E(r.Url)).Append("\">").Append(E(r.Text)).Append("</a>")
                        .Append(r.Meta is { Length: > 0 } ? " <small>" + E(r.Meta) + "</small>" : "")
                        .Append(r.Badge is { Length: > 0 } ? " <mark>" + E(r.Badge) + "</mark>" : "").Append("</li>");
                sb.Append("</ul>");
            }
            if (d.AllUrl is { Length: > 0 }) sb.Append("<p><a href=\"").Append(E(d.AllUrl)).Append("\">").Append(E(d.AllLabel ?? d.AllUrl)).Append("</a></p>");
            sb.Append("</fieldset>");
        }
        sb.Append("<h2>Jobs</h2><ul>");
        foreach (var j in R.Jobs)
            sb.Append("<li>").Append(E(j.Name)).Append(" (every ").Append(j.Schedule.Interval).Append(") <form method=\"post\" style=\"display:inline\">")
                .Append(ctx.Antiforgery).Append("<input type=\"hidden\" name=\"action\" value=\"job\"><input type=\"hidden\" name=\"job\" value=\"")
                .Append(E(j.Name)).Append("\"><button>Run now</button></form></li>");
        sb.Append("</ul>");
        await AdminShellAsync(c, "Admin", sb.ToString(), null, 200);
    }

    async Task AdminMediaAsync(Call c)
    {
        var ctx = Context(c, admin: true);
        var ct = c.Http.RequestAborted;
        if (c.Request.IsPost && c.Request.File("file") is { } file)
        {
            await using var s = file.OpenRead();
            var url = await host.Media.SaveAsync(file.FileName, s, ct);
            await WriteAsync(c, PluginResult.Redirect("/admin/media", "Uploaded as " + url), admin: true);
            return;
        }
        var used = new HashSet<string>();
        foreach (var source in R.MediaSources) used.UnionWith(await source(ctx, ct));
        var sb = new StringBuilder("<form method=\"post\" enctype=\"multipart/form-data\">").Append(ctx.Antiforgery)
            .Append("<input type=\"file\" name=\"file\"> <button>Upload</button></form><h2>Files</h2><ul>");
        foreach (var n in host.Media.Names())
        {
            var url = "/media/" + Uri.EscapeDataString(n);
            sb.Append("<li><a href=\"").Append(E(url)).Append("\">").Append(E(url)).Append("</a>").Append(used.Contains(url) ? " (in use)" : "").Append("</li>");
        }
        sb.Append("</ul><h2>Referenced by the plug-in</h2><ul>");
        foreach (var u in used.Order()) sb.Append("<li>").Append(E(u)).Append("</li>");
        sb.Append("</ul>");
        await AdminShellAsync(c, "Media", sb.ToString(), null, 200);
    }

    async Task AdminOutboxAsync(Call c)
    {
        var dir = host.DataPath("outbox");
        var name = c.Request.Q("mail");
        var sb = new StringBuilder();
        var files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.eml").Select(System.IO.Path.GetFileName).OfType<string>().OrderDescending().ToList() : [];
        if (name.Length > 0 && files.Contains(name))
            sb.Append("<pre>").Append(E(await File.ReadAllTextAsync(System.IO.Path.Combine(dir, name)))).Append("</pre>");
        sb.Append("<ul>");
        foreach (var f in files.Take(200)) sb.Append("<li><a href=\"/admin/outbox?mail=").Append(E(Uri.EscapeDataString(f))).Append("\">").Append(E(f)).Append("</a></li>");
        sb.Append("</ul>");
        await AdminShellAsync(c, "Outbox", sb.ToString(), null, 200);
    }

    /// <summary>The plug-in's settings page, built from its setting specs, grouped as declared.</summary>
    async Task SettingsPageAsync(Call c)
    {
        var ctx = Context(c, admin: true);
        var req = c.Request;
        string? error = null;
        if (req.IsPost)
        {
            var values = new Dictionary<string, string>();
            foreach (var s in R.SettingSpecs)
            {
                var v = s.Kind switch
                {
                    SettingKind.Boolean => req.F(s.Key) == "1" ? "1" : "0",
                    _ => req.F(s.Key).Trim(),
                };
                if (s.Kind == SettingKind.Password && v.Length == 0) continue;
                if (s.Kind == SettingKind.Number && v.Length > 0)
                {
                    if (!long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < (s.Min ?? long.MinValue) || n > (s.Max ?? long.MaxValue))
                    {
                        error = $"{ctx.T(s.LabelKey)}: {s.Min}…{s.Max}";
                        break;
                    }
                }
                values[s.Key] = v;
            }
            if (error is null)
            {
                host.Settings.Set(values);
                await WriteAsync(c, PluginResult.Redirect(c.Path, "Saved.", updated: true), admin: true);
                return;
            }
        }
        var sb = new StringBuilder(Err(error)).Append("<form method=\"post\">").Append(ctx.Antiforgery);
        var open = false;
        foreach (var s in R.SettingSpecs)
        {
            if (s.Group is not null)
            {
                if (open) sb.Append("</fieldset>");
                sb.Append("<fieldset><legend>").Append(E(ctx.T(s.Group))).Append("</legend>");
                open = true;
            }
            var value = req.IsPost ? req.F(s.Key) : host.Settings.Get(s.Key);
            var label = E(ctx.T(s.LabelKey));
            var name = E(s.Key);
            sb.Append("<p>");
            switch (s.Kind)
            {
                case SettingKind.Boolean:
                    sb.Append($"<label><input type=\"checkbox\" name=\"{name}\" value=\"1\"{(host.Settings.GetBool(s.Key) ? " checked" : "")}> {label}</label>");
                    break;
                case SettingKind.Multiline:
                    sb.Append($"<label>{label}<br><textarea name=\"{name}\" rows=\"4\" cols=\"60\">{E(value)}</textarea></label>");
                    break;
                case SettingKind.Choice:
                    sb.Append($"<label>{label}<br><select name=\"{name}\">");
                    foreach (var o in s.Options ?? [])
                        sb.Append($"<option value=\"{E(o.Value)}\"{(o.Value == value ? " selected" : "")}>{E(ctx.T(o.Label))}</option>");
                    sb.Append("</select></label>");
                    break;
                case SettingKind.MultiChoice:
                    var chosen = value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToHashSet();
                    sb.Append(label).Append("<br>");
                    foreach (var o in s.Options ?? [])
                        sb.Append($"<label><input type=\"checkbox\" name=\"{name}\" value=\"{E(o.Value)}\"{(chosen.Contains(o.Value) ? " checked" : "")}> {E(ctx.T(o.Label))}</label> ");
                    break;
                case SettingKind.Password:
                    sb.Append($"<label>{label}<br><input type=\"password\" name=\"{name}\" placeholder=\"{(value.Length > 0 ? "(set – leave empty to keep)" : "")}\" size=\"40\"></label>");
                    break;
                default:
                    var type = s.Kind switch { SettingKind.Number => "number", SettingKind.Color => "color", _ => "text" };
                    sb.Append($"<label>{label}<br><input type=\"{type}\" name=\"{name}\" value=\"{E(value)}\" size=\"40\"");
                    if (s.Min is { } min) sb.Append($" min=\"{min}\"");
                    if (s.Max is { } max) sb.Append($" max=\"{max}\"");
                    sb.Append(s.Kind == SettingKind.Media ? " placeholder=\"/media/…\"" : "").Append("></label>");
                    break;
            }
            if (s.Help is { Length: > 0 }) sb.Append("<br><small>").Append(E(ctx.T(s.Help))).Append("</small>");
            sb.Append("</p>");
        }
        if (open) sb.Append("</fieldset>");
        sb.Append("<p><button type=\"submit\">Save</button></p></form>");
        await AdminShellAsync(c, ctx.T(R.Sections.FirstOrDefault()?.Key ?? "Settings"), sb.ToString(), null, 200);
    }
}
