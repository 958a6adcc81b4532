// The shop's admin section through its pages as the host stand-in serves them after admin sign-in,
// with orders placed through the shop's own cart and checkout.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Shop.Tests;

/// <summary>A host with bank transfer switched on and one product "Teekanne" with two variants (stock 5 and 3),
/// all set up through the admin pages.</summary>
public sealed class AdminFixture : IAsyncLifetime
{
    /// <summary>
    /// The host is created with the fixture but started only in InitializeAsync. xUnit makes one
    /// AdminFixture per test class that asks for it, so the host, its catalogue and its orders are
    /// shared by all tests of that class.
    /// </summary>
    public ShopHostFixture Host { get; } = new();
    /// <summary>
    /// Set in InitializeAsync; the null! only quiets the nullable warning until then.
    /// </summary>
    public HttpClient Admin { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The host has to be running before AdminAsync can sign in, so these two awaits keep this
        // order.
        await Host.InitializeAsync();
        Admin = await Host.AdminAsync();
        // Bank transfer is switched on before any order, because OrderAsync checks out with
        // pay=bank. SubmitAsync picks the settings form as the first one with a bank.details
        // field.
        await Admin.SubmitAsync("/admin/p/shop/_settings", "bank.details", ("bank.enabled", "1"), ("bank.details", "IBAN DE00 1234"));
        await Admin.SubmitAsync("/admin/p/shop/categories/new", "name", ("name", "Teekannen"));
        // The category "teekannen" is the one saved on the line above. The tests reach this
        // product by the slug "teekanne", and its variants by row: row 0 is "1 Liter" with stock
        // 5, row 1 is "2 Liter" with a price step of 5,00 and stock 3.
        var r = await Admin.SubmitAsync("/admin/p/shop/products/new", "title", ("title", "Teekanne"), ("price", "24,90"),
            ("category", "teekannen"), ("sku", "TK-1"), ("stock", "10"), ("track_stock", "1"),
            ("variants.0.name", "1 Liter"), ("variants.0.stock", "5"), ("variants.0.sku", "TK-1L"),
            ("variants.1.name", "2 Liter"), ("variants.1.delta", "5,00"), ("variants.1.stock", "3"), ("variants.1.sku", "TK-2L"));
        // A redirect counts as a successful save. A form shown again with an error comes back as
        // 200, as the last theory checks.
        Assert.Equal(HttpStatusCode.Redirect, r.Status);
    }

    public Task DisposeAsync() => Host.DisposeAsync();

    /// <summary>Places an order in the shop as a guest paying by bank transfer; gives its number and admin page.</summary>
    public async Task<(string Number, string Page)> OrderAsync(string slug, int variantRow, int qty, string email)
    {
        // A second client, apart from Admin, plays the customer, so the cart and checkout run
        // without the admin's sign-in.
        var shop = Host.Client();
        // The add-to-cart form is the first post form on the product page that has a product
        // field. Its other fields, hidden ones included, are posted back unchanged.
        var add = AdminForms.Parse(await shop.GetStringAsync("/shop/" + slug)).First(f => f.Any(kv => kv.Key == "product"));
        // Variant ids are read from the admin edit page, where each row carries a variants.N.id
        // input. variantRow indexes the matches in page order, so for the fixture's product 0 is
        // "1 Liter" and 1 is "2 Liter".
        var variant = Regex.Matches(await Admin.GetStringAsync(await ProductPageAsync(slug)), "name=\"variants\\.\\d+\\.id\" value=\"(\\d+)\"")[variantRow].Groups[1].Value;
        // With replaces the form's variant and qty fields, or adds them. The cart response is not
        // checked here; an empty cart shows up below as a missing order number.
        await shop.PostAsync("/shop/cart", new FormUrlEncodedContent(AdminForms.With(add, [("variant", variant), ("qty", qty.ToString())])));
        var placed = await shop.SubmitAsync("/shop/checkout", "email", ("email", email), ("b_name", "Kim Kunde"),
            ("b_line1", "Weg 2"), ("b_zip", "12345"), ("b_city", "Stadt"), ("pay", "bank"), ("terms", "1"));
        // A placed order redirects to /shop/order/{number}. The group stops at '?', so a Location
        // of /shop/order/1001?k=x gives "1001". With no redirect, Location is "" and number stays
        // empty.
        var number = Regex.Match(placed.Location, "/shop/order/([^?]+)").Groups[1].Value;
        // When this fails, the checkout page's text becomes the assertion message.
        Assert.True(number != "", placed.Text);
        var list = await Admin.GetStringAsync("/admin/p/shop/orders");
        // Each order's row in the list has a data-search value that starts with its number and a
        // space. The lazy .*? with Singleline then takes the first order link after that point,
        // which is that row's detail id.
        var id = Regex.Match(list, $"data-search=\"{number} [^\"]*\".*?/admin/p/shop/orders/(\\d+)", RegexOptions.Singleline).Groups[1].Value;
        return (number, "/admin/p/shop/orders/" + id);
    }

