// The shop's automation operations by name, the events it handles and emits, its maintenance job, sitemap, media
// references and install hook, as the host stand-in serves and raises them.
using System.Net;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop.Tests;

public sealed class OperationTests(ShopHostFixture host) : IClassFixture<ShopHostFixture>
{
    /// <summary>
    /// Reads the operation's own outcome, such as "applied" or "failed", from its result.
    /// </summary>
    static string Status(JsonNode answer) => answer["status"]!.GetValue<string>();

    [Fact]
    public async Task CatalogOperationsChangeProductsCategoriesAndBrandsAndTheirUndoRestores()
    {
        var ops = host.Api();
        // The operation catalog lists 35 operations, so this count changes whenever an operation
        // is added or removed.
        Assert.Equal(35, (await ops.CallAsync("GET", "/api/plugin/shop/ops")).Json!.AsArray().Count);
        // The price is given as a decimal string with a comma, and the read further down shows
        // "9,90" stored as 990 cents. The category and brand are given by name and are later found
        // by their slugs, geschirr and transrotor.
        var created = await ops.OpAsync("product.create", """{"title":"Tasse Rot","price":"9,90","category":"Geschirr","brand":"Transrotor","stock":5}""");
        Assert.Equal("applied", Status(created));
        var list = await ops.OpAsync("product.list", """{"category":"geschirr"}""");
        // The category filter takes the slug. Exactly one product matches, and its slug comes from
        // the title.
        Assert.Equal("tasse-rot", Assert.Single(list["data"]!.AsArray())!["slug"]!.GetValue<string>());

        // Update answers with camelCase data (priceCents), and its undo carries the values from
        // before the change.
        var updated = await ops.OpAsync("product.update", """{"product":"tasse-rot","price_cents":1090,"stock":7}""");
        Assert.Equal(1090, updated["data"]!["priceCents"]!.GetValue<int>());
        // The undo is itself an operation that reports applied. The read afterwards shows the
        // price back at 990.
        Assert.Equal("applied", Status(await ops.UndoAsync(updated)));
        Assert.Equal(990, (await ops.OpAsync("product.read", """{"product":"tasse-rot"}"""))["data"]!["priceCents"]!.GetValue<int>());

        var category = await ops.OpAsync("category.create", """{"name":"Tee","parent":"geschirr"}""");
        // Moving geschirr under tee, its own child, would create a cycle. The operation reports
        // failed while the HTTP call still answers 200.
        Assert.Equal("failed", Status(await ops.OpAsync("category.update", """{"category":"geschirr","parent":"tee"}""")));
        var renamed = await ops.OpAsync("category.update", """{"category":"tee","name":"Grüner Tee"}""");
        // Undoing the rename brings back the name Tee.
        await ops.UndoAsync(renamed);
        Assert.Contains((await ops.OpAsync("category.list"))["data"]!.AsArray(), c => c!["name"]!.GetValue<string>() == "Tee");
        // Undoing category.create removes the category, so "tee" no longer appears anywhere in the
        // list.
        await ops.UndoAsync(category);
        Assert.DoesNotContain("\"tee\"", (await ops.OpAsync("category.list")).ToJsonString());

        // The brand transrotor exists from the product creation. Saving a summary and undoing it
        // restores the empty summary.
        var brand = await ops.OpAsync("brand.save", """{"brand":"Transrotor","summary":"Plattenspieler"}""");
        await ops.UndoAsync(brand);
        // Saving an unknown brand creates it, and undoing that save removes it again.
        var fresh = await ops.OpAsync("brand.save", """{"brand":"Neue Marke"}""");
        await ops.UndoAsync(fresh);
        var brands = (await ops.OpAsync("brand.list"))["data"]!.AsArray().ToDictionary(b => b!["slug"]!.GetValue<string>());
        Assert.Equal("", brands["transrotor"]!["summary"]!.GetValue<string>());
        Assert.False(brands.ContainsKey("neue-marke"));

        // Undoing product.create removes the product completely: it is not found even with
        // includeInactive.
        await ops.UndoAsync(created);
        Assert.Empty((await ops.OpAsync("product.list", """{"search":"Tasse Rot","includeInactive":true}"""))["data"]!.AsArray());
    }

