/*
 * Chooses the VAT rate for each cart line and for shipping by destination country, then re-prices
 * the cart. Apply walks the lines and asks For which rate and receipt note fit each line's
 * country. It converts the prices through Convert. For reads rates through RateOf, where
 * per-country rates from the configuration win over the built-in EU table. Rates are integers in
 * basis points, so 1900 means 19 %, and amounts are in cents. NoteText and RatesText turn the
 * results back into receipt and settings text.
 */
namespace NorreRo.Plugin.Shop;


/// <summary>
/// Umsatzsteuer nach dem Bestimmungsland (One-Stop-Shop): EU-Sätze, eigene
/// Sätze je Land, Umrechnung der Preise und Hinweistexte für den Beleg.
/// </summary>
internal static class ShopTax
{
    /// <summary>
    /// EU-Sätze — Normal- und ermäßigter Satz je Land, in Basispunkten.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, VatRate> Eu =
        new Dictionary<string, VatRate>
        {
            ["AT"] = new(2000, 1000), ["BE"] = new(2100, 600),
            ["BG"] = new(2000, 900),  ["HR"] = new(2500, 500),
            ["CY"] = new(1900, 500),  ["CZ"] = new(2100, 1200),
            ["DE"] = new(1900, 700),  ["DK"] = new(2500, 0),
            ["EE"] = new(2400, 900),  ["ES"] = new(2100, 1000),
            ["FI"] = new(2550, 1400), ["FR"] = new(2000, 550),
            ["GR"] = new(2400, 1300), ["HU"] = new(2700, 500),
            ["IE"] = new(2300, 1350), ["IT"] = new(2200, 1000),
            ["LT"] = new(2100, 900),  ["LU"] = new(1700, 800),
            ["LV"] = new(2100, 1200), ["MT"] = new(1800, 500),
            ["NL"] = new(2100, 900),  ["PL"] = new(2300, 800),
            ["PT"] = new(2300, 600),  ["RO"] = new(2100, 1100),
            ["SE"] = new(2500, 1200), ["SI"] = new(2200, 950),
            ["SK"] = new(2300, 1900),
        };

    /// <summary>Ob das Land in der EU-Tabelle steht.</summary>
    public static bool IsEu(string country) =>
        Eu.ContainsKey((country ?? "").Trim().ToUpperInvariant());

