// Stands in for Stripe's REST API (v1), for the calls the shop plug-in's StripeClient, StripePayments and
// ShopConnectionCheck make: checkout sessions (create, read, expire), coupons, refunds, payment intents,
// balance and webhook endpoints. It keeps what it is sent and answers from that. It takes no payment:
// a session stays open and unpaid until test code (tests/NorreRo.Plugin.Shop.Tests) pays it, as Stripe's own checkout page would.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace Payments;

public sealed class StripeStandIn(Func<string, string> pageUrl)
{
    internal readonly object _lock = new();
    readonly Idempotency _idem = new();
    internal readonly Dictionary<string, JsonObject> _sessions = [], _coupons = [], _intents = [], _charges = [], _refunds = [], _endpoints = [];

    static ApiAnswer Error(int status, string message, string code = "", string type = "invalid_request_error") =>
        new(status, new JsonObject { ["error"] = new JsonObject { ["type"] = type, ["code"] = code, ["message"] = message } });

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public ApiAnswer Serve(ApiCall call)
    {
        var auth = call.Header("Authorization");
        var key = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..].Trim() : "";
        if (key.Length == 0) return Error(401, "You did not provide an API key.");
        // Only the key's prefix is checked, so any sk_ or rk_ key is accepted and rk_ keys are not
        // limited. Stripe answers 401 to a key it does not know.
        if (!key.StartsWith("sk_", StringComparison.Ordinal) && !key.StartsWith("rk_", StringComparison.Ordinal))
            return Error(401, "Invalid API Key provided: " + key[..Math.Min(8, key.Length)] + "***");
        // Live and test objects share the same dictionaries, so a session created with a test key
        // can be read with a live key. Stripe keeps the two modes' data apart.
        var live = key.Contains("_live_", StringComparison.Ordinal);
        var form = QueryHelpers.ParseQuery(call.Body);
        string F(string name) => form.TryGetValue(name, out var v) ? v.ToString() : "";
        var seg = call.Path.Trim('/').Split('/');
        lock (_lock)
        {
            if (call.Method == "POST")
                return _idem.Once(call.Header("Idempotency-Key"), () => seg switch
                {
                    ["v1", "coupons"] => CreateCoupon(form, F, live),
                    ["v1", "checkout", "sessions"] => CreateSession(form, F, live),
                    ["v1", "checkout", "sessions", var id, "expire"] => Expire(id),
                    ["v1", "refunds"] => Refund(F),
                    ["v1", "webhook_endpoints"] => CreateEndpoint(form, F, live),
                    _ => Error(404, "Unrecognized request URL (POST: " + call.Path + ")."),
                });
            if (call.Method == "GET")
                return seg switch
                {
                    ["v1", "checkout", "sessions", var id] => Found(Session(id), "checkout.session", id),
                    ["v1", "payment_intents", var id] => Intent(id, call.QueryValues("expand[]").Contains("latest_charge")),
                    ["v1", "balance"] => Balance(live),
                    ["v1", "webhook_endpoints"] => Endpoints(call.QueryValues("limit")),
                    _ => Error(404, "Unrecognized request URL (GET: " + call.Path + ")."),
                };
            return Error(404, "Unrecognized request URL (" + call.Method + ": " + call.Path + ").");
        }
    }

    static ApiAnswer Found(JsonObject? obj, string kind, string id) =>
        obj is null ? Error(404, $"No such {kind}: '{id}'", "resource_missing") : ApiAnswer.Ok((JsonObject)obj.DeepClone());

    /// <summary>The kept session, turned expired once its expires_at has passed while it was open.</summary>
    internal JsonObject? Session(string id)
    {
        if (!_sessions.TryGetValue(id, out var s)) return null;
        if ((string?)s["status"] == "open" && (long?)s["expires_at"] is long at && at <= Now) s["status"] = "expired";
        return s;
    }

    ApiAnswer CreateCoupon(Dictionary<string, Microsoft.Extensions.Primitives.StringValues> form, Func<string, string> f, bool live)
    {
        if (!long.TryParse(f("amount_off"), NumberStyles.None, CultureInfo.InvariantCulture, out var off) || off <= 0)
            return Error(400, "Invalid amount_off: must be a positive integer", "parameter_invalid_integer");
        if (f("currency").Length != 3) return Error(400, "You must pass a currency with amount_off.", "parameter_missing");
        var id = Ids.Stripe("co", 8);
        var coupon = new JsonObject
        {
            ["id"] = id, ["object"] = "coupon", ["amount_off"] = off, ["currency"] = f("currency").ToLowerInvariant(),
            ["duration"] = f("duration").Length > 0 ? f("duration") : "once", ["name"] = f("name"),
            ["max_redemptions"] = long.TryParse(f("max_redemptions"), out var max) ? max : null,
            ["times_redeemed"] = 0L, ["valid"] = true, ["livemode"] = live, ["created"] = Now,
            ["metadata"] = Bracketed(form, "metadata"),
        };
        _coupons[id] = coupon;
        return ApiAnswer.Ok((JsonObject)coupon.DeepClone());
    }

    /// <summary>Collects "prefix[key]" form fields into an object.</summary>
    static JsonObject Bracketed(Dictionary<string, Microsoft.Extensions.Primitives.StringValues> form, string prefix)
    {
        var o = new JsonObject();
        foreach (var (k, v) in form)
            if (k.StartsWith(prefix + "[", StringComparison.Ordinal) && k.EndsWith(']') && k.IndexOf('[', prefix.Length + 1) < 0)
                o[k[(prefix.Length + 1)..^1]] = v.ToString();
        return o;
    }

    ApiAnswer CreateSession(Dictionary<string, Microsoft.Extensions.Primitives.StringValues> form, Func<string, string> f, bool live)
    {
        if (f("mode") != "payment") return Error(400, "This stand-in serves mode=payment only.", "parameter_invalid_string");
        if (f("success_url").Length == 0) return Error(400, "Missing required param: success_url.", "parameter_missing");
        var lines = new JsonArray();
        string currency = "";
        long total = 0;
        for (var n = 0; form.ContainsKey($"line_items[{n}][quantity]"); n++)
        {
            var p = $"line_items[{n}]";
            var cur = f(p + "[price_data][currency]").ToLowerInvariant();
            if (!long.TryParse(f(p + "[price_data][unit_amount]"), NumberStyles.None, CultureInfo.InvariantCulture, out var unit)
                || !long.TryParse(f(p + "[quantity]"), NumberStyles.None, CultureInfo.InvariantCulture, out var qty) || qty < 1)
                return Error(400, $"Invalid {p}: unit_amount and quantity must be positive integers.", "parameter_invalid_integer");
            if (currency.Length > 0 && cur != currency)
                return Error(400, "All line items must use the same currency.", "parameter_invalid_string");
            currency = cur;
            total += unit * qty;
            lines.Add(new JsonObject
            {
                ["description"] = f(p + "[price_data][product_data][name]"), ["quantity"] = qty,
                ["currency"] = cur, ["amount_total"] = unit * qty, ["price"] = new JsonObject { ["unit_amount"] = unit },
            });
        }
        if (lines.Count == 0) return Error(400, "line_items is required in payment mode.", "parameter_missing");
        var subtotal = total;
        long discount = 0;
        var couponId = f("discounts[0][coupon]");
        if (couponId.Length > 0)
        {
            if (!_coupons.TryGetValue(couponId, out var coupon)) return Error(400, $"No such coupon: '{couponId}'", "resource_missing");
            if ((long?)coupon["max_redemptions"] is long max && (long)coupon["times_redeemed"]! >= max)
                return Error(400, $"Coupon {couponId} has been redeemed its maximum number of times.", "coupon_expired");
            if ((string?)coupon["currency"] != currency) return Error(400, "The coupon's currency does not match the session's.", "parameter_invalid_string");
            discount = Math.Min((long)coupon["amount_off"]!, total);
            coupon["times_redeemed"] = (long)coupon["times_redeemed"]! + 1;
            total -= discount;
        }
        var id = Ids.Stripe(live ? "cs_live" : "cs_test", 58);
        // Any expires_at is kept, even one in the past or days ahead. Stripe refuses values
        // outside 30 minutes to 24 hours after creation.
        var session = new JsonObject
        {
            ["id"] = id, ["object"] = "checkout.session", ["mode"] = "payment", ["livemode"] = live,
            ["status"] = "open", ["payment_status"] = total == 0 ? "no_payment_required" : "unpaid",
            ["amount_subtotal"] = subtotal, ["amount_total"] = total, ["currency"] = currency,
            ["total_details"] = new JsonObject { ["amount_discount"] = discount },
            ["client_reference_id"] = f("client_reference_id").Length > 0 ? f("client_reference_id") : null,
            ["customer_email"] = f("customer_email"), ["locale"] = f("locale"),
            ["success_url"] = f("success_url"), ["cancel_url"] = f("cancel_url"),
            ["metadata"] = Bracketed(form, "metadata"),
            ["payment_intent"] = null, ["created"] = Now,
            ["expires_at"] = long.TryParse(f("expires_at"), out var exp) ? exp : Now + 24 * 3600,
            ["line_items"] = new JsonObject { ["object"] = "list", ["data"] = lines },
            ["url"] = pageUrl(id),
        };
        _sessions[id] = session;
        return ApiAnswer.Ok((JsonObject)session.DeepClone());
    }

    ApiAnswer Expire(string id)
    {
        var s = Session(id);
        if (s is null) return Error(404, $"No such checkout.session: '{id}'", "resource_missing");
        if ((string?)s["status"] != "open")
            return Error(400, $"Only Checkout Sessions with a status of open can be expired. This session has a status of {s["status"]}.", "checkout_session_not_open");
        s["status"] = "expired";
        return ApiAnswer.Ok((JsonObject)s.DeepClone());
    }

    ApiAnswer Refund(Func<string, string> f)
    {
        // Only payment_intent is read, and only the order_number metadata key is kept. Stripe also
        // takes a charge id instead and keeps every metadata key.
        var pi = f("payment_intent");
        if (!_intents.TryGetValue(pi, out var intent)) return Error(400, $"No such payment_intent: '{pi}'", "resource_missing");
        if ((string?)intent["status"] != "succeeded") return Error(400, "This PaymentIntent has no successful charge to refund.", "charge_not_refundable");
        var charge = _charges[(string)intent["latest_charge"]!];
        var left = (long)charge["amount"]! - (long)charge["amount_refunded"]!;
        var amount = left;
        if (f("amount").Length > 0 && (!long.TryParse(f("amount"), NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount <= 0))
            return Error(400, "Invalid amount: must be a positive integer.", "parameter_invalid_integer");
        if (left == 0) return Error(400, $"Charge {charge["id"]} has already been refunded.", "charge_already_refunded");
        if (amount > left)
            return Error(400, $"Refund amount ({amount}) is greater than unrefunded amount on charge ({left})", "amount_too_large");
        charge["amount_refunded"] = (long)charge["amount_refunded"]! + amount;
        charge["refunded"] = (long)charge["amount_refunded"]! == (long)charge["amount"]!;
        var id = Ids.Stripe("re");
        var refund = new JsonObject
        {
            ["id"] = id, ["object"] = "refund", ["amount"] = amount, ["currency"] = charge["currency"]!.DeepClone(),
            ["charge"] = charge["id"]!.DeepClone(), ["payment_intent"] = pi, ["status"] = "succeeded", ["created"] = Now,
            ["metadata"] = new JsonObject { ["order_number"] = f("metadata[order_number]") },
        };
        _refunds[id] = refund;
        return ApiAnswer.Ok((JsonObject)refund.DeepClone());
    }

    ApiAnswer Intent(string id, bool expandCharge)
    {
        if (!_intents.TryGetValue(id, out var intent)) return Error(404, $"No such payment_intent: '{id}'", "resource_missing");
        var copy = (JsonObject)intent.DeepClone();
        // Only latest_charge is expanded, and any other expand[] value is ignored. Stripe can
        // expand its other expandable fields too.
        if (expandCharge) copy["latest_charge"] = _charges[(string)intent["latest_charge"]!].DeepClone();
        return ApiAnswer.Ok(copy);
    }

    ApiAnswer Balance(bool live)
    {
        var available = new JsonArray();
        // Every charge counts as available at once, net of refunds, with no fees taken, and
        // pending stays empty. Stripe deducts its fees and holds new funds as pending first.
        foreach (var g in _charges.Values.Where(c => (bool)c["livemode"]! == live).GroupBy(c => (string)c["currency"]!))
            available.Add(new JsonObject { ["currency"] = g.Key, ["amount"] = g.Sum(c => (long)c["amount"]! - (long)c["amount_refunded"]!) });
        return ApiAnswer.Ok(new JsonObject { ["object"] = "balance", ["livemode"] = live, ["available"] = available, ["pending"] = new JsonArray() });
    }

    ApiAnswer CreateEndpoint(Dictionary<string, Microsoft.Extensions.Primitives.StringValues> form, Func<string, string> f, bool live)
    {
        if (!Uri.TryCreate(f("url"), UriKind.Absolute, out _)) return Error(400, "Invalid URL: " + f("url"), "url_invalid");
        var events = new JsonArray();
        foreach (var (k, v) in form)
            if (k.StartsWith("enabled_events[", StringComparison.Ordinal))
                foreach (var e in v) events.Add(e);
        if (events.Count == 0) return Error(400, "Missing required param: enabled_events.", "parameter_missing");
        var id = Ids.Stripe("we");
        var endpoint = new JsonObject
        {
            ["id"] = id, ["object"] = "webhook_endpoint", ["url"] = f("url"), ["enabled_events"] = events,
            ["status"] = "enabled", ["livemode"] = live, ["created"] = Now,
        };
        _endpoints[id] = endpoint;
        var answer = (JsonObject)endpoint.DeepClone();
        answer["secret"] = "whsec_" + Ids.Chars(32);   // only the answer to the creation carries the secret
        return ApiAnswer.Ok(answer);
    }

    ApiAnswer Endpoints(IReadOnlyList<string> limit)
    {
        // A limit outside 1 to 100 is clamped here, where Stripe answers 400. Stripe's
        // starting_after and ending_before are not read, so only the first page can be listed.
        var n = limit.Count > 0 && int.TryParse(limit[0], out var l) ? Math.Clamp(l, 1, 100) : 10;
        var data = new JsonArray(_endpoints.Values.Take(n).Select(e => (JsonNode)e.DeepClone()).ToArray());
        return ApiAnswer.Ok(new JsonObject { ["object"] = "list", ["url"] = "/v1/webhook_endpoints", ["data"] = data, ["has_more"] = _endpoints.Count > n });
    }

    /// <summary>For the hosted page: the session's amount, items and cancel address, or null.</summary>
    public JsonObject? Peek(string id)
    {
        lock (_lock) return Session(id)?.DeepClone() as JsonObject;
    }

    /// <summary>An event as Stripe sends it to a webhook endpoint, as JSON text.</summary>
    public static string Event(string type, JsonObject obj, bool live = false) => new JsonObject
    {
        ["id"] = Ids.Stripe("evt"), ["object"] = "event", ["type"] = type, ["created"] = Now, ["livemode"] = live,
        ["api_version"] = "2024-06-20", ["data"] = new JsonObject { ["object"] = obj.DeepClone() },
    }.ToJsonString();

    /// <summary>The Stripe-Signature header Stripe puts on a webhook delivery: HMAC-SHA256 of "{t}.{body}" with the endpoint's secret.</summary>
    public static string Signature(string body, string secret, DateTimeOffset? at = null)
    {
        var t = (at ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(t + "." + body));
        return "t=" + t + ",v1=" + Convert.ToHexStringLower(mac);
    }
}
