/*
 * Builds an invoice or credit-note document from an order, its items and the shop settings, then
 * renders that document as one self-contained HTML string. Build and BuildCredit both start from
 * Header, which copies the seller identity, locale and dates, and then add their own lines, tax
 * groups and total with a with-expression. Groups gives the per-rate gross and tax with shipping
 * merged into its rate, and BuildCredit reuses it so a refund is split by the same figures the
 * invoice showed. Html only reads the finished InvoiceDoc, and every piece of text goes through E
 * before it is written.
 */
namespace NorreRo.Plugin.Shop;

// models the invoice document and renders it as html. the business identity and tax ids come from the shop settings.
internal static class ShopInvoice
{
	/// <summary>
	/// written unchanged as the href of the download link in Html, so it appears verbatim in every
	/// rendered page.
	/// </summary>
	public const string PdfMarker = "%%PDF%%";

	/// <summary>
	/// turns null into an empty string so each Append receives an encoded value; all order,
	/// settings and line text reaches the page only through here.
	/// </summary>
	private static string E(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

	/// <summary>
	/// pads to at least five digits with the invariant culture, and longer numbers are never cut,
	/// e.g. prefix "R" with 42 gives "R00042" and with 123456 gives "R123456".
	/// </summary>
	public static string InvoiceNumber(ShopConfig cfg, long sequence) => cfg.InvoicePrefix + sequence.ToString("00000", System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>
	/// same padding as invoice numbers but with its own prefix; the caller supplies the sequence
	/// value.
	/// </summary>
	public static string CreditNumber(ShopConfig cfg, long sequence) => cfg.CreditPrefix + sequence.ToString("00000", System.Globalization.CultureInfo.InvariantCulture);

	// the shipping rate follows the order: negative applies the owner's current shipping rate, anything else is the
	// rate the order was priced at. small businesses always get 0.
	private static int ShippingBp(Order o, ShopConfig cfg) => o.SmallBusiness ? 0 : o.ShippingTaxBp < 0 ? cfg.ShippingTaxBp : o.ShippingTaxBp;

	// totals per rate. the gross amounts are what the customer paid, so these always sum to the total charged.
	public static IReadOnlyList<TaxGroup> Groups(Order o, IReadOnlyList<OrderItem> items, ShopConfig cfg)
	{
		// the second positional TaxGroup value is GrossCents, filled from NetOfDiscountCents, so
		// item-level discounts already lower each rate's gross.
		var g = items.GroupBy(i => i.TaxBp).Select(x => new TaxGroup(x.Key, x.Sum(i => i.NetOfDiscountCents), x.Sum(i => i.TaxCents))).ToList();
		// zero shipping adds nothing, so an order with free shipping gets no shipping-only group.
		if (o.ShippingCents > 0)
		{
			var bp = ShippingBp(o, cfg);
			// the tax contained in the gross shipping amount at the shipping rate, not tax added
			// on top.
			var t = Money.TaxIncluded(o.ShippingCents, bp);
			var i = g.FindIndex(x => x.Bp == bp);
			// when an item already uses the shipping rate, shipping is folded into that row
			// instead of adding a second row for the same rate, e.g. items at 1900 bp plus
			// shipping at 1900 bp give one 1900 row.
			if (i >= 0) g[i] = g[i] with { GrossCents = g[i].GrossCents + o.ShippingCents, TaxCents = g[i].TaxCents + t };
			else g.Add(new(bp, o.ShippingCents, t));
		}
		// ascending rate order keeps the summary rows stable and fixes the index order that
		// BuildCredit pairs with its allocation.
		return g.OrderBy(x => x.Bp).ToList();
	}

	/// <summary>
	/// En is true only for the exact locale "en"; any other locale renders in German. The tax note
	/// is blanked for small businesses, so their documents never carry one.
	/// </summary>
	private static InvoiceDoc Header(Order o, ShopConfig cfg, string number, DateTime issuedUtc, string kind) => new()
	{
		Kind = kind, Number = number, OrderNumber = o.Number, IssuedUtc = issuedUtc, PaidUtc = o.PaidUtc, En = o.Locale == "en",
		Currency = o.Currency, SellerName = cfg.SellerName, SellerAddress = cfg.SellerAddress, SellerEmail = cfg.SellerEmail,
		SellerPhone = cfg.SellerPhone, SellerVatId = cfg.SellerVatId, SellerTaxNumber = cfg.SellerTaxNumber,
		Billing = o.Billing.Lines(o.Locale), SmallBusiness = o.SmallBusiness, TaxNote = o.SmallBusiness ? "" : o.TaxNote, Footer = cfg.InvoiceFooter,
		Logo = cfg.SellerLogo, Accent = AccentOf(cfg.InvoiceAccent)
	};

	// a CSS color validated down to #rrggbb, anything else means the plain ink-black default.
	public static string AccentOf(string v) => v is { Length: 7 } && v[0] == '#' && v.Skip(1).All(Uri.IsHexDigit) ? v.ToLowerInvariant() : "#111111";

	/// <summary>
	/// lines come out in a fixed order: the items, then one discount line, then one shipping line.
	/// </summary>
	public static InvoiceDoc Build(Order o, IReadOnlyList<OrderItem> items, ShopConfig cfg, string number, DateTime issuedUtc, string bankInfo)
	{
		var en = o.Locale == "en";
		string L(string de, string eng) => en ? eng : de;
		var bp = ShippingBp(o, cfg);
		var lines = new List<DocLine>();
		foreach (var i in items)
			lines.Add(new(i.DisplayTitle, i.Sku, i.Qty, i.UnitCents, o.SmallBusiness ? null : i.TaxBp, i.LineCents));
		// quantity 0 makes Html skip the position number, quantity and unit price, so only the
		// negative amount shows.
		if (o.DiscountCents > 0)
			lines.Add(new(o.CouponCode.Length > 0 ? L("Gutschein ", "Coupon ") + o.CouponCode : L("Rabatt", "Discount"), "", 0, 0, null, -o.DiscountCents));
		// a named shipping method gets a line even at zero cost, showing its price as 0.
		if (o.ShippingCents > 0 || !string.IsNullOrWhiteSpace(o.ShippingMethod))
			lines.Add(new(L("Versand", "Shipping") + (string.IsNullOrWhiteSpace(o.ShippingMethod) ? "" : " (" + o.ShippingMethod + ")"), "", 1, o.ShippingCents, o.SmallBusiness ? null : bp, o.ShippingCents));
		// a shipping address is shown only when at least one item is physical and the address is
		// complete. Small businesses get no tax groups, so the summary holds only the total.
		return Header(o, cfg, number, issuedUtc, "invoice") with
		{
			Shipping = items.Any(i => i.Kind == "physical") && o.Shipping.IsComplete ? o.Shipping.Lines(o.Locale) : "",
			Lines = lines,
			Groups = o.SmallBusiness ? [] : Groups(o, items, cfg),
			TotalCents = o.TotalCents,
			BankInfo = bankInfo
		};
	}

	// a credit note reverses an issued invoice, so it repeats that invoice's rates and computes the tax back out of
	// each portion. for Kleinunternehmer there were none on it, and no tax groups are listed.
	public static InvoiceDoc BuildCredit(Order o, IReadOnlyList<OrderItem> items, ShopConfig cfg, string number, DateTime issuedUtc, string invoiceNumber, long amountCents)
	{
		var en = o.Locale == "en";
		string L(string de, string eng) => en ? eng : de;
		// the portions the same way the original invoice did, so the two documents never disagree about the tax
		var src = o.SmallBusiness ? [new TaxGroup(0, o.TotalCents, 0)] : Groups(o, items, cfg).ToList();
		// the gross of each group is passed as the weights; the loop below relies on alloc having
		// one entry per group of src, in the same order.
		var alloc = Money.Allocate(amountCents, [.. src.Select(g => g.GrossCents)]);
		var lines = new List<DocLine>();
		var groups = new List<TaxGroup>();
		for (var i = 0; i < src.Count; i++)
		{
			// a rate that receives no share of the refund produces neither a line nor a tax row.
			if (alloc[i] == 0) continue;
			// the rate is named only when the invoice had several rates, so a single-rate refund
			// line shows just the invoice number.
			var rate = L("Erstattung zu Rechnung ", "Refund for invoice ") + invoiceNumber + (src.Count > 1 && !o.SmallBusiness ? " (" + Money.Percent(src[i].Bp) + " %)" : "");
			// on a Kleinunternehmer invoice no rate was ever charged, so its credit note names none either
			lines.Add(new(rate, "", 1, -alloc[i], o.SmallBusiness ? null : src[i].Bp, -alloc[i]));
			// the tax is computed back out of the refunded share at that rate, and then gross and
			// tax are both negated so the rows read as reversals.
			if (!o.SmallBusiness) groups.Add(new(src[i].Bp, -alloc[i], -Money.TaxIncluded(alloc[i], src[i].Bp)));
		}
		// the total is the negated refund amount. No bank info or shipping address is set here, so
		// those sections depend only on what Header leaves.
		return Header(o, cfg, number, issuedUtc, "credit") with
		{
			InvoiceNumber = invoiceNumber, Lines = lines, Groups = groups, TotalCents = -amountCents
		};
	}

	/// <summary>
	/// writes the page top to bottom: inline styles, the action links, the document facts beside
	/// the seller block, the addresses, the line table, the tax summary, the tax note, the payment
	/// box and the footer.
	/// </summary>
	public static string Html(InvoiceDoc d)
	{
		var s = new System.Text.StringBuilder();
		s.Append("<!DOCTYPE html><html lang=\"").Append(d.En ? "en" : "de").Append("\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
		s.Append("<title>").Append(E(d.Title)).Append(' ').Append(E(d.Number)).Append("</title><style>");
		s.Append("body{font:14px/1.5 -apple-system,Segoe UI,Helvetica,Arial,sans-serif;color:#111;margin:0;padding:32px;background:#fff}");
		s.Append(".inv{max-width:820px;margin:0 auto}.top{display:flex;justify-content:space-between;gap:24px;flex-wrap:wrap;margin-bottom:28px}");
		// the accent goes through AccentOf again here, so only a #rrggbb value or the default ever
		// reaches the style block, whatever the InvoiceDoc holds.
		s.Append(":root{--accent:").Append(AccentOf(d.Accent)).Append("}");
		s.Append("h1{font-size:22px;margin:0 0 4px;color:var(--accent)}.logo{display:block;max-height:64px;max-width:240px;margin:0 0 14px}.muted{color:#666}table{width:100%;border-collapse:collapse;margin:18px 0}a{color:var(--accent)}");
		s.Append("th,td{padding:8px 6px;border-bottom:1px solid #ddd;text-align:left;vertical-align:top}th{font-size:12px;text-transform:uppercase;letter-spacing:.04em;color:#555;border-bottom:2px solid var(--accent)}");
		s.Append(".r{text-align:right}.sum td{border:0;padding:3px 6px}.total td{font-weight:700;border-top:2px solid var(--accent);padding-top:8px}");
		s.Append(".box{margin-top:24px;padding:12px 14px;background:#f6f6f6;border-radius:6px;border-left:3px solid var(--accent);white-space:pre-line}.foot{margin-top:28px;font-size:12px;color:#555;white-space:pre-line}");
		// the print media rule hides the noprint links, so printed copies show only the document.
		s.Append(".noprint a{margin-right:14px}@media print{body{padding:0}.noprint{display:none}}</style></head><body><div class=\"inv\">");
		s.Append("<p class=\"noprint\"><a href=\"").Append(PdfMarker).Append("\">").Append(E(d.L("Als PDF herunterladen", "Download as PDF"))).Append("</a>")
		.Append("<a href=\"javascript:window.print()\">").Append(E(d.L("Drucken", "Print"))).Append("</a></p>");
		s.Append("<div class=\"top\"><div>");
		// the logo appears only when ShopPublic.SafeUrl returns something non-empty, and that
		// result is encoded for the attribute.
		if (ShopPublic.SafeUrl(d.Logo).Length > 0) s.Append("<img class=\"logo\" src=\"").Append(E(ShopPublic.SafeUrl(d.Logo))).Append("\" alt=\"").Append(E(d.SellerName)).Append("\">");
		s.Append("<h1>").Append(E(d.Title)).Append("</h1>");
		s.Append("<div>").Append(E(d.IsCredit ? d.L("Gutschriftnummer: ", "Credit note number: ") : d.L("Rechnungsnummer: ", "Invoice number: "))).Append("<strong>").Append(E(d.Number)).Append("</strong></div>");
		s.Append("<div>").Append(E(d.IsCredit ? d.L("Datum: ", "Date: ") : d.L("Rechnungsdatum: ", "Invoice date: "))).Append(InvoiceDoc.D(d.IssuedUtc)).Append("</div>");
		if (d.IsCredit) s.Append("<div>").Append(E(d.L("zu Rechnung: ", "For invoice: "))).Append(E(d.InvoiceNumber)).Append("</div>");
		s.Append("<div>").Append(E(d.L("Bestellnummer: ", "Order number: "))).Append(E(d.OrderNumber)).Append("</div>");
		if (!d.IsCredit && d.PaidUtc is { } paid) s.Append("<div class=\"muted\">").Append(E(d.L("Leistungs-/Zahldatum: ", "Date of supply / payment: "))).Append(InvoiceDoc.D(paid)).Append("</div>");
		s.Append("</div><div style=\"text-align:right\">");
		if (d.SellerName.Length > 0) s.Append("<strong>").Append(E(d.SellerName)).Append("</strong><br>");
		// the text is encoded first and the newlines are turned into br tags afterwards, so the
		// inserted tags are not escaped; carriage returns from CRLF text are dropped.
		if (d.SellerAddress.Length > 0) s.Append(E(d.SellerAddress).Replace("\n", "<br>").Replace("\r", "")).Append("<br>");
		if (d.SellerEmail.Length > 0) s.Append(E(d.SellerEmail)).Append("<br>");
		if (d.SellerPhone.Length > 0) s.Append(E(d.SellerPhone)).Append("<br>");
		if (d.SellerVatId.Length > 0) s.Append(E(d.L("USt-IdNr.: ", "VAT ID: "))).Append(E(d.SellerVatId)).Append("<br>");
		if (d.SellerTaxNumber.Length > 0) s.Append(E(d.L("Steuernummer: ", "Tax number: "))).Append(E(d.SellerTaxNumber));
		s.Append("</div></div>");
		s.Append("<div style=\"display:flex;gap:40px;flex-wrap:wrap\"><div><div class=\"muted\">").Append(E(d.L("Rechnungsadresse", "Billing address"))).Append("</div>").Append(E(d.Billing).Replace("\n", "<br>").Replace("\r", "")).Append("</div>");
		if (d.Shipping.Length > 0) s.Append("<div><div class=\"muted\">").Append(E(d.L("Lieferadresse", "Shipping address"))).Append("</div>").Append(E(d.Shipping).Replace("\n", "<br>").Replace("\r", "")).Append("</div>");
		s.Append("</div>");
		s.Append("<table><thead><tr><th>#</th><th>").Append(E(d.L("Bezeichnung", "Description"))).Append("</th><th class=\"r\">").Append(E(d.L("Menge", "Qty"))).Append("</th><th class=\"r\">").Append(E(d.L("Einzelpreis", "Unit price"))).Append("</th>");
		if (d.ShowTax) s.Append("<th class=\"r\">").Append(E(d.L("MwSt.", "VAT"))).Append("</th>");
		s.Append("<th class=\"r\">").Append(E(d.L("Gesamt", "Total"))).Append("</th></tr></thead><tbody>");
		// only lines with a positive quantity take a number, e.g. two items, a discount and
		// shipping are numbered 1, 2, blank, 3.
		var pos = 1;
		foreach (var l in d.Lines)
		{
			s.Append("<tr><td>").Append(l.Qty > 0 ? pos++.ToString(System.Globalization.CultureInfo.InvariantCulture) : "").Append("</td><td>").Append(E(l.Text));
			if (l.Sku.Length > 0) s.Append("<div class=\"muted\">").Append(E(d.L("Art.-Nr. ", "SKU "))).Append(E(l.Sku)).Append("</div>");
			s.Append("</td><td class=\"r\">").Append(l.Qty > 0 ? l.Qty.ToString(System.Globalization.CultureInfo.InvariantCulture) : "").Append("</td><td class=\"r\">").Append(l.Qty > 0 ? E(d.M(l.UnitCents)) : "").Append("</td>");
			// ShowTax controls the whole column, and a null rate leaves the cell blank.
			if (d.ShowTax) s.Append("<td class=\"r\">").Append(l.TaxBp is { } bp ? E(Money.Percent(bp)) + " %" : "").Append("</td>");
			s.Append("<td class=\"r\">").Append(E(d.M(l.TotalCents))).Append("</td></tr>");
		}
		s.Append("</tbody></table>");
		s.Append("<table class=\"sum\" style=\"max-width:360px;margin-left:auto\"><tbody>");
		// each rate prints two rows, the net amount and then the VAT amount.
		foreach (var g in d.Groups)
			s.Append("<tr><td class=\"muted\">").Append(E(d.L("Netto ", "Net "))).Append(E(Money.Percent(g.Bp))).Append(" %</td><td class=\"r muted\">").Append(E(d.M(g.NetCents))).Append("</td></tr>")
			 .Append("<tr><td class=\"muted\">").Append(E(d.L("MwSt. ", "VAT "))).Append(E(Money.Percent(g.Bp))).Append(" %</td><td class=\"r muted\">").Append(E(d.M(g.TaxCents))).Append("</td></tr>");
		s.Append("<tr class=\"total\"><td>").Append(E(d.IsCredit ? d.L("Erstattungsbetrag", "Amount refunded") : d.L("Gesamtbetrag", "Total"))).Append("</td><td class=\"r\">").Append(E(d.M(d.TotalCents))).Append("</td></tr></tbody></table>");
		// the small-business exemption text takes priority, and any tax note is shown only
		// otherwise, worded by ShopTax.NoteText.
		if (d.SmallBusiness) s.Append("<p class=\"muted\">").Append(E(d.L("Gemäß § 19 UStG wird keine Umsatzsteuer berechnet.", "No VAT is charged (small business exemption)."))).Append("</p>");
		else if (d.TaxNote.Length > 0) s.Append("<p class=\"muted\">").Append(E(ShopTax.NoteText(d.TaxNote, d.En))).Append("</p>");
		// payment info that is only whitespace is skipped, and the box's pre-line style keeps its
		// line breaks.
		if (!string.IsNullOrWhiteSpace(d.BankInfo)) s.Append("<div class=\"box\">").Append(E(d.BankInfo)).Append("</div>");
		if (d.Footer.Length > 0) s.Append("<div class=\"foot\">").Append(E(d.Footer)).Append("</div>");
		s.Append("</div></body></html>");
		return s.ToString();
	}
}
