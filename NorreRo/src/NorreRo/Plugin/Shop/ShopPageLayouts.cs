/*
 * Builds the default block trees seeded for each shop page role. Small private builders create
 * section, columns, column, slot, heading and text seeds, and For picks a tree by role name.
 * Headings and texts fill {{role.name}} placeholders, and every slot names a role-prefixed key
 * such as catalog.grid_html. Optional blocks carry a _showIf entry naming the value they depend
 * on.
 */
namespace NorreRo.Plugin.Shop;

internal static class ShopPageLayouts
{
    /// <summary>
    /// Turns key/value pairs into block data, e.g. D(("pad", "s")) gives {pad: s}; ToDictionary
    /// throws if the same key is passed twice.
    /// </summary>
    private static IReadOnlyDictionary<string, string> D(
        params (string K, string V)[] kv
    ) => kv.ToDictionary(x => x.K, x => x.V);

    /// <summary>
    /// The outermost wrapper of every role's tree, always with pad set to s.
    /// </summary>
    private static PageBlockSeed Section(params PageBlockSeed[] children) =>
        new("el-section")
        {
            Data = D(("pad", "s")),
            Children = children,
        };

    /// <summary>
    /// Aligns its columns to the top; every layout string used in For, such as 25-75, has two parts
    /// and is given exactly two Column children.
    /// </summary>
    private static PageBlockSeed Columns(string layout, params PageBlockSeed[] columns) =>
        new("el-columns")
        {
            Data = D(("layout", layout), ("valign", "top")),
            Children = columns,
        };

    /// <summary>
    /// Same as the other overload plus a _showIf entry; a string second argument selects this one,
    /// so Columns("67-33", "cart.has_items", ...) gates the cart's two columns on cart.has_items.
    /// </summary>
    private static PageBlockSeed Columns(
        string layout,
        string showIf,
        params PageBlockSeed[] columns
    ) =>
        new("el-columns")
        {
            Data = D(("layout", layout), ("valign", "top"), ("_showIf", showIf)),
            Children = columns,
        };

    /// <summary>
    /// Holds child blocks only, with no data of its own.
    /// </summary>
    private static PageBlockSeed Column(params PageBlockSeed[] children) => new("el-column")
    {
        Children = children,
    };

    /// <summary>
    /// Names the value a shop_slot block shows; with showIf the data also gets _showIf, otherwise
    /// only slot is set.
    /// </summary>
    private static PageBlockSeed Slot(string name, string? showIf = null) =>
        new("shop_slot") { Data = showIf is null
            ? D(("slot", name))
            : D(("slot", name), ("_showIf", showIf)) };

    /// <summary>
    /// Headings default to h1; the brand and product trees pass h2 together with a showIf name for
    /// their secondary headings.
    /// </summary>
    private static PageBlockSeed Heading(string text, string level = "h1", string? showIf = null) =>
        new("el-heading")
        {
            Data = showIf is null
                ? D(("text", text), ("level", level))
                : D(("text", text), ("level", level), ("_showIf", showIf)),
        };

    /// <summary>
    /// The body is markup with placeholders; callers usually pass the placeholder's own value name
    /// as showIf, as with product.summary, while the tax note text has none.
    /// </summary>
    private static PageBlockSeed Text(string html, string? showIf = null) =>
        new("el-text")
        {
            Data = showIf is null
                ? D(("body", html))
                : D(("body", html), ("_showIf", showIf)),
        };