    public async Task<string> ProductPageAsync(string slug)
    {
        var list = await Admin.GetStringAsync("/admin/p/shop/products");
        // The product's admin id comes from the list row where its edit link is followed directly
        // by its storefront link /shop/{slug}. An unknown slug gives an empty id, and so the bare
        // products path.
        return "/admin/p/shop/products/" + Regex.Match(list, $"/admin/p/shop/products/(\\d+)\">[^<]*</a> <a href=\"/shop/{slug}\"").Groups[1].Value;
    }

    /// <summary>The stock column of a product's variant rows, as its edit page shows them.</summary>
    public async Task<string[]> VariantStockAsync(string slug) =>
        Regex.Matches(await Admin.GetStringAsync(await ProductPageAsync(slug)), "name=\"variants\\.\\d+\\.stock\" value=\"(\\d*)\"")
            .Select(m => m.Groups[1].Value).Where(v => v.Length > 0).ToArray();

    /// <summary>
    /// Mails are files named …-{template}.eml in the host's outbox folder. They are returned sorted
    /// by file name, as full texts with headers, so tests can look for a "To: " line.
    /// </summary>
    public string[] Outbox(string template) =>
        Directory.GetFiles(Path.Combine(Host.DataFolder, "outbox"), "*-" + template + ".eml").Order().Select(File.ReadAllText).ToArray();
}

/// <summary>Reads a page's post forms as a browser would send them and posts one back with some fields changed.</summary>
public static class AdminForms
{
    /// <summary>
    /// Location is "" when the response has none, so tests can compare it or use it in a regex
    /// without a null check.
    /// </summary>
    public record Posted(HttpStatusCode Status, string Location, string Html)
    {
        /// <summary>The page's words: tags, styles and scripts out, entities decoded, spaces collapsed.</summary>
        public string Text => Words(Html);
    }

    /// <summary>
    /// Style and script elements go out whole, and every other tag becomes a space. Then runs of
    /// whitespace collapse, and only after that are entities decoded. "&lt;p&gt;Tee &amp;amp;
    /// &lt;b&gt;Kanne&lt;/b&gt;&lt;/p&gt;" gives " Tee &amp; Kanne " with its outer spaces kept. A
    /// decoded &amp;nbsp; therefore stays a separate character and is not collapsed.
    /// </summary>
    public static string Words(string html) =>
        WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<(style|script)\\b.*?</\\1>|<[^>]+>", " ", RegexOptions.Singleline), "\\s+", " "));

