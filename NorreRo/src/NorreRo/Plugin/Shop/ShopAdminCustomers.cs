/*
 * Builds one customer's detail page from the order table alone. It decodes an email from the
 * route, gathers every order under that address plus those from the linked member account, and
 * derives contact data, addresses, spend figures and an order list from them. Key and FromKey
 * round-trip an email through a path segment, and Url uses Key so links and the handler agree on
 * the same trimmed, lowercased form. A formats an address both for display and as the key for
 * removing duplicate addresses; D formats local dates.
 */
using System.Globalization;
using System.Text;
using NorreRo.Plugin.Abstractions;

// Admin views: /admin/p/shop/customers collects every email that ever ordered in the shop, with
// all orders, total spend and the saved addresses from the most recent order. No customer
// database exists; the page is a grouped view of the order table, nothing is written anywhere.
namespace NorreRo.Plugin.Shop;

internal static class ShopAdminCustomers {
  private const string Section = "/admin/p/shop";

  // Email addresses travel urlsafe-base64 encoded: "@" is awkward in a path segment and Razor's
  // tag-helper binding decodes the route value, which would break a raw address.
  public static string Key(string email) =>
    Convert.ToBase64String(Encoding.UTF8.GetBytes((email ?? "").Trim().ToLowerInvariant()))
      .TrimEnd('=').Replace('+', '-').Replace('/', '_');

  /// <summary>
  /// Reverses Key by swapping '-' and '_' back, restoring padding and decoding UTF-8. Blank,
  /// over-long or malformed keys, and text without '@', all yield "", which the handler treats as
  /// not found instead of throwing.
  /// </summary>
  public static string FromKey(string key) {
    if (string.IsNullOrWhiteSpace(key) || key.Length > 400) return "";
    try {
      string s = key.Replace('-', '+').Replace('_', '/');
      // Restores the '=' padding that Key trimmed: a 10-character key gets 10 % 4 = 2, so (4 - 2)
      // % 4 = 2 pads and becomes 12 characters, while a 12-character key gets (4 - 0) % 4 = 0
      // pads.
      s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
      string email = Encoding.UTF8.GetString(Convert.FromBase64String(s));
      return email.Contains('@') && email.Length <= 300 ? email : "";
    } catch (FormatException) { return ""; }
  }

  /// <summary>
  /// Key lowercases, so every link built here decodes to a lowercase address, and the handler must
  /// compare order emails without regard to case.
  /// </summary>
  public static string Url(string email) => "/admin/p/shop/customers/" + Key(email);

  // ---- customer detail --------------------------------------------------

