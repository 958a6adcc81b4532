/*
 * Prices a cart against the store, builds the shipping choice and totals, and runs each order
 * through placing, payment, cancelling, shipping, completion and refund. PriceAsync feeds
 * ChainAsync, which reapplies tax and the coupon and picks a shipping option until the tax country
 * settles; Compute then turns that into the amounts PlaceAsync stores. Every state change runs in
 * one data transaction behind LockForWriteAsync. It reads the order, checks the allowed move,
 * writes status, fields and an event row, and re-reads the order. Mails and shop.order.* events go
 * out only after that transaction returns true, using the locals the lambda filled in.
 */
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Turn the customer's remembered lines into a priced order — and the one place
/// where money and stock are actually moved. Stock is taken inside an atomic
/// statement so two buyers cannot take the last one.
/// </summary>
internal static class ShopOrders
{
    /// <summary>
    /// The company logo as an image for the PDF, or <c>null</c> when none is configured.
    /// </summary>
    private static async Task<PluginImage?> LogoAsync(IPluginContext ctx, ShopConfig cfg, CancellationToken ct) =>
        cfg.SellerLogo.Length > 0
            ? await ctx.Site.LoadImageAsync(cfg.SellerLogo, 600, ct)
            : null;
    /// <summary>
    /// Merge duplicate lines, read the current prices and raise a careful hand
    /// about anything no longer available — never silently more than asked.
    /// <para>
    /// Prices are never trusted from the client: the store is the only source.
    /// Anything larger than what is buyable is capped to the available amount
    /// and reported in <see cref="PricedCart.Notes"/>; a line that is gone goes
    /// the same way.
    /// </para></summary>
    public static async Task<PricedCart> PriceAsync(
        ShopStore store, IReadOnlyList<CartLine> lines, ShopConfig cfg, IPluginContext ctx,
        CancellationToken ct = default)
    {
        // Lines with the same product and variant become one line with the quantities added, so
        // later caps and stock checks see the whole amount: qty 1 and qty 2 of the same variant
        // become one line of 3.
        var merged = lines
            .GroupBy(l => (l.ProductId, l.VariantId))
            .Select(g => new CartLine(g.Key.ProductId, g.Key.VariantId, g.Sum(x => x.Qty)))
            .ToList();

        // Products the store does not return are simply absent from the dictionary, which the loop
        // below treats as gone.
        var products = (await store.ProductsByIdsAsync(merged.Select(l => l.ProductId), ct))
            .ToDictionary(p => p.Id);
        // All variants of the found products, grouped per product so each line can look up its
        // options without another query.
        var variants = (await store.VariantsOfAsync(products.Keys, ct))
            .GroupBy(v => v.ProductId).ToDictionary(g => g.Key, g => g.ToList());

        // Lines that survive, texts explaining every cut, and whether anything differed from what
        // the client sent.
        var priced = new List<PricedLine>();
        var notes  = new List<string>();
        var changed = false;
        // Running quantity per product across its variant lines, so MaxPerOrder limits the product
        // as a whole rather than each variant.
        var taken = new Dictionary<long, int>();   // this product, summed over lines

        foreach (var line in merged)
        {
            // A missing or inactive product drops the line and marks the cart changed.
            if (!products.TryGetValue(line.ProductId, out var product) || !product.Active)
            {
                notes.Add(ctx.T("shop.cart.gone"));
                changed = true;
                continue;
            }

            // Only active variants count as choices; a product with no variant rows gets an empty
            // list.
            var options = variants.TryGetValue(product.Id, out var v) ? v.Where(x => x.Active).ToList() : [];
            Variant? variant = null;
            // A variant is required once the product has active variants or the line names one; if
            // the named id is not among the active ones, the line is dropped.
            if (options.Count > 0 || line.VariantId > 0)
            {
                variant = options.FirstOrDefault(x => x.Id == line.VariantId);
                if (variant is null)
                {
                    notes.Add(ctx.T("shop.cart.variantGone", product.Title));
                    changed = true;
                    continue;
                }
            }

            // Zero or negative quantities are raised to 1, so a line that is kept always buys at
            // least one.
            var qty = Math.Max(1, line.Qty);
            if (product.MaxPerOrder > 0)
            {
                // Remaining allowance for this product after earlier lines: MaxPerOrder 3 with 2
                // already taken by another variant leaves 1, so a request for 4 is cut to 1 and
                // noted.
                var already = product.MaxPerOrder - taken.GetValueOrDefault(product.Id);
                if (qty > already)
                {
                    notes.Add(ctx.T("shop.cart.maxPerOrder", product.Title, product.MaxPerOrder));
                    changed = true;
                    // An allowance already used up drops the line entirely instead of keeping it
                    // at zero.
                    if (already <= 0) continue;
                    qty = already;
                }
            }
            // A variant that tracks its own stock wins; otherwise the product's stock applies if
            // it tracks stock, and untracked goods count as unlimited.
            var available = variant is { TrackStock: true }
                ? variant.Stock
                : product.TrackStock ? product.Stock : long.MaxValue;
            // Nothing left to sell drops the line with a sold-out note.
            if (available <= 0)
            {
                notes.Add(ctx.T("shop.cart.soldOut", product.Title));
                changed = true;
                continue;
            }
            // The cap to the available amount also fits the cast, because available is smaller
            // than qty, which is an int.
            if (qty > available)
            {
                qty = (int)available;
                notes.Add(ctx.T("shop.cart.lessAvailable", product.Title, available));
                changed = true;
            }
            // Recorded only after all caps, so the next line of the same product sees the quantity
            // really kept.
            taken[product.Id] = taken.GetValueOrDefault(product.Id) + qty;

            // Unit price is product price plus variant delta, floored at 0: price 1000 with delta
            // −1200 gives 0, not a negative line.
            var unit    = Math.Max(0, product.PriceCents + (variant?.PriceDeltaCents ?? 0));
            var line2   = unit * qty;
            // A small-business configuration prices every line at tax rate 0.
            var taxBp   = cfg.SmallBusiness ? 0 : product.TaxBp;
            // Tax is derived from the gross line amount through Money.TaxIncluded and is not added
            // on top; the final 0 is the line's discount before any coupon is applied.
            priced.Add(new PricedLine(product, variant, qty, unit, line2, taxBp, Money.TaxIncluded(line2, taxBp), 0));
        }

        // Shipping is needed only when some line is not digital, and weight counts only those
        // lines: 2 items of 500 g give 1000.
        var physical = priced.Where(l => !l.Product.IsDigital).ToList();
        return new PricedCart(priced,
            priced.Sum(l => l.LineCents), priced.Sum(l => l.TaxCents),
            NeedsShipping: physical.Count > 0,
            WeightGrams:   physical.Sum(l => l.Product.WeightGrams * l.Qty),
            notes,
            Changed: changed);
    }

