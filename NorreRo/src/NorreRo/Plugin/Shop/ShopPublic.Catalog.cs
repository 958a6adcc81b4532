/*
 * Renders the two index pages of the catalog: /shop/categories with every category that holds
 * products, and /shop/tags with every product keyword. The categories page shows the top level as
 * cards (picture, name, product count, description and subcategories, each part switched by the
 * catpage.* settings), a row of the categories' own keywords above them (?tag= narrows the cards to
 * the categories carrying that keyword, at any level) and the whole tree as a nested list. Counts
 * come from ShopStore.FacetsAsync, the same numbers the catalog and the menus show, and a category
 * without products is left out as it is there. Both pages fill their page role ("categories",
 * "tags") and the template part of the same name, like the brands page.
 */
using System.Text;

namespace NorreRo.Plugin.Shop;

internal static partial class ShopPublic
{
    public static async Task<PluginResult> CategoriesPageAsync(IPluginContext ctx, CancellationToken ct)
        => await ShopPageHost.RunAsync(ctx, "categories", await CategoriesViewAsync(ctx, ct), ct);

    public static async Task<PluginResult> TagsPageAsync(IPluginContext ctx, CancellationToken ct)
        => await ShopPageHost.RunAsync(ctx, "tags", await TagsViewAsync(ctx, ct), ct);

