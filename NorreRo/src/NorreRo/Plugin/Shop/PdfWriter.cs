/*
 * A small PDF 1.4 writer for the invoice and credit-note documents that ShopPdf lays out. Pages are
 * A4 (595 by 842 points) with the origin at the top-left and Y running down, as ShopPdf measures;
 * PdfPage turns that into PDF's bottom-left coordinates. Text uses the two standard Type1 fonts
 * Helvetica and Helvetica-Bold in WinAnsi encoding (German umlauts, ß and the euro sign), so no
 * font is embedded; Width and Wrap measure with the fonts' own glyph widths. JPEG images go in
 * unchanged as DCTDecode image objects. ToBytes writes the objects, the xref table and the trailer.
 */
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// One PDF document: pages, the images they share, title and author. Built in memory, written once
/// by ToBytes.
/// </summary>
internal sealed class PdfWriter
{
    /// <summary>A4 in points.</summary>
    internal const double PageWidth = 595, PageHeight = 842;

    public string Title { get; init; } = "";
    public string Author { get; init; } = "";

    private readonly List<PdfPage> pages = [];
    private readonly List<(string Name, byte[] Jpeg, int Width, int Height)> images = [];

    public IReadOnlyList<PdfPage> Pages => pages;

    public PdfPage AddPage()
    {
        var page = new PdfPage();
        pages.Add(page);
        return page;
    }

    /// <summary>
    /// Adds a JPEG (its bytes as they are, width and height in pixels) and returns the name that
    /// PdfPage.Image draws it by; one image can be drawn on any number of pages.
    /// </summary>
    public string AddImage(byte[] jpeg, int width, int height)
    {
        var name = "Im" + (images.Count + 1).ToString(CultureInfo.InvariantCulture);
        images.Add((name, jpeg, width, height));
        return name;
    }

    /// <summary>Width of the text in points at the given font size, as Helvetica (or Helvetica-Bold) sets it.</summary>
    public static double Width(string text, double size, bool bold = false)
    {
        var widths = bold ? HelveticaBold : Helvetica;
        var units = 0;
        foreach (var code in Encode(text))
        {
            units += code >= 32 ? widths[code - 32] : 0;
        }

        return units * size / 1000;
    }

