/*
 * Serves the shop's public withdrawal page and its member order picker. A GET shows the form,
 * prefilled from an order reached through ?order= and ?t=, or from the signed-in member. Every
 * POST reads all fields again and resolves the order again. The submitted action then picks the
 * step: the form with errors, a review that carries every value back in hidden fields, or, on
 * confirm, saving and mailing. SaveAsync merges identical submissions inside RepeatWindow under a
 * write lock, and SendAsync runs only for a new record, so a repeat gets the same number and no
 * second mail. Draw wraps every step in the "withdraw" template part and appends the picker
 * script, which loads the OrdersAsync fragment.
 */
using System.Text;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Widerrufsformular des Shops unter "/shop/widerrufen". Reihenfolge
/// Formular -> Pruefung -> Erklaerung. Der Eingang des Widerrufs wird dem
/// Kunden sofort per Mail bestaetigt (Inhalt, Datum, Uhrzeit); der Shop
/// bekommt eine eigene Benachrichtigung.
/// </summary>
internal static class ShopWithdrawals
{
    /// <summary>
    /// Serves as the route, the form action and the base of LinkFor; the picker fragment lives at
    /// this path plus "/orders".
    /// </summary>
    public const string Path = "/shop/widerrufen";
    /// <summary>
    /// Status values for a stored withdrawal; SaveAsync always creates records with Received.
    /// </summary>
    public const string Received = "received";
    public const string ReturnExpected = "return";
    public const string Returned = "returned";
    public const string Refunded = "refunded";
    public const string Rejected = "rejected";
    public const string Closed = "closed";
    /// <summary>
    /// All status values in one array, in this order.
    /// </summary>
    public static readonly string[] Statuses =
    [
        Received, ReturnExpected, Returned, Refunded, Rejected, Closed,
    ];
    /// <summary>
    /// These keys must equal the first argument of the matching MailSpecs entries, because
    /// SendAsync sends by key.
    /// </summary>
    public const string MailCustomer = "shop.withdrawal.received";
    public const string MailShop = "shop.admin.withdrawal";

    /// <summary>
    /// Both templates get the same value dictionary from SendAsync; each body uses only its own
    /// placeholders, so keys such as return_info or admin_url are simply not referenced by the
    /// other mail.
    /// </summary>
    public static readonly MailTemplateSpec[] MailSpecs =
    [
        new("shop.withdrawal.received", "Shop: Eingangsbestätigung Widerruf",
            "Geht sofort an den Kunden, der über „Vertrag widerrufen“ einen Widerruf erklärt hat (gesetzlich vorgeschrieben: Inhalt, Datum und Uhrzeit).",
            "Eingangsbestätigung Ihres Widerrufs {{withdrawal_number}}",
            "Hallo {{customer_name}},\r\n\r\nhiermit bestätigen wir den Eingang Ihres Widerrufs.\r\n\r\nEingegangen am: {{received_at}}\r\nVorgangsnummer: {{withdrawal_number}}\r\nBestellung: {{order_number}}\r\nWiderrufen: {{items}}\r\nName: {{customer_name}}\r\nE-Mail: {{customer_email}}\r\n{{message}}\r\n\r\n{{return_info}}\r\n\r\nMit freundlichen Grüßen\r\n{{site_name}}")
        {
            // The placeholder names listed here must match the keys SendAsync fills, or the text
            // stays unreplaced.
            Placeholders = [
                new("withdrawal_number", "Die Vorgangsnummer des Widerrufs"),
                new("received_at", "Datum und Uhrzeit des Eingangs"),
                new("order_number", "Die angegebene Bestellung"),
                new("items", "Was widerrufen wurde (Artikel oder „die gesamte Bestellung“)"),
                new("customer_name", "Name"),
                new("customer_email", "E-Mail-Adresse"),
                new("message", "Die Nachricht des Kunden (leer, wenn keine)"),
                new("return_info", "Die Hinweise zur Rücksendung aus den Einstellungen"),
                new("site_name", "Name der Website"),
            ],
        },
        new("shop.admin.withdrawal", "Shop: Neuer Widerruf (an den Shop)",
            "Geht an die Benachrichtigungsadresse des Shops, wenn ein Widerruf eingeht.",
            "Widerruf {{withdrawal_number}} zu Bestellung {{order_number}}",
            "Ein Widerruf ist eingegangen.\r\n\r\nEingegangen am: {{received_at}}\r\nBestellung: {{order_number}} {{matched}}\r\nWiderrufen: {{items}}\r\nName: {{customer_name}}\r\nE-Mail: {{customer_email}}\r\n{{message}}\r\n\r\nBearbeiten: {{admin_url}}")
        {
            Placeholders = [
                new("withdrawal_number", "Die Vorgangsnummer"),
                new("received_at", "Datum und Uhrzeit des Eingangs"),
                new("order_number", "Die angegebene Bestellung"),
                new("matched", "Ob die Bestellung gefunden wurde"),
                new("items", "Was widerrufen wurde"),
                new("customer_name", "Name"),
                new("customer_email", "E-Mail-Adresse"),
                new("message", "Die Nachricht"),
                new("admin_url", "Link in den Verwaltungsbereich"),
            ],
        },
    ];

