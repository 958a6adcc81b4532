/*
 * Builds an invoice or credit-note PDF as bytes, top to bottom, on a single running vertical
 * cursor y. The local functions Row, Letterhead, Header, NewPage and Block capture y, page and the
 * column positions, and they move those values themselves, so drawing order decides the layout.
 * When content would pass Bottom, NewPage starts a fresh page and the caller reassigns page. Page
 * numbers and the footer rule are stamped last, after the total page count is known.
 */
using System;

namespace NorreRo.Plugin.Shop;

/// <summary>The invoice's page geometry. Every size is in points, the origin is the top-left, Y runs down. Whatever does not fit on a page goes over to the next one.</summary>
internal static class ShopPdf
{
    /// <summary>
    /// Content stops at Bottom, which leaves the band at 800 to 814 for the footer line and page
    /// numbers. Line is the step between wrapped text rows.
    /// </summary>
    private const double Left = 50, Right = 545, Top = 52, Bottom = 780, Line = 12.5;

    /// <summary>A "#RRGGBB" hex color as 0-1 values.</summary>
    internal static (double R, double G, double B) Rgb(string hex) => (Convert.ToInt32(hex.Substring(1, 2), 16) / 255.0, Convert.ToInt32(hex.Substring(3, 2), 16) / 255.0, Convert.ToInt32(hex.Substring(5, 2), 16) / 255.0);