    [Fact]
    public async Task CouponAttributeVariantAndShippingOperationsWithTheirUndo()
    {
        var ops = host.Api();
        // A plain product with the slug "shirt", used by the attribute and variant steps.
        await ops.OpAsync("product.create", """{"title":"Shirt","price_cents":2000}""");

        var coupon = await ops.OpAsync("coupon.create", """{"code":"SOMMER10","kind":"percent","percent":10}""");
        // The percent is changed to 15 and the change is undone, so the list shows 10 again.
        await ops.UndoAsync(await ops.OpAsync("coupon.update", """{"code":"SOMMER10","percent":15}"""));
        Assert.Equal(10, (await ops.OpAsync("coupon.list"))["data"]![0]!["percent"]!.GetValue<int>());
        // Only this test creates coupons in this class's fixture, so undoing the create leaves the
        // list empty.
        await ops.UndoAsync(coupon);
        Assert.Empty((await ops.OpAsync("coupon.list"))["data"]!.AsArray());

        var attribute = await ops.OpAsync("attribute.create", """{"name":"Farbe","kind":"choice","options":["Rot","Blau"]}""");
        await ops.UndoAsync(await ops.OpAsync("attribute.update", """{"attribute":"farbe","unit":"x"}"""));
        // Sets farbe to Rot on the shirt; attribute.list counts the products that use each
        // attribute.
        var values = await ops.OpAsync("product.attributes", """{"product":"shirt","values":{"farbe":["Rot"]}}""");
        // Index 0 is farbe, the only attribute, as the empty list after the last undo confirms.
        Assert.Equal(1, (await ops.OpAsync("attribute.list"))["data"]![0]!["products"]!.GetValue<int>());
        await ops.UndoAsync(values);
        Assert.Equal(0, (await ops.OpAsync("attribute.list"))["data"]![0]!["products"]!.GetValue<int>());
        await ops.UndoAsync(attribute);
        Assert.Empty((await ops.OpAsync("attribute.list"))["data"]!.AsArray());

        // Sets two variants: S with stock 3, and M costing 100 cents more.
        var variants = await ops.OpAsync("variant.set", """{"product":"shirt","variants":[{"name":"S","stock":3},{"name":"M","delta_cents":100}]}""");
        // Both new variants are active.
        Assert.Equal(2, (await ops.OpAsync("product.read", """{"product":"shirt"}"""))["data"]!["variants"]!.AsArray().Count(v => v!["active"]!.GetValue<bool>()));
        await ops.UndoAsync(variants);
        // After the undo no variant of the shirt is active.
        Assert.DoesNotContain((await ops.OpAsync("product.read", """{"product":"shirt"}"""))["data"]!["variants"]!.AsArray(), v => v!["active"]!.GetValue<bool>());

        // The new rate's id, taken from data.id, is reused to change its price.
        var rate = await ops.OpAsync("shipping.save", """{"name":"DHL Paket","countries":"DE,AT","price_cents":590}""");
        // Saving with an id changes that rate: 590 becomes 690, and the undo restores 590.
        var changed = await ops.OpAsync("shipping.save", $$"""{"id":{{rate["data"]!["id"]}},"price_cents":690}""");
        await ops.UndoAsync(changed);
        Assert.Contains((await ops.OpAsync("shipping.list"))["data"]!.AsArray(), r => r!["priceCents"]!.GetValue<int>() == 590);
        await ops.UndoAsync(rate);
        // Undoing the first save removes the new rate. Only the default rate seeded at install
        // remains.
        Assert.Single((await ops.OpAsync("shipping.list"))["data"]!.AsArray());
    }

