/*
 * Client for PayPal's REST API, with an exception type that carries the HTTP status and PayPal's
 * error code. Each call first gets a client-credentials token, cached process-wide per sandbox or
 * live and client id. SendAsync adds the bearer token and drops it from the cache after a 401.
 * SendRawAsync turns every answer into either a JSON object or a PayPalException.
 * VerifyWebhookAsync checks headers and body locally, then lets PayPal's verify endpoint decide.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

/// <summary>Ein abgelehnter PayPal-Aufruf. Status 0 heißt: PayPal war nicht erreichbar oder hat keine brauchbare Antwort geschickt.</summary>
internal sealed class PayPalException(string message, int status, string code) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>Der PayPal-REST-Zugang: anmelden mit den Zugangsdaten des Shops, Aufrufe senden, Webhooks prüfen lassen. JSON wird über System.Text.Json.Nodes gelesen und gebaut, ohne feste Modelle.</summary>
internal sealed class PayPalClient
{
    /// <summary>
    /// One shared HttpClient for all instances. It recycles pooled connections every five minutes
    /// and gives up on requests after 30 seconds.
    /// </summary>
    private static readonly HttpClient Shared = new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) }) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Zugriffstoken je Zugang, mit der Ablaufzeit aus PayPals Antwort.</summary>
    private static readonly ConcurrentDictionary<string, (string Token, DateTimeOffset Expires)> Tokens = new();

    /// <summary>
    /// Client id and secret are used only for the Basic sign-in in TokenAsync.
    /// </summary>
    private readonly string _id, _secret;
    private readonly bool _sandbox;

    /// <summary>Test-Naht: ist ein Handler hinterlegt, läuft jeder Aufruf über einen eigenen HttpClient damit; sonst über die gemeinsame Verbindung.</summary>
    public static Func<HttpMessageHandler>? HandlerFactory
    {
        // Stored in the AppContext data store under a fixed name, so a handler set once applies to
        // every PayPalClient in the process.
        get => AppContext.GetData("NorreRo.Plugin.Shop.PayPalHandler") as Func<HttpMessageHandler>;
        set => AppContext.SetData("NorreRo.Plugin.Shop.PayPalHandler", value);
    }

    public PayPalClient(string clientId, string secret, bool sandbox)
    {
        _id = clientId;
        _secret = secret;
        _sandbox = sandbox;
    }

    /// <summary>
    /// The sandbox flag chooses the API host for both sign-in and calls.
    /// </summary>
    public string ApiBase => _sandbox ? "https://api-m.sandbox.paypal.com" : "https://api-m.paypal.com";

    private HttpClient Http()
    {
        // A test handler gets a new client for every call. SendRawAsync disposes it, and the
        // handler with it.
        if (HandlerFactory is { } hf) return new HttpClient(hf(), disposeHandler: true) { Timeout = TimeSpan.FromSeconds(30) };
        return Shared;
    }

    /// <summary>Sandbox und Live getrennt, je Client-ID.</summary>
    private string CacheKey => (_sandbox ? "s:" : "l:") + _id;

    /// <summary>Alle abgelegten Zugänge vergessen — nachdem in den Einstellungen etwas geändert und gespeichert wurde, damit der nächste Aufruf nicht mit einer alten Sitzung weiterarbeitet.</summary>
    public static void ForgetTokens() => Tokens.Clear();

    private async Task<string> TokenAsync(CancellationToken ct)
    {
        // A cached token is reused only while more than 30 seconds remain. Example: expires_in
        // 32400 keeps it for nine hours minus those 30 seconds.
        if (Tokens.TryGetValue(CacheKey, out var held) && held.Expires > DateTimeOffset.UtcNow.AddSeconds(30))
        {
            return held.Token;
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + "/v1/oauth2/token")
        {
            Content = new FormUrlEncodedContent([new("grant_type", "client_credentials")]),
        };
        // Basic credentials are the UTF-8 bytes of id:secret, Base64-encoded.
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_id + ":" + _secret)));
        req.Headers.UserAgent.ParseAdd("NorreRo-Shop/1");

        JsonObject obj = await SendRawAsync(req, ct);
        string token = obj["access_token"]?.GetValue<string>() ?? "";
        // A success answer without access_token becomes a PayPalException with status 0 and the
        // code no_token.
        if (token.Length == 0) throw new PayPalException("PayPal hat kein Zugriffstoken geschickt.", 0, "no_token");
        // A missing or non-numeric expires_in counts as 300 seconds.
        long expires = obj["expires_in"] is JsonValue v && v.TryGetValue(out long v2) ? v2 : 300;
        // Concurrent sign-ins simply overwrite one another; the last token written stays in the
        // cache.
        Tokens[CacheKey] = (token, DateTimeOffset.UtcNow.AddSeconds(expires));
        return token;
    }

    /// <summary>Ein Aufruf an PayPal: Antwort als JSON-Objekt, bei Ablehnung <see cref="PayPalException"/>.</summary>
    public Task<JsonObject> PostAsync(string path, JsonNode? body, string? requestId = null, CancellationToken ct = default) => SendAsync(HttpMethod.Post, path, body ?? new JsonObject(), requestId, ct);

    public Task<JsonObject> GetAsync(string path, CancellationToken ct = default) => SendAsync(HttpMethod.Get, path, null, null, ct);

    private async Task<JsonObject> SendAsync(HttpMethod method, string path, JsonNode? body, string? requestId, CancellationToken ct)
    {
        string token = await TokenAsync(ct);
        using var req = new HttpRequestMessage(method, ApiBase + path);
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.UserAgent.ParseAdd("NorreRo-Shop/1");
        // PayPal-Request-Id is sent only when a value is given.
        if (!string.IsNullOrEmpty(requestId)) req.Headers.Add("PayPal-Request-Id", requestId);
        try
        {
            return await SendRawAsync(req, ct);
        }
        catch (PayPalException e) when (e.Status == 401)
        {
            // Abgelaufenes oder widerrufenes Token vergessen, damit der nächste Aufruf sich neu anmeldet.
            Tokens.TryRemove(CacheKey, out _);
            // The original exception is rethrown unchanged after the token has been dropped from
            // the cache.
            throw;
        }
    }

    private async Task<JsonObject> SendRawAsync(HttpRequestMessage req, CancellationToken ct)
    {
        var http = Http();
        try
        {
            using var resp = await http.SendAsync(req, ct);
            string raw = await resp.Content.ReadAsStringAsync(ct);
            JsonObject? parsed = null;
            try { parsed = JsonNode.Parse(raw) as JsonObject; } catch (System.Text.Json.JsonException) { }
            // Success requires both a 2xx status and a JSON object. A 2xx answer with an empty or
            // non-object body also becomes a PayPalException, carrying that status.
            if (resp.IsSuccessStatusCode && parsed is not null) return parsed;
            var detail = (parsed?["details"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
            // The message comes from message, then error_description, then a generic text with the
            // HTTP status.
            string msg = parsed?["message"]?.GetValue<string>()
                ?? parsed?["error_description"]?.GetValue<string>()
                ?? "PayPal antwortete mit HTTP " + (int)resp.StatusCode + ".";
            // The first detail's description is appended unless the message already contains it.
            if (detail?["description"]?.GetValue<string>() is { Length: > 0 } d && !msg.Contains(d, StringComparison.Ordinal)) msg += " " + d;
            // The code comes from the first detail's issue, then name, then error, and is empty
            // otherwise.
            throw new PayPalException(msg, (int)resp.StatusCode, detail?["issue"]?.GetValue<string>() ?? parsed?["name"]?.GetValue<string>() ?? parsed?["error"]?.GetValue<string>() ?? "");
        }
        catch (HttpRequestException e) { throw new PayPalException("PayPal ist nicht erreichbar: " + e.Message, 0, "network"); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new PayPalException("PayPal antwortet nicht (Zeitüberschreitung).", 0, "timeout"); }
        finally { if (!ReferenceEquals(http, Shared)) http.Dispose(); }
    }

    /// <summary>Lässt PayPal selbst die Unterschrift eines Webhooks prüfen.</summary>
    public async Task<bool> VerifyWebhookAsync(IReadOnlyDictionary<string, string> headers, string webhookId, string rawBody, CancellationToken ct = default)
    {
        // A missing header reads as an empty string.
        string H(string n) => headers.TryGetValue(n, out var v) ? v : "";
        // Ohne Webhook-Kennung oder ohne die nötigen Kopfzeilen keine Prüfung.
        if (webhookId.Length == 0 || H("PAYPAL-TRANSMISSION-ID").Length == 0 || H("PAYPAL-TRANSMISSION-SIG").Length == 0 || H("PAYPAL-CERT-URL").Length == 0)
            return false;
        // Der Rumpf muss ein JSON-Objekt sein.
        JsonNode? roundtrip;
        try { roundtrip = JsonNode.Parse(rawBody); } catch (System.Text.Json.JsonException) { return false; }
        if (roundtrip is not JsonObject) return false;
        // Die Zertifikatsadresse muss per HTTPS auf paypal.com zeigen.
        if (!Uri.TryCreate(H("PAYPAL-CERT-URL"), UriKind.Absolute, out var cu) || cu.Scheme != Uri.UriSchemeHttps || (cu.Host is not "paypal.com" && !cu.Host.EndsWith(".paypal.com", StringComparison.OrdinalIgnoreCase)))
            return false;
        var body = new JsonObject
        {
            ["auth_algo"] = H("PAYPAL-AUTH-ALGO"),
            ["cert_url"] = H("PAYPAL-CERT-URL"),
            ["transmission_id"] = H("PAYPAL-TRANSMISSION-ID"),
            ["transmission_sig"] = H("PAYPAL-TRANSMISSION-SIG"),
            ["transmission_time"] = H("PAYPAL-TRANSMISSION-TIME"),
            ["webhook_id"] = webhookId,
            ["webhook_event"] = roundtrip.DeepClone(),
        };
        try
        {
            var res = await PostAsync("/v1/notifications/verify-webhook-signature", body, requestId: null, ct);
            // Only the exact status SUCCESS counts. Any PayPalException, including a failed
            // sign-in, gives false, while a cancellation still propagates.
            return res["verification_status"]?.GetValue<string>() == "SUCCESS";
        }
        catch (PayPalException) { return false; }
    }
}
