// Two members moved here from ShopPublic.cs, left out of the build (README, "Left out of the build"):
// a shorter CartAsync that repeats the full one in ShopPublic.Cart.cs, and a RelatedAsync overload
// whose caller now uses the one in ShopPublic.Related.cs. Both call helpers found nowhere in the plug-in.
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

internal static partial class ShopPublic {
    /// <summary>Same-tags or same-category products, as a cross-sell.</summary>
    static async Task<string> RelatedAsync(IPluginContext ctx, ShopConfig cfg, ShopStore store, Product p, CancellationToken ct) {
        var tags = ShopTags.Split(p.Tags);
        // Scoring needs tags or a category, so without either there is nothing to match.
        if (tags.Count == 0 && p.Category.Length == 0) {
            return "";
        }

        // Candidates come from at most 300 products, so a match outside that set is never offered.
        var pool = await store.ProductsAsync(new ProductQuery(null, null, true, Limit: 300), ct);
        // The score is the number of shared tags plus one for the same category. With tags {a,b}
        // in category x, a product tagged {b,c} in x scores 2. Ties prefer featured products, and
        // at most four are kept.
        var related = pool
            .Where(x => x.Id != p.Id && SellableFromShelf(x))
            .Select(x => new { P = x, Score = tags.Intersect(ShopTags.Split(x.Tags)).Count() + (p.Category.Length > 0 && x.Category == p.Category ? 1 : 0) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.P.Featured)
            .Take(4)
            .Select(x => x.P)
            .ToList();
        if (related.Count == 0) {
            return "";
        }

        // Live prices: a recommendation never advertises a price the cart won't hold.
        var variantsByProduct = await store.ActiveVariantsBatchAsync(related.Select(r => r.Id), ct);
        // A product missing from the batch result is rendered with an empty variant list.
        return "<h2>" + ShopHtml.E(ctx.T("shop.related")) + "</h2><div class=\"shop-cards\">"
               + string.Concat(related.Select(r => CardHtml(ctx, cfg, r, variantsByProduct.GetValueOrDefault(r.Id) ?? Array.Empty<Variant>())))
               + "</div>";
    }

    /// <summary>
    /// Cart page. With <c>?frag=summary</c> it returns the running-cart summary for the drawer:
    /// JSON when the page host is enabled, otherwise plain HTML so the drawer works with JS off.
    /// </summary>
    public static async Task<PluginResult> CartAsync(IPluginContext ctx, CancellationToken ct) {
        // One load supplies configuration, store, cart, lines and totals to both the summary
        // fragment and the full page.
        var loaded = await ShopCartLoad.LoadAsync(ctx, ct);
        var (cfg, store, cart, q, _, lines, special, orderCalc) = loaded;
        // The summary branch returns a bare response, not a full page.
        if (ctx.Request.Query("frag") == "summary") {
            if (ShopPageHost.Enabled(ctx)) {
                return PluginResult.Json(await ShopPageHost.CartDataAsync(ctx, cfg, store, cart, q, lines, special, orderCalc, ct));
            }

            // The count sums quantities rather than lines, so lines of 1 and 3 report 4 items.
            var summary = lines.Count == 0
                ? "<p class=\"shop-empty\">" + ShopHtml.E(ctx.T("shop.cartEmpty")) + "</p>"
                : $"<p>{ShopHtml.E(ctx.T("shop.cartCount", lines.Sum(l => l.Qty)))}</p><p><strong>{ShopHtml.E(ctx.T("shop.subtotal"))}:</strong> {Money.Format(orderCalc.SubtotalCents, ctx.Site.Lang)}</p><a class=\"shop-btn\" href=\"/shop/cart\">{ShopHtml.E(ctx.T("shop.goToCart"))}</a>";
            return PluginResult.Html(summary);
        }

        // The full page passes only configuration, store and cart; the loaded lines and totals are
        // not handed on.
        return await ShopPageHost.RunAsync(ctx, "cart",
            ShopPage.View("Cart", new CartPageContent { CfgMin = cfg, StoreMin = store, CartMin = cart }, ctx.T("shop.cart")), ct);
    }
}
