/*
 * Validates and applies discount codes to a priced cart, and meters wrong-code guesses per client.
 * ResolveAsync loads a code, ProblemAsync checks dates, usage, shipping and eligibility and
 * returns customer-facing text for the first failure, and Apply spreads the discount over the
 * eligible lines and recomputes their included tax. Category codes are widened to every slug under
 * their category by ScopeAsync, and that scope must reach both the check and Apply. The guess
 * counters are shared process-wide through AppContext and are read fresh on every access, so
 * callers keep no reference.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Checkout codes. A coupon is looked up by its code, checked against the cart and then applied
/// across the cart's eligible lines.
/// </summary>
/// <remarks>
/// Wrong guesses are rate limited here: ten failures per ten-minute window per client. The counters
/// live in a named <see cref="AppContext"/> slot, so every copy of this assembly loaded into the
/// process counts into the same map. Each process keeps its own map.
/// </remarks>
internal static class ShopCoupons
{
    private const int MaxFailures = 10;

    private const string AttemptsSlot = "NorreRo.Plugin.Shop.CouponAttempts";

    /// <summary>
    /// Tuple element names are not part of the runtime type, so another loaded copy of this
    /// assembly still matches this cast; a slot holding any other type is treated as empty.
    /// </summary>
    private static ConcurrentDictionary<string, (long Window, int Fails)> Attempts =>
        (AppContext.GetData(AttemptsSlot) as ConcurrentDictionary<string, (long, int)>) ?? NewAttempts();

    private static readonly object AttemptsGate = new();

    /// <remarks>
    /// Runs under <see cref="AttemptsGate"/>, so two callers that both saw the slot empty install
    /// only one map between them.
    /// </remarks>
    private static ConcurrentDictionary<string, (long Window, int Fails)> NewAttempts()
    {
        lock (AttemptsGate)
        {
            if (AppContext.GetData(AttemptsSlot) is ConcurrentDictionary<string, (long, int)> existing)
                return existing;
            var meters = new ConcurrentDictionary<string, (long, int)>();
            AppContext.SetData(AttemptsSlot, meters);
            return meters;
        }
    }

    /// <summary>
    /// Fixed windows aligned to the epoch: 1,000,000 s gives window 1666, and every 600 s starts a
    /// new one, so a blocked client is freed at the next boundary rather than ten minutes after its
    /// last failure.
    /// </summary>
    private static long Window() => DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 600;

    /// <summary>
    /// Allowed when the client has no entry, when its entry belongs to an earlier window, or when
    /// it is still below the limit.
    /// </summary>
    public static bool AttemptAllowed(string client) =>
        !Attempts.TryGetValue(client, out var a) || a.Window != Window() || a.Fails < MaxFailures;

    /// <remarks>
    /// The map only ever shrinks by going stale, so without this a crowd rotating its source address
    /// — an ordinary botnet's whole job — would grow it for as long as the site runs.
    /// </remarks>
    public static void RecordFailure(string client)
    {
        var window = Window();
        // Pruning runs only past 2000 entries and removes only entries from other windows, so
        // current counters are never lost.
        if (Attempts.Count > 2000)
            foreach (var stale in Attempts.Where(kv => kv.Value.Window != window).ToList())
                Attempts.TryRemove(stale.Key, out _);
        // A first failure, or one in a new window, restarts the count at 1.
        Attempts.AddOrUpdate(client, (window, 1),
            (_, cur) => cur.Window == window ? (window, cur.Fails + 1) : (window, 1));
    }

    /// <summary>Test seam — the tests share one process, and must not share a counter.</summary>
    internal static void ResetAttempts() => Attempts.Clear();

    /// <summary>The goods a code may act on — the whole order for a store code, the named category's own positions otherwise.</summary>
    private static bool Eligible(Coupon c, PricedLine l, IReadOnlySet<string>? scope) =>
        c.Category.Length == 0 || (scope is null ? l.Product.Category == c.Category : scope.Contains(l.Product.Category));

    /// <summary>The slugs beneath a coupon's category, or <c>null</c> when the code names no category.</summary>
    private static async Task<IReadOnlySet<string>?> ScopeAsync(ShopStore store, Coupon c, CancellationToken ct) =>
        c.Category.Length == 0 ? null : ShopCategories.SlugsUnder(await store.CategoriesAsync(ct), c.Category);

    /// <summary>
    /// Sums only the lines the code can act on; ProblemAsync rejects category codes for which this
    /// is zero or less.
    /// </summary>
    private static long EligibleGoods(Coupon c, PricedCart cart, IReadOnlySet<string>? scope) =>
        cart.Lines.Where(l => Eligible(c, l, scope)).Sum(l => l.LineCents);

    /// <summary>Why this code does not apply to this cart, or <c>null</c>.</summary>
    /// <remarks>Reasons come back as translated text, ready to show to the customer.</remarks>
    public static async Task<string?> ProblemAsync(
        IPluginContext ctx, ShopStore store, Coupon c, PricedCart cart, string email, ShopConfig cfg, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        // An inactive code gets the same message as one that does not exist.
        if (!c.Active) return ctx.T("shop.coupon.unknown");
        if (c.StartsUtc is { } from && from > now)
            return ctx.T("shop.coupon.notYet", from.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
        if (c.ExpiresUtc is { } to && to < now) return ctx.T("shop.coupon.expired");
        // A MaxUses of 0 means unlimited.
        if (c.MaxUses > 0 && c.Used >= c.MaxUses) return ctx.T("shop.coupon.usedUp");

        // Shipping codes skip the eligible-goods check, because they act on the shipping charge
        // and not on any line.
        if (c.Kind == "shipping")
        {
            if (!cart.NeedsShipping) return ctx.T("shop.coupon.noShipping");
            if (cart.PickupOnly) return ctx.T("shop.coupon.pickupOnly");
        }
        else if (EligibleGoods(c, cart, await ScopeAsync(store, c, ct)) <= 0)
            return ctx.T("shop.coupon.nothingEligible");

        // The minimum is compared against the whole cart's subtotal and not against the eligible
        // goods; 0 disables it.
        if (c.MinOrderCents > 0 && cart.SubtotalCents < c.MinOrderCents)
            return ctx.T("shop.coupon.minOrder", Money.Format(c.MinOrderCents, cfg.Currency, ctx.Locale));

        // Checked last because it queries past orders, and skipped when no email is known yet.
        if (c.OncePerCustomer && email.Length > 0 && await store.CouponOrdersOfAsync(c.Code, email, ct) > 0)
            return ctx.T("shop.coupon.onceOnly");
        return null;
    }

    /// <summary>The cart with the code applied, the discount spread over the eligible lines.</summary>
    public static PricedCart Apply(PricedCart cart, Coupon c, IReadOnlySet<string>? scope = null)
    {
        // Lines, tax and DiscountCents stay as they are; only the shipping flag and the code
        // change.
        if (c.Kind == "shipping") return cart with { CouponCode = c.Code, FreeShipping = true };

        // bases keeps one entry per cart line, with 0 for ineligible lines, so the allocation
        // lines up with cart.Lines by index.
        var bases = cart.Lines.Select(l => Eligible(c, l, scope) ? l.LineCents : 0).ToList();
        var baseSum = bases.Sum();
        // Percent values are basis points clamped to 0..10000: 1500 on bases [2000, 0, 1000] gives
        // round(3000 × 0.15) = 450. A fixed value is capped to the eligible sum, so 5000 on the
        // same cart gives 3000, and a negative value gives 0.
        var raw = c.Kind == "percent"
            ? (long)Math.Round(baseSum * (decimal)Math.Clamp(c.Value, 0, 10000) / 10000m, MidpointRounding.AwayFromZero)
            : Math.Min(Math.Max(0, c.Value), baseSum);
        raw = Math.Min(raw, baseSum);

        // The cart's DiscountCents is taken from the sum of the allocated parts, so the header
        // always matches the lines.
        var parts = Money.Allocate(raw, bases);
        // Tax is recalculated on each line's price after its discount, and LineTaxCents is summed
        // from these new figures.
        var lines = cart.Lines.Select((l, i) => l with
        {
            DiscountCents = parts[i],
            TaxCents = Money.TaxIncluded(l.LineCents - parts[i], l.TaxBp),
        }).ToList();

        return cart with
        {
            Lines = lines,
            LineTaxCents = lines.Sum(l => l.TaxCents),
            DiscountCents = parts.Sum(),
            CouponCode = c.Code,
        };
    }

    public static async Task<CouponResult> ResolveAsync(
        IPluginContext ctx, ShopStore store, PricedCart cart, string code, string email, CancellationToken ct)
    {
        // An empty code leaves the cart untouched and reports no error.
        if (code.Length == 0) return new CouponResult(cart, null, null);
        var cfg = ShopConfig.From(ctx.Settings);
        var c = await store.CouponByCodeAsync(code, ct);
        if (c is null) return new CouponResult(cart, null, ctx.T("shop.coupon.unknown"));
        if (await ProblemAsync(ctx, store, c, cart, email, cfg, ct) is { } problem) return new CouponResult(cart, null, problem);
        // The same category scope used in the check is passed to Apply; without it, Apply would
        // match only the exact category and not its subcategories.
        return new CouponResult(Apply(cart, c, await ScopeAsync(store, c, ct)), c, null);
    }

    /// <summary>
    /// Any kind other than percent or fixed is described as free shipping.
    /// </summary>
    public static string Describe(IPluginContext ctx, Coupon c, string currency) => c.Kind switch
    {
        "percent" => Money.Percent((int)c.Value) + " %",
        "fixed" => Money.Format(c.Value, currency, ctx.Locale),
        _ => ctx.T("shop.coupon.kind.shipping"),
    };
}
