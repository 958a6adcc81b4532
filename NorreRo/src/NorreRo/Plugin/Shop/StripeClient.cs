/*
 * A small HTTP client for the payment API that sends form-encoded POSTs and plain GETs with a
 * bearer key, and returns the parsed JSON object. Every failure becomes a StripeException: an
 * error response carries its status and error code, an unreachable host uses status 0 with code
 * "network", and a timeout uses status 0 with code "timeout". Two static helpers check and create
 * webhook signature headers. They hash the timestamp and the raw body with HMAC-SHA256. The check
 * rejects headers whose timestamp lies outside a tolerance window around the caller's clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Schlanker Client gegen die Stripe-API (v1), nur die drei Aufrufe des Checkouts.
/// Bewusst ohne Stripe-SDK: drei Endpunkte, klare Erwartung — und damit ohne
/// Abhängigkeit von dessen Release-Takt.
///
/// Die API-Basis liegt in einer statischen Eigenschaft, der Schlüssel je Instanz.
///
/// Die Idempotenz liegt bei Stripe: jeder schreibende Aufruf trägt den eigenen
/// Vorgangs-Schlüssel. Wer denselben Schlüssel ein zweites Mal schickt, bekommt
/// die ursprüngliche Antwort zurück — statt eines zweiten Vorgangs.
/// </summary>
internal sealed class StripeClient
{
    /// <summary>
    /// The base is shared by all instances. A trailing '/' is trimmed before the path is appended,
    /// so a base ending in '/' joined with "/v1/x" still gives a single slash.
    /// </summary>
    public static string ApiBase { get; set; } = "https://api.stripe.com";

    /// <summary>
    /// Baut den HTTP-Handler — nur gesetzt von Aufrufern, die die Verbindung
    /// nachstellen wollen (Verträge, Last). Fehlt der Wert, läuft der feste
    /// Client. Weil es derselbe Weg ist, geht jede Besonderheit des Versands durch.
    /// </summary>
    public static Func<HttpMessageHandler>? HandlerFactory
    {
        // The factory is stored process-wide in AppContext under a fixed name, not per instance.
        // The cast yields null when nothing, or something of another type, is stored there.
        get => AppContext.GetData("NorreRo.Plugin.Shop.StripeHandler") as Func<HttpMessageHandler>;
        set => AppContext.SetData("NorreRo.Plugin.Shop.StripeHandler", value);
    }

    private readonly string _key;

    /// <summary>
    /// The key is not checked here; it is sent unchanged as the bearer token on every request.
    /// </summary>
    public StripeClient(string secretKey) => _key = secretKey;

    /// <summary>Ein eigener Client je Aufruf, wenn eine Fabrik gesetzt ist;
    /// sonst der geteilte.</summary>
    private HttpClient Http()
    {
        // The factory is read once per call. When it is null, the shared client is used. Otherwise
        // a fresh client is built that owns and disposes the handler.
        var factory = HandlerFactory;
        return factory is null
            ? Shared
            : new HttpClient(factory(), disposeHandler: true) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// The shared client is never disposed here. Its 30-second timeout surfaces as a
    /// TaskCanceledException, which is caught below and reported as "timeout".
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(30) };

    public Task<JsonObject> PostAsync(string path, IEnumerable<KeyValuePair<string, string>> form,
        string? idempotencyKey = null, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, path, new FormUrlEncodedContent(form), idempotencyKey, ct);

    public Task<JsonObject> GetAsync(string path, CancellationToken ct = default)
        => SendAsync(HttpMethod.Get, path, null, null, ct);

    private async Task<JsonObject> SendAsync(HttpMethod method, string path, HttpContent? body,
        string? idempotencyKey, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, ApiBase.TrimEnd('/') + path) { Content = body };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _key);
        req.Headers.UserAgent.ParseAdd("NorreRo-Shop/1");
        // The header is added only for a non-empty key, so GET requests never carry one.
        if (!string.IsNullOrEmpty(idempotencyKey))
            req.Headers.Add("Idempotency-Key", idempotencyKey);

        var http = Http();
        try
        {
            // If the caller cancels, the TaskCanceledException passes through unchanged; only a
            // timeout is converted, because of the filter on ct below.
            using var res = await http.SendAsync(req, ct);
            var text = await res.Content.ReadAsStringAsync(ct);

            JsonObject? doc = null;
            // A body that is not JSON, or is JSON but not an object (for example an array), leaves
            // doc null.
            try { doc = JsonNode.Parse(text) as JsonObject; }
            catch (System.Text.Json.JsonException) { /* Antwort kein JSON: unten gefasst */ }

            // Success needs both a 2xx status and a JSON object. A 200 response with a non-JSON
            // body still throws, with status 200.
            if (res.IsSuccessStatusCode && doc is not null)
                return doc;

            // Without an "error" object, the message falls back to the status (for example "HTTP
            // 502") and the code to an empty string.
            var err = doc?["error"] as JsonObject;
            throw new StripeException(
                err?["message"]?.GetValue<string>() ?? $"Stripe antwortete mit HTTP {(int)res.StatusCode}.",
                (int)res.StatusCode,
                err?["code"]?.GetValue<string>() ?? "");
        }
        catch (HttpRequestException ex)
        {
            throw new StripeException("Stripe ist nicht erreichbar: " + ex.Message, 0, "network");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Zeitüberschreitung, nicht Abbruch des Aufrufers: die Antwort ist verloren,
            // der Vorgangs-Schlüssel macht den nächsten Versuch dennoch sicher.
            throw new StripeException("Stripe antwortet nicht (Zeitüberschreitung).", 0, "timeout");
        }
        finally
        {
            // Ein eigens gebauter Client gehört nur diesem Aufruf.
            if (!ReferenceEquals(http, Shared)) http.Dispose();
        }
    }

    /// <summary>
    /// Prüfung der Webhook-Signatur nach Stripes Verfahren: HMAC-SHA256 über
    /// „{t}.{body}" mit dem Geheimnis, verglichen mit den v1-Werten des Kopfes.
    /// Toleranz gegen Wiederholungsangriffe. <paramref name="now"/> liegt beim Aufrufer,
    /// damit die Prüfung deterministisch bleibt.
    /// </summary>
    public static bool VerifySignature(string? header, byte[] body, string secret,
        DateTimeOffset now, int toleranceSeconds = 300)
    {
        // A null or empty header or secret always fails the check.
        if (string.IsNullOrEmpty(header) || string.IsNullOrEmpty(secret)) return false;

        long? ts = null;
        var signatures = new List<string>();
        // Der Kopf kann mehrere v1-Werte tragen (Geheimnis-Rotation): jeden prüfen, einer muss passen.
        foreach (var part in header.Split(','))
        {
            // The split happens at the first '=' only, and parts without '=' are skipped. A
            // repeated "t" keeps the last value that parses.
            var kv = part.Split('=', 2);
            if (kv.Length != 2) continue;
            // NumberStyles.None rejects signs and separators, so "-5" leaves ts null and the check
            // fails.
            if (kv[0].Trim() == "t" && long.TryParse(kv[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var t)) ts = t;
            else if (kv[0].Trim() == "v1") signatures.Add(kv[1].Trim());
        }
        if (ts is null || signatures.Count == 0) return false;
        // The window applies in both directions. With now = 1000 and a tolerance of 300, t = 1300
        // passes and t = 1301 fails.
        if (Math.Abs(now.ToUnixTimeSeconds() - ts.Value) > toleranceSeconds) return false;

        // The signed bytes are the decimal timestamp, a '.', then the raw body unchanged; t = 1700
        // gives "1700." followed by the body.
        var signed = Encoding.UTF8.GetBytes(ts.Value.ToString(CultureInfo.InvariantCulture) + ".").Concat(body).ToArray();
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), signed);

        foreach (var hex in signatures)
        {
            byte[] given;
            // Malformed hex skips only that value, so another v1 entry can still match.
            try { given = Convert.FromHexString(hex); }
            catch (FormatException) { continue; }
            if (given.Length == expected.Length &&
                CryptographicOperations.FixedTimeEquals(given, expected)) return true;
        }
        return false;
    }

    /// <summary>Signatur für den eigenen Test der Prüfung.</summary>
    public static string Sign(byte[] body, string secret, DateTimeOffset at)
    {
        // The output has the same "t=…,v1=…" form the check parses, with lowercase hex. It passes
        // the check with the same secret while inside the tolerance.
        var ts = at.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var signed = Encoding.UTF8.GetBytes(ts + ".").Concat(body).ToArray();
        var sig = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), signed)).ToLowerInvariant();
        return "t=" + ts + ",v1=" + sig;
    }
}