    /// <summary>
    /// The methods the buyer may choose now — cheapest first, free when the
    /// order is large enough.
    /// <para>Heavy carts only get rates whose <see cref="ShippingRate.MaxWeightGrams"/> allows them;
    /// a cart without physical goods gets none.</para></summary>
    public static IReadOnlyList<ShippingOption> ShippingOptions(
        IReadOnlyList<ShippingRate> rates, string country, PricedCart cart)
    {
        // A cart of only digital goods gets no options, which Compute and PlaceAsync then accept
        // as no shipping.
        if (!cart.NeedsShipping) return [];
        // When the cart can only be collected, only pick-up rates are kept.
        var pickupOnly = cart.PickupOnly;
        return rates
            .Where(r => r.Active && r.Covers(country)
                        && (!pickupOnly || r.Pickup)
                        && (r.Pickup || r.MaxWeightGrams <= 0 || cart.WeightGrams <= r.MaxWeightGrams))
            .Select(r => new ShippingOption(r,
                (r.FreeFromCents > 0 && cart.SubtotalCents >= r.FreeFromCents)
                    ? 0L
                    : cart.ShipTax?.Price(r.PriceCents) ?? r.PriceCents))
            .OrderBy(o => o.PriceCents).ThenBy(o => o.Rate.Sort)
            .ToList();
    }

    /// <summary>The picked method, or — if the stale id means nothing anymore —
    /// the first one that is not a pick-up, never a silent failure to offer.
    /// </summary>
    public static ShippingOption? Pick(IReadOnlyList<ShippingOption> options, long rateId)
        => options.FirstOrDefault(o => o.Rate.Id == rateId)
           ?? options.FirstOrDefault(o => !o.Rate.Pickup)
           ?? options.FirstOrDefault();

    /// <summary>
    /// Where the sale is located, and so taxed: an item that is collected is
    /// taxed at the seller's home country, anything else in the delivery country.
    /// <para>Read before pricing, from the chosen method — the rate settles the
    /// country of use, not a check-box; and that use determines the rate, so
    /// the settle-down repeats if the resulting method moves its use.</para></summary>
    public static string TaxCountry(ShopConfig cfg, string deliveryCountry, ShippingOption? chosen)
        => chosen is { Rate.Pickup: true }
            ? cfg.HomeCountry
            : deliveryCountry;

    /// <summary>
    /// Amounts of one order in cents: Total is Subtotal minus Discount plus Shipping, and Tax is
    /// the share already contained in those amounts; ShipTaxBp is the rate used for shipping.
    /// </summary>
    public sealed record Totals(long Subtotal, long Shipping, long Tax, long Total,
        long Discount = 0, int ShipTaxBp = 0);

