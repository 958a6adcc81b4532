namespace NorreRo.Plugin.Shop;

/// <summary>
/// Standard- und ermäßigter Satz eines Landes, in Basispunkten.
/// </summary>
internal readonly record struct VatRate(int StandardBp, int ReducedBp);
