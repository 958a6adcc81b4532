/*
 * Builds the shop's admin pages and widgets from the store: a dashboard, an order list, and an
 * order detail page that also handles the order's POST actions. It also supplies the tile, card,
 * badge and attention list that the host shows elsewhere. Every entry point creates its own
 * ShopStore over ctx.Data and, where needed, reads ShopConfig from ctx.Settings, so no state is
 * kept between calls. State changes go through ShopOrders, the payment classes and ShopMail; here
 * the form input is only checked, the call picked and the user sent back to the order page with a
 * message. NotesAsync feeds both the dashboard's attention card and AttentionAsync, and the
 * paid-status count feeds the dashboard, tile and badge alike.
 */
namespace NorreRo.Plugin.Shop;

using System.Globalization;
using System.Net;
using System.Text.Json;

/// <summary>
/// Everything the shop puts into the admin area: the order list and order detail
/// (status, invoice, tracking, mail), one dashboard card, a dashboard tile and a notification
/// badge.
/// </summary>
internal static class ShopAdmin
{
    /// <summary>
    /// Root path of the shop's admin area; every link and redirect in this class is built from it,
    /// e.g. order 42 gives /admin/p/shop/orders/42.
    /// </summary>
    public const string Section = "/admin/p/shop";

    /// <summary>
    /// Detail page URL of an order; OrderAsync redirects to it after every POST, and the
    /// packing-slip button appends ?slip=1 to it.
    /// </summary>
    private static string OrderUrl(long id) => $"{Section}/orders/{id}";

