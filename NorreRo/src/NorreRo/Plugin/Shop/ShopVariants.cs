/*
 * Turns admin form fields into product variant options, stores and reloads them as JSON, and
 * builds the table of variant rows. ReadOptions and OptionsFromJson both pass values through
 * Split, so trimming, case-insensitive de-duplication and the value limit are the same for form
 * input and stored JSON. Combinations joins option values into names such as "S / Red", and
 * AddMissing appends those not yet in the table. ReadRows validates the posted table and stops at
 * the first bad row, reporting a message key with arguments.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

// -----------------------------------------------------------------------------------
//  Варианты товара: опции, комбинации и табличка вариантов.
// -----------------------------------------------------------------------------------

internal static class ShopVariants
{
    /// <summary>
    /// Caps the variant table: ReadRows reports an error above it and AddMissing stops adding at
    /// it.
    /// </summary>
    public const int MaxVariants = 60;
    public const int MaxOptions = 3;
    /// <summary>
    /// Counts unique values per option; MaxName applies to option names, values, row names and
    /// SKUs.
    /// </summary>
    public const int MaxValues = 40;
    public const int MaxName = 80;

    /// <summary>
    /// Опции из формы (opt_name_1..3 + opt_values_1..3).
    /// </summary>
    public static List<VariantOption> ReadOptions(Func<string, string> f)
    {
        var options = new List<VariantOption>();
        for (int i = 1; i <= MaxOptions; i++)
        {
            var values = Split(f($"opt_values_{i}"));
            // An option with a name but no values is dropped, so later options shift up in the
            // returned list.
            if (values.Count == 0) continue; // опции без значений пропускаются
            options.Add(new VariantOption(Clip(f($"opt_name_{i}"), MaxName), values));
        }
        return options;
    }

    /// <summary>
    /// Значения через запятую: обрезка, дубликаты без учёта регистра, предел по числу.
    /// </summary>
    public static List<string> Split(string text)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        foreach (var raw in (text ?? "").Split(','))
        {
            var v = Clip(raw, MaxName);
            // De-duplication runs on the clipped value before the limit check, so "red, Red ,blue"
            // gives ["red","blue"].
            if (v.Length == 0 || !seen.Add(v)) continue;
            // Stops after MaxValues unique values and ignores the rest of the text.
            if (list.Count >= MaxValues) break;
            list.Add(v);
        }
        return list;
    }

    private static string Clip(string? s, int max)
    {
        // A null becomes "", so callers always get a non-null string.
        var t = (s ?? "").Trim();
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>Формат: [{"name":"Цвет","values":["красный","синий"]}]</summary>
    public static string OptionsToJson(IEnumerable<VariantOption> options)
    {
        var arr = new JsonArray();
        foreach (var o in options)
            arr.Add(new JsonObject { ["name"] = o.Name, ["values"] = new JsonArray(o.Values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()) });
        return arr.ToJsonString();
    }

    public static List<VariantOption> OptionsFromJson(string? json)
    {
        var list = new List<VariantOption>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            if (JsonNode.Parse(json) is JsonArray arr)
                foreach (var n in arr.Take(MaxOptions))
                    if (n is JsonObject o)
                    {
                        // Values are joined and split again so stored JSON gets the same clipping,
                        // de-duplication and limit as form input. Values that contain a comma are
                        // dropped, because splitting would break them apart.
                        var values = Split(string.Join(",",
                            (o["values"] as JsonArray)?.Select(v => v?.GetValue<string>() ?? "").Where(v => !v.Contains(',')) ?? Enumerable.Empty<string>()));
                        if (values.Count > 0) list.Add(new VariantOption(Clip(o["name"]?.GetValue<string>(), MaxName), values));
                    }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { }
        return list;
    }

    /// <summary>Декартово произведение в порядке опций: первая опция меняется реже.</summary>
    public static List<string> Combinations(IReadOnlyList<VariantOption> options)
    {
        if (options.Count == 0) return new List<string>();
        // The empty seed lets the first option's values start names without a leading separator.
        var result = new List<string> { "" };
        foreach (var o in options)
        {
            var next = new List<string>();
            foreach (var prefix in result)
                foreach (var v in o.Values)
                {
                    // With [S,M] then [Red,Blue] this gives "S / Red", "S / Blue", "M / Red", "M /
                    // Blue".
                    next.Add(prefix.Length == 0 ? v : prefix + " / " + v);
                    // Returns at once with 1001 entries, which may be names built only from the
                    // options processed so far.
                    if (next.Count > 1000) return next; // защита от опций на сотни значений
                }
            result = next;
        }
        return result;
    }

    /// <summary>
    /// Табличка вариантов с формы. error = null, если всё верно; иначе — ключ сообщения и номер строки.
    /// </summary>
    public static List<VariantRow> ReadRows(Func<string, string> f, out (string Key, object[] Args)? error)
    {
        error = null;
        var rows = new List<VariantRow>();
        // A count that does not parse counts as 0. Allowing up to 300 lets ReadRows read more rows
        // than MaxVariants so it can report errMany.
        int count = int.TryParse(f("variants.count"), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var c) ? Math.Clamp(c, 0, 300) : 0; // 300 > лимита, чтобы сообщить о превышении

        // Only non-blank rows are counted, so the row numbers in messages skip blank form rows.
        int num = 0;
        for (int i = 0; i < count; i++)
        {
            string P(string k) => f($"variants.{i}.{k}").Trim();
            string name = P("name");
            // Spaces are removed so an amount such as "1 000" can be parsed; a leading '+' is
            // stripped before Money.TryParse.
            string delta = P("delta").Replace(" ", "");
            string stock = P("stock");
            string sku = P("sku");
            if (name.Length == 0 && delta.Length == 0 && stock.Length == 0 && sku.Length == 0) continue; // пустая строка формы
            num++;

            // On an error the rows accepted so far are still returned.
            if (name.Length == 0) { error = ("shop.adm.var.errName", new object[] { num }); return rows; }
            if (name.Length > MaxName) name = name[..MaxName];

            long priceDelta = 0;
            if (delta.Length > 0 && !Money.TryParse(delta.TrimStart('+'), out priceDelta))
            { error = ("shop.adm.var.errAmount", new object[] { num, delta }); return rows; }

            long? stockValue = null;
            if (stock.Length > 0)
            {
                if (!long.TryParse(stock, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var s) || s < 0)
                { error = ("shop.adm.var.errStock", new object[] { num, stock }); return rows; }
                stockValue = s;
            }

            // Compares the truncated name case-insensitively with rows already accepted.
            if (rows.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
            { error = ("shop.adm.var.errDup", new object[] { num, name }); return rows; }

            // An id that does not parse stays 0, and Math.Max turns negative ids into 0.
            long.TryParse(P("id"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var id);
            rows.Add(new VariantRow(Math.Max(0, id), name, priceDelta, stockValue,
                sku.Length > MaxName ? sku[..MaxName] : sku, ShopPublic.SafeUrl(P("image"))));
        }

        // The error is set but every row is still returned.
        if (rows.Count > MaxVariants) error = ("shop.adm.var.errMany", new object[] { MaxVariants });
        return rows;
    }

    /// <summary>
    /// «Добавить все комбинации»: дополняет табличку недостающими строками.
    /// Возвращает false, если лимит не дал дописать всё; added — число добавленных строк.
    /// </summary>
    public static bool AddMissing(List<VariantRow> rows, IEnumerable<string> combinations, out int added)
    {
        // Changes the caller's list in place; added is correct even when false is returned.
        added = 0;
        foreach (var name in combinations)
        {
            if (rows.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))) continue;
            // The limit is checked only before an actual addition, so true means every missing
            // combination fit.
            if (rows.Count >= MaxVariants) return false;
            // New rows get id 0, no price delta, no stock value, and an empty SKU and image.
            rows.Add(new VariantRow(0, name, 0, null, "", ""));
            added++;
        }
        return true;
    }
}
