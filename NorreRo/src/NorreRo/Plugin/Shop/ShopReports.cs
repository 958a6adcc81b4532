/*
 * Builds the admin sales report from the orders of a chosen period. Resolve turns a period key or
 * a custom date pair into an inclusive date range. LoadAsync reads candidate orders, plus the
 * items of those that pass Counts. Compute keeps the orders whose local count date falls in the
 * range and reduces them to totals, a day or month course and rankings. ReportAsync renders the
 * result as tabs, a date form, stat tiles, a bar table and four ranking cards. All money is in
 * integer cents, and revenue and tax are taken net of refunds.
 */
using System.Globalization;

namespace NorreRo.Plugin.Shop;

/// <summary>Sales reporting for the shop.</summary>
/// <remarks>
/// The report reduces the orders of a period to a handful of sums and is
/// computed in memory, never stored.
/// </remarks>
internal static partial class ShopReports
{
    /// <summary>
    /// Base path for the period tab links and the export link.
    /// </summary>
    private const string Section = "/admin/p/shop";

    /// <summary>The selected period, for both the page and the export.</summary>
    /// <remarks>
    /// Keys, not a <c>DateOnly?</c> pair, because they travel as query strings
    /// and tabs: <c>?period=custom&amp;from=…&amp;to=…</c>.
    /// </remarks>
    public static readonly string[] PeriodKeys =
        ["30d", "month", "lastmonth", "year", "lastyear", "all", "custom"];

    /// <summary>
    /// An inclusive date range plus the key that produced it; the key selects the active tab and is
    /// echoed into the export link.
    /// </summary>
    public sealed record Period(DateOnly From, DateOnly To, string Key)
    {
        /// <summary>
        /// Counts both ends: the default 30d range runs from today minus 29 days to today, so this
        /// gives 30. A value above 62 switches to month buckets, both in Compute and in the course
        /// column header.
        /// </summary>
        public int Days => To.DayNumber - From.DayNumber + 1;
    }

