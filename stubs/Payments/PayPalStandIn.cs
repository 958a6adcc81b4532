// Stands in for PayPal's REST API, for the calls the shop plug-in's PayPalClient, PayPalPayments and
// ShopConnectionCheck make: the OAuth token, checkout orders (create, read, capture), capture refunds,
// webhooks (register, list) and webhook signature verification. It keeps what it is sent and answers from
// that. It takes no payment: an order stays unapproved, and so cannot be captured, until test code
// (tests/NorreRo.Plugin.Shop.Tests) approves it, as the payer would on PayPal's page.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace Payments;

public sealed class PayPalStandIn(Func<string, string> pageUrl)
{
    internal readonly object _lock = new();
    readonly Idempotency _idem = new();
    readonly Dictionary<string, string> _secrets = [];                 // client id -> secret, as first sent
    // Tokens stay valid for their life in the whole process, as the plug-in caches them process-wide
    // (a second host in the same process, as in the tests, meets the same PayPal).
    static readonly Dictionary<string, (string ClientId, DateTimeOffset Expires)> _tokens = [];
    internal readonly Dictionary<string, JsonObject> _orders = [], _captures = [], _refunds = [], _webhooks = [];
    readonly RSA _signer = RSA.Create(2048);                            // signs the webhooks it sends

    /// <summary>Cert address put on deliveries; PayPal's verify call, not a download, decides (as the plug-in expects).</summary>
    public const string CertUrl = "https://api-m.sandbox.paypal.com/v1/notifications/certs/CERT-stand-in";

    static ApiAnswer Error(int status, string name, string message, string issue = "", string description = "")
    {
        var body = new JsonObject { ["name"] = name, ["message"] = message, ["debug_id"] = Ids.PayPal(13).ToLowerInvariant() };
        if (issue.Length > 0) body["details"] = new JsonArray(new JsonObject { ["issue"] = issue, ["description"] = description });
        return new(status, body);
    }

