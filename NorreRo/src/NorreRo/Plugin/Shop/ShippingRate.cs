/*
 * Describes one delivery option with its price, free-delivery threshold and weight cap. Covers
 * tells whether a given country falls under its country list.
 */
using System.Linq;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

// One way of being delivered.
//
// No carrier integration: a flat price per country group is what a small
// store actually needs.
internal sealed record ShippingRate
{
    public long Id { get; init; }
    public string Name { get; init; } = "";

    /// <summary>Comma-separated ISO two-letter codes, or "*" for "everywhere".</summary>
    public string Countries { get; init; } = "*";

    public long PriceCents { get; init; }

    /// <summary>Order amount at which the rate becomes free. 0 = never free.</summary>
    public long FreeFromCents { get; init; }

    /// <summary>Cart weight the rate covers. 0 = no cap.</summary>
    public int MaxWeightGrams { get; init; }

    /// <summary>Collection instead of delivery.</summary>
    public bool Pickup { get; init; }

    public bool Active { get; init; } = true;
    public int Sort { get; init; }

    /// <summary>
    /// Only a whole list of "*" (surrounding spaces ignored) means everywhere; a "*" inside a list
    /// such as "DE,*" doesn't. Entries are trimmed and compared case-insensitively, so "de, AT"
    /// covers "DE", while an empty list covers nothing.
    /// </summary>
    public bool Covers(string country)
        => Countries.Trim() == "*"
           || Countries.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                       .Contains(country, StringComparer.OrdinalIgnoreCase);
}
