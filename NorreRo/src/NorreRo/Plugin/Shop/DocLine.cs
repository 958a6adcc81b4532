/*
 * Value records for rendered document lines and per-rate tax groups, with all amounts in cents.
 */
using System.Security.Cryptography;
using System.Text.Json;
using static NorreRo.Plugin.Shop.ShopSchema;

namespace NorreRo.Plugin.Shop;

/// <summary>One rendered invoice/order line: description, count, price, tax.</summary>
internal sealed record DocLine(string Text, string Sku, int Qty, long UnitCents, int? TaxBp, long TotalCents);

/// <summary>Goods of one tax rate: gross sum and the tax included (prices are gross).</summary>
internal sealed record TaxGroup(int Bp, long GrossCents, long TaxCents)
{
    /// <summary>
    /// Prices are gross, so net is derived: 11900 gross with 1900 tax gives 10000.
    /// </summary>
    public long NetCents => GrossCents - TaxCents;
}
