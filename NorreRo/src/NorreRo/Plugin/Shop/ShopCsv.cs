/*
 * Writes and reads the shop's CSV files. The writer helpers turn each value into a cell string in
 * the chosen dialect, and Document joins those cells with the dialect's separator and encodes the
 * result. Parse reverses this: it detects the separator from the first line and splits quoted
 * fields, and Unguard removes the apostrophe that Text adds. Money and Number bypass the guard, so
 * negative amounts stay numeric.
 */
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// The shop's CSV dialects: German (<c>;</c> and decimal comma) and international (<c>,</c> and
/// decimal point). Amounts are stored as integer cents and percent as basis points, so the dialect
/// is applied only when a file is written.
/// </summary>
/// <remarks>
/// Hand-built quoting with a spreadsheet guard: a cell opening with <c>=</c> would otherwise become
/// an executable formula in Excel/LibreOffice, and a name in a customer row is attacker-chosen.
/// </remarks>
internal static class ShopCsv
{
    public sealed record Format(char Sep, bool DecimalComma);

    public static readonly Format German = new(';', true);
    public static readonly Format International = new(',', false);

    /// <summary>
    /// Only "intl", in any casing, selects International; every other key, including an empty one,
    /// gives German.
    /// </summary>
    public static Format Of(string key) =>
        string.Equals(key, "intl", StringComparison.OrdinalIgnoreCase) ? International : German;

    /// <summary>
    /// A cell is quoted only when it contains the separator, a quote or a line break, and embedded
    /// quotes are doubled: a"b becomes "a""b".
    /// </summary>
    private static string Quote(string s, Format f) =>
        s.IndexOfAny([f.Sep, '"', '\n', '\r']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    public static string Text(string s, Format f)
    {
        s ??= "";
        // "=SUM(A1)" becomes "'=SUM(A1)" and "-5" becomes "'-5"; the prefixed text is then quoted
        // if needed.
        if (s.Length > 0 && s[0] is '=' or '+' or '-' or '@' or '\t' or '\r') s = "'" + s;
        return Quote(s, f);
    }

    /// <summary>Cents always render with two decimals.</summary>
    public static string Money(long cents, Format f)
    {
        // The sign is split off and the absolute value formatted, so -1234 gives "-12,34" and 5
        // gives "0,05" in German.
        var amount = (Math.Abs(cents) / 100).ToString(CultureInfo.InvariantCulture) + (f.DecimalComma ? "," : ".") +
            (Math.Abs(cents) % 100).ToString("00", CultureInfo.InvariantCulture);
        return cents < 0 ? "-" + amount : amount;
    }

    public static string Number(long n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>Percent is stored as basis points (1990 = 19.9 %), so the decimal comma is applied here, at write.</summary>
    public static string Percent(int bp, Format f) => f.DecimalComma ? ShopPercent(bp) : ShopPercent(bp).Replace(',', '.');
    /// <summary>
    /// The class is fully qualified because this class's own Money method shadows the name.
    /// </summary>
    private static string ShopPercent(int bp) => NorreRo.Plugin.Shop.Money.Percent(bp);

    /// <summary>
    /// The same date layout is used in both dialects.
    /// </summary>
    public static string Date(DateTime utc) => ShopTime.Local(utc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    public static string Yes(bool b) => b ? "1" : "0";

    /// <summary>
    /// A UTF-8 document with byte-order mark — without it umlauts open as mojibake in Excel.
    /// </summary>
    public static byte[] Document(IEnumerable<IEnumerable<string>> rows, Format f)
    {
        var text = new StringBuilder();
        // Cells must already be encoded by the helpers above, because no quoting happens here;
        // rows end in CRLF.
        foreach (var row in rows) text.Append(string.Join(f.Sep, row)).Append("\r\n");
        return new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(text.ToString())).ToArray();
    }

    /// <summary>The exact inverse of the spreadsheet guard — a catalogue re-imported must come back as the file it was.</summary>
    public static string Unguard(string cell) =>
        cell.Length > 1 && cell[0] == '\'' && cell[1] is '=' or '+' or '-' or '@' or '\t' or '\r' ? cell[1..] : cell;

    /// <summary>
    /// Parses the CSV dialect the shop writes — quoted fields with embedded separators, doubled quotes
    /// and line breaks, and a leading byte-order mark. The separator is detected from the file rather
    /// than trusted from a key, because an exported file is meant to be edited and re-imported.
    /// Blank rows are skipped.
    /// </summary>
    public static List<string[]> Parse(string text, out char sep)
    {
        string S = (text ?? "").TrimStart('\uFEFF'); // the byte-order mark this very app writes, so it comes back too
        sep = DetectSeparator(S);
        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false, any = false;
        // Local functions share row, cell and any with the loop, so EndRow must reset row and any
        // for the next line.
        void EndCell() { row.Add(cell.ToString()); cell.Clear(); }
        void EndRow()
        {
            EndCell();
            // Rows whose fields are all blank, such as ";;", are dropped as well.
            if (row.Any(f => f.Trim().Length > 0)) rows.Add(row.ToArray()); // a trailing blank line is not a row
            row = new List<string>();
            any = false;
        }

        for (int i = 0; i < S.Length; i++)
        {
            char c = S[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < S.Length && S[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
            }
            else if (c == '"' && cell.Length == 0) { quoted = true; any = true; }
            else if (c == sep) { EndCell(); any = true; }
            else if (c == '\r') { if (i + 1 < S.Length && S[i + 1] == '\n') i++; EndRow(); }
            else if (c == '\n') EndRow();
            else { cell.Append(c); any = true; }
        }
        // Flushes a final row that has no trailing newline; any also keeps a last row that
        // contains only separators or an empty quoted field.
        if (cell.Length > 0 || row.Count > 0 || any) EndRow();
        return rows;
    }

    /// <summary>
    /// Counts <c>;</c>, <c>,</c> and tab <i>outside quoted fields</i> on the first line, so characters
    /// inside a cell cannot outvote the punctuation beside it. The most frequent candidate wins; a tie
    /// goes to the earlier of <c>;</c>, <c>,</c>, tab, and a line with none of them falls back to <c>;</c>.
    /// </summary>
    internal static char DetectSeparator(string s)
    {
        bool quoted = false;
        var counts = new Dictionary<char, int> { [';'] = 0, [','] = 0, ['\t'] = 0 };
        foreach (char c in s)
        {
            // A doubled quote toggles twice, so it leaves the state unchanged.
            if (c == '"') quoted = !quoted;
            else if (!quoted && c is '\n' or '\r') break;
            else if (!quoted && counts.ContainsKey(c)) counts[c]++;
        }
        // OrderByDescending is stable, so equal counts keep the dictionary's insertion order.
        var best = counts.OrderByDescending(kv => kv.Value).First();
        return best.Value == 0 ? ';' : best.Key;
    }
}
