/*
 * Builds two payloads for the chat assistant: a ranked list of matching active products, and a
 * text summary of a verified member's recent orders. The search loads active products, flattens
 * their text, scores each against the query terms and keeps the best few. The member summary
 * fetches that member's newest orders, then each order's items, and writes one line per order.
 * Both return null when the input is unusable or, for search, nothing matches.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

/// <summary>Host-Bot-Dispatch-Darstellungen (stabile Schemas).</summary>
internal static class ShopBotData
{
    /// <summary>
    /// Passed as the page size to OrdersAsync, while the reported total counts all of the member's
    /// orders.
    /// </summary>
    private const int MaxOrders = 10;

    /// <summary>shop.search — Produkte für den KI-Kontext: kompakte Resultate (Titel/URL/Kurztext/Preis/Stock).</summary>
    public static async Task<JsonNode?> SearchAsync(IPluginContext ctx, JsonNode? payload, CancellationToken ct)
    {
        var terms = ShopSearchText.Terms(payload?["q"]?.GetValue<string>() ?? "");
        // A query that yields no terms returns null rather than an empty list.
        if (terms.Count == 0) return null;
        // Defaults to 5 when max is missing or not an int, then clamps to 1..20, so 50 becomes 20
        // and 0 becomes 1.
        var max = Math.Clamp(payload?["max"] is JsonValue m && m.TryGetValue(out int mv) ? mv : 5, 1, 20);
        var cfg = ShopConfig.From(ctx.Settings);
        // Only the first 2000 active products are scored, and scoring runs in memory.
        var (products, _) = await ShopStore.Public(ctx).FindProductsAsync(new ProductQuery { ActiveOnly = true, Take = 2000 }, ct);
        var items = new JsonArray();
        // The title and the combined plain text are lowercased and scored separately. Products
        // scoring zero are dropped before sorting.
        foreach (var (p, text, score) in products
            .Select(p => (p, text: ShopSearchText.Plain(p.Summary + " " + p.DescriptionHtml + " " + p.Sku + " " + p.Category)))
            .Select(x => (x.p, x.text, score: ShopSearchText.Score(x.p.Title.ToLowerInvariant(), x.text.ToLowerInvariant(), terms)))
            .Where(x => x.score > 0).OrderByDescending(x => x.score).Take(max))
        {
            var bits = new StringBuilder(ctx.T("shop.bot.price", Money.Format(p.PriceCents, cfg.Currency, ctx.Locale)));
            // The former price appears only when the compare price is above the current price.
            if (p.CompareCents > p.PriceCents) bits.Append(' ').Append(ctx.T("shop.bot.was", Money.Format(p.CompareCents, cfg.Currency, ctx.Locale)));
            if (p.TrackStock) bits.Append(". ").Append(p.Stock > 0 ? ctx.T("shop.bot.inStock") : ctx.T("shop.bot.soldOut"));
            items.Add(new JsonObject
            {
                ["title"] = p.Title, ["url"] = ShopUrls.Product(p.Slug), ["score"] = score,
                ["kind"] = ctx.T("shop.bot.kind"),
                ["text"] = bits + ". " + ShopSearchText.ExcerptOf(Regex.Replace(text, @"\s+", " ").Trim(), terms),
            });
        }
        return items.Count == 0 ? null : new JsonObject { ["items"] = items };
    }

    /// <summary>member.data — letzte Kaufaktivitäten des verifizierten Mitglieds.</summary>
    public static async Task<JsonNode?> MemberDataAsync(IPluginContext ctx, JsonNode? payload, CancellationToken ct)
    {
        // A missing, non-integer or non-positive member_id returns null.
        var memberId = payload?["member_id"] is JsonValue m && m.TryGetValue(out long mv) ? mv : 0;
        if (memberId <= 0) return null;
        var cfg = ShopConfig.From(ctx.Settings);
        var store = new ShopStore(ctx.Data);
        var (orders, total) = await store.OrdersAsync(memberId: memberId, take: MaxOrders, ct: ct);
        var sb = new StringBuilder();
        // The header shows the listed count against the total, e.g. 10 of 37.
        if (orders.Count == 0) sb.Append(ctx.T("shop.bot.noOrders"));
        else sb.Append(ctx.T("shop.bot.ordersHead", orders.Count, total)).Append('\n');
        foreach (var o in orders)
        {
            // Runs one item query per order, so up to ten in all.
            var items = await store.ItemsAsync(o.Id, ct);
            sb.Append("- ").Append(ctx.T("shop.orderNo", o.Number))
              .Append(" · ").Append(ShopTime.Local(o.CreatedUtc).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture))
              .Append(" · ").Append(ctx.T("shop.status." + o.Status))
              .Append(" · ").Append(Money.Format(o.TotalCents, o.Currency, ctx.Locale));
            if (o.RefundedCents > 0) sb.Append(" · ").Append(ctx.T("shop.bot.refunded", Money.Format(o.RefundedCents, o.Currency, ctx.Locale)));
            // Lists at most 8 item lines and adds an ellipsis when there are more.
            if (items.Count > 0) sb.Append(" · ").Append(string.Join(", ", items.Take(8).Select(l => $"{l.Qty}× {l.DisplayTitle}"))).Append(items.Count > 8 ? " …" : "");
            if (o.Status == "shipped")
            {
                var track = ShopTracking.UrlOf(cfg, o);
                if (!string.IsNullOrEmpty(track)) sb.Append(" · ").Append(ctx.T("shop.bot.tracking", track));
            }
            // The order number is escaped for use as a path segment.
            sb.Append(" · ").Append("/shop/order/").Append(Uri.EscapeDataString(o.Number)).Append('\n');
        }
        return new JsonObject { ["title"] = ctx.T("shop.myOrders"), ["text"] = sb.ToString().Trim(), ["url"] = "/konto/bestellungen" };
    }
}