    /// <summary>
    /// What the buyer pays. Shipping is taxed apart from the goods —
    /// the two can sit on different rates (see <see cref="ShopConfig.ShippingTaxBp"/>)
    /// and a coupon off the goods still leaves shipping to pay.
    /// </summary>
    public static Totals Compute(PricedCart cart, ShippingOption? shipping, ShopConfig cfg)
    {
        // Shipping costs nothing when no goods ship, when the cart carries free shipping, or when
        // no option was chosen.
        var shipCents = cart.NeedsShipping && !cart.FreeShipping ? shipping?.PriceCents ?? 0 : 0;
        // The shipping rate comes from the cart's own ShipTax when tax rules set one, falling back
        // to the configured ShippingTaxBp, and is 0 for a small business.
        var shipBp    = cfg.SmallBusiness ? 0 : cart.ShipTax?.Bp ?? cfg.ShippingTaxBp;
        var shipTax   = Money.TaxIncluded(shipCents, shipBp);
        // Tax is not added to the total because prices already include it: subtotal 10000,
        // discount 1000 and shipping 490 give a total of 9490.
        return new Totals(cart.SubtotalCents, shipCents,
            cart.LineTaxCents + shipTax,
            cart.SubtotalCents - cart.DiscountCents + shipCents,
            cart.DiscountCents, shipBp);
    }

    /// <summary>
    /// The whole order economy as one fixpoint over everything it feeds back
    /// into: the method's basket line, the use country and the tax rate. A
    /// method can only be lost and the destination rule settles in one
    /// re-pricing, so two passes cover every combination — the review column and
    /// the charged order agree.
    /// </summary>
    public static async Task<PricedChain> ChainAsync(
        IPluginContext ctx, ShopConfig cfg, ShopStore store, PricedCart untaxed,
        IReadOnlyList<ShippingRate> rates, string country, string billCountry,
        string couponCode, string email, long rateId, CancellationToken ct = default)
    {
        // Results of the latest pass; the loop below overwrites all of them, and the ones left
        // after the last pass are returned.
        var priced = untaxed;
        Coupon? coupon = null;
        string? problem = null;
        IReadOnlyList<ShippingOption> options = [];
        ShippingOption? chosen = null;
        // The first pass taxes at the delivery country; a pick-up choice may move it to the home
        // country for the second pass.
        var taxCountry = country;
        // At most two passes; the loop ends early once the chosen method leaves the tax country
        // where it was.
        for (var pass = 0; pass < 2; pass++)
        {
            // Each pass starts again from the untaxed cart, so tax and coupon from an earlier pass
            // are never applied twice.
            priced = ShopTax.Apply(untaxed, cfg, taxCountry, billCountry);
            coupon = null;
            if (couponCode.Length > 0)
            {
                // A rejected coupon keeps its problem text and clears the code, so the second pass
                // prices without it.
                var hit = await ShopCoupons.ResolveAsync(ctx, store, priced, couponCode, email, ct);
                if (hit.Problem is null) { priced = hit.Cart; coupon = hit.Coupon; }
                else { problem = hit.Problem; couponCode = ""; }
            }
            // Options always filter on the delivery country, never on the tax country.
            options = ShippingOptions(rates, country, priced);
            // rateId is only a wish; Pick falls back when it no longer matches an offered option.
            chosen = Pick(options, rateId);
            // If the chosen method moves the tax country, the next pass reprices under the new
            // country.
            var again = TaxCountry(cfg, country, chosen);
            if (again == taxCountry) break;
            taxCountry = again;
        }
        // After the second pass the result stands as it is, whether or not the tax country
        // settled.
        return new PricedChain(priced, coupon, problem, options, chosen);
    }

