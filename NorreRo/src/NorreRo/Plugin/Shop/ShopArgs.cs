/*
 * Turns loosely typed JSON arguments into plain values: whole numbers, cents, text and flags. On
 * unusable input these helpers return false or null rather than throwing. Cents picks between
 * Whole and Amount. Flag and Gallery both build on Text, and Gallery also passes every url through
 * ShopPublic.SafeUrl. BelowZeroAsync checks a product's variants against a base price. DayStartUtc
 * treats ShopTime.Local(x) - x as the zone offset at instant x.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Agent-facing argument helpers: LLMs send numbers and booleans as JSON strings
/// ("12.50", "true") as often as natively, and whole numbers as floats ("20.0"). Every numeric
/// argument goes through here so both forms work; reading flags live next to the parser they share.
/// </summary>
internal static class ShopArgs
{
    /// <summary>An integer sent as a number, a whole float, or numeric string.</summary>
    public static bool Whole(JsonNode? n, out long value)
    {
        value = 0;
        if (n is not JsonValue v)
            return false;
        // Native integers are tried first; any other Number kind falls through to the decimal path
        // below.
        if (v.TryGetValue<long>(out value))
            return true;
        if (v.TryGetValue<int>(out var i))
        {
            value = i;
            return true;
        }
        // Parsing the JSON text as decimal accepts whole floats such as 20.0, which gives 20, and
        // rejects 20.5 and anything outside the long range.
        if (v.GetValueKind() == JsonValueKind.Number)
            return decimal.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture,
                out var d) && d == decimal.Truncate(d)
                && d >= long.MinValue && d <= long.MaxValue && (value = (long)d) == (long)d;
        // String input is trimmed and must be an integer, so " 42 " gives 42 but "20.0" fails.
        return v.TryGetValue<string>(out var s) && long.TryParse(s.Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out value);
    }

    /// <summary>Money as a number or string (12.5 or "12.50"), as cents; negative rejected unless asked.</summary>
    public static bool Amount(JsonNode? n, out long cents, bool allowNegative = false)
    {
        cents = 0;
        if (n is not JsonValue v)
            return false;
        if (v.GetValueKind() == JsonValueKind.Number)
        {
            // Bound before scaling so the cast to cents can't overflow.
            if (!decimal.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                || Math.Abs(d) > 100_000_000_000m)
                return false;
            // For example, 12.5 gives 1250. 12.345 scales to 1234.5, which is not whole, so it is
            // rejected instead of rounded.
            var scaled = d * 100;
            if (scaled != decimal.Truncate(scaled))
                return false;
            cents = (long)scaled;
        }
        else
        {
            if (!v.TryGetValue<string>(out var s) || !Money.TryParse(s, out cents))
                return false;
        }
        // When a negative value is rejected, cents still holds it even though the call returns
        // false.
        return allowNegative || cents >= 0;
    }

    /// <summary>The explicit-*Cents-wins, *Money-accepted pair tools use for money arguments. Null when
    /// neither key is present; false when one is but won't parse as a whole/money number.</summary>
    public static bool? Cents(JsonObject o, string centsKey, string moneyKey, out long cents,
        bool allowNegative = false)
    {
        cents = 0;
        // If the cents key is present it decides the result alone, even when it fails to parse;
        // the money key is then never read.
        if (o[centsKey] is { } c)
            return Whole(c, out cents) && (allowNegative || cents >= 0);
        if (o[moneyKey] is { } m)
            return Amount(m, out cents, allowNegative);
        return null;
    }

    /// <summary>Text for a string- or number-shaped argument ("5" and 5 both count where text is expected).</summary>
    public static string? Text(JsonNode? n)
    {
        if (n is not JsonValue v)
            return null;
        // Non-string values fall back to their JSON text, so 5 gives "5" and true gives "true".
        return v.TryGetValue<string>(out var s) ? s : v.ToJsonString();
    }

    /// <summary>A boolean argument that may arrive as a JSON boolean, 0/1, or "true"/"false".</summary>
    public static bool? Flag(JsonNode? n)
    {
        if (n is not JsonValue v)
            return null;
        if (v.TryGetValue<bool>(out var b))
            return b;
        // Numeric input also reaches here through Text, so 1 gives true, while "2" or "yes" gives
        // null.
        return (Text(v) ?? "").Trim().ToLowerInvariant() switch
        {
            "true" or "1" => true,
            "false" or "0" => false,
            _ => null
        };
    }

    /// <summary>Normalizes an agent-supplied gallery (url strings and/or {url, alt}) to trimmed,
    /// capped, safe-scheme {url, alt} form, so the stored JSON is canonical.</summary>
    public static string Gallery(JsonArray list)
    {
        // Objects supply url and alt, and any other entry is read as a bare url. Entries whose
        // SafeUrl result is empty are dropped before the cap of 30, so invalid urls don't use up
        // slots.
        var norm = new JsonArray(list.Select(x => x is JsonObject o
                ? new { url = Text(o["url"]) ?? "", alt = Text(o["alt"]) ?? "" }
                : new { url = Text(x) ?? "", alt = "" })
            .Select(x => new { url = ShopPublic.SafeUrl(x.url), alt = x.alt.Trim() })
            .Where(x => x.url.Length > 0).Take(30)
            .Select(x => (JsonNode)new JsonObject { ["url"] = x.url, ["alt"] = x.alt }).ToArray());
        return norm.ToJsonString();
    }

    /// <summary>The first variant whose price delta would take the product below zero at this base
    /// price. <paramref name="except"/> names variants already rejected by the caller; the predicate
    /// inside runs synchronously, so a caller's mutable "already reported" set is safe to pass.</summary>
    public static async Task<Variant?> BelowZeroAsync(ShopStore store, long productId, long priceCents,
        CancellationToken ct, ICollection<long>? except = null)
    {
        // A non-positive id returns null without querying the store.
        if (productId <= 0)
            return null;
        var vs = await store.VariantsAsync(productId, true, ct);
        // For example, a base of 500 and a delta of -600 gives -100, so that variant matches
        // unless its id is in except.
        return vs.FirstOrDefault(v => priceCents + v.PriceDeltaCents < 0 && (except == null || !except.Contains(v.Id)));
    }

    /// <summary>Start of a site-zone day as a UTC instant, DST-correct: the
    /// zone offset is taken at the candidate instant and refined once, so a time-zone DST transition
    /// on that day doesn't shift the result.</summary>
    public static DateTime DayStartUtc(DateOnly day)
    {
        var local = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        // The offset is first read at midnight taken as UTC. For example, +2h gives 22:00 UTC on
        // the previous day.
        var firstGuess = local - (ShopTime.Local(local) - local);
        // The offset is read again at that first guess, so a shift between the two instants is
        // picked up.
        return DateTime.SpecifyKind(local - (ShopTime.Local(firstGuess) - firstGuess), DateTimeKind.Utc);
    }
}
