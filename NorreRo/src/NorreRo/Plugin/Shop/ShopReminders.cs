/*
 * Runs a one-time reminder for a cart the customer left without ordering. BoxHtml renders the
 * cart's sign-up form, where a shopper either asks for the reminder or switches it off. A
 * scheduled job calls RunAsync, which takes carts whose reminder is due and which are younger than
 * MaxAge. Each cart is marked as reminded before anything else, then skipped if there is a later
 * order or nothing left to price. Otherwise the Spec template is filled and sent, either through a
 * test hook held in AppContext or through the plugin mail service. The mail's restore link carries
 * the cart's RestoreKey, which FindForRestoreAsync accepts only as 48 hex digits.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace NorreRo.Plugin.Shop;

/// <summary>Merkzettel, Erinnerung an den vergessenen Warenkorb und der Versanddienst dazu.</summary>
internal static class ShopReminders
{
    /// <summary>
    /// The same key names the template in Spec and is passed to ctx.Mail.SendAsync, so the two must
    /// stay in step.
    /// </summary>
    public const string MailKey = "shop.cart.reminder";
    /// <summary>Begrenzung je Durchlauf – Mails sollen nicht auf einmal rausfliegen und der Job bleibt kurz.</summary>
    public const int PerRun = 25;
    /// <summary>Carts, die länger liegen, bekommen keine Erinnerung mehr (und der Job fasst sie nicht mehr an).</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);
    /// <summary>
    /// The name "items" must match the {{#items}} block in Spec's body and the dictionary key
    /// RunAsync fills.
    /// </summary>
    private static readonly MailLoop ItemsLoop = new("items", "Einmal je Artikel im Warenkorb",
        [new MailPlaceholder("title", "Name des Artikels (mit Variante)"),
         new MailPlaceholder("qty", "Menge"),
         new MailPlaceholder("line", "Zeilensumme")]);

    /// <summary>
    /// The body uses site_name, total, restore_url and the items loop, and RunAsync supplies
    /// exactly these keys.
    /// </summary>
    public static MailTemplateSpec Spec { get; } = new MailTemplateSpec(
        MailKey,
        "Shop: Erinnerung an den Warenkorb",
        "Geht einmal an Kunden, die sich im Warenkorb eine Erinnerung gewünscht haben und nicht bestellt haben.",
        "Sie haben etwas im Warenkorb vergessen – {{site_name}}",
        "Hallo,\r\n\r\nSie haben sich im Warenkorb von {{site_name}} eine Erinnerung gewünscht. Das liegt noch darin:\r\n\r\n{{#items}}{{qty}} × {{title}}  –  {{line}}\r\n{{/items}}\r\nWarenwert: {{total}}\r\n\r\nHier geht es mit Ihrem Warenkorb weiter:\r\n{{restore_url}}\r\n\r\nDas ist die einzige Erinnerung; wir schreiben Ihnen deswegen nicht noch einmal.\r\n\r\nMit freundlichen Grüßen\r\n{{site_name}}")
    { Placeholders = [
        new MailPlaceholder("site_name", "Name der Website"),
        new MailPlaceholder("total", "Warenwert des Warenkorbs"),
        new MailPlaceholder("restore_url", "Link, der den Warenkorb wieder öffnet")],
      Loops = [ItemsLoop] };

    /// <summary>Test-Schalter (AppContext): bekommt Empfänger und Platzhalter statt des echten Mailversands.</summary>
    internal static Func<string, IReadOnlyDictionary<string, string>, IReadOnlyList<IReadOnlyDictionary<string, string>>, Task<MailResult>>? MailSender
    {
        // AppContext data is shared by the whole process. A missing value or one of another type
        // gives null through "as", and then real mail is sent.
        get => AppContext.GetData("NorreRo.Plugin.Shop.ReminderMail") as Func<string, IReadOnlyDictionary<string, string>, IReadOnlyList<IReadOnlyDictionary<string, string>>, Task<MailResult>>;
        set => AppContext.SetData("NorreRo.Plugin.Shop.ReminderMail", value);
    }

    /// <summary>Sehr grobe E-Mail-Form-Prüfung – nur gegen Tippfehler, nicht gegen Missbrauch.</summary>
    public static bool ValidEmail(string email)
    {
        // The 200-character limit matches the form's maxlength. Exactly one '@' is required.
        if (email is not { Length: >= 5 and <= 200 } || email.Any(char.IsWhiteSpace) || email.Count(c => c == '@') != 1) return false;
        var at = email.IndexOf('@');
        return at > 0 && email.IndexOf('.', at) > at + 1 && !email.EndsWith('.') && !email.Contains(',') && !email.Contains(';');
    }

    /// <summary>Wann ein Warenkorb "ans Vergessen" erinnert werden kann.</summary>
    public static DateTime DueAt(DateTime updatedUtc, ShopConfig cfg) => updatedUtc.AddHours(cfg.RemindHours);

    /// <summary>Schickt im Job die überfälligen Erinnerungen raus und gibt zurück, wie viele davon Erfolg hatten
    /// (fehlgeschlagene Mails landen mit Fehlergrund im Log).</summary>
    public static async Task<int> RunAsync(IPluginContext ctx, ShopConfig cfg, ShopStore store, DateTime nowUtc, CancellationToken ct)
    {
        // When reminders are off, the store is not queried and nothing is marked.
        if (!cfg.RemindEnabled) return 0;
        var sent = 0;
        // The due cutoff mirrors DueAt. With RemindHours 24 and the job at 10:00, the cutoff is
        // 10:00 the day before.
        foreach (var cart in await store.CartsDueForReminderAsync(nowUtc.AddHours(-cfg.RemindHours), nowUtc - MaxAge, PerRun, ct))
        {
            await store.MarkCartRemindedAsync(cart.Id, ct);                          // vor dem Senden – lieber einmal zu wenig als zweimal
            // Only orders from the cart's address placed after the cart's last update count.
            // Skipped carts stay marked and do not come back.
            if (await store.HasOrderSinceAsync(cart.Email, cart.UpdatedUtc, ct)) continue;   // schon bestellt
            var priced = await ShopOrders.PriceAsync(store, cart.Lines, cfg, ctx, ct);
            if (priced.Lines.Count == 0) continue;                                   // leer / nicht mehr lieferbar
            // restore_url appends RestoreKey as is. FindForRestoreAsync later accepts it only in
            // the 48-hex-digit form.
            var vars = new Dictionary<string, string> {
                ["site_name"] = ctx.Site.Name,
                ["total"] = Money.Format(priced.SubtotalCents, cfg.Currency, ctx.Locale),
                ["restore_url"] = ctx.Site.Origin + "/shop/cart?restore=" + cart.RestoreKey,
            };
            var items = priced.Lines.Select(l => (IReadOnlyDictionary<string, string>)new Dictionary<string, string> {
                // The quantity uses invariant digits, while money amounts follow ctx.Locale and
                // cfg.Currency.
                ["title"] = l.DisplayTitle, ["qty"] = l.Qty.ToString(CultureInfo.InvariantCulture),
                ["line"] = Money.Format(l.LineCents, cfg.Currency, ctx.Locale) }).ToList();
            // The test hook gets the recipient, vars and items, but not MailKey or the
            // cancellation token.
            var r = MailSender is { } t
                ? await t(cart.Email, vars, items)
                : await ctx.Mail.SendAsync(MailKey, [cart.Email], vars, new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, string>>> { ["items"] = items }, null, ct);
            // A failed mail is logged and not counted. It is not retried, because the cart was
            // already marked.
            if (r.Ok) sent++;
            else ctx.Log("Warenkorb-Erinnerung an " + cart.Email + ": " + r.Error);
        }
        return sent;
    }

    /// <summary>„Für später merken“ – der Warenkorb bekommt die Merkzettel-Form, mit der Bitte, eine Adresse anzugeben.</summary>
    public static string BoxHtml(IPluginContext ctx, ShopConfig cfg, ShopStore.CartRow cart)
    {
        // Returns an empty string, so the cart page shows no form.
        if (!cfg.RemindEnabled || cart is null) return "";
        // ctx.Antiforgery is appended without encoding, unlike the texts passed through Arp.
        var html = new StringBuilder("<form method=\"post\" action=\"/shop/cart\" class=\"shop-remind\">").Append(ctx.Antiforgery);
        // An active reminder with a stored address shows the remind-off button. Every other case
        // shows the sign-up form.
        if (cart.Remind && cart.Email.Length > 0)
            html.Append($"<input type=\"hidden\" name=\"action\" value=\"remind-off\"><p class=\"shop-small\"><span class=\"shop-badge ok\">{Arp(ctx.T("shop.rem.on"))}</span> {Arp(ctx.T("shop.rem.onText", cart.Email))}</p>"
                      + $"<button class=\"shop-linkbtn\" type=\"submit\">{Arp(ctx.T("shop.rem.off"))}</button>");
        else
        {
            // The cart's stored address wins over the signed-in member's, and the field is left
            // empty when neither exists.
            var prefill = cart.Email.Length > 0 ? cart.Email : (ctx.Member?.Email ?? "");
            html.Append($"<input type=\"hidden\" name=\"action\" value=\"remind\"><label for=\"shop-remind-mail\" class=\"shop-small\"><strong>{Arp(ctx.T("shop.rem.title"))}</strong></label>"
                      + $"<div class=\"shop-remind-row\"><input id=\"shop-remind-mail\" type=\"email\" name=\"email\" value=\"{Arp(prefill)}\" maxlength=\"200\" autocomplete=\"email\" placeholder=\"{Arp(ctx.T("shop.rem.placeholder"))}\" required>"
                      + $"<button class=\"shop-btn ghost\" type=\"submit\">{Arp(ctx.T("shop.rem.button"))}</button></div>"
                      + $"<p class=\"shop-small shop-muted\">{Arp(ctx.T("shop.rem.privacy", cfg.RemindHours))}</p>");
        }
        return html.Append("</form>").ToString();
    }

    /// <summary>Sucht den Warenkorb zu ?restore=…; gültig ist nur der 48-stellige Hex-Schlüssel aus der Mail.</summary>
    public static async Task<ShopStore.CartRow?> FindForRestoreAsync(ShopStore store, string key, CancellationToken ct)
        => key.Length == 48 && key.All(Uri.IsHexDigit)
            ? await store.CartByRestoreKeyAsync(key.ToLowerInvariant(), ct) : null;

    /// <summary>
    /// Null becomes an empty string before encoding, so optional texts never print as "null".
    /// </summary>
    internal static string Arp(string? s) => WebUtility.HtmlEncode(s ?? "");
}