    /// <summary>Unguessable but short — it goes in an email link and URLs break with padding.</summary>
    public static string NewToken(int bytes = 24) =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Places one order from the form and the server-side cart: it revalidates and reprices
    /// everything, takes stock, stores the order and its items, and returns either the order or a
    /// translated error without storing anything.
    /// </summary>
    public static async Task<PlaceResult> PlaceAsync(
        IPluginContext ctx, ShopConfig cfg, CheckoutForm f, IReadOnlyList<CartLine> cart,
        long memberId, string paymentProvider, CancellationToken ct = default)
    {
        // The try sits outside the transaction, so a SoldOutException thrown inside first rolls
        // everything back and is then turned into an error result.
        try
        {
        return await ctx.Data.InTransactionAsync(async d =>
        {
            // This store carries the request locale, unlike the stores in the status methods
            // below.
            var store = new ShopStore(d, ctx.Locale);
            // The order number below comes from a counter; two buyers who read
            // the stock as free deserve revalidation, not a shared number.
            await store.LockForWriteAsync(ct);

            // A cart token whose stored lines no longer match the submitted ones is refused, and
            // CartGone tells the caller so.
            if (f.CartToken.Length > 0 && !await store.CartHoldsAsync(f.CartToken, cart, ct))
                return new PlaceResult(null, ctx.T("shop.err.cartChanged")) { CartGone = true };

            // Pricing happens under the lock, from current stock and prices, not from anything the
            // client sent.
            var priced0 = await PriceAsync(store, cart, cfg, ctx, ct);
            if (priced0.Lines.Count == 0)
                return new PlaceResult(null, ctx.T("shop.err.emptyCart"));
            // Any cap or drop during pricing refuses the order, so the buyer reviews the changed
            // cart instead of paying for a silently different one.
            if (priced0.Changed)
                return new PlaceResult(null, ctx.T("shop.err.cartChanged"));

            // The shipping address counts only when goods ship and a separate address was given;
            // otherwise the billing country is used, upper-cased either way.
            var deliveryCountry =
                (priced0.NeedsShipping && !f.ShipToBilling ? f.Shipping.Country : f.Billing.Country).ToUpperInvariant();
            var pc = await ChainAsync(ctx, cfg, store, priced0, await store.RatesAsync(true, ct),
                deliveryCountry, f.Billing.Country.ToUpperInvariant(), f.Coupon, f.Email, f.RateId, ct);
            // A coupon that fails here stops the order instead of placing it without the discount.
            if (pc.CouponProblem is not null)
                return new PlaceResult(null, pc.CouponProblem);
            var priced = pc.Cart; var coupon = pc.Coupon; var chosen = pc.Chosen;
            // Physical goods with no rate for the destination cannot be ordered; the error names
            // the country.
            if (priced.NeedsShipping && chosen is null)
                return new PlaceResult(null, ctx.T("shop.err.noShipping", Countries.Name(deliveryCountry, ctx.Locale)));

            var computed = Compute(priced, chosen, cfg);
            // The client may only react to a drift of the total, never decide it.
            if (f.SeenTotalCents is { } seen && seen != computed.Total)
                return new PlaceResult(null, ctx.T("shop.err.totalChanged", Money.Format(computed.Total, cfg.Currency, ctx.Locale)));

            // A shipping coupon on a shipping price that is already zero saves nothing, so it is
            // dropped and neither recorded nor used.
            if (coupon is { Kind: "shipping" } && (chosen?.PriceCents ?? 0) == 0)
                coupon = null;

            // The counter runs inside the same transaction, so a rollback after this point does
            // not commit the consumed number along with the order.
            var id = await store.NextAsync("order", cfg.OrderStart, ct);
            // Invariant formatting keeps the number free of culture-specific characters: prefix A
            // and id 1001 give A1001.
            var number = $"{cfg.OrderPrefix}{id.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

            // Stock is taken line by line; if any TakeStockAsync fails, the throw undoes the
            // earlier takes, the counter and everything else.
            foreach (var line in priced.Lines)
                if (!await store.TakeStockAsync(line.Product, line.Variant, line.Qty, ct))
                    throw new SoldOutException(line.Title);   // rolls back — nobody pays for nothing

            // The delivery address gets the order phone; an order with nothing to ship stores an
            // empty Address.
            var ship = priced.NeedsShipping
                ? f.ShipToBilling
                    ? f.Billing with { Phone = f.Phone }
                    : f.Shipping with { Phone = f.Phone }
                : new Address();

            // Email is trimmed and lower-cased, Locale is only en or de, and the waiver counts
            // only for carts with digital goods. The hold lasts BankHoldDays for bank transfer,
            // for example 7 days giving 10080 minutes, and otherwise 31 minutes.
            var order = new Order
            {
                Number = number,
                Status = "awaiting_payment",
                MemberId = memberId,
                Email = f.Email.Trim().ToLowerInvariant(),
                Name = f.Name.Trim(), Phone = f.Phone.Trim(),
                Billing = f.Billing, Shipping = ship,
                ShippingMethod = chosen?.Rate.Name ?? "",
                SubtotalCents = computed.Subtotal, ShippingCents = computed.Shipping,
                TaxCents = computed.Tax, TotalCents = computed.Total, Currency = cfg.Currency,
                PaymentProvider = paymentProvider,
                AccessToken  = NewToken(),
                TermsVersion = cfg.TermsVersion,
                TermsAcceptedUtc = DateTime.UtcNow,
                WithdrawalWaiver = priced.HasDigital && f.Waiver,
                Note = f.Note.Trim(),
                Locale = ctx.Locale == "en" ? "en" : "de",
                SmallBusiness        = cfg.SmallBusiness,
                DiscountCents        = computed.Discount,
                CouponCode           = coupon?.Code ?? "",
                TaxNote              = cfg.SmallBusiness ? "" : priced.TaxNote,
                ShippingTaxBp        = computed.ShipTaxBp,
                ReservedUntilUtc     = DateTime.UtcNow.AddMinutes(
                    paymentProvider == "bank" ? cfg.BankHoldDays * 24 * 60 : 31),
            };
            // The returned id links items, coupon use and events to this order.
            var orderId = await store.InsertOrderAsync(order, ct);
            // The coupon use is charged only after the shipping-coupon check above, so a dropped
            // coupon is never counted.
            if (coupon is not null) await store.UseCouponAsync(coupon.Code, ct);
            // Each priced line becomes an item with its own price and tax; the variant SKU wins
            // when it is non-empty, otherwise the product SKU is used.
            foreach (var l in priced.Lines)
                await store.AddItemAsync(new OrderItem
                {
                    OrderId = orderId, ProductId = l.Product.Id, VariantId = l.Variant?.Id ?? 0,
                    Title = l.Title, VariantTitle = l.VariantTitle,
                    Sku = l.Variant?.Sku is { Length: > 0 } s ? s : l.Product.Sku,
                    Kind = l.Product.Kind, Qty = l.Qty,
                    UnitCents = l.UnitCents, TaxBp = l.TaxBp, TaxCents = l.TaxCents,
                    LineCents = l.LineCents, DiscountCents = l.DiscountCents,
                }, ct);

            // Where the order came from, for the audit log.
            await store.AddEventAsync(orderId, "placed",
                string.Concat($"Bestellung aufgegeben ({paymentProvider}), {Money.Format(order.TotalCents, order.Currency, "de")}",
                              coupon is null ? "" : $", Gutschein {coupon.Code} (−{Money.Format(order.DiscountCents, order.Currency, "de")})"),
                memberId > 0 ? "customer" : "guest", ct: ct);
            // The cart is released once the order is kept.
            if (f.CartToken.Length > 0) await store.ClearCartLinesAsync(f.CartToken, ct);

            // The order record is returned with the id it was just stored under.
            return new PlaceResult(order with { Id = orderId }, null);
        }, ct);
        }
        catch (SoldOutException ex)
        {
            // The message names the title of the line whose stock failed.
            return new PlaceResult(null, ctx.T("shop.err.soldOut", ex.Title));
        }
    }

