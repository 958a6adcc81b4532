/*
 * Reads the cart token from its cookie, checks the token's shape, loads the matching cart lines
 * from the store, and sets the cookie on responses.
 */
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Shop;

/// <summary>Der Warenkorb hängt als zufälliger Token im Cookie, man muss nicht angemeldet sein.</summary>
internal static class ShopCart {
    public const string CookieName = "cart";
    /// <summary>
    /// The token must be 20 to 64 letters, digits, underscores or hyphens; any other cookie value
    /// counts as no cart.
    /// </summary>
    private static readonly Regex Valid = new("^[A-Za-z0-9_-]{20,64}$", RegexOptions.Compiled);

    /// <summary>Token aus dem Cookie, oder leer. Ungültige Werte gelten als nicht vorhanden.</summary>
    public static string Token(IPluginContext ctx) {
        var v = ctx.Request.Cookie(CookieName);
        return v is not null && Valid.IsMatch(v) ? v : "";
    }

    /// <summary>Die Zeilen des Korbs, leer wenn es noch keinen gibt.</summary>
    public static async Task<IReadOnlyList<CartLine>> LinesAsync(IPluginContext ctx, ShopStore store, CancellationToken ct = default) {
        var token = Token(ctx);
        // Without a token the store is not asked, and a token with no stored cart also gives an
        // empty list.
        return token.Length == 0 ? Array.Empty<CartLine>() : (await store.CartAsync(token, ct))?.Lines ?? Array.Empty<CartLine>();
    }

    public static PluginResult WithCartCookie(PluginResult r, string token) => r.WithCookie(CookieName, token, TimeSpan.FromDays(30));
}