    /// <summary>
    /// Only forms whose tag begins exactly with &lt;form method="post" are read, in page order.
    /// Each form becomes its fields in source order, with duplicate names kept, as
    /// FormUrlEncodedContent will send them.
    /// </summary>
    public static List<List<KeyValuePair<string, string>>> Parse(string html)
    {
        var forms = new List<List<KeyValuePair<string, string>>>();
        // The lazy match ends each form at the first </form> after its start.
        foreach (Match f in Regex.Matches(html, "<form method=\"post\"[^>]*>(.*?)</form>", RegexOptions.Singleline))
        {
            var fields = new List<KeyValuePair<string, string>>();
            // The three alternatives are an input's attributes, a textarea's name and content, and
            // a select's name and options. A select is only found when name is its sole attribute.
            foreach (Match m in Regex.Matches(f.Groups[1].Value,
                         "<input ([^>]*)>|<textarea [^>]*name=\"([^\"]*)\"[^>]*>(.*?)</textarea>|<select name=\"([^\"]*)\">(.*?)</select>", RegexOptions.Singleline))
            {
                if (m.Groups[1].Success)
                {
                    var a = m.Groups[1].Value;
                    // A missing attribute gives "", because a failed Match has an empty group
                    // value.
                    string Attr(string n) => WebUtility.HtmlDecode(Regex.Match(a, " ?" + n + "=\"([^\"]*)\"").Groups[1].Value);
                    // && binds tighter than ||, so file inputs are always skipped, while
                    // checkboxes and radios are skipped only when unchecked, as a browser does.
                    // For example, <input type="checkbox" name="terms" value="1"> is left out, and
                    // the same input with " checked" sends terms=1.
                    if (Attr("type") == "file" || Attr("type") is "checkbox" or "radio" && !a.Contains(" checked")) continue;
                    // Nameless inputs are dropped. Every named submit button is kept, whereas a
                    // browser sends only the one clicked, so tests set such fields (action)
                    // through With.
                    if (Attr("name").Length > 0) fields.Add(new(Attr("name"), Attr("value")));
                }
                else if (m.Groups[2].Success) fields.Add(new(m.Groups[2].Value, WebUtility.HtmlDecode(m.Groups[3].Value)));
                else
                {
                    var options = Regex.Matches(m.Groups[5].Value, "<option value=\"([^\"]*)\"( selected)?").ToList();
                    // The option marked selected wins, and otherwise the first option, as in a
                    // browser. A select with no options sends "".
                    var chosen = options.FirstOrDefault(o => o.Groups[2].Success) ?? options.FirstOrDefault();
                    fields.Add(new(m.Groups[4].Value, chosen is null ? "" : WebUtility.HtmlDecode(chosen.Groups[1].Value)));
                }
            }
            // A form with no fields is still added, so that positions such as Last() follow the
            // page's forms.
            forms.Add(fields);
        }
        return forms;
    }

    /// <summary>
    /// Every field whose key is changed is removed, repeats included, and the changes are appended
    /// in their given order. For form [(a,1),(action,x),(b,2)] and changes [(action,paid),(c,3)],
    /// the result is [(a,1),(b,2),(action,paid),(c,3)].
    /// </summary>
    public static List<KeyValuePair<string, string>> With(List<KeyValuePair<string, string>> form, (string Key, string Value)[] changes) =>
        [.. form.Where(kv => changes.All(c => c.Key != kv.Key)), .. changes.Select(c => new KeyValuePair<string, string>(c.Key, c.Value))];

    /// <summary>Posts the first form on the page that has the field <paramref name="field"/>, with the changes.</summary>
    public static async Task<Posted> SubmitAsync(this HttpClient c, string path, string field, params (string Key, string Value)[] changes)
    {
        // First throws InvalidOperationException when no form has the field. The form's action
        // attribute is not read: the post always goes back to path.
        var form = Parse(await c.GetStringAsync(path)).First(f => f.Any(kv => kv.Key == field));
        return await c.PostFormAsync(path, With(form, changes));
    }

    public static async Task<Posted> PostFormAsync(this HttpClient c, string path, IEnumerable<KeyValuePair<string, string>> fields) =>
        await ReadAsync(await c.PostAsync(path, new FormUrlEncodedContent(fields)));

    /// <summary>Posts an upload form: the page's antiforgery value, the fields and the files.</summary>
    public static async Task<Posted> UploadAsync(this HttpClient c, string path, (string Name, string Value)[] fields,
        params (string Name, string FileName, string Content)[] files)
    {
        // Upload pages are not parsed. Only the antiforgery value is taken from the page and sent
        // as __af, ahead of the given fields and files.
        var form = new MultipartFormDataContent { { new StringContent(ShopHostFixture.Antiforgery(await c.GetStringAsync(path))), "__af" } };
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        // File content is given as text and sent as its UTF-8 bytes, under the field name and the
        // file name.
        foreach (var (name, fileName, content) in files) form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(content)), name, fileName);
        return await ReadAsync(await c.PostAsync(path, form));
    }

    static async Task<Posted> ReadAsync(HttpResponseMessage r) =>
        new(r.StatusCode, r.Headers.Location?.ToString() ?? "", await r.Content.ReadAsStringAsync());
}