    /// <summary>
    /// Payload of the <c>shop.order.*</c> events as JSON. Fields carry no prefix.
    /// </summary>
    private static JsonObject Payload(Order o) => new()
    {
        ["id"] = o.Id, ["number"] = o.Number, ["status"] = o.Status, ["total"] = o.TotalCents,
        ["currency"] = o.Currency, ["email"] = o.Email, ["member_id"] = o.MemberId,
    };

    /// <summary>
    /// Sends <paramref name="name"/> with the order's JSON payload.
    /// </summary>
    private static Task EmitAsync(IPluginContext ctx, string name, Order o, CancellationToken ct)
        => ctx.Events.EmitAsync(name, (JsonNode)Payload(o), ct);

    /// <summary>
    /// Money is in: goods go out. Paying an order already cancelled revives it
    /// and takes the stock again; when the stock no longer suffices, a warning
    /// is logged for the operator.
    ///
    /// Returns <c>false</c> when the order is gone or may not move to paid.
    /// </summary>
    public static async Task<bool> MarkPaidAsync(IPluginContext ctx, ShopConfig cfg, long orderId,
        string actor, string text, string? paymentRef = null, string? paymentIntent = null,
        CancellationToken ct = default)
    {
        // Filled inside the transaction and read after it, so mails and events go out only once
        // the payment is committed.
        Order? paidOrder = null;
        IReadOnlyList<OrderItem> items = [];
        IReadOnlyList<ProductFile> files = [];
        var autoShipped = false;
        var oversold = false;

        // False comes back both when the transaction refuses and when the order could not be
        // re-read.
        if (!await ctx.Data.InTransactionAsync(async d =>
        {
            var store = new ShopStore(d);
            await store.LockForWriteAsync(ct);
            // CanMove admits the revival out of cancelled; anything else final is over.
            var order = await store.OrderAsync(orderId, ct);
            // A missing order or a status that may not move to paid changes nothing.
            if (order is null || !OrderStatus.CanMove(order.Status, "paid")) return false;
            // Moving from cancelled to paid means stock and coupon were given back earlier and
            // must be taken again.
            var revived = order.Status == "cancelled";
            items = await store.ItemsAsync(orderId, ct);
            // A product that no longer exists is skipped, and failed takes only set oversold; the
            // payment is still recorded, because the money has already arrived.
            if (revived)
            {
                // Cancelling gave the stock back; paying takes it again — or says
                // plainly that it cannot be done.
                foreach (var i in items)
                {
                    var p = await store.ProductAsync(i.ProductId, ct);
                    if (p is null) continue;
                    var v = i.VariantId > 0 ? await store.VariantAsync(i.VariantId, ct) : null;
                    if (!await store.TakeStockAsync(p, v, i.Qty, ct)) oversold = true;
                }
                // A reserved coupon goes back on `cancelled`; paying the revived order
                // must charge its use exactly like PlaceAsync just did.
                if (order.CouponCode.Length > 0) await store.UseCouponAsync(order.CouponCode, ct);
            }
            // Status first, then paid time and cleared hold, so the reservation no longer runs out
            // on a paid order.
            await store.SetStatusAsync(orderId, "paid", ct: ct);
            // paid is the date goods were released, and the hold no longer runs once the money is in.
            var patch = new Dictionary<string, object?>
                { ["paid"] = DateTime.UtcNow, ["reserved_until"] = null };
            // Payment references are written only when given, so an empty value never overwrites
            // one stored earlier.
            if (!string.IsNullOrEmpty(paymentRef))    patch["payment_ref"]    = paymentRef;
            if (!string.IsNullOrEmpty(paymentIntent)) patch["payment_intent"] = paymentIntent;
            await store.UpdateOrderAsync(orderId, patch, ct);
            await store.AddEventAsync(orderId, "paid", text, actor, ct: ct);
            // A revived order always gets a warning event, worded differently depending on whether
            // stock ran short.
            if (revived)
                await store.AddEventAsync(orderId, "warning",
                    oversold ? "Die Zahlung kam nach der Stornierung an; der Bestand reichte nicht mehr — bitte prüfen."
                             : "Die Zahlung kam nach der Stornierung an; die Bestellung ist wieder aktiv.", "system", ct: ct);

            // Invoice number and stored HTML/PDF per order; bank details only for bank transfer.
            var invNo = ShopInvoice.InvoiceNumber(cfg, await store.NextAsync("invoice", 1, ct));
            // Re-read after the updates so the invoice sees the paid state; the lock held since
            // the start means the order still exists.
            var order2 = (await store.OrderAsync(orderId, ct))!;
            // Bank details are printed only on invoices for bank transfer.
            var where = order2.PaymentProvider == "bank" ? cfg.BankDetails : "";
            var inv = ShopInvoice.Build(order2, items, cfg, invNo, DateTime.UtcNow, where);
            // The invoice is stored as both HTML and PDF, with the logo when configured and an
            // amount of 0.
            await store.AddInvoiceAsync(orderId, invNo, "invoice",
                ShopInvoice.Html(inv), ShopPdf.Render(inv, await LogoAsync(ctx, cfg, ct)), 0, ct);
            // The invoice number is also kept on the order for later lookups.
            await store.UpdateOrderAsync(orderId, new() { ["invoice_number"] = invNo }, ct);

            // Files are gathered from every digital item and de-duplicated by id, so a product
            // bought on two lines gets one download row per file.
            var files2 = new List<ProductFile>();
            foreach (var digital in items.Where(i => i.Kind == "digital"))
                foreach (var f in await store.FilesOfProductAsync(digital.ProductId, ct))
                    if (files2.All(x => x.Id != f.Id)) files2.Add(f);
            // Each download expires after DownloadDays and is limited by DownloadLimit, and
            // carries a hash from ShopDownloads.RowHash.
            foreach (var f in files2)
                await store.AddDownloadAsync(orderId, f.Id, ShopDownloads.RowHash(orderId, f.Id),
                    DateTime.UtcNow.AddDays(cfg.DownloadDays),
                    cfg.DownloadLimit, ct);
            files = files2;

            // An all-digital order counts as delivered right away; the Count check is needed
            // because All is true for an empty list.
            if (items.Count > 0 && items.All(i => i.Kind == "digital"))
            {
                await store.SetStatusAsync(orderId, "shipped", ct: ct);
                await store.AddEventAsync(orderId, "delivered", "Digitale Ware ausgeliefert", "system", ct: ct);
                autoShipped = true;
            }

            // Re-read once more so the mail and events carry the final status, including an
            // automatic shipped.
            paidOrder = await store.OrderAsync(orderId, ct);
            return true;
        }, ct) || paidOrder is null) return false;

        // Links straight past a login: a guest had none, and a member has not caught up.
        var store2 = new ShopStore(ctx.Data);
        // A non-null local the mail callbacks can capture.
        var o2 = paidOrder;
        // The customer mail gets the download lines and an invoice link that carries the access
        // token.
        await ShopMail.SendAsync(ctx, store2, "shop.order.paid", o2, items,
            extra: v =>
            {
                v["downloads"]   = ShopMail.DownloadLines(ctx, o2, files, o2.Locale);
                // Number and token are escaped so the link holds as a URL.
                v["invoice_url"] = $"{ctx.Site.Origin}/shop/invoice/{Uri.EscapeDataString(o2.Number)}?t={Uri.EscapeDataString(o2.AccessToken)}";
            }, ct: ct);
        // The shop's own notice goes out only when a notify address is configured.
        if (cfg.NotifyEmail.Length > 0)
            await ShopMail.SendAsync(ctx, store2, "shop.admin.order", o2, items,
                extra: v => v["admin_url"] = $"{ctx.Site.Origin}/admin/p/shop/orders/{o2.Id}",
                to: cfg.NotifyEmail, ct: ct);
        // Paid is always emitted; an automatically shipped order also emits shipped after it.
        await EmitAsync(ctx, "shop.order.paid", o2, ct);
        if (autoShipped)
            await EmitAsync(ctx, "shop.order.shipped", o2, ct);
        return true;
    }

