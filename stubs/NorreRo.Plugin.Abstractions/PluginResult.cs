// Stand-in for the NorreRo host's plug-in SDK: what a handler answers. A plain record; the host turns it into the HTTP response.
using System.Text.Json.Nodes;

namespace NorreRo.Plugin;

/// <summary>Which kind of answer a PluginResult is.</summary>
public enum PluginResultKind
{
    /// <summary>Admin page: Ui tree and Title, rendered in the admin shell.</summary>
    AdminPage,
    /// <summary>Public page: Body HTML with Title, Description and Meta, rendered in the site shell.</summary>
    Page,
    /// <summary>HTML without the shell (for fetch/partial updates, blocks).</summary>
    Fragment,
    /// <summary>A full HTML document as it is.</summary>
    Html,
    Redirect,
    Text,
    Json,
    NotFound,
    Status,
    /// <summary>Bytes (or Stream) with ContentType and an optional download FileName.</summary>
    File,
}

/// <summary>A cookie to set (name, value, lifetime); a null Value deletes the cookie.</summary>
public sealed record PluginCookie(string Name, string? Value, TimeSpan MaxAge);

/// <summary>A handler's answer.</summary>
public sealed record PluginResult
{
    public PluginResultKind Kind { get; init; }
    public int StatusCode { get; init; } = 200;
    public string? Title { get; init; }
    public string? Description { get; init; }
    public IReadOnlyList<KeyValuePair<string, string>>? Meta { get; init; }
    public UiNode? Ui { get; init; }
    /// <summary>HTML or text body.</summary>
    public string? Body { get; init; }
    public JsonNode? JsonBody { get; init; }
    public byte[]? Bytes { get; init; }
    public Stream? Stream { get; init; }
    public string? ContentType { get; init; }
    public string? FileName { get; init; }
    /// <summary>Redirect target.</summary>
    public string? Url { get; init; }
    /// <summary>A message the host shows on the redirect target (flash).</summary>
    public string? Message { get; init; }
    public bool Error { get; init; }
    public bool Important { get; init; }
    public bool Updated { get; init; }
    public bool External { get; init; }
    public bool Permanent { get; init; }
    public IReadOnlyList<(string Name, string Value)> Headers { get; init; } = Array.Empty<(string, string)>();
    public IReadOnlyList<PluginCookie> Cookies { get; init; } = Array.Empty<PluginCookie>();

    /// <summary>An admin page.</summary>
    public static PluginResult Page(UiNode body, string title) =>
        new() { Kind = PluginResultKind.AdminPage, Ui = body, Title = title };

    /// <summary>A public page in the site's shell.</summary>
    public static PluginResult Page(string html, string title, string? description = null,
        IEnumerable<KeyValuePair<string, string>>? meta = null) =>
        new()
        {
            Kind = PluginResultKind.Page, Body = html, Title = title, Description = description,
            Meta = meta?.ToList(),
        };

    public static PluginResult Fragment(string html) =>
        new() { Kind = PluginResultKind.Fragment, Body = html, ContentType = "text/html; charset=utf-8" };

    public static PluginResult Html(string html) =>
        new() { Kind = PluginResultKind.Html, Body = html, ContentType = "text/html; charset=utf-8" };

    /// <summary>A redirect within the site, optionally with a message for the next page.</summary>
    public static PluginResult Redirect(string url, string? message = null, bool error = false,
        bool important = false, bool updated = false) =>
        new()
        {
            Kind = PluginResultKind.Redirect, StatusCode = 302, Url = url, Message = message,
            Error = error, Important = important, Updated = updated,
        };

    /// <summary>A redirect to another site (payment providers).</summary>
    public static PluginResult RedirectExternal(string url) =>
        new() { Kind = PluginResultKind.Redirect, StatusCode = 302, Url = url, External = true };

    public static PluginResult RedirectPermanent(string url) =>
        new() { Kind = PluginResultKind.Redirect, StatusCode = 301, Url = url, Permanent = true };

    public static PluginResult Text(string body, string contentType = "text/plain; charset=utf-8", int status = 200) =>
        new() { Kind = PluginResultKind.Text, Body = body, ContentType = contentType, StatusCode = status };

    public static PluginResult Json(JsonNode? body, int status = 200) =>
        new() { Kind = PluginResultKind.Json, JsonBody = body, ContentType = "application/json; charset=utf-8", StatusCode = status };

    public static PluginResult NotFound() => new() { Kind = PluginResultKind.NotFound, StatusCode = 404 };

    public static PluginResult Status(int status) => new() { Kind = PluginResultKind.Status, StatusCode = status };

    public static PluginResult File(byte[] bytes, string contentType, string? fileName = null) =>
        new() { Kind = PluginResultKind.File, Bytes = bytes, ContentType = contentType, FileName = fileName };

    /// <summary>A stream the host copies to the response and then disposes.</summary>
    public static PluginResult FromStream(Stream stream, string contentType, string? fileName = null) =>
        new() { Kind = PluginResultKind.File, Stream = stream, ContentType = contentType, FileName = fileName };

    public PluginResult WithHeader(string name, string value) => this with { Headers = [.. Headers, (name, value)] };

    public PluginResult WithCookie(string name, string value, TimeSpan maxAge) =>
        this with { Cookies = [.. Cookies, new PluginCookie(name, value, maxAge)] };

    /// <summary>Deletes the cookie in the browser.</summary>
    public PluginResult WithoutCookie(string name) =>
        this with { Cookies = [.. Cookies, new PluginCookie(name, null, TimeSpan.Zero)] };

    public PluginResult WithStatus(int status) => this with { StatusCode = status };
}