/// <summary>
/// All these tests share one host and catalogue. Each test that places an order uses its own e-mail
/// address, so outbox and customer lookups by address find only its own order.
/// </summary>
public sealed class AdminTests(AdminFixture shop) : IClassFixture<AdminFixture>
{
    HttpClient Admin => shop.Admin;
    static string Text(string html) => AdminForms.Words(html);

    [Fact]
    public async Task DashboardShowsBadgeTileAttentionNotesAndCard()
    {
        var (number, page) = await shop.OrderAsync("teekanne", 0, 1, "p12@example.org");
        // Marking the order paid puts it among the orders to ship. The [1-9]\d* patterns below
        // also accept paid orders left by other tests.
        await Admin.SubmitAsync(page, "action", ("action", "paid"));
        var home = Text(await Admin.GetStringAsync("/admin"));
        Assert.Matches(@"Shop \([1-9]\d*\)", home);                  // section badge: paid orders to ship
        Assert.Matches(@"Bestellungen [1-9]\d* zu versenden", home);   // tile
        // The fixture's settings hold only bank data, so the dashboard warns about seller details.
        Assert.Contains("Verkäuferdaten fehlen", home);                 // attention note
        Assert.Contains("Bestellung " + number, home);                  // dashboard card
        // The tile's link lists only the paid orders.
        var paid = await Admin.GetStringAsync("/admin/p/shop/orders?status=paid");
        // The filtered list must carry this order's row with data-t="paid".
        Assert.Matches($"<tr data-search=\"{number} [^>]*data-t=\"paid\">", paid);
        Assert.Contains("Zu versenden", Text(await Admin.GetStringAsync("/admin/p/shop/dashboard")));
    }

    [Fact]
    public async Task ShippingWithTrackingMailsTheCustomer()
    {
        var (number, page) = await shop.OrderAsync("teekanne", 0, 1, "p13@example.org");
        await Admin.SubmitAsync(page, "action", ("action", "paid"));
        // The order page's invoice button opens the invoice for the signed-in admin, without the customer's key.
        Assert.Contains($"href=\"/shop/invoice/{number}?pdf=1\"", await Admin.GetStringAsync(page));
        // "%PDF" is the header every PDF file starts with, so the admin gets the document itself
        // rather than a page.
        Assert.StartsWith("%PDF", await Admin.GetStringAsync($"/shop/invoice/{number}?pdf=1"));
        // The ship form is the first with a notify field; its action, carrier and tracking fields
        // are set here.
        var r = await Admin.SubmitAsync(page, "notify", ("action", "ship"), ("carrier", "dhl"), ("tracking", "00340434161234567890"));
        Assert.Equal(HttpStatusCode.Redirect, r.Status);
        var detail = Text(await Admin.GetStringAsync(page));
        Assert.Contains("00340434161234567890 (DHL)", detail);
        Assert.Contains("Status Versendet / geliefert", detail);
        // Assert.Single with a filter demands exactly one shipped mail to this address.
        var mail = Assert.Single(shop.Outbox("shop.order.shipped"), m => m.Contains("To: p13@example.org"));
        Assert.Contains($"Ihre Bestellung {number} ist unterwegs", mail);
        // The mail carries the tracking number as a piececode link parameter.
        Assert.Contains("piececode=00340434161234567890", mail);
    }

    [Fact]
    public async Task CancelGivesTheStockBack()
    {
        // VariantStockAsync drops empty stock values, so index 1 is the "2 Liter" row. Its stock
        // of 3 should drop to 1 after an order of 2 and return to 3 on cancel.
        var before = await shop.VariantStockAsync("teekanne");
        var (_, page) = await shop.OrderAsync("teekanne", 1, 2, "p13c@example.org");
        var held = await shop.VariantStockAsync("teekanne");
        Assert.Equal(int.Parse(before[1]) - 2, int.Parse(held[1]));
        await Admin.SubmitAsync(page, "notify", ("action", "cancel"));
        Assert.Contains("Status Storniert", Text(await Admin.GetStringAsync(page)));
        // Comparing the whole arrays also checks that row 0 was left untouched.
        Assert.Equal(before, await shop.VariantStockAsync("teekanne"));
        Assert.Contains(shop.Outbox("shop.order.cancelled"), m => m.Contains("To: p13c@example.org"));
    }

