/*
 * Turns a PageView into a response: Early short-circuits, otherwise the role's editable layout is
 * rendered with the view's values and wrapped in the shop page shell.
 */
namespace NorreRo.Plugin.Shop;

/// Renders a shop page role with its values, falling back to the view's markup.
internal static class ShopPageHost
{
    public static async Task<PluginResult> RunAsync(
        IPluginContext ctx,
        string role,
        PageView view,
        CancellationToken ct = default
    )
    {
        if (view.Early is not null)
        {
            return view.Early;
        }

        var cfg = ShopConfig.From(ctx.Settings);
        // Copies the values so adding nav_html never changes the caller's dictionary; a nav_html
        // the caller already supplied is kept.
        var values = new Dictionary<string, string>(view.Values);
        if (!values.ContainsKey("nav_html"))
        {
            values["nav_html"] = await ShopHtml.NavAsync(ctx);
        }

        var body = await ctx.RenderPageAsync(
            role,
            new PageScope(values, ShopPageRoles.HtmlNames(role)),
            ct
        );
        // A null body falls back to view.Fallback, and Tail is appended in both cases; the flag
        // passed after NoIndex records whether the layout rendered.
        var r = await ShopHtml.PageAsync(
            ctx,
            cfg,
            view.Title,
            (body ?? view.Fallback) + view.Tail,
            view.Description,
            view.Status,
            view.NoIndex,
            body is not null,
            view.Meta
        );
        return view.NoIndex ? r.WithHeader("X-Robots-Tag", "noindex") : r;
    }
}
