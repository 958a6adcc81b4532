/*
 * Holds a shipping address as an init-only record, with the check that it is complete and its
 * printed form.
 */
using System;

namespace NorreRo.Plugin.Shop;

public sealed record Address
{
    public long? Id { get; init; }
    public string Name { get; init; } = "";
    public string Line1 { get; init; } = "";
    public string? Line2 { get; init; }
    public string City { get; init; } = "";
    public string? Region { get; init; }
    public string Zip { get; init; } = "";
    public string Country { get; init; } = "";
    public string? Phone { get; init; }

    /// <summary>Name, street, postcode, town and country are all filled in.</summary>
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Line1) && !string.IsNullOrWhiteSpace(Zip)
        && !string.IsNullOrWhiteSpace(City) && !string.IsNullOrWhiteSpace(Country);

    /// <summary>The address as printed on a label, one line each, the country named in the locale's language.</summary>
    public string Lines(string locale) => string.Join("\n", new[]
        {
            Name, Line1, Line2, $"{Zip} {City}".Trim(), Countries.Name(Country, locale)
        }.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l!.Trim()));
}
