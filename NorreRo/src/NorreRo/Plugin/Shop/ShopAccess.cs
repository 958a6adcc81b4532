/*
 * Decides whether the visitor may see an order: admins always, a signed-in member whose id matches
 * the order's member, or anyone presenting the order's access key.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorreRo.Plugin.Shop;

/// <summary>Wessen Bestellung das ist: registriert selbst, per Zugriffsschlüssel (Gastkauf) oder per Admin.</summary>
internal static class ShopAccess {
    public static bool May(IPluginContext ctx, Order o, string token) {
        if (ctx.User.IsAdmin) return true;
        var me = ctx.Member;
        // && binds tighter than ||, so the key check is a separate alternative; orders with
        // MemberId 0 are reachable by key only.
        return me is not null && o.MemberId > 0 && me.Id == o.MemberId || KeyMatches(o, token);
    }

    /// <summary>Vergleich in konstanter Zeit, damit die Laufzeit nichts über den Schlüssel verrät.</summary>
    public static bool KeyMatches(Order o, string token) {
        if (string.IsNullOrEmpty(token) || o.AccessToken.Length == 0) return false;
        var a = Encoding.UTF8.GetBytes(token);
        var b = Encoding.UTF8.GetBytes(o.AccessToken);
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }
}
