// The shop's REST API under /api/plugin/shop/v1/ as the host stand-in serves it: catalog and order routes, the key's
// access scopes, the stock, price and status rules behind them and their error answers.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using NorreRo.Host;

namespace NorreRo.Plugin.Shop.Tests;

/// <summary>JSON calls against the API and the operations with a key.</summary>
public static class ShopApiCalls
{
    /// <summary>
    /// Route prefix of the versioned REST API. The operation routes under /api/plugin/shop/ops lie
    /// outside it, so calls to them spell out their full path.
    /// </summary>
    public const string V1 = "/api/plugin/shop/v1/";

    /// <summary>
    /// Returns the fixture's client with X-Api-Key set to the given key, which is the fixture's own
    /// key by default. Passing null sends no key header at all, which the access test uses to get a
    /// 401.
    /// </summary>
    public static HttpClient Api(this ShopHostFixture host, string? key = ShopHostFixture.ApiKey)
    {
        var c = host.Client();
        if (key is not null) c.DefaultRequestHeaders.Add("X-Api-Key", key);
        return c;
    }

    /// <summary>
    /// Sends one request with an optional JSON body and returns the status together with the parsed
    /// body. The body is read as text first, so an empty answer does not throw.
    /// </summary>
    public static async Task<(HttpStatusCode Status, JsonNode? Json)> CallAsync(this HttpClient c, string method, string path, string? json = null)
    {
        using var req = new HttpRequestMessage(new HttpMethod(method), path);
        if (json is not null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        var r = await c.SendAsync(req);
        var text = await r.Content.ReadAsStringAsync();
        // Only text that starts with an object or array bracket is parsed; anything else gives a
        // null Json. Callers that dereference Json with ! therefore rely on the route answering
        // with JSON.
        return (r.StatusCode, text.StartsWith('{') || text.StartsWith('[') ? JsonNode.Parse(text) : null);
    }

    /// <summary>An operation by name; its result (status, message, data, undo).</summary>
    public static async Task<JsonNode> OpAsync(this HttpClient c, string name, string json = "{}")
    {
        // Every operation is a POST to its name under the ops route. A 200 is asserted even when
        // the operation itself reports "failed", because that outcome lives in result.status and
        // not in the HTTP status.
        var (status, body) = await c.CallAsync("POST", "/api/plugin/shop/ops/" + name, json);
        Assert.Equal(HttpStatusCode.OK, status);
        return body!["result"]!;
    }

    /// <summary>Runs the counter-operation an operation handed back under "undo".</summary>
    public static Task<JsonNode> UndoAsync(this HttpClient c, JsonNode answer) =>
        c.OpAsync(answer["undo"]!["name"]!.GetValue<string>(), answer["undo"]!["args"]!.ToJsonString());

    /// <summary>A product with stock made by the product.create operation; its id.</summary>
    public static async Task<long> ProductAsync(this HttpClient c, string title, string sku, int priceCents, int stock) =>
        (await c.OpAsync("product.create", $$"""{"title":"{{title}}","sku":"{{sku}}","price_cents":{{priceCents}},"stock":{{stock}}}"""))["data"]!["id"]!.GetValue<long>();

    /// <summary>A shopper orders a product by bank transfer; the order number.</summary>
    public static async Task<string> OrderAsync(this ShopHostFixture host, long product, int qty, string email)
    {
        // Bank transfer is switched on before each order, so checkout has a method that leaves the
        // order awaiting payment. The list and status tests start from that state.
        host.Host.Settings.Set(new Dictionary<string, string> { ["bank.enabled"] = "1" });
        // A new Visitor has its own session, so its cart holds only this product.
        var shopper = new Visitor(host);
        await shopper.AddAsync(product, qty);
        return Visitor.Number(await shopper.CheckoutAsync(email));
    }
}

/// <summary>
/// xUnit creates one ShopHostFixture for all tests of this class, so data from one test stays
/// visible in the next. For that reason each test uses its own SKUs, titles and addresses, and
/// filters lists and events by them.
/// </summary>
public sealed class ApiTests(ShopHostFixture host) : IClassFixture<ShopHostFixture>
{
    const string V1 = ShopApiCalls.V1;

