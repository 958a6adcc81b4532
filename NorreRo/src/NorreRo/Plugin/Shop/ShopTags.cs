/*
 * Parses tag text separated by commas, semicolons or newlines into a cleaned, capped list. That
 * list is the basis for stored tags, product tag tests and the storefront's selected-tag filter.
 * All comparisons are ordinal and case-insensitive, and the first spelling seen is the one kept.
 * Has and HasAll re-split the product's tag text on every call.
 */
namespace NorreRo.Plugin.Shop;

// Tags arrive comma-separated. Folded here so the storefront filter and the
// admin tag index can never disagree about what two spellings of a tag mean.
internal static class ShopTags
{
    // The box is too narrow for unbounded text, and side-filter buttons are
    // derived from these strings. Longer names belong in search text.
    internal const int MaxLength = 40;
    // Keeps one imported/pasted product from dominating the storefront tag and
    // search indexes with an unreasonable number of keywords.
    internal const int MaxPerProduct = 20;
    // URL query filters are part of a public interface: repeated tag params are
    // bounded.
    internal const int MaxSelected = 10;

    public static List<string> Split(string? text)
    {
        var tags = new List<string>();
        foreach (var raw in (text ?? "")
            .Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Collapses whitespace runs to single spaces and drops the ends, so "  red   wine "
            // becomes "red wine".
            var tag = string.Join(' ', raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (tag.Length == 0) continue;
            // Trims any space the cut leaves at the end, so a tag may end up shorter than
            // MaxLength.
            if (tag.Length > MaxLength) tag = tag[..MaxLength].TrimEnd();
            // Duplicates are judged after collapsing and cutting, so two long tags that share
            // their first 40 characters count as one.
            if (tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))) continue;
            tags.Add(tag);
            if (tags.Count >= MaxPerProduct) break;
        }
        return tags;
    }

    public static string Normalise(string? text) => string.Join(", ", Split(text));

    public static bool Has(Product p, string tag) =>
        Split(p.Tags).Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));

    // Tags come off the query string. Bound the number before every product
    // is split.
    public static List<string> Selection(string? query) => [.. Split(query).Take(MaxSelected)];

    public static string Toggle(IReadOnlyList<string> selected, string tag)
    {
        // Removal drops every matching spelling; addition appends the tag as given, without
        // Split's cleaning or the MaxSelected cap.
        var on = selected.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
        return string.Join(",", on
            ? selected.Where(t => !string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))
            : selected.Append(tag));
    }

    // Every selected tag must be present - filters narrow, unlike search.
    public static bool HasAll(Product p, IReadOnlyList<string> selected)
    {
        if (selected.Count == 0) return true;
        var own = Split(p.Tags);
        return selected.All(s => own.Any(t => string.Equals(t, s, StringComparison.OrdinalIgnoreCase)));
    }
}
