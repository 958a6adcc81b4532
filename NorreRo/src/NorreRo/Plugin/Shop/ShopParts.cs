/*
 * Holds the default markup of the shop's template parts and registers each part through
 * IPluginBuilder, with a label key, a help key and the placeholders the part offers. The defaults
 * use {{name}} slots plus {{#if}} and {{#unless}} sections that show or hide markup depending on a
 * value. Register pairs each default with a TemplatePartSpec built from the helper P. The
 * placeholder lists name every slot the default uses, plus extra values the default leaves out,
 * such as list_html for categories or featured_html for brands.
 */
namespace NorreRo.Plugin.Shop;

/// <summary>
/// Voreinstellungen der Vorlagenteile des Shops.
/// </summary>
internal static class ShopParts
{
    /// <summary>
    /// Both links point to {{url}}. image_style sits inside the image link's opening tag after the
    /// class, so whatever it yields becomes attribute text; the card spec registers it as an html
    /// placeholder.
    /// </summary>
    public const string CardDefault = "<div class=\"shop-card\"><a href=\"{{url}}\" class=\"img\"{{image_style}} aria-label=\"{{title}}\"></a><div class=\"body\"><a class=\"title\" href=\"{{url}}\">{{title}}</a>{{badges_html}}{{summary_html}}{{price_html}}{{tags_html}}</div></div>";

    /// <summary>
    /// When image_html is empty, the unless sections add the single class to the wrapper and hide
    /// the image column with display:none. The description heading and block appear only when
    /// description_html is set. Lines are separated by CRLF.
    /// </summary>
    public const string ProductDefault = "<div class=\"shop-product{{#unless image_html}} single{{/unless}}\"><div{{#unless image_html}} style=\"display:none\"{{/unless}}>{{image_html}}</div><div>\r\n{{breadcrumbs_html}}\r\n{{brand_html}}\r\n<h1>{{title}}</h1>\r\n{{#if summary}}<p class=\"shop-muted\">{{summary}}</p>{{/if}}\r\n<p class=\"shop-price shop-price-lg\">{{price_html}}</p>\r\n<p class=\"shop-muted shop-small\">{{tax_note}}</p>\r\n{{notice_html}}{{form_html}}\r\n{{#if digital_note}}<p class=\"shop-small shop-muted\">{{digital_note}}</p>{{/if}}\r\n{{tags_html}}\r\n{{attributes_html}}\r\n</div></div>\r\n{{#if description_html}}<h2>{{description_label}}</h2><div class=\"shop-desc\">{{description_html}}</div>{{/if}}\r\n{{related_html}}";

    /// <summary>
    /// The hidden checkbox shop-ft and the toolbar label pointing at it form a filter toggle
    /// without script: clicking the label checks or unchecks the box. The box is kept out of the
    /// tab order and hidden from assistive technology. layout_class is inserted into the class list
    /// of the layout wrapper.
    /// </summary>
    public const string CatalogDefault = "{{crumbs_html}}\r\n{{category_image_html}}\r\n<h1>{{title}}</h1>\r\n{{#if category_description}}<p class=\"shop-muted shop-catdesc\">{{category_description}}</p>{{/if}}\r\n{{subcategories_html}}\r\n{{search_html}}\r\n<div class=\"shop-layout {{layout_class}}\">\r\n<input type=\"checkbox\" id=\"shop-ft\" class=\"shop-ftoggle\" aria-hidden=\"true\" tabindex=\"-1\">\r\n<aside class=\"shop-side\" aria-label=\"{{filter_label}}\">{{categories_html}}{{filters_html}}{{tags_html}}</aside>\r\n<div class=\"shop-main\">\r\n<div class=\"shop-toolbar\"><label for=\"shop-ft\" class=\"shop-ftbtn\">{{filter_label}}</label>{{count_html}}{{sort_html}}</div>\r\n{{active_html}}{{grid_html}}{{pager_html}}\r\n</div>\r\n</div>";

