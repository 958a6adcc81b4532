// Payments with Stripe and PayPal through the routes the host stand-in serves, against the payments
// stand-in (stubs/Payments). Only this test code marks a payment paid: it plays the shopper paying on the
// service's page (PaySession, Approve) and the service sending its signed webhook.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Payments;

namespace NorreRo.Plugin.Shop.Tests;

/// <summary>One host for the class: a product, Stripe and PayPal switched on with webhooks registered at the services.</summary>
public sealed class PaymentsFixture : IAsyncLifetime
{
    /// <summary>
    /// The shop host is created here and started in InitializeAsync, not by xUnit.
    /// </summary>
    public ShopHostFixture Shop { get; } = new();
    /// <summary>
    /// Set in InitializeAsync, so this and the later properties hold no usable value before it
    /// runs.
    /// </summary>
    public PaymentsStandIn Pay { get; private set; } = null!;
    public HttpClient Admin { get; private set; } = null!;
    /// <summary>
    /// The signing secret returned by the Stripe webhook registration; test events are signed with
    /// it.
    /// </summary>
    public string StripeSecret { get; private set; } = "";
    /// <summary>
    /// The webhook id returned by PayPal. It is saved in the settings and used to deliver events.
    /// </summary>
    public string PayPalHook { get; private set; } = "";
    /// <summary>
    /// Holds "paid &lt;number&gt;" for each shop.order.paid event. It is locked because the bus
    /// handler adds to it.
    /// </summary>
    public List<string> Events { get; } = [];

    public async Task InitializeAsync()
    {
        // The shop must be started before App or Host are read.
        await Shop.InitializeAsync();
        Pay = PaymentsStandIn.Of(Shop.App)!;
        // The subscription is in place before any order can be paid.
        Shop.Host.Registry.On("shop.order.paid", (_, p) => { lock (Events) Events.Add("paid " + p?["number"]); return Task.CompletedTask; });
        Admin = await Shop.AdminAsync();
        // Creates the T-shirt at 1990 cents with stock 100 through the REST API; checkout reaches
        // it by its slug, t-shirt.
        var put = new HttpRequestMessage(HttpMethod.Put, "/api/plugin/shop/v1/products/TEE")
            { Content = JsonContent.Create(new JsonObject { ["title"] = "T-Shirt", ["price_cents"] = 1990, ["stock"] = 100 }) };
        put.Headers.Add("X-Api-Key", ShopHostFixture.ApiKey);
        (await Admin.SendAsync(put)).EnsureSuccessStatusCode();
        // A 10 % coupon for the discount test.
        await Shop.Api().OpAsync("coupon.create", """{"code":"SOMMER10","kind":"percent","percent":10}""");

        // What the operator does in the services' dashboards: register the shop's webhook addresses.
        StripeSecret = (string)(await Service("https://api.stripe.com/v1/webhook_endpoints", new FormUrlEncodedContent(
            new[] { "checkout.session.completed", "checkout.session.expired", "charge.refunded" }.Select(e => new KeyValuePair<string, string>("enabled_events[]", e))
                .Prepend(new("url", Shop.Base + "shop/webhook/stripe")))))["secret"]!;
        // The PayPal registration answers with the webhook's id.
        PayPalHook = (string)(await Service("https://api-m.sandbox.paypal.com/v1/notifications/webhooks", JsonContent.Create(new JsonObject
        {
            ["url"] = Shop.Base + "shop/webhook/paypal",
            ["event_types"] = new JsonArray(new[] { "CHECKOUT.ORDER.APPROVED", "PAYMENT.CAPTURE.COMPLETED", "PAYMENT.CAPTURE.DENIED", "PAYMENT.CAPTURE.REFUNDED", "PAYMENT.CAPTURE.REVERSED" }
                .Select(n => (JsonNode)new JsonObject { ["name"] = n }).ToArray()),
        }), paypal: true))["id"]!;

        // The admin switches both on in the settings, with guest checkout.
        var af = ShopHostFixture.Antiforgery(await Admin.GetStringAsync("/admin/p/shop/_settings"));
        // The settings form is posted with the antiforgery token from the page, and a redirect
        // means it was saved.
        var r = await Admin.PostAsync("/admin/p/shop/_settings", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__af"] = af, ["checkout.guest"] = "1",
            ["stripe.enabled"] = "1", ["stripe.secretKey"] = "sk_test_payments1", ["stripe.webhookSecret"] = StripeSecret,
            ["paypal.enabled"] = "1", ["paypal.clientId"] = "client-1", ["paypal.secret"] = "secret-1",
            ["paypal.webhookId"] = PayPalHook, ["paypal.sandbox"] = "1",
        }));
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
    }

    public Task DisposeAsync() => Shop.DisposeAsync();

    /// <summary>A call to a service stand-in as the operator would make it; a GET without a body.</summary>
    public async Task<JsonObject> Service(string url, HttpContent? body, bool paypal = false)
    {
        // Requests go straight to the chosen service's Serve handler, not over the network.
        using var http = new HttpClient(new StandInHandler(paypal ? Pay.PayPal.Serve : Pay.Stripe.Serve));
        // Stripe takes the same secret key that the settings hold as a bearer token.
        http.DefaultRequestHeaders.Authorization = new("Bearer", "sk_test_payments1");
        if (paypal)
        {
            // PayPal first exchanges client id and secret, as Basic auth, for an access token,
            // which then becomes the bearer for the actual call.
            http.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String("client-1:secret-1"u8.ToArray()));
            var token = await http.PostAsync("https://api-m.sandbox.paypal.com/v1/oauth2/token", new FormUrlEncodedContent([new("grant_type", "client_credentials")]));
            http.DefaultRequestHeaders.Authorization = new("Bearer", (string)JsonNode.Parse(await token.Content.ReadAsStringAsync())!["access_token"]!);
        }
        // No body means a GET; otherwise a POST.
        var r = body is null ? await http.GetAsync(url) : await http.PostAsync(url, body);
        return (JsonObject)JsonNode.Parse(await r.Content.ReadAsStringAsync())!;
    }
}