    /// <summary>
    /// Breaks the text into rows no wider than width points: at its own line breaks first, then
    /// between words; a word longer than a whole row is split between characters. An empty line of
    /// the text stays an empty row.
    /// </summary>
    public static List<string> Wrap(string text, double width, double size, bool bold = false)
    {
        var rows = new List<string>();
        foreach (var paragraph in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var row = "";
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var joined = row.Length == 0 ? word : row + " " + word;
                if (Width(joined, size, bold) <= width)
                {
                    row = joined;
                    continue;
                }

                if (row.Length > 0)
                {
                    rows.Add(row);
                }

                row = word;
                // A single word wider than the row is cut into pieces that fit, at least one
                // character each.
                while (Width(row, size, bold) > width && row.Length > 1)
                {
                    var cut = 1;
                    while (cut < row.Length && Width(row[..(cut + 1)], size, bold) <= width)
                    {
                        cut++;
                    }

                    rows.Add(row[..cut]);
                    row = row[cut..];
                }
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// The whole document: header, catalog, page tree, the two fonts, the shared resources, the
    /// info dictionary, the images, then each page with its content stream; then the xref table
    /// with every object's byte offset, and the trailer.
    /// </summary>
    public byte[] ToBytes()
    {
        using var output = new MemoryStream();
        var offsets = new List<long>();

        void Write(string s)
        {
            var bytes = Encoding.Latin1.GetBytes(s);
            output.Write(bytes, 0, bytes.Length);
        }

        // Objects are numbered in the order they are written, starting at 1.
        void Object(string body, byte[]? stream = null)
        {
            offsets.Add(output.Position);
            Write(offsets.Count.ToString(CultureInfo.InvariantCulture) + " 0 obj\n" + body + "\n");
            if (stream is not null)
            {
                Write("stream\n");
                output.Write(stream, 0, stream.Length);
                Write("\nendstream\n");
            }

            Write("endobj\n");
        }

        // Fixed numbers: 1 catalog, 2 page tree, 3 and 4 the fonts, 5 resources, 6 info, then the
        // images, then a page object and its content stream for each page.
        const int firstImage = 7;
        var firstPage = firstImage + images.Count;
        var kids = string.Join(" ", pages.Select((_, i) => R(firstPage + 2 * i)));

        Write("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        Object("<< /Type /Catalog /Pages 2 0 R >>");
        Object("<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count.ToString(CultureInfo.InvariantCulture) + " >>");
        Object("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        Object("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        var xobjects = string.Join(" ", images.Select((im, i) => "/" + im.Name + " " + R(firstImage + i)));
        Object("<< /ProcSet [/PDF /Text /ImageB /ImageC] /Font << /F1 3 0 R /F2 4 0 R >> /XObject << " + xobjects + " >> >>");
        Object("<< /Title " + TextString(Title) + " /Author " + TextString(Author) + " /Producer (NorreRo Shop) /CreationDate (D:"
            + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z) >>");

        foreach (var image in images)
        {
            Object("<< /Type /XObject /Subtype /Image /Width " + image.Width.ToString(CultureInfo.InvariantCulture)
                + " /Height " + image.Height.ToString(CultureInfo.InvariantCulture)
                + " /ColorSpace /" + ColorSpace(image.Jpeg) + " /BitsPerComponent 8 /Filter /DCTDecode /Length "
                + image.Jpeg.Length.ToString(CultureInfo.InvariantCulture) + " >>", image.Jpeg);
        }

        for (var i = 0; i < pages.Count; i++)
        {
            var content = Encoding.Latin1.GetBytes(pages[i].Content);
            Object("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources 5 0 R /Contents " + R(firstPage + 2 * i + 1) + " >>");
            Object("<< /Length " + content.Length.ToString(CultureInfo.InvariantCulture) + " >>", content);
        }

        // Each xref entry is exactly 20 bytes: 10-digit offset, generation, n/f, space, newline.
        var xref = output.Position;
        var table = new StringBuilder();
        table.Append("xref\n0 ").Append(offsets.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        }

        table.Append("trailer\n<< /Size ").Append(offsets.Count + 1).Append(" /Root 1 0 R /Info 6 0 R >>\nstartxref\n")
            .Append(xref.ToString(CultureInfo.InvariantCulture)).Append("\n%%EOF\n");
        Write(table.ToString());
        return output.ToArray();

        static string R(int number) => number.ToString(CultureInfo.InvariantCulture) + " 0 R";
    }

    /// <summary>
    /// The JPEG's colour space from the component count in its frame header (SOF marker): 1 is
    /// gray, 4 is CMYK, anything else RGB.
    /// </summary>
    private static string ColorSpace(byte[] jpeg)
    {
        var i = 2;
        while (i + 9 < jpeg.Length && jpeg[i] == 0xFF)
        {
            var marker = jpeg[i + 1];
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                return jpeg[i + 9] switch { 1 => "DeviceGray", 4 => "DeviceCMYK", _ => "DeviceRGB" };
            }

            i += 2 + (jpeg[i + 2] << 8 | jpeg[i + 3]);
        }

        return "DeviceRGB";
    }

    /// <summary>A document-info string: UTF-16BE with its byte-order mark, written in hex.</summary>
    private static string TextString(string text)
    {
        return "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text ?? "")) + ">";
    }

    /// <summary>
    /// WinAnsi codes 128 to 159, which differ from Latin-1; \0 marks the five unused codes. The
    /// codes 32 to 127 and 160 to 255 are the same as the Unicode characters.
    /// </summary>
    private const string WinAnsi128 = "\u20AC\0\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\0\u017D\0"
        + "\0\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\0\u017E\u0178";

    /// <summary>
    /// The text as WinAnsi codes. The minus sign (as Money writes negative amounts) becomes a
    /// hyphen, other spaces a plain space, and any other character outside WinAnsi a question mark.
    /// </summary>
    internal static byte[] Encode(string text)
    {
        var codes = new byte[(text ?? "").Length];
        for (var i = 0; i < codes.Length; i++)
        {
            var c = text![i];
            var high = c == '\0' ? -1 : WinAnsi128.IndexOf(c);
            codes[i] = c is >= ' ' and <= '~' or >= '\u00A0' and <= '\u00FF' ? (byte)c
                : high >= 0 ? (byte)(128 + high)
                : c == '\u2212' ? (byte)'-'
                : char.IsWhiteSpace(c) ? (byte)' '
                : (byte)'?';
        }

        return codes;
    }

    /// <summary>Helvetica glyph widths (1/1000 of the font size) for the WinAnsi codes 32 to 255; 0 for the unused codes.</summary>
    private static readonly short[] Helvetica =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,  // 32-47
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,  // 48-63
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778, // 64-79
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,  // 80-95
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,  // 96-111
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584, 0,    // 112-127
        556, 0, 222, 556, 333, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,     // 128-143
        0, 222, 222, 333, 333, 350, 556, 1000, 333, 1000, 500, 333, 944, 0, 500, 667,    // 144-159
        278, 333, 556, 556, 556, 556, 260, 556, 333, 737, 370, 556, 584, 333, 737, 333,  // 160-175
        400, 584, 333, 333, 333, 578, 537, 278, 333, 333, 365, 556, 834, 834, 834, 611,  // 176-191
        667, 667, 667, 667, 667, 667, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278, // 192-207
        722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,  // 208-223
        556, 556, 556, 556, 556, 556, 889, 500, 556, 556, 556, 556, 278, 278, 278, 278,  // 224-239
        556, 556, 556, 556, 556, 556, 556, 584, 611, 556, 556, 556, 556, 500, 556, 500,  // 240-255
    ];

    /// <summary>Helvetica-Bold glyph widths (1/1000 of the font size) for the WinAnsi codes 32 to 255; 0 for the unused codes.</summary>
    private static readonly short[] HelveticaBold =
    [
        278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,  // 32-47
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,  // 48-63
        975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,  // 64-79
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,  // 80-95
        333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,  // 96-111
        611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584, 0,    // 112-127
        556, 0, 278, 556, 500, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,     // 128-143
        0, 278, 278, 500, 500, 350, 556, 1000, 333, 1000, 556, 333, 944, 0, 500, 667,    // 144-159
        278, 333, 556, 556, 556, 556, 280, 556, 333, 737, 370, 556, 584, 333, 737, 333,  // 160-175
        400, 584, 333, 333, 333, 611, 556, 278, 333, 333, 365, 556, 834, 834, 834, 611,  // 176-191
        722, 722, 722, 722, 722, 722, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278, // 192-207
        722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,  // 208-223
        556, 556, 556, 556, 556, 556, 889, 556, 556, 556, 556, 556, 278, 278, 278, 278,  // 224-239
        611, 611, 611, 611, 611, 611, 611, 584, 611, 611, 611, 611, 611, 556, 611, 556,  // 240-255
    ];
}
