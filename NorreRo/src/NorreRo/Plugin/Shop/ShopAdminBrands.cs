/*
 * Runs the shop's brand administration. The list page first handles delete and takeover posts,
 * then shows every brand with its product count, status badges, filters and an offer to convert a
 * brand-like attribute. The edit page creates or updates one brand. Both pages build a ShopStore
 * over the plugin data and answer every successful post with a redirect, so reloading the page
 * does not repeat the action. The takeover creates a brand for each distinct attribute value and
 * gives those brands to products that have none. It then clears the attribute's filterable flag.
 */
using System.Globalization;
using System.Net;
using NorreRo.Plugin;

namespace NorreRo.Plugin.Shop;

// Administration der Marken · /admin/p/shop/brands
//
// Eigene Route, nicht /brands — das ist im Shop der öffentliche Katalog.
static class ShopAdminBrands
{
    const string Section = "/admin/p/shop";

    // ── URL ──────────────────────────────────────────

    static string Intl(long n)
    {
        // Invariant culture keeps ids, counts and sort values identical on every server culture,
        // so 1234 is always written as "1234" and never with a group separator.
        return n.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Id 0 addresses the new-brand form, because BrandAsync treats a zero id as create.
    /// </summary>
    static string BrandUrl(long id) => $"{Section}/brands/{id}";

    static string E(string t)
    {
        // Null is turned into an empty string before encoding, so E(null) yields "" instead of
        // failing.
        return WebUtility.HtmlEncode(t ?? "");
    }

    /// <summary>
    /// Entries must stay lowercase because BrandAttribute compares them exactly against the
    /// lowercased slug and the trimmed, lowercased name. The first matching attribute in the
    /// store's order wins.
    /// </summary>
    static readonly string[] AttributeNames = { "marke", "marken", "brand", "brands", "hersteller", "manufacturer" };

    // ── Marke gleich Attribut ────────────────────────

    internal static ShopAttribute? BrandAttribute(IReadOnlyList<ShopAttribute> attrs) =>
        attrs.FirstOrDefault(a =>
            a.Kind is "choice" or "text"
            && (AttributeNames.Contains(a.Slug.ToLowerInvariant())
                || AttributeNames.Contains(a.Name.Trim().ToLowerInvariant())));

    /// <summary>
    /// Returns how many brands were created and how many products received a brand.
    /// </summary>
    internal static async Task<(int made, int given)> TakeOverAsync(
        ShopStore store, ShopAttribute attr, CancellationToken ct)
    {
        // Loads the value rows for this one attribute; each row carries a ProductId and a Value.
        var rows = await store.AttrRowsAsync(null, new[] { attr.Id }, ct);

        // Candidate names are the declared options plus every value in use, trimmed and with
        // blanks dropped. They are deduplicated case-insensitively and the first spelling wins, so
        // option "Acme" and a product value "ACME" give the single name "Acme".
        var names = attr.OptionList
            .Concat(rows.Select(r => r.Value))
            .Select(v => v.Trim())
            .Where(v => v.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var existing = await store.BrandsAsync(false, ct);
        // The brand count before resolving is kept so that created brands can be measured by
        // difference.
        var before = existing.Count;
        var slugOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Names are resolved in culture-aware alphabetical order. The slug of every resolved brand
        // is recorded in a case-insensitive map, so differently cased product values still find
        // it.
        foreach (var name in names.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
        {
            var brand = await store.ResolveBrandAsync(name, true, ct);
            if (brand is not null) slugOf[name] = brand.Slug;
        }

        existing = await store.BrandsAsync(false, ct);
        // With 12 brands before and 15 after, made is 3. This assumes nothing else adds or removes
        // brands in between.
        var made = existing.Count - before;

        var given = 0;
        // Each product keeps only its first row's value, trimmed; any further rows for the same
        // product are ignored.
        var byProduct = rows
            .GroupBy(r => r.ProductId)
            .ToDictionary(g => g.Key, g => g.First().Value.Trim());

        var (products, _) = await store.ProductsAsync(false, ct);
        foreach (var p in products)
        {
            // Products that already have a brand are never overwritten. Products without an
            // attribute value are skipped.
            if (p.Brand.Length > 0 || !byProduct.TryGetValue(p.Id, out var name)) continue;
            // A value that resolved to no brand leaves the product unbranded.
            if (!slugOf.TryGetValue(name, out var slug)) continue;

            await store.SetProductBrandAsync(p.Id, slug, ct);
            given++;
        }

        // Clearing Filterable also hides the takeover card on the list page, unless no brands
        // exist.
        if (attr.Filterable)
            await store.SaveAttributeAsync(attr with { Filterable = false }, ct);

        return (made, given);
    }

    /// <summary>
    /// Handles the delete and takeover posts first, each ending in a redirect with a message. Any
    /// other request renders the list.
    /// </summary>
    public static async Task<PluginResult> BrandsAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);

        // If the posted id does not parse, nothing is deleted and the list is rendered instead.
        if (ctx.Request.IsPost && ctx.Request.Action == "delete"
            && long.TryParse(ctx.Request.F("id"), out var deleteId))
        {
            await store.DeleteBrandAsync(deleteId, ct);
            return PluginResult.Redirect("/admin/p/shop/brands", ctx.T("shop.adm.brandDeleted"));
        }

        if (ctx.Request.IsPost && ctx.Request.Action == "takeover")
        {
            var attrs = await store.AttributesAsync(ct);
            var attr = BrandAttribute(attrs);
            // Without a matching attribute, the page redirects without a message.
            if (attr == null) return PluginResult.Redirect("/admin/p/shop/brands");

            var (made, given) = await TakeOverAsync(store, attr, ct);

            return PluginResult.Redirect("/admin/p/shop/brands",
                ctx.T("shop.adm.brandTakeoverDone", made, given));
        }

        var brands = await store.BrandsAsync(false, ct);
        // Counts are keyed by brand slug; a brand with no entry shows 0.
        var counts = await store.BrandCountsAsync(false, ct);

        var rows = brands.Select(x =>
        {
            var logo = ShopImages.Url(ctx, x.Logo, 320);
            var thumb = logo != ""
                ? "<span class=\"ui-thumb\" style=\"background-image:url('" + E(logo) + "');background-size:contain\"></span>"
                : "<span class=\"ui-thumb empty\"><i class=\"ti ti-award\"></i></span>";
            // A summary longer than 90 characters is cut and gets an ellipsis: a 100-character
            // summary shows its first 90 characters plus "…".
            var sub = x.Summary.Length > 90 ? x.Summary[..90] + "…" : x.Summary;

            var cell = $"<div class=\"ui-media-cell\">{thumb}" +
                $"<div><a href=\"{BrandUrl(x.Id)}\"><strong>{E(x.Name)}</strong></a>" +
                $"<div class=\"muted\">{E(x.Slug)}{(sub.Length > 0 ? " · " + E(sub) : "")}</div></div></div>";

            // The first argument is the text the table search matches: name, slug and summary.
            return Ui.RowFor(x.Name + " " + x.Slug + " " + x.Summary,
                Ui.Html(cell),
                Ui.Text(Intl(counts.GetValueOrDefault(x.Slug))) with { Inline = true },
                Ui.Inline(
                    x.Active ? Ui.Badge(ctx.T("shop.adm.active"), UiTone.Green) : Ui.Badge(ctx.T("shop.adm.inactive"), UiTone.Red),
                    x.Featured ? Ui.Badge(ctx.T("shop.adm.featured"), UiTone.Amber) : null),
                Ui.Text(Intl(x.Sort)) with { Inline = true, Muted = true },
                Ui.Inline(
                    Ui.Button(ctx.T("action.edit"), BrandUrl(x.Id), UiButtonKind.Secondary, null, true),
                    Ui.Button(ctx.T("shop.adm.view"), ShopUrls.Brand(x.Slug), UiButtonKind.Secondary, "ti-external-link", true) with { IconOnly = true, NewTab = true },
                    Ui.Action(ctx.T("action.delete"), "delete", Intl(x.Id), UiButtonKind.Danger,
                        ctx.T("shop.adm.deleteBrandConfirm", x.Name), icon: "ti-trash"))) with
            {
                Tags = (x.Active ? "active" : "inactive") + (x.Featured ? " featured" : ""),
            };
        }).ToList();

        var table = Ui.Table(new[]
        {
            Ui.Column(ctx.T("shop.brand")),
            Ui.Column(ctx.T("shop.adm.products"), numeric: true),
            Ui.Column(ctx.T("shop.adm.status")),
            Ui.Column(ctx.T("shop.adm.sort"), numeric: true),
            Ui.Column("", shrink: true),
        }, rows, ctx.T("action.search"), 50, ctx.T("shop.adm.noBrands")) with
        {
            Filter = Ui.ListFilter(ctx.T("shop.adm.filter"),
                ("", $"{ctx.T("shop.adm.all")} ({brands.Count})"),
                ("active", $"{ctx.T("shop.adm.active")} ({brands.Count(x => x.Active)})"),
                ("inactive", $"{ctx.T("shop.adm.inactive")} ({brands.Count(x => !x.Active)})"),
                ("featured", $"{ctx.T("shop.adm.featured")} ({brands.Count(x => x.Featured)})")),
            Below = new[]
            {
                Ui.Button(ctx.T("shop.adm.newBrand"), BrandUrl(0), UiButtonKind.Primary),
                Ui.Button(ctx.T("shop.adm.brandsPublic"), "/shop/brands", UiButtonKind.Secondary, "ti-external-link") with { NewTab = true },
            },
        };

        var nodes = new List<UiNode>();

        var brandAttr = BrandAttribute(await store.AttributesAsync(ct));
        // The conversion is offered while the attribute is still filterable, or while no brand
        // exists yet.
        if (brandAttr != null && (brandAttr.Filterable || brands.Count == 0))
        {
            var offer = Ui.Card(ctx.T("shop.adm.brandTakeover"),
                Ui.Muted(ctx.T("shop.adm.brandTakeoverHelp", brandAttr.Name)),
                Ui.Inline(Ui.Action(ctx.T("shop.adm.brandTakeoverButton", brandAttr.Name), "takeover", null,
                    UiButtonKind.Primary, ctx.T("shop.adm.brandTakeoverConfirm", brandAttr.Name), icon: "ti-transfer") with
                {
                    WithLabel = true,
                }));
            nodes.Add(offer);
        }

        nodes.Add(table);
        return PluginResult.Page(Ui.Stack(nodes.ToArray()), ctx.T("shop.adm.brands"));
    }

    /// <summary>
    /// Cuts a string to max characters without adding an ellipsis; shorter strings are returned
    /// unchanged.
    /// </summary>
    static string Clip(string s, int max) => s.Length <= max ? s : s[..max];

    // Marke anlegen und bearbeiten
    public static async Task<PluginResult> BrandAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        // A missing or unparsable id leaves id at 0, which means create.
        long.TryParse(ctx.Request.R("id"), out var id);

        var brand = await store.BrandAsync(id, ct);
        // A positive id without a stored brand leads back to the list with an important notice
        // instead of opening an empty form.
        if (id > 0 && brand is null)
            return PluginResult.Redirect("/admin/p/shop/brands", ctx.T("shop.adm.notFound"), important: true);

        // A new brand starts active and sorted after the existing ones: with 7 brands its Sort
        // value is 7.
        brand ??= new Brand { Active = true, Sort = (await store.BrandsAsync(false, ct)).Count };

        string? error = null;

        if (ctx.Request.IsPost && ctx.Request.Action == "save")
        {
            var form = ctx.Request;
            var name = Clip(form.F("name").Trim(), 120);
            var website = form.F("website").Trim();

            // The brand is rebuilt from the form before validation, so a rejected post re-renders
            // the form with the values as typed.
            brand = brand with
            {
                Name = name,
                Summary = Clip(form.F("summary").Trim(), 600),
                DetailsHtml = ctx.Site.SanitizeHtml(form.F("details")),
                Logo = ShopPublic.SafeUrl(form.F("logo")),
                Image = ShopPublic.SafeUrl(form.F("image")),
                Website = ShopBrands.SafeWebsite(website),
                SeoTitle = Clip(form.F("seo_title").Trim(), 120),
                SeoDescription = Clip(form.F("seo_description").Trim(), 320),
                Active = form.Form.ContainsKey("active"),
                Featured = form.Form.ContainsKey("featured"),
                Badge = ShopBrands.CleanBadge(form.F("badge")),
                Sort = int.TryParse(form.F("sort"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sort)
                    ? Math.Clamp(sort, 0, 100000) : 0,
            };

            if (name.Length == 0)
            {
                error = ctx.T("shop.adm.errBrandName");
            }
            else if (website.Length > 0 && brand.Website.Length == 0)
            {
                error = ctx.T("shop.adm.errBrandWebsite");
            }
            else
            {
                // A slug is assigned only on creation. Existing brands keep their slug, because
                // product counts and the public brand URL are keyed by it.
                if (id == 0)
                {
                    // The slug field wins over the name when it is filled. If no free slug can be
                    // derived from it, "marke" is used as the basis.
                    var basis = string.IsNullOrWhiteSpace(form.F("slug")) ? name : form.F("slug");
                    var sl = await store.FreeBrandSlugAsync(basis, ct);
                    if (sl.Length == 0) sl = await store.FreeBrandSlugAsync("marke", ct);

                    id = await store.SaveBrandAsync(brand with { Slug = sl }, ct);
                    // After creating, the redirect goes to the new id, so further saves update the
                    // brand instead of creating it again.
                    return PluginResult.Redirect(BrandUrl(id), ctx.T("shop.adm.brandSaved"));
                }

                await store.SaveBrandAsync(brand, ct);
                return PluginResult.Redirect(BrandUrl(id), ctx.T("shop.adm.brandSaved"));
            }
        }

        // Product counts are loaded only for saved brands; a new brand shows none.
        var counts = id > 0 ? await store.BrandCountsAsync(false, ct) : null;
        var articles = counts is null
            ? 0
            : counts.GetValueOrDefault(brand.Slug);

        var left = new List<UiNode>
        {
            Ui.Card(ctx.T("shop.adm.secBrand"),
                Ui.Input("name", ctx.T("shop.adm.brandName"), brand.Name) with { Required = true, MaxLength = 120 },
                Ui.TextArea("summary", ctx.T("shop.adm.brandSummary"), brand.Summary, 3) with { Help = ctx.T("shop.adm.brandSummaryHelp") },
                Ui.RichText("details", ctx.T("shop.adm.brandDetails"), brand.DetailsHtml) with { Help = ctx.T("shop.adm.brandDetailsHelp") },
                Ui.Input("website", ctx.T("shop.adm.brandWebsite"), brand.Website) with { Placeholder = "https://www.hersteller.de", Help = ctx.T("shop.adm.brandWebsiteHelp") }),

            Ui.Card(ctx.T("shop.adm.secPictures"),
                Ui.Image("logo", ctx.T("shop.adm.brandLogo"), brand.Logo) with { Help = ctx.T("shop.adm.brandLogoHelp") },
                Ui.Image("image", ctx.T("shop.adm.brandImage"), brand.Image) with { Help = ctx.T("shop.adm.brandImageHelp") }),

            Ui.Card(ctx.T("shop.adm.seo"),
                Ui.Muted(ctx.T("shop.adm.brandSeoHelp")),
                Ui.Input("seo_title", ctx.T("shop.adm.seoTitle"), brand.SeoTitle) with { MaxLength = 120, Placeholder = brand.Name.Length > 0 ? ctx.T("shop.brand.seoTitle", brand.Name, ctx.Site.Name) : "" },
                Ui.TextArea("seo_description", ctx.T("shop.adm.seoDescription"), brand.SeoDescription, 3) with { Placeholder = brand.Summary }),
        };

        var right = new List<UiNode>
        {
            Ui.Card(ctx.T("shop.adm.secStatus"),
                Ui.Checkbox("active", ctx.T("shop.adm.brandActive"), brand.Active) with { Help = ctx.T("shop.adm.brandActiveHelp") },
                Ui.Checkbox("featured", ctx.T("shop.adm.featured"), brand.Featured) with { Help = ctx.T("shop.adm.brandFeaturedHelp") },
                Ui.Input("badge", ctx.T("shop.adm.brandBadge"), brand.Badge) with { MaxLength = 40, Placeholder = ctx.Settings.Get("brands.featuredBadge"), Help = ctx.T("shop.adm.brandBadgeHelp") },
                Ui.Input("sort", ctx.T("shop.adm.sort"), Intl(brand.Sort), UiInputType.Number) with { Min = "0" }),

            Ui.Card(ctx.T("shop.adm.secPlace"), id == 0
                ? (UiNode)(Ui.Input("slug", ctx.T("shop.adm.slug"), "") with { Help = ctx.T("shop.adm.brandSlugHelp") })
                : Ui.KeyValue((ctx.T("shop.adm.slug"), brand.Slug), (ctx.T("shop.adm.products"), Intl(articles)))),
        };

        var formTitle = ctx.T(id == 0 ? "shop.adm.newBrand" : "shop.adm.editBrand");

        var editForm = Ui.Form(new UiNode[]
        {
            Ui.Hidden("action", "save"),
            Ui.Columns(left, right),
            Ui.FormActions(
                Ui.Submit(ctx.T("action.save")),
                Ui.Button(ctx.T("action.cancel"), $"{Section}/brands")),
        });

        // The public view button appears only for saved brands. The alert appears only after a
        // rejected post.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(null, formTitle, new UiNode[]
            {
                id > 0
                    ? Ui.Button(ctx.T("shop.adm.view"), ShopUrls.Brand(brand.Slug), UiButtonKind.Secondary, "ti-external-link", true) with { NewTab = true }
                    : null,
            }),
            error is null ? null : Ui.Alert(error, UiTone.Danger),
            editForm), formTitle);
    }
}
