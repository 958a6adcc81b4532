// Stands in for the network between the shop plug-in's payment clients and the Stripe and PayPal APIs:
// an HttpMessageHandler that hands each request to the matching service stand-in and returns its answer.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Payments;

/// <summary>One request as a service stand-in sees it: scheme and host, method, path, query, headers and the body text.</summary>
public sealed record ApiCall(string Base, string Method, string Path, string Query, IReadOnlyDictionary<string, string> Headers, string Body)
{
    public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : "";

    /// <summary>A query value ("expand[]" and the like), empty when absent.</summary>
    public IReadOnlyList<string> QueryValues(string name) =>
        Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(Query).TryGetValue(name, out var v) ? v.Select(s => s ?? "").ToList() : [];
}

/// <summary>A stand-in's answer: HTTP status and a JSON object.</summary>
public sealed record ApiAnswer(int Status, JsonObject Body)
{
    public static ApiAnswer Ok(JsonObject body) => new(200, body);
}

/// <summary>Routes every request of one client to its stand-in. A new handler is made per client, as the clients dispose theirs.</summary>
public sealed class StandInHandler(Func<ApiCall, ApiAnswer> serve) : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri ?? throw new HttpRequestException("no address");
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in request.Headers) headers[h.Key] = string.Join(",", h.Value);
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        var answer = serve(new ApiCall(uri.GetLeftPart(UriPartial.Authority), request.Method.Method, uri.AbsolutePath, uri.Query, headers, body));
        return new HttpResponseMessage((HttpStatusCode)answer.Status)
        {
            RequestMessage = request,
            Content = new StringContent(answer.Body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
    }
}

/// <summary>Identifiers in the services' shapes, from random bytes.</summary>
internal static class Ids
{
    const string Alnum = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    public static string Stripe(string prefix, int length = 24) => prefix + "_" + RandomNumberGenerator.GetString(Alnum, length);
    public static string Chars(int length) => RandomNumberGenerator.GetString(Alnum, length);
    public static string PayPal(int length = 17) => RandomNumberGenerator.GetString(Upper, length);
}

/// <summary>Keeps each answer under its idempotency key, so a repeated write returns the first answer.</summary>
internal sealed class Idempotency
{
    readonly Dictionary<string, ApiAnswer> _done = [];

    public ApiAnswer Once(string key, Func<ApiAnswer> run)
    {
        if (key.Length > 0 && _done.TryGetValue(key, out var first)) return first with { Body = (JsonObject)first.Body.DeepClone() };
        var answer = run();
        if (key.Length > 0 && answer.Status < 500) _done[key] = answer with { Body = (JsonObject)answer.Body.DeepClone() };
        return answer;
    }
}
