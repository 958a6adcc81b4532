/*
 * Wires the shop into the host through one Configure call on the plugin builder. It declares the
 * shop's strings, data, settings and mail templates first, then the public and member routes, the
 * admin section and its navigation, sitemap and media listings, a recurring job, event handlers
 * and automation operations. The sitemap and media callbacks each build a fresh ShopStore over the
 * data they are given and only read from it. The install hook writes one default shipping rate,
 * and only when none exists yet.
 */
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

public sealed class ShopPlugin : IPlugin
{
    public void Configure(IPluginBuilder b)
    {
        ShopStrings.Register(b);
        ShopStore.Declare(b.Data);
        ShopConfig.Declare(b.Settings);
        // Every spec in ShopMail.Specs is registered, plus the reminder spec appended at the end
        // of the sequence.
        foreach (var spec in ShopMail.Specs.Append(ShopReminders.Spec))
        {
            b.MailTemplate(spec);
        }
        // Route option sets: get accepts only GET, commerce adds antiforgery checks and a cap of
        // 120 posts per minute, and member also requires a signed-in member.
        var get = new PublicRouteOptions { Methods = PluginMethod.Get };
        var commerce = new PublicRouteOptions { Antiforgery = true, PostsPerMinute = 120 };
        var member = new PublicRouteOptions { Antiforgery = true, RequireMember = true, PostsPerMinute = 120 };

        b.Route("/shop", ShopPublic.CatalogAsync, get);
        b.Route("/shop/categories", ShopPublic.CategoriesPageAsync, get);
        b.Route("/shop/tags", ShopPublic.TagsPageAsync, get);
        b.Route("/shop/suggest", ShopSuggest.SuggestAsync, get);
        b.Route("/shop/filters", ShopPublic.FilterOptionsAsync, get);
        b.Route("/shop/categories/{slug}", ShopPublic.CatalogAsync, get);
        ShopBrands.Register(b);
        ShopWithdrawals.Register(b);
        ShopGuarantee.Register(b);
        // Cart, checkout and order use the commerce options because they accept posts; invoice and
        // download pages are GET-only.
        b.Route("/shop/cart", ShopPublic.CartAsync, commerce);
        b.Route("/shop/checkout", ShopPublic.CheckoutAsync, commerce);
        b.Route("/shop/order/{number}", ShopPublic.OrderAsync, commerce);
        b.Route("/shop/invoice/{number}", ShopPublic.InvoiceAsync, get);
        b.Route("/shop/download/{number}/{fileId}", ShopDownloads.ServeAsync, get);
        // Each webhook route gets its own options with only Webhook set, so it carries neither
        // antiforgery nor a post limit.
        b.Route("/shop/webhook/stripe", StripePayments.WebhookAsync, new PublicRouteOptions { Webhook = true });
        b.Route("/shop/webhook/paypal", PayPalPayments.WebhookAsync, new PublicRouteOptions { Webhook = true });
        // This single-segment pattern also matches literal paths such as /shop/cart and
        // /shop/tags, which are registered above it.
        b.Route("/shop/{slug}", ShopPublic.ProductAsync, commerce);
        b.Route("/konto", ShopAccount.HomeAsync, member);
        b.Route("/konto/bestellungen", ShopAccount.OrdersAsync, member);
        b.Route("/konto/adressen", ShopAccount.AddressesAsync, member);
        b.Route("/konto/profil", ShopAccount.ProfileAsync, member);
        // The export download is GET-only but still requires a member, and unlike the other
        // account routes it sets no antiforgery.
        b.Route("/konto/export", ShopAccount.ExportDownloadAsync, new PublicRouteOptions { Methods = PluginMethod.Get, RequireMember = true });
        ShopBlocks.Register(b);
        ShopMenu.Register(b);
        ShopParts.Register(b);
        ShopPageRoles.Register(b);

        // Pages with a null second argument (the dashboard and the {id} detail pages) are
        // registered without a tab key and are reached from list pages or links.
        var section = b.Admin.Section("shop.nav", "ti-shopping-cart", order: 25);
        section.Page("dashboard", null, ShopAdmin.DashboardAsync);
        section.Page("orders", "shop.tab.orders", ShopAdmin.OrdersAsync);
        section.Page("orders/{id}", null, ShopAdmin.OrderAsync);
        section.Page("products", "shop.tab.products", ShopAdminCatalog.ProductsAsync);
        section.Page("products/{id}", null, ShopAdminCatalog.ProductAsync);
        section.Page("categories", "shop.tab.categories", ShopAdminCatalog.CategoriesAsync);
        section.Page("categories/{id}", null, ShopAdminCatalog.CategoryAsync);
        section.Page("withdrawals", "shop.tab.withdrawals", ShopAdminWithdrawals.ListAsync);
        section.Page("withdrawals/{id}", null, ShopAdminWithdrawals.OneAsync);
        section.Page("brands", "shop.tab.brands", ShopAdminBrands.BrandsAsync);
        section.Page("brands/{id}", null, ShopAdminBrands.BrandAsync);
        section.Page("attributes", "shop.tab.attributes", ShopAdminAttributes.AttributesAsync);
        section.Page("attributes/{id}", null, ShopAdminAttributes.AttributeAsync);
        section.Page("coupons", "shop.tab.coupons", ShopAdminCoupons.CouponsAsync);
        section.Page("coupons/{id}", null, ShopAdminCoupons.CouponAsync);
        section.Page("customers", "shop.tab.customers", ShopAdminCatalog.CustomersAsync);
        section.Page("customers/{id}", null, ShopAdminCustomers.CustomerAsync);
        section.Page("shipping", "shop.tab.shipping", ShopAdminCatalog.ShippingAsync);
        section.Page("payment", "shop.tab.payment", ShopConditions.PaymentAsync);
        section.Page("taxes", "shop.tab.taxes", ShopConditions.TaxesAsync);
        section.Page("legal", "shop.tab.legal", ShopConditions.LegalAsync);
        section.Page("numbers", "shop.tab.numbers", ShopConditions.NumbersAsync);
        section.Page("reports", "shop.tab.reports", ShopReports.ReportAsync);
        section.Page("data", "shop.tab.data", ShopAdminData.DataAsync);
        section.Badge(ShopAdmin.BadgeAsync);
        section.Link("shop.nav.dashboard", "dashboard", "ti-layout-dashboard");
        section.Link("shop.tab.orders", "orders", "ti-receipt", leaf: true);
        section.Link("shop.tab.withdrawals", "withdrawals", "ti-arrow-back-up");
        section.Link("shop.tab.products", "products", "ti-package");
        section.Link("shop.tab.categories", "categories", "ti-category");
        section.Link("shop.tab.brands", "brands", "ti-award");
        section.Link("shop.tab.attributes", "attributes", "ti-adjustments");
        section.Link("shop.tab.customers", "customers", "ti-users");
        section.Link("shop.tab.coupons", "coupons", "ti-ticket");
        section.Link("shop.tab.reports", "reports", "ti-chart-bar");
        section.Link("shop.tab.data", "data", "ti-arrows-exchange");
        // One navigation entry opens the shipping page, and its aliases tie the payment, taxes,
        // legal and numbers pages to that same entry.
        section.Link(
            "shop.nav.conditions",
            "shipping",
            "ti-adjustments-horizontal",
            openUrl: null,
            leaf: false,
            aliases: ["payment", "taxes", "legal", "numbers"]);
        section.Link("shop.nav.settings", "_settings", "ti-settings");
        b.Admin.Tile(ShopAdmin.TileAsync);
        b.Admin.Attention(ShopAdmin.AttentionAsync);
        b.Admin.DashboardCard(ShopAdmin.DashboardCardAsync);
        // Builds the sitemap from the three fixed shop pages, then brands, categories and
        // products, each mapped to a URL through ShopUrls.
        b.Sitemap(static async (ctx, ct) =>
        {
            var store = new ShopStore(ctx.Data);
            var entries = new List<SitemapEntry>
            {
                new("/shop", null),
                new("/shop/categories", null),
                new("/shop/tags", null),
            };
            var brands = await store.BrandsAsync(true, ct);
            // The brand index is listed only when BrandsAsync returns at least one brand.
            if (brands.Count > 0)
            {
                entries.Add(new SitemapEntry("/shop/brands", null));
            }
            // Brand and product entries carry their UpdatedUtc as the change time; fixed pages and
            // categories pass null.
            entries.AddRange(brands.Select(b => new SitemapEntry(ShopUrls.Brand(b.Slug), b.UpdatedUtc)));
            // Only the first value of the FacetsAsync tuple is used: a category is listed only if
            // its slug is a key in counts, so a category missing from it is left out.
            var (counts, _) = await store.FacetsAsync(ct);
            var categories = await store.CategoriesAsync(ct);
            entries.AddRange(categories
                .Where(c => counts.ContainsKey(c.Slug))
                .Select(c => new SitemapEntry(ShopUrls.Category(c.Slug), null)));
            var (products, _) = await store.ProductsAsync(true, ct);
            entries.AddRange(products.Select(p => new SitemapEntry(ShopUrls.Product(p.Slug), p.UpdatedUtc)));
            return entries;
        });
        // Collects every media URL the shop points at: brand logos and images, product main
        // images, and the url of each gallery entry.
        b.MediaReferences(static async (ctx, ct) =>
        {
            var urls = new List<string>();
            var store = new ShopStore(ctx.Data);
            foreach (var b in await store.BrandsAsync(false, ct))
            {
                // Empty strings are filtered out, so a brand with neither logo nor image adds
                // nothing.
                urls.AddRange(new[] { b.Logo, b.Image }.Where(u => u.Length > 0));
            }
            var (all, _) = await store.ProductsAsync(false, ct);
            foreach (var p in all)
            {
                // The main image is added before the gallery is parsed, so a product whose gallery
                // fails to parse still reports its image.
                if (p.Image.Length > 0)
                {
                    urls.Add(p.Image);
                }
                // Any exception while reading the gallery (JSON that does not parse, or a url that
                // is not a string) is swallowed, and that product's gallery contributes no URLs at
                // all.
                try
                {
                    // Only a top-level JSON array is read; any other JSON value is skipped.
                    if (JsonNode.Parse(p.GalleryJson) is JsonArray gallery)
                    {
                        // Non-object items are ignored, and an object without url maps to an empty
                        // string that the next filter removes.
                        urls.AddRange(gallery.OfType<JsonObject>()
                            .Select(g => g["url"]?.GetValue<string>() ?? "")
                            .Where(u => u.Length > 0));
                    }
                }
                catch { }
            }
            return urls;
        });
        // MaintenanceAsync runs on a fixed 15-minute interval.
        b.Job("maintenance", JobSchedule.EveryInterval(TimeSpan.FromMinutes(15)), ShopEvents.MaintenanceAsync);
        b.On("host.member.erase", static (ctx, payload) => ShopEvents.EraseAsync(ctx, payload));
        b.On("host.member.export", ShopEvents.ExportAsync);
        b.On("host.member.confirmed", static (ctx, payload) => ShopEvents.ConfirmedAsync(ctx, payload));
        b.On("shop.payment.paid", static (ctx, payload) => ShopEvents.ExternalPaidAsync(ctx, payload));
        b.On("site.search", ShopBotData.SearchAsync);
        b.On("member.data", ShopBotData.MemberDataAsync);
        ShopApi.Register(b);
        b.Operation(ShopAiOps.ProductList, ShopAiOps.ListProductsAsync);
        b.Operation(ShopAiOps.ProductRead, ShopAiOps.ReadProductAsync);
        b.Operation(ShopAiOps.ProductCreate, ShopEvents.CreateProductAsync);
        b.Operation(ShopAiOps.ProductUpdate, ShopAiOps.UpdateProductAsync);
        b.Operation(ShopAiOps.CategoryList, ShopAiOps.ListCategoriesAsync);
        b.Operation(ShopAiOps.CategoryCreate, ShopAiOps.CreateCategoryAsync);
        b.Operation(ShopAiOps.CategoryUpdate, ShopAiOps.UpdateCategoryAsync);
        b.Operation(ShopAiOps.BrandList, ShopAiOps.ListBrandsAsync);
        b.Operation(ShopAiOps.BrandSave, ShopAiOps.SaveBrandAsync);
        b.Operation(ShopAiOps.BrandRestore, ShopAiOps.RestoreBrandAsync);
        b.Operation(ShopAiOps.BrandRemove, ShopAiOps.RemoveBrandAsync);
        b.Operation(ShopAiOps.CouponCreate, ShopEvents.CreateCouponAsync);
        b.Operation(ShopAiOps.VariantSet, ShopOps.SetVariantsAsync);
        b.Operation(ShopAiOps.AttributeCreate, ShopOps.CreateAttributeAsync);
        b.Operation(ShopAiOps.ProductAttributes, ShopOps.SetProductAttributesAsync);
        b.Operation(ShopAiOps.OrderList, ShopOps.ListOrdersAsync);
        b.Operation(ShopAiOps.OrderUpdate, ShopOps.UpdateOrderAsync);
        b.Operation(ShopAiOps.ProductRestore, ShopAiOps.RestoreProductAsync);
        b.Operation(ShopAiOps.ProductRemove, ShopAiOps.RemoveProductAsync);
        b.Operation(ShopAiOps.CategoryRestore, ShopAiOps.RestoreCategoryAsync);
        b.Operation(ShopAiOps.CategoryRemove, ShopAiOps.RemoveCategoryAsync);
        ShopOpsMore.Register(b);
        // Runs when the plugin is installed and seeds shipping only if no rate exists, so existing
        // rates are never duplicated or replaced.
        b.Lifecycle.OnInstall(async ctx =>
        {
            var store = new ShopStore(ctx.Data);
            var rates = await store.RatesAsync();
            if (rates.Count == 0)
            {
                // Seeds a Germany-only rate with PriceCents 490 and FreeFromCents 5000 (4.90 and
                // 50.00 in whole currency units).
                await store.SaveRateAsync(
                    new ShippingRate
                    {
                        Name = ctx.Site.DefaultCulture == "en"
                            ? "Standard shipping Germany"
                            : "Standardversand Deutschland",
                        Countries = "DE",
                        PriceCents = 490,
                        FreeFromCents = 5000,
                    });
            }
        });
    }
}
