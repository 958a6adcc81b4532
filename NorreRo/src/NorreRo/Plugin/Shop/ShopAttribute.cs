/*
 * Describes one attribute of the shop's catalogue as an immutable record, with helpers for listing
 * its options and labelling a value. ShopStore.AttributeOf and SaveAttributeAsync map it to and
 * from the attributes table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorreRo.Plugin;

namespace NorreRo.Plugin.Shop;

/// <summary>One attribute of the shop's own catalogue: a measure with a unit of
/// measurement, or a choice among ready options.</summary>
public sealed record ShopAttribute
{
    public long Id { get; init; }
    public string Slug { get; init; } = "";
    public string Name { get; init; } = "";
    public string Kind { get; init; } = AttributeKind.Choice;
    public string Options { get; init; } = "";
    public string Unit { get; init; } = "";
    /// <summary>
    /// Defaults to true, matching the column default of "1", so a new attribute can be filtered on
    /// unless it is switched off.
    /// </summary>
    public bool Filterable { get; init; } = true;
    public string Category { get; init; } = "";
    public int Sort { get; init; }

    public bool IsMeasure => AttributeKind.IsMeasure(Kind);
    public bool IsChoice => Kind == AttributeKind.Choice;

    /// <summary>One option per line, trimmed, empty lines gone.</summary>
    public IReadOnlyList<string> OptionList =>
        (Options ?? "").Split('\n').Select(o => o.Trim()).Where(o => o.Length > 0).ToList();

    /// <summary>A measured value with its unit; a choice stays as it is.</summary>
    public string ValueLabel(string value) => IsMeasure && Unit.Length > 0 ? $"{value} {Unit}" : value;
}