    [Fact]
    public async Task OrderOperationsAndAnExternalPaymentNotice()
    {
        var ops = host.Api();
        // Another plug-in (the host's stand-in add-on, setting Host:PaymentAddOn) offers a payment method and later reports the payment on the bus.
        host.Host.Options.PaymentAddOn = "Giro";
        var shopper = new Visitor(host);
        await shopper.AddAsync(await ops.ProductAsync("Extern Becher", "EXT-1", 1200, 3));
        // The checkout form is posted directly; the redirect's Location carries the order number.
        var placed = await shopper.PostAsync("/shop/checkout", "action=place", "email=extern@example.org", "b_name=Eva Extern", "b_line1=Weg 3",
            "b_zip=10115", "b_city=Berlin", "b_country=DE", "pay=x:giro", "terms=1");
        var number = Visitor.Number(placed.Headers.Location!.ToString());
        // Reads this order's status through the order.list operation.
        async Task<string> OrderStatus() =>
            (await ops.OpAsync("order.list", $$"""{"number":"{{number}}"}"""))["data"]!["orders"]![0]!["status"]!.GetValue<string>();

        // Events are emitted straight onto the background bus, as the add-on would emit them.
        var events = host.Host.Background().Events;
        await events.EmitAsync("shop.payment.paid", new JsonObject { ["order"] = number, ["total"] = 1, ["currency"] = "EUR" });
        Assert.Equal("awaiting_payment", await OrderStatus());                      // amount does not match: not taken
        // A notice without a total is matched by the order number alone and marks the order paid.
        await events.EmitAsync("shop.payment.paid", new JsonObject { ["order"] = number, ["ref"] = "giro-77" });
        Assert.Equal("paid", await OrderStatus());

        // The tracking action stores the tracking number and the carrier.
        var tracking = await ops.OpAsync("order.update", $$"""{"number":"{{number}}","action":"tracking","tracking":"JJD01","carrier":"dpd"}""");
        Assert.Equal("applied", Status(tracking));
        // An unknown action makes the operation report failed.
        Assert.Equal("failed", Status(await ops.OpAsync("order.update", $$"""{"number":"{{number}}","action":"complete2"}""")));
        // In this class's fixture no other test pays an order, so index 0 of the paid list is this
        // order.
        Assert.Equal("JJD01", (await ops.OpAsync("order.list", """{"status":"paid"}"""))["data"]!["orders"]![0]!["tracking"]!.GetValue<string>());
    }

    [Fact]
    public async Task MemberEventsLinkExportAndEraseTheShopsData()
    {
        var ops = host.Api();
        // A guest order placed for the address before any account exists.
        var number = await host.OrderAsync(await ops.ProductAsync("Mitglied Becher", "MEM-1", 800, 4), 1, "mitglied@example.org");
        var member = new Visitor(host);
        // Signing up confirms the address: the guest order joins the account (host.member.confirmed).
        await member.PostAsync("/anmelden/registrieren", "email=mitglied@example.org", "password=geheim123", "name=Mia", "returnUrl=/konto");
        Assert.Contains(number, await member.GetAsync("/konto/bestellungen"));
        Assert.Contains("\"number\": \"" + number + "\"", await member.GetAsync("/anmelden/export"));     // host.member.export
        Assert.Contains("Mitglied Becher", await member.GetAsync("/anmelden/konto"));                     // member.data
        Assert.Contains("/shop/mitglied-becher", await member.GetAsync("/suche?q=Mitglied"));              // site.search

        // The member's id is read while the credentials still work, because it is needed after the
        // account is gone.
        var id = host.Host.Members.Check("mitglied@example.org", "geheim123")!.Id;
        await member.PostAsync("/anmelden/konto", "action=delete", "current=geheim123");                  // host.member.erase
        // The export event is raised directly after erasure, and the shop's part of the answer
        // lists no orders.
        var export = await host.Host.Background().Events.CollectAsync("host.member.export", new JsonObject { ["id"] = id });
        Assert.Empty(export.Single()!["data"]!["orders"]!.AsArray());
    }

