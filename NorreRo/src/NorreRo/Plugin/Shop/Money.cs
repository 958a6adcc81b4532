/*
 * Converts between whole-cent amounts and text. Format renders amounts for display, ForInput gives
 * an editable form, and TryParse reads merchant input with comma or dot decimals, checking
 * thousands groups through TryGroups. Allocate splits a cent total by weights so the shares add up
 * exactly. TaxIncluded, Percent and TryParsePercent work on rates in basis points; for example,
 * 11900 gross at 1900 bp contains 1900 tax.
 */
namespace NorreRo.Plugin.Shop;

/// <summary>
/// Geld in Cent. Formatiert DEUTSCH: „1.234,50 €" – Tausenderpunkt, Dezimalkomma,
/// Leerzeichen, Währung hinten. TryParse schluckt die übliche
/// Tipperei (Komma, Punkt, Euro-Zeichen, Spaces) – der Händler tippt
/// „12,50", meint 1250 Cent.
/// </summary>
internal static class Money
{
    public static string Format(long cents, string currency = "EUR", string locale = "de")
    {
        bool neg = cents < 0; var a = Math.Abs(cents);
        var ip = a / 100;
        var fp = (int)(a % 100);
        bool de = locale != "en";
        // The invariant N0 format groups thousands with commas, and for German those become dots.
        // For example, 123456 cents gives "1,234", then "1.234", and finally "1.234,56 €".
        var intPart = ip.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        intPart = de ? intPart.Replace(",", ".") : intPart;
        var amt = intPart + (de ? "," : ".") + fp.ToString("00", System.Globalization.CultureInfo.InvariantCulture);

        var sym = Symbol(currency);
        // Every locale except "en" is treated as German, with the symbol after a space. English
        // puts the symbol in front, as in "$1,234.56".
        var full = de ? amt + " " + sym : sym + amt;               // Währung NACH der Sprache
        return neg ? "−" + full : full;
    }

    private static string Symbol(string currency)
    {
        var cur = (currency ?? "EUR").ToUpperInvariant();
        // Unknown currency codes use the upper-cased code itself as their symbol.
        return cur switch
        {
            "EUR" => "€",
            "USD" => "$",
            "GBP" => "£",
            "CHF" => "CHF",
            _ => cur,
        };
    }

    /// <summary>
    /// Always writes a comma, two cent digits and no grouping, a form TryParse accepts; -1250 gives
    /// "-12,50".
    /// </summary>
    public static string ForInput(long cents) =>
        (cents < 0 ? "-" : "") + (Math.Abs(cents) / 100).ToString(System.Globalization.CultureInfo.InvariantCulture)
        + "," + (Math.Abs(cents) % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture);

    public static bool TryParse(string? text, out long cents)
    {
        cents = 0;
        // Everything except digits, comma, dot and hyphen is dropped, so "12,50 €" reduces to
        // "12,50".
        var keep = new string((text ?? "").Where(ch => char.IsDigit(ch) || ch is ',' or '-' or '.').ToArray());
        if (keep.Length == 0 || keep == "-") return false;
        bool neg = keep.StartsWith('-');
        keep = keep.TrimStart('-');
        // A hyphen after the leading ones, as in "12-5", rejects the input. Several leading
        // hyphens are all trimmed and count as a single minus.
        if (keep.Contains('-') || keep.Length == 0) return false;

        // Trenner-Logik: das LETZTE Komma/Punkt steht NUR dann als Dezimalzeichen,
        // wenn ihm genau 1–2 Ziffern folgen UND dasselbe Trennzeichen sonst nicht
        // vorkommt ("12,50", "9.99"). Sonst ist es Tausendertrenner
        // ("1.234", "12,345", "1,234.56" gemischt gesetzt) – die Gruppen müssen
        // 3er-Blöcke sein (1–3 Ziffern vorn, danach genau 3er). So schluckt der
        // Händler beide Schreibweisen (DE „,50" wie US/UK „.99"), und
        // "1,234" bleibt 1234 statt 1,23 €.
        string digits;
        string frac = "";
        int e = keep.LastIndexOfAny(new[] { ',', '.' });
        if (e < 0)
        {
            digits = keep;
        }
        else
        {
            var tail = keep[(e + 1)..];
            // For "1.234,5", the last separator is the comma, and its tail "5" is one digit with
            // only one comma, so the whole part is "1.234" and the fraction is "5". For "1,234",
            // the three-digit tail keeps the whole string as digits.
            if (tail.Length is 1 or 2 && keep.Count(ch => ch == keep[e]) == 1)
            {
                digits = keep[..e];
                frac = tail;
            }
            else
            {
                digits = keep;
            }
        }

        if (!TryGroups(digits, out var whole)
            || !long.TryParse(whole, System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out var wholeL)
            || wholeL > 100_000_000_000) return false;

        int fracCents = frac.Length == 0 ? 0
            : frac.Length == 1 ? int.Parse(frac, System.Globalization.CultureInfo.InvariantCulture) * 10
            : int.Parse(frac, System.Globalization.CultureInfo.InvariantCulture);
        cents = wholeL * 100 + fracCents;

        if (neg) cents = -cents;
        return true;
    }