    [Fact]
    public async Task CatalogIsKeptThroughTheApi()
    {
        var api = host.Api();
        // A PUT by key creates the category when it is new, which answers 201 Created.
        Assert.Equal(HttpStatusCode.Created, (await api.CallAsync("PUT", V1 + "categories/kaffee", """{"name":"Kaffee"}""")).Status);
        // A category may not name itself as its parent.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.CallAsync("PUT", V1 + "categories/kaffee", """{"parent":"kaffee"}""")).Status);
        var (status, p) = await api.CallAsync("PUT", V1 + "products/ESP-1000", """
            {"title":"Espresso Bohne 1 kg","price_cents":2490,"stock":120,"category":"kaffee",
             "variants":[{"sku":"ESP-1000-M","name":"Gemahlen","price_delta_cents":0,"stock":40}]}
            """);
        Assert.Equal(HttpStatusCode.Created, status);
        // The slug comes from the title, lowercased with spaces turned into hyphens: "Espresso
        // Bohne 1 kg" becomes espresso-bohne-1-kg.
        Assert.Equal("/shop/espresso-bohne-1-kg", p!["url"]!.GetValue<string>());

        // "stock" sets an absolute level and "add" shifts it. The product goes from 120 to 100 and
        // the variant from 40 to 37; both lines succeed, so ok is 2.
        var stock = (await api.CallAsync("POST", V1 + "stock", """{"items":[{"sku":"ESP-1000","stock":100},{"sku":"ESP-1000-M","add":-3}]}""")).Json!;
        Assert.Equal(2, stock["ok"]!.GetValue<int>());
        // The second price targets the variant's SKU, so it is applied to the variant and not to
        // the product.
        var prices = (await api.CallAsync("POST", V1 + "prices",
            """{"items":[{"sku":"ESP-1000","price_cents":2590,"compare_cents":2990},{"sku":"ESP-1000-M","price_cents":2690}]}""")).Json!;
        Assert.Equal(2, prices["ok"]!.GetValue<int>());

        // Read back by the variant's number: the whole product with the new stock and prices.
        var read = (await api.CallAsync("GET", V1 + "products/ESP-1000-M")).Json!;
        // Worked through: stock 100 comes from the absolute stock line; price 2590 and compare
        // 2990 come from the prices call.
        Assert.Equal((100, 2590, 2990), (read["stock"]!.GetValue<int>(), read["price_cents"]!.GetValue<int>(), read["compare_cents"]!.GetValue<int>()));
        var variant = read["variants"]![0]!;
        // The variant's stock is 40 − 3 = 37. Its price of 2690 against the product's new 2590 is
        // read back as a delta of 100.
        Assert.Equal((37, 2690, 100), (variant["stock"]!.GetValue<int>(), variant["price_cents"]!.GetValue<int>(), variant["price_delta_cents"]!.GetValue<int>()));
        // The category list carries the display name given on creation.
        Assert.Contains("Kaffee", (await api.CallAsync("GET", V1 + "categories")).Json!.ToJsonString());

        // Switched off, not deleted: the list shows it among the inactive ones only.
        Assert.Equal(HttpStatusCode.OK, (await api.CallAsync("DELETE", V1 + "products/ESP-1000")).Status);
        // The active filter leaves the deactivated product out of active=true and lists it under
        // active=false.
        Assert.DoesNotContain("ESP-1000", (await api.CallAsync("GET", V1 + "products?active=true")).Json!.ToJsonString());
        Assert.Contains("ESP-1000", (await api.CallAsync("GET", V1 + "products?active=false")).Json!.ToJsonString());
    }

