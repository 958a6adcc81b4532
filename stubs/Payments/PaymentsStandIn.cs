// Stands in for the payment services in the host stand-in: with the setting Payments:StandIn (default true)
// it points the shop plug-in's Stripe and PayPal clients (their HandlerFactory seams, AppContext slots
// "NorreRo.Plugin.Shop.StripeHandler" and "...PayPalHandler") at StripeStandIn and PayPalStandIn, and serves
// the services' hosted payment page at /payments/stand-in/{id}: a plain page that takes no payment and links
// back to the shop's cancel address. PayPal approval links must be https, so the page is also served over
// https on Payments:HttpsPort (default 0: a free port, shown in the start log) with a self-signed certificate
// made at start.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Payments;

public sealed class PaymentsStandIn
{
    public const string PagePath = "/payments/stand-in";

    public StripeStandIn Stripe { get; }
    public PayPalStandIn PayPal { get; }
    readonly WebApplication _app;

    PaymentsStandIn(WebApplication app)
    {
        _app = app;
        Stripe = new StripeStandIn(id => Origin("http") + PagePath + "/" + id);
        PayPal = new PayPalStandIn(id => Origin("https") + PagePath + "/" + id);
    }

    /// <summary>
    /// Plugs the stand-in into the host when Payments:StandIn is on (the default): call before the host's final
    /// handler. <paramref name="address"/> is the address the host listens on. Returns null when switched off.
    /// </summary>
    public static PaymentsStandIn? Use(WebApplication app, string address)
    {
        if (!app.Configuration.GetValue("Payments:StandIn", true)) return null;
        var standIn = new PaymentsStandIn(app);
        // The seams are process-wide; each call goes to the stand-in of the host whose request (or job) makes it.
        _last = Current.Value = standIn;
        AppContext.SetData("NorreRo.Plugin.Shop.StripeHandler", (Func<HttpMessageHandler>)(() => new StandInHandler(Serving.Stripe.Serve)));
        AppContext.SetData("NorreRo.Plugin.Shop.PayPalHandler", (Func<HttpMessageHandler>)(() => new StandInHandler(Serving.PayPal.Serve)));
        var kestrel = app.Services.GetService<IOptions<KestrelServerOptions>>()?.Value;
        if (kestrel is not null)
        {
            var cert = SelfSigned(address);
            kestrel.Listen(IPAddress.Parse(address), app.Configuration.GetValue("Payments:HttpsPort", 0), l => l.UseHttps(cert));
        }
        app.Use(async (http, next) =>
        {
            Current.Value = standIn;
            if (http.Request.Path.StartsWithSegments(PagePath, out var rest) && HttpMethods.IsGet(http.Request.Method))
                await standIn.PageAsync(http, rest.Value?.Trim('/') ?? "");
            else await next(http);
        });
        ((IApplicationBuilder)app).Properties["payments"] = standIn;
        return standIn;
    }

    static readonly AsyncLocal<PaymentsStandIn?> Current = new();
    static PaymentsStandIn? _last;
    static PaymentsStandIn Serving => Current.Value ?? _last!;

    /// <summary>The stand-in plugged into an application by Use, or null.</summary>
    public static PaymentsStandIn? Of(WebApplication app) => ((IApplicationBuilder)app).Properties.TryGetValue("payments", out var p) ? p as PaymentsStandIn : null;

    /// <summary>The host's own address for a scheme, once it listens (a free port is known only then).</summary>
    string Origin(string scheme)
    {
        var addresses = _app.Services.GetService<IServer>()?.Features.Get<IServerAddressesFeature>()?.Addresses ?? [];
        return addresses.FirstOrDefault(a => a.StartsWith(scheme + "://", StringComparison.Ordinal))?.TrimEnd('/') ?? scheme + "://127.0.0.1";
    }

    static X509Certificate2 SelfSigned(string address)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + address, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Parse(address));
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    /// <summary>The hosted payment page: what the shop sent, that nothing is paid here, and the way back.</summary>
    async Task PageAsync(HttpContext http, string id)
    {
        string title, amount, status, back;
        var lines = new List<(string Name, string Qty, string Sum)>();
        if (Stripe.Peek(id) is { } s)
        {
            title = "Stripe Checkout";
            var cur = ((string?)s["currency"] ?? "").ToUpperInvariant();
            string M(long cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " " + cur;
            amount = M((long?)s["amount_total"] ?? 0);
            status = $"{s["status"]}, {s["payment_status"]}";
            back = (string?)s["cancel_url"] ?? "";
            foreach (var l in (s["line_items"]?["data"] as JsonArray ?? []).OfType<JsonObject>())
                lines.Add(((string?)l["description"] ?? "", l["quantity"]?.ToString() ?? "", M((long?)l["amount_total"] ?? 0)));
            if ((long?)s["total_details"]?["amount_discount"] is > 0 and var off) lines.Add(("−", "", "−" + M(off)));
        }
        else if (PayPal.Peek(id) is { } o)
        {
            title = "PayPal";
            var pu = o["purchase_units"]?[0];
            amount = $"{pu?["amount"]?["value"]} {pu?["amount"]?["currency_code"]}";
            status = (string?)o["status"] ?? "";
            back = (string?)o["payment_source"]?["paypal"]?["experience_context"]?["cancel_url"] ?? "";
            foreach (var it in (pu?["items"] as JsonArray ?? []).OfType<JsonObject>())
                lines.Add(((string?)it["name"] ?? "", (string?)it["quantity"] ?? "",
                    (decimal.TryParse((string?)it["unit_amount"]?["value"], NumberStyles.Number, CultureInfo.InvariantCulture, out var unit)
                     && int.TryParse((string?)it["quantity"], out var qty) ? (unit * qty).ToString("0.00", CultureInfo.InvariantCulture) : "?")
                    + " " + it["unit_amount"]?["currency_code"]));
            if (pu?["amount"]?["breakdown"]?["shipping"] is { } ship) lines.Add(("Shipping", "", $"{ship["value"]} {ship["currency_code"]}"));
        }
        else
        {
            http.Response.StatusCode = 404;
            await http.Response.WriteAsync("No such payment.");
            return;
        }
        static string E(string t) => WebUtility.HtmlEncode(t);
        var html = new StringBuilder();
        html.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(E(title)).Append(" (stand-in)</title></head><body>")
            .Append("<h1>").Append(E(title)).Append(" (stand-in)</h1>")
            .Append("<p>This page stands in for the payment service's own page. It takes no payment: the order stays unpaid.</p>")
            .Append("<p>Payment <code>").Append(E(id)).Append("</code>, status ").Append(E(status)).Append("</p><table>");
        foreach (var (name, qty, sum) in lines)
            html.Append("<tr><td>").Append(E(name)).Append("</td><td>").Append(E(qty)).Append("</td><td>").Append(E(sum)).Append("</td></tr>");
        html.Append("<tr><th>Total</th><td></td><th>").Append(E(amount)).Append("</th></tr></table>");
        if (back.Length > 0) html.Append("<p><a href=\"").Append(E(back)).Append("\">Back to the shop</a></p>");
        html.Append("</body></html>");
        http.Response.ContentType = "text/html; charset=utf-8";
        await http.Response.WriteAsync(html.ToString());
    }
}