    static string Stamp => DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    public ApiAnswer Serve(ApiCall call)
    {
        var apiBase = call.Base;
        var seg = call.Path.Trim('/').Split('/');
        lock (_tokens)
        lock (_lock)
        {
            if (seg is ["v1", "oauth2", "token"] && call.Method == "POST") return Token(call);
            var auth = call.Header("Authorization");
            var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..].Trim() : "";
            // A token is checked only for being known and unexpired, so any client's token reaches
            // every order, capture and webhook kept here; PayPal limits each app to its own
            // resources.
            if (!_tokens.TryGetValue(token, out var held) || held.Expires <= DateTimeOffset.UtcNow)
                return new(401, new JsonObject { ["error"] = "invalid_token", ["error_description"] = "Token signature verification failed" });
            JsonObject? body = null;
            if (call.Body.Length > 0)
            {
                try { body = JsonNode.Parse(call.Body) as JsonObject; } catch (System.Text.Json.JsonException) { }
                if (body is null) return Error(400, "INVALID_REQUEST", "Request is not well-formed, syntactically incorrect, or violates schema.", "MALFORMED_REQUEST_JSON", "The request JSON is not well formed.");
            }
            body ??= [];
            if (call.Method == "POST")
                return _idem.Once(call.Header("PayPal-Request-Id"), () => seg switch
                {
                    ["v2", "checkout", "orders"] => CreateOrder(body, apiBase),
                    ["v2", "checkout", "orders", var id, "capture"] => Capture(id, apiBase),
                    ["v2", "payments", "captures", var id, "refund"] => Refund(id, body, apiBase),
                    ["v1", "notifications", "webhooks"] => CreateWebhook(body),
                    ["v1", "notifications", "verify-webhook-signature"] => Verify(body),
                    _ => Error(404, "RESOURCE_NOT_FOUND", "The specified resource does not exist."),
                });
            // Only orders and the webhook list can be read in this stub; the capture and refund
            // self links it hands out answer 404 here, while PayPal serves GET on captures and
            // refunds.
            if (call.Method == "GET")
                return seg switch
                {
                    ["v2", "checkout", "orders", var id] => _orders.TryGetValue(id, out var o)
                        ? ApiAnswer.Ok((JsonObject)o.DeepClone())
                        : Error(404, "RESOURCE_NOT_FOUND", "The specified resource does not exist.", "INVALID_RESOURCE_ID", "Specified resource ID does not exist."),
                    ["v1", "notifications", "webhooks"] => ApiAnswer.Ok(new JsonObject
                        { ["webhooks"] = new JsonArray(_webhooks.Values.Select(w => (JsonNode)w.DeepClone()).ToArray()) }),
                    _ => Error(404, "RESOURCE_NOT_FOUND", "The specified resource does not exist."),
                };
            // DELETE and PATCH get 405 in this stub, unlike PayPal, which serves them for webhooks
            // and orders.
            return Error(405, "METHOD_NOT_SUPPORTED", "The server does not implement the requested HTTP method.");
        }
    }

    /// <summary>Client credentials: the first secret sent for a client id is the one it keeps.</summary>
    ApiAnswer Token(ApiCall call)
    {
        var auth = call.Header("Authorization");
        string id = "", secret = "";
        if (auth.StartsWith("Basic ", StringComparison.Ordinal))
        {
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim())).Split(':', 2);
                if (pair.Length == 2) (id, secret) = (pair[0], pair[1]);
            }
            catch (FormatException) { }
        }
        var grant = QueryHelpers.ParseQuery(call.Body).TryGetValue("grant_type", out var g) ? g.ToString() : "";
        if (grant != "client_credentials")
            return new(400, new JsonObject { ["error"] = "unsupported_grant_type", ["error_description"] = "Grant Type is NULL" });
        // A client id not seen before is accepted with whatever secret comes with it, and that
        // pair is then kept; PayPal accepts only the credentials of an existing app.
        if (id.Length == 0 || secret.Length == 0 || (_secrets.TryGetValue(id, out var known) && known != secret))
            return new(401, new JsonObject { ["error"] = "invalid_client", ["error_description"] = "Client Authentication failed" });
        _secrets[id] = secret;
        var token = "A21AA" + Ids.Chars(60);
        const long life = 32400;
        _tokens[token] = (id, DateTimeOffset.UtcNow.AddSeconds(life));
        return ApiAnswer.Ok(new JsonObject
        {
            ["scope"] = "https://uri.paypal.com/services/payments/payment https://uri.paypal.com/services/notifications/webhooks",
            ["access_token"] = token, ["token_type"] = "Bearer", ["app_id"] = "APP-" + id[..Math.Min(8, id.Length)], ["expires_in"] = life,
        });
    }

    static bool Money(JsonNode? node, out long cents, out string currency)
    {
        currency = (string?)node?["currency_code"] ?? "";
        cents = -1;
        if (!decimal.TryParse((string?)node?["value"], NumberStyles.Number, CultureInfo.InvariantCulture, out var v)) return false;
        cents = (long)Math.Round(v * 100m, MidpointRounding.AwayFromZero);
        return currency.Length == 3;
    }

    static string Value(long cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    ApiAnswer CreateOrder(JsonObject body, string apiBase)
    {
        if ((string?)body["intent"] is not ("CAPTURE" or "AUTHORIZE"))
            return Error(400, "INVALID_REQUEST", "Request is not well-formed, syntactically incorrect, or violates schema.", "INVALID_PARAMETER_VALUE", "intent must be CAPTURE or AUTHORIZE.");
        // Only the first purchase unit is checked and kept, and any others are dropped; PayPal
        // accepts and keeps several purchase units per order.
        if (body["purchase_units"] is not JsonArray { Count: > 0 } units || units[0] is not JsonObject pu)
            return Error(400, "INVALID_REQUEST", "Request is not well-formed, syntactically incorrect, or violates schema.", "MISSING_REQUIRED_PARAMETER", "purchase_units is required.");
        if (!Money(pu["amount"], out var total, out var currency) || total <= 0)
            return Error(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.", "INVALID_PARAMETER_VALUE", "The amount is missing or not a positive value.");
        // The breakdown must add up to the amount, and the items to the item total.
        if (pu["amount"]!["breakdown"] is JsonObject bd)
        {
            long Part(string name) => Money(bd[name], out var c, out _) ? c : 0;
            var sum = Part("item_total") + Part("shipping") + Part("tax_total") + Part("handling") + Part("insurance") - Part("discount") - Part("shipping_discount");
            if (sum != total)
                return Error(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.", "AMOUNT_MISMATCH", "Should equal item_total + tax_total + shipping + handling + insurance - shipping_discount - discount.");
            if (pu["items"] is JsonArray items && items.Count > 0)
            {
                long itemSum = 0;
                foreach (var it in items)
                    itemSum += (Money(it?["unit_amount"], out var u, out _) ? u : 0)
                               * (long.TryParse((string?)it?["quantity"], out var q) ? q : 0);
                if (itemSum != Part("item_total"))
                    return Error(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.", "ITEM_TOTAL_MISMATCH", "Should equal sum of (unit_amount * quantity) across all items for a given purchase_unit.");
            }
        }
        var id = Ids.PayPal();
        var context = body["payment_source"]?["paypal"]?["experience_context"] as JsonObject;
        var order = new JsonObject
        {
            ["id"] = id, ["intent"] = body["intent"]!.DeepClone(),
            ["status"] = context is null ? "CREATED" : "PAYER_ACTION_REQUIRED",
            ["purchase_units"] = new JsonArray(pu.DeepClone()),
            ["payment_source"] = body["payment_source"]?.DeepClone(),
            ["create_time"] = Stamp,
            ["links"] = new JsonArray(
                new JsonObject { ["href"] = apiBase + "/v2/checkout/orders/" + id, ["rel"] = "self", ["method"] = "GET" },
                new JsonObject { ["href"] = pageUrl(id), ["rel"] = context is null ? "approve" : "payer-action", ["method"] = "GET" }),
        };
        _orders[id] = order;
        return new(200, (JsonObject)order.DeepClone());
    }

    ApiAnswer Capture(string id, string apiBase)
    {
        if (!_orders.TryGetValue(id, out var order))
            return Error(404, "RESOURCE_NOT_FOUND", "The specified resource does not exist.", "INVALID_RESOURCE_ID", "Specified resource ID does not exist.");
        var status = (string?)order["status"];
        if (status == "COMPLETED")
            return Error(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.", "ORDER_ALREADY_CAPTURED", "Order already captured.");
        // The order's intent is not checked, so an AUTHORIZE order is captured here like a CAPTURE
        // one; PayPal refuses to capture an order whose intent is AUTHORIZE.
        if (status != "APPROVED")
            return Error(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.", "ORDER_NOT_APPROVED", "Payer has not yet approved the Order for payment.");
        var pu = (JsonObject)order["purchase_units"]![0]!;
        var cid = Ids.PayPal();
        var capture = new JsonObject
        {
            ["id"] = cid, ["status"] = "COMPLETED",
            ["amount"] = new JsonObject { ["currency_code"] = pu["amount"]!["currency_code"]!.DeepClone(), ["value"] = pu["amount"]!["value"]!.DeepClone() },
            ["final_capture"] = true, ["custom_id"] = pu["custom_id"]?.DeepClone(),
            ["supplementary_data"] = new JsonObject { ["related_ids"] = new JsonObject { ["order_id"] = id } },
            ["create_time"] = Stamp,
            ["links"] = new JsonArray(
                new JsonObject { ["href"] = apiBase + "/v2/payments/captures/" + cid, ["rel"] = "self", ["method"] = "GET" },
                new JsonObject { ["href"] = apiBase + "/v2/payments/captures/" + cid + "/refund", ["rel"] = "refund", ["method"] = "POST" },
                new JsonObject { ["href"] = apiBase + "/v2/checkout/orders/" + id, ["rel"] = "up", ["method"] = "GET" }),
        };
        _captures[cid] = capture;
        pu["payments"] = new JsonObject { ["captures"] = new JsonArray(capture.DeepClone()) };
        // No webhook event is sent on capture or refund in this stub; PayPal posts such events to
        // the registered webhooks itself, whereas here test code builds them with Event and
        // Deliver.
        order["status"] = "COMPLETED";
        return new(201, (JsonObject)order.DeepClone());
    }

    ApiAnswer Refund(string captureId, JsonObject body, string apiBase)
    {
        if (!_captures.TryGetValue(captureId, out var capture))
            return Error(404, "RESOURCE_NOT_FOUND", "The specified resource does not exist.", "INVALID_RESOURCE_ID", "Specified resource ID does not exist.");
        Money(capture["amount"], out var captured, out var currency);
        var done = _refunds.Values.Where(r => (string?)r["capture_id"] == captureId).Sum(r => Money(r["amount"], out var c, out _) ? c : 0);
        if (done >= captured)
            return Error(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.", "CAPTURE_FULLY_REFUNDED", "The capture has already been fully refunded.");
        var amount = captured - done;
        if (body["amount"] is not null)
        {
            if (!Money(body["amount"], out amount, out var cur) || amount <= 0)
                return Error(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.", "INVALID_PARAMETER_VALUE", "The refund amount is not valid.");
            if (cur != currency)
                return Error(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.", "REFUND_CURRENCY_MISMATCH", "Refund must be in the same currency as the capture.");
            if (amount > captured - done)
                return Error(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.", "REFUND_AMOUNT_EXCEEDED", "The refund amount must be less than or equal to the capture amount that has not yet been refunded.");
        }
        var id = Ids.PayPal();
        var refund = new JsonObject
        {
            ["id"] = id, ["status"] = "COMPLETED", ["capture_id"] = captureId,
            ["amount"] = new JsonObject { ["currency_code"] = currency, ["value"] = Value(amount) },
            ["note_to_payer"] = body["note_to_payer"]?.DeepClone(), ["create_time"] = Stamp,
            ["links"] = new JsonArray(
                new JsonObject { ["href"] = apiBase + "/v2/payments/refunds/" + id, ["rel"] = "self", ["method"] = "GET" },
                new JsonObject { ["href"] = apiBase + "/v2/payments/captures/" + captureId, ["rel"] = "up", ["method"] = "GET" }),
        };
        _refunds[id] = refund;
        capture["status"] = done + amount == captured ? "REFUNDED" : "PARTIALLY_REFUNDED";
        // The order shows its capture as it now stands.
        if (_orders.GetValueOrDefault((string?)capture["supplementary_data"]?["related_ids"]?["order_id"] ?? "")?["purchase_units"]?[0]?["payments"]?["captures"] is JsonArray shown)
            shown[0] = capture.DeepClone();
        var answer = (JsonObject)refund.DeepClone();
        answer.Remove("capture_id");
        return new(201, answer);
    }

    ApiAnswer CreateWebhook(JsonObject body)
    {
        var url = (string?)body["url"] ?? "";
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            return Error(400, "INVALID_REQUEST", "Request is not well-formed, syntactically incorrect, or violates schema.", "INVALID_PARAMETER_SYNTAX", "url is not a valid URL.");
        if (body["event_types"] is not JsonArray { Count: > 0 } types)
            return Error(400, "INVALID_REQUEST", "Request is not well-formed, syntactically incorrect, or violates schema.", "MISSING_REQUIRED_PARAMETER", "event_types is required.");
        if (_webhooks.Values.Any(w => (string?)w["url"] == url))
            return Error(400, "WEBHOOK_URL_ALREADY_EXISTS", "Webhook URL already exists.");
        var id = Ids.PayPal();
        _webhooks[id] = new JsonObject { ["id"] = id, ["url"] = url, ["event_types"] = types.DeepClone() };
        return new(201, (JsonObject)_webhooks[id].DeepClone());
    }

    /// <summary>The signed message: transmission id, time, webhook id and the CRC32 of the event as sent.</summary>
    static byte[] Message(string transmissionId, string time, string webhookId, string eventJson) =>
        Encoding.UTF8.GetBytes($"{transmissionId}|{time}|{webhookId}|{Crc32(Encoding.UTF8.GetBytes(eventJson))}");

    static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }

    /// <summary>The event compared in the same form on both sides: compact JSON of what was sent.</summary>
    static string Compact(JsonNode? node) => node?.ToJsonString() ?? "";

    ApiAnswer Verify(JsonObject body)
    {
        var webhookId = (string?)body["webhook_id"] ?? "";
        var ok = false;
        if (_webhooks.ContainsKey(webhookId) && (string?)body["auth_algo"] == "SHA256withRSA")
        {
            try
            {
                var sig = Convert.FromBase64String((string?)body["transmission_sig"] ?? "");
                ok = _signer.VerifyData(Message((string?)body["transmission_id"] ?? "", (string?)body["transmission_time"] ?? "",
                        webhookId, Compact(body["webhook_event"])), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (FormatException) { }
        }
        return ApiAnswer.Ok(new JsonObject { ["verification_status"] = ok ? "SUCCESS" : "FAILURE" });
    }

    /// <summary>For the hosted page: the order's amount, items and cancel address, or null.</summary>
    public JsonObject? Peek(string id)
    {
        lock (_lock) return _orders.TryGetValue(id, out var o) ? (JsonObject)o.DeepClone() : null;
    }

    /// <summary>The capture made for an order, or null (for building a capture webhook in test code).</summary>
    public JsonObject? CaptureOf(string orderId)
    {
        lock (_lock) return _orders.GetValueOrDefault(orderId)?["purchase_units"]?[0]?["payments"]?["captures"]?[0]?.DeepClone() as JsonObject;
    }

    /// <summary>
    /// The transmission headers PayPal puts on a webhook delivery of <paramref name="eventJson"/> to the webhook
    /// <paramref name="webhookId"/>, signed with this stand-in's key.
    /// </summary>
    public IReadOnlyDictionary<string, string> Deliver(string webhookId, string eventJson)
    {
        var tid = Guid.NewGuid().ToString();
        var time = Stamp;
        var sig = _signer.SignData(Message(tid, time, webhookId, Compact(JsonNode.Parse(eventJson))), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new Dictionary<string, string>
        {
            ["PAYPAL-AUTH-ALGO"] = "SHA256withRSA", ["PAYPAL-CERT-URL"] = CertUrl, ["PAYPAL-TRANSMISSION-ID"] = tid,
            ["PAYPAL-TRANSMISSION-SIG"] = Convert.ToBase64String(sig), ["PAYPAL-TRANSMISSION-TIME"] = time,
        };
    }

    /// <summary>An event as PayPal sends it, as JSON text.</summary>
    public static string Event(string type, JsonObject resource) => new JsonObject
    {
        ["id"] = "WH-" + Ids.PayPal(17), ["event_version"] = "1.0", ["create_time"] = Stamp, ["resource_type"] = type.StartsWith("CHECKOUT.", StringComparison.Ordinal) ? "checkout-order" : "capture",
        ["event_type"] = type, ["summary"] = type, ["resource"] = resource.DeepClone(),
    }.ToJsonString();
}
