// The storefront jobs through the routes as the host stand-in serves them, on data entered
// through the admin pages within each test.
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Shop.Tests;

/// <summary>
/// All tests in the class share one ShopHostFixture instance, so data entered in one test can still
/// be there in the next. For that reason each test names its own categories, products and e-mail
/// addresses.
/// </summary>
public sealed class StorefrontTests(ShopHostFixture host) : IClassFixture<ShopHostFixture>
{
    [Fact]
    public async Task CatalogCategoryPageFiltersSortsAndPages()
    {
        // Visitor.AdminAsync gives a signed-in admin whose helpers enter settings, categories and
        // products. The later new Visitor(host) makes the storefront requests.
        var admin = await Visitor.AdminAsync(host);
        // Three per page against four Becher products forces a second page.
        await admin.SettingsAsync("catalog.perPage=3");
        await admin.CategoryAsync("Becher", "becher");
        await admin.ProductAsync("Becher Rot", "becher-rot", "12,00", "becher", "tags=rot");
        await admin.ProductAsync("Becher Blau", "becher-blau", "8,00", "becher", "tags=blau");
        await admin.ProductAsync("Becher Gelb", "becher-gelb", "20,00", "becher");
        await admin.ProductAsync("Becher Weiss", "becher-weiss", "15,00", "becher");
        var shop = new Visitor(host);

        var first = await shop.GetAsync("/shop/categories/becher?sort=price_asc");
        Assert.Contains("4 Produkte", first);
        Assert.True(first.IndexOf("Becher Blau", StringComparison.Ordinal) < first.IndexOf("Becher Rot", StringComparison.Ordinal));
        Assert.DoesNotContain("Becher Gelb", first);
        Assert.Contains("Becher Gelb", await shop.GetAsync("/shop/categories/becher?sort=price_asc&page=2"));
        // Only Becher Rot carries the tag rot, so the count is in the singular.
        var red = await shop.GetAsync("/shop/categories/becher?tag=rot");
        Assert.Contains("1 Produkt", red);
        Assert.DoesNotContain("Becher Blau", red);
        // price.max=10 keeps only Blau at 8,00, because Rot at 12,00 is over the bound.
        var cheap = await shop.GetAsync("/shop/categories/becher?price.max=10");
        Assert.Contains("Becher Blau", cheap);
        Assert.DoesNotContain("Becher Rot", cheap);
        // The tag filter group links to the shop-wide listing with the tag as its query, not to
        // the category.
        Assert.Contains("/shop?tag=rot", await shop.GetAsync("/shop/filters?group=tag"));
    }