    [Fact]
    public async Task StatusChangesFollowTheTransitions()
    {
        var (_, page) = await shop.OrderAsync("teekanne", 0, 1, "p13s@example.org");
        // Awaiting payment: paid and cancel are offered; shipping, completing and refunding are refused.
        var html = await Admin.GetStringAsync(page);
        Assert.Contains("value=\"cancel\"", html);
        Assert.DoesNotContain("value=\"ship\"", html);
        // Actions the page does not offer are posted directly with the page's antiforgery value,
        // to check that the server itself refuses them. The response's Location is then opened to
        // read the error.
        foreach (var action in new[] { "ship", "complete" })
        {
            var r = await Admin.PostFormAsync(page, [new("__af", ShopHostFixture.Antiforgery(html)), new("action", action), new("tracking", "X1")]);
            Assert.Contains("Error", Text(await Admin.GetStringAsync(r.Location)));
        }
        // A refund before payment must change nothing: the status stays "awaiting payment" and no
        // refund is recorded.
        await Admin.PostFormAsync(page, [new("__af", ShopHostFixture.Antiforgery(html)), new("action", "refund"), new("amount", "1,00")]);
        var unpaid = Text(await Admin.GetStringAsync(page));
        Assert.Contains("Status Zahlung offen", unpaid);
        Assert.DoesNotContain("Erstattung manuell erfasst", unpaid);
        // Paid: ship, complete and refund are offered, cancel no more.
        await Admin.SubmitAsync(page, "action", ("action", "paid"));
        html = await Admin.GetStringAsync(page);
        Assert.Contains("value=\"ship\"", html);
        Assert.Contains("value=\"refund\"", html);
        Assert.DoesNotContain("value=\"cancel\"", html);
        // Completed, then refunded in full: refunded is the end.
        await Admin.SubmitAsync(page, "action", ("action", "complete"));
        Assert.Contains("Status Abgeschlossen", Text(await Admin.GetStringAsync(page)));
        // The refund form is found by its amount field. Only action is set, so the amount goes as
        // the page fills it in.
        var full = await Admin.SubmitAsync(page, "amount", ("action", "refund"));
        Assert.Equal(HttpStatusCode.Redirect, full.Status);
        html = await Admin.GetStringAsync(page);
        Assert.Contains("Status Erstattet", Text(html));
        Assert.DoesNotContain("value=\"refund\"", html);
    }

