// The shop plug-in as the host stand-in starts it: ShopPlugin.Configure, the install hook, the catalog route.
using System.Net;

namespace NorreRo.Plugin.Shop.Tests;

public sealed class HostStartTests(ShopHostFixture host) : IClassFixture<ShopHostFixture>
{
    [Fact]
    public async Task CatalogPageAnswersWithItsLayout()
    {
        var r = await host.Client().GetAsync("/shop");
        var html = await r.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // The catalog role's layout is rendered: its heading and the search slot.
        Assert.Contains("<h1>Shop</h1>", html);
        Assert.Contains("class=\"shop shop-block shop-slot\"", html);
    }

    [Fact]
    public async Task InstallHookSeedsTheDefaultShippingRate()
    {
        var admin = await host.AdminAsync();
        var html = await admin.GetStringAsync("/admin/p/shop/shipping");
        Assert.Contains("value=\"Standardversand Deutschland\"", html);
        Assert.Contains("name=\"countries_1\" value=\"DE\"", html);
        Assert.Contains("name=\"price_1\" value=\"4,90\"", html);
        Assert.Contains("name=\"free_1\" value=\"50,00\"", html);
    }
}
