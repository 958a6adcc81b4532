/*
 * Builds and sends the shop's order mails. Seven keys, each with a default subject, body and
 * placeholder list in Specs, identify the templates. Values turns an order into a flat placeholder
 * map and Lists builds one row per order item for the items loop. SendAsync combines both, lets
 * the caller fill or overwrite values, adds the guarantee text to the confirmation and payment
 * mails, sends through ctx.Mail and records the outcome as an event on the order. DownloadLines
 * and E are helpers for text that callers put into mails.
 */
using System.Net;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

/// <summary>Die Mails, die der Shop verschickt.</summary>
internal static class ShopMail
{
    /// <summary>
    /// These keys are passed to ctx.Mail and are also matched against Specs in SendAsync to find
    /// the display name for the order event, so a key and its spec must stay identical.
    /// </summary>
    public const string Placed = "shop.order.placed";
    public const string Paid = "shop.order.paid";
    public const string Shipped = "shop.order.shipped";
    public const string Cancelled = "shop.order.cancelled";
    public const string Refunded = "shop.order.refunded";
    public const string AdminOrder = "shop.admin.order";
    public const string AdminPlaced = "shop.admin.placed";

    /// <summary>
    /// These are the placeholders that every template offers. Values always fills them from the
    /// order. The Cancelled template uses this array as it is, while the other templates get it
    /// extended by With.
    /// </summary>
    static readonly MailPlaceholder[] Common =
    {
        new("order_number", "Die Bestellnummer"),
        new("customer_name", "Name des Kunden"),
        new("total", "Gesamtbetrag, mit Währung"),
        new("order_url", "Link zur Bestellung (für Gäste mit Zugangsschlüssel)"),
        new("site_name", "Name der Website"),
        new("billing_address", "Rechnungsadresse, mehrzeilig"),
        new("shipping_address", "Lieferadresse, mehrzeilig"),
        new("subtotal", "Zwischensumme"),
        new("shipping_cost", "Versandkosten"),
        new("shipping_method", "Gewählte Versandart"),
    };

    /// <summary>
    /// The field names here must match the keys that Lists writes for each item. A name missing
    /// there renders as nothing in the loop.
    /// </summary>
    static readonly MailLoop ItemsLoop = new("items", "Einmal je Bestellposition", new MailPlaceholder[]
    {
        new("title", "Name des Artikels (mit Variante)"),
        new("qty", "Menge"),
        new("unit", "Einzelpreis"),
        new("line", "Zeilensumme"),
    });

