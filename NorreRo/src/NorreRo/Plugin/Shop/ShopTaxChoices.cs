/*
 * Builds the tax-rate choices of the shop admin from the EU rate table instead of free input.
 * AllRates collects every distinct rate plus 0 %. ForSettings offers them for the settings.
 * ForProduct lists the home country's rates first with labels and keeps the product's current rate
 * selectable.
 */
namespace NorreRo.Plugin.Shop;

/// <summary>
/// Die Steuersatz-Auswahl im Shop-Admin: die Sätze der EU-Länder statt
/// einer freien Eingabe.
/// </summary>
internal static class ShopTaxChoices
{
    // Anzeigetext eines Satzes, optional mit Hinweis.
    private static string Label(int bp, string note = "") =>
        Money.Percent(bp) + " %" + (note.Length > 0 ? " – " + note : "");

    /// <summary>
    /// Alle Sätze der EU samt 0 %, absteigend und ohne Doppelte.
    /// </summary>
    public static IReadOnlyList<int> AllRates() =>
        ShopTax.Eu.Values
            .SelectMany(r => new[] { r.StandardBp, r.ReducedBp })
            .Append(0).Where(b => b >= 0).Distinct().OrderByDescending(b => b)
            .ToList();

    /// <summary>
    /// Sätze der EU als Auswahl für die Einstellungen; der gespeicherte Wert
    /// ist <see cref="Money.Percent"/>.
    /// </summary>
    public static List<FieldOption> ForSettings() =>
        AllRates().Select(b => new FieldOption(Money.Percent(b), Label(b))).ToList();

    // Satz je Artikel als Auswahl.
    public static UiOption[] ForProduct(IPluginContext ctx, ShopConfig cfg, int currentBp)
    {
        // Zuerst die Sätze des eigenen Landes: Standard, ermäßigt, null.
        List<(int Bp, string Note)> chosen = [];
        void Add(int bp, string note)
        {
            // Negative rates and rates already listed are skipped, so the first entry for a rate
            // keeps its label.
            if (bp >= 0 && chosen.All(c => c.Bp != bp)) chosen.Add((bp, note));
        }
        // The home rates come from the configured rates first, then from the EU table, else from a
        // fixed 1900/700 bp pair.
        var own = cfg.TaxRates.TryGetValue(cfg.HomeCountry, out var o)
            ? o : ShopTax.Eu.TryGetValue(cfg.HomeCountry, out var eu)
            ? eu : new VatRate(1900, 700);
        Add(own.StandardBp, ctx.T("shop.adm.taxStandard"));
        if (own.ReducedBp > 0) Add(own.ReducedBp, ctx.T("shop.adm.taxReduced"));
        Add(0, ctx.T("shop.adm.taxZero"));
        // The remaining EU rates follow in descending order without labels.
        foreach (var b in AllRates()) Add(b, "");
        // Der alte Satz bleibt sichtbar, auch wenn er nicht in der Liste steht — sonst
        // ist der Artikel nicht mehr so zu speichern, WIE er ist.
        if (chosen.All(c => c.Bp != currentBp)) Add(currentBp, "");
        // The stored value of each option is Money.Percent of the rate, the same form ForSettings
        // uses.
        return chosen.Select(c => Ui.Option(Money.Percent(c.Bp), Label(c.Bp, c.Note)))
            .ToArray();
    }
}