    /// <summary>Resolves a period key; unknown or missing values mean “last 30 days”.</summary>
    public static Period Resolve(string? key, string? from, string? to, DateOnly today)
    {
        // Builds the first day of the given year and month.
        DateOnly FirstOfMonth(int y, int m) => new(y, m, 1);

        // A null key becomes empty, and keys are matched case-insensitively; "30d", empty and
        // unknown keys all fall to the default branch.
        switch ((key ?? "").ToLowerInvariant())
        {
            case "month":
                return new(FirstOfMonth(today.Year, today.Month), today, "month");
            case "lastmonth":
            {
                // Subtracting a month from the first of the month handles January: it yields the
                // first of December of the previous year.
                var start = FirstOfMonth(today.Year, today.Month).AddMonths(-1);
                // One month on minus one day gives the last day of that month, so February ends on
                // the 28th or 29th as the year requires.
                return new(start, start.AddMonths(1).AddDays(-1), "lastmonth");
            }
            case "year":
                return new(FirstOfMonth(today.Year, 1), today, "year");
            case "lastyear":
                return new(FirstOfMonth(today.Year - 1, 1),
                           new DateOnly(today.Year - 1, 12, 31), "lastyear");
            case "all":
                // A fixed early start stands for "everything".
                return new(new DateOnly(2000, 1, 1), today, "all");
            case "custom":
            {
                // An absent or malformed date, or one not in exact yyyy-MM-dd form, falls back to
                // the matching end of the last-30-days range.
                var f = DateOnly.TryParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var fd) ? fd : today.AddDays(-29);
                var t = DateOnly.TryParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var td) ? td : today;
                // Reversed bounds are swapped rather than rejected, so the range is never empty.
                return f <= t ? new(f, t, "custom") : new(t, f, "custom");
            }
            default:
                return new(today.AddDays(-29), today, "30d");
        }
    }

    /// <summary>The moment an order counts at.</summary>
    /// <remarks>
    /// The payment date when known, otherwise the creation date.
    /// </remarks>
    public static DateTime CountedOn(Order o)
    {
        // The same moment drives the period filter in Placed and the bucket in Compute, so an
        // order always lands in a bucket inside its period.
        return o.PaidUtc ?? o.CreatedUtc;
    }

    /// <summary>Whether an order counts as a sale: the money came in (paid, shipped, completed),
    /// or came in and went back (refunded, which counts net of its refund).</summary>
    public static bool Counts(Order o) => OrderStatus.IsPaid(o.Status) || o.Status == OrderStatus.Refunded;

    /// <summary>One sales bucket (a day, or a month for long ranges).</summary>
    public sealed record Bucket(string Label, int Orders, long GrossCents, long TaxCents);

    /// <summary>A ranking line: product, country or payment method.</summary>
    public sealed record Row(string Label, long Qty, long Cents, int Orders);

    /// <summary>
    /// Report totals; GrossCents and TaxCents are already net of refunds.
    /// </summary>
    public sealed record Sales(
        int Orders,
        long GrossCents,
        long ShippingCents,
        long DiscountCents,
        long TaxCents,
        long RefundedCents,
        long GoodsCents,
        int Units,
        IReadOnlyList<Bucket> Course,
        IReadOnlyList<Row> Products,
        IReadOnlyList<Row> Countries,
        IReadOnlyList<Row> Payments,
        IReadOnlyList<Row> TaxRates)
    {
        public long NetCents => GrossCents - TaxCents;
        /// <summary>
        /// Integer division truncates: 10000 cents over 3 orders gives 3333. With no orders the
        /// result is 0 rather than a division by zero.
        /// </summary>
        public long AverageCents => Orders == 0 ? 0 : GrossCents / Orders;
    }

    /// <summary>Loads the orders and items of a period — the one expensive read.</summary>
    /// <remarks>
    /// Orders are loaded from two days before the period, because the count
    /// date is taken in the operator’s zone.  The in-memory filter in
    /// <see cref="Compute"/> is what decides.
    /// </remarks>
    internal static async Task<(IReadOnlyList<Order> Orders, IReadOnlyList<OrderItem> Items)> LoadAsync(
        ShopStore store, Period period, CancellationToken ct)
    {
        // Midnight UTC of the first day, moved back two days.
        var floor = new DateTime(period.From.Year, period.From.Month, period.From.Day,
            0, 0, 0, DateTimeKind.Utc).AddDays(-2);

        // At most 50000 orders are read, so any beyond that row cap are left out of the report.
        var q = DataQuery.Everything
            .Where("status", DataOp.In, (object)new List<string>
            {
                "paid", "shipped", "completed", "refunded",
            })
            .Where("paid", DataOp.Gte, floor)
            .Page(0, 50000);

        var orders = await store.OrdersWhereAsync(q, ct);
        // Items are fetched only for orders that pass Counts; orders missing from the item lookup
        // contribute no items.
        var counted = orders.Where(Counts).ToList();
        var byOrder = await store.ItemsOfOrdersAsync(counted.Select(o => o.Id), ct);
        var items = counted.SelectMany(o => byOrder.TryGetValue(o.Id, out var i) ? i : []).ToList();
        // The full order list is returned, not the filtered one, because Compute applies Counts
        // and the period check itself.
        return (orders, items);
    }

    /// <summary>The sales report for a period.</summary>
    public static async Task<PluginResult> ReportAsync(IPluginContext ctx, CancellationToken ct)
    {
        var cfg = ShopConfig.From(ctx.Settings);
        var store = new ShopStore(ctx.Data);

        // On a POST the custom-range form fields are read; on a GET the query string is read, as
        // used by the tab and export links.
        string? Q(string k) => ctx.Request.IsPost ? ctx.Request.F(k) : ctx.Request.Q(k);
        var period = Resolve(Q("period"), Q("from"), Q("to"), DateOnly.FromDateTime(ShopTime.Local(DateTime.UtcNow)));

        var (orders, items) = await LoadAsync(store, period, ct);
        var r = Compute(orders, items, period);
        var cur = cfg.Currency;
        // Amounts are always formatted with the "de" culture, in the configured currency.
        string M(long c) => Money.Format(c, cur, "de");

        // ── Der Zeitraum ──
        string[] tabKeys = ["30d", "month", "lastmonth", "year", "lastyear", "all"];
        var tabs = Ui.Tabs(tabKeys.Select(k => Ui.Tab(
            ctx.T("shop.rep.p." + k), $"{Section}/reports?period={k}", period.Key == k)).ToArray());

        var form = Ui.Form(
            Ui.Hidden("period", "custom"),
            Ui.Inline(
                Ui.Input("from", ctx.T("shop.rep.from"), period.From.ToString("yyyy-MM-dd"), type: UiInputType.Date),
                Ui.Input("to", ctx.T("shop.rep.to"), period.To.ToString("yyyy-MM-dd"), type: UiInputType.Date),
                Ui.Submit(ctx.T("shop.rep.show"))));

        // ── Zahlen ──
        var stats = Ui.Stats(
            Ui.Stat(ctx.T("shop.rep.revenue"), M(r.GrossCents),
                r.Orders == 1 ? ctx.T("shop.rep.ordersOne") : ctx.T("shop.rep.ordersN", r.Orders),
                UiTone.Primary),
            Ui.Stat(ctx.T("shop.rep.net"), M(r.NetCents),
                ctx.T("shop.rep.taxN", M(r.TaxCents))),
            Ui.Stat(ctx.T("shop.rep.avg"), M(r.AverageCents),
                r.Units == 1 ? ctx.T("shop.rep.unitsOne") : ctx.T("shop.rep.unitsN", r.Units)),
            Ui.Stat(ctx.T("shop.rep.refunds"), M(r.RefundedCents),
                r.DiscountCents > 0 ? ctx.T("shop.rep.discountN", M(r.DiscountCents)) : null,
                r.RefundedCents > 0 ? UiTone.Warning : UiTone.Neutral));

        // ── Der Verlauf. Balken, kein Liniendiagramm: ein Tag ist eine Zahl. ──
        var max = Math.Max(1, r.Course.Count == 0 ? 1 : r.Course.Max(b => b.GrossCents));
        // The inner width is cents × 100 / max, clamped to 0–100 %. A positive bucket gets at
        // least 2 %: with max 50000, 600 cents gives 1 %, raised to 2 % so it stays visible. Zero
        // or negative values give 0 %. Because max is never below 1, there is no division by zero.
        static string Bar(long cents, long max) =>
            "<span style=\"display:block;width:10em;max-width:100%;height:.6em;border-radius:3px;background:var(--border-strong)\">" +
            $"<span style=\"display:block;height:100%;width:{Math.Clamp(cents * 100 / max, cents > 0 ? 2 : 0, 100)}%;border-radius:3px;background:var(--ok-fg)\"></span>" +
            "</span>";

        var course = Ui.Table(
            [
                Ui.Column(ctx.T(period.Days > 62 ? "shop.rep.month" : "shop.rep.day")),
                Ui.Column(ctx.T("shop.rep.orders"), right: true),
                Ui.Column(ctx.T("shop.rep.revenue"), right: true),
                Ui.Column(ctx.T("shop.rep.tax"), right: true),
                Ui.Column(""),
            ],
            r.Course.Select(b => Ui.Row(b.Label, b.Orders.ToString(CultureInfo.InvariantCulture),
                M(b.GrossCents), M(b.TaxCents), Ui.Html(Bar(b.GrossCents, max)))),
            null, 31, ctx.T("shop.rep.none"));

        // When qty is true, the count column shows units instead of orders; it is used only for
        // products.
        UiNode Ranking(string title, string firstHeader, IEnumerable<Row> rows,
                       Func<Row, string> label, bool qty = false) =>
            Ui.Card(title, Ui.Table(
                    [
                        Ui.Column(firstHeader),
                        Ui.Column(ctx.T(qty ? "shop.rep.qty" : "shop.rep.orders"), right: true),
                        Ui.Column(ctx.T("shop.rep.revenue"), right: true),
                    ],
                    rows.Select(r => Ui.Row(label(r),
                        (qty ? r.Qty : r.Orders).ToString(CultureInfo.InvariantCulture), M(r.Cents))),
                    emptyText: ctx.T("shop.rep.none")));

        var rankings = Ui.Columns(
            [
                Ranking(ctx.T("shop.rep.top"), ctx.T("shop.item"), r.Products, p => p.Label, qty: true),
                Ranking(ctx.T("shop.rep.byTax"), ctx.T("shop.rep.rate"), r.TaxRates,
                        t => Money.Percent(int.Parse(t.Label, CultureInfo.InvariantCulture)) + " %"),
            ],
            [
                Ranking(ctx.T("shop.rep.byCountry"), ctx.T("shop.country"), r.Countries,
                        c => c.Label.Length == 0 ? "—" : Countries.Name(c.Label, ctx.Locale)),
                Ranking(ctx.T("shop.rep.byPayment"), ctx.T("shop.cond.method"), r.Payments,
                        p => p.Label.Length == 0 ? "—" : ctx.T("shop.pay." + p.Label)),
            ]);

        // The export carries the resolved from and to dates along with the key, so the export
        // covers the same range as the page.
        var export = $"{Section}/data?export=orders&period={period.Key}" +
                     $"&from={period.From:yyyy-MM-dd}&to={period.To:yyyy-MM-dd}";

        var body = Ui.Stack(
            Ui.PageHead(null, ctx.T("shop.rep.title"),
                Ui.Button(ctx.T("shop.rep.export"), export, icon: "ti-download", outline: true)),
            tabs,
            Ui.Card(form, Ui.Muted(ctx.T("shop.rep.basis"))),
            stats,
            Ui.Card(ctx.T("shop.rep.course"), course),
            rankings);

        return PluginResult.Page(body, ctx.T("shop.rep.title"));
    }

    /// <summary>
    /// Whether an order's count date, in the operator's zone, falls in the period.
    /// </summary>
    private static bool Placed(Order o, Period period)
    {
        // Both ends are inclusive, on the local date of CountedOn.
        var d = DateOnly.FromDateTime(ShopTime.Local(CountedOn(o)));
        return d >= period.From && d <= period.To;
    }

    /// <summary>
    /// Aggregates orders and items in memory.
    /// </summary>
    public static Sales Compute(IReadOnlyList<Order> orders,
                                IReadOnlyList<OrderItem> items,
                                Period period, int top = 10)
    {
        bool K(Order o) => Counts(o) && Placed(o, period);
        var subset = orders.Where(K).ToList();
        var ids = subset.Select(o => o.Id).ToHashSet();
        // Items are limited to orders that passed the filter, so the product and tax-rate rankings
        // match the order totals.
        var sub = items.Where(i => ids.Contains(i.OrderId)).ToList();

        // One row per product, whether or not the item links to its master row.
        static string Key(OrderItem i) =>
            i.ProductId > 0 ? "p" + i.ProductId : "t" + i.Title;

        // ── Courses ──
        // BUCKETS: day-by-day up to a few months, month-by-month beyond.
        var byMonth = period.Days > 62;
        // In month mode every order maps to the first of its local month, so a month sorts and
        // groups as a single key.
        DateOnly Bucket(Order o)
        {
            var d = ShopTime.Local(CountedOn(o));
            return byMonth ? new(d.Year, d.Month, 1) : DateOnly.FromDateTime(d);
        }

        // Only buckets that have orders appear; days or months without sales are not filled with
        // zero rows.
        var course = subset
            .GroupBy(Bucket).OrderBy(g => g.Key)
            .Select<IGrouping<DateOnly, Order>, Bucket>(g => new(g.Key.ToString(
                byMonth ? "yyyy-MM" : "yyyy-MM-dd", CultureInfo.InvariantCulture),
                g.Count(), g.Sum(NetOfRefundsCents), g.Sum(TaxNetOfRefundsCents)))
            .ToList();

        // ── Rankings ──
        var products = sub.GroupBy(Key)
            .Select(g => new Row(g.First().Title, g.Sum(i => i.Qty),
                g.Sum(i => i.NetOfDiscountCents), g.Select(i => i.OrderId).Distinct().Count()))
            .OrderByDescending(r => r.Cents).ThenBy(r => r.Label, StringComparer.OrdinalIgnoreCase)
            .Take(top).ToList();

        // A blank shipping country falls back to the billing country; if both are empty, the key
        // is empty and is shown as a dash.
        var countries = subset
            .GroupBy(o => string.IsNullOrWhiteSpace(o.Shipping.Country)
                ? o.Billing.Country : o.Shipping.Country)
            .Select(g => new Row(g.Key, 0, g.Sum(NetOfRefundsCents), g.Count()))
            .OrderByDescending(r => r.Cents).ToList();

        var payments = subset
            .GroupBy(o => o.PaymentProvider)
            .Select(g => new Row(g.Key, 0, g.Sum(NetOfRefundsCents), g.Count()))
            .OrderByDescending(r => r.Cents).ToList();

        // Sorted by rate, highest first; the cents column sums item tax and, unlike the order
        // totals, is not reduced for refunds.
        var taxRates = sub.GroupBy(i => i.TaxBp).OrderByDescending(g => g.Key)
            .Select(g => new Row(g.Key.ToString(CultureInfo.InvariantCulture), 0L,
                g.Sum(i => i.TaxCents), g.Select(i => i.OrderId).Distinct().Count()))
            .ToList();

        return new(
            Orders: subset.Count,
            GrossCents: subset.Sum(NetOfRefundsCents),
            ShippingCents: subset.Sum(o => o.ShippingCents),
            DiscountCents: subset.Sum(o => o.DiscountCents),
            TaxCents: subset.Sum(TaxNetOfRefundsCents),
            RefundedCents: subset.Sum(o => o.RefundedCents),
            GoodsCents: sub.Sum(i => i.NetOfDiscountCents),
            Units: (int)sub.Sum(i => i.Qty),
            Course: course, Products: products, Countries: countries,
            Payments: payments, TaxRates: taxRates);
    }

    /// <summary>Net of refunds; the part of an order’s tax that has not been refunded.</summary>
    /// <remarks>
    /// The tax figure is prorated by the share of the total that was not
    /// refunded.  Zero on fully refunded orders.
    /// </remarks>
    internal static long NetOfRefundsCents(Order o) => o.TotalCents - o.RefundedCents;
    /// <summary>
    /// Scales the tax by the unrefunded share of the total. Example: total 11900, tax 1900,
    /// refunded 5950 gives 1900 × 5950 / 11900 = 950. Decimal arithmetic keeps the fraction until
    /// the final rounding. A zero total returns 0, which avoids dividing by zero.
    /// </summary>
    internal static long TaxNetOfRefundsCents(Order o) => o.TotalCents > 0
        ? (long)Math.Round((decimal)o.TaxCents * NetOfRefundsCents(o) / o.TotalCents, MidpointRounding.AwayFromZero)
        : 0;
}
