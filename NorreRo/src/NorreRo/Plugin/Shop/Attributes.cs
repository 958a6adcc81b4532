/*
 * Describes shop attributes and their kinds, links each product to a string value per attribute,
 * and defines the shapes of an active filter and a sidebar facet. Kinds are plain strings checked
 * against a fixed list rather than an enum.
 */
namespace NorreRo.Plugin.Shop;

// Attribute definitions + per-product values.
internal static class AttributeKind
{
    public const string Choice = "choice";
    public const string Text   = "text";
    public const string Number = "number";
    public const string Bool   = "bool";

    public static readonly string[] All = { Choice, Text, Number, Bool };

    /// <summary>
    /// Null or any string not in All falls back to Choice; the match is case-sensitive, so "Number"
    /// becomes "choice".
    /// </summary>
    public static string Normalise(string kind) => All.Contains(kind ?? "") ? kind! : Choice;
}

internal sealed record ShopAttribute
{
    public long   Id         { get; init; }
    public string Slug       { get; init; } = "";
    public string Name       { get; init; } = "";
    public string Kind       { get; init; } = AttributeKind.Choice;
    public string Options    { get; init; } = "";   // newline-separated, for 'choice'
    public string Unit       { get; init; } = "";
    public bool   Filterable { get; init; } = true;
    public string Category   { get; init; } = "";
    public int    Sort       { get; init; }

    /// <summary>
    /// Rebuilt from Options on every access rather than stored.
    /// </summary>
    public IReadOnlyList<string> OptionList => ShopAttributes.SplitOptions(Options);
}

/// <summary>
/// Value is stored as a string whatever the attribute's Kind.
/// </summary>
internal sealed record AttrRow(long ProductId, long AttrId, string Value);

/// <summary>One active filter: 'choice'/'bool' -> Values; 'number' -> Min/Max.</summary>
internal sealed record AttributeFilter(ShopAttribute Attr, IReadOnlyList<string> Values,
                                      double? Min, double? Max);

/// <summary>What the filter sidebar needs to render one attribute.</summary>
internal sealed record AttributeFacet(IReadOnlyList<(string Value, int Count)> Values,
                                     double? Min, double? Max);
