// Stands in for the NorreRo host: creates the plug-in, calls Configure, runs the install hook and its job,
// and serves what it registered over HTTP (Kestrel on 127.0.0.1, port from the setting Host:Port).
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using NorreRo.Plugin;

namespace NorreRo.Host;

/// <summary>The host's own settings (section "Host" of appsettings.json, environment Host__Port and so on, or --Host:Port=...).</summary>
public sealed class HostOptions
{
    public string Address { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 5080;
    /// <summary>Password of the admin sign-in at /admin/login; a random one is made and printed when empty.</summary>
    public string AdminPassword { get; set; } = "";
    /// <summary>Key for the REST API and the operations (header X-Api-Key or Authorization: Bearer); random when empty.</summary>
    public string ApiKey { get; set; } = "";
    /// <summary>Further API keys by caller name, each with the access it grants (Read, Write, Orders); ApiKey grants all.
    /// Only a key with all of them may call the operations.</summary>
    public Dictionary<string, ApiKeyOptions> ApiKeys { get; set; } = new();
    /// <summary>Folder for settings, outbox, files and media; relative to the host's project folder.</summary>
    public string DataFolder { get; set; } = "";
    public string Locale { get; set; } = "de";
    public string SiteName { get; set; } = "NorreRo";
    public string MailFrom { get; set; } = "shop@localhost";
    /// <summary>Start the plug-in's recurring jobs on their interval.</summary>
    public bool RunJobs { get; set; } = true;
    /// <summary>Label of the stand-in add-on's payment method (see PaymentAddOn); empty: no add-on answers.</summary>
    public string PaymentAddOn { get; set; } = "";
}

/// <summary>A named API key and the access scopes it holds (Host:ApiKeys:&lt;name&gt;:Key, …:Access:0=Read).</summary>
public sealed class ApiKeyOptions
{
    public string Key { get; set; } = "";
    public ApiAccess[] Access { get; set; } = [];
}

/// <summary>The running host: the plug-in's registrations and the services behind every context.</summary>
public sealed class PluginHost
{
    public HostOptions Options { get; }
    public Registry Registry { get; } = new();
    public HostSettings Settings { get; }
    public HostMail Mail { get; }
    public HostFiles Files { get; }
    public MemberStore Members { get; } = new();
    public MediaLibrary Media { get; }
    public string PluginName { get; }
    readonly ILogger _log;

    public PluginHost(IPlugin plugin, HostOptions options, ILogger log)
    {
        Options = options;
        _log = log;
        PluginName = plugin.GetType().Name.Replace("Plugin", "").ToLowerInvariant();
        Directory.CreateDirectory(options.DataFolder);
        plugin.Configure(Registry);
        PaymentAddOn.Register(this);
        Settings = new HostSettings(this);
        Mail = new HostMail(this);
        Files = new HostFiles(this);
        Media = new MediaLibrary(this);
    }

    public string Origin => $"http://{Options.Address}:{Options.Port}";
    public string DataPath(string name) => Path.Combine(Options.DataFolder, name);
    public void Log(string message) => _log.LogInformation("{Message}", message);

    public string Text(string locale, string key)
    {
        foreach (var lang in new[] { locale, Options.Locale })
            if (Registry.StringsByLang.TryGetValue(lang, out var all) && all.TryGetValue(key, out var text)) return text;
        return key;
    }

    /// <summary>A context outside any request (install hook, jobs, events, sitemap).</summary>
    public HostContext Background(string? locale = null) =>
        new(this, new RequestData(), locale ?? Options.Locale, null, PluginUser.Nobody, null, "");

    public async Task InstallAsync()
    {
        foreach (var hook in Registry.InstallHooks) await hook(Background());
    }

    public async Task RunJobAsync(JobReg job, CancellationToken ct)
    {
        try { await job.Run(Background(), ct); Log($"job {job.Name} ran"); }
        catch (Exception e) when (e is not OperationCanceledException) { Log($"job {job.Name} failed: {e}"); }
    }