    [Fact]
    public async Task ProductWithGeneratedVariantsAttributeImageAndFile()
    {
        // Options are one per line.
        await Admin.SubmitAsync("/admin/p/shop/attributes/new", "name", ("name", "Glasur"), ("kind", "choice"), ("options", "Matt\nGlänzend"));
        var r = await Admin.SubmitAsync("/admin/p/shop/products/new", "title", ("title", "Tasse"), ("price", "7,50"), ("category", "teekannen"),
            ("image", "/media/tasse.jpg"), ("opt_name_1", "Farbe"), ("opt_values_1", "Weiß, Blau"), ("generate", "1"));
        Assert.Equal(HttpStatusCode.Redirect, r.Status);
        var page = r.Location;
        // The page is decoded as a whole, so "Weiß" matches even if the page writes it as an
        // entity.
        var edit = WebUtility.HtmlDecode(await Admin.GetStringAsync(page));
        Assert.Contains("2 neue Varianten angelegt", Text(edit));
        Assert.Contains("name=\"variants.0.name\" value=\"Weiß\"", edit);
        Assert.Contains("name=\"variants.1.name\" value=\"Blau\"", edit);
        Assert.Contains("name=\"image\" value=\"/media/tasse.jpg\"", edit);
        Assert.Contains("Blau", await shop.Host.Client().GetStringAsync("/shop/tasse"));
        // Edit: the attribute's field takes a value; a variant gets a price step.
        var glaze = "attr_" + Regex.Match(await Admin.GetStringAsync("/admin/p/shop/attributes"), "Glasur.*?/admin/p/shop/attributes/(\\d+)", RegexOptions.Singleline).Groups[1].Value;
        await Admin.SubmitAsync(page, "title", (glaze, "matt"), ("variants.1.delta", "1,00"));
        edit = await Admin.GetStringAsync(page);
        Assert.Contains($"name=\"{glaze}\" value=\"Matt\"", edit);
        // The saved step is shown with its sign.
        Assert.Contains("name=\"variants.1.delta\" value=\"+1,00\"", edit);
        // A digital product takes a file for its buyers.
        var ebook = await Admin.SubmitAsync("/admin/p/shop/products/new", "title", ("title", "Tee-Buch"), ("price", "9,90"), ("kind", "digital"));
        // The "file" is only the text "%PDF-1.4", posted with action=upload-file to the new
        // product's edit page.
        var upload = await Admin.UploadAsync(ebook.Location, [("action", "upload-file")], ("file", "tee.pdf", "%PDF-1.4"));
        Assert.Equal(HttpStatusCode.Redirect, upload.Status);
        Assert.Contains("tee.pdf", Text(await Admin.GetStringAsync(ebook.Location)));
    }

    [Fact]
    public async Task CategoryRuleCollectsProducts()
    {
        // Teekanne costs 24,90, so the rule price<30 must take it in.
        var r = await Admin.SubmitAsync("/admin/p/shop/categories/new", "name", ("name", "Angebote"), ("rule", "price<30"));
        Assert.Equal(HttpStatusCode.Redirect, r.Status);
        var list = Text(await Admin.GetStringAsync("/admin/p/shop/categories"));
        // [^\[]* keeps the match within "Angebote"'s entry, before any '[', and requires a count
        // of at least 1.
        Assert.Matches(@"Angebote [^\[]*[1-9]", list);
        Assert.Contains("Teekanne", Text(await shop.Host.Client().GetStringAsync("/shop/categories/angebote")));
    }

    [Fact]
    public async Task BrandAttributeAndCouponAreCreated()
    {
        Assert.Equal(HttpStatusCode.Redirect, (await Admin.SubmitAsync("/admin/p/shop/brands/new", "name", ("name", "Porzellanwerk"), ("summary", "Fein"))).Status);
        Assert.Equal(HttpStatusCode.Redirect, (await Admin.SubmitAsync("/admin/p/shop/attributes/new", "name", ("name", "Farbe"), ("kind", "choice"), ("options", "Weiß\nBlau"))).Status);
        Assert.Equal(HttpStatusCode.Redirect, (await Admin.SubmitAsync("/admin/p/shop/coupons/new", "code", ("code", "sommer10"), ("kind", "percent"), ("value", "10"))).Status);
        Assert.Contains("Porzellanwerk", Text(await Admin.GetStringAsync("/admin/p/shop/brands")));
        Assert.Contains("Farbe farbe · Weiß, Blau", Text(await Admin.GetStringAsync("/admin/p/shop/attributes")));
        // The coupon code posted in lower case is listed in upper case.
        Assert.Matches(@"SOMMER10\s+10 %", Text(await Admin.GetStringAsync("/admin/p/shop/coupons")));
        // The brand is offered in the product editor.
        Assert.Contains("<option value=\"porzellanwerk\">Porzellanwerk</option>", await Admin.GetStringAsync("/admin/p/shop/products/new"));
    }

    [Fact]
    public async Task CustomersListAndDetail()
    {
        var (number, _) = await shop.OrderAsync("teekanne", 0, 1, "p16@example.org");
        var list = await Admin.GetStringAsync("/admin/p/shop/customers");
        Assert.Contains("p16@example.org", list);
        // The first customer link after the address is this customer's detail page.
        var detail = Text(await Admin.GetStringAsync(Regex.Match(list, "p16@example.org.*?href=\"(/admin/p/shop/customers/[^\"]+)\"", RegexOptions.Singleline).Groups[1].Value));
        Assert.Contains("Kim Kunde", detail);
        Assert.Contains(number, detail);
        // The checkout sent no country, yet the address ends with Deutschland.
        Assert.Contains("Kim Kunde, Weg 2, 12345 Stadt, Deutschland", detail);
    }