    /// <summary>
    /// Counts are rendered with the invariant culture, so the text does not depend on the server's
    /// current culture.
    /// </summary>
    private static string Intl(long n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps an order status to a badge colour; cancelled, or any value not named here, falls
    /// through to Muted.
    /// </summary>
    private static UiTone ToneOf(string status) => status switch
    {
        "paid" or "shipped" or "completed" => UiTone.Success,
        "awaiting_payment" => UiTone.Warning,
        "refunded" => UiTone.Info,
        _ => UiTone.Muted,
    };

    /// <summary>
    /// The badge text comes from the translation key shop.status.&lt;status&gt;, so every status in
    /// use needs such a key; the colour comes from ToneOf.
    /// </summary>
    public static UiBadge StatusBadge(IPluginContext ctx, string status) =>
        Ui.Badge(ctx.T("shop.status." + status), ToneOf(status));

    /// <summary>
    /// What the order list shows for an order: "to ship" in place of a bare "paid", so the
    /// thing the operator wants shows up without reading the row.
    /// </summary>
    public static UiBadge ListBadge(IPluginContext ctx, string status) =>
        status == "paid"
            ? Ui.Badge(ctx.T("shop.adm.dash.toShip"), UiTone.Urgent)
            : StatusBadge(ctx, status);

    // --- Dashboard ------------------------------------------------------------------------

    /// <summary>
    /// The shop's own admin dashboard: a complete stack from its own PageHead up. It is a
    /// work surface for the operator rather than a list: the numbers first, then what needs
    /// doing, then the latest orders and what is selling. Every tile links onto the list it
    /// describes, already filtered -- a dashboard you cannot act from would just be prettier
    /// configuration.
    /// </summary>
    public static async Task<PluginResult> DashboardAsync(IPluginContext ctx, CancellationToken ct)
    {
        // A store and config are built fresh for this request; cfg supplies the low-stock
        // threshold and the fallback currency.
        var store = new ShopStore(ctx.Data);
        var cfg = ShopConfig.From(ctx.Settings);

        // The queue counts come straight from the database, not from a bounded list.
        var toShip = await store.CountOrdersAsync("paid", ct);
        // Both counts cover a single status each: toShip (paid) drives the warning tone of the
        // first tile, open (awaiting_payment) fills the second.
        var open = await store.CountOrdersAsync("awaiting_payment", ct);

        // Revenue of the last 30 days, counted from when the money arrived and net of
        // what was refunded.
        var since = DateTime.UtcNow.AddDays(-30);
        // Only orders whose money arrived count: statuses from paid onward, with a paid timestamp
        // inside the last 30 days. Refunded orders stay in so their remaining amount still counts.
        // The query asks for one page of 2000 rows.
        var paidOrders = (await store.OrdersWhereAsync(DataQuery.Everything
            .Where("status", DataOp.In, new List<string>
            {
                "paid", "shipped", "completed", "refunded",
            })
            .Where("paid", DataOp.Greater, since)
            .Page(0, 2000), ct)).ToList();
        // Net per order: an order of 3500 cents with 1500 refunded adds 2000; a fully refunded
        // order adds 0.
        var revenue = paidOrders.Sum(o => o.TotalCents - o.RefundedCents);

        // Active product count for the fourth tile; when it is zero, the New product button in the
        // page head becomes the primary button.
        var activeProducts = await store.CountProductsAsync(true, ct);
        // Fetched once here and handed to NotesAsync, so the stock tile and the attention card
        // show the same products.
        var lowStock = await store.LowStockAsync(cfg.LowStock, ct);

        // One currency: the first one the orders carry, else the shop's configured one.
        var currency = paidOrders.Select(o => o.Currency).FirstOrDefault(c => !string.IsNullOrEmpty(c))
            ?? cfg.Currency;

        // Four tiles, each linking to the list it counts: paid orders, orders awaiting payment,
        // all orders under the revenue figure, and products. Money is formatted with the de
        // locale. The revenue subline uses a singular key for exactly one order and otherwise
        // passes the count, e.g. 0 or 7, to the plural key.
        var tiles = Ui.Stats(
            Ui.Stat(ctx.T("shop.adm.dash.toShip"), Intl(toShip), null,
                toShip > 0 ? UiTone.Warning : UiTone.Neutral,
                Section + "/orders?status=paid"),
            Ui.Stat(ctx.T("shop.adm.dash.awaiting"), Intl(open), null, UiTone.Neutral,
                Section + "/orders?status=awaiting_payment"),
            Ui.Stat(ctx.T("shop.adm.dash.revenue"), Money.Format(revenue, currency, "de"),
                paidOrders.Count == 1
                    ? ctx.T("shop.adm.dash.orders30One")
                    : ctx.T("shop.adm.dash.orders30", paidOrders.Count),
                UiTone.Success, Section + "/orders"),
            Ui.Stat(ctx.T("shop.adm.dash.products"), Intl(activeProducts),
                lowStock.Count > 0 ? ctx.T("shop.adm.dash.lowHint", lowStock.Count) : null,
                lowStock.Count > 0 ? UiTone.Warning : UiTone.Neutral,
                Section + "/products"));

        // The newest orders -- the dashboard answers "anything new?".
        var (latest, _) = await store.OrdersAsync(null, null, 0, 0, 8, ct);
        // Each row shows the number, the name (or the email when no name is set), the total in the
        // order's own currency, the list badge so a paid order reads as to ship, and a button to
        // the order page. An empty result shows the noOrders text.
        var latestTable = Ui.Table(
        [
            Ui.Column(ctx.T("shop.adm.number")),
            Ui.Column(ctx.T("shop.adm.customer")),
            Ui.Column(ctx.T("shop.total"), right: true),
            Ui.Column(ctx.T("shop.adm.status")),
            Ui.Column("", header: true),
        ],
            latest.Select(o => Ui.Row(
                Ui.Text(o.Number) with { Inline = true, Strong = true },
                Ui.Text(string.IsNullOrWhiteSpace(o.Name) ? o.Email : o.Name) with { Inline = true },
                Money.Format(o.TotalCents, o.Currency, "de"),
                ListBadge(ctx, o.Status),
                Ui.Button(ctx.T("shop.adm.open"), OrderUrl(o.Id), UiButtonKind.Secondary, null, true))),
            null, 0, ctx.T("shop.adm.noOrders"));

        // The things that want attention, the same list the plugin notification uses,
        // named in full so each one can be acted on.
        var notes = (await NotesAsync(ctx, lowStock, ct)).ToList();
        // At most six notes are shown. Each is an alert whose text is the title plus, when the
        // note has body text, a dash and that text. With no notes, a single muted all-good line
        // stands in.
        var attention = notes.Count == 0
            ? new UiNode[] { Ui.Muted(ctx.T("shop.adm.dash.allGood")) }
            : notes.Take(6).Select(n => (UiNode)Ui.Alert(
                n.Title + (string.IsNullOrWhiteSpace(n.Text) ? "" : " — " + n.Text), n.Tone))
                .ToArray();

        // Best sellers, in the order they sold.
        var topSold = await store.TopSellersAsync(5, ct);
        // The ids keep the store's ranking; the fetched products are sorted back into that ranking
        // with IndexOf, so the table lists them as they sold.
        var topIds = topSold.Select(t => t.ProductId).ToList();
        // With no sellers the store is not asked at all. A seller whose product does not come back
        // drops out of the table.
        var topProducts = topIds.Count == 0 ? Array.Empty<Product>()
            : (await store.ProductsByIdsAsync(topIds, ct)).OrderBy(p => topIds.IndexOf(p.Id)).ToArray();

        // The right-hand part of the layout: the attention card always, the best-seller card only
        // when there is something to show.
        var lists = new List<UiNode>
        {
            Ui.Card(ctx.T("shop.adm.dash.attention"), attention),
        };
        // An empty best-seller list adds no card rather than an empty table.
        if (topProducts.Length > 0)
        {
            // The sold figure is looked up per row with First on the seller list, matched by the
            // product's id.
            lists.Add(Ui.Card(ctx.T("shop.adm.dash.top"),
                Ui.Table(
                [
                    Ui.Column(ctx.T("shop.item")),
                    Ui.Column(ctx.T("shop.adm.sold"), right: true),
                ],
                    topProducts.Select(p => Ui.Row(
                        Ui.Link(p.Title, $"{Section}/products/{p.Id}", false),
                        Intl(topSold.First(t => t.ProductId == p.Id).Units))),
                    null, 0, "")));
        }

        // Page head with a new-tab link to the shop and a New product button at id 0, then the
        // tiles, then Ui.Columns with the latest-orders card as one part and the lists as the
        // other.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(null, ctx.T("shop.nav"),
                Ui.Button(ctx.T("shop.adm.dash.openShop"), "/shop", UiButtonKind.Secondary,
                    "ti-external-link", true) with { NewTab = true },
                Ui.Button(ctx.T("shop.adm.newProduct"), Section + "/products/0",
                    activeProducts == 0 ? UiButtonKind.Primary : UiButtonKind.Secondary,
                    "ti-plus", true)),
            tiles,
            Ui.Columns(
            [
                Ui.Card(ctx.T("shop.adm.dash.latest"),
                    latestTable,
                    Ui.Inline(Ui.Button(ctx.T("shop.adm.dash.allOrders"), Section + "/orders",
                        UiButtonKind.Secondary, null, true))),
            ], lists)), ctx.T("shop.nav"));
    }

    // --- Orders ---------------------------------------------------------------------------

    /// <summary>
    /// The status light: one glanceable dot in the orders list. Colour carries the meaning
    /// (red point of action / amber waiting / green settled / grey closed or refunded), and
    /// the label says it without colour. The glyph is tagged an image so a settled order is
    /// never mistaken for a click.
    /// </summary>
    public static string Light(IPluginContext ctx, string status)
    {
        // Maps a status to a dot tone and a meaning key: paid needs action, awaiting_payment is
        // waiting, shipped or completed is done. Everything else, such as cancelled or refunded,
        // is closed and gets no tone class.
        var (tone, meaning) = status switch
        {
            "paid" => ("err", "todo"),
            "awaiting_payment" => ("warn", "waiting"),
            "shipped" or "completed" => ("ok", "done"),
            _ => ("", "closed"),
        };
        // The translated label goes into two attributes, so it is HTML-encoded before it is placed
        // between the quotes.
        var label = WebUtility.HtmlEncode(ctx.T("shop.adm.light." + meaning));
        // For paid this yields class ui-dot ui-dot-err; for cancelled it yields only ui-dot, with
        // no extra class.
        return $"<span class=\"ui-dot{(tone.Length > 0 ? " ui-dot-" + tone : "")}\" "
            + $"title=\"{label}\" role=\"img\" aria-label=\"{label}\"></span>";
    }

    /// <summary>
    /// Builds the order list: a recent page plus every order still in an open status, merged
    /// without duplicates and sorted newest first. A filter above the table carries per-status
    /// counts from the database. Narrowing the rows to one filter is done through each row's Tags,
    /// and search through each row's search text.
    /// </summary>
    public static async Task<PluginResult> OrdersAsync(IPluginContext ctx, CancellationToken ct)
    {
        // An empty q parameter becomes null, so the store is asked without a search term.
        var store = new ShopStore(ctx.Data);
        // q, not search: a query key of ?search= is page navigation's jump (SearchPage),
        // so a shop search named that way never reached the plugin at all.
        string? search = ctx.Request.Q("q").Length > 0 ? ctx.Request.Q("q") : null;

        // The latest page plus every open order, so nothing still waiting on the operator
        // drops off the list; newest first.
        var (page, total) = await store.OrdersAsync(null, search, 0, 0, 400, ct);
        // Keyed by id, so the open-status queries below add only the orders the first page lacks;
        // TryAdd keeps the copy already present.
        var byId = page.ToDictionary(o => o.Id);
        // Orders in these three statuses are fetched again, with 0 where the page call passes 400,
        // and merged in. An old order still to be paid, shipped or completed therefore stays in
        // the list.
        foreach (var s in new[] { "awaiting_payment", "paid", "shipped" })
        {
            // The search term is applied here as well, so a search does not pull in unmatched open
            // orders.
            foreach (var o in (await store.OrdersAsync(s, search, 0, 0, 0, ct)).Items)
            {
                byId.TryAdd(o.Id, o);
            }
        }

        // Re-sorts the merged set: newest CreatedUtc first, and the higher id first when two
        // orders share a timestamp, so the order is stable.
        var orders = byId.Values
            .OrderByDescending(o => o.CreatedUtc)
            .ThenByDescending(o => o.Id)
            .ToList();

        // One count per status, from the database -- they double as the filter's labels, and
        // deliberately count the whole archive, never just the page that is showing.
        var counts = new Dictionary<string, long>();
        // One database count per status in OrderStatus.All. The All label is the sum of these
        // counts, so an order in a status outside that list is not included.
        foreach (var s in OrderStatus.All)
        {
            counts[s] = await store.CountOrdersAsync(s, ct);
        }

        var chosen = OrderStatus.All.Contains(ctx.Request.Q("status"))
            ? ctx.Request.Q("status") : ctx.Request.Q("filter");

        var filters = new List<(string Key, string Label)>
        {
            ("", $"{ctx.T("shop.adm.all")} ({counts.Values.Sum()})"),
            ("todo", $"{ctx.T("shop.adm.filterTodo")} ({counts["paid"]})"),
        };
        filters.AddRange(OrderStatus.All.Select(s => (s, $"{ctx.T("shop.status." + s)} ({counts[s]})")));

        // Each row's first argument is the text the table search runs over: number, email, name
        // and invoice number. The date and payment columns are hidden on phones. The customer cell
        // links to that customer's admin page, or shows a dash when the order has no email.
        var table = Ui.Table(
        [
            Ui.Column("", header: true),
            Ui.Column(ctx.T("shop.adm.number")),
            Ui.Column(ctx.T("shop.adm.date")) with { Phone = false },
            Ui.Column(ctx.T("shop.adm.customer")),
            Ui.Column(ctx.T("shop.adm.payment")) with { Phone = false },
            Ui.Column(ctx.T("shop.total"), right: true),
            Ui.Column(ctx.T("shop.adm.status")),
            Ui.Column("", header: true),
        ],
            orders.Select(o => Ui.RowFor(
                $"{o.Number} {o.Email} {o.Name} {o.InvoiceNumber}",
                Ui.Html(Light(ctx, o.Status)),
                Ui.Text(o.Number) with { Inline = true, Strong = true },
                ShopTime.Local(o.CreatedUtc).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
                o.Email.Length > 0
                    ? (UiNode)Ui.Link(string.IsNullOrWhiteSpace(o.Name) ? o.Email : o.Name + " · " + o.Email,
                        ShopAdminCustomers.Url(o.Email), false)
                    : Ui.Text("—") with { Inline = true },
                ctx.T("shop.pay." + (o.PaymentProvider.Length == 0 ? "none" : o.PaymentProvider)),
                Money.Format(o.TotalCents, o.Currency, "de"),
                ListBadge(ctx, o.Status),
                Ui.Button(ctx.T("shop.adm.open"), OrderUrl(o.Id), UiButtonKind.Secondary, null, true))
            with { Tags = o.Status + (o.Status == "paid" ? " todo" : "") }),
            ctx.T("action.search"), 25, ctx.T("shop.adm.noOrders"))
        with
        {
            Filter = Ui.ListFilter(ctx.T("shop.adm.filter"), filters.ToArray())
            with
            {
                // When the chosen value matches no filter key, e.g. ?filter=xyz, Selected stays
                // null. An empty value matches the All key.
                Selected = filters.Any(o => o.Key == chosen) ? chosen : null,
            },
        };

        // When the total reported by the page query exceeds the rows shown, a muted note gives
        // both numbers; otherwise null is passed in its place.
        return PluginResult.Page(Ui.Stack(
            table,
            total > orders.Count
                ? Ui.Muted(ctx.T("shop.adm.showingLatest", orders.Count, total))
                : null
        ), ctx.T("shop.adm.orders"));
    }

    /// <summary>
    /// Serves the order detail page. A GET with slip=1 returns the packing slip. A POST runs the
    /// action named by the form and ends in a redirect back to the order page with a message. A
    /// POST with an action not handled here, and any other GET, falls through to render the page.
    /// </summary>
    public static async Task<PluginResult> OrderAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        var cfg = ShopConfig.From(ctx.Settings);

        // A malformed id, or one that names no order, goes back to the list and says so.
        if (!long.TryParse(ctx.Request.R("id"), out var id))
        {
            // The id comes from the route. The list page gets the notFound message with the error
            // flag set, as it does for an unknown id below.
            return PluginResult.Redirect(Section + "/orders", ctx.T("shop.adm.notFound"), true);
        }
        var order = await store.OrderAsync(id, ct);
        if (order is null)
        {
            return PluginResult.Redirect(Section + "/orders", ctx.T("shop.adm.notFound"), true);
        }

        // Who the order's history names for what is done here.
        var actor = "admin:" + ctx.User.Name;

        // Only a GET may ask for the slip, so a POST with slip=1 in the query still runs its
        // action. The slip's headers keep it out of shared caches and search indexes.
        if (!ctx.Request.IsPost && ctx.Request.Q("slip") == "1")
        {
            // The packing slip, built from the order's own lines.
            return PluginResult.Fragment(ShopSlip.Html(ctx, cfg,
                    order, await store.ItemsAsync(id, ct)))
                .WithHeader("Cache-Control", "private, no-store")
                .WithHeader("X-Robots-Tag", "noindex");
        }

        if (ctx.Request.IsPost)
        {
            // Every action returns to this order's page. The last argument of Redirect marks the
            // message as an error, so each outcome passes the negation of its success flag.
            var back = OrderUrl(id);

            // Actions are dispatched on ctx.Request.Action. Every case returns, so the page below
            // is only built for a GET or for an action not listed.
            switch (ctx.Request.Action)
            {
                case "paid":
                    // MarkPaidAsync reports whether the change was made; false shows the
                    // notPossible message as an error. The fixed history text and the actor are
                    // passed along with it.
                    var markedPaid = await ShopOrders.MarkPaidAsync(ctx, cfg, id, actor,
                        "Vom Betreiber als bezahlt markiert", null, null, ct);
                    return PluginResult.Redirect(back,
                        markedPaid ? ctx.T("shop.adm.markedPaid") : ctx.T("shop.adm.notPossible"), !markedPaid);
                case "cancel":
                    // Whether to notify the customer is read from the presence of the notify key
                    // in the form, not from its value, as for ship.
                    var cancelled = await ShopOrders.CancelAsync(ctx, cfg, id,
                        "admin", actor, "Vom Betreiber storniert", ctx.Request.Form.ContainsKey("notify"), ct);
                    return PluginResult.Redirect(back,
                        cancelled ? ctx.T("shop.adm.cancelled") : ctx.T("shop.adm.notPossible"), !cancelled);
                case "ship":
                    // Tracking and carrier go to ShipAsync as typed; the carrier is passed as the
                    // last argument, after the cancellation token.
                    var shipped = await ShopOrders.ShipAsync(ctx, id, ctx.Request.F("tracking"),
                        actor, ctx.Request.Form.ContainsKey("notify"), ct,
                        ctx.Request.F("carrier"));
                    return PluginResult.Redirect(back,
                        shipped ? ctx.T("shop.adm.shipped") : ctx.T("shop.adm.notPossible"), !shipped);
                case "complete":
                    // Complete is offered for paid and shipped orders; ShopOrders decides whether
                    // the change is allowed.
                    var done = await ShopOrders.CompleteAsync(ctx, id, actor, ct);
                    return PluginResult.Redirect(back,
                        done ? ctx.T("shop.adm.completed") : ctx.T("shop.adm.notPossible"), !done);
                case "note":
                    // A blank or whitespace-only note is dropped, and the page reloads without a
                    // message.
                    if (ctx.Request.F("text").Trim().Length > 0)
                    {
                        await store.AddEventAsync(id, "note", ctx.Request.F("text").Trim(), actor, null, ct);
                    }
                    return PluginResult.Redirect(back);
                case "tracking":
                    // Saves tracking and carrier directly on the order, without a status change or
                    // a history event; the carrier first passes through ShopTracking.Clean.
                    await store.UpdateOrderAsync(id, new Dictionary<string, object?>
                    {
                        ["tracking"] = ctx.Request.F("tracking").Trim(),
                        ["carrier"] = ShopTracking.Clean(ctx.Request.F("carrier")),
                    }, ct);
                    return PluginResult.Redirect(back, ctx.T("shop.adm.saved"), false);
                case "resend":
                    var mail = ctx.Request.F("mail");
                    // The mail key comes from the form, so it is checked against the mails this
                    // order's status allows. Any other value, e.g. shop.order.shipped on an unpaid
                    // order, is refused.
                    if (!ResendableMails(order).Contains(mail))
                    {
                        return PluginResult.Redirect(back, ctx.T("shop.adm.notPossible"), true);
                    }
                    var resendItems = await store.ItemsAsync(id, ct);
                    // Collects the files behind the order's download grants for the resent mail's
                    // download lines, skipping revoked grants and files the store no longer
                    // returns.
                    var files = new List<ProductFile>();
                    foreach (var dl in await store.DownloadsOfOrderAsync(id, ct))
                    {
                        if (dl.Revoked)
                        {
                            continue;
                        }
                        var file = await store.FileAsync(dl.FileId, ct);
                        if (file is not null)
                        {
                            files.Add(file);
                        }
                    }
                    // SendAsync gets a callback that fills the mail's variables: download lines,
                    // the invoice URL carrying the order's access token, and bank instructions for
                    // bank orders only. Other orders get an empty payment_info.
                    var sent = await ShopMail.SendAsync(ctx, store, mail, order, resendItems,
                        v =>
                        {
                            v["downloads"] = ShopMail.DownloadLines(ctx, order, files, order.Locale);
                            // Number and token are URL-escaped because they go into the path and
                            // the query string.
                            v["invoice_url"] = $"{ctx.Site.Origin}/shop/invoice/{Uri.EscapeDataString(order.Number)}"
                                + $"?t={Uri.EscapeDataString(order.AccessToken)}";
                            v["payment_info"] = order.PaymentProvider == "bank"
                                ? Payments.BankInstructions(ctx, cfg, order) : "";
                        },
                        null, ct);
                    // The result of SendAsync picks between mailSent and the mailFailed error.
                    return PluginResult.Redirect(back,
                        sent ? ctx.T("shop.adm.mailSent") : ctx.T("shop.adm.mailFailed"), !sent);
                case "refund":
                    // What the operator SAW, so a second tab that refunded in the meantime turns
                    // this submit into a notice with the fresh amount -- without it, "2000" after
                    // the other tab booked 1500 refunded the full 3500, above what was left.
                    if (ctx.Request.Form.ContainsKey("refunded")
                        && (!long.TryParse(ctx.Request.F("refunded"), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out var saw)
                            || saw != order.RefundedCents))
                    {
                        // A refunded value that is present but not an integer also counts as
                        // stale. A form without the field skips this check.
                        return PluginResult.Redirect(back, ctx.T("shop.adm.refundStale",
                            Money.Format(order.RefundedCents, order.Currency, "de")), true);
                    }

                    // Money.TryParse turns the typed amount into cents, which must be above zero
                    // and at most RefundableCents. With 2000 refundable, a delta of 1500 passes
                    // and 2500 is refused.
                    if (!Money.TryParse(ctx.Request.F("amount"), out var delta) || delta <= 0
                        || delta > order.RefundableCents)
                    {
                        return PluginResult.Redirect(back, ctx.T("shop.adm.refundRange",
                            Money.Format(order.RefundableCents, order.Currency, "de")), true);
                    }

                    // Restock is a checkbox, so the presence of the key means yes; it is passed to
                    // whichever refund path runs.
                    var restock = ctx.Request.Form.ContainsKey("restock");
                    // The provider paths get the delta. The manual path gets the new running total
                    // instead: 1500 already refunded plus a delta of 2000 gives 3500.
                    try
                    {
                        // A provider refund needs the provider name, a stored payment intent and a
                        // ready config. Missing any one of these falls through to the manual
                        // record. The refund form's help text uses the same test.
                        if (order.PaymentProvider == "stripe" && order.PaymentIntent.Length > 0 && cfg.StripeReady)
                        {
                            await StripePayments.RefundAsync(ctx, cfg, order, delta, actor, restock, ct);
                        }
                        else if (order.PaymentProvider == "paypal" && order.PaymentIntent.Length > 0 && cfg.PayPalReady)
                        {
                            await PayPalPayments.RefundAsync(ctx, cfg, order, delta, actor, restock, ct);
                        }
                        else
                        {
                            // No provider to move the money: the refund is only recorded.
                            await ShopOrders.ApplyRefundAsync(ctx, id,
                                order.RefundedCents + delta, actor, "Erstattung manuell erfasst", restock, ct);
                        }
                    }
                    catch (StripeException ex)
                    {
                        // A provider error is shown with its message as an error redirect.
                        // Exceptions of other types are not caught here.
                        return PluginResult.Redirect(back, ctx.T("shop.adm.refundFailed", ex.Message), true);
                    }
                    catch (PayPalException ex)
                    {
                        return PluginResult.Redirect(back, ctx.T("shop.adm.refundFailed", ex.Message), true);
                    }
                    return PluginResult.Redirect(back, ctx.T("shop.adm.refunded"), false);
            }
        }

        // The order's detail page: a plain load, or an action this page does not know.
        var items = await store.ItemsAsync(id, ct);
        // Lines and history events for the page; the events fill the history table below.
        var events = await store.EventsAsync(id, ct);

        var invoice = await store.InvoiceOfOrderAsync(id, ct);
        // Document buttons: invoice view and PDF only when an invoice exists, one PDF button per
        // credit note, and then always the packing slip and the customer's own order view, all
        // opening in new tabs.
        var docActions = new List<UiNode>();
        if (invoice is not null)
        {
            docActions.Add(Ui.Button(
                ctx.T("shop.invoice") + " " + invoice.Number,
                $"/shop/invoice/{Uri.EscapeDataString(order.Number)}",
                UiButtonKind.Secondary, "ti-file-invoice", true) with { NewTab = true });
            docActions.Add(Ui.Button(ctx.T("shop.pdf"),
                $"/shop/invoice/{Uri.EscapeDataString(order.Number)}?pdf=1",
                UiButtonKind.Secondary, "ti-file-type-pdf", true) with { NewTab = true });
        }
        foreach (var credit in await store.CreditNotesOfOrderAsync(id, ct))
        {
            // A credit note uses the same invoice route, named by its own number in the doc
            // parameter.
            docActions.Add(Ui.Button(
                ctx.T("shop.creditNote") + " " + credit.Number,
                $"/shop/invoice/{Uri.EscapeDataString(order.Number)}?doc={Uri.EscapeDataString(credit.Number)}&pdf=1",
                UiButtonKind.Secondary, "ti-file-type-pdf", true) with { NewTab = true });
        }
        // Points back to this same page with slip=1, which the GET branch above answers with the
        // slip.
        docActions.Add(Ui.Button(ctx.T("shop.slip"),
            OrderUrl(id) + "?slip=1",
            UiButtonKind.Secondary, "ti-package-export", true) with { NewTab = true });
        docActions.Add(Ui.Button(ctx.T("shop.adm.customerView"),
            $"/shop/order/{Uri.EscapeDataString(order.Number)}", UiButtonKind.Secondary,
            "ti-external-link", true) with { NewTab = true });

        // Amounts on this page in the order's own currency, not the shop's configured one.
        string Amount(long cents) => Money.Format(cents, order.Currency, "de");

        // pageButtons go into the page head, dialogs are placed right after it, and actions are
        // the cards appended to the overview column.
        var pageButtons = new List<UiNode>();
        var dialogs = new List<UiNode>();
        var actions = new List<UiNode>();
        // An order awaiting payment gets mark paid with a confirm prompt, and a cancel button that
        // opens the cancel dialog instead of posting directly.
        if (order.Status == "awaiting_payment")
        {
            pageButtons.Add(Ui.Action(ctx.T("shop.adm.markPaid"), "paid", null,
                UiButtonKind.Primary, ctx.T("shop.adm.markPaidConfirm"), "ti-check") with { WithLabel = true });
            pageButtons.Add(Ui.Submit(ctx.T("shop.adm.cancelOrder"), UiButtonKind.Danger,
                null, null, null, "ti-x", true) with { Opens = "cancel-dialog" });
            // The dialog's form posts action=cancel, and its notify checkbox starts checked.
            dialogs.Add(Ui.Dialog("cancel-dialog", ctx.T("shop.adm.cancelOrder"),
                Ui.Text(ctx.T("shop.adm.cancelConfirm")),
                Ui.Form(
                    Ui.Checkbox("notify", ctx.T("shop.adm.notifyCustomer"), true),
                    Ui.FormActions(Ui.Submit(ctx.T("shop.adm.cancelOrder"), UiButtonKind.Danger,
                        "action", "cancel")))));
        }
        // A cancelled bank order whose payment time expired gets a secondary mark-paid button with
        // its own confirm text. It posts the same paid action as above.
        if (RevivableByHand(order))
        {
            pageButtons.Add(Ui.Action(ctx.T("shop.adm.markPaid"), "paid", null,
                UiButtonKind.Secondary, ctx.T("shop.adm.markPaidRevive"), "ti-check") with { WithLabel = true });
        }
        if (order.Status == "paid")
        {
            // A paid order gets the ship dialog, with the carrier picker, the tracking prefilled
            // from the order, and notify checked.
            pageButtons.Add(Ui.Submit(ctx.T("shop.adm.markShipped"), UiButtonKind.Primary,
                null, null, null, "ti-truck-delivery", true) with { Opens = "ship-dialog" });
            dialogs.Add(Ui.Dialog("ship-dialog", ctx.T("shop.adm.shipping"),
                Ui.Form(
                    CarrierSelect(ctx, cfg, order),
                    Ui.Input("tracking", ctx.T("shop.tracking"), order.Tracking),
                    Ui.Checkbox("notify", ctx.T("shop.adm.notifyCustomer"), true),
                    Ui.FormActions(Ui.Submit(ctx.T("shop.adm.markShipped"), UiButtonKind.Primary,
                        "action", "ship")))));
        }
        if (order.Status is "shipped" or "paid")
        {
            // Complete is the primary button once the order is shipped, and a secondary one while
            // it is only paid.
            pageButtons.Add(Ui.Action(ctx.T("shop.adm.complete"), "complete", null,
                order.Status == "shipped" ? UiButtonKind.Primary : UiButtonKind.Secondary,
                ctx.T("shop.adm.completeConfirm"), "ti-circle-check") with { WithLabel = true });
        }

        // The refund card shows only when OrderStatus.IsPaid accepts the status and
        // RefundableCents is above zero.
        if (OrderStatus.IsPaid(order.Status) && order.RefundableCents > 0)
        {
            // The same three-part test as the refund POST, used here only to pick the help text.
            var viaProvider = order.PaymentIntent.Length > 0
                && ((order.PaymentProvider == "stripe" && cfg.StripeReady)
                    || (order.PaymentProvider == "paypal" && cfg.PayPalReady));
            // The hidden refunded field carries the amount as rendered, e.g. 1500, which the POST
            // compares with the stored value. The amount field starts at the full refundable sum.
            actions.Add(Ui.Card(ctx.T("shop.adm.refund"), Ui.Form(
                Ui.Hidden("refunded", Intl(order.RefundedCents)),
                Ui.Input("amount", ctx.T("shop.adm.refundAmount", order.Currency),
                    Money.ForInput(order.RefundableCents)) with
                {Help = ctx.T(viaProvider ? "shop.adm.refundStripeHelp" : "shop.adm.refundManualHelp",
                    Money.Format(order.RefundableCents, order.Currency, "de"))},
                Ui.Checkbox("restock", ctx.T("shop.adm.restock"), false),
                Ui.FormActions(Ui.Submit(ctx.T("shop.adm.doRefund"), UiButtonKind.Danger,
                    "action", "refund", ctx.T("shop.adm.refundConfirm"))))));
        }
        // Tracking can be edited while the order is paid, shipped or completed.
        if (order.Status is "paid" or "shipped" or "completed")
        {
            // The tracking link is shown only when ShopTracking builds a non-empty URL.
            var url = ShopTracking.UrlOf(cfg, order);
            actions.Add(Ui.Card(ctx.T("shop.tracking"), Ui.Form(
                    CarrierSelect(ctx, cfg, order),
                    Ui.Input("tracking", ctx.T("shop.tracking"), order.Tracking),
                    Ui.FormActions(Ui.Submit(ctx.T("shop.adm.saveTracking"), UiButtonKind.Secondary,
                        "action", "tracking"))),
                url.Length > 0 ? Ui.Link(ctx.T("shop.trackShipment"), url, true) : null));
        }
        var resendable = ResendableMails(order);
        // The mail picker starts on the last mail in the list, the one for the order's latest
        // step. The list always holds at least the placement mail, so [^1] exists.
        actions.Add(Ui.Card(ctx.T("shop.adm.mails"), Ui.Form(
            Ui.Select("mail", ctx.T("shop.adm.mail"), resendable[^1],
                resendable.Select(m => Ui.Option(m, MailLabel(ctx, m))).ToArray()),
            Ui.FormActions(Ui.Submit(ctx.T("shop.adm.resend"), UiButtonKind.Secondary,
                "action", "resend")))));
        // A note form posting action=note; the text area starts empty.
        actions.Add(Ui.Card(ctx.T("shop.adm.noteTitle"), Ui.Form(
            Ui.TextArea("text", ctx.T("shop.adm.note"), "", 2),
            Ui.FormActions(Ui.Submit(ctx.T("shop.adm.addNote"), UiButtonKind.Secondary,
                "action", "note")))));

        // History rows show local time to the second. Warning, mail-failed and payment-failed
        // events render as alerts, and all other events as plain text.
        var history = Ui.Table(
        [
            Ui.Column(ctx.T("shop.adm.date")),
            Ui.Column(ctx.T("shop.adm.by")),
            Ui.Column(ctx.T("shop.adm.what")),
        ],
            events.Select(e => Ui.Row(
                ShopTime.Local(e.CreatedUtc).ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                e.Actor,
                e.Kind is "warning" or "mail-failed" or "payment-failed"
                    ? (UiNode)Ui.Alert(e.Text, UiTone.Warning) : (UiNode)(Ui.Text(e.Text) with { Inline = true }))),
            null, 0, "—");

        // Details, customer and documents cards. The status line appends the translated cancel
        // reason when one is set, and payment appends the paid time when PaidUtc has a value.
        // Addresses arrive as multi-line text: carriage returns are removed and the lines joined
        // with commas. An incomplete shipping address shows a dash.
        var overview = new List<UiNode>
        {
            Ui.Card(ctx.T("shop.adm.details"),
                Ui.KeyValue(
                    (ctx.T("shop.adm.status"),
                        ctx.T("shop.status." + order.Status)
                        + (order.CancelReason.Length > 0 ? " (" + ctx.T("shop.cancel." + order.CancelReason) + ")" : "")),
                    (ctx.T("shop.adm.date"), When(order.CreatedUtc)),
                    (ctx.T("shop.adm.payment"), ctx.T("shop.pay." + (order.PaymentProvider.Length == 0 ? "none" : order.PaymentProvider))
                        + (order.PaidUtc is { } ? " · " + When(order.PaidUtc.Value) : "")),
                    (ctx.T("shop.adm.terms"),
                        order.TermsVersion + " · " + When(order.TermsAcceptedUtc)
                        + (order.WithdrawalWaiver ? " · " + ctx.T("shop.adm.waiverGiven") : "")))),
            Ui.Card(ctx.T("shop.adm.customer"),
                Ui.KeyValue(
                    (ctx.T("shop.adm.customer"),
                        (string.IsNullOrWhiteSpace(order.Name) ? "" : order.Name + " · ") + order.Email
                        + (order.Phone.Length > 0 ? " · " + order.Phone : "")
                        + (order.MemberId > 0 ? " · " + ctx.T("shop.adm.hasAccount") : " · " + ctx.T("shop.adm.guest"))),
                    (ctx.T("shop.billingAddress"), string.Join(", ", order.Billing.Lines("de")
                        .Replace("\r", "").Split('\n'))),
                    (ctx.T("shop.shippingAddress"), order.Shipping.IsComplete
                        ? string.Join(", ", order.Shipping.Lines("de").Replace("\r", "").Split('\n'))
                        : "—"),
                    (ctx.T("shop.shippingMethod"), order.ShippingMethod.Length > 0 ? order.ShippingMethod : "—"),
                    (ctx.T("shop.tracking"), order.Tracking.Length == 0 ? "—"
                        : (ShopTracking.NameOf(cfg, order) is { Length: > 0 } carrierName ? carrierName + " · " : "")
                          + order.Tracking),
                    (ctx.T("shop.adm.customerNote"), order.Note.Length > 0 ? order.Note : "—")),
                // The way to the customer's own page in the admin.
                order.Email.Length > 0
                    ? Ui.Link(ctx.T("shop.adm.cust.page"), ShopAdminCustomers.Url(order.Email), false)
                    : null),
            Ui.Card(ctx.T("shop.adm.documents"), Ui.Inline(docActions.ToArray())),
        };
        // The action cards follow the three fixed cards, in the order they were added above.
        overview.AddRange(actions);

        // Totals rows: subtotal, shipping, tax included and total. For a small-business order the
        // tax row shows a label instead of an amount.
        var totals = new List<(string, string)>
        {
            (ctx.T("shop.subtotal"), Amount(order.SubtotalCents)),
            (ctx.T("shop.shipping"), Amount(order.ShippingCents)),
            (ctx.T("shop.adm.vatIncluded"), order.SmallBusiness
                ? ctx.T("shop.adm.smallBusiness")
                : Amount(order.TaxCents) + (order.TaxNote.Length > 0 ? " · " + ctx.T("shop.adm.taxNote." + order.TaxNote) : "")),
            (ctx.T("shop.total"), Amount(order.TotalCents)),
        };
        if (order.DiscountCents > 0 || order.CouponCode.Length > 0)
        {
            // The coupon row goes in at index 1, right after the subtotal. A code with no discount
            // shows a zero amount.
            totals.Insert(1, (ctx.T("shop.adm.coupon"), order.CouponCode + " (−" + Amount(order.DiscountCents) + ")"));
        }
        // The refunded amount is listed after the total, not subtracted from it.
        if (order.RefundedCents > 0)
        {
            totals.Add((ctx.T("shop.refunded"), Amount(order.RefundedCents)));
        }

        // Page head first, then the dialogs its buttons open.
        var stack = new List<UiNode>
        {
            Ui.PageHead(null, ctx.T("shop.orderNo", order.Number), pageButtons.ToArray()),
        };
        stack.AddRange(dialogs);
        // Items with the totals and the history card form one part of the columns, and the
        // overview cards the other.
        stack.Add(Ui.Columns(
        [
            Ui.Card(ctx.T("shop.adm.items"),
                Ui.Table(
                [
                    Ui.Column(ctx.T("shop.item")),
                    Ui.Column(ctx.T("shop.adm.sku")),
                    Ui.Column(ctx.T("shop.qty"), right: true),
                    Ui.Column(ctx.T("shop.price"), right: true),
                    Ui.Column(ctx.T("shop.adm.vat"), right: true),
                    Ui.Column(ctx.T("shop.total"), right: true),
                ],
                    items.Select(i => Ui.Row(
                        i.DisplayTitle + (i.Kind == "digital" ? " · " + ctx.T("shop.digital") : ""),
                        i.Sku, i.Qty, Amount(i.UnitCents), Money.Percent(i.TaxBp) + " %", Amount(i.LineCents))),
                    null, 0, "—"),
                Ui.KeyValue(totals.ToArray())),
            Ui.Card(ctx.T("shop.history"), history),
        ], overview));

        return PluginResult.Page(Ui.Stack(stack.ToArray()), ctx.T("shop.orderNo", order.Number));
    }

    /// <summary>
    /// Formats a UTC time as local shop time to the minute. A null value, such as an unset terms
    /// time, shows a dash.
    /// </summary>
    internal static string When(DateTime? d) =>
        d.HasValue
            ? ShopTime.Local(d.Value).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
            : "—";

    /// <summary>
    /// Every mail the order could have gotten by the time the admin looks: the placement
    /// mail always, the payment confirmation once paid, the shipping mail once shipped, the
    /// cancellation once cancelled.
    /// </summary>
    internal static List<string> ResendableMails(Order order)
    {
        // The placement mail is always first, so the list is never empty.
        var list = new List<string> { "shop.order.placed" };
        // Refunded counts as paid here, so a refunded order can still resend its payment mail. A
        // shipped order yields placed, paid and shipped.
        if (order.Status is "paid" or "shipped" or "completed" or "refunded")
        {
            list.Add("shop.order.paid");
        }
        if (order.Status is "shipped" or "completed")
        {
            list.Add("shop.order.shipped");
        }
        // A cancelled order yields placed and cancelled.
        if (order.Status == "cancelled")
        {
            list.Add("shop.order.cancelled");
        }
        return list;
    }

    /// <summary>
    /// The label of a mail key for the picker. Any key not named here, which from ResendableMails
    /// can only be shop.order.placed, gets the placement label.
    /// </summary>
    private static string MailLabel(IPluginContext ctx, string mail) => mail switch
    {
        "shop.order.paid" => ctx.T("shop.adm.mailPaid"),
        "shop.order.shipped" => ctx.T("shop.adm.mailShipped"),
        "shop.order.cancelled" => ctx.T("shop.adm.mailCancelled"),
        _ => ctx.T("shop.adm.mailPlaced"),
    };

    /// <summary>
    /// A bank order that was cancelled because its payment time ran out can still be marked
    /// paid by hand, when the money arrives late.
    /// </summary>
    internal static bool RevivableByHand(Order order) =>
        order.Status == "cancelled"
        && order.PaymentProvider == "bank"
        && order.CancelReason == "expired"
        && OrderStatus.CanMove(order.Status, "paid");

    /// <summary>
    /// The carrier picker shared by the tracking card and the ship dialog: an empty choice,
    /// the known carriers, and "Custom" for a provider the list does not carry.
    /// </summary>
    private static UiSelect CarrierSelect(IPluginContext ctx, ShopConfig cfg, Order order) => Ui.Select(
        "carrier", ctx.T("shop.carrier"),
        order.Carrier.Length > 0 ? order.Carrier : cfg.Carrier,
        ShopTracking.All.Select(c => Ui.Option(c.Key, c.Name))
            .Prepend(Ui.Option("", ctx.T("set.carrierNone")))
            .Append(Ui.Option("custom", ctx.T("set.carrierCustom")))
            .ToArray());

    // --- Tile, card, badge, source ---------------------------------------------------------

    public static async Task<UiStat> TileAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        var toShip = await store.CountOrdersAsync("paid", ct);
        var open = await store.CountOrdersAsync("awaiting_payment", ct);
        // The tile shows the paid count as its value and the awaiting count in its hint, and links
        // to the paid filter like the dashboard's first tile.
        return Ui.Stat(ctx.T("shop.adm.tile"), Intl(toShip),
            ctx.T("shop.adm.tileHint", open), toShip > 0 ? UiTone.Warning : UiTone.Neutral,
            Section + "/orders?status=paid");
    }

    public static async Task<DashboardCard> DashboardCardAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Asks the store the same way as the dashboard's latest list, but with 30 in place of 8.
        var (orders, _) = await new ShopStore(ctx.Data).OrdersAsync(null, null, 0, 0, 30, ct);
        // Each row shows the order number and total, the local time without the year, and the
        // status text as its badge.
        return new DashboardCard(ctx.T("shop.adm.cardTitle"),
            orders.Select(o => new DashboardRow(
                ctx.T("shop.orderNo", o.Number) + " · " + Money.Format(o.TotalCents, o.Currency, "de"),
                OrderUrl(o.Id))
            {
                Icon = "ti-receipt",
                Meta = ShopTime.Local(o.CreatedUtc).ToString("dd.MM. HH:mm", CultureInfo.InvariantCulture),
                Badge = ctx.T("shop.status." + o.Status),
            }).ToList())
        { AllUrl = Section + "/orders", AllLabel = ctx.T("shop.adm.dash.allOrders"),
          EmptyText = ctx.T("shop.adm.noOrders") };
    }

    /// <summary>
    /// Entry point for the host's attention list; null makes NotesAsync fetch the low-stock
    /// products itself.
    /// </summary>
    public static Task<IEnumerable<AttentionNote>> AttentionAsync(IPluginContext ctx, CancellationToken ct) =>
        NotesAsync(ctx, null, ct);

    /// <summary>
    /// Everything that wants the operator's attention -- in one place, so the dashboard
    /// and the plugin notification are the same list.
    /// </summary>
    /// <param name="lowStock">
    /// The low-stock products, when the caller already has them -- the dashboard fetches
    /// them for its stock tile, and asking the database for the identical answer twice on
    /// every page load is not needed. Null means "ask".
    /// </param>
    private static async Task<IEnumerable<AttentionNote>> NotesAsync(IPluginContext ctx,
        IReadOnlyList<Product>? lowStock, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        var cfg = ShopConfig.From(ctx.Settings);
        // Notes are added in a fixed order, and the dashboard shows only the first six, so the
        // earlier checks are the ones shown when many apply.
        var notes = new List<AttentionNote>();

        // Withdrawals that came in and are not handled yet.
        var left = await store.CountWithdrawalsAsync("received", ct);
        // Any withdrawal still in received status makes an urgent note pointing to the withdrawals
        // page.
        if (left > 0)
        {
            notes.Add(new AttentionNote(
                ctx.T("shop.wd.att", left), ctx.T("shop.wd.attText"),
                Section + "/withdrawals")
            { Tone = UiTone.Urgent, Icon = "ti-arrow-back-up" });
        }

        var orders = ctx.Data.Table("orders");
        // Counted straight on the orders table: an order still in paid status counts as stale once
        // its paid time is more than three days back.
        var stale = await orders.CountAsync(DataQuery.Everything
            .Eq("status", "paid")
            .Where("paid", DataOp.Less, DateTime.UtcNow.AddDays(-3)), ct);
        if (stale > 0)
        {
            notes.Add(new AttentionNote(
                stale == 1 ? ctx.T("shop.adm.attStaleOne") : ctx.T("shop.adm.attStale", stale), "",
                Section + "/orders?status=paid")
            { Tone = UiTone.Warning, Icon = "ti-package" });
        }
        // Bank orders awaiting payment count once created more than half the bank hold days ago,
        // and never less than two days ago. 10 hold days gives 5; 3 hold days gives 1, which is
        // raised to 2.
        var openBank = await orders.CountAsync(DataQuery.Everything
            .Eq("status", "awaiting_payment")
            .Eq("payment_provider", "bank")
            .Where("created", DataOp.Less, DateTime.UtcNow.AddDays(-Math.Max(2, cfg.BankHoldDays / 2))), ct);
        if (openBank > 0)
        {
            notes.Add(new AttentionNote(
                openBank == 1 ? ctx.T("shop.adm.attBankOne") : ctx.T("shop.adm.attBank", openBank),
                ctx.T("shop.adm.attBankText"),
                Section + "/orders?status=awaiting_payment")
            { Tone = UiTone.Info, Icon = "ti-building-bank" });
        }
        // Reuses the dashboard's list when given; otherwise asks the store with the same
        // threshold.
        var low = lowStock ?? await store.LowStockAsync(cfg.LowStock, ct);
        if (low.Count > 0)
        {
            // The note text names at most five products, each with its stock in brackets.
            notes.Add(new AttentionNote(
                low.Count == 1 ? ctx.T("shop.adm.attLowOne") : ctx.T("shop.adm.attLow", low.Count),
                string.Join(", ", low.Take(5).Select(p => $"{p.Title} ({p.Stock})")),
                Section + "/products")
            { Tone = UiTone.Warning, Icon = "ti-alert-triangle" });
        }
        // A payment method that was switched on but cannot take money.
        if (cfg.StripeEnabled && !cfg.StripeReady)
        {
            // Stripe switched on but not ready is urgent, as is Stripe ready without a webhook
            // secret. The webhook note includes the URL to register.
            notes.Add(new AttentionNote(ctx.T("shop.adm.attStripeKey"), ctx.T("shop.adm.attStripeKeyText"),
                Section + "/_settings")
            { Tone = UiTone.Urgent });
        }
        if (cfg.StripeReady && cfg.StripeWebhookSecret.Length == 0)
        {
            notes.Add(new AttentionNote(ctx.T("shop.adm.attWebhook"),
                ctx.T("shop.adm.attWebhookText", ctx.Site.Origin + "/shop/webhook/stripe"),
                Section + "/_settings")
            { Tone = UiTone.Urgent });
        }
        // The overrides that will not apply, so the dashboard names the line instead
        // of saving a row that silently does nothing.
        List<string>? badOverrides = null;
        // Overrides are parsed only when OSS is on. ParseOverrides fills badOverrides with the
        // lines it rejects, and the note gives their count and the first one.
        if (cfg.Oss)
        {
            badOverrides = new List<string>();
            ShopTax.ParseOverrides(cfg.TaxRateOverrides, badOverrides);
        }
        if (badOverrides is { Count: > 0 })
        {
            notes.Add(new AttentionNote(ctx.T("shop.adm.attTaxRates", badOverrides.Count),
                ctx.T("shop.adm.attTaxRatesText", badOverrides[0]),
                Section + "/_settings")
            { Tone = UiTone.Warning });
        }
        if (cfg.PayPalEnabled && !cfg.PayPalReady)
        {
            notes.Add(new AttentionNote(ctx.T("shop.adm.attPayPalKey"), ctx.T("shop.adm.attPayPalKeyText"),
                Section + "/_settings")
            { Tone = UiTone.Urgent });
        }
        // A missing PayPal webhook id raises only a warning, unlike the urgent Stripe webhook
        // note.
        if (cfg.PayPalReady && cfg.PayPalWebhookId.Length == 0)
        {
            notes.Add(new AttentionNote(ctx.T("shop.adm.attPayPalWebhook"),
                ctx.T("shop.adm.attPayPalWebhookText", ctx.Site.Origin + "/shop/webhook/paypal"),
                Section + "/_settings")
            { Tone = UiTone.Warning });
        }
        // With neither card provider ready and bank transfer off, no payment method can take
        // money.
        if (!cfg.StripeReady && !cfg.PayPalReady && !cfg.BankEnabled)
        {
            notes.Add(new AttentionNote(ctx.T("shop.adm.attNoPayment"), ctx.T("shop.adm.attNoPaymentText"),
                Section + "/_settings")
            { Tone = UiTone.Urgent });
        }
        // A missing seller name or address raises an info note.
        if (cfg.SellerName.Length == 0 || cfg.SellerAddress.Length == 0)
        {
            notes.Add(new AttentionNote(ctx.T("shop.adm.attSeller"), ctx.T("shop.adm.attSellerText"),
                Section + "/_settings")
            { Tone = UiTone.Info });
        }
        // No shipping rate while there is something that has to travel; and goods that can
        // only be picked up while no pickup rate exists.
        var products = ctx.Data.Table("products");
        // Active products of any kind except digital count as goods that need a shipping or pickup
        // rate.
        var physical = DataQuery.Everything
            .Eq("active", true)
            .Where("kind", DataOp.NotEqual, "digital");
        var activeRates = await store.RatesAsync(true, ct);
        // The product count runs only when there are no active rates, because && short-circuits.
        var shipping = activeRates.Count == 0 && await products.CountAsync(physical, ct) > 0;
        if (shipping)
        {
            notes.Add(new AttentionNote(ctx.T("shop.adm.attShipping"), ctx.T("shop.adm.attShippingText"),
                Section + "/shipping")
            { Tone = UiTone.Urgent });
        }
        else if (!activeRates.Any(r => r.Pickup))
        {
            // Reached when rates exist or no physical products exist, and only if none of the
            // active rates is a pickup rate. Pickup-only physical products then need one.
            var pickupOnly = await products.CountAsync(physical.Eq("pickup_only", true), ct);
            if (pickupOnly > 0)
            {
                notes.Add(new AttentionNote(ctx.T("shop.adm.attPickup"),
                    ctx.T("shop.adm.attPickupText", pickupOnly),
                    Section + "/shipping")
                { Tone = UiTone.Urgent });
            }
        }
        // The list is returned even when empty; the dashboard then shows its all-good line.
        return notes;
    }

    /// <summary>The shop's one queue: orders that are paid and waiting for the operator.</summary>
    public static async Task<string?> BadgeAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The same paid count as the tile. It returns null rather than "0" when nothing is
        // waiting.
        var toShip = await new ShopStore(ctx.Data).CountOrdersAsync("paid", ct);
        return toShip > 0 ? Intl(toShip) : null;
    }
}
