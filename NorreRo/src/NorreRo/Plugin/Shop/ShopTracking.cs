/*
 * Turns a shipment number into a tracking link. A carrier key selects a URL template from a fixed
 * list, or "custom" selects a template from the settings. The number is put wherever {n} stands.
 * UrlOf and NameOf take the carrier from the order and fall back to the shop's default carrier
 * when the order has none.
 */
namespace NorreRo.Plugin.Shop;

/// <summary>
/// Sendungsnummer → Link zur Sendungsverfolgung der Versender. Eine eigene
/// Adresse (<see cref="Custom"/>) enthält <c>{n}</c> für die Nummer.
/// </summary>
internal static class ShopTracking
{
    /// <summary>
    /// Key for a template taken from the settings instead of the fixed list.
    /// </summary>
    public const string Custom = "custom";

    // Bekannte Versender mit ihrer Verfolgungs-Adresse; {n} steht für die Nummer.
    internal sealed record Carrier(string Key, string Name, string Url);
    /// <summary>
    /// Every template is HTTPS and contains {n}, which Url replaces with the escaped number.
    /// </summary>
    public static readonly IReadOnlyList<Carrier> All =
    [
        new("dhl", "DHL",
            "https://www.dhl.de/de/privatkunden/pakete-empfangen/verfolgen.html?piececode={n}"),
        new("dhl-express", "DHL Express",
            "https://www.dhl.com/de-de/home/tracking/tracking-express.html?submit=1&tracking-id={n}"),
        new("dpd", "DPD",
            "https://tracking.dpd.de/parcelstatus?query={n}&locale=de_DE"),
        new("hermes", "Hermes",
            "https://www.myhermes.de/empfangen/sendungsverfolgung/sendungsinformation/#{n}"),
        new("gls", "GLS",
            "https://gls-group.com/DE/de/paketverfolgung?match={n}"),
        new("ups", "UPS",
            "https://www.ups.com/track?loc=de_DE&tracknum={n}"),
        new("fedex", "FedEx",
            "https://www.fedex.com/fedextrack/?trknbr={n}"),
        new("post-at", "Österreichische Post",
            "https://www.post.at/sv/sendungsdetails?snr={n}"),
        new("post-ch", "Die Post (Schweiz)",
            "https://service.post.ch/ekp-web/ui/entry/search/{n}"),
    ];

    /// <summary>Schlüssel aus dem Feld; Unbekanntes wird <c>""</c>.</summary>
    public static string Clean(string key)
    {
        var k = (key ?? "").Trim().ToLowerInvariant();
        // Only listed keys or "custom" survive. NameOf and Url compare keys exactly, so they match
        // only the lower-case form returned here.
        return k == Custom || All.Any(c => c.Key == k) ? k : "";
    }

    /// <summary>
    /// Anzeigename des Schlüssels; leer bei unbekanntem oder eigenem Versender.
    /// </summary>
    public static string NameOf(string key) =>
        All.FirstOrDefault(c => c.Key == key)?.Name ?? "";
    // Eigene Adressvorlage: nur HTTPS, mit {n}, höchstens 500 Zeichen.
    public static bool ValidTemplate(string t) =>
        t != null && t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
        && t.Contains("{n}", StringComparison.Ordinal) && t.Length <= 500;

    /// <summary>
    /// Verfolgungs-Link zu einer Nummer. Ohne Nummer gibt es keinen Link.
    /// Unbekannter Versender, ungültige Vorlage und Adressen außerhalb HTTPS
    /// ergeben ebenfalls <c>""</c>.
    /// </summary>
    public static string Url(string carrier, string number, string customTemplate = "")
    {
        // Leerzeichen in der Nummer fallen weg.
        var n = string.Concat((number ?? "").Where(c => !char.IsWhiteSpace(c)));
        // A null or whitespace-only number gives no link.
        if (n.Length == 0) return "";
        // Eine Adresse, die direkt eingefügt wurde.
        if (n.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return Uri.TryCreate(n, UriKind.Absolute, out var u)
                && u.Scheme == Uri.UriSchemeHttps ? u.AbsoluteUri : "";
        // The custom template is checked again at use, so an invalid stored template gives no
        // link; an unknown key gives "" too.
        var template = carrier == Custom
            ? (ValidTemplate(customTemplate) ? customTemplate : "")
            : All.FirstOrDefault(c => c.Key == carrier)?.Url ?? "";
        // The number is escaped as a data string before substitution, so '/' or '&' in it cannot
        // change the path or query; every {n} is replaced. Example: "12 34 56" is inserted as
        // "123456".
        return template.Length == 0
            ? "" : template.Replace("{n}", Uri.EscapeDataString(n), StringComparison.Ordinal);
    }

    /// <summary>Verfolgungs-Link einer Bestellung.</summary>
    public static string UrlOf(ShopConfig cfg, Order o) => Url(
        o.Carrier.Length > 0 ? o.Carrier : cfg.Carrier, o.Tracking, cfg.TrackingUrl);

    /// <summary>Anzeigename des Versenders einer Bestellung.</summary>
    public static string NameOf(ShopConfig cfg, Order o) =>
        NameOf(o.Carrier.Length > 0 ? o.Carrier : cfg.Carrier);
}
