/*
 * Maps ISO-3166 two-letter country codes to German or English display names from one fixed table.
 * Name and Known both trim and upper-case the input and then search All linearly, so " de " and
 * "DE" match alike.
 */
namespace NorreRo.Plugin.Shop;

/// Land = ISO-Kürzel + deutscher wie englischer Anzeigename. Die Namen aus der
/// Laufzeit (JS-API liefert NUR ISO-3166) – der deutsche als Vorgabe, weil NorreRo
/// ausschließlich für den deutschen Markt ist.
internal static class Countries
{
    /// <summary>
    /// Each entry is (iso, de, en). Lookups compare iso by exact equality, so codes must stay
    /// upper-case, and a duplicate code would be hidden behind its first match.
    /// </summary>
    public static readonly (string iso, string de, string en)[] All =
    {
        ("DE","Deutschland","Germany"),          ("AT","Österreich","Austria"),
        ("CH","Schweiz","Switzerland"),          ("LI","Liechtenstein","Liechtenstein"),
        ("BE","Belgien","Belgium"),              ("BG","Bulgarien","Bulgaria"),
        ("HR","Kroatien","Croatia"),             ("CY","Zypern","Cyprus"),
        ("CZ","Tschechien","Czechia"),           ("DK","Dänemark","Denmark"),
        ("EE","Estland","Estonia"),              ("FI","Finnland","Finland"),
        ("FR","Frankreich","France"),            ("GR","Griechenland","Greece"),
        ("HU","Ungarn","Hungary"),               ("IE","Irland","Ireland"),
        ("IT","Italien","Italy"),                ("LV","Lettland","Latvia"),
        ("LT","Litauen","Lithuania"),            ("LU","Luxemburg","Luxembourg"),
        ("MT","Malta","Malta"),                  ("NL","Niederlande","Netherlands"),
        ("PL","Polen","Poland"),                 ("PT","Portugal","Portugal"),
        ("RO","Rumänien","Romania"),             ("SK","Slowakei","Slovakia"),
        ("SI","Slowenien","Slovenia"),           ("ES","Spanien","Spain"),
        ("SE","Schweden","Sweden"),              ("GB","Vereinigtes Königreich","United Kingdom"),
        ("NO","Norwegen","Norway"),              ("US","USA","United States"),
    };

    public static string Name(string code, string locale = "de")
    {
        var c = (code ?? "").Trim().ToUpperInvariant();
        // When nothing matches, FirstOrDefault returns the default tuple with all three fields
        // null, which the next line detects through iso.
        var (iso, de, en) = All.FirstOrDefault(x => x.iso == c);
        // Unknown codes come back normalised instead of failing: " xx " gives "XX", and null or
        // blank input gives an empty string.
        if (iso is null) return c;
        // Any locale other than exactly "de" gets the English name, including "DE" and "de-AT".
        return locale == "de" ? de : en;
    }

    /// true, wenn der Code in der Liste steht
    public static bool Known(string code) =>
        All.Any(x => x.iso == (code ?? "").Trim().ToUpperInvariant());
}