    //─ Standardtexte der Shop-Mails. ───────
    public static IReadOnlyList<MailTemplateSpec> Specs { get; } = new MailTemplateSpec[]
    {
        new(Placed, "Shop: Bestellbestätigung",
            "Geht an den Kunden, sobald die Bestellung aufgegeben ist und noch bezahlt werden muss (Vorkasse).",
            "Ihre Bestellung {{order_number}} bei {{site_name}}",
            "Hallo {{customer_name}},\r\n\r\nvielen Dank für Ihre Bestellung {{order_number}}!\r\n\r\n"
            + "{{#items}}{{qty}} × {{title}}  –  {{line}}\r\n{{/items}}\r\n"
            + "Zwischensumme: {{subtotal}}\r\nVersand ({{shipping_method}}): {{shipping_cost}}\r\nGesamtbetrag: {{total}}\r\n\r\n"
            + "{{payment_info}}\r\n\r\n"
            + "Ihre Bestellung können Sie jederzeit hier ansehen:\r\n{{order_url}}\r\n\r\n"
            + "Rechnungsadresse:\r\n{{billing_address}}\r\n\r\nLieferadresse:\r\n{{shipping_address}}\r\n\r\n"
            + "Mit freundlichen Grüßen\r\n{{site_name}}")
        {
            // payment_info is preset to an empty string in Values. It only gets text through the
            // caller's extra action or the guarantee text that SendAsync appends for Placed.
            Placeholders = With(new MailPlaceholder("payment_info", "Wie bezahlt wird (z. B. die Bankverbindung bei Vorkasse)")),
            Loops = new[] { ItemsLoop },
        },

        new(Paid, "Shop: Zahlung erhalten",
            "Geht an den Kunden, wenn die Bestellung bezahlt ist — mit Downloads und Rechnung.",
            "Zahlung erhalten – Bestellung {{order_number}}",
            "Hallo {{customer_name}},\r\n\r\nwir haben Ihre Zahlung für die Bestellung {{order_number}} erhalten. "
            + "Vielen Dank!\r\n\r\n"
            + "{{#items}}{{qty}} × {{title}}  –  {{line}}\r\n{{/items}}\r\nGesamtbetrag: {{total}}\r\n\r\n"
            + "{{downloads}}\r\n"
            + "Ihre Rechnung: {{invoice_url}}\r\n\r\nIhre Bestellung: {{order_url}}\r\n\r\n"
            + "Mit freundlichen Grüßen\r\n{{site_name}}")
        {
            Placeholders = With(
                new MailPlaceholder("downloads", "Die Download-Links digitaler Artikel (leer, wenn es keine gibt)"),
                new MailPlaceholder("invoice_url", "Link zur Rechnung")),
            Loops = new[] { ItemsLoop },
        },

        new(Shipped, "Shop: Versandbestätigung",
            "Geht an den Kunden, wenn die Ware versendet wurde.",
            "Ihre Bestellung {{order_number}} ist unterwegs",
            "Hallo {{customer_name}},\r\n\r\nIhre Bestellung {{order_number}} wurde versendet.\r\n\r\n"
            + "Sendungsnummer: {{tracking}}\r\n\r\n"
            + "Lieferadresse:\r\n{{shipping_address}}\r\n\r\nIhre Bestellung: {{order_url}}\r\n\r\n"
            + "Mit freundlichen Grüßen\r\n{{site_name}}")
        {
            Placeholders = With(
                new MailPlaceholder("tracking", "Die Sendungsnummer (leer, wenn keine eingetragen wurde); kennt der Shop den Paketdienst, steht der Link zur Sendungsverfolgung in der Zeile darunter"),
                new MailPlaceholder("tracking_url", "Nur der Link zur Sendungsverfolgung (leer, wenn es keinen gibt)"),
                new MailPlaceholder("carrier", "Der Paketdienst (leer, wenn keiner gewählt wurde)")),
            Loops = new[] { ItemsLoop },
        },

        new(Cancelled, "Shop: Bestellung storniert",
            "Geht an den Kunden, wenn eine unbezahlte Bestellung storniert wurde (auch nach Ablauf der Zahlungsfrist).",
            "Ihre Bestellung {{order_number}} wurde storniert",
            "Hallo {{customer_name}},\r\n\r\nIhre Bestellung {{order_number}} wurde storniert. "
            + "Es ist keine Zahlung erfolgt und es entstehen keine Kosten.\r\n\r\n"
            + "Wenn Sie die Artikel noch möchten, bestellen Sie gern erneut auf {{site_name}}.\r\n\r\n"
            + "Mit freundlichen Grüßen\r\n{{site_name}}")
        {
            Placeholders = Common,
        },

        new(Refunded, "Shop: Erstattung",
            "Geht an den Kunden, wenn Geld zurückgezahlt wurde.",
            "Erstattung zur Bestellung {{order_number}}",
            "Hallo {{customer_name}},\r\n\r\nwir haben {{refund_amount}} zur Bestellung {{order_number}} erstattet. "
            + "Je nach Zahlungsart dauert es einige Tage, bis der Betrag bei Ihnen ankommt.\r\n\r\n"
            + "{{credit_info}}\r\n\r\n"
            + "Mit freundlichen Grüßen\r\n{{site_name}}")
        {
            Placeholders = With(
                new MailPlaceholder("refund_amount", "Der erstattete Betrag, mit Währung"),
                new MailPlaceholder("credit_info", "Hinweis mit Link zur Gutschrift (leer, wenn es keine Rechnung gab)")),
        },

        new(AdminOrder, "Shop: Neue Bestellung (an den Betreiber)",
            "Geht an die Benachrichtigungsadresse des Shops, wenn eine Bestellung bezahlt wurde.",
            "Neue bezahlte Bestellung {{order_number}} ({{total}})",
            "Eine Bestellung ist bezahlt:\r\n\r\n{{order_number}} – {{customer_name}} – {{total}}\r\n\r\n"
            + "{{#items}}{{qty}} × {{title}}  –  {{line}}\r\n{{/items}}\r\n"
            + "Lieferadresse:\r\n{{shipping_address}}\r\n\r\nIm Admin: {{admin_url}}")
        {
            Placeholders = With(new MailPlaceholder("admin_url", "Link zur Bestellung im Admin")),
            Loops = new[] { ItemsLoop },
        },

        new(AdminPlaced, "Shop: Bestellung eingegangen, Vorkasse (an den Betreiber)",
            "Geht an die Benachrichtigungsadresse des Shops, sobald eine Bestellung mit Vorkasse aufgegeben ist — "
            + "sie wartet auf die Überweisung.",
            "Neue Bestellung {{order_number}} ({{total}}) – wartet auf Überweisung",
            "Eine neue Bestellung ist eingegangen. Bezahlt wird per Vorkasse:\r\n\r\n"
            + "{{order_number}} – {{customer_name}} – {{total}}\r\n\r\n"
            + "{{#items}}{{qty}} × {{title}}  –  {{line}}\r\n{{/items}}\r\n"
            + "Versand ({{shipping_method}}): {{shipping_cost}}\r\n\r\n"
            + "Lieferadresse:\r\n{{shipping_address}}\r\n\r\n"
            + "Anmerkung des Kunden:\r\n{{note}}\r\n\r\n"
            + "Sobald das Geld auf dem Konto ist, die Bestellung im Admin als bezahlt markieren:\r\n{{admin_url}}")
        {
            Placeholders = With(
                new MailPlaceholder("admin_url", "Link zur Bestellung im Admin"),
                new MailPlaceholder("note", "Anmerkung des Kunden zur Bestellung (z. B. der Name für eine Widmung)")),
            Loops = new[] { ItemsLoop },
        },
    };