  public static async Task<PluginResult> CustomerAsync(IPluginContext ctx, CancellationToken ct) {
    ShopStore store = new(ctx.Data);
    ShopConfig cfg = ShopConfig.From(ctx.Settings);
    string email = FromKey(ctx.Request.R("id"));
    if (email.Length == 0)
      return PluginResult.Redirect(
        Section + "/customers", ctx.T("shop.adm.notFound"), updated: true);

    // Every order ever placed with this address, including cancellations and unpaid attempts.
    // Matching ignores case so "A@B.de" and "a@b.de" count as the same customer; the second
    // query adds orders placed from the same member account under another address.
    var (all, _) = await store.OrdersAsync(null, email, 0, 0, 0, ct);
    // Keeps only orders whose email equals the decoded address, ignoring case, whatever else the
    // store query returned. If none remain, the page is treated as not found.
    var orders = all.Where(o => string.Equals(o.Email, email,
      StringComparison.OrdinalIgnoreCase)).ToList();
    if (orders.Count == 0)
      return PluginResult.Redirect(
        Section + "/customers", ctx.T("shop.adm.notFound"), updated: true);

    // Takes the first positive member id in the order the store returned; 0 means every order was
    // placed as a guest, and the account lookups below are skipped.
    long memberId = orders.Select(o => o.MemberId).FirstOrDefault(m => m > 0);
    if (memberId > 0) {
      // Orders already found by email are skipped by Id, so an order matching both queries is
      // listed once.
      var (more, _) = await store.OrdersAsync(null, null, memberId, 0, 0, ct);
      foreach (Order o in more)
        if (orders.All(x => x.Id != o.Id)) orders.Add(o);
    }
    // Newest first, with Id breaking ties between equal timestamps. orders[0] is therefore the
    // latest order and orders[^1] the first one; the list is never empty because of the check
    // above.
    orders = orders.OrderByDescending(o => o.CreatedUtc).ThenByDescending(o => o.Id).ToList();
    Order latest = orders[0];

    // The lookup can return null even when there is a member id. The account label then shows the
    // plain account marker without a creation date or flags.
    MemberAccount? account = memberId > 0 ? await ctx.Members.FindAsync(memberId, ct) : null;
    var saved = memberId > 0
      ? await store.AddressesAsync(memberId, ct) : (IReadOnlyList<ShopStore.SavedAddress>)[];

    List<Order> paid = orders.Where(o => OrderStatus.IsPaid(o.Status)).ToList();
    // Only paid orders count, net of refunds. For example, paid orders of 5000 and 3000 cents with
    // 1000 refunded give 7000, and the average below is 7000 / 2 = 3500 using integer division.
    long spent = paid.Sum(o => o.TotalCents - o.RefundedCents);

    // Because the list is newest first, the most recent non-blank name wins; if no order has one,
    // the latest billing name is used.
    string? name = orders.Select(o => o.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))
      ?? latest.Billing.Name;
    string phone = orders.Select(o => o.Phone)
      .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)) ?? "";

    // ---- contact ----------------------------------------------------
    var hit = new List<(string Label, string Value)> {
      (ctx.T("shop.adm.cust.name"), string.IsNullOrWhiteSpace(name) ? "—" : name),
      (ctx.T("shop.email"), email),
      (ctx.T("shop.adm.cust.phone"), phone.Length > 0 ? phone : "—"),
      (ctx.T("shop.adm.account"), account is null
        ? (memberId > 0
            ? ctx.T("shop.adm.hasAccount") : ctx.T("shop.adm.guest"))
        : $"{ctx.T("shop.adm.hasAccount")} · {D(account.CreatedUtc)}"
            + (account.EmailConfirmed ? "" : " · " + ctx.T("shop.adm.cust.unconfirmed"))
            + (account.IsActive ? "" : " · " + ctx.T("shop.adm.cust.inactive"))) };

    // ---- addresses: latest order first, then every distinct older one once ---
    var addr = new List<(string Label, string Value)> {
      (ctx.T("shop.billingAddress"),
        latest.Billing.IsComplete ? A(latest.Billing) : "—"),
      (ctx.T("shop.shippingAddress"),
        latest.Shipping.IsComplete ? A(latest.Shipping)
          : ctx.T("shop.adm.cust.sameAsBilling")) };
    // The latest order's addresses are seeded even when incomplete, so older orders repeating them
    // (ignoring case) are not listed again.
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
      A(latest.Billing), A(latest.Shipping) };
    foreach (Order o in orders.Skip(1))
      foreach (Address a in new[] { o.Billing, o.Shipping })
        if (a.IsComplete && seen.Add(A(a)))
          addr.Add((ctx.T("shop.adm.cust.earlier") + " · " + o.Number, A(a)));
    var savedRows = saved.Select(a => (
      a.Label + (a.IsDefault ? " · " + ctx.T("shop.acc.default") : ""),
      A(a.Address))).ToList();

    // ---- orders -----------------------------------------------------
    UiStats stats = Ui.Stats(
      Ui.Stat(ctx.T("shop.adm.orderCount"), orders.Count.ToString(CultureInfo.InvariantCulture)),
      Ui.Stat(ctx.T("shop.adm.spent"),
        Money.Format(spent, cfg.Currency, "de")),
      Ui.Stat(ctx.T("shop.adm.cust.average"),
        paid.Count > 0 ? Money.Format(spent / paid.Count, cfg.Currency, "de") : "—"),
      Ui.Stat(ctx.T("shop.adm.lastOrder"), D(latest.CreatedUtc),
        ctx.T("shop.adm.cust.first") + " " + D(orders[^1].CreatedUtc)));

    UiTable table = Ui.Table(
      Ui.Column("", false, true),
      Ui.Column(ctx.T("shop.adm.number")),
      Ui.Column(ctx.T("shop.adm.date")),
      Ui.Column(ctx.T("shop.total"), right: true),
      Ui.Column(ctx.T("shop.adm.status")),
      Ui.Column("", false, true),
      rows: orders.Select(o => Ui.RowFor(o.Number + " " + o.InvoiceNumber,
        Ui.Html(ShopAdmin.Light(ctx, o.Status)),
        Ui.Link(o.Number, $"{Section}/orders/{o.Id}"),
        D(o.CreatedUtc),
        Money.Format(o.TotalCents, o.Currency, "de"),
        ShopAdmin.StatusBadge(ctx, o.Status),
        Ui.Button(ctx.T("shop.adm.open"), $"{Section}/orders/{o.Id}", UiButtonKind.Secondary,
          narrow: true))),
      searchPlaceholder: orders.Count >= 10 ? ctx.T("action.search") : null,
      pageSize: 15, empty: ctx.T("shop.adm.noOrders"));

    // ---- layout like the order page: key figures on top, then a sidebar -----
    // for contact, billing and saved addresses next to the order list. The side column stays as
    // narrow as the rest of the admin; on phones everything stacks.
    var actions = new List<UiNode> {
      Ui.Button(ctx.T("shop.adm.cust.mail"), "mailto:" + email, UiButtonKind.Secondary,
        icon: "ti-mail", narrow: true) };
    var side = new List<UiNode> {
      Ui.Card(ctx.T("shop.adm.cust.contact"), Ui.KeyValue(hit.ToArray())),
      Ui.Card(ctx.T("shop.adm.cust.addresses"), Ui.KeyValue(addr.ToArray())) };
    if (savedRows.Count > 0)
      side.Add(Ui.Card(ctx.T("shop.adm.cust.saved"), Ui.KeyValue(savedRows.ToArray())));

    string title = string.IsNullOrWhiteSpace(name) ? email : name;
    return PluginResult.Page(Ui.Stack(
      Ui.PageHead(title: title, actions: [.. actions]),
      Ui.Columns([stats, Ui.Card(ctx.T("shop.adm.orders"), table)], [.. side])), title);

  }

  // ---- helpers ----------------------------------------------------------

  internal static string D(DateTime d) => ShopTime.Local(d)
    .ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

  /// <summary>
  /// Flattens the multi-line address to one line; dropping "\r" makes CRLF and LF text produce the
  /// same string, which matters because this string is also the key for removing duplicates.
  /// </summary>
  internal static string A(Address a) => a.Lines("de").Replace("\r", "").Replace("\n", ", ");
}