    [Fact]
    public async Task CategoryAndTagIndexesListWhatTheAdminEntered()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.CategoryAsync("Kannen", "kannen");
        await admin.ProductAsync("Teekanne", "teekanne", "30,00", "kannen", "tags=porzellan");
        var shop = new Visitor(host);
        // The category index links by slug, while the tag index only has to show the tag name
        // given when the product was entered.
        Assert.Contains("href=\"/shop/categories/kannen\"", await shop.GetAsync("/shop/categories"));
        Assert.Contains("porzellan", await shop.GetAsync("/shop/tags"));
    }

    [Fact]
    public async Task SuggestionsNameProductsCategoriesAndASpellingFix()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.CategoryAsync("Zuckerdosen", "zuckerdosen");
        await admin.ProductAsync("Zuckerdose Emaille", "zuckerdose-emaille", "9,50", "zuckerdosen");
        var shop = new Visitor(host);
        // Suggest answers with JSON holding products and categories arrays. The prefix zucker hits
        // both the product and the category, each linked by slug.
        var hit = JsonNode.Parse(await shop.GetAsync("/shop/suggest?q=zucker"))!;
        Assert.Equal("/shop/zuckerdose-emaille", hit["products"]![0]!["url"]!.GetValue<string>());
        Assert.Equal("/shop/categories/zuckerdosen", hit["categories"]![0]!["url"]!.GetValue<string>());
        // emaile, one l short, matches no product, yet the reply proposes emaille, compared
        // without regard to case.
        var typo = JsonNode.Parse(await shop.GetAsync("/shop/suggest?q=emaile"))!;
        Assert.Empty(typo["products"]!.AsArray());
        Assert.Equal("emaille", typo["didYouMean"]!.GetValue<string>(), ignoreCase: true);
    }

    [Fact]
    public async Task ProductPageShowsVariantsAttributesAndRelatedProducts()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.CategoryAsync("Schalen", "schalen");
        // The attribute form posts to id 0 and is answered with a redirect. The test does not know
        // the new attribute's number, so it reads the field name, attr_ plus digits, from the
        // product form at id 0.
        Assert.Equal(HttpStatusCode.Redirect, (await admin.PostAsync("/admin/p/shop/attributes/0", "action=save", "name=Glasur", "kind=choice", "options=matt\nglänzend")).StatusCode);
        var attr = Regex.Match(await admin.GetAsync("/admin/p/shop/products/0"), "name=\"(attr_\\d+)\"").Groups[1].Value;
        // Klein adds nothing and has stock 4. Groß adds 2,50 and has stock 0, so with track_stock
        // on it must show as a disabled, sold-out option.
        await admin.ProductAsync("Müslischale", "mueslischale", "14,00", "schalen", "attrs=1", attr + "=matt", "track_stock=1",
            "variants.count=2", "variants.0.name=Klein", "variants.0.delta=0", "variants.0.stock=4",
            "variants.1.name=Groß", "variants.1.delta=2,50", "variants.1.stock=0");
        await admin.ProductAsync("Suppenschale", "suppenschale", "16,00", "schalen");
        var page = await new Visitor(host).GetAsync("/shop/mueslischale");
        // The lowest price over the variants is 14,00 + 0, shown after ab.
        Assert.Contains("ab 14,00 €", page);
        Assert.Contains(">Klein</option>", page);
        Assert.Contains("disabled>Groß (+2,50 €) – Ausverkauft", page);
        Assert.Contains("Glasur", page);
        Assert.Contains("matt", page);
        // Suppenschale shares the Schalen category and is expected among the page's product links.
        Assert.Contains("href=\"/shop/suppenschale\"", page);
    }

    [Fact]
    public async Task BrandIndexAndBrandPageListTheBrandsProducts()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.CategoryAsync("Vasen", "vasen");
        // The brand is saved as active with slug manufaktur-nord, which the product then names in
        // its brand field.
        Assert.Equal(HttpStatusCode.Redirect, (await admin.PostAsync("/admin/p/shop/brands/0", "action=save", "name=Manufaktur Nord", "slug=manufaktur-nord", "summary=Aus dem Norden", "active=1")).StatusCode);
        await admin.ProductAsync("Bodenvase", "bodenvase", "45,00", "vasen", "brand=manufaktur-nord");
        var shop = new Visitor(host);
        Assert.Contains("href=\"/shop/brands/manufaktur-nord\"", await shop.GetAsync("/shop/brands"));
        var brand = await shop.GetAsync("/shop/brands/manufaktur-nord");
        Assert.Contains("Aus dem Norden", brand);
        Assert.Contains("href=\"/shop/bodenvase\"", brand);
    }

    [Fact]
    public async Task CartChangesQuantitiesRemovesLinesAndTakesACoupon()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.CategoryAsync("Krüge", "kruege");
        // The value ProductAsync returns is what AddAsync takes and what the cart fields q:{id}:0
        // and line={id}:0 use to address the product's line.
        var jug = await admin.ProductAsync("Wasserkrug", "wasserkrug", "20,00", "kruege");
        var lid = await admin.ProductAsync("Krugdeckel", "krugdeckel", "5,00", "kruege");
        await admin.CouponAsync("KRUG10", "percent", "10");
        var shop = new Visitor(host);
        await shop.AddAsync(jug);
        await shop.AddAsync(lid);
        // Both lines are set in one post, Wasserkrug to 3 and Krugdeckel to 1. Krugdeckel is then
        // removed, leaving 3 × 20,00 = 60,00.
        await shop.PostAsync("/shop/cart", "action=update", $"q:{jug}:0=3", $"q:{lid}:0=1");
        await shop.PostAsync("/shop/cart", "action=remove", $"line={lid}:0");
        // KRUG10 at 10 percent takes 6,00 off 60,00, giving 54,00. The expected discount is
        // written with the Unicode minus sign, not a hyphen.
        var cart = await Visitor.TextOf(await shop.PostAsync("/shop/cart", "action=coupon", "code=KRUG10"));
        Assert.Contains($"name=\"q:{jug}:0\" value=\"3\"", cart);
        Assert.DoesNotContain("Krugdeckel", cart);
        Assert.Contains("Zwischensumme", cart);
        Assert.Contains("60,00 €", cart);
        Assert.Contains("−6,00 €", cart);
        Assert.Contains("54,00 €", cart);
        Assert.Contains("Diesen Gutschein-Code gibt es nicht.", await Visitor.TextOf(await shop.PostAsync("/shop/cart", "action=coupon", "code=NIX")));
    }

    [Fact]
    public async Task CheckoutByBankTransferLeadsToTheOrderPageAndRefusesAnEmptyField()
    {
        var admin = await Visitor.AdminAsync(host);
        // BankAsync sets up bank transfer, which pay=bank and the IBAN on the order page depend
        // on.
        await admin.BankAsync();
        await admin.CategoryAsync("Teller", "teller");
        var plate = await admin.ProductAsync("Speiseteller", "speiseteller", "18,00", "teller");
        var shop = new Visitor(host);
        await shop.AddAsync(plate, 2);
        // Every field but the e-mail is filled, so the 422 can only come from the empty address.
        var refused = await shop.PostAsync("/shop/checkout", "action=place", "email=", "b_name=Erika Muster", "b_line1=Weg 2",
            "b_zip=10115", "b_city=Berlin", "b_country=DE", "pay=bank", "terms=1");
        Assert.Equal((HttpStatusCode)422, refused.StatusCode);
        Assert.Contains("Bitte geben Sie eine gültige E-Mail-Adresse an.", await Visitor.TextOf(refused));

        // CheckoutAsync places the order and returns the order page URL, from which Visitor.Number
        // takes the order number.
        var url = await shop.CheckoutAsync("teller@example.test");
        var order = await shop.GetAsync(url);
        Assert.Contains("Bestellung " + Visitor.Number(url), order);
        Assert.Contains("IBAN DE02 1203 0000 0000 2020 51", order);
        Assert.Contains("Gesamt", order);
        // Two plates at 18,00 make 36,00. The expected total is 4,90 € above that, the same gap
        // the mail test finds between 25,00 and 29,90 €.
        Assert.Contains("40,90 €", order);
    }

    [Fact]
    public async Task PaidOrderGivesAnInvoicePdfAndTheDigitalDownload()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.BankAsync();
        await admin.CategoryAsync("Bücher", "buecher");
        // This is a digital product at 7 percent tax. The file uploaded next is what the download
        // link must return.
        var book = await admin.ProductAsync("Glasurbuch", "glasurbuch", "19,99", "buecher", "kind=digital", "tax=7");
        await admin.UploadAsync(book, "glasuren.txt", "Glasuren von A bis Z"u8.ToArray());
        var shop = new Visitor(host);
        await shop.AddAsync(book);
        var url = await shop.CheckoutAsync("buch@example.test");
        var number = Visitor.Number(url);
        // The order is marked paid through the admin by its internal id, looked up from the
        // number. The invoice and download links are read only after that.
        Assert.Equal(HttpStatusCode.Redirect, (await admin.PostAsync($"/admin/p/shop/orders/{await admin.OrderIdAsync(number)}", "action=paid")).StatusCode);

        // &new=1 is dropped from the URL that checkout returned before the page is read again.
        var order = await shop.GetAsync(url.Replace("&new=1", ""));
        // The href comes from HTML, so &amp; is turned back into & before the request. Only a link
        // whose query holds pdf=1 is taken.
        var invoice = Regex.Match(order, "href=\"(/shop/invoice/[^\"]*pdf=1[^\"]*)\"").Groups[1].Value.Replace("&amp;", "&");
        var pdf = await shop.Http.GetAsync(invoice);
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
        var text = PdfText(await pdf.Content.ReadAsByteArrayAsync());
        Assert.Contains("Rechnung", text);
        Assert.Contains("Bestellnummer: " + number, text);
        Assert.Contains("Glasurbuch", text);
        Assert.Contains("19,99 €", text);

        var download = Regex.Match(order, "href=\"(/shop/download/[^\"]+)\"").Groups[1].Value.Replace("&amp;", "&");
        Assert.Equal("Glasuren von A bis Z", await (await shop.Http.GetAsync(download)).Content.ReadAsStringAsync());
        // Swapping the t parameter for another value must give 404, so the download depends on
        // that token.
        Assert.Equal(HttpStatusCode.NotFound, (await shop.Http.GetAsync(Regex.Replace(download, "t=[^&]+", "t=wrong"))).StatusCode);
    }

    /// <summary>The text of a PDF as poppler's pdftotext reads it.</summary>
    static string PdfText(byte[] pdf)
    {
        // With - as both input and output, pdftotext reads the PDF from stdin and writes text to
        // stdout. -layout keeps each line's layout, so phrases on one line stay together for the
        // Contains checks.
        var run = Process.Start(new ProcessStartInfo("pdftotext", "-layout - -") { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        run.StandardInput.BaseStream.Write(pdf);
        // Closing stdin ends the input; without it pdftotext would wait for more bytes.
        run.StandardInput.Close();
        // Output is read to the end before WaitForExit, so a full output pipe cannot block the
        // process while the test waits for it.
        var text = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Equal(0, run.ExitCode);
        return text;
    }

    [Fact]
    public async Task SigningUpShowsTheGuestOrderUnderKontoWithAddressesProfileAndExport()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.BankAsync();
        await admin.CategoryAsync("Dosen", "dosen");
        var tin = await admin.ProductAsync("Keksdose", "keksdose", "11,00", "dosen");
        var shop = new Visitor(host);
        await shop.AddAsync(tin);
        var number = Visitor.Number(await shop.CheckoutAsync("konto@example.test"));
        // Before sign-up /konto redirects. Registering with the guest order's e-mail must then
        // list that order under the account.
        Assert.Equal(HttpStatusCode.Redirect, (await shop.Http.GetAsync("/konto")).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await shop.PostAsync("/anmelden/registrieren", "name=Konto Kundin", "email=konto@example.test", "password=geheim123", "returnUrl=/konto")).StatusCode);

        Assert.Contains($"href=\"/shop/order/{number}\"", await shop.GetAsync("/konto"));
        Assert.Contains($"href=\"/shop/order/{number}\"", await shop.GetAsync("/konto/bestellungen"));
        await shop.PostAsync("/konto/adressen", "action=save", "id=0", "label=Zuhause", "name=Konto Kundin", "line1=Gasse 5", "zip=20095", "city=Hamburg", "country=DE", "is_default=1");
        Assert.Contains("Gasse 5", await shop.GetAsync("/konto/adressen"));
        // The password change needs the current password chosen at sign-up.
        Assert.Contains("Ihr Passwort wurde geändert.", await Visitor.TextOf(await shop.PostAsync("/konto/profil", "action=password", "current=geheim123", "new=anderes123")));
        // The export must hold the guest order and the address saved above.
        var export = JsonNode.Parse(await shop.GetAsync("/konto/export"))!;
        Assert.Equal(number, export["orders"]![0]!["number"]!.GetValue<string>());
        Assert.Equal("Hamburg", export["addresses"]![0]!["city"]!.GetValue<string>());
    }

    [Fact]
    public async Task WithdrawalIsReviewedConfirmedAndTheGuaranteePageShowsItsNotice()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.BankAsync();
        await admin.CategoryAsync("Löffel", "loeffel");
        var spoon = await admin.ProductAsync("Holzlöffel", "holzloeffel", "6,00", "loeffel");
        var shop = new Visitor(host);
        await shop.AddAsync(spoon);
        var url = await shop.CheckoutAsync("widerruf@example.test");
        var number = Visitor.Number(url);
        // The order URL carries a t token, which the withdrawal form needs in order to prefill the
        // e-mail.
        var token = Regex.Match(url, "t=([^&]+)").Groups[1].Value;
        Assert.Contains("value=\"widerruf@example.test\"", await shop.GetAsync($"/shop/widerrufen?order={number}&t={token}"));
        var fields = new[] { "name=Erika Muster", "email=widerruf@example.test", "order=" + number, "t=" + token, "message=Zu klein" };
        // review only shows a confirmation step. confirm files the withdrawal and gives a
        // reference made of WR-, eight digits, a dash and more digits.
        Assert.Contains("Widerruf bestätigen", await Visitor.TextOf(await shop.PostAsync("/shop/widerrufen", fields.Append("action=review").ToArray())));
        var done = await Visitor.TextOf(await shop.PostAsync("/shop/widerrufen", fields.Append("action=confirm").ToArray()));
        Assert.Contains("Ihr Widerruf ist eingegangen", done);
        Assert.Matches("WR-\\d{8}-\\d+", done);

        var guarantee = await shop.GetAsync("/shop/gewaehrleistung");
        // The guarantee page embeds its notice as an image from the de route, and that route is
        // served as SVG.
        Assert.Contains("src=\"/shop/gewaehrleistung/notice/de\"", guarantee);
        var notice = await shop.Http.GetAsync("/shop/gewaehrleistung/notice/de");
        Assert.Equal("image/svg+xml", notice.Content.Headers.ContentType!.MediaType);
        Assert.Contains("<svg", await notice.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task EachOrderMailIsSentAtItsMomentWithItsValues()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.BankAsync();
        await admin.CategoryAsync("Tabletts", "tabletts");
        var tray = await admin.ProductAsync("Serviertablett", "serviertablett", "25,00", "tabletts");
        var shop = new Visitor(host);
        await shop.AddAsync(tray);
        var number = Visitor.Number(await shop.CheckoutAsync("mails@example.test"));
        // Mail asserts that exactly one message of the given template mentions this order. A
        // template sent twice for the order, or not at all, fails the test.
        string Mail(string template) => Assert.Single(Outbox.Of(host, template), m => m.Contains(number));
        Assert.Contains("To: mails@example.test", Mail("shop.order.placed"));
        Assert.Contains("Bitte überweisen Sie 29,90 €", Mail("shop.order.placed"));
        Assert.Contains("To: owner@shop.test", Mail("shop.admin.placed"));

        var id = await admin.OrderIdAsync(number);
        await admin.PostAsync($"/admin/p/shop/orders/{id}", "action=paid");
        Assert.Contains("Zahlung erhalten – Bestellung " + number, Mail("shop.order.paid"));
        Assert.Contains("To: owner@shop.test", Mail("shop.admin.order"));
        // notify=1 asks for the shipped mail, and the tracking number must appear in it as a
        // piececode value.
        await admin.PostAsync($"/admin/p/shop/orders/{id}", "action=ship", "carrier=dhl", "tracking=00340434161234567890", "notify=1");
        Assert.Contains("piececode=00340434161234567890", Mail("shop.order.shipped"));
        // This is a partial refund of 5,00, and the mail names the amount and the order number.
        await admin.PostAsync($"/admin/p/shop/orders/{id}", "action=refund", "amount=5,00", "refunded=0");
        Assert.Contains("wir haben 5,00 € zur Bestellung " + number + " erstattet", Mail("shop.order.refunded"));

        // A second order from the same address is cancelled through its own order page. The
        // single-match check filters by that order's number, so the first order's mails don't
        // count.
        await shop.AddAsync(tray);
        var second = await shop.CheckoutAsync("mails@example.test");
        await shop.PostAsync(second.Replace("&new=1", ""), "action=cancel");
        Assert.Contains("Ihre Bestellung " + Visitor.Number(second) + " wurde storniert", Assert.Single(Outbox.Of(host, "shop.order.cancelled"), m => m.Contains(Visitor.Number(second))));

        // This confirm carries no t token. The received mail names the first order, and the admin
        // copy sets Reply-To to the customer.
        await shop.PostAsync("/shop/widerrufen", "name=Erika Muster", "email=mails@example.test", "order=" + number, "action=confirm");
        Assert.Contains("Bestellung: " + number, Mail("shop.withdrawal.received"));
        Assert.Contains("Reply-To: mails@example.test", Mail("shop.admin.withdrawal"));
    }

    [Fact]
    public async Task HostShowsTheBlocksMenuElementsLinkTargetsTemplatePartsAndPageRoles()
    {
        var admin = await Visitor.AdminAsync(host);
        await admin.CategoryAsync("Untersetzer", "untersetzer");
        await admin.ProductAsync("Korkuntersetzer", "korkuntersetzer", "3,00", "untersetzer", "tags=kork");
        // The admin site page previews the shop_products block with source, category and heading
        // passed as f_ parameters. The same page lists category options, link targets, template
        // parts with their kind, and page roles.
        var site = await admin.GetAsync("/admin/site?block=shop_products&f_source=category&f_category=untersetzer&f_heading=Neu+im+Shop");
        Assert.Contains("Neu im Shop", site);
        Assert.Contains("href=\"/shop/korkuntersetzer\"", site);
        Assert.Contains("<option value=\"untersetzer\">Untersetzer</option>", site);
        Assert.Contains("/shop/categories/untersetzer</small>", site);
        Assert.Contains("catalog.grid_html (html)", site);
        Assert.Contains("(catalog)</summary>", site);
        // A storefront page must link the cart and the withdrawal form and wrap block output in
        // the shop-block and slot classes.
        var shell = await new Visitor(host).GetAsync("/shop/categories/untersetzer");
        Assert.Contains("href=\"/shop/cart\"", shell);
        Assert.Contains("href=\"/shop/widerrufen\"", shell);
        Assert.Contains("class=\"shop shop-block shop-slot\"", shell);
    }
}
