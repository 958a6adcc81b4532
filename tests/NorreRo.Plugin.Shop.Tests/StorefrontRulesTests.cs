// The rules the storefront jobs rest on (prices and tax, coupons, stock, shipping thresholds, cart lines, withdrawals,
// order numbers) and their error paths, through the routes as the host stand-in serves them.
using System.Net;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Shop.Tests;

/// <summary>
/// Every test in this class runs against one shared host through IClassFixture, so categories,
/// products, coupons and settings from one test stay for the next; that is why each test uses its
/// own category slug, product slugs and shopper email.
/// </summary>
public sealed class StorefrontRulesTests(ShopHostFixture host) : IClassFixture<ShopHostFixture>
{
    [Fact]
    public async Task InvoiceSplitsIncludedTaxByRateWithShippingAtTheShippingRate()
    {
        // The operator visitor is cached per host, so all tests here share one admin sign-in and
        // stay within the sign-in limit.
        var admin = await Visitor.AdminAsync(host);
        await admin.BankAsync();
        await admin.CategoryAsync("Steuer", "steuer");
        // Prices are entered gross with a comma decimal; "tax=7" replaces the default 19 % of
        // ProductAsync, so honey is 10,70 € at 7 % and the cup 11,90 € at 19 %.
        var food = await admin.ProductAsync("Honig", "honig", "10,70", "steuer", "tax=7");
        var cup = await admin.ProductAsync("Honigtopf", "honigtopf", "11,90", "steuer");
        var shop = new Visitor(host);
        await shop.AddAsync(food);
        await shop.AddAsync(cup);
        var url = await shop.CheckoutAsync("steuer@example.test");
        // The order is found in the admin list by its number and marked paid through the admin
        // order page before the invoice is fetched.
        await admin.PostAsync($"/admin/p/shop/orders/{await admin.OrderIdAsync(Visitor.Number(url))}", "action=paid");
        // The invoice address comes from the order address by swapping the path prefix and
        // dropping "&new=1"; tags are replaced by spaces so a label and its amount in separate
        // cells match with \s+.
        var invoice = Regex.Replace(await shop.GetAsync(Regex.Replace(url, "^/shop/order/", "/shop/invoice/").Replace("&new=1", "")), "<[^>]+>", " ");
        // Honey 10,70 € at 7 % splits into 10,00 € net and 0,70 € tax.
        Assert.Matches("Netto 7 %\\s+10,00 €", invoice);
        Assert.Matches("MwSt. 7 %\\s+0,70 €", invoice);
        // The cup's included tax is 11,90 − 10,00 = 1,90 €; the 27,50 € total leaves 27,50 − 22,60
        // = 4,90 € shipping, whose included 19 % is 0,78 €, so 1,90 + 0,78 = 2,68 €.
        Assert.Matches("MwSt. 19 %\\s+2,68 €", invoice);
        Assert.Matches("Gesamtbetrag\\s+27,50 €", invoice);
    }

    [Fact]
    public async Task CouponsKeepTheirLimitsAndSayWhy()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.BankAsync();
        await admin.CategoryAsync("Gläser", "glaeser");
        await admin.CategoryAsync("Krüge Alt", "kruege-alt");
        var glass = await admin.ProductAsync("Wasserglas", "wasserglas", "10,00", "glaeser");
        await admin.CouponAsync("AB100", "fixed", "5,00", "min=100,00");
        await admin.CouponAsync("NURKRUG", "percent", "20", "category=kruege-alt");
        await admin.CouponAsync("ALT", "percent", "10", "expires=2020-01-01");
        await admin.CouponAsync("EINMAL", "fixed", "2,00", "max_uses=1");
        await admin.CouponAsync("PORTO", "shipping", "0");
        var shop = new Visitor(host);
        // Two glasses make a goods value of 20,00 €, below the 100,00 € minimum of AB100, and they
        // sit in "glaeser", not in the category NURKRUG is limited to.
        await shop.AddAsync(glass, 2);
        // Posts a coupon code to the cart and returns the decoded page text whatever the status
        // code, since refusals are read from the page.
        async Task<string> Try(Visitor v, string code) => await Visitor.TextOf(await v.PostAsync("/shop/cart", "action=coupon", "code=" + code));