    /// <summary>
    /// Only tiles_html is rendered as the category list here; list_html, total and tag are offered
    /// in the spec but are not used by this default.
    /// </summary>
    public const string CategoriesDefault = "{{crumbs_html}}\r\n<h1>{{title}}</h1>\r\n{{tags_html}}\r\n{{tiles_html}}";

    /// <summary>
    /// The sidebar repeats initials, name and email, so these must be filled alongside nav_html and
    /// signout_html, as the account sample in ShopPageSamples does.
    /// </summary>
    public const string AccountDefault =
        "<div class=\"shop-acc\">\r\n<aside class=\"shop-accside\">\r\n<div class=\"shop-accwho\"><span class=\"avatar\" aria-hidden=\"true\">{{initials}}</span><div><strong>{{name}}</strong><span class=\"mail\">{{email}}</span></div></div>\r\n{{nav_html}}\r\n{{signout_html}}\r\n</aside>\r\n<section class=\"shop-accmain\">\r\n<h1>{{title}}</h1>\r\n{{content_html}}\r\n</section>\r\n</div>";

    public const string BrandsDefault = "{{crumbs_html}}\r\n<h1>{{title}}</h1>\r\n{{grid_html}}";

    /// <summary>
    /// The products heading appears only when products_heading is non-empty. pager_html and
    /// more_html follow the product list directly, with no line break between them.
    /// </summary>
    public const string BrandDefault =
        "{{crumbs_html}}\r\n{{head_html}}\r\n{{image_html}}\r\n{{details_html}}\r\n{{#if products_heading}}<h2>{{products_heading}}</h2>{{/if}}\r\n{{products_html}}{{pager_html}}{{more_html}}";

    public const string TagsDefault = "{{crumbs_html}}\r\n<h1>{{title}}</h1>\r\n{{tags_html}}";

    /// <summary>
    /// The query field is named q and submitted with GET to {{action}}. placeholder doubles as the
    /// input's aria-label, and button labels the icon-only submit button.
    /// </summary>
    public const string SearchDefault = "<form class=\"mat-search\" role=\"search\" method=\"get\" action=\"{{action}}\"><input type=\"search\" name=\"q\" value=\"{{query}}\" placeholder=\"{{placeholder}}\" aria-label=\"{{placeholder}}\"><button type=\"submit\" aria-label=\"{{button}}\">{{icon_html}}</button></form>";

    /// <summary>
    /// The label key is the name prefixed with shop.ph., e.g. P("title") gives the key
    /// shop.ph.title. html defaults to false, so only names passed with html: true are marked as
    /// markup.
    /// </summary>
    private static TemplatePlaceholder P(string name, bool html = false) =>
        new(name, "shop.ph." + name, html);