    /// <summary>
    /// Gleicher Widerruf innerhalb dieses Zeitraums abgeschickt = ein Eingang (F5, Doppelklick).
    /// </summary>
    private static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The two _html placeholders receive markup that PageAsync and FormHtml build, already
    /// escaped; title is plain text.
    /// </summary>
    public const string PartDefault = "<h1>{{title}}</h1>\r\n{{intro_html}}\r\n{{content_html}}";

    /// <summary>
    /// Ganzzahl kulturunabhaengig, fuer Werte in Formularfeldern.
    /// </summary>
    private static string Intl(long n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Wires the page, the member-only order fragment, the footer menu entry, the template part and
    /// both mail templates into the plugin.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        // One route handles GET and POST; because antiforgery is on, every form here embeds
        // ctx.Antiforgery, and posts are limited to 20 per minute.
        b.Route(Path, PageAsync, new PublicRouteOptions { Antiforgery = true, PostsPerMinute = 20 });
        // GET-only and member-only; OrdersAsync still checks the member itself and answers 403
        // without one.
        b.Route("/shop/widerrufen/orders", OrdersAsync, new PublicRouteOptions { Methods = PluginMethod.Get, RequireMember = true });
        // The menu entry always links to Path, with its label taken from the translation key.
        b.MenuElement(new MenuElementSpec("withdraw", "shop.el.withdraw") { Help = "shop.el.withdrawHelp", Icon = "arrow-back-up", DefaultMenu = "footer" },
            (ctx, _) => Task.FromResult(new MenuEntry(ctx.T("shop.wd.button"), Path)));
        b.TemplatePart(new TemplatePartSpec("withdraw", "shop.part.withdraw", PartDefault)
        {
            Help = "shop.part.withdrawHelp",
            Placeholders = [
                new("title", "shop.ph.title", false),
                new("intro_html", "shop.ph.intro_html", true),
                new("content_html", "shop.ph.content_html", true),
            ],
        });
        // Registers every entry of MailSpecs, so a new template only needs to be added to that
        // array.
        foreach (var spec in MailSpecs) b.MailTemplate(spec);
    }

    /// <summary>
    /// Zieht die Bestellung und prueft den Zugriff: eigenes Mitgliedskonto oder passender Schluessel.
    /// Eine erratene Nummer ohne Schluessel hilft nicht.
    /// </summary>
    private static async Task<Order?> VisibleOrderAsync(
        IPluginContext ctx, ShopStore store, string number, string token, CancellationToken ct)
    {
        // An empty number gives null without a store lookup.
        if (number.Length == 0) return null;
        var order = await store.OrderByNumberAsync(number, ct);
        if (order is null) return null;
        var m = ctx.Member;
        // A member reaches their own orders without a key; guest orders with MemberId 0 can never
        // match here and need the key.
        if (m is not null && order.MemberId > 0 && order.MemberId == m.Id) return order;
        // Otherwise only a matching key opens the order; null is treated by callers exactly like
        // an unknown number, so the form falls back to free text.
        return ShopAccess.KeyMatches(order, token) ? order : null;
    }

    /// <summary>
    /// Both parts are URL-escaped, and the key is appended only when asked for and present; for
    /// example, number "A 1" with key "k" gives "/shop/widerrufen?order=A%201&amp;t=k". OrdersAsync
    /// passes false because membership already grants access.
    /// </summary>
    public static string LinkFor(Order o, bool withKey) =>
        Path + "?order=" + Uri.EscapeDataString(o.Number)
        + (withKey && o.AccessToken.Length > 0 ? "&t=" + Uri.EscapeDataString(o.AccessToken) : "");

    /// <summary>Welche Bestellungen im Auswahldialog stehen: alle, nur ohne Abgebrochene und Erstattete.</summary>
    public static bool Offered(Order o) => o.Status is not ("cancelled" or Refunded);

