/*
 * One page of a PdfWriter document, collecting its drawing operators as a content stream. Callers
 * place everything from the top-left with Y running down, in points; each method flips Y into
 * PDF's bottom-left system. Text Y is the baseline; Box and Image Y is the top edge. Gray values run
 * from 0 (black) to 1 (white), colours are R, G, B from 0 to 1. Every operation sets its own colour,
 * so no state carries over from one call to the next.
 */
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin.Shop;

/// <summary>A page's drawing: text in Helvetica or Helvetica-Bold, lines, filled boxes and images.</summary>
internal sealed class PdfPage
{
    private readonly StringBuilder content = new();

    /// <summary>The content stream as written so far; each character is one byte.</summary>
    internal string Content => content.ToString();

    /// <summary>Text starting at x with its baseline at y, in gray (0 = black).</summary>
    public void Text(double x, double y, string text, double size, bool bold = false, double gray = 0)
    {
        Show(x, y, text, size, bold, N(gray) + " g");
    }

    /// <summary>Text ending at x, measured with the same font widths that PdfWriter.Width uses.</summary>
    public void TextRight(double x, double y, string text, double size, bool bold = false, double gray = 0)
    {
        Show(x - PdfWriter.Width(text, size, bold), y, text, size, bold, N(gray) + " g");
    }

    /// <summary>Text in an RGB colour.</summary>
    public void TextRgb(double x, double y, string text, double size, (double R, double G, double B) rgb, bool bold = false)
    {
        Show(x, y, text, size, bold, N(rgb.R) + " " + N(rgb.G) + " " + N(rgb.B) + " rg");
    }

    /// <summary>A filled rectangle in gray, from its top-left corner at x, y.</summary>
    public void Box(double x, double y, double width, double height, double gray)
    {
        content.Append(N(gray)).Append(" g ").Append(N(x)).Append(' ').Append(N(PdfWriter.PageHeight - y - height)).Append(' ')
            .Append(N(width)).Append(' ').Append(N(height)).Append(" re f\n");
    }

    /// <summary>A straight line of the given stroke width in gray.</summary>
    public void Line(double x1, double y1, double x2, double y2, double width, double gray)
    {
        Stroke(x1, y1, x2, y2, width, N(gray) + " G");
    }

    /// <summary>A straight line of the given stroke width in an RGB colour.</summary>
    public void LineRgb(double x1, double y1, double x2, double y2, double width, (double R, double G, double B) rgb)
    {
        Stroke(x1, y1, x2, y2, width, N(rgb.R) + " " + N(rgb.G) + " " + N(rgb.B) + " RG");
    }

    /// <summary>An image added by PdfWriter.AddImage, scaled to width by height points, its top-left corner at x, y.</summary>
    public void Image(string name, double x, double y, double width, double height)
    {
        content.Append("q ").Append(N(width)).Append(" 0 0 ").Append(N(height)).Append(' ').Append(N(x)).Append(' ')
            .Append(N(PdfWriter.PageHeight - y - height)).Append(" cm /").Append(name).Append(" Do Q\n");
    }

    private void Show(double x, double y, string text, double size, bool bold, string colour)
    {
        content.Append("BT ").Append(colour).Append(bold ? " /F2 " : " /F1 ").Append(N(size)).Append(" Tf ")
            .Append(N(x)).Append(' ').Append(N(PdfWriter.PageHeight - y)).Append(" Td (");
        // Inside a string literal, backslash and both parentheses are escaped; codes outside
        // printable ASCII go in as octal escapes, so the stream stays plain ASCII.
        foreach (var code in PdfWriter.Encode(text))
        {
            if (code is (byte)'\\' or (byte)'(' or (byte)')')
            {
                content.Append('\\').Append((char)code);
            }
            else if (code is < 32 or > 126)
            {
                content.Append('\\').Append(Convert.ToString(code, 8).PadLeft(3, '0'));
            }
            else
            {
                content.Append((char)code);
            }
        }

        content.Append(") Tj ET\n");
    }

    private void Stroke(double x1, double y1, double x2, double y2, double width, string colour)
    {
        content.Append(colour).Append(' ').Append(N(width)).Append(" w ").Append(N(x1)).Append(' ').Append(N(PdfWriter.PageHeight - y1))
            .Append(" m ").Append(N(x2)).Append(' ').Append(N(PdfWriter.PageHeight - y2)).Append(" l S\n");
    }

    /// <summary>A number as PDF writes it: invariant, at most three decimals.</summary>
    private static string N(double value) => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
}
