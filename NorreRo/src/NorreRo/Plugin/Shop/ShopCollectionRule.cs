/*
 * Parses a saved rule string into at most five normalised clauses and tests products against them.
 * Clauses is the only parser: Clean writes the surviving clauses back in canonical form, and Any
 * reports whether any survive. Matches parses the rule again on every call and requires all
 * clauses to hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Smart collections: a collection can hold its own saved rule—a list of clauses
/// that, ANDed, decide its products (Sale, Tag:x, New:30, Price under X).
/// The rule is kept as one string.
/// </summary>
internal static class ShopCollectionRule
{
    public const int MaxClauses = 5;

    /// <summary>
    /// Kind selects the test in Matches, Text is what Clean writes back, Arg holds the tag, and
    /// Number holds days or price cents.
    /// </summary>
    private sealed record Clause(string Kind, string Text, string Arg = "", double Number = 0);

    /// Parse a rule string into clauses. Unknown / malformed clauses drop silently;
    /// at most <see cref="MaxClauses"/> survive (bounded cost). Tokens are ';' or
    /// newline separated, each trimmed and lower-cased for matching.
    private static List<Clause> Clauses(string rule)
    {
        var list = new List<Clause>();
        foreach (var raw in (rule ?? "").Split([';', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // The cap counts accepted clauses, not raw tokens, so dropped tokens never use up a
            // slot.
            if (list.Count >= MaxClauses) break;
            var t = raw.Trim();
            // Trim also removes a trailing carriage return, so rules saved with CRLF line ends
            // still parse.
            if (t.Length == 0 || t.Length > 80) continue;
            // The lowered copy is used only to recognise keywords. Tag and price arguments are
            // read from the trimmed original t.
            var low = t.ToLowerInvariant();
            if (low == "sale") { list.Add(new Clause("sale", "sale")); continue; }
            if (low == "featured") { list.Add(new Clause("featured", "featured")); continue; }
            if (low == "instock") { list.Add(new Clause("instock", "instock")); continue; }
            if (low.StartsWith("tag:", StringComparison.Ordinal))
            {
                var tags = ShopTags.Split(t[4..]);
                // Only the first tag ShopTags.Split yields is kept. If it yields none, the token
                // falls through the later checks and is dropped.
                if (tags is { Count: > 0 }) { list.Add(new Clause("tag", "tag:" + tags[0], tags[0])); continue; }
            }
            // Accepts 1 to 3650 days; "new:0" or "new:abc" is dropped. "new: 30" is rewritten as
            // "new:30".
            if (low.StartsWith("new:", StringComparison.Ordinal) && int.TryParse(t[4..].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var days) && days >= 1 && days <= 3650)
            {
                list.Add(new Clause("new", "new:" + days.ToString(System.Globalization.CultureInfo.InvariantCulture), "", days));
                continue;
            }
            if (low.StartsWith("price<", StringComparison.Ordinal) || low.StartsWith("price>", StringComparison.Ordinal))
            {
                var cents = ShopCatalogUi.Cents(t[6..].Trim());
                // low[5] is the '<' or '>' after "price". Number holds cents, while Text
                // re-renders the amount through Euros.
                if (cents is { } n) { list.Add(new Clause(low[5] == '<' ? "below" : "above", "price" + low[5] + ShopCatalogUi.Euros(n), "", n)); continue; }
            }
        }
        return list;
    }

    /// Drop invalid/oversized clauses and write each kept one in its normalised
    /// form. Stored with '; ' separators.
    public static string Clean(string rule) => string.Join("; ", Clauses(rule).Select(c => c.Text));

    public static bool Any(string rule) => Clauses(rule).Count > 0;

    /// <summary>Does <paramref name="p"/> satisfy every clause? `instock` counts untracked products in stock.
    /// A rule without any valid clause matches no product.</summary>
    public static bool Matches(string rule, Product p, DateTime nowUtc)
    {
        var clauses = Clauses(rule);
        // All over an empty list is true, so without this check an empty or fully invalid rule
        // would match every product.
        if (clauses.Count == 0) return false;
        // The price tests are strict: "price<" excludes a product priced exactly at the bound.
        // With new:30, a product created 31 days before nowUtc fails.
        return clauses.All(c => c.Kind switch
        {
            "sale" => p.OnSale,
            "featured" => p.Featured,
            "instock" => !p.TrackStock || p.Stock > 0,
            "tag" => ShopTags.Has(p, c.Arg),
            "new" => p.CreatedUtc >= nowUtc.AddDays(-c.Number),
            "below" => p.PriceCents < c.Number,
            "above" => p.PriceCents > c.Number,
            _ => false,
        });
    }
}
