/*
 * Renders the signed-in member's account pages (overview, orders, saved addresses, profile) as
 * HTML and builds their data export. Each public page method reads the member from the context,
 * loads data through a ShopStore over ctx.Data, builds its content with a StringBuilder and passes
 * it to ShellAsync. ShellAsync adds the member's name, avatar initials, section nav and sign-out
 * form, then hands the page to ShopPageHost with noindex set. Address and profile changes are
 * handled in the same method that renders the page: a successful change answers with a redirect
 * back to the page, and a failed one renders the page again with an alert. ExportAsync assembles a
 * JSON tree from the store, and ExportDownloadAsync serializes it into a file download.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NorreRo.Plugin;
using NorreRo.Plugin.Buffered;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// The member area: dashboard, the member's orders, their saved addresses and their profile. All of
/// it is tied to the logged-in member and renders inside the shop's own page frame.
/// </summary>
internal static class ShopAccount
{
    // -- Shared shell ------------------------------------------------------------------------

    private static string Csrf(IPluginContext ctx) => ctx.Antiforgery;

    /// <summary>Icons for the account nav: stroked outlines with round caps and joins.</summary>
    private static string Icon(string name)
    {
        // A name outside the switch gets an empty body, so the caller still receives a valid but
        // blank svg element instead of an exception.
        string body = name switch
        {
            "home" => "<path d=\"M5 12H3l9-9 9 9h-2\"/><path d=\"M5 12v7a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2v-7\"/><path d=\"M9 21v-6a2 2 0 0 1 2-2h2a2 2 0 0 1 2 2v6\"/>",
            "package" => "<path d=\"M12 3l8 4.5v9L12 21l-8-4.5v-9L12 3\"/><path d=\"M12 12l8-4.5\"/><path d=\"M12 12v9\"/><path d=\"M12 12L4 7.5\"/>",
            "pin" => "<circle cx=\"12\" cy=\"11\" r=\"3\"/><path d=\"M17.657 16.657l-4.243 4.243a2 2 0 0 1-2.827 0l-4.244-4.243a8 8 0 1 1 11.314 0z\"/>",
            "user" => "<circle cx=\"12\" cy=\"7\" r=\"4\"/><path d=\"M6 21v-2a4 4 0 0 1 4-4h4a4 4 0 0 1 4 4v2\"/>",
            "out" => "<path d=\"M14 8V6a2 2 0 0 0-2-2H5a2 2 0 0 0-2 2v12a2 2 0 0 0 2 2h7a2 2 0 0 0 2-2v-2\"/><path d=\"M9 12h12l-3-3\"/><path d=\"m18 15 3-3\"/>",
            "truck" => "<circle cx=\"7\" cy=\"17\" r=\"2\"/><circle cx=\"17\" cy=\"17\" r=\"2\"/><path d=\"M5 17H3V6a1 1 0 0 1 1-1h9v12m-4 0h6m4 0h2v-6h-8m0-5h5l3 5\"/>",
            "file" => "<path d=\"M14 3v4a1 1 0 0 0 1 1h4\"/><path d=\"M17 21H7a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h7l5 5v11a2 2 0 0 1-2 2z\"/><path d=\"M9 13h6\"/><path d=\"M9 17h6\"/>",
            "bag" => "<path d=\"M6.331 8H17.67a2 2 0 0 1 1.977 2.304l-1.255 8.152A3 3 0 0 1 15.426 21H8.574a3 3 0 0 1-2.965-2.544l-1.255-8.152A2 2 0 0 1 6.331 8z\"/><path d=\"M9 11V6a3 3 0 0 1 6 0v5\"/>",
            _ => ""
        };
        // The stroke is currentColor, so each icon takes the text colour of the link or button it
        // sits in. aria-hidden leaves the label text beside it as the only thing screen readers
        // announce.
        return "<svg class=\"ico\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">" + body + "</svg>";
    }

    /// <summary>Two letters for the avatar: the first letters of the first and last name parts, the start of a single part, or the first letter of the email.</summary>
    internal static string Initials(string name, string email)
    {
        // Splitting also on dot and at-sign lets a username shaped like an e-mail address still
        // yield parts. RemoveEmptyEntries guarantees every part has at least one character, so the
        // [0] indexing below cannot fail.
        string[] parts = (name ?? "").Split(new[] { ' ', '-', '.', '@' }, StringSplitOptions.RemoveEmptyEntries);
        // Example: "ab.cd ef" gives parts ab, cd, ef and the initials "ae"; a single part "xyz"
        // gives "xy", and "q" gives "q". With no parts the e-mail's first letter is used, and "?"
        // is used when the e-mail is empty too.
        string initials = parts.Length >= 2
            ? parts[0][0] + "" + parts[parts.Length - 1][0]
            : parts.Length == 1 ? parts[0][..Math.Min(2, parts[0].Length)] : email.Length > 0 ? email[..1] : "?";
        // ToUpperInvariant keeps the avatar letters the same whatever the server culture is.
        return initials.ToUpperInvariant();
    }

    /// <summary>
    /// Lets other code render the same account menu with a chosen item marked, without going
    /// through ShellAsync.
    /// </summary>
    internal static string NavFor(IPluginContext ctx, string current) => Nav(ctx, current);

    private static string Nav(IPluginContext ctx, string current)
    {
        // Only the item whose key equals current gets class "on" and aria-current="page". A
        // current that matches no key, such as an empty string, leaves every item unmarked.
        string item(string key, string href, string icon, string label) =>
            $"<a href=\"{href}\"{(key == current ? " class=\"on\" aria-current=\"page\"" : "")}>{Icon(icon)}<span>{ShopHtml.E(label)}</span></a>";
        // Labels come from translations and are escaped with ShopHtml.E. The hrefs are fixed
        // paths, so they are inserted as they are.
        return "<nav class=\"shop-accnav\" aria-label=\"" + ShopHtml.E(ctx.T("shop.acc.navLabel")) + "\">"
            + item("home", "/konto", "home", ctx.T("shop.acc.overview"))
            + item("orders", "/konto/bestellungen", "package", ctx.T("shop.myOrders"))
            + item("addresses", "/konto/adressen", "pin", ctx.T("shop.acc.addresses"))
            + item("profile", "/konto/profil", "user", ctx.T("shop.acc.profile"))
            + "</nav>";
    }

    /// <summary>
    /// Runs one account page: the member copy the template expects, the shop's own page frame and noindex
    /// (a member's orders are nobody's landing page).
    /// </summary>
    private static async Task<PluginResult> ShellAsync(IPluginContext ctx, ShopConfig cfg, string section,
        string heading, string pageTitle, string content)
    {
        PluginMember member = ctx.Member;
        // Members without a display name are shown by their username, both in the header and in
        // the initials.
        string name = string.IsNullOrWhiteSpace(member.DisplayName) ? member.Username : member.DisplayName;
        // Sign-out is a POST form that carries the antiforgery field, not a plain link. Its hidden
        // returnUrl sends the member back to /shop afterwards.
        string signout = $"<form method=\"post\" action=\"/anmelden?handler=Logout\" class=\"shop-accout\">{Csrf(ctx)}"
            + $"<input type=\"hidden\" name=\"returnUrl\" value=\"/shop\"><button type=\"submit\">{Icon("out")}<span>{ShopHtml.E(ctx.T("shop.acc.signOut"))}</span></button></form>";
        string initials = Initials(name, member.Email);
        // The same dictionary goes to the "account" template render and to the PageView. The
        // *_html entries hold ready-made markup, so anything a caller puts into content must
        // already be escaped by that caller.
        Dictionary<string, string> vars = new()
        {
            ["title"] = heading,
            ["section"] = section,
            ["name"] = name,
            ["email"] = member.Email,
            ["initials"] = initials,
            ["profile_html"] = $"<div class=\"shop-accwho\"><span class=\"avatar\" aria-hidden=\"true\">{ShopHtml.E(initials)}</span><div><strong>{ShopHtml.E(name)}</strong><span class=\"mail\">{ShopHtml.E(member.Email)}</span></div></div>",
            ["nav_html"] = Nav(ctx, section),
            ["signout_html"] = signout,
            ["content_html"] = content
        };
        // NoIndex is set on every account page, because they all pass through here.
        PageView view = new PageView(null, pageTitle, null, vars, ctx.RenderPart("account", vars)) { NoIndex = true };
        return await ShopPageHost.RunAsync(ctx, "account", view);
    }

    private static async Task<(long Id, string Email)> WhoAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The e-mail comes from the stored account when one is found. Otherwise it falls back to
        // the session member's e-mail, so a missing account row still yields an address to
        // display.
        MemberAccount? account = await ctx.Members.FindAsync(ctx.Member.Id, ct);
        return (ctx.Member.Id, account?.Email ?? ctx.Member.Email);
    }

    /// <summary>
    /// The time is converted with ShopTime.Local first and then written as two-digit day, two-digit
    /// month and four-digit year, separated by dots. The invariant culture keeps that pattern fixed
    /// whatever the request locale is.
    /// </summary>
    private static string Day(DateTime d) => ShopTime.Local(d).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>An empty order list: the area exists, it just has nothing in it yet.</summary>
    private static string EmptyOrders(IPluginContext ctx) => $"<div class=\"shop-accempty\">{Icon("bag")}<h2>{ShopHtml.E(ctx.T("shop.acc.emptyTitle"))}</h2><p class=\"shop-muted\">{ShopHtml.E(ctx.T("shop.acc.emptyText"))}</p><a class=\"shop-btn\" href=\"/shop\">{ShopHtml.E(ctx.T("shop.continue"))}</a></div>";

    // -- Dashboard ---------------------------------------------------------------------------

    /// <summary>
    /// The dashboard: where things stand right now (or that they stand nowhere yet), the last orders,
    /// the address they're sent to and where to change the login.
    /// </summary>
    public static async Task<PluginResult> HomeAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Shop settings are parsed per request, so a settings change applies from the next page
        // view on.
        ShopConfig cfg = ShopConfig.From(ctx.Settings);
        ShopStore store = new ShopStore(ctx.Data);
        (long memberId, string email) = await WhoAsync(ctx, ct);
        (IReadOnlyList<Order> recent, long total) = await store.OrdersAsync(null, null, memberId, 0, 3, ct);
        // With no orders at all the extra count query is skipped. Otherwise only orders in
        // awaiting_payment, paid or shipped count as open; cancelled, refunded and every other
        // status are left out.
        long open = total == 0 ? 0 : await ctx.Data.Table("orders").CountAsync(DataQuery.Everything.Eq("member_id", memberId)
            .Where("status", DataOp.In, new List<string> { "awaiting_payment", "paid", "shipped" }), ct);
        StringBuilder sb = new StringBuilder();
        sb.Append("<div class=\"shop-stats\">"
            + $"<div><span class=\"n\">{total}</span><span class=\"l\">{ShopHtml.E(ctx.T("shop.acc.statOrders"))}</span></div>"
            + $"<div><span class=\"n\">{open}</span><span class=\"l\">{ShopHtml.E(ctx.T("shop.acc.statOpen"))}</span></div>"
            + $"<div><span class=\"n\">{ShopHtml.E(recent.Count > 0 ? Day(recent.Max(o => o.CreatedUtc)) : "—")}</span><span class=\"l\">{ShopHtml.E(ctx.T("shop.acc.statLast"))}</span></div>"
            + "</div>");
        if (recent.Count == 0)
        {
            // No orders: the small empty state instead of the recent-orders list, which would just be a
            // heading over nothing.
            sb.Append(EmptyOrders(ctx));
        }
        else
        {
            // Each recent order is rendered with the same card as on the full order list, one
            // awaited call per order.
            sb.Append($"<div class=\"shop-sechead\"><h2>{ShopHtml.E(ctx.T("shop.acc.recent"))}</h2><a href=\"/konto/bestellungen\">{ShopHtml.E(ctx.T("shop.acc.allOrders"))} →</a></div><div class=\"shop-ocards\">");
            foreach (Order o in recent)
                sb.Append(await OrderCardAsync(ctx, cfg, store, o, ct));
            sb.Append("</div>");
        }
        // The address box prefers the address marked default. Without one it takes the first saved
        // address, and with none it shows the no-addresses note.
        IReadOnlyList<ShopStore.SavedAddress> addrs = await store.AddressesAsync(memberId, ct);
        ShopStore.SavedAddress? def = addrs.FirstOrDefault(a => a.IsDefault) ?? addrs.FirstOrDefault();
        sb.Append("<div class=\"shop-accgrid\">"
            + $"<div class=\"shop-card-box\"><h2>{Icon("pin")}{ShopHtml.E(ctx.T("shop.acc.shipTo"))}</h2>"
            + (def == null ? $"<p class=\"shop-muted\">{ShopHtml.E(ctx.T("shop.acc.noAddresses"))}</p>" : $"<strong>{ShopHtml.E(def.Label)}</strong><div class=\"shop-pre\">{ShopHtml.E(def.Address.Lines(ctx.Locale))}</div>")
            + $"<a href=\"/konto/adressen\">{ShopHtml.E(ctx.T("shop.acc.manage"))} →</a></div>"
            + $"<div class=\"shop-card-box\"><h2>{Icon("user")}{ShopHtml.E(ctx.T("shop.acc.account"))}</h2><strong>{ShopHtml.E(ctx.Member.DisplayName)}</strong><div class=\"shop-muted\">{ShopHtml.E(email)}</div>"
            + $"<a href=\"/konto/profil\">{ShopHtml.E(ctx.T("shop.acc.editProfile"))} →</a></div></div>");
        // The greeting heading passes the display name as a translation argument, and the browser
        // title uses the generic account label.
        return await ShellAsync(ctx, cfg, "home", ctx.T("shop.acc.hello", ctx.Member.DisplayName), ctx.T("shop.nav.account"), sb.ToString());
    }

    // -- Orders ------------------------------------------------------------------------------

    /// <summary>
    /// One order card: where it stands, what's in it, and what can be done with it (the shipper's
    /// tracking link once it is shipped, withdrawal, and the invoice once one was issued).
    /// </summary>
    private static async Task<string> OrderCardAsync(IPluginContext ctx, ShopConfig cfg, ShopStore store, Order o, CancellationToken ct)
    {
        // Product ids of 0 or below are dropped before the lookup, and duplicates are removed.
        // Line items without a product found here simply render without a picture.
        IReadOnlyList<OrderItem> items = await store.ItemsAsync(o.Id, ct);
        Dictionary<long, Product> byid = (await store.ProductsByIdsAsync(items.Select(i => i.ProductId).Where(id => id > 0).Distinct(), ct)).ToDictionary(p => p.Id);
        // The order number is URL-escaped for the path and then HTML-escaped where it goes into an
        // attribute, so both layers are covered.
        string link = "/shop/order/" + Uri.EscapeDataString(o.Number);
        StringBuilder sb = new StringBuilder($"<article class=\"shop-ocard\"><header><div><a class=\"num\" href=\"{ShopHtml.E(link)}\">{ShopHtml.E(ctx.T("shop.orderNo", o.Number))}</a><span class=\"shop-muted shop-small\">{ShopHtml.E(Day(o.CreatedUtc))}</span></div>{ShopHtml.StatusBadge(ctx, o.Status)}</header>");
        // Its place in the line, unless it ended somewhere a line doesn't apply: no order to track.
        if (o.Status is not ("cancelled" or "refunded"))
        {
            // The status maps to how many steps are done: awaiting_payment 0, paid 1, shipped 2,
            // and any other status (cancelled and refunded never reach here) 3. Example: "paid"
            // gives step 1, so "placed" and "paid" get class "on" and the last two stay plain.
            int step = o.Status switch { "awaiting_payment" => 0, "paid" => 1, "shipped" => 2, _ => 3 };
            string[] seq = { "placed", "paid", "shipped", "done" };
            sb.Append($"<ol class=\"shop-prog\" aria-label=\"{ShopHtml.E(ctx.T("shop.acc.progress"))}\">");
            for (int i = 0; i < seq.Length; i++)
                sb.Append($"<li class=\"{(i <= step ? "on" : "")}\"><i></i><span>{ShopHtml.E(ctx.T("shop.step." + seq[i]))}</span></li>");
            sb.Append("</ol>");
        }
        sb.Append("<div class=\"body\"><div class=\"thumbs\">");
        // At most five thumbnails are drawn. With 8 line items, five tiles appear and the check
        // further down adds a "+3" tile that links to the same order page.
        foreach (OrderItem it in items.Take(5))
        {
            // p stays null when the product is unknown, which also drops the inline image style
            // below. SafeUrl filters the stored image URL before it is used.
            string img = byid.TryGetValue(it.ProductId, out Product? p) ? ShopPublic.SafeUrl(p.Image) : "";
            // Without an image, the tile shows the upper-cased first letter of the item title, or
            // nothing when the title is empty. A quantity badge appears only when more than one
            // unit was bought.
            sb.Append($"<a class=\"th\" href=\"{ShopHtml.E(link)}\" title=\"{ShopHtml.E(it.DisplayTitle)}\"{(p != null ? ShopImages.Style(ctx, cfg, p, 320) : "")}>{(img.Length == 0 && it.DisplayTitle.Length > 0 ? ShopHtml.E(it.DisplayTitle[..1].ToUpperInvariant()) : "")}{(it.Qty > 1 ? $"<b>{it.Qty}</b>" : "")}</a>");
        }
        if (items.Count > 5) sb.Append($"<a class=\"th more\" href=\"{ShopHtml.E(link)}\">+{items.Count - 5}</a>");
        sb.Append("</div><div class=\"what\">");
        // Only the first item is named; the rest are summed up as "and N more", with N = item
        // count − 1.
        if (items.Count > 0) sb.Append($"<div class=\"t\">{ShopHtml.E(items[0].DisplayTitle)}{(items.Count > 1 ? " <span class=\"shop-muted\">" + ShopHtml.E(ctx.T("shop.acc.andMore", items.Count - 1)) + "</span>" : "")}</div>");
        // The count is the total quantity, not the number of lines: two lines of 2 and 3 units
        // give 5 and the plural text. A sum of exactly 1 uses the singular, and an order with no
        // items shows the plural text with 0.
        sb.Append($"<div class=\"shop-muted shop-small\">{ShopHtml.E(items.Sum(i => i.Qty) == 1 ? ctx.T("shop.acc.itemOne") : ctx.T("shop.acc.itemMany", items.Sum(i => i.Qty)))}</div></div>");
        // The total is stored in cents and formatted in the order's own currency, using the
        // viewer's locale.
        sb.Append($"<div class=\"sum\">{ShopHtml.E(Money.Format(o.TotalCents, o.Currency, ctx.Locale))}</div></div><footer>");
        sb.Append($"<a class=\"shop-btn ghost\" href=\"{ShopHtml.E(link)}\">{ShopHtml.E(ctx.T("shop.acc.details"))}</a>");
        if (o.Status == "shipped")
        {
            // A tracking link is looked for only on shipped orders. A null or empty URL from
            // ShopTracking leaves the button out.
            string track = ShopTracking.UrlOf(cfg, o);
            if (track != null && track.Length > 0)
                sb.Append($"<a class=\"shop-btn\" href=\"{ShopHtml.E(track)}\" target=\"_blank\" rel=\"noopener noreferrer\">{Icon("truck")}{ShopHtml.E(ctx.T("shop.trackShipment"))}</a>");
        }
        // The withdrawal button needs ShopWithdrawals to offer it, and it is also hidden while the
        // order still awaits payment.
        if (ShopWithdrawals.Offered(o) && o.Status != "awaiting_payment")
            sb.Append($"<a class=\"shop-btn ghost\" href=\"{ShopHtml.E(ShopWithdrawals.LinkFor(o, false))}\">{ShopHtml.E(ctx.T("shop.wd.button"))}</a>");
        // The invoice button appears only after an invoice number has been assigned. Orders
        // without one have an empty InvoiceNumber, not null.
        if (o.InvoiceNumber.Length > 0)
            sb.Append($"<a class=\"shop-btn ghost\" href=\"/shop/invoice/{ShopHtml.E(Uri.EscapeDataString(o.Number))}\" target=\"_blank\" rel=\"noopener\">{Icon("file")}{ShopHtml.E(ctx.T("shop.invoice"))}</a>");
        return sb.Append("</footer></article>").ToString();
    }

    /// <summary>Every order of the member, open and past.</summary>
    public static async Task<PluginResult> OrdersAsync(IPluginContext ctx, CancellationToken ct)
    {
        ShopConfig cfg = ShopConfig.From(ctx.Settings);
        ShopStore store = new ShopStore(ctx.Data);
        // All of the member's orders are loaded at once, with no paging, and each gets a full card
        // including its own item and product queries.
        IReadOnlyList<Order> orders = await store.OrdersOfMemberAsync(ctx.Member.Id, ct);
        StringBuilder sb = new StringBuilder();
        if (orders.Count == 0)
        {
            sb.Append(EmptyOrders(ctx));
        }
        else
        {
            sb.Append("<div class=\"shop-ocards\">");
            foreach (Order o in orders)
                sb.Append(await OrderCardAsync(ctx, cfg, store, o, ct));
            sb.Append("</div>");
        }
        return await ShellAsync(ctx, cfg, "orders", ctx.T("shop.myOrders"), ctx.T("shop.myOrders"), sb.ToString());
    }

    // -- Addresses ---------------------------------------------------------------------------

    /// <summary>
    /// Saved shipping addresses: add, edit, remove, and say which one a new order opens with.
    /// </summary>
    public static async Task<PluginResult> AddressesAsync(IPluginContext ctx, CancellationToken ct)
    {
        ShopConfig cfg = ShopConfig.From(ctx.Settings);
        ShopStore store = new ShopStore(ctx.Data);
        long memberId = ctx.Member.Id;
        // error and keep carry a failed save through to the rendering below, so the member sees
        // the alert and their own input instead of a blank form.
        string? error = null;
        ShopStore.SavedAddress? keep = null;
        if (ctx.Request.IsPost)
        {
            switch (ctx.Request.Action)
            {
                case "default":
                    // The chosen id must parse and belong to this member, because AddressAsync is
                    // scoped by memberId. The address is then saved again unchanged except for the
                    // default flag. An id that fails either check falls through to a plain
                    // re-render with no message.
                    if (long.TryParse(ctx.Request.F("id"), out long setId)
                        && await store.AddressAsync(setId, memberId, ct) is ShopStore.SavedAddress chosen)
                    {
                        await store.SaveAddressAsync(chosen.Id, memberId, chosen.Label, chosen.Address, true, ct);
                        return PluginResult.Redirect("/konto/adressen");
                    }
                    break;
                case "save":
                {
                    RequestData rd = ctx.Request;
                    // A missing or unparsable id leaves editId at 0, which the rest of this case
                    // treats as a new address.
                    long.TryParse(rd.F("id"), out long editId);
                    // An id that isn't one of this member's addresses changes nothing.
                    if (editId > 0 && await store.AddressAsync(editId, memberId, ct) == null)
                        return PluginResult.Redirect("/konto/adressen");
                    // Every field is trimmed. The country code is upper-cased so that input such
                    // as "de" passes the Countries.Known check as "DE".
                    Address fields = new Address
                    {
                        Name = rd.F("name").Trim(),
                        Line1 = rd.F("line1").Trim(),
                        Line2 = rd.F("line2").Trim(),
                        Zip = rd.F("zip").Trim(),
                        City = rd.F("city").Trim(),
                        Country = rd.F("country").Trim().ToUpperInvariant(),
                        Phone = rd.F("phone").Trim()
                    };
                    // An incomplete address or an unknown country code keeps the member on the
                    // page. The typed label and default checkbox state are preserved in keep so
                    // the form shows them again.
                    if (!fields.IsComplete || !Countries.Known(fields.Country))
                    {
                        error = ctx.T("shop.err.address");
                        // Math.Max turns a negative id into 0, so the re-shown form posts back as
                        // a new address.
                        keep = new ShopStore.SavedAddress(Math.Max(0, editId), memberId, rd.F("label").Trim(), fields, rd.Form.ContainsKey("is_default"));
                        break;
                    }
                    // The first saved address becomes the default.
                    bool first = (await store.AddressesAsync(memberId, ct)).Count == 0;
                    // A blank label falls back to the street line, so every saved address has a
                    // visible heading in the list.
                    await store.SaveAddressAsync(editId, memberId,
                        rd.F("label").Trim().Length > 0 ? rd.F("label").Trim() : fields.Line1,
                        fields, rd.Form.ContainsKey("is_default") || first, ct);
                    return PluginResult.Redirect("/konto/adressen");
                }
                case "delete":
                    // Deletion is scoped by memberId in the store call. An id that does not parse
                    // falls through to a plain re-render.
                    if (long.TryParse(ctx.Request.F("id"), out long delId))
                    {
                        await store.DeleteAddressAsync(delId, memberId, ct);
                        return PluginResult.Redirect("/konto/adressen");
                    }
                    break;
            }
        }
        IReadOnlyList<ShopStore.SavedAddress> list = await store.AddressesAsync(memberId, ct);
        // The ?edit= id chooses which saved address fills the form. A missing, unparsable or
        // foreign id matches nothing and leaves the form empty for a new address.
        long.TryParse(ctx.Request.Q("edit"), out long editWhat);
        // Input kept from a failed save takes priority over the ?edit= query, so the member's
        // typing isn't replaced by the stored version.
        ShopStore.SavedAddress? current = keep ?? list.FirstOrDefault(a => a.Id == editWhat);
        StringBuilder sb = new StringBuilder();
        if (error != null) sb.Append(ShopHtml.Alert(error, "error"));
        if (list.Count == 0)
            sb.Append($"<div class=\"shop-accempty\">{Icon("pin")}<p class=\"shop-muted\">{ShopHtml.E(ctx.T("shop.acc.noAddresses"))}</p></div>");
        sb.Append("<div class=\"shop-addrs\">");
        foreach (ShopStore.SavedAddress a in list)
        {
            sb.Append($"<div class=\"shop-addr{(a.IsDefault ? " default" : "")}\"><div class=\"head\"><strong>{ShopHtml.E(a.Label)}</strong>{(a.IsDefault ? " <span class=\"shop-badge ok\">" + ShopHtml.E(ctx.T("shop.acc.default")) + "</span>" : "")}</div><div class=\"shop-pre\">{ShopHtml.E(a.Address.Lines(ctx.Locale))}</div><div class=\"shop-actions\">");
            sb.Append($"<a class=\"shop-btn ghost\" href=\"/konto/adressen?edit={ShopHtml.Intl(a.Id)}\">{ShopHtml.E(ctx.T("shop.acc.edit"))}</a>");
            if (!a.IsDefault)
                sb.Append($"<form method=\"post\" action=\"/konto/adressen\">{Csrf(ctx)}<input type=\"hidden\" name=\"action\" value=\"default\"><input type=\"hidden\" name=\"id\" value=\"{ShopHtml.Intl(a.Id)}\"><button class=\"shop-btn ghost\" type=\"submit\">{ShopHtml.E(ctx.T("shop.acc.makeDefault"))}</button></form>");
            sb.Append($"<form method=\"post\" action=\"/konto/adressen\" data-confirm=\"{ShopHtml.E(ctx.T("shop.acc.deleteAddressConfirm"))}\">{Csrf(ctx)}<input type=\"hidden\" name=\"action\" value=\"delete\"><input type=\"hidden\" name=\"id\" value=\"{ShopHtml.Intl(a.Id)}\"><button class=\"shop-btn ghost\" type=\"submit\">{ShopHtml.E(ctx.T("shop.acc.delete"))}</button></form></div></div>");
        }
        sb.Append("</div>");
        // A fresh form starts with DE preselected in the country list.
        Address fill = current?.Address ?? new Address { Country = "DE" };
        // The heading says "new" both when nothing is being edited and when a failed new-address
        // save is shown again, since that kept entry has Id 0.
        sb.Append($"<div class=\"shop-card-box shop-accform\"><h2>{ShopHtml.E(ctx.T(current == null || current.Id == 0 ? "shop.acc.newAddress" : "shop.acc.editAddress"))}</h2><form method=\"post\" action=\"/konto/adressen\" class=\"shop-form\">{Csrf(ctx)}"
            + $"<input type=\"hidden\" name=\"action\" value=\"save\"><input type=\"hidden\" name=\"id\" value=\"{ShopHtml.Intl(current?.Id ?? 0)}\">"
            + $"<div><label>{ShopHtml.E(ctx.T("shop.acc.label"))}</label><input type=\"text\" name=\"label\" value=\"{ShopHtml.E(current?.Label ?? "")}\"></div>"
            + $"<div><label>{ShopHtml.E(ctx.T("shop.fullName"))}</label><input type=\"text\" name=\"name\" value=\"{ShopHtml.E(fill.Name)}\"></div>"
            + $"<div><label>{ShopHtml.E(ctx.T("shop.street"))}</label><input type=\"text\" name=\"line1\" value=\"{ShopHtml.E(fill.Line1)}\"></div><div><label>{ShopHtml.E(ctx.T("shop.street2"))}</label><input type=\"text\" name=\"line2\" value=\"{ShopHtml.E(fill.Line2)}\"></div>"
            + $"<div class=\"shop-row shop-zipcity\"><div><label>{ShopHtml.E(ctx.T("shop.zip"))}</label><input type=\"text\" name=\"zip\" value=\"{ShopHtml.E(fill.Zip)}\"></div><div><label>{ShopHtml.E(ctx.T("shop.city"))}</label><input type=\"text\" name=\"city\" value=\"{ShopHtml.E(fill.City)}\"></div></div>"
            + $"<div><label>{ShopHtml.E(ctx.T("shop.country"))}</label>{ShopHtml.Select("country", fill.Country, ShopHtml.CountryOptions(ctx.Locale))}</div><div><label>{ShopHtml.E(ctx.T("shop.phone"))}</label><input type=\"tel\" name=\"phone\" value=\"{ShopHtml.E(fill.Phone)}\"></div>"
            + $"<label class=\"shop-check\"><input type=\"checkbox\" name=\"is_default\" value=\"1\"{(current?.IsDefault == true ? " checked" : "")}> <span>{ShopHtml.E(ctx.T("shop.acc.makeDefault"))}</span></label>"
            + $"<div class=\"shop-actions\"><button class=\"shop-btn\" type=\"submit\">{ShopHtml.E(ctx.T("shop.acc.save"))}</button>{(current == null ? "" : $"<a class=\"shop-btn ghost\" href=\"/konto/adressen\">{ShopHtml.E(ctx.T("shop.acc.cancel"))}</a>")}</div></form></div>");
        return await ShellAsync(ctx, cfg, "addresses", ctx.T("shop.acc.addresses"), ctx.T("shop.acc.addresses"), sb.ToString());
    }

    // -- Profile -----------------------------------------------------------------------------

    /// <summary>
    /// The member's own account: change the password (the current one is asked again), download
    /// their data, and delete the account, which first checks the typed e-mail.
    /// </summary>
    public static async Task<PluginResult> ProfileAsync(IPluginContext ctx, CancellationToken ct)
    {
        ShopConfig cfg = ShopConfig.From(ctx.Settings);
        PluginMember member = ctx.Member;
        string? error = null, ok = null;
        if (ctx.Request.IsPost && ctx.Request.Action == "password")
        {
            // ChangePasswordAsync receives both the current and the new password. Its bool result
            // alone chooses between the success and error alerts, so this code does not check the
            // new password itself.
            if (await ctx.Members.ChangePasswordAsync(member.Id, ctx.Request.F("current"), ctx.Request.F("new"), ct))
                ok = ctx.T("shop.acc.passwordChanged");
            else
                error = ctx.T("shop.acc.passwordWrong", 8);
        }
        else if (ctx.Request.IsPost && ctx.Request.Action == "delete")
        {
            MemberAccount? account = await ctx.Members.FindAsync(member.Id, ct);
            // Deletion needs an existing account, a typed address equal to the stored e-mail
            // (trimmed, case ignored), and a non-empty stored e-mail. The last condition stops an
            // empty confirm field from matching an empty address.
            if (account == null || !string.Equals(ctx.Request.F("confirm").Trim(), account.Email, StringComparison.OrdinalIgnoreCase) || account.Email.Length == 0)
                error = ctx.T("shop.acc.deleteWrong");
            else
            {
                // The session is ended before the account is removed, and the redirect then goes
                // to the public shop rather than to an account page.
                await ctx.Members.SignOutAsync(ct);
                await ctx.Members.DeleteAsync(member.Id, ct);
                return PluginResult.Redirect("/shop");
            }
        }
        // After a POST that does not redirect, the same page is rendered with the ok or error
        // alert above the cards.
        StringBuilder sb = new StringBuilder();
        if (ok != null) sb.Append(ShopHtml.Alert(ok, "ok"));
        if (error != null) sb.Append(ShopHtml.Alert(error, "error"));
        sb.Append("<div class=\"shop-accgrid\">");
        sb.Append($"<div class=\"shop-card-box\"><h2>{Icon("user")}{ShopHtml.E(ctx.T("shop.acc.account"))}</h2><strong>{ShopHtml.E(member.DisplayName)}</strong><div class=\"shop-muted\">{ShopHtml.E(member.Email)}</div></div>");
        sb.Append($"<div class=\"shop-card-box\"><h2>{ShopHtml.E(ctx.T("shop.acc.yourData"))}</h2><p>{ShopHtml.E(ctx.T("shop.acc.exportText"))}</p><a class=\"shop-btn ghost\" href=\"/konto/export\">{ShopHtml.E(ctx.T("shop.acc.export"))}</a></div></div>");
        sb.Append($"<div class=\"shop-card-box shop-accform\"><h2>{ShopHtml.E(ctx.T("shop.acc.changePassword"))}</h2><form method=\"post\" action=\"/konto/profil\" class=\"shop-form\">{Csrf(ctx)}<input type=\"hidden\" name=\"action\" value=\"password\">");
        sb.Append($"<div><label>{ShopHtml.E(ctx.T("shop.acc.currentPassword"))}</label><input type=\"password\" name=\"current\" autocomplete=\"current-password\"></div><div><label>{ShopHtml.E(ctx.T("shop.acc.newPassword"))}</label><input type=\"password\" name=\"new\" autocomplete=\"new-password\"></div>");
        sb.Append($"<div><button class=\"shop-btn\" type=\"submit\">{ShopHtml.E(ctx.T("shop.acc.save"))}</button></div></form></div>");
        sb.Append($"<div class=\"shop-card-box shop-accform shop-danger\"><h2>{ShopHtml.E(ctx.T("shop.acc.deleteAccount"))}</h2><p>{ShopHtml.E(ctx.T("shop.acc.deleteText"))}</p><form method=\"post\" action=\"/konto/profil\" class=\"shop-form\">{Csrf(ctx)}<input type=\"hidden\" name=\"action\" value=\"delete\">");
        sb.Append($"<div><label>{ShopHtml.E(ctx.T("shop.acc.deleteConfirm"))}</label><input type=\"email\" name=\"confirm\" autocomplete=\"off\"></div><div><button class=\"shop-btn ghost\" type=\"submit\">{ShopHtml.E(ctx.T("shop.acc.deleteAccount"))}</button></div></form></div>");
        return await ShellAsync(ctx, cfg, "profile", ctx.T("shop.acc.profile"), ctx.T("shop.acc.profile"), sb.ToString());
    }

    /// <summary>
    /// All of a member's data as one JSON document: saved addresses, their orders with line items,
    /// invoice and credit-note numbers, amounts, dates and statuses, withdrawal notices and cart
    /// reminder addresses. The shape is built by hand.
    /// </summary>
    public static async Task<JsonObject> ExportAsync(ShopStore store, long memberId, CancellationToken ct = default)
    {
        // Both lookups use the memberId parameter rather than a context, so this export can also
        // be built from outside a member request.
        IReadOnlyList<ShopStore.SavedAddress> addresses = await store.AddressesAsync(memberId, ct);
        IReadOnlyList<Order> mine = await store.OrdersOfMemberAsync(memberId, ct);
        // Each field is copied into the JSON by hand, so a new field on SavedAddress, Order or
        // Withdrawal appears in the export only once it is added here.
        JsonObject doc = new JsonObject
        {
            ["addresses"] = new JsonArray(addresses.Select(a => (JsonNode)new JsonObject
            {
                ["label"] = a.Label, ["name"] = a.Address.Name, ["line1"] = a.Address.Line1, ["line2"] = a.Address.Line2,
                ["zip"] = a.Address.Zip, ["city"] = a.Address.City, ["country"] = a.Address.Country,
                ["phone"] = a.Address.Phone, ["default"] = a.IsDefault
            }).ToArray())
        };
        JsonArray orders = new JsonArray();
        foreach (Order o in mine)
        {
            IReadOnlyList<OrderItem> items = await store.ItemsAsync(o.Id, ct);
            orders.Add(new JsonObject
            {
                ["number"] = o.Number, ["date"] = o.CreatedUtc.ToString("o", CultureInfo.InvariantCulture), ["status"] = o.Status,
                ["total_cents"] = o.TotalCents, ["currency"] = o.Currency, ["email"] = o.Email, ["phone"] = o.Phone,
                ["billing"] = o.Billing.Lines("de"), ["shipping"] = o.Shipping.Lines("de"),
                ["invoice"] = o.InvoiceNumber, ["coupon"] = o.CouponCode, ["discount_cents"] = o.DiscountCents,
                ["note"] = o.Note, ["shipping_method"] = o.ShippingMethod, ["payment_method"] = o.PaymentProvider,
                ["tracking"] = o.Tracking, ["carrier"] = o.Carrier,
                ["credit_notes"] = new JsonArray((await store.CreditNotesOfOrderAsync(o.Id, ct)).Select(c => (JsonNode)new JsonObject
                {
                    ["number"] = c.Number, ["amount_cents"] = c.AmountCents,
                    ["date"] = c.IssuedUtc.ToString("o", CultureInfo.InvariantCulture)
                }).ToArray()),
                ["items"] = new JsonArray(items.Select(i => (JsonNode)new JsonObject
                {
                    ["title"] = i.DisplayTitle, ["qty"] = i.Qty, ["line_cents"] = i.LineCents
                }).ToArray())
            });
        }
        doc["orders"] = orders;
        // Withdrawal notices are looked up by member, not through the orders, and include the
        // name, e-mail and message exactly as they were submitted.
        IReadOnlyList<Withdrawal> letters = await store.WithdrawalsOfMemberAsync(memberId, ct);
        doc["withdrawals"] = new JsonArray(letters.Select(w => (JsonNode)new JsonObject
        {
            ["number"] = w.Number, ["date"] = w.CreatedUtc.ToString("o", CultureInfo.InvariantCulture), ["order"] = w.OrderNumber,
            ["name"] = w.Name, ["email"] = w.Email, ["what"] = w.What, ["message"] = w.Message, ["status"] = w.Status
        }).ToArray());
        IReadOnlyList<string> rem = await store.CartReminderAddressesOfMemberAsync(memberId, ct);
        // Cart-reminder e-mail addresses are listed as plain strings, one array entry per address
        // returned.
        doc["cart_reminders"] = new JsonArray(rem.Select(e => (JsonNode)JsonValue.Create(e)!).ToArray());
        return doc;
    }

    /// <summary>/konto/export: the member downloads their data as one JSON file.</summary>
    public static async Task<PluginResult> ExportDownloadAsync(IPluginContext ctx, CancellationToken ct)
    {
        ShopStore store = new ShopStore(ctx.Data);
        string json = (await ExportAsync(store, ctx.Member.Id, ct))
            .ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        // The JSON is sent as UTF-8 bytes under a fixed file name, and "private, no-store" tells
        // browsers and shared caches not to keep a copy of the personal data.
        return PluginResult.File(Encoding.UTF8.GetBytes(json), "application/json", "meine-daten.json")
            .WithHeader("Cache-Control", "private, no-store");
    }
}