    /// <summary>
    /// Returns a seed function that ignores its PageSeedContext and builds a fresh tree from the
    /// captured role each time it is invoked, so seed objects are never shared between calls. Roles
    /// outside the listed ones, including other casing such as Catalog, get an empty list. For
    /// example, cart yields one section whose pieces text and columns both depend on
    /// cart.has_items, while cart.empty_html carries no _showIf. Product puts the image beside the
    /// buying details in a 50-50 split, with the description and related slots below.
    /// </summary>
    public static Func<PageSeedContext, IReadOnlyList<PageBlockSeed>> For(string role) =>
        _ => role switch
        {
            "catalog" =>
            [
                Section(
                    Slot("catalog.crumbs_html"),
                    Slot("catalog.category_image_html"),
                    Heading("{{catalog.title}}"),
                    Text(
                        "<p>{{catalog.category_description}}</p>",
                        "catalog.category_description"
                    ),
                    Slot("catalog.subcategories_html"),
                    Slot("catalog.search_html"),
                    Columns(
                        "25-75",
                        Column(Slot("catalog.panel_html")),
                        Column(
                            Slot("catalog.toolbar_html"),
                            Slot("catalog.active_html"),
                            Slot("catalog.grid_html"),
                            Slot("catalog.pager_html")
                        )
                    )
                ),
            ],
            "categories" =>
            [
                Section(
                    Slot("categories.crumbs_html"),
                    Heading("{{categories.title}}"),
                    Slot("categories.tags_html"),
                    Slot("categories.tiles_html")
                ),
            ],
            "tags" =>
            [
                Section(
                    Slot("tags.crumbs_html"),
                    Heading("{{tags.title}}"),
                    Slot("tags.tags_html")
                ),
            ],
            "brands" =>
            [
                Section(
                    Slot("brands.crumbs_html"),
                    Heading("{{brands.title}}"),
                    Slot("brands.grid_html")
                ),
            ],
            "brand" =>
            [
                Section(
                    Slot("brand.crumbs_html"),
                    Slot("brand.head_html"),
                    Slot("brand.image_html"),
                    Slot("brand.details_html"),
                    Heading("{{brand.products_heading}}", "h2", "brand.products_heading"),
                    Slot("brand.products_html"),
                    Slot("brand.pager_html"),
                    Slot("brand.more_html")
                ),
            ],
            "product" =>
            [
                Section(
                    Slot("product.breadcrumbs_html"),
                    Columns(
                        "50-50",
                        Column(Slot("product.image_html")),
                        Column(
                            Slot("product.brand_html"),
                            Heading("{{product.title}}"),
                            Text("<p>{{product.summary}}</p>", "product.summary"),
                            Slot("product.price_html"),
                            Text("<p><small>{{product.tax_note}}</small></p>"),
                            Slot("product.notice_html"),
                            Slot("product.form_html"),
                            Text(
                                "<p><small>{{product.digital_note}}</small></p>",
                                "product.digital_note"
                            ),
                            Slot("product.tags_html"),
                            Slot("product.attributes_html")
                        )
                    ),
                    Heading(
                        "{{product.description_label}}",
                        "h2",
                        "product.description_html"
                    ),
                    Slot("product.description_html"),
                    Slot("product.related_html")
                ),
            ],
            "cart" =>
            [
                Section(
                    Heading("{{cart.title}}"),
                    Text(
                        "<p class=\"shop-muted\">{{cart.pieces_text}}</p>",
                        "cart.has_items"
                    ),
                    Slot("cart.notices_html"),
                    Columns(
                        "67-33",
                        "cart.has_items",
                        Column(Slot("cart.lines_html")),
                        Column(Slot("cart.summary_html"))
                    ),
                    Slot("cart.empty_html")
                ),
            ],
            "checkout" =>
            [
                Section(
                    Heading("{{checkout.title}}"),
                    Slot("checkout.steps_html"),
                    Slot("checkout.errors_html"),
                    Slot("checkout.form_html")
                ),
            ],
            "order" =>
            [
                Section(
                    Slot("order.head_html"),
                    Slot("order.message_html"),
                    Slot("order.steps_html"),
                    Slot("order.pay_html"),
                    Columns(
                        "67-33",
                        Column(Slot("order.items_html"), Slot("order.history_html")),
                        Column(Slot("order.side_html"))
                    ),
                    Slot("order.back_html")
                ),
            ],
            "account" =>
            [
                Section(
                    Columns(
                        "25-75",
                        Column(
                            Slot("account.profile_html"),
                            Slot("account.nav_html"),
                            Slot("account.signout_html")
                        ),
                        Column(
                            Heading("{{account.title}}"),
                            Slot("account.content_html")
                        )
                    )
                ),
            ],
            _ => [],
        };
}