    /// <summary>
    /// An order still awaiting payment is given up: stock and coupon go back,
    /// the hold ends and the order moves to <c>cancelled</c> with a reason;
    /// the customer is told when <paramref name="notifyCustomer"/> is set.
    /// <para>False if the order moved on in the meantime.</para></summary>
    public static async Task<bool> CancelAsync(IPluginContext ctx, ShopConfig cfg, long orderId,
        string reason, string actor, string text, bool notifyCustomer = true, CancellationToken ct = default)
    {
        // Filled by the transaction and used only after it commits, for the mail and the event.
        Order? order = null;
        IReadOnlyList<OrderItem> items = [];
        if (!await ctx.Data.InTransactionAsync(async d =>
        {
            var store = new ShopStore(d);
            await store.LockForWriteAsync(ct);
            var o = await store.OrderAsync(orderId, ct);
            // Only an order still awaiting payment can be cancelled here; anything that moved on
            // returns false.
            if (o is null || o.Status != "awaiting_payment") return false;
            items = await store.ItemsAsync(orderId, ct);
            // Every item's quantity goes back to stock, the reverse of the takes in PlaceAsync.
            foreach (var i in items)
                await store.ReturnStockAsync(i.ProductId, i.VariantId, i.Qty, ct);
            // The coupon use charged at placing is released.
            if (o.CouponCode.Length > 0)
                await store.ReleaseCouponAsync(o.CouponCode, ct);
            // The reason is stored with the status, and the cleared hold keeps the reservation
            // from running out later.
            await store.SetStatusAsync(orderId, "cancelled", reason, ct);
            await store.UpdateOrderAsync(orderId, new() { ["reserved_until"] = null }, ct);
            await store.AddEventAsync(orderId, "cancelled", text, actor, ct: ct);
            order = await store.OrderAsync(orderId, ct);
            return true;
        }, ct) || order is null) return false;

        // The mail is optional, but the event is always sent after a successful cancel.
        if (notifyCustomer) await ShopMail.SendAsync(ctx, new ShopStore(ctx.Data), "shop.order.cancelled", order, items, ct: ct);
        await EmitAsync(ctx, "shop.order.cancelled", order, ct);
        return true;
    }

