// A shopper's or operator's browser for the storefront tests: keeps cookies, posts forms with the antiforgery value,
// and enters shop data through the admin pages as a person would.
using System.Net;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Shop.Tests;

public sealed class Visitor
{
    readonly CookieContainer _jar = new();
    public HttpClient Http { get; }

    public Visitor(ShopHostFixture host) =>
        Http = new(new HttpClientHandler { CookieContainer = _jar, AllowAutoRedirect = false }) { BaseAddress = host.Base };

    /// <summary>A page's HTML with entities decoded, so texts read as the shopper sees them.</summary>
    public async Task<string> GetAsync(string path) => WebUtility.HtmlDecode(await (await Http.GetAsync(path)).Content.ReadAsStringAsync());

    public static async Task<string> TextOf(HttpResponseMessage r) => WebUtility.HtmlDecode(await r.Content.ReadAsStringAsync());

    /// <summary>Posts "name=value" fields (a name may repeat) with the visitor's antiforgery value.</summary>
    public async Task<HttpResponseMessage> PostAsync(string path, params string[] fields)
    {
        if (_jar.GetCookies(Http.BaseAddress!)["nr_af"] is null) await Http.GetAsync("/");
        var form = fields.Select(f => f.Split('=', 2)).Select(p => new KeyValuePair<string, string>(p[0], p[1]))
            .Prepend(new("__af", _jar.GetCookies(Http.BaseAddress!)["nr_af"]!.Value));
        return await Http.PostAsync(path, new FormUrlEncodedContent(form));
    }

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ShopHostFixture, Task<Visitor>> Admins = new();

    /// <summary>The operator, signed in once per host (the sign-in takes ten tries a minute).</summary>
    public static Task<Visitor> AdminAsync(ShopHostFixture host) => Admins.GetValue(host, SignInAsync);

    static async Task<Visitor> SignInAsync(ShopHostFixture host)
    {
        var v = new Visitor(host);
        var r = await v.PostAsync("/admin/login", "password=" + ShopHostFixture.AdminPassword, "returnUrl=/admin");
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        return v;
    }

    /// <summary>Admin: a category with the given slug.</summary>
    public async Task CategoryAsync(string name, string slug) =>
        Assert.Equal(HttpStatusCode.Redirect, (await PostAsync("/admin/p/shop/categories/0", "action=save", "name=" + name, "slug=" + slug)).StatusCode);

    /// <summary>Admin: a product saved through the product form; returns its id.</summary>
    public async Task<long> ProductAsync(string title, string slug, string price, string category, params string[] more)
    {
        var given = more.Select(m => m.Split('=')[0]).ToHashSet();
        var r = await PostAsync("/admin/p/shop/products/0", new[] { "action=save", "title=" + title, "slug=" + slug, "price=" + price,
            "tax=19", "kind=physical", "active=1", "category=" + category }.Where(f => !given.Contains(f.Split('=')[0])).Concat(more).ToArray());
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        return long.Parse(Regex.Match(r.Headers.Location!.ToString(), @"/products/(\d+)$").Groups[1].Value);
    }

    /// <summary>Admin: a file for a digital product, uploaded under "Dateien".</summary>
    public async Task UploadAsync(long product, string name, byte[] bytes)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(_jar.GetCookies(Http.BaseAddress!)["nr_af"]!.Value), "__af" },
            { new StringContent("upload-file"), "action" },
            { new ByteArrayContent(bytes), "file", name },
        };
        Assert.Equal(HttpStatusCode.Redirect, (await Http.PostAsync("/admin/p/shop/products/" + product, form)).StatusCode);
    }

    /// <summary>Admin: a coupon (kind percent, fixed or shipping) with optional extra fields.</summary>
    public async Task CouponAsync(string code, string kind, string value, params string[] more) =>
        Assert.Equal(HttpStatusCode.Redirect, (await PostAsync("/admin/p/shop/coupons/0",
            new[] { "action=save", "code=" + code, "kind=" + kind, "value=" + value, "active=1" }.Concat(more).ToArray())).StatusCode);

    /// <summary>Admin: the settings page posted back as shown, with some values changed.</summary>
    public async Task SettingsAsync(params string[] changes)
    {
        var html = await GetAsync("/admin/p/shop/_settings");
        var fields = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(html, "<input type=\"(\\w+)\" name=\"([^\"]+)\" value=\"([^\"]*)\"([^>]*)>"))
            if (m.Groups[1].Value != "checkbox" || m.Groups[4].Value.Contains("checked"))
                fields[m.Groups[2].Value] = fields.TryGetValue(m.Groups[2].Value, out var had) ? had + "," + m.Groups[3].Value : m.Groups[3].Value;
        foreach (Match m in Regex.Matches(html, "<select name=\"([^\"]+)\">(.*?)</select>", RegexOptions.Singleline))
            fields[m.Groups[1].Value] = Regex.Match(m.Groups[2].Value, "value=\"([^\"]*)\" selected").Groups[1].Value;
        foreach (Match m in Regex.Matches(html, "<textarea name=\"([^\"]+)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
            fields[m.Groups[1].Value] = m.Groups[2].Value;
        fields.Remove("__af");
        foreach (var c in changes) fields[c.Split('=', 2)[0]] = c.Split('=', 2)[1];
        var r = await PostAsync("/admin/p/shop/_settings", fields.Select(f => f.Key + "=" + WebUtility.HtmlDecode(f.Value)).ToArray());
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
    }

    /// <summary>Admin: bank transfer on, with account details, seller and the operator's notification address.</summary>
    public Task BankAsync() => SettingsAsync("bank.enabled=1", "bank.details=IBAN DE02 1203 0000 0000 2020 51",
        "seller.name=Keramik GmbH", "seller.address=Hauptstr. 1, 12345 Musterstadt", "notify.email=owner@shop.test");

    /// <summary>Shopper: puts a product (and variant) into the cart.</summary>
    public async Task AddAsync(long product, int qty = 1, long variant = 0) =>
        Assert.Equal(HttpStatusCode.Redirect, (await PostAsync("/shop/cart", "action=add", $"product={product}", $"variant={variant}", $"qty={qty}")).StatusCode);

    /// <summary>Shopper: checks out by bank transfer to a German address; returns the order page's address.</summary>
    public async Task<string> CheckoutAsync(string email, params string[] more)
    {
        var r = await PostAsync("/shop/checkout", new[] { "action=place", "email=" + email, "b_name=Erika Muster", "b_line1=Weg 2",
            "b_zip=10115", "b_city=Berlin", "b_country=DE", "pay=bank", "terms=1", "waiver=1" }.Concat(more).ToArray());
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        return r.Headers.Location!.ToString();
    }

    /// <summary>Admin: the id of an order in the order list, found by its number.</summary>
    public async Task<long> OrderIdAsync(string number) => long.Parse(Regex.Match(await GetAsync("/admin/p/shop/orders"),
        "data-search=\"" + Regex.Escape(number) + " .*?/admin/p/shop/orders/(\\d+)", RegexOptions.Singleline).Groups[1].Value);

    public static string Number(string orderUrl) => Regex.Match(orderUrl, @"/shop/order/([^?]+)").Groups[1].Value;
}

public static class Outbox
{
    /// <summary>The mails of one template in the host's outbox, oldest first.</summary>
    public static List<string> Of(ShopHostFixture host, string template)
    {
        var dir = Path.Combine(host.DataFolder, "outbox");
        return Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*-" + template + ".eml").Order().Select(File.ReadAllText).ToList()
            : [];
    }
}