    [Fact]
    public async Task MaintenanceJobRemindsOfALeftCartAndCancelsAnExpiredOrder()
    {
        var ops = host.Api();
        // Turns reminders on, due after one idle hour.
        host.Host.Settings.Set(new Dictionary<string, string> { ["cart.remind.enabled"] = "1", ["cart.remind.hours"] = "1" });
        var product = await ops.ProductAsync("Job Becher", "JOB-1", 700, 5);
        // An order of 2 takes the stock from 5 to 3.
        var number = await host.OrderAsync(product, 2, "frist@example.org");
        var shopper = new Visitor(host);
        // A second shopper's cart; asking for a reminder with an address flags it.
        await shopper.AddAsync(product);
        await shopper.PostAsync("/shop/cart", "action=remind", "email=vergessen@example.org");
        // Two hours pass: the cart lies idle beyond its reminder time, the order's payment hold runs out.
        var data = host.Host.Registry.Store.Access();
        // Moves the flagged carts' last update two hours back, past the one-hour setting.
        await data.Table("carts").UpdateWhereAsync(DataQuery.Everything.Eq("remind", true), new Dictionary<string, object?> { ["updated"] = DateTime.UtcNow.AddHours(-2) });
        // Puts the order's reservation end in the past, so the job treats the unpaid order as
        // expired.
        await data.Table("orders").UpdateWhereAsync(DataQuery.Everything.Eq("number", number), new Dictionary<string, object?> { ["reserved_until"] = DateTime.UtcNow.AddHours(-1) });

        var admin = await Visitor.AdminAsync(host);
        // The maintenance job is started from the admin page, which answers with a redirect.
        Assert.Equal(HttpStatusCode.Redirect, (await admin.PostAsync("/admin", "action=job", "job=maintenance")).StatusCode);
        // Exactly one reminder mail is sent, to the cart's address and listing the cart's single
        // item.
        var reminder = Assert.Single(Outbox.Of(host, "shop.cart.reminder"));
        Assert.Contains("vergessen@example.org", reminder);
        Assert.Contains("1 × Job Becher", reminder);
        // The expired order is cancelled and its 2 items return: 3 + 2 = 5.
        Assert.Equal("cancelled", (await ops.OpAsync("order.list", $$"""{"number":"{{number}}"}"""))["data"]!["orders"]![0]!["status"]!.GetValue<string>());
        Assert.Equal(5, (await ops.OpAsync("product.read", """{"product":"job-becher"}"""))["data"]!["stock"]!.GetValue<int>());

        // A second run sends no second reminder for the same cart.
        await admin.PostAsync("/admin", "action=job", "job=maintenance");                                  // one reminder only
        Assert.Single(Outbox.Of(host, "shop.cart.reminder"));
    }

    [Fact]
    public async Task SitemapAndMediaReferencesListTheCatalog()
    {
        var ops = host.Api();
        // The product carries category Bilder, brand Fotowerk and a main image; the next two calls
        // add a gallery image and a brand logo.
        await ops.OpAsync("product.create", """{"title":"Bild Becher","price_cents":500,"category":"Bilder","brand":"Fotowerk","image":"/media/becher.jpg"}""");
        await ops.OpAsync("product.update", """{"product":"bild-becher","gallery":["/media/becher-2.jpg"]}""");
        await ops.OpAsync("brand.save", """{"brand":"Fotowerk","logo":"/media/fotowerk.png"}""");

        var sitemap = await host.Client().GetStringAsync("/sitemap.xml");
        // The sitemap holds absolute URLs built from the host's base. The trailing "<" pins each
        // path as a whole entry, so /shop does not also match /shop/brands.
        foreach (var path in new[] { "/shop<", "/shop/brands<", "/shop/brands/fotowerk<", "/shop/categories/bilder<", "/shop/bild-becher<" })
            Assert.Contains(host.Base.ToString().TrimEnd('/') + path, sitemap);
        // The admin media page lists every referenced path: the main image, the gallery image and
        // the logo.
        var media = await (await Visitor.AdminAsync(host)).GetAsync("/admin/media");
        foreach (var url in new[] { "/media/becher.jpg", "/media/becher-2.jpg", "/media/fotowerk.png" })
            Assert.Contains("<li>" + url + "</li>", media);
    }

    [Fact]
    public async Task InstallHookAddsNoSecondShippingRate()
    {
        // Runs the install hook again on a shop that is already installed.
        await host.Host.InstallAsync();
        var rate = Assert.Single((await host.Api().OpAsync("shipping.list"))["data"]!.AsArray())!;
        // The seeded rate costs 490 cents and is free from 5000 cents.
        Assert.Equal(("Standardversand Deutschland", 490, 5000), (rate["name"]!.GetValue<string>(), rate["priceCents"]!.GetValue<int>(), rate["freeFromCents"]!.GetValue<int>()));
    }
}
