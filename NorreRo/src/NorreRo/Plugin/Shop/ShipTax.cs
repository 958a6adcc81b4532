namespace NorreRo.Plugin.Shop;

/// <summary>
/// Umsatzsteuer des <b>Versandpreises</b>: der Satz des Bestimmungslandes
/// (<see cref="Bp"/>), der konfigurierte Versandsatz (<see cref="FromBp"/>)
/// und ob der Bruttobetrag unverändert bleibt (<see cref="KeepGross"/>).
/// </summary>
internal sealed record ShipTax(int Bp, int FromBp, bool KeepGross)
{
    /// <summary>
    /// Versandpreis in Cent: der <b>konfigurierte</b> Bruttobetrag, vom Satz
    /// <see cref="FromBp"/> auf <see cref="Bp"/> umgerechnet.
    /// </summary>
    public long Price(long configuredCents) =>
        ShopTax.Convert(configuredCents, FromBp, Bp, KeepGross);

    /// <summary>
    /// Versand mit dem eigenen Satz: nichts wird umgerechnet.
    /// </summary>
    public static ShipTax Home(int bp) => new(bp, bp, true);
}
