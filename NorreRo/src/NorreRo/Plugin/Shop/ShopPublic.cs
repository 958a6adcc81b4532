/*
 * Builds the HTML, JSON and metadata for the public product and cart routes. ProductAsync resolves
 * a slug to a product, redirects former slugs, and answers 404 otherwise. It then hands the model
 * built by ProductViewAsync to the page host. That model combines gallery markup, the variant and
 * add-to-cart form, breadcrumbs, related cards drawn through CardHtml, JSON-LD and Open Graph
 * tags. SafeUrl filters every stored image address before it reaches markup or metadata. CartAsync
 * serves either the small drawer summary or the full cart page from one shared cart load.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

static partial class ShopPublic {
    /// <summary>
    /// Empty for products with variants, because each variant may price differently and a single
    /// struck-through price would not fit them all; the save badge appears only at one percent or
    /// more, so a SavePercent of 0 shows the old price alone.
    /// </summary>
    internal static string WasHtml(IPluginContext ctx, ShopConfig cfg, Product p, IReadOnlyList<Variant> variants)
        => !p.OnSale || variants.Count != 0 ? "" :
            $" <s class=\"shop-was\" aria-label=\"{ShopHtml.E(ctx.T("shop.was", M(ctx, cfg, p.CompareCents)))}\">{ShopHtml.E(M(ctx, cfg, p.CompareCents))}</s>"
            + (p.SavePercent >= 1 ? " <span class=\"shop-badge ok\">" + ShopHtml.E(ctx.T("shop.save", p.SavePercent)) + "</span>" : "");

    /// <summary>
    /// The price as shown on cards and the product page. Variant prices are the base price plus
    /// each delta, never below zero; when they differ the cheapest is shown as "from …".
    /// </summary>
    internal static string PriceText(IPluginContext ctx, ShopConfig cfg, Product p, IReadOnlyList<Variant> variants) {
        if (variants.Count == 0) {
            return M(ctx, cfg, p.PriceCents);
        }
        var prices = variants.Select(v => Math.Max(0, p.PriceCents + v.PriceDeltaCents)).ToList();
        return prices.Min() == prices.Max() ? M(ctx, cfg, prices[0]) : ctx.T("shop.from", M(ctx, cfg, prices.Min()));
    }

    /// <summary>
    /// Whether one variant can still be bought: a variant that tracks its own stock needs some
    /// left, otherwise the product's stock counts when it is tracked (the rule ShopOrders.PriceAsync
    /// prices the cart by).
    /// </summary>
    internal static bool VariantAvailable(Product p, Variant v)
        => v.TrackStock ? v.Stock > 0 : !p.TrackStock || p.Stock > 0;

    /// <summary>
    /// Sold out: with variants, when none of them is available; without, when the product tracks
    /// its stock and has none left.
    /// </summary>
    internal static bool SoldOut(Product p, IReadOnlyList<Variant> variants)
        => variants.Count > 0 ? !variants.Any(v => VariantAvailable(p, v)) : p.TrackStock && p.Stock <= 0;

    /// <summary>
    /// The reassurance list under the add-to-cart button: how the goods arrive (download, free
    /// shipping from the lowest threshold of an active rate to the home country, or shipping),
    /// secure online payment when a card or PayPal provider is ready, and the withdrawal terms when
    /// they have an address. Pick-up-only goods get no delivery line.
    /// </summary>
    static async Task<string> TrustHtmlAsync(IPluginContext ctx, ShopConfig cfg, ShopStore store, Product p, CancellationToken ct) {
        var items = new List<(string Icon, string Html)>();
        if (p.IsDigital) {
            items.Add(("<path d=\"M12 4v11M7 10l5 5 5-5M5 20h14\"/>", ShopHtml.E(ctx.T("shop.trust.instant"))));
        } else if (!p.PickupOnly) {
            var freeFrom = (await store.RatesAsync(true, ct))
                .Where(r => !r.Pickup && r.FreeFromCents > 0 && r.Covers(cfg.HomeCountry))
                .Select(r => r.FreeFromCents)
                .DefaultIfEmpty(0)
                .Min();
            items.Add(("<path d=\"M3 6h11v9H3zM14 9h4l3 3v3h-7\"/><circle cx=\"7\" cy=\"17\" r=\"2\"/><circle cx=\"17\" cy=\"17\" r=\"2\"/>",
                ShopHtml.E(freeFrom > 0 ? ctx.T("shop.trust.freeFrom", M(ctx, cfg, freeFrom)) : ctx.T("shop.trust.ships"))));
        }
        if (cfg.StripeReady || cfg.PayPalReady) {
            items.Add(("<rect x=\"5\" y=\"11\" width=\"14\" height=\"9\" rx=\"2\"/><path d=\"M8 11V8a4 4 0 0 1 8 0v3\"/>", ShopHtml.E(ctx.T("shop.trust.secure"))));
        }
        if (cfg.WithdrawalUrl.Length > 0) {
            items.Add(("<path d=\"M9 14 4 9l5-5\"/><path d=\"M4 9h10a6 6 0 0 1 0 12h-3\"/>",
                $"<a href=\"{ShopHtml.E(cfg.WithdrawalUrl)}\" target=\"_blank\" rel=\"noopener\">{ShopHtml.E(ctx.T("shop.trust.withdrawal"))}</a>"));
        }
        return items.Count == 0 ? "" : "<ul class=\"shop-trust\">"
            + string.Concat(items.Select(i => $"<li><svg viewBox=\"0 0 24 24\" aria-hidden=\"true\">{i.Icon}</svg><span>{i.Html}</span></li>"))
            + "</ul>";
    }

    /// <summary>
    /// The product's attribute values as a two-column table, in the attributes' own order. Only
    /// attributes that apply to the product's category and hold a value are listed; the brand, when
    /// the product has an active one, heads the table as a link to its page and takes the place of
    /// a brand attribute's stored text.
    /// </summary>
    static async Task<string> AttributesTableAsync(IPluginContext ctx, ShopStore store, Product p, Brand? brand, CancellationToken ct) {
        var attrs = await store.AttributesAsync(ct);
        var cats = await store.CategoriesAsync(ct);
        var values = await store.ProductValuesAsync(p.Id, ct);
        var brandAttr = ShopAdminBrands.BrandAttribute(attrs);
        var rows = new System.Text.StringBuilder();
        if (brand != null) {
            rows.Append($"<tr><th>{ShopHtml.E(brandAttr?.Name ?? ctx.T("shop.brand"))}</th><td><a href=\"{ShopHtml.E(ShopUrls.Brand(brand.Slug))}\">{ShopHtml.E(brand.Name)}</a></td></tr>");
        }
        foreach (var a in attrs) {
            if ((brand != null && a.Id == brandAttr?.Id) || !ShopAttributes.AppliesTo(a, cats, p.Category)) {
                continue;
            }
            var shown = ShopAttributes.Show(a, values.GetValueOrDefault(a.Id) ?? new List<string>(), ctx.T("shop.attrYes"), ctx.Locale);
            if (shown.Length > 0) {
                rows.Append($"<tr><th>{ShopHtml.E(a.Name)}</th><td>{ShopHtml.E(shown)}</td></tr>");
            }
        }
        return rows.Length == 0 ? "" : $"<h3 class=\"shop-attrh\">{ShopHtml.E(ctx.T("shop.attributes"))}</h3><table class=\"shop-attrs\">{rows}</table>";
    }

    /// <summary>
    /// Fills the "card" template with both raw values and ready-made HTML fragments, so a theme can
    /// use either; the flags in CardView blank out the summary, price and tag fields without
    /// removing the keys.
    /// </summary>
    internal static string CardHtml(IPluginContext ctx, ShopConfig cfg, Product p, IReadOnlyList<Variant> variants, CardView? view = null) {
        var show = view ?? CardView.Default;
        // An unsafe or missing image becomes an empty string here, which also leaves image_focus
        // empty further down.
        var image = SafeUrl(p.Image);
        var soldOut = SoldOut(p, variants);
        // The slug is escaped as a path segment, so a slug containing "/" or "?" cannot change the
        // route the card links to.
        var url = "/shop/" + Uri.EscapeDataString(p.Slug);
        var price = PriceText(ctx, cfg, p, variants);
        var tags = ShopTags.Split(p.Tags);
        // Tag links are escaped twice: first as a query value, then for the attribute. Badges are
        // mutually exclusive in the order sold out, digital, pickup, and pickup_only is suppressed
        // for digital products, where pickup has no meaning.
        return ctx.RenderPart("card", new Dictionary<string, string> {
            ["url"] = url,
            ["title"] = p.Title,
            ["image_url"] = ShopImages.Url(ctx, image, 640),
            ["image_original"] = image,
            // Empty when the image merely hasn't been measured yet, so the theme cascade falls through
            ["image_focus"] = image.Length > 0 ? ShopImages.Focus(ctx, cfg, image, p.ImageFocus) : "",
            ["image_style"] = ShopImages.Style(ctx, cfg, p, 640),
            ["summary"] = show.Summary ? Trunc(p.Summary, 110) : "",
            ["summary_html"] = show.Summary && p.Summary.Length > 0
                ? "<div class=\"shop-muted shop-small\">" + ShopHtml.E(Trunc(p.Summary, 110)) + "</div>" : "",
            ["price"] = show.Price ? price : "",
            ["price_old"] = show.Price && p.OnSale && variants.Count == 0 ? M(ctx, cfg, p.CompareCents) : "",
            ["save_percent"] = show.Price && p.OnSale && variants.Count == 0 ? Intl(p.SavePercent) : "",
            ["price_html"] = show.Price
                ? "<div class=\"shop-price\">" + ShopHtml.E(price) + WasHtml(ctx, cfg, p, variants) + "</div>" : "",
            ["tags_html"] = show.Tags && tags.Count > 0
                ? "<div class=\"shop-tags\">" + string.Concat(tags.Select(t => $"<a href=\"/shop?tag={ShopHtml.E(Uri.EscapeDataString(t))}\">{ShopHtml.E(t)}</a>")) + "</div>" : "",
            ["badges_html"] = soldOut ? "<div><span class=\"shop-badge bad\">" + ShopHtml.E(ctx.T("shop.soldOut")) + "</span></div>"
                : p.IsDigital ? "<div><span class=\"shop-badge\">" + ShopHtml.E(ctx.T("shop.digital")) + "</span></div>"
                : p.PickupOnly ? "<div><span class=\"shop-badge pickup\">" + ShopHtml.E(ctx.T("shop.pickupOnly")) + "</span></div>" : "",
            ["sold_out"] = soldOut ? "1" : "",
            ["digital"] = p.IsDigital ? "1" : "",
            ["pickup_only"] = p.PickupOnly && !p.IsDigital ? "1" : "",
            ["on_sale"] = p.OnSale && variants.Count == 0 ? "1" : "",
            ["category"] = p.Category
        });
    }

    /// <summary>
    /// Image for one variant line: its own photo when it has one (a colour showing in its colour),
    /// otherwise the product's, so nothing ever carries a broken picture.
    /// </summary>
    internal static string LineImage(IPluginContext ctx, ShopConfig cfg, Product p, Variant v) =>
        !string.IsNullOrEmpty(v?.Image) ? ShopImages.Style(ctx, cfg, v!.Image, 320) : ShopImages.Style(ctx, cfg, p, 320);

    /// <summary>
    /// Cuts at n characters, trims trailing spaces and appends an ellipsis, so the result can be
    /// n+1 characters long; for example, ("abcdef ghi", 7) gives "abcdef…".
    /// </summary>
    static string Trunc(string s, int n) => s.Length > n ? s[..n].TrimEnd() + "…" : s;

    /// <summary>
    /// Defence in depth for URLs that reach markup: a single quote or « javascript: » would break out
    /// of the attribute even when escaped, so reject anything that is not plainly a path or a web URL.
    /// </summary>
    internal static string SafeUrl(string url) {
        // Null becomes empty, and surrounding whitespace is removed before any check, so callers
        // receive the trimmed form.
        var u = (url ?? "").Trim();
        // Any quote, parenthesis, backslash, angle bracket or space empties the whole URL rather
        // than stripping the character.
        if (u.IndexOfAny(new[] { '\'', '"', '(', ')', '\\', '<', '>', ' ' }) >= 0) {
            return "";
        }
        return u.StartsWith('/') && !u.StartsWith("//") ? u
            : u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
              || u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            ? u : "";
    }

    public static async Task<PluginResult> ProductAsync(IPluginContext ctx, CancellationToken ct) {
        var cfg = ShopConfig.From(ctx.Settings);
        var store = ShopStore.Public(ctx);
        var slug = ctx.Request.R("slug");
        // Reserved slugs are never looked up, so they cannot resolve to a product or to a
        // redirect.
        Product? p = ReservedSlugs.Contains(slug) ? null : await store.ProductBySlugAsync(slug, ct);
        Product? moved = null;
        // The old-slug lookup runs only when the current slug found nothing, so a live product
        // always wins over a former name.
        if (p == null && !ReservedSlugs.Contains(slug) && (moved = await store.ProductByOldSlugAsync(slug, ct)) != null) {
            // An inactive moved product is redirected only for admins; everyone else falls through
            // to the same 404 as an unknown slug.
            if (moved.Active || ctx.User.IsAdmin) {
                return PluginResult.RedirectPermanent(ShopUrls.Product(moved.Slug));
            }
        }
        // Inactive products stay viewable for admins; ProductViewAsync then adds an inactive
        // notice for them.
        if (p == null || (!p.Active && !ctx.User.IsAdmin)) {
            return await ShopHtml.PageAsync(ctx, cfg, ctx.T("shop.notFound"),
                $"<h1>{ShopHtml.E(ctx.T("shop.notFound"))}</h1><p><a href=\"/shop\">{ShopHtml.E(ctx.T("shop.backToShop"))}</a></p>",
                status: 404);
        }
        return await ShopPageHost.RunAsync(ctx, "product", await ProductViewAsync(ctx, cfg, store, p, ct), ct);
    }

    /// <summary>
    /// Model of a product page: brand lookup, variant plan, gallery markup, cart form and
    /// the trust block.
    /// </summary>
    internal static async Task<PageView> ProductViewAsync(
        IPluginContext ctx, ShopConfig cfg, ShopStore store, Product p, CancellationToken ct) {
        // The variant list is materialised once, because it is counted and enumerated many times
        // below.
        var variants = (await store.VariantsAsync(p.Id, true, ct)).ToList();
        bool sold = SoldOut(p, variants);
        // ParseGallery never returns null; an empty or broken gallery yields an empty list.
        var gallery = ParseGallery(p.GalleryJson);
        var images = new System.Text.StringBuilder();
        // The main image gets the main-img class that the gallery script later looks for.
        if (SafeUrl(p.Image).Length > 0) {
            images.Append($"<img class=\"main-img\" src=\"{ShopHtml.E(ShopImages.Url(ctx, p.Image, 1200))}\" alt=\"{ShopHtml.E(p.Title)}\">");
        }
        if (gallery != null && gallery.Count > 0) {
            // Main image + gallery shown as a gallery; clicking a thumbnail switches the image, clicking the main image opens a lightbox.
            var all = new List<string>();
            // The main image becomes the first thumbnail, so index 0 and the "on" class refer to
            // it whenever it exists.
            if (SafeUrl(p.Image).Length > 0) {
                all.Add(SafeUrl(p.Image));
            }
            all.AddRange(gallery);
            // The id is derived from the product id, so the script below finds exactly this
            // gallery.
            var gid = "gal-" + Intl(p.Id);
            // Inserted at position 0 so the wrapper opens before the main image that was already
            // appended; the data attributes carry the labels the lightbox buttons read.
            images.Insert(0, $"<div class=\"shop-gal\" id=\"{gid}\" data-close=\"{ShopHtml.E(ctx.T("shop.filterClose"))}\" data-prev=\"{ShopHtml.E(ctx.T("shop.block.prev"))}\" data-next=\"{ShopHtml.E(ctx.T("shop.block.next"))}\">");
            images.Append("<div class=\"shop-thumbs\">");
            for (int i = 0; i < all.Count; i++) {
                // Each thumbnail links to the full-size image, so it still works without the
                // script. data-src holds the 1200 size for the main slot, data-full the original
                // for the lightbox, and the label counts as in "(2/5)".
                images.Append($"<a class=\"th{(i == 0 ? " on" : "")}\" href=\"{ShopHtml.E(all[i])}\" data-src=\"{ShopHtml.E(ShopImages.Url(ctx, all[i], 1200))}\" data-full=\"{ShopHtml.E(all[i])}\" target=\"_blank\" rel=\"noopener\" aria-label=\"{ShopHtml.E(p.Title)} ({Intl(i + 1)}/{Intl(all.Count)})\"><img src=\"{ShopHtml.E(ShopImages.Url(ctx, all[i], 320))}\" alt=\"\" loading=\"lazy\"></a>");
            }
            // The script looks the wrapper up by gid and creates a main image from the first
            // thumbnail when the product has none. It wraps the index with modulo so the arrows
            // cycle, and removes its keydown listener when the lightbox closes. Prev and next
            // buttons appear only with more than one thumbnail.
            images.Append("</div></div>");
            // Plain JS: without it the links still open the full image in a new tab
            images.Append("<script>(function(){var r=document.getElementById('" + gid + "');if(!r)return;var m=r.querySelector('.main-img'),th=[].slice.call(r.querySelectorAll('.th'));if(!m){m=document.createElement('img');m.className='main-img';m.alt='';r.insertBefore(m,r.firstChild);m.src=th[0].dataset.src}function show(i){i=(i+th.length)%th.length;m.src=th[i].dataset.src;th.forEach(function(x){x.classList.remove('on')});th[i].classList.add('on');return i}th.forEach(function(b,i){b.addEventListener('click',function(e){e.preventDefault();show(i)})});m.style.cursor='zoom-in';m.addEventListener('click',function(){var i=th.findIndex(function(x){return x.classList.contains('on')}),o=document.createElement('div');o.className='shop-lightbox';o.innerHTML='<img alt=\"\"><button type=\"button\" class=\"x\">×</button>'+(th.length>1?'<button type=\"button\" class=\"p\">‹</button><button type=\"button\" class=\"n\">›</button>':'');[['x','close'],['p','prev'],['n','next']].forEach(function(b){var e=o.querySelector('.'+b[0]);if(e)e.setAttribute('aria-label',r.dataset[b[1]]||'')});var im=o.querySelector('img');im.src=th[i].dataset.full;function go(d){i=show(i+d);im.src=th[i].dataset.full}function close(){document.removeEventListener('keydown',key);o.remove()}function key(e){if(e.key==='Escape')close();else if(e.key==='ArrowRight')go(1);else if(e.key==='ArrowLeft')go(-1)}o.addEventListener('click',function(e){var c=e.target.className;if(c==='x'||e.target===o)close();else if(c==='p')go(-1);else if(c==='n')go(1)});document.addEventListener('keydown',key);document.body.appendChild(o)});})();</script>");
        }
        // An empty category skips the category query; the path is used as breadcrumbs, and its
        // last entry is treated as the product's own category.
        var path = p.Category.Length > 0 ? ShopCategories.Path(await store.CategoriesAsync(ct), p.Category) : new List<Category>();
        var category = path.LastOrDefault();
        var crumbs = "<p class=\"shop-crumbs\"><a href=\"/shop\">" + ShopHtml.E(ctx.T("shop.title")) + "</a>"
                     + string.Concat(path.Select(c => $" › <a href=\"{ShopHtml.E(ShopUrls.Category(c.Slug))}\">{ShopHtml.E(c.Name)}</a>"))
                     + "</p>";
        var notice = new System.Text.StringBuilder();
        if (!p.Active) {
            notice.Append(ShopHtml.Alert(ctx.T("shop.inactiveNote"), "info"));
        }
        // The low-stock line applies only to tracked products without variants and with 1 to
        // LowStock units left; with LowStock 5, a stock of 3 shows it and a stock of 0 does not.
        if (sold) {
            notice.Append($"<p><span class=\"shop-badge bad\">{ShopHtml.E(ctx.T("shop.soldOut"))}</span></p>");
        } else if (p.TrackStock && p.Stock > 0 && p.Stock <= cfg.LowStock && variants.Count == 0) {
            notice.Append($"<p class=\"shop-small\">{ShopHtml.E(ctx.T("shop.onlyLeft", p.Stock))}</p>");
        }

        var form = new System.Text.StringBuilder();
        // A sold-out product gets no form and no trust block at all.
        if (!sold) {
            form.Append($"<form method=\"post\" action=\"/shop/cart\" class=\"shop-form\">{Csrf(ctx)}"
                        + $"<input type=\"hidden\" name=\"action\" value=\"add\"><input type=\"hidden\" name=\"product\" value=\"{Intl(p.Id)}\">");
            if (variants.Count > 0) {
                // Per-option picker (size/colour); a variant photo is the picture every buyer picks it in,
                // so the conversion-critical image follows the choice and survives the JS being off
                var picked = ShopVariantPicker.Plan(ShopVariants.OptionsFromJson(p.VariantOptions), variants, p.PriceCents, p);
                if (picked != null) {
                    // Choice images are rewritten to the 1200 size here, so the picker swaps in
                    // the same size as the main image.
                    picked = picked.Select(c => c with { Image = ShopImages.Url(ctx, c.Image, 1200) }).ToList();
                }
                // The plain select is always built, because it is either the picker itself or the
                // noscript fallback.
                var fallback = new System.Text.StringBuilder("<div><label>" + ShopHtml.E(ctx.T("shop.variant")) + "</label><select name=\"variant\">");
                foreach (var v in variants) {
                    bool oos = !VariantAvailable(p, v);
                    // Only positive deltas get an explicit "+"; a zero delta adds nothing to the
                    // label.
                    string delta = v.PriceDeltaCents == 0 ? "" : " (" + (v.PriceDeltaCents > 0 ? "+" : "") + M(ctx, cfg, v.PriceDeltaCents) + ")";
                    fallback.Append($"<option value=\"{Intl(v.Id)}\"{(oos ? " disabled" : "")}>{ShopHtml.E(v.Name + delta + (oos ? " – " + ctx.T("shop.soldOut") : ""))}</option>");
                }

                fallback.Append("</select></div>");
                if (picked == null) {
                    form.Append(fallback); // options without enough variants behind them: the plain picker
                } else {
                    // The options JSON is parsed again here. The noscript copy gives a variant
                    // field to browsers that do not run the picker's script.
                    form.Append(ShopVariantPicker.Html(ShopVariants.OptionsFromJson(p.VariantOptions), picked,
                        c => M(ctx, cfg, c), ctx.T("shop.variantNA"))).Append("<noscript>").Append(fallback).Append("</noscript>");
                }
            }

            if (p.PickupOnly && !p.IsDigital) {
                form.Append($"<p class=\"shop-pickup\"><strong>{ShopHtml.E(ctx.T("shop.pickupOnly"))}</strong> – {ShopHtml.E(ctx.T("shop.pickupOnlyNote"))}</p>");
            }

            // A MaxPerOrder of zero or less leaves the input capped at 999.
            form.Append($"<div class=\"shop-actions\"><input class=\"shop-qty\" type=\"number\" name=\"qty\" value=\"1\" min=\"1\" max=\"{(p.MaxPerOrder > 0 ? Intl(p.MaxPerOrder) : "999")}\">"
                        + $"<button class=\"shop-btn\" type=\"submit\">{ShopHtml.E(ctx.T("shop.addToCart"))}</button></div></form>");
            form.Append(await TrustHtmlAsync(ctx, cfg, store, p, ct));
        }

        var ptags = ShopTags.Split(p.Tags);
        var (brand, brandValues) = await ShopBrands.ForProductAsync(ctx, store, p, ct);
        // Small businesses get their note instead of a tax percentage. Physical goods then get " ·
        // " plus either the pickup or the shipping note, and digital goods get nothing appended.
        var tax = (cfg.SmallBusiness ? ctx.T("shop.smallBusinessNote") : ctx.T("shop.taxIncluded", Money.Percent(p.TaxBp)))
                  + (p.IsDigital ? "" : " · " + ctx.T(p.PickupOnly ? "shop.pickupOnly" : "shop.plusShipping"));
        // On-sale display is off for variant products, matching WasHtml and CardHtml.
        bool onSale = p.OnSale && variants.Count == 0;
        var model = new Dictionary<string, string> {
            ["url"] = ShopUrls.Product(p.Slug),
            ["on_sale"] = onSale ? "1" : "",
            ["title"] = p.Title,
            ["summary"] = p.Summary,
            ["sku"] = p.Sku,
            ["category"] = category?.Name ?? "",
            ["category_url"] = category == null ? "" : ShopUrls.Category(category.Slug),
            ["image_url"] = SafeUrl(p.Image),
            ["image_html"] = SafeUrl(p.Image).Length > 0 || gallery.Count > 0 ? images.ToString() : "",
            ["price"] = PriceText(ctx, cfg, p, variants),
            ["price_old"] = onSale ? M(ctx, cfg, p.CompareCents) : "",
            ["save_percent"] = onSale ? Intl(p.SavePercent) : "",
            ["price_html"] = "<span data-shop-price>" + ShopHtml.E(PriceText(ctx, cfg, p, variants)) + "</span>" + WasHtml(ctx, cfg, p, variants),
            ["tax_note"] = tax,
            ["breadcrumbs_html"] = crumbs,
            ["notice_html"] = notice.ToString(),
            ["form_html"] = form.ToString(),
            ["sold_out"] = sold ? "1" : "",
            ["digital"] = p.IsDigital ? "1" : "",
            ["digital_note"] = p.IsDigital ? ctx.T("shop.digitalNote") : "",
            ["pickup_only"] = p.PickupOnly && !p.IsDigital ? "1" : "",
            ["pickup_note"] = p.PickupOnly && !p.IsDigital ? ctx.T("shop.pickupOnlyNote") : "",
            ["attributes_html"] = await AttributesTableAsync(ctx, store, p, brand, ct),
            ["tags_html"] = ptags.Count > 0
                ? "<div class=\"shop-tags shop-ptags\">" + string.Concat(ptags.Select(t => $"<a href=\"/shop?tag={ShopHtml.E(Uri.EscapeDataString(t))}\">{ShopHtml.E(t)}</a>")) + "</div>" : "",
            ["description_html"] = p.DescriptionHtml,
            ["description_label"] = ctx.T("shop.description"),
            ["related_html"] = await RelatedAsync(p, store, ctx, cfg, ct),
        };
        // Brand values are merged last, so a brand key with the same name replaces the model's own
        // value.
        foreach (var kv in brandValues) {
            model[kv.Key] = kv.Value;
        }
        // Open Graph for sharing: a chat paste or social card of the product is the
        // link's main discovery.
        var metaTitle = p.SeoTitle.Length > 0 ? p.SeoTitle : p.Title;
        // Falls back from the SEO description to the summary cut at 160 characters, then to null,
        // which omits og:description.
        var metaDescription = p.SeoDescription.Length > 0 ? p.SeoDescription : p.Summary.Length > 0 ? Trunc(p.Summary, 160) : (string?)null;
        var meta = new List<KeyValuePair<string, string>> {
            new("og:type", "product"),
            new("og:title", metaTitle),
            new("og:url", ctx.Site.Origin + ShopUrls.Product(p.Slug)),
        };
        if (metaDescription != null) {
            meta.Add(new KeyValuePair<string, string>("og:description", metaDescription));
        }
        if (SafeUrl(p.Image).Length > 0) {
            // Site-relative images are prefixed with the site origin, since Open Graph consumers
            // need absolute URLs.
            meta.Add(new KeyValuePair<string, string>("og:image", p.Image.StartsWith('/') ? ctx.Site.Origin + p.Image : p.Image));
        }
        // The JSON-LD script travels in Tail, separate from the rendered product body.
        return new PageView(null, metaTitle, metaDescription, model, ctx.RenderPart("product", model)) {
            Tail = JsonLd(ctx, cfg, p, variants, sold, brand),
            Meta = meta,
        };
    }

    /// <summary>
    /// Exposes the same parsing to other callers without making ParseGallery itself visible.
    /// </summary>
    internal static List<string> ParseGalleryUrls(string json) => ParseGallery(json);

    /// <summary>Gallery JSON: an array of URL strings or of objects with a "url"; unsafe URLs are dropped.</summary>
    static List<string> ParseGallery(string json) {
        // URLs are collected as they are read, so entries parsed before an exception remain in the
        // result.
        var urls = new List<string>();
        try {
            // Blank input parses as an empty array, and a top-level value that is not an array
            // yields no URLs.
            if (JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "[]" : json) is JsonArray items) {
                foreach (var item in items) {
                    // Objects contribute their "url" member and bare strings count directly;
                    // numbers and other values are skipped. A non-string "url" throws and ends the
                    // loop, keeping what was collected so far.
                    string? url = item is JsonObject obj
                        ? obj["url"]?.GetValue<string>()
                        : item is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
                    // The filtered, trimmed form is stored, not the raw JSON text.
                    if (url != null && SafeUrl(url).Length > 0) {
                        urls.Add(SafeUrl(url));
                    }
                }
            }
        } catch {
            // Malformed gallery: keep what was read so far
        }
        return urls;
    }

    /// <summary>
    /// Product specs for Google rich results (Merchant listings): identifiers, brand and
    /// a single Offer, or AggregateOffer when the product comes in variants.
    /// </summary>
    static string JsonLd(IPluginContext ctx, ShopConfig cfg, Product p, IReadOnlyList<Variant> variants, bool sold, Brand? brand = null) {
        // Negative amounts clamp to zero and the invariant culture keeps a dot separator; 1999
        // cents gives "19.99".
        static string Price(long cents) => (Math.Max(0, cents) / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // Availability describes the product as a whole, so one value also covers every variant in
        // the aggregate.
        var avail = sold ? "https://schema.org/OutOfStock" : "https://schema.org/InStock";
        var url = ctx.Site.Origin + "/shop/" + Uri.EscapeDataString(p.Slug);
        // With a base of 2000 and deltas of -500 and +300, the prices are 1500 and 2300, giving
        // lowPrice "15.00", highPrice "23.00" and offerCount 2.
        var prices = variants.Select(v => Math.Max(0, p.PriceCents + v.PriceDeltaCents)).ToList();
        // Min and Max are only evaluated in the variant branch, where the list is non-empty.
        JsonObject offers = variants.Count != 0
            ? new JsonObject { ["@type"] = "AggregateOffer", ["priceCurrency"] = cfg.Currency, ["lowPrice"] = Price(prices.Min()), ["highPrice"] = Price(prices.Max()), ["offerCount"] = variants.Count, ["availability"] = avail, ["url"] = url }
            : new JsonObject { ["@type"] = "Offer", ["priceCurrency"] = cfg.Currency, ["price"] = Price(p.PriceCents), ["availability"] = avail, ["url"] = url };
        // The description falls back to the title, so it is never empty.
        var data = new JsonObject {
            ["@context"] = "https://schema.org",
            ["@type"] = "Product",
            ["name"] = p.Title,
            ["description"] = p.Summary.Length > 0 ? p.Summary : p.Title,
            ["offers"] = offers,
        };
        // The same absolute-URL rule as the og:image tag applies here.
        if (SafeUrl(p.Image).Length > 0) {
            data["image"] = p.Image.StartsWith('/') ? ctx.Site.Origin + p.Image : p.Image;
        }

        if (p.Sku.Length > 0) {
            data["sku"] = p.Sku;
        }

        if (p.Gtin.Length > 0) {
            data["gtin"] = p.Gtin;
        }

        if (brand != null) {
            data["brand"] = new JsonObject { ["@type"] = "Brand", ["name"] = brand.Name, ["url"] = ctx.Site.Origin + ShopUrls.Brand(brand.Slug) };
        }

        // Escaping "<" keeps a title containing "</script>" from ending the script element early,
        // while JSON readers still decode the same character.
        return "<script type=\"application/ld+json\">" + data.ToJsonString().Replace("<", "\\u003c") + "</script>";
    }
}