public sealed class PaymentTests(PaymentsFixture f) : IClassFixture<PaymentsFixture>
{
    /// <summary>
    /// Redirects are not followed, so the tests can read a checkout's Location. The cookie
    /// container keeps the session and cart between calls.
    /// </summary>
    readonly HttpClient _shopper = new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer(),
        ServerCertificateCustomValidationCallback = (_, _, _, _) => true }) { BaseAddress = f.Shop.Base };

    static FormUrlEncodedContent Form(params (string, string)[] fields) => new(fields.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2)));

    /// <summary>A guest buys two T-shirts, with a coupon if given, and picks the method; returns where the shop sends them.</summary>
    async Task<Uri> Checkout(string method, string coupon = "")
    {
        // The token from the product page is reused for every post in this session.
        var af = ShopHostFixture.Antiforgery(await _shopper.GetStringAsync("/shop/t-shirt"));
        // Adds 2 of product 1 at 1990 cents each, which is 3980 before any discount.
        await _shopper.PostAsync("/shop/cart", Form(("__af", af), ("action", "add"), ("product", "1"), ("qty", "2")));
        if (coupon.Length > 0) await _shopper.PostAsync("/shop/cart", Form(("__af", af), ("action", "coupon"), ("code", coupon)));
        // The total shown on the checkout page is sent back as seen_total.
        var seen = Regex.Match(await _shopper.GetStringAsync("/shop/checkout"), "name=\"seen_total\" value=\"(\\d+)\"").Groups[1].Value;
        // rate 1 picks the shipping rate with id 1; pay carries the chosen method.
        var r = await _shopper.PostAsync("/shop/checkout", Form(("__af", af), ("action", "place"), ("seen_total", seen),
            ("email", "kunde@example.org"), ("b_name", "Erika Muster"), ("b_line1", "Hauptstr. 1"), ("b_zip", "10115"),
            ("b_city", "Berlin"), ("b_country", "DE"), ("rate", "1"), ("pay", method), ("terms", "1")));
        // Placing the order redirects to the payment page, whose address is returned.
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        return r.Headers.Location!;
    }

    async Task<JsonObject> Order(string number)
    {
        var get = new HttpRequestMessage(HttpMethod.Get, "/api/plugin/shop/v1/orders/" + number);
        get.Headers.Add("X-Api-Key", ShopHostFixture.ApiKey);
        // Reads the order through the REST API with the fixture's key.
        return (JsonObject)JsonNode.Parse(await (await f.Admin.SendAsync(get)).Content.ReadAsStringAsync())!;
    }

    async Task<string> Status(string number) => (string)(await Order(number))["status"]!;

    Task<HttpResponseMessage> StripeWebhook(string body, string signature)
    {
        var post = new HttpRequestMessage(HttpMethod.Post, "/shop/webhook/stripe") { Content = new StringContent(body) };
        post.Headers.Add("Stripe-Signature", signature);
        return f.Admin.SendAsync(post);
    }

    /// <summary>
    /// Counts the outbox mails of a template that mention the order number.
    /// </summary>
    int Mails(string template, string number) => Directory.GetFiles(Path.Combine(f.Shop.DataFolder, "outbox"), "*-" + template + ".eml")
        .Count(m => File.ReadAllText(m).Contains(number));

    /// <summary>
    /// Takes the same lock as the event handler.
    /// </summary>
    int PaidEvents(string number) { lock (f.Events) return f.Events.Count(e => e == "paid " + number); }

    /// <summary>A Stripe checkout; returns the session and the order number.</summary>
    async Task<(string Session, string Number)> StripeOrder(string coupon = "")
    {
        var page = await Checkout("stripe", coupon);
        // The Stripe page lies under the shop's own base. Base already ends in a slash, so
        // PagePath is appended without its first character.
        Assert.StartsWith(f.Shop.Base + PaymentsStandIn.PagePath[1..], page.ToString());
        // The session id is the last segment of the page address.
        var session = page.Segments[^1];
        // client_reference_id holds the order number.
        return (session, (string)f.Pay.Stripe.Peek(session)!["client_reference_id"]!);
    }

    [Fact]
    public async Task StripeCheckoutIsPaidBySignedWebhook()
    {
        var (session, number) = await StripeOrder("SOMMER10");
        // The coupon's 10 % of 2 x 19.90 goes to Stripe as a one-time coupon: the session asks for the order's discounted total.
        var sessionData = f.Pay.Stripe.Peek(session)!;
        // 2 × 1990 = 3980, and 10 % of that is 398.
        Assert.Equal(398, (long)sessionData["total_details"]!["amount_discount"]!);
        Assert.Equal((long)(await Order(number))["totalCents"]!, (long)sessionData["amount_total"]!);
        // The stand-in's page takes no payment and leads back to the shop's cancel address: the order stays unpaid.
        var page = await _shopper.GetStringAsync(PaymentsStandIn.PagePath + "/" + session);
        // The HTML-decoded link behind the page's Back button.
        var back = WebUtility.HtmlDecode(Regex.Match(page, "href=\"([^\"]+)\">Back").Groups[1].Value);
        Assert.Contains("cancelled=1", back);
        // The shop's cancel return page answers 200.
        Assert.Equal(HttpStatusCode.OK, (await _shopper.GetAsync(back)).StatusCode);
        Assert.Equal("awaiting_payment", await Status(number));

        // PaySession marks the session paid and returns the webhook event body.
        var evt = f.Pay.Stripe.PaySession(session);
        // Signed with the registered secret, the webhook is accepted.
        Assert.Equal(HttpStatusCode.OK, (await StripeWebhook(evt, StripeStandIn.Signature(evt, f.StripeSecret))).StatusCode);
        Assert.Equal("paid", await Status(number));
        // Exactly one paid mail and one paid event.
        Assert.Equal(1, Mails("shop.order.paid", number));
        Assert.Equal(1, PaidEvents(number));
    }

    [Fact]
    public async Task StripeWebhookWithBadSignatureIsRefused()
    {
        var (session, number) = await StripeOrder();
        var evt = f.Pay.Stripe.PaySession(session);
        // A signature made with a different secret is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await StripeWebhook(evt, StripeStandIn.Signature(evt, "whsec_someoneelse"))).StatusCode);
        Assert.Equal("awaiting_payment", await Status(number));
    }

    [Fact]
    public async Task PayPalCheckoutIsCapturedOnReturn()
    {
        var page = await Checkout("paypal");
        Assert.Equal("https", page.Scheme);   // PayPal approval links are https; the stand-in's page is served there too
        // The PayPal order id is the last segment of the approval link.
        var id = page.Segments[^1];
        var paypalOrder = f.Pay.PayPal.Peek(id)!;
        // custom_id holds the order number.
        var number = (string)paypalOrder["purchase_units"]![0]!["custom_id"]!;
        // The return address the shop gave PayPal.
        var back = (string)paypalOrder["payment_source"]!["paypal"]!["experience_context"]!["return_url"]!;
        // Back without approving: nothing to capture.
        await _shopper.GetAsync(back);
        Assert.Equal("awaiting_payment", await Status(number));

        f.Pay.PayPal.Approve(id);
        // Once approved, returning triggers the capture and marks the order paid.
        Assert.Equal(HttpStatusCode.OK, (await _shopper.GetAsync(back)).StatusCode);
        Assert.Equal("paid", await Status(number));
        Assert.Equal("COMPLETED", (string?)f.Pay.PayPal.CaptureOf(id)!["status"]);
        Assert.Equal(1, Mails("shop.order.paid", number));
    }

    [Fact]
    public async Task RepeatedPayPalWebhookIsIgnored()
    {
        var id = (await Checkout("paypal")).Segments[^1];
        f.Pay.PayPal.Approve(id);
        var paypalOrder = f.Pay.PayPal.Peek(id)!;
        var number = (string)paypalOrder["purchase_units"]![0]!["custom_id"]!;
        // An APPROVED event for the order that is already approved.
        var evt = PayPalStandIn.Event("CHECKOUT.ORDER.APPROVED", paypalOrder);
        // Deliver returns the signature headers for the registered webhook id.
        var headers = f.Pay.PayPal.Deliver(f.PayPalHook, evt);
        async Task<string> Send()
        {
            var post = new HttpRequestMessage(HttpMethod.Post, "/shop/webhook/paypal") { Content = new StringContent(evt) };
            foreach (var (k, v) in headers) post.Headers.Add(k, v);
            return await (await f.Admin.SendAsync(post)).Content.ReadAsStringAsync();
        }
        // The first delivery answers "ok" and the identical second one "duplicate".
        Assert.Equal("ok", await Send());
        Assert.Equal("duplicate", await Send());
        // The repeat changed nothing: still paid, with one mail and one event.
        Assert.Equal("paid", await Status(number));
        Assert.Equal(1, Mails("shop.order.paid", number));
        Assert.Equal(1, PaidEvents(number));
    }

    [Fact]
    public async Task RefundFromAdminOrderPageGoesBackThroughStripe()
    {
        var (session, number) = await StripeOrder();
        var evt = f.Pay.Stripe.PaySession(session);
        await StripeWebhook(evt, StripeStandIn.Signature(evt, f.StripeSecret));
        var list = await f.Admin.GetStringAsync("/admin/p/shop/orders");
        // The admin list links each order by its internal id; the regex takes the id after the
        // bold order number.
        var id = Regex.Match(list, "<b>" + number + "</b>.*?/admin/p/shop/orders/(\\d+)\"", RegexOptions.Singleline).Groups[1].Value;
        var page = await f.Admin.GetStringAsync("/admin/p/shop/orders/" + id);
        // The refund form comes prefilled with an amount, which is posted back unchanged.
        var amount = Regex.Match(page, "name=\"amount\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;
        var r = await f.Admin.PostAsync("/admin/p/shop/orders/" + id,
            Form(("__af", ShopHostFixture.Antiforgery(page)), ("action", "refund"), ("refunded", "0"), ("amount", amount)));
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);

        var order = await Order(number);
        Assert.Equal("refunded", (string)order["status"]!);
        // The full total was refunded.
        Assert.Equal((long)order["totalCents"]!, (long)order["refundedCents"]!);
        Assert.Equal(1, Mails("shop.order.refunded", number));
        // The money went back through Stripe: the charge shows it refunded.
        var intent = (string)f.Pay.Stripe.Peek(session)!["payment_intent"]!;
        // Asks Stripe for the payment intent with its latest charge expanded.
        var charge = (await f.Service("https://api.stripe.com/v1/payment_intents/" + intent + "?expand[]=latest_charge", null))["latest_charge"]!;
        // The charge shows the full total refunded.
        Assert.Equal((long)order["totalCents"]!, (long)charge["amount_refunded"]!);
    }

    [Fact]
    public async Task ConnectionCheckReportsTheServicesAnswers()
    {
        // One token serves both checks.
        var af = ShopHostFixture.Antiforgery(await f.Admin.GetStringAsync("/admin/p/shop/payment"));
        foreach (var method in new[] { "stripe", "paypal" })
        {
            var r = await f.Admin.PostAsync("/admin/p/shop/payment", Form(("__af", af), ("action", "check"), ("method", method)));
            var html = WebUtility.HtmlDecode(await r.Content.ReadAsStringAsync());
            // Each check's answer page must show the success messages.
            Assert.Contains("Alles in Ordnung", html);
            Assert.Contains("Der Anbieter akzeptiert die Zugangsdaten.", html);
        }
    }
}