    internal static async Task<PageView> CategoriesViewAsync(IPluginContext ctx, CancellationToken ct)
    {
        var cfg = ShopConfig.From(ctx.Settings);
        var store = ShopStore.Public(ctx);
        var cats = await store.CategoriesAsync(ct);
        var (counts, _) = await store.FacetsAsync(ct);
        // Only categories with products take part, as in the menus and the catalog's category list.
        var stocked = cats.Where(c => counts.GetValueOrDefault(c.Slug) > 0).ToList();
        var tag = ctx.Request.Q("tag").Trim();

        // The categories' keywords, merged ignoring case with the first spelling kept, sorted by
        // name. The chosen one is matched the same way and links back to the page without it.
        var keywords = stocked.SelectMany(c => ShopTags.Split(c.Tags))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var tagsHtml = cfg.CatPageTags && keywords.Count > 0
            ? $"<div class=\"shop-tags shop-cattags\" aria-label=\"{ShopHtml.E(ctx.T("shop.tags"))}\">"
              + string.Concat(keywords.Select(t =>
              {
                  var on = string.Equals(t, tag, StringComparison.OrdinalIgnoreCase);
                  var href = on ? ShopUrls.CategoriesPage : ShopUrls.CategoriesPage + "?tag=" + Uri.EscapeDataString(t);
                  return $"<a href=\"{ShopHtml.E(href)}\"{(on ? " class=\"on\"" : "")}>{ShopHtml.E(t)}</a>";
              }))
              + "</div>"
            : "";

        // Without a keyword the top level is shown; with one, every category carrying it.
        var shown = tag.Length == 0
            ? ShopCategories.Roots(cats).Where(c => counts.GetValueOrDefault(c.Slug) > 0).ToList()
            : ShopCategories.Flatten(cats).Select(x => x.Category)
                .Where(c => counts.GetValueOrDefault(c.Slug) > 0
                            && ShopTags.Split(c.Tags).Contains(tag, StringComparer.OrdinalIgnoreCase))
                .ToList();

        var tiles = new StringBuilder();
        if (shown.Count == 0)
            tiles.Append($"<p class=\"shop-muted\">{ShopHtml.E(ctx.T("shop.categoriesEmpty"))}</p>");
        else
        {
            tiles.Append($"<p class=\"shop-muted shop-catintro\">{ShopHtml.E(shown.Count == 1 ? ctx.T("shop.categoryOne") : ctx.T("shop.categoriesCount", shown.Count))}</p>");
            tiles.Append("<div class=\"shop-catgrid\">");
            foreach (var c in shown)
            {
                var url = ShopUrls.Category(c.Slug);
                var style = ShopImages.Style(ctx, cfg, c.Image, 640);
                // Without a picture the image area shows the name's first letter.
                tiles.Append("<div class=\"shop-catcard\">").Append(style.Length > 0
                    ? $"<a class=\"img\" href=\"{ShopHtml.E(url)}\"{style} aria-label=\"{ShopHtml.E(c.Name)}\"></a>"
                    : $"<a class=\"img empty\" href=\"{ShopHtml.E(url)}\" aria-label=\"{ShopHtml.E(c.Name)}\"><span aria-hidden=\"true\">{ShopHtml.E(c.Name.Length > 0 ? c.Name[..1].ToUpperInvariant() : "")}</span></a>");
                tiles.Append($"<div class=\"body\"><h3><a href=\"{ShopHtml.E(url)}\">{ShopHtml.E(c.Name)}</a></h3>");
                if (cfg.CatPageCounts)
                    tiles.Append($"<span class=\"count\">{ShopHtml.E(ProductCount(ctx, counts[c.Slug]))}</span>");
                if (cfg.CatPageDesc && c.Description.Length > 0)
                    tiles.Append($"<p class=\"desc\">{ShopHtml.E(c.Description)}</p>");
                var subs = cfg.CatPageSubs
                    ? ShopCategories.Children(cats, c.Id).Where(k => counts.GetValueOrDefault(k.Slug) > 0).ToList()
                    : [];
                if (subs.Count > 0)
                    tiles.Append("<div class=\"subs\">")
                        .Append(string.Concat(subs.Select(k => $"<a href=\"{ShopHtml.E(ShopUrls.Category(k.Slug))}\">{ShopHtml.E(k.Name)}</a>")))
                        .Append("</div>");
                tiles.Append("</div></div>");
            }
            tiles.Append("</div>");
        }

        // The whole stocked tree, nested as it is, with the product count beside each name.
        var list = new StringBuilder();
        void Level(IEnumerable<Category> level)
        {
            var items = level.Where(c => counts.GetValueOrDefault(c.Slug) > 0).ToList();
            if (items.Count == 0)
                return;
            list.Append("<ul>");
            foreach (var c in items)
            {
                list.Append($"<li><a href=\"{ShopHtml.E(ShopUrls.Category(c.Slug))}\">{ShopHtml.E(c.Name)} <span>{Intl(counts[c.Slug])}</span></a>");
                Level(ShopCategories.Children(cats, c.Id));
                list.Append("</li>");
            }
            list.Append("</ul>");
        }
        Level(ShopCategories.Roots(cats));
        var listHtml = list.Length > 0
            ? $"<nav class=\"shop-catnav\" aria-label=\"{ShopHtml.E(ctx.T("shop.categories"))}\">{list}</nav>"
            : "";

        var title = ctx.T("shop.categories");
        var crumbs = $"<p class=\"shop-crumbs\"><a href=\"/shop\">{ShopHtml.E(ctx.T("shop.title"))}</a> › "
            + (tag.Length > 0
                ? $"<a href=\"{ShopUrls.CategoriesPage}\">{ShopHtml.E(title)}</a> › {ShopHtml.E(tag)}"
                : ShopHtml.E(title))
            + "</p>";
        var vars = new Dictionary<string, string>
        {
            ["title"] = title,
            ["total"] = Intl(shown.Count),
            ["tag"] = tag,
            ["crumbs_html"] = crumbs,
            ["tags_html"] = tagsHtml,
            ["tiles_html"] = tiles.ToString(),
            ["list_html"] = listHtml,
        };
        return new PageView(null, tag.Length > 0 ? title + " – " + tag : title, null, vars, ctx.RenderPart("categories", vars));
    }

    internal static async Task<PageView> TagsViewAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Every keyword on an active product with its count; each links to the catalog filtered by
        // it. The page lists them by name, the menus by use.
        var (_, tags) = await ShopStore.Public(ctx).FacetsAsync(ct);
        var sorted = tags.OrderBy(t => t.Tag, StringComparer.OrdinalIgnoreCase).ToList();
        var title = ctx.T("shop.tags");
        var tagsHtml = sorted.Count == 0
            ? $"<p class=\"shop-muted\">{ShopHtml.E(ctx.T("shop.tagsEmpty"))}</p>"
            : "<div class=\"shop-tags shop-tagcloud\">"
              + string.Concat(sorted.Select(t =>
                  $"<a href=\"{ShopHtml.E(ShopUrls.Catalog("", t.Tag))}\" title=\"{ShopHtml.E(ProductCount(ctx, t.Count))}\">{ShopHtml.E(t.Tag)} <span class=\"shop-muted\">{Intl(t.Count)}</span></a>"))
              + "</div>";
        var vars = new Dictionary<string, string>
        {
            ["title"] = title,
            ["total"] = Intl(sorted.Count),
            ["crumbs_html"] = $"<p class=\"shop-crumbs\"><a href=\"/shop\">{ShopHtml.E(ctx.T("shop.title"))}</a> › {ShopHtml.E(title)}</p>",
            ["tags_html"] = tagsHtml,
        };
        return new PageView(null, title, null, vars, ctx.RenderPart("tags", vars));
    }
}