        Assert.Contains("Der Gutschein gilt ab einem Warenwert von 100,00 €.", await Try(shop, "AB100"));
        Assert.Contains("Der Gutschein gilt für keinen Artikel in Ihrem Warenkorb.", await Try(shop, "NURKRUG"));
        Assert.Contains("Dieser Gutschein ist abgelaufen.", await Try(shop, "ALT"));
        var free = await Try(shop, "PORTO");
        Assert.Contains("Gutschein PORTO", free);
        Assert.Contains("Versand kostenlos", free);

        // The code is typed in lower case and still finds the coupon saved as "EINMAL".
        Assert.Contains("−2,00 €", await Try(shop, "einmal"));
        // Placing the order uses EINMAL's single allowed use, so a second cart is refused below.
        await shop.CheckoutAsync("einmal@example.test");
        var other = new Visitor(host);
        await other.AddAsync(glass);
        Assert.Contains("Dieser Gutschein ist bereits aufgebraucht.", await Try(other, "EINMAL"));
    }

    [Fact]
    public async Task StockCapsTheCartIsTakenByAnOrderAndReturnedByItsCancellation()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.BankAsync();
        await admin.CategoryAsync("Lager", "lager");
        // "track_stock=1" turns on stock keeping with two pieces on hand.
        var vase = await admin.ProductAsync("Einzelstück", "einzelstueck", "80,00", "lager", "track_stock=1", "stock=2");
        var shop = new Visitor(host);
        // Asking for 5 of the 2 available caps the cart line at 2, and the cart page says so.
        await shop.AddAsync(vase, 5);
        var cart = await shop.GetAsync("/shop/cart");
        Assert.Contains("Von „Einzelstück“ sind nur noch 2 verfügbar; die Menge wurde angepasst.", cart);
        // The order takes both pieces, leaving none for the next shopper.
        var order = await shop.CheckoutAsync("lager@example.test");

        var late = new Visitor(host);
        await late.AddAsync(vase);
        Assert.Contains("„Einzelstück“ ist leider ausverkauft und wurde entfernt.", await late.GetAsync("/shop/cart"));
        // Cancelling posts to the order page without "&new=1"; the two pieces go back to stock, so
        // the late shopper can add both.
        await shop.PostAsync(order.Replace("&new=1", ""), "action=cancel");
        await late.AddAsync(vase, 2);
        // Cart quantity fields are named q:product:variant, with variant 0 for a product that has
        // no variants.
        Assert.Contains($"name=\"q:{vase}:0\" value=\"2\"", await late.GetAsync("/shop/cart"));
    }

    [Fact]
    public async Task ShippingIsFreeFromTheThresholdAndRefusedWhereNoRateDelivers()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.BankAsync();
        await admin.CategoryAsync("Versand", "versand");
        // One bowl at 25,00 € is 25,00 € short of free shipping, which puts the threshold at 50,00
        // €.
        var bowl = await admin.ProductAsync("Obstschale", "obstschale", "25,00", "versand");
        var book = await admin.ProductAsync("Rezeptheft", "rezeptheft", "5,00", "versand", "kind=digital");
        var shop = new Visitor(host);
        await shop.AddAsync(bowl);
        Assert.Contains("Noch 25,00 € bis zum kostenlosen Versand.", await shop.GetAsync("/shop/cart"));
        // An Austrian address has no shipping rate that delivers there, so placing the order is
        // refused with 422 and the reason on the page.
        var abroad = await shop.PostAsync("/shop/checkout", "action=place", "email=versand@example.test", "b_name=Erika Muster", "b_line1=Gasse 1",
            "b_zip=1010", "b_city=Wien", "b_country=AT", "pay=bank", "terms=1");
        Assert.Equal((HttpStatusCode)422, abroad.StatusCode);
        Assert.Contains("Nach Österreich können wir nicht liefern.", await Visitor.TextOf(abroad));

        // The refused checkout kept the first bowl, so adding one more makes 50,00 € and reaches
        // the threshold, which the order page shows as 0,00 € shipping.
        await shop.AddAsync(bowl);
        Assert.Matches("Versand \\(Standardversand Deutschland\\)\\s*</[^>]+>\\s*<[^>]+>0,00 €", await shop.GetAsync(await shop.CheckoutAsync("versand@example.test")));

        var digital = new Visitor(host);
        await digital.AddAsync(book);
        // A cart holding only a digital product needs no shipping.
        Assert.Contains("Kein Versand nötig.", await digital.GetAsync("/shop/cart"));
    }

    [Fact]
    public async Task TheSameProductAddedTwiceIsOneLineAndVariantsAreLinesOfTheirOwn()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.CategoryAsync("Zeilen", "zeilen");
        // The variant fields are posted as an indexed list with a count; neither variant changes
        // the price.
        var shirt = await admin.ProductAsync("Schürze", "schuerze", "20,00", "zeilen",
            "variants.count=2", "variants.0.name=Blau", "variants.0.delta=0", "variants.1.name=Grün", "variants.1.delta=0");
        // Variant ids exist only after saving, so they are read back from the product's admin
        // form.
        var cart = await admin.GetAsync("/admin/p/shop/products/" + shirt);
        var blue = Regex.Match(cart, "name=\"variants.0.id\" value=\"(\\d+)\"").Groups[1].Value;
        var green = Regex.Match(cart, "name=\"variants.1.id\" value=\"(\\d+)\"").Groups[1].Value;
        var shop = new Visitor(host);
        await shop.AddAsync(shirt, 1, long.Parse(blue));
        // The second add of the same product and variant merges into one line: 1 + 2 = 3.
        await shop.AddAsync(shirt, 2, long.Parse(blue));
        await shop.AddAsync(shirt, 1, long.Parse(green));
        var page = await shop.GetAsync("/shop/cart");
        Assert.Contains($"name=\"q:{shirt}:{blue}\" value=\"3\"", page);
        Assert.Contains($"name=\"q:{shirt}:{green}\" value=\"1\"", page);
        // The item count sums quantities across lines: 3 blue + 1 green = 4.
        Assert.Contains("4 Artikel", page);
    }

    [Fact]
    public async Task CheckoutRefusesMissingTermsAndTheDigitalWaiver()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.BankAsync();
        await admin.CategoryAsync("Pflicht", "pflicht");
        var pattern = await admin.ProductAsync("Schnittmuster", "schnittmuster", "7,00", "pflicht", "kind=digital");
        var shop = new Visitor(host);
        await shop.AddAsync(pattern);
        // The base fields leave out both "terms" and "waiver", so each refusal can be triggered in
        // turn.
        var fields = new[] { "action=place", "email=pflicht@example.test", "b_name=Erika Muster", "b_line1=Weg 2", "b_zip=10115", "b_city=Berlin", "b_country=DE", "pay=bank" };
        Assert.Contains("Bitte akzeptieren Sie die AGB", await Visitor.TextOf(await shop.PostAsync("/shop/checkout", fields)));
        Assert.Contains("Für digitale Inhalte benötigen wir Ihre ausdrückliche Zustimmung", await Visitor.TextOf(await shop.PostAsync("/shop/checkout", fields.Append("terms=1").ToArray())));
        // A new visitor has an empty cart, and checkout sends them back to the cart page instead
        // of validating the form.
        Assert.Equal("/shop/cart", (await new Visitor(host).PostAsync("/shop/checkout", fields.Append("terms=1").ToArray())).Headers.Location!.ToString());
    }

    [Fact]
    public async Task WithdrawalRepeatedIsOneReceiptAndACancelledOrderIsNotOffered()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.BankAsync();
        await admin.CategoryAsync("Widerruf", "widerruf");
        var mug = await admin.ProductAsync("Henkelbecher", "henkelbecher", "9,00", "widerruf");
        var shop = new Visitor(host);
        await shop.AddAsync(mug);
        var kept = Visitor.Number(await shop.CheckoutAsync("zweimal@example.test"));
        await shop.AddAsync(mug);
        var cancelled = await shop.CheckoutAsync("zweimal@example.test");
        // The second order is cancelled so the order picker below can show that cancelled orders
        // are left out.
        await shop.PostAsync(cancelled.Replace("&new=1", ""), "action=cancel");

        var fields = new[] { "name=Erika Muster", "email=zweimal@example.test", "order=" + kept, "action=confirm" };
        // A withdrawal receipt number is read from the confirmation page in the form WR-, eight
        // digits, a dash and a counter.
        var first = Regex.Match(await Visitor.TextOf(await shop.PostAsync("/shop/widerrufen", fields)), "WR-\\d{8}-\\d+").Value;
        var again = Regex.Match(await Visitor.TextOf(await shop.PostAsync("/shop/widerrufen", fields)), "WR-\\d{8}-\\d+").Value;
        // Repeating the same withdrawal returns the same receipt number, and the outbox holds just
        // one received-mail carrying it.
        Assert.Equal(first, again);
        Assert.Single(Outbox.Of(host, "shop.withdrawal.received"), m => m.Contains(first));
        // Skipping the first field drops the name, which the form requires.
        Assert.Contains("Bitte geben Sie Ihren Namen an.", await Visitor.TextOf(await shop.PostAsync("/shop/widerrufen", fields.Skip(1).ToArray())));

        // The order picker is read after registering with the same email as both orders.
        await shop.PostAsync("/anmelden/registrieren", "name=Erika Muster", "email=zweimal@example.test", "password=geheim123");
        var picker = await shop.GetAsync("/shop/widerrufen/orders");
        Assert.Contains("order=" + kept, picker);
        Assert.DoesNotContain("order=" + Visitor.Number(cancelled), picker);
    }

    [Fact]
    public async Task DownloadsStopAtTheLimitAndNeedTheOrdersKey()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.BankAsync();
        // Two downloads are allowed per purchase, so a third request gets 410 Gone.
        await admin.SettingsAsync("downloads.limit=2");
        await admin.CategoryAsync("Dateien", "dateien");
        var plan = await admin.ProductAsync("Bauplan", "bauplan", "4,00", "dateien", "kind=digital");
        await admin.UploadAsync(plan, "plan.txt", "Plan"u8.ToArray());
        var shop = new Visitor(host);
        await shop.AddAsync(plan);
        var url = (await shop.CheckoutAsync("plan@example.test")).Replace("&new=1", "");
        // Before payment the order page shows no download link.
        Assert.DoesNotContain("/shop/download/", await shop.GetAsync(url));
        await admin.PostAsync($"/admin/p/shop/orders/{await admin.OrderIdAsync(Visitor.Number(url))}", "action=paid");
        var download = Regex.Match(await shop.GetAsync(url), "href=\"(/shop/download/[^\"]+)\"").Groups[1].Value.Replace("&amp;", "&");
        // The link's query string is removed, and without it a stranger's request answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await new Visitor(host).Http.GetAsync(download.Split('?')[0])).StatusCode);
        // The first and second downloads answer 200, using up the limit of two set above.
        Assert.Equal(HttpStatusCode.OK, (await shop.Http.GetAsync(download)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await shop.Http.GetAsync(download)).StatusCode);
        Assert.Equal(HttpStatusCode.Gone, (await shop.Http.GetAsync(download)).StatusCode);
    }
}

/// <summary>Order numbers on a host of their own, so the counter starts where the setting says.</summary>
public sealed class OrderNumberTests(ShopHostFixture host) : IClassFixture<ShopHostFixture>
{
    /// <summary>
    /// This class has its own fixture, so no earlier order from another test class has advanced the
    /// counter before the settings are applied.
    /// </summary>
    [Fact]
    public async Task OrderNumbersStartAtTheSettingWithTheirPrefixAndCountUp()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.BankAsync();
        await admin.SettingsAsync("order.prefix=B-", "order.start=5000");
        await admin.CategoryAsync("Nummern", "nummern");
        var jar = await admin.ProductAsync("Einmachglas", "einmachglas", "3,00", "nummern");
        var shop = new Visitor(host);
        await shop.AddAsync(jar);
        // Visitor.Number takes the order number from the order page address, up to any query
        // string.
        Assert.Equal("B-5000", Visitor.Number(await shop.CheckoutAsync("nummer@example.test")));
        await shop.AddAsync(jar);
        // The next order counts up by one from the start value: 5000 then 5001.
        Assert.Equal("B-5001", Visitor.Number(await shop.CheckoutAsync("nummer@example.test")));
    }
}