    /// <summary>
    /// Goods left the building: stores the tracking number and tells the
    /// customer.
    /// </summary>
    public static async Task<bool> ShipAsync(IPluginContext ctx, long orderId,
        string tracking, string actor, bool notifyCustomer = true, CancellationToken ct = default,
        string carrier = "")
    {
        // An empty carrier after cleaning falls back to the carrier from the shop settings.
        carrier = ShopTracking.Clean(carrier);
        if (carrier.Length == 0) carrier = ShopConfig.From(ctx.Settings).Carrier;
        // Both are set only inside a successful transaction.
        Order? shipped = null; IReadOnlyList<OrderItem> items = [];
        if (!await ctx.Data.InTransactionAsync(async d =>
        {
            var store = new ShopStore(d);
            await store.LockForWriteAsync(ct);
            var o = await store.OrderAsync(orderId, ct);
            // OrderStatus.CanMove decides whether shipping is allowed from the current status.
            if (o is null || !OrderStatus.CanMove(o.Status, "shipped")) return false;
            await store.SetStatusAsync(orderId, "shipped", ct: ct);
            // Without a tracking number no carrier is stored, so a carrier is never kept without
            // something to track.
            await store.UpdateOrderAsync(orderId, new()
            {
                ["tracking"] = tracking.Trim(),
                ["carrier"]  = tracking.Trim().Length > 0 ? carrier : "",
            }, ct);
            // The event text adds the tracking number and, when ShopTracking.NameOf knows the
            // carrier, its display name in brackets.
            await store.AddEventAsync(orderId, "shipped",
                tracking.Trim().Length == 0
                    ? "Versendet"
                    : "Versendet, Sendungsnummer " + tracking.Trim()
                      + (ShopTracking.NameOf(carrier) is { Length: > 0 } c ? " (" + c + ")" : ""),
                                   actor, ct: ct);
            // Items and the refreshed order are read under the lock for the mail sent after
            // commit.
            items = await store.ItemsAsync(orderId, ct);
            shipped = await store.OrderAsync(orderId, ct);
            return true;
        }, ct) || shipped is null) return false;

        // Customer mail only when asked; the shipped event always follows a successful move.
        if (notifyCustomer) await ShopMail.SendAsync(ctx, new ShopStore(ctx.Data), "shop.order.shipped", shipped, items, ct: ct);
        await EmitAsync(ctx, "shop.order.shipped", shipped, ct);
        return true;
    }

    /// <summary>Closing an order gives nothing up and notifies nobody — the customer already knows what left the building.</summary>
    public static async Task<bool> CompleteAsync(IPluginContext ctx, long orderId,
        string actor, CancellationToken ct = default)
    {
        // Set only when the move succeeds, so the event goes out only for an order that really
        // completed.
        Order? order = null;
        var moved = await ctx.Data.InTransactionAsync(async d =>
        {
            var store = new ShopStore(d);
            await store.LockForWriteAsync(ct);
            var o = await store.OrderAsync(orderId, ct);
            // CanMove guards the transition; a missing order also returns false.
            if (o is null || !OrderStatus.CanMove(o.Status, "completed")) return false;
            // Only the status and one event change; stock, coupon and downloads stay untouched.
            await store.SetStatusAsync(orderId, "completed", ct: ct);
            await store.AddEventAsync(orderId, "completed", "Abgeschlossen", actor, ct: ct);
            order = await store.OrderAsync(orderId, ct);
            return true;
        }, ct);
        if (moved && order is not null)
            await EmitAsync(ctx, "shop.order.completed", order, ct);
        return moved;
    }