    /// <summary>
    /// Registers nine parts in a fixed order. Each spec gets its part name, a shop.part label key,
    /// its default from the constants above and a matching shop.part help key.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        b.TemplatePart(new TemplatePartSpec("categories", "shop.part.categories", CategoriesDefault)
        {
            Help = "shop.part.categoriesHelp",
            Placeholders =
            [
                P("title"), P("total"), P("tag"),
                P("crumbs_html", html: true), P("tags_html", html: true),
                P("tiles_html", html: true), P("list_html", html: true),
            ],
        });
        b.TemplatePart(new TemplatePartSpec("tags", "shop.part.tags", TagsDefault)
        {
            Help = "shop.part.tagsHelp",
            Placeholders =
            [
                P("title"), P("total"),
                P("crumbs_html", html: true), P("tags_html", html: true),
            ],
        });
        b.TemplatePart(new TemplatePartSpec("brands", "shop.part.brands", BrandsDefault)
        {
            Help = "shop.part.brandsHelp",
            Placeholders =
            [
                P("title"), P("total"),
                P("crumbs_html", html: true), P("grid_html", html: true),
                P("featured_html", html: true), P("others_html", html: true),
            ],
        });
        // logo_html and website_html are registered, but the default relies on head_html and
        // details_html instead.
        b.TemplatePart(new TemplatePartSpec("brand", "shop.part.brand", BrandDefault)
        {
            Help = "shop.part.brandHelp",
            Placeholders =
            [
                P("title"), P("name"), P("summary"), P("url"), P("logo_url"), P("image_url"), P("website"),
                P("total"), P("products_heading"),
                P("crumbs_html", html: true), P("head_html", html: true), P("logo_html", html: true),
                P("image_html", html: true), P("website_html", html: true), P("details_html", html: true),
                P("products_html", html: true), P("pager_html", html: true), P("more_html", html: true),
            ],
        });
        b.TemplatePart(new TemplatePartSpec("account", "shop.part.account", AccountDefault)
        {
            Help = "shop.part.accountHelp",
            Placeholders =
            [
                P("title"), P("section"), P("name"), P("email"), P("initials"),
                P("nav_html", html: true), P("signout_html", html: true), P("content_html", html: true),
            ],
        });
        b.TemplatePart(new TemplatePartSpec("search", "shop.part.search", SearchDefault)
        {
            Help = "shop.part.searchHelp",
            Placeholders = [P("action"), P("placeholder"), P("button"), P("query"), P("icon_html", html: true)],
        });
        // Besides the markup slots, the card offers plain values such as price_old, save_percent,
        // sold_out, on_sale and category. The default leaves these unused, so custom card markup
        // has to place them itself.
        b.TemplatePart(new TemplatePartSpec("card", "shop.part.card", CardDefault)
        {
            Help = "shop.part.cardHelp",
            Placeholders =
            [
                P("url"), P("title"), P("image_url"), P("image_style", html: true), P("summary"), P("summary_html", html: true),
                P("price"), P("price_old"), P("save_percent"), P("price_html", html: true), P("tags_html", html: true), P("badges_html", html: true), P("sold_out"),
                P("digital"), P("pickup_only"), P("on_sale"), P("category"),
            ],
        });
        // summary and digital_note serve both as conditions and as shown text in the default. sku,
        // brand_url and pickup_note are offered but do not appear in the default.
        b.TemplatePart(new TemplatePartSpec("product", "shop.part.product", ProductDefault)
        {
            Help = "shop.part.productHelp",
            Placeholders =
            [
                P("title"), P("summary"), P("sku"), P("category"), P("category_url"),
                P("brand"), P("brand_url"), P("brand_logo_url"), P("brand_html", html: true), P("image_url"), P("image_html", html: true),
                P("price"), P("price_old"), P("save_percent"), P("price_html", html: true), P("tax_note"),
                P("breadcrumbs_html", html: true), P("notice_html", html: true), P("form_html", html: true), P("sold_out"),
                P("digital"), P("digital_note"), P("pickup_only"), P("pickup_note"), P("tags_html", html: true), P("description_html", html: true),
                P("description_label"), P("related_html", html: true), P("attributes_html", html: true),
            ],
        });
        // query and total are plain values, while search_html and count_html hold the built
        // markup. The default uses only the markup forms, and category_image_url is likewise
        // offered only for custom markup.
        b.TemplatePart(new TemplatePartSpec("catalog", "shop.part.catalog", CatalogDefault)
        {
            Help = "shop.part.catalogHelp",
            Placeholders =
            [
                P("title"), P("category"), P("category_description"), P("category_image_url"), P("category_image_html", html: true),
                P("crumbs_html", html: true), P("subcategories_html", html: true), P("query"), P("total"),
                P("search_html", html: true), P("categories_html", html: true), P("tags_html", html: true), P("filters_html", html: true), P("count_html", html: true),
                P("grid_html", html: true), P("pager_html", html: true), P("sort_html", html: true),
                P("active_html", html: true), P("filter_label"), P("layout_class"),
            ],
        });
    }
}