    [Fact]
    public async Task ConditionsAndSettings()
    {
        var r = await Admin.SubmitAsync("/admin/p/shop/shipping", "name_new", ("name_new", "EU"), ("countries_new", "AT,FR"), ("price_new", "12,00"));
        Assert.Equal(HttpStatusCode.Redirect, r.Status);
        // The new zone is saved as the second, so its fields carry the suffix _2.
        Assert.Contains("name=\"countries_2\" value=\"AT,FR\"", await Admin.GetStringAsync("/admin/p/shop/shipping"));
        // The connection check without a key tells what is missing.
        var check = await Admin.SubmitAsync("/admin/p/shop/payment", "method", ("method", "stripe"));
        Assert.Contains("Kein Schlüssel eingetragen", check.Text);
        Assert.Contains("Vorkasse (Überweisung) — Aktiv", Text(await Admin.GetStringAsync("/admin/p/shop/payment")));
        // The settings page saves what the conditions pages show.
        await Admin.SubmitAsync("/admin/p/shop/_settings", "invoice.prefix", ("invoice.prefix", "R-"), ("legal.termsUrl", "/agb"));
        // The prefix shows alone and again in front of a five-digit sample number.
        Assert.Matches(@"Rechnung R- R-\d{5}", Text(await Admin.GetStringAsync("/admin/p/shop/numbers")));
        Assert.Contains("AGB /agb", Text(await Admin.GetStringAsync("/admin/p/shop/legal")));
        Assert.Contains("Deutschland DE 19 % 7 %", Text(await Admin.GetStringAsync("/admin/p/shop/taxes")));
    }

    [Fact]
    public async Task WithdrawalListAndOne()
    {
        var shopper = shop.Host.Client();
        var review = await shopper.SubmitAsync("/shop/widerrufen", "items_text", ("action", "review"), ("name", "Kim Kunde"),
            ("email", "p18@example.org"), ("order", "1000"), ("items_text", "Teekanne"));
        // Review shows a confirmation form as the page's last post form. Its fields go back with
        // action=confirm appended.
        var confirm = AdminForms.Parse(review.Html).Last();
        await shopper.PostFormAsync("/shop/widerrufen", [.. confirm, new("action", "confirm")]);
        var list = await Admin.GetStringAsync("/admin/p/shop/withdrawals");
        var one = Regex.Match(list, "p18@example.org.*?href=\"(/admin/p/shop/withdrawals/\\d+)\"", RegexOptions.Singleline).Groups[1].Value;
        Assert.NotEqual("", one);
        // The withdrawal's form is found by its status field.
        Assert.Equal(HttpStatusCode.Redirect, (await Admin.SubmitAsync(one, "status", ("status", "returned"), ("note", "Paket da"))).Status);
        var html = await Admin.GetStringAsync(one);
        Assert.Contains("<option value=\"returned\" selected>", html);
        Assert.Contains("Paket da", html);
        Assert.Contains(shop.Outbox("shop.withdrawal.received"), m => m.Contains("To: p18@example.org"));
    }

    [Fact]
    public async Task ExportAndReimportTheCatalog()
    {
        // The export is a semicolon-separated CSV with decimal commas, read from the response
        // body.
        var csv = (await Admin.SubmitAsync("/admin/p/shop/data", "kind", ("kind", "products"))).Html;
        Assert.Contains("teekanne;Teekanne;", csv);
        var variants = (await Admin.SubmitAsync("/admin/p/shop/data", "kind", ("kind", "variants"))).Html;
        Assert.Contains("teekanne;2 Liter;5,00;", variants);
        // Only Teekanne's price column changes; the two empty columns between the title and the
        // price are part of the text that is matched.
        var changed = csv.Replace("teekanne;Teekanne;;;24,90;", "teekanne;Teekanne;;;26,90;");
        // Checking first stores nothing.
        var dry = await Admin.UploadAsync("/admin/p/shop/data", [("action", "import"), ("dry", "1")], ("products", "p.csv", changed));
        Assert.Contains("Es wurde nichts gespeichert", dry.Text);
        Assert.Contains("24,90 €", Text(await Admin.GetStringAsync("/admin/p/shop/products")));
        // Both files are imported; every row matches an existing product or variant, so nothing is
        // created.
        var done = await Admin.UploadAsync("/admin/p/shop/data", [("action", "import")], ("products", "p.csv", changed), ("variants", "v.csv", variants));
        Assert.Contains("Import fertig: 0 angelegt", done.Text);
        Assert.Contains("26,90 €", Text(await Admin.GetStringAsync("/admin/p/shop/products")));
        Assert.Contains("teekanne / 2 Liter Variante gespeichert", Text(done.Html));
    }

