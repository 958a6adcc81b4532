// Starts the host stand-in in-process with the shop plug-in on a free 127.0.0.1 port and a fresh data folder.
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using NorreRo.Host;
using NorreRo.Plugin.Shop;

namespace NorreRo.Plugin.Shop.Tests;

public sealed class ShopHostFixture : IAsyncLifetime
{
    public const string AdminPassword = "test-admin", ApiKey = "test-key";
    WebApplication? _app;
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "norrero-host-" + Guid.NewGuid().ToString("N"));
    public Uri Base { get; private set; } = null!;
    public PluginHost Host => PluginHost.Of(_app!);
    public WebApplication App => _app!;

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _app = PluginHost.Build(new ShopPlugin(), [], o =>
        {
            o.Port = port;
            o.DataFolder = DataFolder;
            o.AdminPassword = AdminPassword;
            o.ApiKey = ApiKey;
            o.RunJobs = false;
        });
        await _app.StartAsync();
        Base = new Uri($"http://127.0.0.1:{port}");
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
    }

    /// <summary>A browser-like client: keeps cookies, does not follow redirects.</summary>
    public HttpClient Client() =>
        new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = Base };

    /// <summary>The antiforgery value of the first form on a page.</summary>
    public static string Antiforgery(string html) => Regex.Match(html, "name=\"__af\" value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>A client signed in to the admin with the password setting.</summary>
    public async Task<HttpClient> AdminAsync()
    {
        var c = Client();
        var login = await c.GetStringAsync("/admin/login");
        var r = await c.PostAsync("/admin/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__af"] = Antiforgery(login), ["password"] = AdminPassword, ["returnUrl"] = "/admin",
        }));
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        return c;
    }
}
