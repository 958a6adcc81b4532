/*
 * Normalises admin-entered attribute values and option lists, reads posted form values per
 * attribute kind, and formats stored values for display. Filter queries become AttributeFilter
 * objects in ReadFilters and turn back into query pairs in ToQuery, both built on the "a.<slug>"
 * keys from Key. Match narrows a candidate product set using those filters over AttrRow data, and
 * Facets summarises the same rows into per-attribute value counts or numeric ranges. The kind
 * strings "bool", "number" and "choice" pick the branch everywhere, and other kinds take the
 * plain-text path. Numbers are parsed and stored in invariant culture, and locale only affects
 * display.
 */
namespace NorreRo.Plugin.Shop;

internal static class ShopAttributes
{
    public const int MaxValueLength = 80;
    public const int MaxOptions = 80;

    public static string CleanValue(string v)
    {
        // Splitting with an empty separator array splits on any whitespace, so runs of whitespace
        // and commas collapse to single spaces: " a,b  c " becomes "a b c". A cleaned value
        // therefore never holds a comma, which lets comma-joined posted values and query strings
        // split back apart intact.
        string value = string.Join(' ', (v ?? "").Replace(',', ' ').Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        if (value.Length > MaxValueLength)
        {
            // Cut to the length cap and then trim, so a cut that lands after a space can leave
            // fewer than 80 characters.
            value = value[..MaxValueLength].TrimEnd();
        }
        return value;
    }

    // One option per line; commas never separate options, so they stay usable inside them.
    public static List<string> SplitOptions(string text)
    {
        var result = new List<string>();
        foreach (string line in (text ?? "").Replace("\r", "").Split('\n'))
        {
            string value = CleanValue(line);
            // The duplicate check ignores case and keeps the first spelling, so "Red" then "red"
            // keeps only "Red".
            if (value.Length == 0 || result.Any(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            result.Add(value);
            // Lines after the 80th kept option are ignored.
            if (result.Count >= MaxOptions)
            {
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Rewrites admin text into its canonical form: one cleaned, de-duplicated option per line,
    /// joined with "\n".
    /// </summary>
    public static string NormaliseOptions(string text) => string.Join("\n", SplitOptions(text));

    public static string? ParseNumber(string? text, out double value)
    {
        value = 0;
        // A comma counts as a decimal point, so "1,5" parses as 1.5.
        string raw = (text ?? "").Trim().Replace(',', '.');
        // Empty, unparsable, NaN, infinite and out-of-range input return null, and the out value
        // is not reliable then, so callers test the returned string.
        if (raw.Length == 0
            || !double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
            || double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000_000_000)
        {
            return null;
        }
        // The "R" text is what gets stored and put in queries, so parsing it again gives the same
        // double.
        return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An attribute with no category applies everywhere. Otherwise the given slug must be among
    /// those ShopCategories.SlugsUnder returns for the attribute's category, and an empty slug
    /// never qualifies.
    /// </summary>
    public static bool AppliesTo(ShopAttribute a, IReadOnlyList<Category> cats, string categorySlug)
        => a.Category.Length == 0
           || (categorySlug.Length > 0 && ShopCategories.SlugsUnder(cats, a.Category).Contains(categorySlug));

    // The values one posted field stands for; empty means it wasn't filled in.
    public static List<string> ReadValues(ShopAttribute a, string posted, bool present)
    {
        double number;
        switch (a.Kind)
        {
            // A checkbox counts only by being present; its posted text is ignored.
            case "bool":
                return present ? ["1"] : [];
            case "number":
                var parsed = ParseNumber(posted, out number);
                return parsed != null ? [parsed] : [];
            case "text":
                var clean = CleanValue(posted);
                return clean.Length > 0 ? [clean] : [];
            default:
                var values = a.OptionList;
                var picked = new List<string>();
                // Each comma-separated part is mapped to the admin's own spelling without regard
                // to case, and unknown parts and repeats are dropped. With options Red and Blue,
                // "red, RED,blue" gives [Red, Blue].
                foreach (string part in (posted ?? "").Split(','))
                {
                    string value = CleanValue(part);
                    string? match = values.FirstOrDefault(o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase));
                    if (match != null && !picked.Contains(match))
                    {
                        picked.Add(match);
                    }
                }
                return picked;
        }
    }

    // What a product shows for this attribute.
    public static string Show(ShopAttribute a, IEnumerable<string> values, string yes, string locale)
    {
        // Materialised once so the count check and indexing don't enumerate the source twice.
        var list = values.ToList();
        if (list.Count == 0)
        {
            return "";
        }
        switch (a.Kind)
        {
            case "bool":
                // Any stored value for a flag shows as the caller's yes text.
                return yes;
            case "number":
                // Only the first value is shown, and a value that doesn't parse is shown as
                // stored.
                string text = double.TryParse(list[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d) ? FormatNumber(d, locale) : list[0];
                return a.Unit.Length > 0 ? text + " " + a.Unit : text;
            default:
                return string.Join(", ", list);
        }
    }

    public static string FormatNumber(double d, string locale, bool grouped = true)
    {
        // Keeps at most two decimals and drops trailing zeros. For example, 1234.567 becomes
        // "1,234.57" for en and "1.234,57" for any other locale; ungrouped it is "1234.57" or
        // "1234,57".
        string text = d.ToString(grouped ? "#,0.##" : "0.##", System.Globalization.CultureInfo.InvariantCulture);
        // en keeps the invariant separators; every other locale swaps comma and point.
        return locale == "en" ? text : new string(text.Select(c => c == ',' ? '.' : c == '.' ? ',' : c).ToArray());
    }

    public static string Key(ShopAttribute a) => "a." + a.Slug;

    // The attribute part of a filter query: a.<slug>=a,b for choices, a.<slug>.min/.max for numbers.
    public static List<AttributeFilter> ReadFilters(IEnumerable<ShopAttribute> attrs, Func<string, string> query)
    {
        var result = new List<AttributeFilter>();
        foreach (var a in attrs)
        {
            if (a.Kind == "number")
            {
                // Either bound alone is enough to make a filter, and an unparsable bound counts as
                // absent.
                var min = ParseNumber(query(Key(a) + ".min"), out var mn);
                var max = ParseNumber(query(Key(a) + ".max"), out var mx);
                if (min != null || max != null)
                {
                    result.Add(new AttributeFilter(a, [],
                        min != null ? mn : (double?)null, max != null ? mx : (double?)null));
                }
                continue;
            }
            var picked = new List<string>();
            // Values within one attribute are comma-separated, matching how ToQuery joins them.
            foreach (string part in query(Key(a)).Split(','))
            {
                string value = CleanValue(part);
                if (value.Length == 0)
                {
                    continue;
                }
                if (a.Kind == "choice")
                {
                    // Only an option the admin offers counts; anything else won't match.
                    value = a.OptionList.FirstOrDefault(o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase)) ?? "";
                }
                else if (a.Kind == "bool")
                {
                    // Any non-empty value for a flag means "has it" and collapses to "1".
                    value = "1";
                }
                // Duplicates are dropped without regard to case, keeping the first spelling.
                if (value.Length > 0 && !picked.Contains(value, StringComparer.OrdinalIgnoreCase))
                {
                    picked.Add(value);
                }
            }
            if (picked.Count > 0)
            {
                result.Add(new AttributeFilter(a, picked, null, null));
            }
        }
        return result;
    }

    // ReadFilters' inverse: the filters back as query pairs.
    public static List<KeyValuePair<string, string>> ToQuery(IEnumerable<AttributeFilter> filters)
    {
        var result = new List<KeyValuePair<string, string>>();
        foreach (var f in filters)
        {
            if (f.Attr.Kind == "number")
            {
                if (f.Min is { } mn)
                {
                    // Written with "R" in invariant culture so ReadFilters parses the same number
                    // back.
                    result.Add(new(Key(f.Attr) + ".min", mn.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
                }
                if (f.Max is { } mx)
                {
                    result.Add(new(Key(f.Attr) + ".max", mx.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
                }
            }
            else
            {
                // Joining with commas is reversible because cleaned values contain no commas.
                result.Add(new(Key(f.Attr), string.Join(",", f.Values)));
            }
        }
        return result;
    }

    // The products whose attributes match the filters; candidates are the products already in scope.
    public static HashSet<long> Match(IEnumerable<long> candidates, IReadOnlyList<AttributeFilter> filters,
        IReadOnlyList<AttrRow> rows)
    {
        // Each filter intersects the set, so filters combine with AND, while the values inside one
        // filter combine with OR. With no filters the candidates come back unchanged.
        var keep = new HashSet<long>(candidates);
        foreach (var f in filters)
        {
            var matched = new HashSet<long>();
            foreach (var r in rows.Where(r => r.AttrId == f.Attr.Id))
            {
                if (f.Attr.Kind == "number")
                {
                    // Bounds are inclusive, so with min 10 and max 20 both 10 and 20 match. Stored
                    // values that don't parse never match.
                    if (double.TryParse(r.Value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var v)
                        && (f.Min is not { } lo || v >= lo) && (f.Max is not { } hi || v <= hi))
                    {
                        matched.Add(r.ProductId);
                    }
                }
                else if (f.Values.Any(v => string.Equals(v, r.Value, StringComparison.OrdinalIgnoreCase)))
                {
                    matched.Add(r.ProductId);
                }
            }
            // A filter no row satisfies empties the result.
            keep.IntersectWith(matched);
        }
        return keep;
    }

    // What each attribute offers a shop's products — the sidebar's facets.
    public static Dictionary<long, AttributeFacet> Facets(IEnumerable<ShopAttribute> attrs, IReadOnlyList<AttrRow> rows)
    {
        var result = new Dictionary<long, AttributeFacet>();
        foreach (var a in attrs)
        {
            var values = rows.Where(r => r.AttrId == a.Id).ToList();
            switch (a.Kind)
            {
                case "number":
                    var nums = values.Select(r => double.TryParse(r.Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : (double?)null)
                        .Where(n => n.HasValue).Select(n => n!.Value).ToList();
                    // Numeric facets carry only a range, and both ends are null when no stored
                    // value parses.
                    result[a.Id] = nums.Count == 0
                        ? new AttributeFacet(Array.Empty<(string, int)>(), null, null)
                        : new AttributeFacet(Array.Empty<(string, int)>(), nums.Min(), nums.Max());
                    break;
                default:
                    // Values are grouped without regard to case, so "Red" and "red" form one
                    // entry. The label is the first row's spelling, and the count is distinct
                    // products, not rows.
                    var counts = new Dictionary<string, (string Label, int Count)>(StringComparer.OrdinalIgnoreCase);
                    foreach (var g in values.GroupBy(r => r.Value, StringComparer.OrdinalIgnoreCase))
                    {
                        counts[g.Key] = (g.First().Value, g.Select(r => r.ProductId).Distinct().Count());
                    }
                    IEnumerable<(string, int)> ordered;
                    if (a.Kind == "choice")
                    {
                        // The order the admin declared first; then any value outside that list.
                        ordered = a.OptionList.Where(counts.ContainsKey).Select(o => counts[o])
                            .Concat(counts.Values.Where(c => !a.OptionList.Contains(c.Label, StringComparer.OrdinalIgnoreCase))
                                .OrderBy(c => c.Label, StringComparer.OrdinalIgnoreCase));
                    }
                    else
                    {
                        // Non-choice values are listed by product count, highest first, with ties
                        // broken alphabetically.
                        ordered = counts.Values.OrderByDescending(c => c.Count).ThenBy(c => c.Label, StringComparer.OrdinalIgnoreCase);
                    }
                    result[a.Id] = new AttributeFacet(ordered.ToList(), null, null);
                    break;
            }
        }
        return result;
    }
}