    /// <summary>
    /// Records the refunded amount of a paid order, issues a credit note when
    /// an invoice exists and, at the full amount, revokes downloads and may
    /// return the goods to stock.
    /// </summary>
    public static async Task<bool> ApplyRefundAsync(IPluginContext ctx, long orderId,
        long refundedCents, string actor, string text, bool restock = false,
        CancellationToken ct = default, bool isIncrease = false)
    {
        // Filled inside the transaction for the mail and event that follow it.
        Order? order = null;
        IReadOnlyList<OrderItem> items = [];
        // The amount newly refunded by this call, not the running total.
        long added = 0;
        var creditNumber = ""; var creditInvoice = "";
        // Settings are read once, before the transaction, for credit numbering and the logo.
        ShopConfig cfg = ShopConfig.From(ctx.Settings);
        if (!await ctx.Data.InTransactionAsync(async d =>
        {
            var store = new ShopStore(d);
            await store.LockForWriteAsync(ct);

            var o = await store.OrderAsync(orderId, ct);
            // Refunds apply to paid states and to orders already refunded; any other status
            // returns false.
            if (o is null || !OrderStatus.IsPaid(o.Status) && o.Status != "refunded") return false;

            // An operation sets the absolute amount (correctable, never below
            // what was already paid out), or adds to it when increasing.
            var now = Math.Clamp(isIncrease ? o.RefundedCents + refundedCents : refundedCents, 0, o.TotalCents);
            // Only growth counts: with total 5000 and 2000 refunded, an absolute 1500 is refused,
            // an increase of 1000 gives 3000 and adds 1000, and an absolute 9000 is clamped to
            // 5000.
            if (now <= o.RefundedCents) return false;

            // This difference goes into the event, the credit note and the mail.
            added = now - o.RefundedCents;
            // The stored value is the new running total.
            await store.UpdateOrderAsync(orderId, new() { ["refunded"] = now }, ct);
            await store.AddEventAsync(orderId, "refund",
                text + " (" + Money.Format(added, o.Currency, "de") + ")", actor, ct: ct);
            // Items are needed for the credit note, for restocking and for the mail.
            items = await store.ItemsAsync(orderId, ct);
            // The credit note belongs next to the invoice; without an
            // invoice the refund stays a bare status.
            var prior = await store.InvoiceOfOrderAsync(orderId, ct);
            // Without an invoice there is no credit note and the refund is only recorded on the
            // order.
            if (prior is not null)
            {
                // The credit is built from the order with its new refunded total, and its number
                // is drawn from the credit counter inside this transaction.
                var credit = ShopInvoice.BuildCredit(o with { RefundedCents = now }, items, cfg,
                    creditNumber = ShopInvoice.CreditNumber(cfg, await store.NextAsync("credit", 1, ct)),
                    DateTime.UtcNow, creditInvoice = prior.Number, added);
                // The credit document stores the added amount alongside its HTML and PDF.
                await store.AddInvoiceAsync(orderId, creditNumber, "credit",
                    ShopInvoice.Html(credit), ShopPdf.Render(credit, await LogoAsync(ctx, cfg, ct)),
                    added, ct);
                // The event links the credit number to the invoice it corrects.
                await store.AddEventAsync(orderId, "credit",
                    $"Gutschrift {creditNumber} zu Rechnung {prior.Number} ({Money.Format(added, o.Currency, "de")})",
                    actor, ct: ct);
            }

            // Only when the refund reaches the full total and the status may move does the order
            // become refunded.
            if (now >= o.TotalCents && OrderStatus.CanMove(o.Status, "refunded"))
            {
                await store.SetStatusAsync(orderId, "refunded", ct: ct);
                // Fully refunded: the downloads are revoked.
                await store.RevokeDownloadsAsync(orderId, ct);
                // A partial refund never restocks, even with restock set.
                if (restock)
                    foreach (var i in items)
                        await store.ReturnStockAsync(i.ProductId, i.VariantId, i.Qty, ct);
            }
            // Re-read so the mail sees the new refunded total and status.
            order = await store.OrderAsync(orderId, ct);
            return true;
        }, ct) || order is null) return false;

        // An empty line when no credit note was issued; otherwise an en or de lead-in and a link
        // that opens the credit note through its doc parameter.
        var creditLine = creditNumber.Length == 0 ? "" :
            (order.Locale == "en" ? "Your credit note " + creditNumber + ": " : "Ihre Gutschrift " + creditNumber + ": ")
            + $"{ctx.Site.Origin}/shop/invoice/{Uri.EscapeDataString(order.Number)}?t={Uri.EscapeDataString(order.AccessToken)}&doc={Uri.EscapeDataString(creditNumber)}";
        // The customer is always mailed about a successful refund, unlike cancel and ship, which
        // take a flag.
        await ShopMail.SendAsync(ctx, new ShopStore(ctx.Data), "shop.order.refunded", order, items,
            extra: v =>
            {
                // The amount of this operation, not the running total.
                v["refund_amount"] = Money.Format(added, order.Currency, order.Locale);
                // The mail template receives the credit text, which may be empty.
                v["credit_info"] = creditLine;
            }, ct: ct);
        // The refunded event is sent for partial refunds as well, not only when the status
        // changes.
        await EmitAsync(ctx, "shop.order.refunded", order, ct);
        return true;
    }

    /// <summary>For the checkout: the JSON payload <c>shop.order.placed</c> carries.</summary>
    public static Task EmitPlacedAsync(IPluginContext ctx, Order o, CancellationToken ct = default)
        => EmitAsync(ctx, "shop.order.placed", o, ct);
}