    /// <summary>
    /// Returns a new list with Common first and the extra placeholders after it. Common itself is
    /// left unchanged, so the templates do not affect each other.
    /// </summary>
    static IReadOnlyList<MailPlaceholder> With(params MailPlaceholder[] extra) =>
        Common.Concat(extra).ToList();

    /// <summary>
    /// Both the order number and the access token are escaped, so a reserved character cannot break
    /// the path or the query. For example, number "A/1" becomes "A%2F1" and stays one path segment.
    /// </summary>
    static string OrderUrl(IPluginContext ctx, Order o) =>
        $"{ctx.Site.Origin}/shop/order/{Uri.EscapeDataString(o.Number)}?t={Uri.EscapeDataString(o.AccessToken)}";

    /// <summary>Die Platzhalter einer Mail — links der in den Vorlagen genannte Name.</summary>
    public static Dictionary<string, string> Values(IPluginContext ctx, Order o, IReadOnlyList<OrderItem> items, string site)
    {
        // Formats cents in the order's own currency and locale. Total, subtotal and shipping cost
        // therefore appear in the same form as the item lines in Lists.
        string M(long cents) => Money.Format(cents, o.Currency, o.Locale);
        var cfg = ShopConfig.From(ctx.Settings);
        // Holds the tracking link derived from config and order. An empty result means there is no
        // link, and then both tracking and tracking_url show only what the order holds.
        string tracking = ShopTracking.UrlOf(cfg, o);

        // The customer name falls back to the billing name when the order name is blank, and a
        // blank shipping method shows "—". For tracking, the number "123" with a different link L
        // becomes "123\nL". If the link equals the number ignoring case, it appears only once. All
        // template-specific keys start as empty strings, so unfilled placeholders render as
        // nothing.
        return new()
        {
            ["order_number"] = o.Number,
            ["customer_name"] = string.IsNullOrWhiteSpace(o.Name) ? o.Billing.Name : o.Name,
            ["total"] = M(o.TotalCents),
            ["order_url"] = OrderUrl(ctx, o),
            ["site_name"] = site,
            ["billing_address"] = o.Billing.Lines("de"),
            ["shipping_address"] = o.Shipping.Lines("de"),
            ["subtotal"] = M(o.SubtotalCents),
            ["shipping_cost"] = M(o.ShippingCents),
            ["shipping_method"] = string.IsNullOrWhiteSpace(o.ShippingMethod) ? "—" : o.ShippingMethod,
            // Nummer wie eingetragen; ergibt sich ein Link, steht dieser in der Zeile darunter.
            ["tracking"] = tracking.Length > 0 && !string.Equals(tracking, o.Tracking, StringComparison.OrdinalIgnoreCase)
                ? o.Tracking + "\n" + tracking : o.Tracking,
            ["tracking_url"] = tracking,
            ["carrier"] = ShopTracking.NameOf(cfg, o),
            ["payment_info"] = "",
            ["downloads"] = "",
            ["invoice_url"] = "",
            ["admin_url"] = "",
            ["refund_amount"] = "",
            ["credit_info"] = "",
        };
    }