    [Fact]
    public async Task ImportChecksEachRow()
    {
        var csv = "slug;title;price;tax\nbad-price;Kaputt;abc;19\n;;1,00;19\ngood;Gut;3,00;19\n";
        var report = (await Admin.UploadAsync("/admin/p/shop/data", [("action", "import"), ("dry", "1")], ("products", "p.csv", csv))).Text;
        Assert.Contains("übersprungen: „abc“ ist kein Preis", report);
        Assert.Contains("3 übersprungen", report);
        Assert.Contains("4 Gut würde angelegt", report);
    }

    [Theory]
    [InlineData("/admin/p/shop/categories/new", "name", "Bitte einen Namen eingeben.")]
    [InlineData("/admin/p/shop/products/new", "title", "Ein Produkt braucht einen Titel.")]
    [InlineData("/admin/p/shop/brands/new", "name", "Bitte einen Namen eingeben.")]
    [InlineData("/admin/p/shop/attributes/new", "name", "Bitte einen Namen angeben.")]
    [InlineData("/admin/p/shop/shipping", "price_1", "„“ ist kein gültiger Preis")]
    public async Task FormSavedWithARequiredFieldEmptyShowsItsError(string page, string field, string error)
    {
        // The page comes back as 200, not a redirect, with the error in its text after a [Danger]
        // marker.
        var r = await Admin.SubmitAsync(page, field, (field, ""));
        Assert.Equal(HttpStatusCode.OK, r.Status);
        Assert.Contains("[Danger] " + error, r.Text);
    }
}

/// <summary>The report's sums against orders in every state, on a host of its own.</summary>
public sealed class AdminReportTests(AdminFixture shop) : IClassFixture<AdminFixture>
{
    [Fact]
    public async Task ReportSumsMatchTheOrders()
    {
        // This class has its own fixture, so the report sees only these four orders.
        var admin = shop.Admin;
        var (_, a) = await shop.OrderAsync("teekanne", 0, 2, "a@example.org");   // 2 × 24,90 + 4,90 = 54,70
        var (_, b) = await shop.OrderAsync("teekanne", 1, 1, "b@example.org");   // 29,90 + 4,90 = 34,80
        var (_, c) = await shop.OrderAsync("teekanne", 0, 1, "c@example.org");   // cancelled: not counted
        await shop.OrderAsync("teekanne", 0, 1, "d@example.org");                // unpaid: not counted
        foreach (var page in new[] { a, b }) await admin.SubmitAsync(page, "action", ("action", "paid"));
        await admin.SubmitAsync(b, "amount", ("action", "refund"), ("amount", "10,00"));
        // Order c is still awaiting payment here, the only state in which cancel is offered.
        await admin.SubmitAsync(c, "notify", ("action", "cancel"));
        var report = AdminForms.Words(await admin.GetStringAsync("/admin/p/shop/reports?period=all"));
        Assert.Matches(@"Umsatz \(brutto\)\s+79,50 €\s+2 Bestellungen", report);   // 54,70 + 34,80 − 10,00
        Assert.Matches(@"Erstattungen\s+10,00 €", report);
        // Three items: a's 2 and b's 1; the items of c and d are not counted.
        Assert.Matches(@"3 Artikel verkauft", report);
        Assert.Matches(@"Vorkasse \(Überweisung\)\s+2\s+79,50 €", report);
    }
}