    // Ziffern, durch „,"/„." getrennt: einfach (kein Trenner) oder
    // Tausendergruppen – erste 1-3 Ziffern, danach je genau 3
    private static bool TryGroups(string text, out string digits)
    {
        digits = "";
        // An empty whole part, as in ",50", counts as zero.
        if (text.Length == 0) { digits = "0"; return true; }
        var parts = text.Split(',', '.');
        if (parts.Length == 1) { digits = parts[0]; return parts[0].All(char.IsDigit); }
        // "1.234.567" passes as groups 1, 234 and 567, while "1234.567" fails because its first
        // group has four digits.
        if (parts[0].Length is < 1 or > 3 || parts.Skip(1).Any(g => g.Length != 3)
            || parts.Any(g => !g.All(char.IsDigit))) return false;   // "1.0.0", "9.9.4"… bleibt ungültig
        digits = string.Concat(parts); return true;
    }

    /// <summary>Anteile nach Gewicht verteilen – die Anteile gehen auf Cent
    /// auf: volle Anteile abgerundet, der Rest (Cent) geht nach absteigender
    /// Nachkommastelle.</summary>
    public static long[] Allocate(long total, IReadOnlyList<long> weights)
    {
        var shares = new long[weights.Count];
        var wsum = weights.Sum();
        // A non-positive total or weight sum gives all-zero shares.
        if (total <= 0 || wsum <= 0) return shares;
        var rem = new (int idx, decimal frac)[weights.Count];
        long done = 0;
        for (int i = 0; i < weights.Count; i++)
        {
            // With total 100 and weights 1, 1, 1, each exact share is 33.33…; each floor is 33, so
            // done reaches 99.
            var exact = total * (decimal)weights[i] / wsum;
            shares[i] = (long)Math.Floor(exact);
            done += shares[i];
            rem[i] = (i, exact - shares[i]);
        }
        // The cents still missing go one each to the largest fractional remainders, with ties
        // going to the lower index. In that example, the first share becomes 34.
        foreach (var r in rem.OrderByDescending(r => r.frac).ThenBy(r => r.idx).Take((int)(total - done)))
            shares[r.idx]++;
        return shares;
    }

    /// <summary>Steueranteil aus einem Brutto-Betrag (Preise sind inkl. MwSt).</summary>
    public static long TaxIncluded(long grossCents, int taxBp) =>
        taxBp <= 0 ? 0 : (long)Math.Round(grossCents * (decimal)taxBp / (10000m + taxBp), MidpointRounding.AwayFromZero);

    /// 1900 → "19"; 725 → "7,25" – Prozent mit Bruchteil bleibt erlaubt.
    public static string Percent(int taxBp) =>
        taxBp % 100 == 0 ? (taxBp / 100).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : (taxBp / 100m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');

    /// "19" → 1900; Punkt wie Komma. true bei 0–100 %.
    public static bool TryParsePercent(string? text, out int bp)
    {
        bp = 0;
        if (!decimal.TryParse((text ?? "").Trim().Replace("%", "").Replace(',', '.').Trim(),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v)
            || v is < 0 or > 100) return false;
        // Rounding to whole basis points turns "7,255" into 726 and "19" into 1900.
        bp = (int)Math.Round(v * 100, MidpointRounding.AwayFromZero);
        return true;
    }
}