    /// <summary>Builds the web application for a plug-in: Kestrel on Address:Port, everything served by one dispatcher.</summary>
    public static WebApplication Build(IPlugin plugin, string[] args, Action<HostOptions>? adjust = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var options = builder.Configuration.GetSection("Host").Get<HostOptions>() ?? new HostOptions();
        adjust?.Invoke(options);
        if (options.DataFolder.Length == 0) options.DataFolder = Path.Combine(ProjectFolder(), "data");
        options.DataFolder = Path.GetFullPath(options.DataFolder);
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Parse(options.Address), options.Port);
            k.Limits.MaxRequestBodySize = 64 * 1024 * 1024;
        });
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(f => f.MultipartBodyLengthLimit = 64 * 1024 * 1024);
        var app = builder.Build();
        var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("NorreRo.Host");
        if (options.AdminPassword.Length == 0)
        {
            options.AdminPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
            log.LogWarning("Host:AdminPassword is not set; this run's admin password is {Password}", options.AdminPassword);
        }
        if (options.ApiKey.Length == 0)
        {
            options.ApiKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            log.LogWarning("Host:ApiKey is not set; this run's API key is {Key}", options.ApiKey);
        }
        var host = new PluginHost(plugin, options, log);
        host.InstallAsync().GetAwaiter().GetResult();
        Payments.PaymentsStandIn.Use(app, options.Address);   // Stripe and PayPal stand-in when Payments:StandIn (default on)
        var web = new WebFront(host);
        ((IApplicationBuilder)app).Run(web.DispatchAsync);
        if (options.RunJobs)
        {
            var stopping = app.Lifetime.ApplicationStopping;
            foreach (var job in host.Registry.Jobs)
                _ = Task.Run(async () =>
                {
                    using var timer = new PeriodicTimer(job.Schedule.Interval);
                    try { while (await timer.WaitForNextTickAsync(stopping)) await host.RunJobAsync(job, stopping); }
                    catch (OperationCanceledException) { }
                });
        }
        log.LogInformation("NorreRo host stand-in serving {Plugin} at {Origin} (data in {Data})", host.PluginName, host.Origin, options.DataFolder);
        ((IApplicationBuilder)app).Properties["host"] = host;
        return app;
    }

    /// <summary>The host behind an application made by Build.</summary>
    public static PluginHost Of(WebApplication app) => (PluginHost)((IApplicationBuilder)app).Properties["host"]!;

    /// <summary>The host project's folder (recorded at build, or found above the program), else the program's folder.</summary>
    static string ProjectFolder()
    {
        var built = typeof(PluginHost).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "ProjectFolder")?.Value;
        if (built is not null && Directory.Exists(built)) return built;
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "NorreRo.Host.csproj"))) return dir.FullName;
        return AppContext.BaseDirectory;
    }
}

/// <summary>Media files under data/media, served at /media/name; focus points are kept beside them.</summary>
public sealed class MediaLibrary(PluginHost host)
{
    public string Folder { get { var d = host.DataPath("media"); Directory.CreateDirectory(d); return d; } }

    public static string? NameOf(string url)
    {
        if (!url.StartsWith("/media/", StringComparison.Ordinal)) return null;
        var name = Uri.UnescapeDataString(url["/media/".Length..].Split('?')[0]);
        return name.Length == 0 || name.Contains('/') || name.Contains('\\') || name.StartsWith('.') ? null : name;
    }

    public async Task<byte[]?> ReadAsync(string url, CancellationToken ct)
    {
        var name = NameOf(url);
        if (name is null) return null;
        var path = Path.Combine(Folder, name);
        return File.Exists(path) ? await File.ReadAllBytesAsync(path, ct) : null;
    }

    public string Focus(string url)
    {
        var name = NameOf(url);
        var path = name is null ? null : Path.Combine(Folder, name + ".focus");
        return path is not null && File.Exists(path) ? File.ReadAllText(path).Trim() : "";
    }

    public async Task<string> SaveAsync(string fileName, Stream content, CancellationToken ct)
    {
        var name = string.Concat(Path.GetFileName(fileName).Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '-')).TrimStart('.');
        if (name.Length == 0) name = "file";
        await using var f = File.Create(Path.Combine(Folder, name));
        await content.CopyToAsync(f, ct);
        return "/media/" + Uri.EscapeDataString(name);
    }

    public IEnumerable<string> Names() =>
        Directory.EnumerateFiles(Folder).Select(Path.GetFileName).OfType<string>().Where(n => !n.EndsWith(".focus")).Order();
}