    [Fact]
    public async Task OrderIsPaidShippedAndCompletedThroughTheApiAndEachStepIsAnnounced()
    {
        var api = host.Api();
        // Handlers may run on other threads, so every add takes the list's lock.
        var events = new List<string>();
        // Subscribes once per lifecycle event; each handler records the event name with the order
        // number from its payload.
        foreach (var name in new[] { "shop.order.placed", "shop.order.paid", "shop.order.shipped", "shop.order.completed" })
            host.Host.Registry.On(name, (_, payload) => { lock (events) events.Add(name + " " + payload!["number"]); return Task.CompletedTask; });
        // Orders 2 of a product priced at 1500 cents with a stock of 10.
        var number = await host.OrderAsync(await api.ProductAsync("Api Becher", "API-BEC", 1500, 10), 2, "api-kunde@example.org");

        // A bank-transfer order starts as awaiting_payment and shows up in that filtered list.
        var list = (await api.CallAsync("GET", V1 + "orders?status=awaiting_payment")).Json!;
        Assert.Contains(list["orders"]!.AsArray(), o => o!["number"]!.GetValue<string>() == number);
        Assert.Equal(HttpStatusCode.OK, (await api.CallAsync("POST", V1 + $"orders/{number}/status", """{"action":"paid"}""")).Status);
        // Shipping needs a paid order, as the status-rules test shows. The call stores the
        // tracking number and the carrier.
        Assert.Equal(HttpStatusCode.OK, (await api.CallAsync("POST", V1 + $"orders/{number}/ship", """{"tracking":"00340434161234567890","carrier":"dhl"}""")).Status);
        Assert.Equal(HttpStatusCode.OK, (await api.CallAsync("POST", V1 + $"orders/{number}/status", """{"action":"complete"}""")).Status);

        var order = (await api.CallAsync("GET", V1 + $"orders/{number}")).Json!;
        Assert.Equal(("completed", "00340434161234567890"), (order["status"]!.GetValue<string>(), order["tracking"]!.GetValue<string>()));
        // The shipped mail carries both the customer's address and the tracking number.
        Assert.Contains(Outbox.Of(host, "shop.order.shipped"), m => m.Contains("api-kunde@example.org") && m.Contains("00340434161234567890"));
        // Events from other tests' orders on the shared fixture are filtered out by number.
        // Comparing the sequences also checks that the four events arrived in this order.
        Assert.Equal(new[] { "placed", "paid", "shipped", "completed" }.Select(s => $"shop.order.{s} {number}"), events.Where(e => e.EndsWith(" " + number)));
    }

    [Fact]
    public async Task KeyAndItsAccessDecideWhatACallerMay()
    {
        // Adds a second key with Read and Write access only. The Forbidden answers below show that
        // orders and operations need more than that.
        host.Host.Options.ApiKeys["lager"] = new ApiKeyOptions { Key = "stock-only", Access = [ApiAccess.Read, ApiAccess.Write] };
        // With no key, or with an unknown key, the call is unauthenticated and answers 401, not
        // 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Api(null).CallAsync("GET", V1 + "products")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Api("wrong").CallAsync("GET", V1 + "products")).Status);
        var bearer = host.Client();
        // The fixture's key is also accepted as a Bearer token instead of the X-Api-Key header.
        bearer.DefaultRequestHeaders.Authorization = new("Bearer", ShopHostFixture.ApiKey);
        Assert.Equal(HttpStatusCode.OK, (await bearer.CallAsync("GET", V1 + "orders")).Status);

        var lager = host.Api("stock-only");
        Assert.Equal(HttpStatusCode.OK, (await lager.CallAsync("GET", V1 + "products")).Status);
        // An empty items list is a valid stock call and answers 200.
        Assert.Equal(HttpStatusCode.OK, (await lager.CallAsync("POST", V1 + "stock", """{"items":[]}""")).Status);
        // A valid key that lacks the access a route needs gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await lager.CallAsync("GET", V1 + "orders")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await lager.CallAsync("POST", "/api/plugin/shop/ops/product.list", "{}")).Status);
    }

    [Fact]
    public async Task StockAndPriceLinesAreCheckedOneByOne()
    {
        var api = host.Api();
        // Product stock is 2; the variant RULE-1-S has stock 1 and a delta of −500, so it costs
        // 500 cents.
        await api.CallAsync("PUT", V1 + "products/RULE-1", """{"title":"Regel Tasse","price_cents":1000,"stock":2,"variants":[{"sku":"RULE-1-S","name":"Klein","price_delta_cents":-500,"stock":1}]}""");
        // Each line is judged on its own. Add −3 would take 2 to −1, a stock of −1 is negative,
        // the third line has neither stock nor add, and NOPE matches no SKU. Only the last line
        // succeeds: 1 + 2 on the variant.
        var stock = (await api.CallAsync("POST", V1 + "stock", """
            {"items":[{"sku":"RULE-1","add":-3},{"sku":"RULE-1","stock":-1},{"sku":"RULE-1"},{"sku":"NOPE"},{"sku":"RULE-1-S","add":2}]}
            """)).Json!;
        // That gives 1 line ok and 4 failed.
        Assert.Equal((1, 4), (stock["ok"]!.GetValue<int>(), stock["failed"]!.GetValue<int>()));
        // Results come back per line in request order, so index 4 is the variant line, now at 3.
        Assert.Equal(3, stock["items"]![4]!["stock"]!.GetValue<int>());
        // A new product price may not push a variant below 0; a compare price belongs to the product only.
        var prices = (await api.CallAsync("POST", V1 + "prices", """
            {"items":[{"sku":"RULE-1","price_cents":400},{"sku":"RULE-1-S","price_cents":800,"compare_cents":900},{"sku":"RULE-1","price_cents":-1}]}
            """)).Json!;
        // A price of 400 would leave the variant at 400 − 500 = −100, a variant takes no compare
        // price, and −1 is negative, so all three lines fail.
        Assert.Equal(3, prices["failed"]!.GetValue<int>());
        // The first line's error names the variant it would push below zero.
        Assert.Contains("RULE-1-S", prices["items"]![0]!["error"]!.GetValue<string>());
        var p = (await api.CallAsync("GET", V1 + "products/RULE-1")).Json!;
        // Failed lines change nothing: stock stays at 2 and the price at 1000.
        Assert.Equal((2, 1000), (p["stock"]!.GetValue<int>(), p["price_cents"]!.GetValue<int>()));
    }