    /// <summary>Die Artikel der Bestellung für die <c>{{#items}}</c>-Schleife.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, string>>> Lists(Order o, IReadOnlyList<OrderItem> items) => new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, string>>>
    {
        ["items"] = items.Select(i => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>
        {
            // Each item becomes its own dictionary, in the order of the list. The quantity uses
            // the invariant culture, so its digits do not depend on the server culture. Prices use
            // the order's currency and locale, as in Values.
            ["title"] = i.DisplayTitle,
            ["qty"] = i.Qty.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["unit"] = Money.Format(i.UnitCents, o.Currency, o.Locale),
            ["line"] = Money.Format(i.LineCents, o.Currency, o.Locale),
        }).ToList(),
    };

    /// <summary>
    /// Schickt die Shop-Mail und protokolliert das Ergebnis an der Bestellung — ob sie angekommen ist oder
    /// warum nicht.
    /// </summary>
    public static async Task<bool> SendAsync(IPluginContext ctx, ShopStore store, string key,
        Order order, IReadOnlyList<OrderItem> items, Action<Dictionary<string, string>>? extra = null,
        string? to = null, CancellationToken ct = default)
    {
        // An explicit recipient replaces the customer's address. A blank result returns false
        // before anything is sent, and in that case no event is recorded on the order.
        string recipient = to ?? order.Email;
        if (string.IsNullOrWhiteSpace(recipient)) return false;

        // Values runs first and extra after it, so the caller can overwrite any default, including
        // the empty template-specific ones.
        var values = Values(ctx, order, items, ctx.Site.Name);
        extra?.Invoke(values);

        //─ Bei Bestätigung und Zahlungseingang den Garantietext anhängen — an die Zahlungsinfo
        //  bzw. an die Downloads. ──────────────────
        if (key == Placed || key == Paid)
        {
            // This runs after extra, so the guarantee is appended to whatever the caller wrote
            // rather than replaced by it. An empty guarantee leaves the values untouched.
            string guarantee = ShopGuarantee.MailText(ctx, ShopConfig.From(ctx.Settings), order, items);
            if (guarantee.Length > 0)
            {
                // For Placed the text goes after the payment info, for Paid after the download
                // lines. The TryGetValue fallback covers an extra action that removed the key.
                string where = key == Placed ? "payment_info" : "downloads";
                values[where] = (values.TryGetValue(where, out string? e) ? e : "") + guarantee;
            }
        }

        // The item rows are built and passed for every key, including templates that have no items
        // loop.
        var result = await ctx.Mail.SendAsync(key, new[] { recipient }, values, Lists(order, items), null, ct);

        // Without a matching spec, the raw key appears in the event text.
        string name = Specs.FirstOrDefault(s => s.Key == key)?.Name ?? key;
        // An event is written for every send attempt, success or failure, as kind "mail" or
        // "mail-failed" by "system". A failure records result.Error, so the order history shows
        // why a mail did not arrive.
        await store.AddEventAsync(order.Id, result.Ok ? "mail" : "mail-failed",
            result.Ok ? $"{name}: an {recipient} gesendet" : $"{name}: Senden an {recipient} fehlgeschlagen – {result.Error}",
            "system", null, ct);

        // Failures also go to the plugin log with the key and order number. The return value lets
        // the caller react to a failed send.
        if (!result.Ok) ctx.Log($"Mail {key} zu {order.Number}: {result.Error}");
        return result.Ok;
    }

    /// <summary>Die Download-Zeilen für die Mail nach Zahlungseingang.</summary>
    public static string DownloadLines(IPluginContext ctx, Order o, IReadOnlyList<ProductFile> files, string locale)
    {
        // With no files the result is empty, so {{downloads}} renders as nothing in the Paid mail.
        if (files.Count == 0) return "";
        // Each link carries the escaped order number and the file id in the path and the access
        // token as the query, built the same way as OrderUrl. The file name is only the visible
        // label.
        var lines = files.Select(f =>
            $"• {f.FileName}: {ctx.Site.Origin}/shop/download/{Uri.EscapeDataString(o.Number)}/{f.Id}?t={Uri.EscapeDataString(o.AccessToken)}");
        // Only the locale "en" gets the English heading; every other value gets the German one.
        // The lines are joined with "\n" and end with a newline, so appended text starts on its
        // own line.
        string head = locale == "en" ? "Your downloads:" : "Ihre Downloads:";
        return head + "\n" + string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// HTML-encodes the text, and null becomes an empty string, so the result is never null.
    /// </summary>
    public static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
}