    /// <summary>Was der Kunde eintraegt, getrimmt und in der Laenge begrenzt.</summary>
    private static Form Read(IPluginContext ctx)
    {
        // Builds the Form for every POST, including the review step's hidden fields, so nothing is
        // kept server-side between steps.
        var r = ctx.Request;
        // The item value is split at commas. Non-numbers become 0 and are dropped together with
        // non-positive ids and duplicates, and at most 200 are kept; "5, x,5,-2,7" yields [5, 7].
        var ids = (r.Form.TryGetValue("item", out var v) ? v : "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => long.TryParse(x, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0)
            .Where(n => n > 0).Distinct().Take(200).ToList();
        // Clip cuts to n characters, and it is applied after Trim so surrounding spaces do not use
        // up the limit.
        static string Clip(string s, int n) => s.Length <= n ? s : s[..n];
        // Positional order must follow the Form record: name, email, order, token, items_text,
        // message, ids.
        return new(Clip(r.F("name").Trim(), 200), Clip(r.F("email").Trim(), 200),
            Clip(r.F("order").Trim(), 60), Clip(r.F("t").Trim(), 100),
            Clip(r.F("items_text").Trim(), 2000), Clip(r.F("message").Trim(), 2000), ids);
    }

    /// <summary>Zusammenfassung fuer Pruefung und Erklaerung. Leere Werte fallen weg.</summary>
    private static string Summary(IPluginContext ctx, string? number, DateTime? at, Form f, string what)
    {
        // Renders a definition list; Row skips empty values, so the review step without number and
        // time, and a form without a message, show no empty rows.
        var sb = new StringBuilder("<dl class=\"shop-wd-sum\">");
        // Both the translated label and the customer's value are HTML-escaped.
        void Row(string k, string v) { if (v.Length > 0) sb.Append($"<dt>{ShopHtml.E(ctx.T(k))}</dt><dd>{ShopHtml.E(v)}</dd>");
        }
        // Number and time are null in the review step and set only after saving.
        if (number is not null) Row("shop.wd.number", number);
        // Shown in local time as day.month.year hours:minutes, independent of the request culture.
        if (at is { } t) Row("shop.wd.receivedAt", Local(t).ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        Row("shop.wd.name", f.Name); Row("shop.wd.email", f.Email);
        Row("shop.wd.order", f.Order); Row("shop.wd.what", what);
        Row("shop.wd.message", f.Message);
        return sb.Append("</dl>").ToString();
    }

    /// <summary>
    /// Re-renders the entered values from f, so after errors or "edit" nothing the customer typed
    /// is lost.
    /// </summary>
    private static string FormHtml(IPluginContext ctx, Form f, Order? order, IReadOnlyList<OrderItem> items)
    {
        // The antiforgery token is required by the route options; without it the POST would be
        // rejected.
        var sb = new StringBuilder($"<form method=\"post\" action=\"{Path}\" class=\"shop-card-box shop-wd-form\">{ctx.Antiforgery}<div class=\"shop-form\">");
        sb.Append($"<div><label for=\"wd-name\">{ShopHtml.E(ctx.T("shop.wd.name"))} *</label><input type=\"text\" id=\"wd-name\" name=\"name\" value=\"{ShopHtml.E(f.Name)}\" required autocomplete=\"name\"></div>");
        sb.Append($"<div><label for=\"wd-email\">{ShopHtml.E(ctx.T("shop.wd.email"))} *</label><input type=\"email\" id=\"wd-email\" name=\"email\" value=\"{ShopHtml.E(f.Email)}\" required autocomplete=\"email\"><div class=\"shop-muted shop-small\">{ShopHtml.E(ctx.T("shop.wd.emailHelp"))}</div></div>");
        sb.Append($"<div><label for=\"wd-order\">{ShopHtml.E(ctx.T("shop.wd.order"))} *</label><div class=\"shop-wd-orderrow\">" +
            $"<input type=\"text\" id=\"wd-order\" name=\"order\" value=\"{ShopHtml.E(f.Order)}\" required placeholder=\"{ShopHtml.E(ctx.T("shop.wd.orderPh"))}\">");
        // Only members get the picker, because OrdersAsync requires one. href is the no-script
        // fallback to ?pick=1, and data-wd-pick is the fragment URL the script fetches.
        if (ctx.Member is not null)
            sb.Append($"<a class=\"shop-btn ghost\" href=\"{Path}?pick=1\" data-wd-pick=\"{Path}/orders\" "
                + $"data-title=\"{ShopHtml.E(ctx.T("shop.wd.pickTitle"))}\" data-search=\"{ShopHtml.E(ctx.T("shop.filterSearch"))}\" "
                + $"data-close=\"{ShopHtml.E(ctx.T("shop.filterClose"))}\">{ShopHtml.E(ctx.T("shop.wd.pick"))}</a>");
        sb.Append("</div></div>");
        // The key travels on as a hidden field so the next POST can resolve the order again;
        // without it a guest would lose the item checkboxes.
        if (f.Token.Length > 0) sb.Append($"<input type=\"hidden\" name=\"t\" value=\"{ShopHtml.E(f.Token)}\">");
        // Checkboxes appear only for a visible order with items, otherwise the free-text field;
        // previously ticked ids stay checked.
        if (order is not null && items.Count > 0)
        {
            sb.Append($"<fieldset class=\"shop-wd-items\"><legend>{ShopHtml.E(ctx.T("shop.wd.itemsLegend"))}</legend>" +
                $"<div class=\"shop-muted shop-small\">{ShopHtml.E(ctx.T("shop.wd.itemsHelp"))}</div>");
            // Ids are written invariantly, matching the invariant parsing in Read.
            foreach (var i in items)
                sb.Append($"<label class=\"shop-check\"><input type=\"checkbox\" name=\"item\" value=\"{Intl(i.Id)}\"{(f.ItemIds.Contains(i.Id) ? " checked" : "")}> {ShopHtml.E(i.Qty + " × " + i.DisplayTitle)}</label>");
            sb.Append("</fieldset>");
        }
        else
            sb.Append($"<div><label for=\"wd-items\">{ShopHtml.E(ctx.T("shop.wd.itemsText"))}</label>" +
                $"<textarea id=\"wd-items\" name=\"items_text\" rows=\"3\" placeholder=\"{ShopHtml.E(ctx.T("shop.wd.itemsTextPh"))}\">{ShopHtml.E(f.ItemsText)}</textarea></div>");
        sb.Append($"<div><label for=\"wd-msg\">{ShopHtml.E(ctx.T("shop.wd.message"))}</label><textarea id=\"wd-msg\" name=\"message\" rows=\"3\">{ShopHtml.E(f.Message)}</textarea></div>");
        // The first submit always asks for "review"; confirmation is only offered on the review
        // page.
        sb.Append($"<p><button class=\"shop-btn big\" type=\"submit\" name=\"action\" value=\"review\">{ShopHtml.E(ctx.T("shop.wd.next"))}</button></p></div></form>");
        // Mit ?pick=1 (ohne Dialog) ein Platzhalter, den das Skript durch die Bestellliste ersetzt.
        if (ctx.Member is not null && ctx.Request.Q("pick") == "1")
            sb.Append("<div class=\"shop-card-box\">").Append(OrdersHtmlPlaceholder).Append("</div>");
        return sb.ToString();
    }

    /// <summary>Platzhalter fuer die Bestellliste, vom Skript nachgeladen.</summary>
    private const string OrdersHtmlPlaceholder = "<p class=\"shop-muted\" data-wd-inline></p>";

    /// <summary>
    /// Die Bestellungen des Mitglieds als Fragment fuer den Auswahldialog.
    /// </summary>
    public static async Task<PluginResult> OrdersAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Guards even though the route already requires a member.
        if (ctx.Member is not { } m) return PluginResult.Status(403);
        var store = ShopStore.Public(ctx);
        // Only orders passing Offered, newest first, at most 100.
        var orders = (await store.OrdersOfMemberAsync(m.Id, ct)).Where(Offered).OrderByDescending(o => o.CreatedUtc).Take(100).ToList();
        // Without orders, the fragment is just a short note, which the script inserts like a list.
        if (orders.Count == 0) return PluginResult.Fragment("<p class=\"shop-muted\">" + ShopHtml.E(ctx.T("shop.wd.noOrders")) + "</p>");
        var sb = new StringBuilder("<div class=\"shop-wd-orders\">");
        foreach (var o in orders)
        {
            // One item query per order, so up to 100 queries per request.
            var items = await store.ItemsAsync(o.Id, ct);
            // Shows at most three titles and an ellipsis when there are more: five items give "A,
            // B, C …".
            var what = string.Join(", ", items.Take(3).Select(i => i.DisplayTitle)) + (items.Count > 3 ? " …" : "");
            // Links omit the key because ownership suffices in VisibleOrderAsync; the click opens
            // the page by GET, which prefills the form.
            sb.Append($"<a class=\"shop-wd-order\" href=\"{ShopHtml.E(LinkFor(o, false))}\">" +
                $"<strong>{ShopHtml.E(o.Number)}</strong> " +
                $"<span class=\"shop-muted\">{ShopHtml.E(Local(o.CreatedUtc).ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture))} · {ShopHtml.E(Money.Format(o.TotalCents, o.Currency, ctx.Locale))}</span>" +
                $"<span class=\"t\">{ShopHtml.E(what)}</span>" +
                $"</a>");
        }
        // The list is member-specific, so it must not be stored by any cache.
        return PluginResult.Fragment(sb.Append("</div>").ToString())
            .WithHeader("Cache-Control", "private, no-store");
    }

    /// <summary>
    /// UTC -> Ortszeit fuer Anzeige und Mail.
    /// </summary>
    internal static DateTime Local(DateTime utc) => ShopTime.Local(utc);

    /// <summary>
    /// Carries the trimmed, clipped input through every step; all strings are non-null and empty
    /// means "not given".
    /// </summary>
    private sealed record Form(string Name, string Email, string Order, string Token, string ItemsText,
        string Message, IReadOnlyList<long> ItemIds);

    /// <summary>Speichert den Widerruf; ein gleicher innerhalb von RepeatWindow zaehlt nicht neu.</summary>
    private static async Task<(string Number, DateTime Created, bool IsNew)> SaveAsync(
        IPluginContext ctx, Form f, Order? order, IReadOnlyList<OrderItem> chosen, string what, CancellationToken ct)
    {
        // One timestamp serves as creation time, window start and returned time.
        var now = DateTime.UtcNow;
        // Stores the chosen items as JSON objects with id, title and quantity.
        var items = new System.Text.Json.Nodes.JsonArray([.. chosen.Select(i =>
            (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject { ["id"] = i.Id, ["title"] = i.DisplayTitle, ["qty"] = i.Qty })]);
        // OrderId is 0 for an unknown or inaccessible order and MemberId 0 for guests. ItemsText
        // is kept only when no items were chosen, matching how "what" is derived.
        var w = new Withdrawal
        {
            OrderId = order?.Id ?? 0, OrderNumber = f.Order, MemberId = ctx.Member?.Id ?? 0,
            Name = f.Name, Email = f.Email, ItemsJson = items.ToJsonString(),
            ItemsText = chosen.Count > 0 ? "" : f.ItemsText, What = what, Message = f.Message,
            Status = Received, CreatedUtc = now,
        };
        // The duplicate check and the insert run in one transaction so they cannot interleave with
        // another submission.
        var (id, created, isNew) = await ctx.Data.InTransactionAsync(async d =>
        {
            var s = new ShopStore(d);
            // Takes the write lock before reading, so two identical submissions arriving together
            // cannot both find no duplicate and both insert.
            await s.LockForWriteAsync(ct);
            // Candidates are withdrawals with the same email and order number created since now
            // minus ten minutes.
            var recent = await s.RecentWithdrawalsAsync(w.Email, w.OrderNumber, now - RepeatWindow, ct);
            // Every compared field must be equal; a changed message or item choice counts as a new
            // withdrawal. The chosen items are compared through What.
            var dup = recent.FirstOrDefault(x => x.OrderId == w.OrderId && x.MemberId == w.MemberId
                && x.Name == w.Name && x.What == w.What && x.ItemsText == w.ItemsText && x.Message == w.Message);
            // A duplicate returns its own id and original time, so the customer sees the first
            // receipt data again with isNew false.
            return dup is not null ? (dup.Id, dup.CreatedUtc, false) : (await s.AddWithdrawalAsync(w, ct), now, true);
        }, ct);
        // The number derives from id and creation time, so a repeat shows the same number as the
        // first submission.
        var number = Withdrawal.NumberOf(id, created);
        // The order history gets an entry only for a new record with a found order, marked as
        // coming from a guest or a customer.
        if (isNew && order is not null)
            await new ShopStore(ctx.Data).AddEventAsync(order.Id, "withdrawal",
                "Widerruf erklärt (" + number + "): " + what, ctx.Member is null ? "guest" : "customer");
        return (number, created, isNew);
    }

    /// <summary>
    /// Eingang an den Kunden bestaetigen (Inhalt, Datum und Uhrzeit des Widerrufs) und im Vorgang vermerken.
    /// Eigene Mail, nicht die an den Shop.
    /// </summary>
    private static async Task SendAsync(IPluginContext ctx, ShopConfig cfg, Form f, Order? order,
        string number, DateTime at, string what, CancellationToken ct)
    {
        // One dictionary feeds both mails; each template picks its keys.
        var values = new Dictionary<string, string>
        {
            ["withdrawal_number"] = number,
            ["received_at"] = ctx.T("shop.wd.atTime", Local(at).ToString("dd.MM.yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture)),
            ["order_number"] = f.Order, ["items"] = what,
            ["customer_name"] = f.Name, ["customer_email"] = f.Email,
            ["message"] = f.Message.Length > 0 ? ctx.T("shop.wd.message") + ": " + f.Message : "",
            ["return_info"] = ReturnInfo(ctx, cfg), ["site_name"] = ctx.Site.Name,
            ["matched"] = order is null ? ctx.T("shop.wd.unmatched") : "",
            ["admin_url"] = ctx.Site.Origin + "/admin/p/shop/withdrawals",
        };
        // A failed receipt is logged, not thrown, so the confirmation page still appears.
        var r = await ctx.Mail.SendAsync(MailCustomer, [f.Email], values, ct: ct);
        if (!r.Ok) ctx.Log($"Widerruf {number}: Eingangsbestätigung an {f.Email} nicht gesendet – {r.Error}");
        // Records the mail outcome, with the error text, in the order's history when the order is
        // known.
        if (order is not null) await new ShopStore(ctx.Data).AddEventAsync(order.Id, r.Ok ? "mail" : "mail-failed",
            r.Ok ? "Eingangsbestätigung Widerruf an " + f.Email + " gesendet" : "Eingangsbestätigung Widerruf an " + f.Email + " fehlgeschlagen – " + r.Error, "system", ct: ct);
        // An den Shop nur, wenn eine Adresse steht.
        if (cfg.NotifyEmail.Length > 0)
            await ctx.Mail.SendAsync(MailShop, [cfg.NotifyEmail], values, replyTo: f.Email, ct: ct);
    }

    /// <summary>Hinweise zur Ruecksendung aus den Einstellungen, sonst Standardtext mit Adresse.</summary>
    internal static string ReturnInfo(IPluginContext ctx, ShopConfig cfg)
    {
        // A configured return notice replaces the default text entirely.
        if (cfg.ReturnInfo.Length > 0) return cfg.ReturnInfo;
        // Falls back from the return address to seller name and seller address, skipping empty
        // ones; with only a name set, the name alone is used.
        var address = cfg.ReturnAddress.Length > 0 ? cfg.ReturnAddress
            : string.Join("\n", new[] { cfg.SellerName, cfg.SellerAddress }.Where(s => s.Length > 0));
        // The address follows after a blank line, and only when there is one.
        return ctx.T("shop.wd.returnDefault") + (address.Length > 0 ? "\n\n" + address : "");
    }

    public static async Task<PluginResult> PageAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Settings are read per request.
        var cfg = ShopConfig.From(ctx.Settings);
        var store = ShopStore.Public(ctx);
        var title = ctx.T("shop.wd.title");
        // The intro comes from settings, else from the translation, split into paragraphs by
        // RichOrText.
        var intro = "<div class=\"shop-wd-intro\">"
            + ShopWithdrawals.RichOrText(cfg.WithdrawIntro.Length > 0 ? cfg.WithdrawIntro : ctx.T("shop.wd.intro")) + "</div>";
        var inner = new StringBuilder();
        // Every POST starts from the submitted fields alone; the GET branch follows.
        if (ctx.Request.IsPost)
        {
            var f = Read(ctx);
            // The order is resolved again on every step from the number and key field.
            var order = await VisibleOrderAsync(ctx, store, f.Order, f.Token, ct);
            var items = order is null ? new List<OrderItem>() : (await store.ItemsAsync(order.Id, ct)).ToList();
            // Ids that are not items of the resolved order are dropped, so an unknown order always
            // yields no chosen items.
            var chosen = items.Where(i => f.ItemIds.Contains(i.Id)).ToList();
            var errors = new List<string>();
            if (f.Name.Length == 0) errors.Add(ctx.T("shop.wd.errName"));
            // The email rule is shared with the shop's order validation.
            if (!ShopOrdersValidation.ValidEmail(f.Email)) errors.Add(ctx.T("shop.err.email"));
            if (f.Order.Length == 0) errors.Add(ctx.T("shop.wd.errOrder"));
            // The order of fallbacks is chosen items such as "2 × Shirt, 1 × Cap", then the free
            // text, then the translated whole order.
            var what = chosen.Count > 0 ? string.Join(", ", chosen.Select(i => $"{i.Qty} × {i.DisplayTitle}"))
                : f.ItemsText.Length > 0 ? f.ItemsText : ctx.T("shop.wd.whole");
            // Confirm saves only when the values are still valid; with errors it falls through to
            // the form.
            if (errors.Count == 0 && ctx.Request.Action == "confirm")
            {
                var (number, at, isNew) = await SaveAsync(ctx, f, order, chosen, what, ct);
                // Mails go out only for a new record. CancellationToken.None lets the receipt
                // finish even if the request is cancelled after saving.
                if (isNew) await SendAsync(ctx, cfg, f, order, number, at, what, CancellationToken.None);
                // Confirms the date, time and address of the receipt on the page as well.
                inner.Append($"<div class=\"shop-card-box shop-wd-done\"><h2>{ShopHtml.E(ctx.T("shop.wd.doneTitle"))}</h2>" +
                    $"<p>{ShopHtml.E(ctx.T("shop.wd.done", Local(at).ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture), Local(at).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), f.Email))}</p>");
                inner.Append(Summary(ctx, number, at, f, what));
                inner.Append($"<h3>{ShopHtml.E(ctx.T("shop.wd.returnTitle"))}</h3><div class=\"shop-pre\">{ShopHtml.E(ReturnInfo(ctx, cfg))}</div></div>");
                // The done page is drawn without the intro.
                return await Draw(ctx, cfg, title, "", inner.ToString());
            }
            // Review shows the summary and carries all values in hidden fields; the buttons post
            // either "confirm" or "edit".
            if (errors.Count == 0 && ctx.Request.Action == "review")
            {
                inner.Append($"<form method=\"post\" action=\"{Path}\" class=\"shop-card-box shop-wd-review\">{ctx.Antiforgery}" +
                    $"<h2>{ShopHtml.E(ctx.T("shop.wd.reviewTitle"))}</h2>");
                inner.Append(Summary(ctx, null, null, f, what));
                inner.Append(Hidden(f));
                inner.Append($"<p class=\"shop-wd-actions\"><button class=\"shop-btn big\" type=\"submit\" name=\"action\" value=\"confirm\">{ShopHtml.E(ctx.T("shop.wd.confirm"))}</button> " +
                    $"<button class=\"shop-btn ghost\" type=\"submit\" name=\"action\" value=\"edit\">{ShopHtml.E(ctx.T("shop.wd.back"))}</button></p></form>");
                return await Draw(ctx, cfg, title, intro, inner.ToString());
            }
            // "Edit" returns to the form without error alerts. Any other action with errors,
            // including a failed review, lists them.
            if (errors.Count > 0 && ctx.Request.Action != "edit")
                inner.Append(string.Concat(errors.Select(e => ShopHtml.Alert(e, "error"))));
            // The form falls back to the free-text field when no order was resolved.
            inner.Append(FormHtml(ctx, f, order, items));
            return await Draw(ctx, cfg, title, intro, inner.ToString());
        }
        string? Q(string k) => ctx.Request.Q(k);
        // On GET, the order and key come from the query, trimmed.
        var presetOrder = await VisibleOrderAsync(ctx, store, (Q("order") ?? "").Trim(), (Q("t") ?? "").Trim(), ct);
        // Name and email come from the order, else from the member, else stay empty. The key is
        // kept only when it actually opened the order.
        var preset = new Form(presetOrder?.Name ?? ctx.Member?.DisplayName ?? "",
            presetOrder?.Email ?? ctx.Member?.Email ?? "", presetOrder?.Number ?? "",
            presetOrder is null ? "" : (Q("t") ?? "").Trim(), "", "", []);
        // Items are loaded for the checkboxes only when the order is visible.
        var items2 = presetOrder is null ? new List<OrderItem>() : (await store.ItemsAsync(presetOrder.Id, ct)).ToList();
        inner.Append(FormHtml(ctx, preset, presetOrder, items2));
        return await Draw(ctx, cfg, title, intro, inner.ToString());
    }

    private static async Task<PluginResult> Draw(IPluginContext ctx, ShopConfig cfg, string title, string intro, string content)
    {
        // The part markup is configurable; PartDefault is the fallback.
        var part = ctx.RenderPart("withdraw", new Dictionary<string, string>
        {
            ["title"] = title, ["intro_html"] = intro, ["content_html"] = content,
        });
        // The picker script is appended on every step; it does nothing without a picker link.
        var html = "<div class=\"shop shop-wd\">" + part + "</div>" + PickerScript;
        // A key in the query marks a visit through a key link.
        var withKey = ctx.Request.Q("t")?.Length > 0;  // der Kunde kam ueber den Link mit dem Schluessel: nicht weitertragen
        // The last argument is set for every POST and for key links.
        var result = await ShopHtml.PageAsync(ctx, cfg, title, html, ctx.T("shop.wd.description"),
            200, ctx.Request.IsPost || withKey);
        // no-referrer keeps the key in the URL from being sent onward, and noindex keeps such
        // pages out of search indexes.
        return withKey ? result.WithHeader("Referrer-Policy", "no-referrer").WithHeader("X-Robots-Tag", "noindex") : result;
    }

    /// <summary>Freitext einer Einstellung: Absaetze je Leerzeile.</summary>
    private static string RichOrText(string s) => string.Concat(s.Replace("\r", "").Split("\n\n")
        .Select(p => "<p>" + ShopHtml.E(p.Trim()).Replace("\n", "<br>") + "</p>"));

    /// <summary>
    /// Writes every non-empty field back as hidden inputs, so the confirm POST rebuilds the same
    /// Form through Read; empty fields are omitted, since Read treats a missing field as empty.
    /// </summary>
    private static string Hidden(Form f)
    {
        var sb = new StringBuilder();
        // Values are escaped; names are fixed literals.
        void H(string n, string v) { if (v.Length > 0) sb.Append($"<input type=\"hidden\" name=\"{n}\" value=\"{ShopHtml.E(v)}\">"); }
        H("name", f.Name); H("email", f.Email); H("order", f.Order); H("t", f.Token);
        H("items_text", f.ItemsText); H("message", f.Message);
        // Each id becomes its own "item" field, like the checkboxes.
        foreach (var i in f.ItemIds) H("item", Intl(i));
        return sb.ToString();
    }

    /// <summary>
    /// Auswahldialog: laedt die Bestellliste nach und filtert sie nach der Eingabe.
    /// Ohne Dialog-Unterstuetzung fuehrt der Link zu ?pick=1, wo der Platzhalter gefuellt wird.
    /// </summary>
    private const string PickerScript = "<script>(function(){var a=document.querySelector('[data-wd-pick]');if(!a)return;\r\n" +
        "if(window.fetch&&window.HTMLDialogElement)a.addEventListener('click',function(e){e.preventDefault();var d=document.createElement('dialog');d.className='shop-fdialog';\r\n" +
        "d.innerHTML='<div class=\"hd\"><strong></strong><button type=\"button\" class=\"x\">×</button></div><input type=\"search\" class=\"q\"><div class=\"body\"><p class=\"shop-muted\">…</p></div>';\r\n" +
        "d.querySelector('strong').textContent=a.getAttribute('data-title')||'';var x=d.querySelector('.x');x.setAttribute('aria-label',a.getAttribute('data-close')||'');\r\n" +
        "var q=d.querySelector('.q');q.placeholder=a.getAttribute('data-search')||'';q.setAttribute('aria-label',q.placeholder);var body=d.querySelector('.body');\r\n" +
        "document.body.appendChild(d);d.showModal();d.addEventListener('close',function(){d.remove()});x.addEventListener('click',function(){d.close()});\r\n" +
        "d.addEventListener('click',function(ev){if(ev.target===d)d.close()});\r\n" +
        "fetch(a.getAttribute('data-wd-pick'),{credentials:'same-origin'}).then(function(r){if(!r.ok)throw 0;return r.text()}).then(function(h){body.innerHTML=h;q.focus()}).catch(function(){location.href=a.href});\r\n" +
        "q.addEventListener('input',function(){var v=q.value.trim().toLowerCase();Array.prototype.forEach.call(body.querySelectorAll('.shop-wd-order'),function(o){o.style.display=!v||o.textContent.toLowerCase().indexOf(v)>=0?'':'none'})});\r\n" +
        "});\r\n" +
        "var inl=document.querySelector('[data-wd-inline]');if(inl&&window.fetch)fetch(a.getAttribute('data-wd-pick'),{credentials:'same-origin'}).then(function(r){return r.ok?r.text():''}).then(function(h){inl.outerHTML=h});\r\n})();</script>";
}
