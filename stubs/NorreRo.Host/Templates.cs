// Stands in for the NorreRo host: fills {{name}} placeholders, {{#if x}}/{{#unless x}} sections and
// {{#list}}…{{/list}} loops in template parts, page-role texts and mail templates.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace NorreRo.Host;

public static partial class Templates
{
    /// <summary>Renders a template. isHtml tells which names are inserted as they are (the rest are HTML-encoded when encode is set).</summary>
    public static string Render(string template, IReadOnlyDictionary<string, string> values,
        Func<string, bool> isHtml, bool encode = true,
        IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, string>>>? lists = null)
    {
        var sb = new StringBuilder();
        int pos = 0;
        while (pos < template.Length)
        {
            var m = Tag().Match(template, pos);
            if (!m.Success) { sb.Append(template, pos, template.Length - pos); break; }
            sb.Append(template, pos, m.Index - pos);
            pos = m.Index + m.Length;
            var kind = m.Groups[1].Value;
            var name = m.Groups[2].Value.Trim();
            if (kind == "/") continue;
            if (kind == "#")
            {
                // {{#if x}}, {{#unless x}} or {{#list}}: find the matching close tag.
                var parts = name.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                var word = parts[0];
                var arg = parts.Length > 1 ? parts[1].Trim() : word;
                var (inner, after) = Block(template, pos, word);
                pos = after;
                if (word == "if")
                {
                    if (Truthy(values, arg)) sb.Append(Render(inner, values, isHtml, encode, lists));
                }
                else if (word == "unless")
                {
                    if (!Truthy(values, arg)) sb.Append(Render(inner, values, isHtml, encode, lists));
                }
                else if (lists is not null && lists.TryGetValue(word, out var rows))
                {
                    foreach (var row in rows)
                    {
                        var merged = new Dictionary<string, string>(values);
                        foreach (var (k, cell) in row) merged[k] = cell;
                        sb.Append(Render(inner, merged, isHtml, encode, lists));
                    }
                }
                else if (Truthy(values, word))
                {
                    sb.Append(Render(inner, values, isHtml, encode, lists));
                }
                continue;
            }
            var value = values.TryGetValue(name, out var v) ? v : "";
            sb.Append(encode && !isHtml(name) ? WebUtility.HtmlEncode(value) : value);
        }
        return sb.ToString();
    }

    static bool Truthy(IReadOnlyDictionary<string, string> values, string name) =>
        values.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v) && v != "0" && v != "false";

    /// <summary>The text up to the close tag that matches an opening word (if, unless or a list name), counting nesting.</summary>
    static (string Inner, int After) Block(string template, int start, string word)
    {
        int depth = 1, pos = start;
        while (true)
        {
            var m = Tag().Match(template, pos);
            if (!m.Success) return (template[start..], template.Length);
            var kind = m.Groups[1].Value;
            var name = m.Groups[2].Value.Trim();
            var first = name.Split(' ', 2)[0];
            if (kind == "#" && first == word) depth++;
            if (kind == "/" && first == word && --depth == 0)
                return (template[start..m.Index], m.Index + m.Length);
            pos = m.Index + m.Length;
        }
    }

    [GeneratedRegex(@"\{\{\s*([#/]?)\s*([^{}]+?)\s*\}\}")]
    private static partial Regex Tag();
}