    [Fact]
    public async Task OrderStatusStepsFollowTheirRules()
    {
        var api = host.Api();
        var product = await api.ProductAsync("Regel Becher", "RULE-BEC", 900, 5);
        var number = await host.OrderAsync(product, 2, "regel@example.org");
        // Posts to the order's status route, or to another route such as ship, and returns only
        // the HTTP status.
        async Task<HttpStatusCode> Step(string json, string route = "status") => (await api.CallAsync("POST", V1 + $"orders/{number}/{route}", json)).Status;
        async Task<int> Stock() => (await api.CallAsync("GET", V1 + "products/RULE-BEC")).Json!["stock"]!.GetValue<int>();

        // Placing the order of 2 took the items from stock: 5 − 2 = 3.
        Assert.Equal(3, await Stock());
        Assert.Equal(HttpStatusCode.Conflict, await Step("""{"tracking":"1"}""", "ship"));   // not paid yet
        Assert.Equal(HttpStatusCode.OK, await Step("""{"action":"cancel"}"""));
        Assert.Equal(5, await Stock());                                                     // cancel gives the stock back
        // An order that is already cancelled cannot be cancelled again.
        Assert.Equal(HttpStatusCode.Conflict, await Step("""{"action":"cancel"}"""));
        Assert.Equal(HttpStatusCode.OK, await Step("""{"action":"paid"}"""));              // a late payment revives it
        // Reviving the order takes its 2 items again, so stock is back at 3.
        Assert.Equal(3, await Stock());
        // Complete is accepted straight from paid, without a shipment.
        Assert.Equal(HttpStatusCode.OK, await Step("""{"action":"complete"}"""));
        // A completed order can no longer be cancelled.
        Assert.Equal(HttpStatusCode.Conflict, await Step("""{"action":"cancel"}"""));
        // A note is still accepted after completion; its text is required, as the bad-call test
        // shows.
        Assert.Equal(HttpStatusCode.OK, await Step("""{"action":"note","text":"Kunde angerufen"}"""));
    }

    [Fact]
    public async Task BadCallsAreAnsweredWithTheirReason()
    {
        var api = host.Api();
        // An unknown SKU, an unknown order number, an unknown route and an unknown operation name
        // each answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await api.CallAsync("GET", V1 + "products/UNKNOWN-SKU")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await api.CallAsync("POST", V1 + "orders/999999/status", """{"action":"paid"}""")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await api.CallAsync("GET", V1 + "nothing")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await api.CallAsync("POST", "/api/plugin/shop/ops/order.delete", "{}")).Status);
        // An operation body must be a JSON object; an array answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.CallAsync("POST", "/api/plugin/shop/ops/order.update", "[1]")).Status);
        // Each case must answer 400 with a non-empty error: a new product without a title, "lines"
        // instead of "items", an array for prices, an updated_since that is not a date, an unknown
        // action, and a note without text.
        foreach (var (method, path, json) in new[]
        {
            ("PUT", "products/NEW-1", """{"price_cents":100}"""),          // a new product needs a title
            ("POST", "stock", """{"lines":[]}"""),
            ("POST", "prices", "[1,2]"),
            ("GET", "products?updated_since=gestern", null),
            ("POST", "orders/1/status", """{"action":"fly"}"""),
            ("POST", "orders/1/status", """{"action":"note"}"""),
        })
        {
            var (status, body) = await api.CallAsync(method, V1 + path, json);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.NotEmpty(body!["error"]!.GetValue<string>());
        }
    }
}