    /// <summary>The invoice or credit note PDF: logo, title, document details, letterhead, addresses, the line table with an optional tax column, net and tax per tax rate, the grand total, the small-business note or the tax note, payment details, footer, page numbers. Texts come in German or English.</summary>
    public static Byte[] Render(InvoiceDoc d, PluginImage? logo = null)
    {
        var pdf = new PdfWriter { Title = d.Title + " " + d.Number, Author = d.SellerName };
        var page = pdf.AddPage();
        var y = Top;
        var accent = Rgb(ShopInvoice.AccentOf(d.Accent));

        // The logo, scaled to fit 170 by 46 points with its aspect kept.
        if (logo is not null && logo.Width > 0 && logo.Height > 0)
        {
            // The smaller ratio sets the scale, so the logo fits both limits. For example, 340 by
            // 46 gives min(0.5, 1) = 0.5, which draws it 170 by 23 and moves y down 35.
            var factor = Math.Min(170.0 / logo.Width, 46.0 / logo.Height);
            var width = logo.Width * factor;
            var height = logo.Height * factor;
            page.Image(pdf.AddImage(logo.Jpeg, logo.Width, logo.Height), Left, y, width, height);
            y += height + 12;
        }

        page.TextRgb(Left, y + 14, d.Title, 20, accent, true);
        // Separate cursor for the document-number rows on the left, which Row advances by Line
        // each call.
        var left = y + 36;
        Row(d.IsCredit ? d.L("Gutschriftnummer:", "Credit note number:") : d.L("Rechnungsnummer:", "Invoice number:"), d.Number);
        Row(d.IsCredit ? d.L("Datum:", "Date:") : d.L("Rechnungsdatum:", "Invoice date:"), InvoiceDoc.D(d.IssuedUtc));
        if (d.IsCredit)
        {
            Row(d.L("zu Rechnung:", "For invoice:"), d.InvoiceNumber);
        }

        Row(d.L("Bestellnummer:", "Order number:"), d.OrderNumber);
        if (!d.IsCredit && d.PaidUtc is DateTime paid)
        {
            Row(d.L("Leistungs-/Zahldatum:", "Date of supply / payment:"), InvoiceDoc.D(paid));
        }

        // The letterhead to the right, each line right-aligned; the addresses start below whichever block is longer: the numbers on the left or the shop on the right.
        var right = y + 4.0;
        if (d.SellerName.Length > 0)
        {
            Letterhead(d.SellerName, true);
        }

        if (d.SellerAddress.Length > 0)
        {
            Letterhead(d.SellerAddress);
        }

        if (d.SellerEmail.Length > 0)
        {
            Letterhead(d.SellerEmail);
        }

        if (d.SellerPhone.Length > 0)
        {
            Letterhead(d.SellerPhone);
        }

        if (d.SellerVatId.Length > 0)
        {
            Letterhead(d.L("USt-IdNr.: ", "VAT ID: ") + d.SellerVatId);
        }

        if (d.SellerTaxNumber.Length > 0)
        {
            Letterhead(d.L("Steuernummer: ", "Tax number: ") + d.SellerTaxNumber);
        }

        // For example, four number rows end left at y+86, and three letterhead rows end right at
        // y+41.5, so the addresses start at y+108.
        y = Math.Max(left, right) + 22;

        // The two addresses, billing on the left, shipping beside it when there is one.
        var addressTop = y;
        page.Text(Left, y, d.L("Rechnungsadresse", "Billing address"), 8.5, gray: .4);
        var leftEnd = y + 13;
        // Billing gets 234 points when a shipping column at x 300 is present, and the full 495
        // otherwise.
        foreach (var line in PdfWriter.Wrap(d.Billing, (d.Shipping.Length > 0 ? 284 : Right) - Left, 10))
        {
            page.Text(Left, leftEnd, line, 10);
            leftEnd += Line;
        }

        var rightEnd = addressTop;
        if (d.Shipping.Length > 0)
        {
            page.Text(300, rightEnd, d.L("Lieferadresse", "Shipping address"), 8.5, gray: .4);
            rightEnd += 13;
            foreach (var line in PdfWriter.Wrap(d.Shipping, 245, 10))
            {
                page.Text(300, rightEnd, line, 10);
                rightEnd += Line;
            }
        }

        // Continues below whichever address column ended lower.
        y = Math.Max(leftEnd, rightEnd) + 14;

        // The money columns; the tax column only when tax is shown.
        var tax = d.ShowTax;
        var colTotal = Right;
        var colTax = 487.0;
        // Without a tax column, quantity and unit price move 55 points right into the space it
        // would use.
        var colUnit = tax ? 432 : 487;
        var colQty = tax ? 372 : 427;
        var textX = 72.0;

        // The description gets the room between the text start and the quantity column and wraps along it. SKU lines stay separate rather than folded into the description.
        var textWidth = colQty - 46 - textX;
        Header();
        var number = 1;
        foreach (var line in d.Lines)
        {
            var body = PdfWriter.Wrap(line.Text, textWidth, 9.5);
            // Two wrapped rows plus a SKU give 25 + 11.5 + 7 = 43.5 points.
            var height = body.Count * Line + (line.Sku.Length > 0 ? 11.5 : 0) + 7;
            // A line item is never split; if it does not fit, it moves whole to a new page under a
            // repeated header.
            if (y + height > Bottom)
            {
                page = NewPage();
                Header();
            }

            var top = y;
            var text = y + 10;
            // Items with quantity 0 or below get no position number, quantity or unit price, and
            // they do not advance the numbering.
            if (line.Qty > 0)
            {
                page.Text(53, text, number++.ToString(System.Globalization.CultureInfo.InvariantCulture), 9.5);
            }

            foreach (var row in body)
            {
                page.Text(textX, text, row, 9.5);
                text += Line;
            }

            if (line.Sku.Length > 0)
            {
                // Placed one point above the next row step, just under the last description row.
                page.Text(textX, text - 1, d.L("Art.-Nr. ", "SKU ") + line.Sku, 8, gray: .4);
            }

            if (line.Qty > 0)
            {
                page.TextRight(colQty, top + 10, line.Qty.ToString(System.Globalization.CultureInfo.InvariantCulture), 9.5);
                page.TextRight(colUnit, top + 10, d.M(line.UnitCents), 9.5);
            }

            // The rate cell appears only when tax is shown and this item carries a rate.
            if (tax && line.TaxBp is { } bp)
            {
                page.TextRight(colTax, top + 10, Money.Percent(bp) + " %", 9.5);
            }

            page.TextRight(colTotal - 3, top + 10, d.M(line.TotalCents), 9.5);
            y += height;
            // Separator drawn 3 points above the next item's top.
            page.Line(Left, y - 3, Right, y - 3, .4, .85);
        }

        // Net and tax per tax rate right above the grand total; they go to a new page together with it when they don't fit.
        y += 8;
        // Two rows per tax group plus the total, estimated at 14 points each with 10 spare; two
        // groups need 80 points. A page break here draws no table header.
        var breakdown = d.Groups.Count * 2 + 1;
        if (y + breakdown * 14 + 10 > Bottom)
        {
            page = NewPage();
        }

        foreach (var group in d.Groups)
        {
            page.Text(330, y + 8, d.L("Netto ", "Net ") + Money.Percent(group.Bp) + " %", 9, gray: .35);
            page.TextRight(Right - 3, y + 8, d.M(group.NetCents), 9, gray: .35);
            y += 13;
            page.Text(330, y + 8, d.L("MwSt. ", "VAT ") + Money.Percent(group.Bp) + " %", 9, gray: .35);
            page.TextRight(Right - 3, y + 8, d.M(group.TaxCents), 9, gray: .35);
            y += 13;
        }

        // The grand total, or the refunded amount on credit notes, underlined in the accent.
        page.LineRgb(330, y + 2, Right, y + 2, 1.4, accent);
        page.Text(330, y + 16, d.IsCredit ? d.L("Erstattungsbetrag", "Amount refunded") : d.L("Gesamtbetrag", "Total"), 11, true);
        page.TextRight(Right - 3, y + 16, d.M(d.TotalCents), 11, true);
        y += 34;
        if (d.SmallBusiness)
        {
            // Kleinunternehmerregelung, § 19 UStG: no VAT is charged.
            Block(d.L("Gemäß § 19 UStG wird keine Umsatzsteuer berechnet.", "No VAT is charged (small business exemption)."));
        }
        else if (d.TaxNote.Length > 0)
        {
            // The reason no tax is charged, e.g. reverse charge or export.
            Block(ShopTax.NoteText(d.TaxNote, d.En));
        }

        if (!string.IsNullOrWhiteSpace(d.BankInfo))
        {
            // The text is wrapped once here to size the panel and again below to draw it. Three
            // rows give a 52-point panel, and the 475 width keeps the text inside the box from x
            // 60.
            var rows = PdfWriter.Wrap(d.BankInfo, 475, 9).Count;
            var panel = rows * 12 + 16;
            if (y + panel > Bottom)
            {
                page = NewPage();
            }

            page.Box(Left, y, Right - Left, panel, .95);
            var yy = y + 16;
            foreach (var row in PdfWriter.Wrap(d.BankInfo, 475, 9))
            {
                page.Text(60, yy, row, 9);
                yy += 12;
            }

            y += panel + 14;
        }

        if (d.Footer.Length > 0)
        {
            Block(d.Footer, 8, .4);
        }

        // Runs after all content, so every page shows the final page count.
        for (var i = 0; i < pdf.Pages.Count; i++)
        {
            var any = pdf.Pages[i];
            any.Line(Left, 800, Right, 800, .4, .8);
            any.Text(Left, 814, (d.SellerName.Length > 0 ? d.SellerName + " · " : "") + d.Title + " " + d.Number, 8, gray: .45);
            any.TextRight(Right, 814, d.L("Seite ", "Page ") + (i + 1) + " / " + pdf.Pages.Count, 8, gray: .45);
        }

        return pdf.ToBytes();

        // The value starts 4 points after the measured label width, so values do not line up in a
        // column.
        void Row(string label, string value)
        {
            page.Text(Left, left, label, 9.5, gray: .4);
            page.Text(Left + PdfWriter.Width(label, 9.5) + 4, left, value, 9.5, true);
            left += Line;
        }

        // Wraps at 230 points and right-aligns each row at Right; bold is passed to Wrap so
        // measuring matches drawing.
        void Letterhead(string text, bool bold = false)
        {
            foreach (var row in PdfWriter.Wrap(text, 230, 9.5, bold))
            {
                page.TextRight(Right, right + 8, row, 9.5, bold);
                right += Line;
            }
        }

        // Draws the shaded band from y-11, 18 high, then moves y 20 below it; it runs at the table
        // start and after each table page break.
        void Header()
        {
            page.Box(Left, y - 11, Right - Left, 18, .93);
            page.Text(53, y + 1.5, "#", 8.5, true);
            page.Text(textX, y + 1.5, d.L("Bezeichnung", "Description"), 8.5, true);
            page.TextRight(colQty, y + 1.5, d.L("Menge", "Qty"), 8.5, true);
            page.TextRight(colUnit, y + 1.5, d.L("Einzelpreis", "Unit price"), 8.5, true);
            if (tax)
            {
                page.TextRight(colTax, y + 1.5, d.L("MwSt.", "VAT"), 8.5, true);
            }

            page.TextRight(colTotal - 3, y + 1.5, d.L("Gesamt", "Total"), 8.5, true);
            page.LineRgb(Left, y + 7, Right, y + 7, 1.2, accent);
            y += 20;
        }

        // Only resets y; the caller must assign the returned page, and no header is drawn.
        PdfPage NewPage()
        {
            var next = pdf.AddPage();
            y = Top;
            return next;
        }

        // Checks space before every row, so a long note or footer can continue on a new page
        // mid-block; each row takes size+3.5 points, with 4 added after the block.
        void Block(string text, double size = 9, double gray = .35)
        {
            foreach (var row in PdfWriter.Wrap(text, Right - Left, size))
            {
                if (y + size + 4 > Bottom)
                {
                    page = NewPage();
                }

                page.Text(Left, y + size, row, size, gray: gray);
                y += size + 3.5;
            }

            y += 4;
        }
    }
}
