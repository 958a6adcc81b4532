namespace NorreRo.Plugin.Shop;

/// <summary>
/// The currencies the shop's provider settings accept.
/// </summary>
internal static class Currencies
{
    /// <summary>The supported codes.</summary>
    public static readonly string[] All = ["EUR", "CHF", "GBP", "USD"];

    /// <summary>
    /// Normalises a configured code to upper case, answering <c>EUR</c> for anything
    /// not in <see cref="All"/>.
    /// </summary>
    public static string Normalise(string? c)
        => All.Contains(c?.Trim().ToUpperInvariant() ?? "") ? c!.Trim().ToUpperInvariant() : "EUR";
}
