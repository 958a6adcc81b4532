/*
 * Builds the related-products block for a product page. Up to four other products are gathered,
 * first from the product's category and then from each of its tags, skipping duplicates. Their
 * active variants are loaded in one call, and each product is rendered as a card in a four-column
 * grid.
 */
using System.Text;
using NorreRo.Plugin.Abstractions;
using Ga = NorreRo.Plugin.Shop.ShopTheme.GallerySlider;

namespace NorreRo.Plugin.Shop;

/// <summary>Front-end responses: static pages delegate here.</summary>
internal static partial class ShopPublic
{
    // ─── Products ─────────────────────────────────────────────

    /// <summary>Similar products by category, then tag.</summary>
    public static async Task<string> RelatedAsync(Product p, ShopStore store, IPluginContext ctx, ShopConfig cfg, CancellationToken ct)
    {
        var list = new List<Product>();
        if (p.Category.Length > 0)
        {
            // The category query alone can fill all four slots, and it excludes the product
            // itself.
            list.AddRange((await store.FindProductsAsync(new ProductQuery { Category = p.Category, ExceptId = p.Id, Take = 4 }, ct)).Items);
        }

        foreach (var tag in ShopTags.Split(p.Tags))
        {
            // Each tag costs a store query, so the loop stops once four products are collected.
            if (list.Count >= 4)
            {
                break;
            }

            foreach (var o in (await store.FindProductsAsync(new ProductQuery { Tag = tag, ExceptId = p.Id, Take = 4 }, ct)).Items)
            {
                // This enforces both the cap and uniqueness. For example, if the category gave 2
                // products and a tag returns 3, one of them already listed, only 2 are added,
                // reaching 4.
                if (list.Count < 4 && list.All(x => x.Id != o.Id))
                {
                    list.Add(o);
                }
            }
        }

        if (list.Count == 0)
        {
            // An empty result means no heading and no empty grid is rendered.
            return "";
        }

        // Inactive variants are dropped before grouping, so a product with none gets an empty list
        // at the card call.
        var variantsMap = (await store.VariantsOfAsync(list.Select(x => x.Id), ct))
            .Where(v => v.Active)
            .GroupBy(v => v.ProductId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var related = new StringBuilder($"<h2>{ShopHtml.E(ctx.T("shop.related"))}</h2><div class=\"shop-grid cols-4\">");
        foreach (var x in list)
        {
            related.Append(CardHtml(ctx, cfg, x, variantsMap.TryGetValue(x.Id, out var vs) ? vs : [],
                new CardView(false, true, false)));
        }

        return related.Append("</div>").ToString();
    }
}