    /// <summary>
    /// Eigene Sätze je Länder-Code, eine Zeile je Land: <c>"AT 20"</c> oder
    /// <c>"AT 20 10"</c> (Standardsatz und ermäßigter Satz). Fehlt der
    /// ermäßigte Satz, gilt der der EU-Tabelle, außerhalb der EU 0 %.
    /// Ungültige Zeilen landen in <paramref name="problems"/>.
    /// </summary>
    public static Dictionary<string, VatRate> ParseOverrides(
        string text, List<string>? problems = null)
    {
        var map = new Dictionary<string, VatRate>();
        // A null text yields an empty map; splitting on '\n' alone leaves a trailing '\r' from
        // Windows line ends, which the Trim below removes.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            // Blank lines and lines starting with '#' are skipped without being reported as
            // problems.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // Space, tab, '=', '/' and ';' all separate, so "AT 20 10", "AT=20/10" and "at;20;10"
            // parse alike; repeated separators leave no empty pieces.
            var parts = line.Split(
                [' ', '\t', '=', '/', ';'],
                StringSplitOptions.RemoveEmptyEntries);
            // The code is only upper-cased and checked for length two, not against any list, so
            // codes outside the EU are accepted as well.
            var code = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
            // Länder-Code, ein Satz, höchstens ein ermäßigter Satz.
            if (parts.Length < 2 || parts.Length > 3 || code.Length != 2
                || !Money.TryParsePercent(parts[1], out var standard)
                || (parts.Length == 3 && !Money.TryParsePercent(parts[2], out _)))
            {
                // The whole trimmed line is reported so it can be shown back as typed; with
                // problems null, bad lines are dropped silently.
                problems?.Add(line);
                continue;
            }
            // Eintrag mit nur dem Standardsatz: EU-Land → dessen ermäßigter
            // Satz, außerhalb → 0 %.
            var reduced = parts.Length == 3 && Money.TryParsePercent(parts[2], out var r)
                ? r
                : Eu.TryGetValue(code, out var known) ? known.ReducedBp : 0;
            // Assignment by key lets a later line for the same country replace an earlier one
            // without a problem entry. Example: "AT 20" takes AT's reduced rate from the EU table,
            // while "CH 8" gets a reduced rate of 0.
            map[code] = new VatRate(standard, reduced);
        }
        return map;
    }

    /// <summary>
    /// Satz des Landes: eigener Satz vor EU-Tabelle. Außerhalb beider
    /// Listen → <c>null</c>.
    /// </summary>
    public static VatRate? RateOf(ShopConfig cfg, string country)
    {
        // Same normalisation as IsEu and For, so " at " finds AT.
        var c = (country ?? "").Trim().ToUpperInvariant();
        // A configured entry replaces the EU row completely, including its reduced rate.
        if (cfg.TaxRates.TryGetValue(c, out var own)) return own;
        return Eu.TryGetValue(c, out var eu) ? eu : null;
    }

    /// <summary>
    /// Rechnet einen Bruttobetrag vom Satz <paramref name="fromBp"/> auf
    /// <paramref name="toBp"/> um, <b>über das Netto</b>. Bei
    /// <paramref name="keepGross"/>, gleichem Satz oder einem Betrag ≤ 0
    /// bleibt er unverändert.
    /// </summary>
    public static long Convert(long grossCents, int fromBp, int toBp, bool keepGross) =>
        grossCents <= 0 || fromBp == toBp || keepGross
            ? grossCents
            : (long)Math.Round(
                grossCents * 10_000M / (10_000 + fromBp) * (10_000 + toBp) / 10_000,
                MidpointRounding.AwayFromZero);

    /// <summary>
    /// Steuersatz (Basispunkte), Hinweis-Kennung für die Rechnung
    /// (<c>""</c>, <c>"oss"</c> oder <c>"export"</c>) und ob der
    /// Bruttobetrag stehenbleibt.
    /// </summary>
    public static (int Bp, string Note, bool KeepGross) For(
        ShopConfig cfg, int homeBp, string country)
    {
        var c = (country ?? "").Trim().ToUpperInvariant();
        // OSS off, no country, or the home country leaves the item's own rate unchanged with the
        // gross kept; HomeCountry is compared as stored, so only an upper-case value matches.
        if (!cfg.Oss || c.Length == 0 || c == cfg.HomeCountry) return (homeBp, "", true);
        // A country in neither list counts as export: rate 0 with KeepGross false, so Convert
        // strips the tax and the net price is charged.
        if (!IsEu(c) && !cfg.TaxRates.ContainsKey(c)) return (0, "export", false);
        // Zero-rated items stay at 0 % abroad but still carry the OSS note.
        if (homeBp <= 0) return (0, "oss", true);
        // Cannot be null here, because the check above guarantees the code is in the EU table or
        // in the configured rates.
        var rate = RateOf(cfg, c)!.Value;
        // The rate class is inferred from the item's rate: at or above DefaultTaxBp means
        // standard, below means reduced. Example: with DefaultTaxBp 1900, an item at 700 bp sent
        // to AT gets AT's reduced 1000 bp; a destination whose reduced rate is 0 falls back to its
        // standard rate.
        var bp = homeBp >= cfg.DefaultTaxBp
            ? rate.StandardBp
            : (rate.ReducedBp > 0 ? rate.ReducedBp : rate.StandardBp);
        return (bp, "oss", cfg.OssKeepGross);
    }

    /// <summary>
    /// Wendet OSS auf <b>Zeilen und Versand</b> an. Jede Zeile folgt dem
    /// Land, in das der Artikel geht (digitale Artikel: Rechnungsland), der
    /// Versand dem Lieferland.
    /// </summary>
    public static PricedCart Apply(
        PricedCart cart, ShopConfig cfg, string shipCountry, string billCountry)
    {
        if (!cfg.Oss) return cart; // ohne OSS bleibt der Warenkorb, wie er ist
        var lines = new List<PricedLine>(cart.Lines.Count);
        var note = "";
        string s;
        int bp;
        string note1;
        bool keep;
        foreach (var l in cart.Lines)
        {
            // Digital items, and every line when no delivery country is given, follow the billing
            // country.
            var country = l.Product.IsDigital || shipCountry.Length == 0
                ? billCountry
                : shipCountry;
            (bp, note1, keep) = For(cfg, l.TaxBp, country);
            // Ein Export überwiegt jeden anderen Hinweis.
            if (note1 == "export" || note != "export" && note1.Length > 0)
            {
                // The cart note keeps the strongest value seen: "export" beats "oss", which beats
                // "", and once "export" is set nothing replaces it.
                note = note1;
            }
            if (note1.Length == 0)
            {
                // Inland: nichts umzurechnen.
                lines.Add(l);
                continue;
            }
            // Rounding happens on the unit price. Example: 1190 cents from 1900 to 2000 bp gives
            // 1190 × 10000 / 11900 = 1000 net, then 1000 × 12000 / 10000 = 1200 cents.
            var unit = Convert(l.UnitCents, l.TaxBp, bp, keep);
            // The line total is the rounded unit times the quantity, so three units at 1200 give
            // exactly 3600.
            var lineC = unit * l.Qty;

            // The line takes the destination rate, and its tax is recomputed by Money.TaxIncluded
            // from the new line total.
            lines.Add(l with
            {
                UnitCents = unit, LineCents = lineC,
                TaxBp = bp, TaxCents = Money.TaxIncluded(lineC, bp),
            });
        }
        // Der Versand folgt dem Lieferland, ersatzweise dem Rechnungsland.
        var country2 = shipCountry.Length > 0 ? shipCountry : billCountry;
        (bp, s, keep) = For(cfg, cfg.ShippingTaxBp, country2);
        // Shipping can change the cart note only when the cart ships, but the ShipTax below is set
        // either way.
        if (cart.NeedsShipping)
        {
            if (s == "export" || note != "export" && s.Length > 0)
            {
                note = s;
            }
        }

        // Subtotal and line tax are summed again over the new lines and leave shipping out;
        // ShipTax carries the shipping rate so ShipTax.Price can convert the configured shipping
        // amount, and Home means no conversion.
        return cart with
        {
            Lines = lines,
            SubtotalCents = lines.Sum(x => x.LineCents),
            LineTaxCents = lines.Sum(x => x.TaxCents),
            TaxNote = note,
            ShipTax = s.Length == 0
                ? ShipTax.Home(cfg.ShippingTaxBp)
                : new ShipTax(bp, cfg.ShippingTaxBp, keep),
        };
    }

    /// <summary>
    /// Hinweistext zur Steuer auf dem Beleg, deutsch oder englisch.
    /// </summary>
    public static string NoteText(string note, bool en) =>
        note == "oss" ? (en
            ? "VAT is charged at the rate of the country of delivery (One-Stop-Shop)."
            : "Die Umsatzsteuer wird nach dem Satz des Bestimmungslandes berechnet (OSS).")
        : note == "export" ? (en
            ? "Tax-free export delivery / supply outside the EU: no VAT is charged."
            : "Steuerfreie Ausfuhrlieferung bzw. Leistung außerhalb der EU: Es wird keine Umsatzsteuer berechnet.")
        : "";

    /// <summary>
    /// Sätze als Text, eine Zeile je Land, für das Einstellungsfeld.
    /// </summary>
    public static string RatesText(IReadOnlyDictionary<string, VatRate> rates) =>
        string.Join("\n", rates.OrderBy(r => r.Key)
            .Select(r => $"{r.Key} {Money.Percent(r.Value.StandardBp)} {Money.Percent(r.Value.ReducedBp)}"
                .TrimEnd()));

    // Satz als Prozentzahl mit Punkt, unabhängig von der Kultur.
    internal static string Invariant(int bp) => ((decimal)bp / 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
