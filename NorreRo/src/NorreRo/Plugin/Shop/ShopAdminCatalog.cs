/*
 * Builds the shop's admin pages for the catalogue: a searchable, filterable product table, the
 * product editor with its variants, attributes, translations and downloadable files, the category
 * list and editor, the shipping-rate form and the customer table. Each public handler first looks
 * at a posted action such as delete, duplicate, save or upload, and answers a successful one with
 * a redirect. Otherwise it loads what it needs from a ShopStore built over ctx.Data and returns a
 * page built from Ui nodes. A failed save does not redirect but falls through to the rendering
 * code, so the form shows what was posted beside the error. Text that goes into hand-built HTML is
 * passed through WebUtility.HtmlEncode, and numbers go through invariant formatting.
 */
using System.Net;
using System.Text.Json.Nodes;
using System.Text;
using System.Globalization;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// The catalog part of the shop admin page: the product list and its editor,
/// including variants, the category tree, the shipping rates and the customers.
/// </summary>
internal static partial class ShopAdminCatalog
{
    /// <summary>
    /// Every edit address is built from this base, but several redirects spell '/admin/p/shop/...'
    /// out in full, so those strings have to change together with this constant.
    /// </summary>
    private const string Section = "/admin/p/shop";

    /// <summary>Invariant formatting for every number this class wraps in HTML, so
    /// IDs, stock counts and weights never carry a thousands separator.</summary>
    private static string Intl(long n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>The edit page's address.</summary>
    private static string ProductUrl(long id) => $"{Section}/products/{id}";

    /// <summary>Makes an uploaded filename safe to store: only letters, digits, '-', '.'
    /// and '_' are kept, the name never starts with a dot and keeps at most its last
    /// 90 characters.</summary>
    internal static string SafeFileName(string name)
    {
        // Backslashes become slashes first, so Path.GetFileName also strips a Windows-style
        // folder. Then every character outside ASCII letters, digits, '-', '.' and '_' becomes
        // '_', and leading dots are trimmed. Example: "C:\tmp\my report (1).pdf" gives "my report
        // (1).pdf", then "my_report__1_.pdf". A null name is treated as an empty one.
        string clean = new string(Path.GetFileName((name ?? "").Replace('\\', '/'))
            .Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray()).TrimStart('.');
        // Keeping the last 90 characters keeps the extension. If the cut lands just after a dot,
        // the dot is trimmed again, so the result still never starts with one.
        if (clean.Length > 90) clean = clean[^90..].TrimStart('.');
        // A name that cleans down to nothing, such as one made only of dots, is stored as "file".
        return clean.Length == 0 ? "file" : clean;
    }

    /// <summary>
    /// Handles the product list page. A posted delete or duplicate is handled first and always ends
    /// in a redirect. Any other request loads every product, the number of its active variants and
    /// the labels of the category tree, and renders them as one table.
    /// </summary>
    public static async Task<PluginResult> ProductsAsync(IPluginContext ctx, CancellationToken ct)
    {
        ShopStore store = new(ctx.Data);
        // A delete needs both a POST and an id that parses as a number; without those, the request
        // skips this branch and the list is simply rendered.
        if (ctx.Request.IsPost && ctx.Request.Action == "delete"
            && long.TryParse(ctx.Request.F("id"), out long goneId))
        {
            // A product that has ever been ordered is switched off rather than
            // deleted, so anyone who bought it can still find what they bought.
            // Otherwise its files and the product itself go.
            Product? gone = await store.ProductAsync(goneId, ct);
            // When no product has that id, gone is null and the code skips the keep-and-switch-off
            // path, going on to the file and product deletes below.
            if (gone != null && await store.ProductInOrdersAsync(goneId, ct))
            {
                // Only an active product is switched off. One that is already off is left as it
                // is, and both cases redirect with the same message naming the product.
                if (gone.Active) await store.SwitchOffProductAsync(goneId, ct);
                return PluginResult.Redirect(
                    "/admin/p/shop/products", ctx.T("shop.adm.productKept", gone.Title), false);
            }
            // Each attached file is removed from file storage by its StorageName key while the
            // product row still exists. Only after that is the product itself deleted.
            foreach (ProductFile file in await store.FilesOfProductAsync(goneId, ct))
                await ctx.Files.DeleteAsync(file.StorageName, ct);
            await store.DeleteProductAsync(goneId, ct);
            return PluginResult.Redirect(
                "/admin/p/shop/products", ctx.T("shop.adm.productDeleted"), false);
        }
        // Uses the same id field as delete, so the duplicate and delete buttons of a row only
        // differ in the action they post.
        if (ctx.Request.IsPost && ctx.Request.Action == "duplicate"
            && long.TryParse(ctx.Request.F("id"), out long sourceId))
        {
            // The copy opens in the editor, where the changes that make it
            // different belong.
            long newId = await store.DuplicateProductAsync(
                sourceId, ctx.T("shop.adm.copyWord"), ct);
            // A result of 0 or below counts as no copy made. The list is then shown again without
            // a message, while a real copy opens straight in its editor.
            return newId > 0L
                ? PluginResult.Redirect(ProductUrl(newId), ctx.T("shop.adm.duplicated"), false)
                : PluginResult.Redirect("/admin/p/shop/products");
        }
        // The config supplies the currency for prices and the LowStock threshold that decides when
        // a stock count becomes a badge.
        ShopConfig cfg = ShopConfig.From(ctx.Settings);
        (IReadOnlyList<Product> products, _) = await store.ProductsAsync(false, ct);
        // The number of active variants per product.
        IReadOnlyDictionary<long, int> variants = (await store.VariantsOfAsync(products.Select(p => p.Id), ct))
            .Where(v => v.Active)
            .GroupBy(v => v.ProductId)
            .ToDictionary(g => g.Key, g => g.Count());
        // Every category is loaded, not only those in use, because ShopCategories.Label is handed
        // the whole list to build a tree label.
        IReadOnlyList<Category> allCats = await store.CategoriesAsync(ct);
        // Keyed by slug, because products refer to their category by slug. ToDictionary throws on
        // a repeated key, so slugs have to be unique across categories.
        Dictionary<string, string> catNames = allCats.ToDictionary(c => c.Slug, c => ShopCategories.Label(allCats, c));

        // The five cell arguments of each row follow the five columns in order: product, price,
        // stock, status, actions. A sixth cell or a missing one would shift every column after it.
        UiTable table = Ui.Table(
            [Ui.Column(ctx.T("shop.adm.product"), false, false),
             Ui.Column(ctx.T("shop.price"), true, false),
             Ui.Column(ctx.T("shop.adm.stock"), true, false) with { Phone = false },
             Ui.Column(ctx.T("shop.adm.status"), false, false),
             Ui.Column("", false, true)],
            products.Select(p =>
            {
                // The row carries everything a visitor would search, so the
                // address and the SKU are findable here even though neither is
                // a column of its own.
                string search = $"{p.Title} {p.Slug} {p.Sku} {p.Category} {p.Tags}";
                // The price cell shows the gross price in bold. When the product is on sale, it
                // adds the compare price struck through with the saving percent. When active
                // variants exist, it adds their count, using the singular text for exactly one.
                // Products without active variants are missing from the dictionary, so no count
                // line appears. Untracked stock shows ∞. Tracked stock at or below LowStock
                // becomes a badge, and anything else is plain text. Example with LowStock 5: stock
                // 0 gives a danger badge, 3 gives a warning badge and 12 gives plain text.
                return Ui.RowFor(search,
                    Ui.Html(ProductCell(ctx, p, catNames)),
                    Ui.Html($"<strong>{WebUtility.HtmlEncode(Money.Format(p.PriceCents, cfg.Currency, "de"))}</strong>"
                        + (p.OnSale ? $"<div class=\"muted\"><s>{WebUtility.HtmlEncode(Money.Format(p.CompareCents, cfg.Currency, "de"))}</s> −{p.SavePercent} %</div>" : "")
                        + (variants.TryGetValue(p.Id, out int v)
                            ? "<div class=\"muted\">" + WebUtility.HtmlEncode(v == 1 ? ctx.T("shop.adm.variantCountOne") : ctx.T("shop.adm.variantCount", v)) + "</div>" : "")),
                    !p.TrackStock ? Ui.Text("∞") with { Inline = true, Muted = true }
                        : p.Stock <= cfg.LowStock
                            ? Ui.Badge(Intl(p.Stock), p.Stock <= 0 ? UiTone.Danger : UiTone.Warn)
                            : Ui.Text(Intl(p.Stock)) with { Inline = true },
                    p.Active ? Ui.Badge(ctx.T("shop.adm.active"), UiTone.Success)
                             : Ui.Badge(ctx.T("shop.adm.inactive")),
                    Ui.Inline(
                        Ui.Button(ctx.T("action.edit"), ProductUrl(p.Id), UiButtonKind.Ghost, null, true),
                        Ui.Button(ctx.T("shop.adm.view"),
                            "/shop/" + Uri.EscapeDataString(p.Slug), UiButtonKind.Ghost,
                            "ti-external-link", true) with { IconOnly = true, NewTab = true },
                        Ui.Action(ctx.T("shop.adm.duplicate"), "duplicate", Intl(p.Id),
                            UiButtonKind.Ghost, icon: "ti-copy"),
                        Ui.Action(ctx.T("action.delete"), "delete", Intl(p.Id), UiButtonKind.Danger,
                            ctx.T("shop.adm.deleteProductConfirm", p.Title), icon: "ti-trash")))
                        with
                    {
                        // The space-separated words the list filter matches. Every row carries
                        // exactly one of active/inactive and one of digital/physical, plus
                        // featured and sale when they apply, for example "active sale physical".
                        Tags = (p.Active ? "active" : "inactive") + (p.Featured ? " featured" : "")
                            + (p.OnSale ? " sale" : "") + (p.IsDigital ? " digital" : " physical"),
                    };
            }),
            ctx.T("action.search"),
            25,
            ctx.T("shop.adm.noProducts"))
            with
        {
            // Each option key must equal a word set in the rows' Tags. The counts in brackets are
            // computed here from the whole product list, independent of any search typed in.
            Filter = Ui.ListFilter(ctx.T("shop.adm.filter"),
                ("", $"{ctx.T("shop.adm.all")} ({products.Count})"),
                ("active", $"{ctx.T("shop.adm.active")} ({products.Count(p => p.Active)})"),
                ("inactive", $"{ctx.T("shop.adm.inactive")} ({products.Count(p => !p.Active)})"),
                ("featured", $"{ctx.T("shop.adm.featured")} ({products.Count(p => p.Featured)})"),
                ("sale", $"{ctx.T("shop.adm.filterSale")} ({products.Count(p => p.OnSale)})"),
                ("digital", $"{ctx.T("shop.digital")} ({products.Count(p => p.IsDigital)})")),
            Below = [Ui.Button(ctx.T("shop.adm.newProduct"), ProductUrl(0),
                UiButtonKind.Primary, null, false)],
        };

        // The table is the page's only node, wrapped in a stack.
        return PluginResult.Page(Ui.Stack([table]), ctx.T("shop.adm.products"));
    }

    /// <summary>
    /// A catalogue row names the product the way a visitor does - its picture
    /// first - because the picture is what tells two similar products apart.
    /// The thumbnail is the small one, which keeps a long list light.
    /// </summary>
    private static string ProductCell(IPluginContext ctx, Product p, IReadOnlyDictionary<string, string> catNames)
    {
        // Encodes text for HTML and treats null as empty, so a missing title or SKU renders as
        // nothing rather than failing.
        static string Text(string? t) => WebUtility.HtmlEncode(t ?? "");

        // Asks ShopImages for the 320 size of the main picture. An empty result, meaning no
        // picture, shows the photo icon placeholder instead.
        string src = ShopImages.Url(ctx, p.Image, 320);
        // The address is HTML-encoded before it goes inside the style attribute's url('...').
        string thumb = src.Length > 0
            ? "<span class=\"ui-thumb\" style=\"background-image:url('" + Text(src) + "')\"></span>"
            : "<span class=\"ui-thumb empty\"><i class=\"ti ti-photo\"></i></span>";

        // Opens two divs, the media cell and the text block beside the thumbnail; the return at
        // the end of the method closes both.
        StringBuilder html = new("<div class=\"ui-media-cell\">" + thumb + "<div>"
            + "<a href=\"" + ProductUrl(p.Id) + "\"><strong>" + Text(p.Title) + "</strong></a>");
        if (p.Featured) html.Append(' ').Append("<span class=\"badge badge-new\">"
            + Text(ctx.T("shop.adm.featured")) + "</span>");
        html.Append("<div class=\"muted\">");
        // The SKU and a middle dot appear only when there is a SKU. Example: SKU "A-12" in the
        // category labelled "Shoes" gives "A-12 · Shoes".
        html.Append(p.Sku.Length > 0 ? Text(p.Sku) + " · " : "");
        // The category shows by its tree label from catNames. An empty category, or a slug no
        // category has, shows a dash.
        html.Append(p.Category.Length > 0 && catNames.TryGetValue(p.Category, out string? name)
            ? Text(name) : "—");
        html.Append("</div>");
        // Split may return null or an empty list; in both cases no chip row is written.
        List<string>? tags = ShopTags.Split(p.Tags);
        if (tags is { Count: > 0 })
            html.Append("<div class=\"ui-chips\">" + string.Concat(tags.Select(t => "<span class=\"chip\">" + Text(t) + "</span>")) + "</div>");
        // Closes the text block and the media cell opened when the builder was created.
        return html.Append("</div></div>").ToString();
    }

    /// <summary>The edit page of one product, or of a new one when the id is 0: what
    /// it is, what it costs, how many are there, where it files and how it is
    /// found - in one place.</summary>
    public static async Task<PluginResult> ProductAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Renders the product editor and runs its posted actions: save, duplicate, upload-file and
        // delete-file. The last three only run for a stored product.
        ShopStore store = new(ctx.Data);
        ShopConfig cfg = ShopConfig.From(ctx.Settings);

        // The id comes from R; anything that does not parse as a number counts as 0, which opens
        // the form for a new product.
        long id = long.TryParse(ctx.Request.R("id"), out long parsedId) ? parsedId : 0L;
        // A new product starts with the shop's default tax rate, so the tax select is preset.
        Product? current = id == 0 ? new Product { TaxBp = cfg.DefaultTaxBp } : await store.ProductAsync(id, ct);
        // Only a stored id can give null here; a new product is never redirected.
        if (current == null)
            return PluginResult.Redirect("/admin/p/shop/products", ctx.T("shop.adm.notFound"), true);
        // A new product has no stored variants, so the store is not asked.
        List<Variant> existing = id == 0 ? [] : (await store.VariantsAsync(id, true, ct)).ToList();

        // The rows of the variants section: what is stored, or what was posted
        // on a save, so the admin keeps their work when validation fails.
        List<VariantRow> rows = existing
            .Select(v => new VariantRow(v.Id, v.Name, v.PriceDeltaCents, v.TrackStock ? (long?)v.Stock : null, v.Sku, v.Image))
            .ToList();
        // The option groups last saved with the product, read back from its JSON, fill the
        // generator fields.
        List<VariantOption> options = ShopVariants.OptionsFromJson(current.VariantOptions);
        // How many variant rows the generator added. It is used only to word the redirect message
        // after a save that asked to generate.
        int generated = 0;
        bool wantGenerate = false;

        // The address and the SKU as stored, before anything posted replaces them.
        string editSlug = current.Slug;
        // The stored SKU is kept apart so the SKU check can tell an unchanged SKU, which never
        // trips it, from a new one.
        string storedSku = current.Sku;

        // The languages the detail is kept in, and what they already hold.
        IReadOnlyList<string> tLocales = ShopAdminTranslations.Locales(ctx);
        // Translations keyed by locale. On a save they are replaced by what was posted, so a
        // failed save shows the typed texts.
        Dictionary<string, Translation> pTrans = id == 0
            ? []
            : await store.TranslationsOfAsync("product", id, ct);

        string? error = null;
        IReadOnlyList<Category> cats = await store.CategoriesAsync(ct);
        IReadOnlyList<ShopAttribute> attrs = await store.AttributesAsync(ct);
        IReadOnlyList<Brand> brands = await store.BrandsAsync(false, ct);
        // Stored attribute values by attribute id. A new product starts empty, and a failed save
        // overwrites entries with what was posted.
        Dictionary<long, List<string>> attrValues = id == 0 ? [] : await store.ProductValuesAsync(id, ct);

        // Dispatches on the posted action. An unknown action, and duplicate, upload-file or
        // delete-file on a product with id 0, fall through to plain rendering.
        if (ctx.Request.IsPost)
        {
            RequestData f = ctx.Request;
            if (f.Action == "save")
            {
                // ReadProduct always returns the updated product. An error only comes back through
                // the out value, so the form can show the posted values either way.
                Product read = ReadProduct(ctx, f, current, cfg, out error);
                // The posted variant rows replace the stored ones. A row problem comes back as a
                // text key with arguments, and ??= keeps any error ReadProduct already found, so
                // only the first problem is shown.
                rows = ShopVariants.ReadRows(f.F, out (string Key, object[] Args)? rowError);
                if (rowError is { } bad) error ??= ctx.T(bad.Key, bad.Args);
                options = ShopVariants.ReadOptions(f.F);
                // The generator's wand button submits a field named "generate". Its presence turns
                // this save into a save that also builds variants.
                wantGenerate = f.Form.ContainsKey("generate");
                // Generation only runs when nothing failed so far. With no options there is
                // nothing to combine. AddMissing returns false when the rows would exceed the
                // limit, which the message gives as 60, the same as the row editor's MaxRows.
                if (wantGenerate && error == null)
                {
                    if (options.Count == 0)
                        error = ctx.T("shop.adm.var.errNoOptions");
                    else if (!ShopVariants.AddMissing(rows, ShopVariants.Combinations(options), out generated))
                        error = ctx.T("shop.adm.var.errMany", 60);
                }
                // Translations are read from the post even if an error has already been found, so
                // they survive a failed save.
                pTrans = ShopAdminTranslations.Read(ctx, f, tLocales);
                // current now holds the posted state, so everything rendered after a failed save
                // shows what the admin typed rather than what is stored.
                current = read with
                {
                    VariantOptions = ShopVariants.OptionsToJson(options),
                    // The further categories the product is shown in, never its
                    // own main category twice.
                    ExtraCategories = string.Join(",",
                        cats.Where(c => f.Form.ContainsKey("xcat_" + c.Slug) && c.Slug != read.Category)
                            .Select(c => c.Slug)),
                };
                // A variant must not end up costing less than nothing.
                if (error == null)
                {
                    // Checked against the posted base price. Example: a base price of 1000 cents
                    // and a row with a delta of -1200 gives -200, so the save stops with an error
                    // naming that row.
                    VariantRow? below = rows.FirstOrDefault(r => read.PriceCents + r.DeltaCents < 0);
                    if (below != null)
                        error = ctx.T("shop.adm.var.errBelowZero", below.Name);
                }
                // The SKU check queries the store, so it only runs once every cheaper check has
                // passed.
                if (error == null)
                    error = await SkuErrorAsync(ctx, store, id, storedSku, read.Sku, rows, ct);
                if (error == null)
                {
                    // The slug is what tells two products of the same name apart.
                    string cand = string.IsNullOrWhiteSpace(f.F("slug")) ? f.F("title") : f.F("slug");
                    // The slug comes from the slug field, or from the title when that field is
                    // blank. A text that slugifies to nothing falls back to "produkt".
                    string sl = PluginText.Slugify(cand); if (string.IsNullOrWhiteSpace(sl)) sl = "produkt";
                    // A reserved slug gets "-1" appended before the free-slug search, so the
                    // result can never be a reserved word.
                    if (ShopPublic.ReservedSlugs.Contains(sl)) sl += "-1";
                    // Counts up from 2 until the store reports the candidate free. Example: if
                    // "shirt" is taken, "shirt-2" is tried, then "shirt-3". current.Id is passed
                    // along to the store's check.
                    string fin = sl; for (int n = 2; await store.SlugTakenAsync(fin, current.Id, ct); n++) fin = sl + "-" + n;
                    // Returns the id the product is stored under. For a new product this is the
                    // first real id, and everything written after this point uses it.
                    long saved = await store.SaveProductAsync(current with { Slug = fin }, ct);
                    // Whoever still has the old address is sent on to the new
                    // one instead of meeting a 404.
                    if (id > 0 && editSlug.Length > 0 && editSlug != fin)
                        await store.RememberSlugAsync(editSlug, saved, ct);
                    // An address that had been redirected elsewhere belongs to
                    // this product now.
                    await store.ForgetRedirectAsync(fin, ct);
                    // Translations, variants and attributes all hang off the saved id, which is
                    // why they are only written after the product itself.
                    await ShopAdminTranslations.SaveAsync(store, "product", saved, tLocales, pTrans, ct);
                    await SaveVariantsAsync(store, saved, rows, ct);

                    // Only the attributes the page showed are written, so the
                    // values of the ones that were not there stay as they were.
                    HashSet<long> shown = [..f.F("attrs").Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => long.TryParse(x, out long attrId) ? attrId : 0)];
                    // The hidden "attrs" field written by AttributesCard lists the ids the page
                    // showed. Ids that fail to parse become 0, which no attribute is expected to
                    // have, so they match nothing.
                    foreach (ShopAttribute a in attrs.Where(a => shown.Contains(a.Id)))
                        await store.SetProductAttrAsync(saved, a.Id,
                            ShopAttributes.ReadValues(a, f.F("attr_" + a.Id),
                                f.Form.ContainsKey("attr_" + a.Id)), ct);

                    // The message depends on whether the generator ran: a plain save message, the
                    // singular text for one new row, or the count of new rows.
                    return PluginResult.Redirect(ProductUrl(saved),
                        !wantGenerate ? ctx.T("shop.adm.productSaved")
                            : generated == 1 ? ctx.T("shop.adm.var.createdOne")
                            : ctx.T("shop.adm.var.created", generated), false);
                }
            }
            else if (f.Action == "duplicate" && id > 0)
            {
                // The same copy as on the list page, with the copy word passed in for the
                // duplicate.
                long newId = await store.DuplicateProductAsync(id, ctx.T("shop.adm.copyWord"), ct);
                return newId > 0
                    ? PluginResult.Redirect(ProductUrl(newId), ctx.T("shop.adm.duplicated"), false)
                    : PluginResult.Redirect("/admin/p/shop/products");
            }
            else if (f.Action == "upload-file" && id > 0)
            {
                // A missing upload and an empty file are treated alike. Both set an error, and the
                // editor renders with it.
                UploadedFile? file = f.File("file");
                if (file is null || file.Length == 0)
                    error = ctx.T("shop.adm.noFile");
                else
                {
                    // The cleaned name is both what the customer later sees and the tail of the
                    // storage key.
                    string safeName = SafeFileName(file.FileName);
                    // The key is "products/{id}/" plus the first 8 hex digits of a new GUID, a
                    // dash and the clean name, for example "products/42/3f2a9c1b-manual.pdf". Two
                    // uploads of the same file name get different keys.
                    string key = $"products/{id}/{Guid.NewGuid().ToString("N")[..8]}-{safeName}";
                    // The upload stream is disposed as soon as it has been written to file
                    // storage.
                    await using (Stream s = file.OpenRead()) await ctx.Files.SaveAsync(key, s, ct);
                    // Sort is the number of files already stored, so a new file goes last. With
                    // two files present, the third gets Sort 2.
                    ProductFile row = new()
                    {
                        ProductId = id, FileName = safeName, StorageName = key, Size = file.Length,
                        Sort = (await store.FilesOfProductAsync(id, ct)).Count,
                    };
                    await store.AddFileAsync(row, ct);
                    return PluginResult.Redirect(ProductUrl(id), ctx.T("shop.adm.fileAdded"), false);
                }
            }
            else if (f.Action == "delete-file" && id > 0
                && long.TryParse(f.F("id"), out long gone))
            {
                // The file row is looked up by its own id, which comes from the posted form.
                ProductFile? file = await store.FileAsync(gone, ct);
                // The storage object and the row are only removed when the file belongs to the
                // product being edited. Either way the editor is reloaded with the same message.
                if (file != null && file.ProductId == id)
                {
                    await ctx.Files.DeleteAsync(file.StorageName, ct);
                    await store.DeleteFileAsync(gone, ct);
                }
                return PluginResult.Redirect(ProductUrl(id), ctx.T("shop.adm.fileDeleted"), false);
            }
        }

        (_, List<(string Path, int Products)> tagRows) = await store.FacetsAsync(ct);
        // The tag paths from the facets become the suggestions offered by the tags field.
        List<string> tagNames = tagRows.Select(t => t.Path).ToList();

        // After a failed save the attribute fields show what was posted.
        if (ctx.Request.IsPost && ctx.Request.Action == "save")
            foreach (ShopAttribute a in attrs)
                if (ctx.Request.Form.ContainsKey("attr_" + a.Id) || a.Kind == "bool")
                    attrValues[a.Id] = ShopAttributes.ReadValues(a, ctx.Request.F("attr_" + a.Id),
                        ctx.Request.Form.ContainsKey("attr_" + a.Id));
        // Only the attributes that apply to the product's category.
        List<ShopAttribute> shownAttrs = attrs.Where(a => ShopAttributes.AppliesTo(a, cats, current.Category)).ToList();

        // Everything inside the one edit form. The upload card is added later outside it, since it
        // is a separate form.
        List<UiNode> main = [];
        if (error != null) main.Add(Ui.Alert(error, UiTone.Danger));
        // Every submit of this form posts "save", including the generator button, which adds only
        // its own "generate" field.
        main.Add(Ui.Hidden("action", "save"));

        List<UiNode> left = [];
        left.Add(Ui.Card(ctx.T("shop.adm.secProduct"),
            Ui.Input("title", ctx.T("shop.adm.title"), current.Title) with { Required = true },
            Ui.TextArea("summary", ctx.T("shop.adm.summary"), current.Summary, 2) with
            {
                Help = ctx.T("shop.adm.summaryHelp"),
            },
            Ui.RichText("description", ctx.T("shop.description"), current.DescriptionHtml)
        ));
        // The focus default is worked out from the current image, so after a failed save it
        // follows the newly posted picture.
        left.Add(Ui.Card(ctx.T("shop.adm.secPictures"),
            // The focus point of the main picture, with the one the shop would
            // pick by itself as the default.
            Ui.Image("image", ctx.T("shop.adm.image"), current.Image) with
            {
                FocusName = "image_focus", Focus = current.ImageFocus,
                FocusDefault = ShopImages.Focus(ctx, cfg, current.Image),
            },
            Ui.MediaList("gallery", ctx.T("shop.adm.gallery"), current.GalleryJson)
        ));
        // shownAttrs holds only the attributes for the product's category. The total count
        // separately tells the card whether the shop has any attributes at all.
        left.Add(ShopAdminCatalog.AttributesCard(ctx, shownAttrs, attrs.Count, attrValues));
        left.Add(ShopAdminCatalog.VariantsCard(ctx, cfg, current, options, rows));
        left.Add(Ui.Card(ctx.T("shop.adm.seo"),
            Ui.Muted(ctx.T("shop.adm.seoHelp")),
            Ui.Input("seo_title", ctx.T("shop.adm.seoTitle"), current.SeoTitle) with
            {
                MaxLength = 120,
                Placeholder = current.Title,
            },
            Ui.TextArea("seo_description", ctx.T("shop.adm.seoDescription"), current.SeoDescription, 3) with
            {
                Placeholder = current.Summary,
            }
        ));
        // The card is filled from pTrans, which after a failed save holds the posted translations.
        left.Add(ShopAdminTranslations.ProductCard(ctx, pTrans));

        List<UiNode> right = [];
        // The active box is pre-ticked for a new product. A saved product shows its stored state.
        right.Add(Ui.Card(ctx.T("shop.adm.secStatus"),
            Ui.Checkbox("active", ctx.T("shop.adm.activeLabel"), current.Active || id == 0),
            Ui.Checkbox("featured", ctx.T("shop.adm.featured"), current.Featured),
            Ui.Select("kind", ctx.T("shop.adm.kind"), current.Kind, [
                Ui.Option("physical", ctx.T("shop.physical")),
                Ui.Option("digital", ctx.T("shop.digital")),
            ])
        ));
        // Prices are shown in input form. A compare price of 0 shows as an empty field, which
        // ReadProduct reads back as 0.
        right.Add(Ui.Card(ctx.T("shop.adm.secPrice"),
            Ui.Input("price", ctx.T("shop.adm.priceGross", cfg.Currency), Money.ForInput(current.PriceCents))
                with { Required = true },
            // The former price a sale is shown against; empty means no sale.
            Ui.Input("compare", ctx.T("shop.adm.compare", cfg.Currency), current.CompareCents > 0 ? Money.ForInput(current.CompareCents) : "") with
            {
                Help = ctx.T("shop.adm.compareHelp"),
            },
            Ui.Select("tax", ctx.T("shop.adm.taxPercent"), Money.Percent(current.TaxBp),
                ShopTaxChoices.ForProduct(ctx, cfg, current.TaxBp)) with
            {
                Help = ctx.T(cfg.SmallBusiness ? "shop.adm.taxIgnored" : "shop.adm.taxHelp"),
            }
        ));
        // The extra-category heading, help text and checkbox grid are each null with fewer than
        // two categories. The Ui code receives them as null entries.
        right.Add(Ui.Card(ctx.T("shop.adm.secPlace"),
            Ui.Select("category", ctx.T("shop.adm.category"), current.Category,
                [.. new[] { Ui.Option("", "—") }.Concat(
                    ShopCategories.Flatten(cats).Select(t => Ui.Option(t.Category.Slug, ShopCategories.Label(cats, t.Category))))]),
            // Further categories the product is shown in besides its own.
            cats.Count > 1
                ? Ui.Text(ctx.T("shop.adm.extraCategories")) with { Strong = true }
                : null,
            cats.Count > 1
                ? Ui.Muted(ctx.T("shop.adm.extraCategoriesHelp"))
                : null,
            cats.Count > 1
                ? Ui.Grid(190, [.. ShopCategories.Flatten(cats).Select(t => (UiNode)Ui.Checkbox(
                    "xcat_" + t.Category.Slug,
                    ShopCategories.Label(cats, t.Category),
                    ShopMembership.SplitSlugs(current.ExtraCategories).Contains(t.Category.Slug)))])
                : null,
            // Chosen from the brands the shop already has; with none to pick
            // from, a sentence says so.
            brands.Count > 0 || current.Brand.Length > 0
                ? Ui.Select("brand", ctx.T("shop.brand"), current.Brand,
                    [.. new[] { Ui.Option("", "—") }.Concat(
                        brands.Select(x => Ui.Option(x.Slug, x.Active ? x.Name : x.Name + " (" + ctx.T("shop.adm.inactive") + ")")))]) with
                {
                    Help = ctx.T("shop.adm.brandFieldHelp"),
                }
                : Ui.Muted(ctx.T("shop.adm.brandNone")),
            Ui.Tags("tags", ctx.T("shop.adm.tags"), ShopTags.Normalise(current.Tags), tagNames) with
            {
                Help = ctx.T("shop.adm.tagsHelp"),
            },
            Ui.Input("slug", ctx.T("shop.adm.slug"), current.Slug) with
            {
                Help = ctx.T("shop.adm.slugHelp"),
            },
            Ui.Input("sku", ctx.T("shop.adm.sku"), current.Sku)
        ));
        // The number fields ask for a minimum of 0. ReadProduct clamps negatives to 0 as well, so
        // a value forced past the browser still cannot go below 0.
        right.Add(Ui.Card(ctx.T("shop.adm.secStock"),
            Ui.Checkbox("track_stock", ctx.T("shop.adm.trackStock"), current.TrackStock),
            Ui.Input("stock", ctx.T("shop.adm.stockCount"), Intl(current.Stock), UiInputType.Number) with
            {
                Help = ctx.T("shop.adm.stockHelp"),
                Min = "0",
            },
            Ui.Input("weight", ctx.T("shop.adm.weight"), Intl(current.WeightGrams), UiInputType.Number) with
            {
                Help = ctx.T("shop.adm.weightHelp"),
                Min = "0",
            },
            Ui.Checkbox("pickup_only", ctx.T("shop.adm.pickupOnly"), current.PickupOnly) with
            {
                Help = ctx.T("shop.adm.pickupOnlyHelp"),
            },
            Ui.Input("max", ctx.T("shop.adm.maxPerOrder"), Intl(current.MaxPerOrder), UiInputType.Number) with
            {
                Help = ctx.T("shop.adm.maxHelp"),
                Min = "0",
            },
            Ui.Input("sort", ctx.T("shop.adm.sort"), Intl(current.Sort), UiInputType.Number)
        ));

        // The left column holds the content cards and the right column the status, price,
        // placement and stock cards.
        main.Add(Ui.Columns(left, right));
        // The save button leads its own action row, with Cancel
        // beside it rather than stranded at the end of a long page.
        main.Add(Ui.FormActions(
            Ui.Submit(ctx.T("action.save")),
            Ui.Button(ctx.T("action.cancel"), $"{Section}/products", UiButtonKind.Ghost, null, false)));

        // The view button is only offered for a stored, active product. The duplicate action posts
        // with no id of its own, because the editor's duplicate branch uses the id of the page.
        List<UiNode> pageAct =
        [
            Ui.PageHead(null, ctx.T(id == 0 ? "shop.adm.newProduct" : "shop.adm.editProduct"),
                id > 0 && current.Active
                    ? Ui.Button(ctx.T("shop.adm.view"),
                        "/shop/" + Uri.EscapeDataString(current.Slug), UiButtonKind.Ghost,
                        "ti-external-link", true) with { NewTab = true }
                    : null,
                id > 0 ? Ui.Action(ctx.T("shop.adm.duplicate"), "duplicate", null,
                    UiButtonKind.Ghost, icon: "ti-copy") with { WithLabel = true } : null),
            Ui.Form([.. main]),
        ];
        // Only a downloadable product gets the upload - and only once it
        // exists, since a file row has to belong to something.
        if (id > 0 && current.IsDigital)
        {
            // Lists the stored files in their order, each with a delete action that posts
            // delete-file and the file's id.
            IReadOnlyList<ProductFile> files = await store.FilesOfProductAsync(id, ct);
            pageAct.Add(Ui.Card(ctx.T("shop.adm.files"),
                Ui.Muted(ctx.T("shop.adm.filesHelp")),
                files.Count == 0
                    ? Ui.Empty(ctx.T("shop.adm.noFiles"))
                    : Ui.Table(
                        [Ui.Column(ctx.T("shop.adm.fileName"), false, false),
                         Ui.Column(ctx.T("shop.adm.size"), true, false),
                         Ui.Column("", false, true)],
                        files.Select(f => Ui.Row(
                            f.FileName, ShopPublic.FileSize(f.Size),
                            Ui.Action(ctx.T("action.delete"), "delete-file", Intl(f.Id),
                                UiButtonKind.Danger, ctx.T("shop.adm.deleteFileConfirm", f.FileName), icon: "ti-trash"))),
                        null, 0, ""),
                Ui.Form(
                    Ui.Hidden("action", "upload-file"),
                    Ui.File("file", ctx.T("shop.adm.addFile")),
                    Ui.FormActions(Ui.Submit(ctx.T("shop.adm.upload"), UiButtonKind.Ghost)))
                with { Upload = true }));
        }
        else if (id > 0)
            pageAct.Add(Ui.Muted(ctx.T("shop.adm.filesOnlyDigital")));
        else
            pageAct.Add(Ui.Muted(ctx.T("shop.adm.saveFirst")));
        // The title uses the same key as the page head: new or edit, decided by the id.
        return PluginResult.Page(Ui.Stack([.. pageAct]), ctx.T(id == 0 ? "shop.adm.newProduct" : "shop.adm.editProduct"));
    }

    /// <summary>
    /// The attribute fields of the product editor, one per attribute that applies,
    /// or a pointer to where attributes are made while the shop has none.
    /// </summary>
    private static UiNode AttributesCard(IPluginContext ctx, IReadOnlyList<ShopAttribute> attrs,
        int totalAttributes, IReadOnlyDictionary<long, List<string>> values)
    {
        // With no attributes in the shop at all, the card only links to creating one. When
        // attributes exist but none apply to the category, the card still renders with an empty
        // "attrs" list, so a save writes none.
        if (totalAttributes == 0)
            return Ui.Card(ctx.T("shop.adm.secAttributes"),
                Ui.Muted(ctx.T("shop.adm.attrsNone")),
                Ui.Button(ctx.T("shop.adm.attrsManage"), "/admin/p/shop/attributes/0", UiButtonKind.Ghost, null, true));

        // Which attributes the page showed, so a save leaves the values of the
        // ones that were NOT there exactly as they were.
        List<UiNode> body = [Ui.Hidden("attrs", string.Join(",", attrs.Select(a => Intl(a.Id))))];
        // Each field is named "attr_" plus the attribute id. The save code reads the field back by
        // that same name.
        foreach (ShopAttribute a in attrs)
        {
            string name = "attr_" + a.Id;
            // An attribute without a stored value gets an empty list, so its field starts blank or
            // unticked.
            List<string> held = values.TryGetValue(a.Id, out List<string>? v) ? v : [];
            // A bool attribute is ticked when it holds any value. Number and text fields show only
            // the first value. Every other kind becomes a tags field offering the attribute's
            // OptionList, with the held values joined by ", ".
            body.Add(a.Kind switch
            {
                "bool" => Ui.Checkbox(name, a.Name, held.Count > 0),
                "number" => Ui.Input(name, string.IsNullOrEmpty(a.Unit) ? a.Name : $"{a.Name} ({a.Unit})",
                    held.FirstOrDefault() ?? "", UiInputType.Number) with { Step = "any" },
                "text" => Ui.Input(name, a.Name, held.FirstOrDefault() ?? ""),
                _ => (UiNode)(Ui.Tags(name, a.Name, string.Join(", ", held), a.OptionList) with
                { Help = ctx.T("shop.adm.attrChoiceHelp") }),
            });
        }
        // The help text and the manage button close the card after the fields.
        body.Add(Ui.Muted(ctx.T("shop.adm.attrsHelp")));
        body.Add(Ui.Button(ctx.T("shop.adm.attrsManage"), $"{Section}/attributes", UiButtonKind.Ghost, null, true));
        return Ui.Card(ctx.T("shop.adm.secAttributes"), [.. body]);
    }

    /// <summary>Clips a text to the length a field may hold.</summary>
    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// Copies the posted fields onto the product. error holds the first problem found, and later
    /// checks use ??= so they never replace it.
    /// </summary>
    private static Product ReadProduct(IPluginContext ctx, RequestData f, Product current,
        ShopConfig cfg, out string? error)
    {
        // Parses an invariant integer and raises negatives to 0; anything unparsable gives the
        // default of 0. Example: "-5" gives 0, "abc" gives 0, and "1.000" fails the Integer style
        // and gives 0.
        long Num(string key, long def = 0) =>
            long.TryParse(f.F(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? Math.Max(0, n) : def;

        error = null;
        long price = current.PriceCents;
        // The price is required. An empty, unparsable or negative value is an error, and
        // PriceCents is later clamped to 0 or more.
        if (!Money.TryParse(f.F("price"), out price) || price < 0)
            error = ctx.T("shop.adm.errPrice");
        long compare = 0;
        // The compare price is optional. A blank field leaves 0, meaning no sale, and an invalid
        // one is reported and reset to 0.
        if (f.F("compare").Trim().Length > 0 && (!Money.TryParse(f.F("compare"), out compare) || compare < 0))
        {
            error ??= ctx.T("shop.adm.errCompare");
            compare = 0;
        }
        int tax = current.TaxBp;
        // An unreadable tax value is reported, and the product keeps the tax rate it had.
        if (!Money.TryParsePercent(f.F("tax"), out tax))
        {
            error ??= ctx.T("shop.adm.errTax");
            tax = current.TaxBp;
        }
        // The title is checked last, so a price error is the one shown when both are wrong.
        if (string.IsNullOrWhiteSpace(f.F("title")))
            error ??= ctx.T("shop.adm.errTitle");

        // The normalised kind decides below whether pickup-only and the weight apply.
        string kind = ProductKind.Normalise(f.F("kind"));

        // Some numbers are capped on the way in: WeightGrams at int.MaxValue and forced to 0 for a
        // digital product, MaxPerOrder and Sort at 100000, the SEO title at 120 characters and the
        // SEO description at 320.
        return current with
        {
            Title = f.F("title").Trim(),
            Summary = f.F("summary").Trim(),
            // Sanitised like the rest of the site's markup.
            DescriptionHtml = ctx.Site.SanitizeHtml(f.F("description")),
            Image = ShopPublic.SafeUrl(f.F("image")),
            // The focus point changes only when the form posted one.
            ImageFocus = f.Form.ContainsKey("image_focus")
                ? ShopImages.Clean(f.F("image_focus"))
                : current.ImageFocus,
            GalleryJson = CleanGallery(f.F("gallery")),
            Kind = kind,
            PriceCents = Math.Max(0, price),
            CompareCents = Math.Max(0, compare),
            TaxBp = tax,
            Sku = f.F("sku").Trim(), Category = f.F("category").Trim(),
            Tags = ShopTags.Normalise(f.F("tags")),
            Featured = f.Form.ContainsKey("featured"),
            // Slugified, so whatever is typed in the brand box cannot become
            // markup or a link; empty clears the brand.
            Brand = f.Form.ContainsKey("brand")
                ? PluginText.Slugify(f.F("brand")) : current.Brand,
            SeoTitle = Clip(f.F("seo_title").Trim(), 120),
            SeoDescription = Clip(f.F("seo_description").Trim(), 320),
            TrackStock = f.Form.ContainsKey("track_stock"),
            // A digital product is never pickup-only.
            PickupOnly = kind != "digital" && f.Form.ContainsKey("pickup_only"),
            Stock = Num("stock"),
            WeightGrams = kind == "digital" ? 0 : (int)Math.Min(Num("weight"), int.MaxValue),
            MaxPerOrder = (int)Math.Min(Num("max"), 100_000),
            Sort = (int)Math.Min(Num("sort"), 100_000),
            Active = f.Form.ContainsKey("active"),
        };
    }

    /// <summary>Cleans the gallery the media field posts: only entries with a safe
    /// URL, the alt kept as written, in the order the admin arranged them.</summary>
    private static string CleanGallery(string json)
    {
        // Entries are copied into a fresh array, so any other property the field posts is dropped.
        JsonArray kept = new();
        try
        {
            // A blank field parses as an empty array. JSON that is not an array gives an empty
            // gallery.
            if (JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "[]" : json) is JsonArray raw)
                foreach (JsonNode? n in raw)
                    if (n is JsonObject o)
                    {
                        // GetValue<string> throws when url or alt is not a string. The catch then
                        // ends the loop, and only the entries kept before the bad one are saved.
                        string? u = o["url"]?.GetValue<string>();
                        // The url is stored exactly as posted; SafeUrl is only used to decide
                        // whether the entry stays.
                        if (u != null && ShopPublic.SafeUrl(u).Length > 0)
                            kept.Add(new JsonObject { ["url"] = u, ["alt"] = o["alt"]?.GetValue<string>() ?? "" });
                    }
        }
        catch { /* a bad gallery is dropped, not allowed to fail the save */ }
        // Always returns a JSON array; "[]" when nothing survives.
        return kept.ToJsonString();
    }

    /// <summary>
    /// The catalogue's variant editor: a row per combination, with the add-on,
    /// the stock and a photo, plus the generator that builds them out of named
    /// options.
    /// </summary>
    private static UiNode VariantsCard(IPluginContext ctx, ShopConfig cfg, Product product,
        IReadOnlyList<VariantOption> options, IReadOnlyList<VariantRow> rows)
    {
        // Formats a variant's price add-on for its input. 0 shows as an empty cell, a positive
        // amount gets a leading "+", and a negative one keeps the sign its formatting gives it.
        static string AddOn(long c) => c == 0 ? "" : (c > 0 ? "+" : "") + Money.ForInput(c);

        // One option group: its name and its values.
        UiNode Option(int i)
        {
            // Always three groups (0, 1 and 2). Groups past the number of options have empty
            // fields. Field names count from 1, as opt_name_1 to opt_name_3 and opt_values_1 to
            // opt_values_3.
            VariantOption? o = i < options.Count ? options[i] : null;
            return Ui.Stack(
                Ui.Input($"opt_name_{i + 1}", ctx.T("shop.adm.var.optionName", i + 1), o?.Name ?? "") with
                {
                    Placeholder = i == 0 ? ctx.T("shop.adm.var.optionEx1") : i == 1 ? ctx.T("shop.adm.var.optionEx2") : "",
                    MaxLength = 80,
                },
                Ui.Tags($"opt_values_{i + 1}", ctx.T("shop.adm.var.optionValues"),
                    string.Join(", ", o?.Values ?? Array.Empty<string>())));
        }

        // Each row's values follow the column order: name, image, delta, stock, sku, after the id.
        // A new row carries an empty id, and an untracked stock shows as an empty cell. MaxRows 60
        // is the same limit as the generator's.
        UiRowEditor rowEditor = Ui.RowEditor("variants", "",
            [Ui.RowColumn("name", ctx.T("shop.adm.var.colName"), placeholder: ctx.T("shop.adm.var.namePh")),
             Ui.RowColumn("image", ctx.T("shop.adm.var.colImage"), UiRowCell.Image, ctx.T("shop.adm.var.imagePh"), "14em"),
             Ui.RowColumn("delta", ctx.T("shop.adm.var.colDelta", cfg.Currency),
                 UiRowCell.Number, "0,00", "9.5em"),
             Ui.RowColumn("stock", ctx.T("shop.adm.var.colStock"), UiRowCell.Number,
                 ctx.T("shop.adm.var.stockPh"), "8em"),
             Ui.RowColumn("sku", ctx.T("shop.adm.var.colSku"), width: "10em"),
            ],
            rows.Select(r => Ui.RowValue(r.Id > 0 ? Intl(r.Id) : "",
                r.Name, r.Image, AddOn(r.DeltaCents), r.Stock is { } s ? Intl(s) : "",
                r.Sku)),
            ctx.T("shop.adm.var.add")) with
        {
            EmptyText = ctx.T("shop.adm.var.empty"),
            MaxRows = 60,
            Help = ctx.T("shop.adm.var.listHelp"),
        };

        // The intro shows the current base price, so the add-ons can be read against it.
        return Ui.Card(ctx.T("shop.adm.variants"),
            Ui.Muted(ctx.T("shop.adm.var.intro", Money.Format(product.PriceCents, cfg.Currency, "de"))),
            rowEditor,
            Ui.Text(ctx.T("shop.adm.var.optionsTitle")) with { Strong = true },
            Ui.Muted(ctx.T("shop.adm.var.optionsHelp")),
            Ui.Grid(260, [Option(0), Option(1), Option(2)]),
            Ui.Inline(Ui.Submit(ctx.T("shop.adm.var.generate"), UiButtonKind.Ghost,
                "generate", "1", null, "ti-wand", true)));
    }

    /// <summary>
    /// The posted rows matched to the stored ones - by id, then by the name the
    /// customer saw, then by the SKU of a switched-off line - so a line keeps its
    /// stock and its sales through a rename.
    /// </summary>
    private static List<(VariantRow Wanted, Variant? Stored)> MatchVariants(IReadOnlyList<Variant> existing,
        IReadOnlyList<VariantRow> wanted)
    {
        // Ids that posted rows carry and that still exist are claimed first. This stops a renamed
        // or re-SKUed row from taking a stored line that another posted row keeps by id.
        HashSet<long> claimed = wanted.Where(w => w.Id > 0 && existing.Any(v => v.Id == w.Id)).Select(w => w.Id).ToHashSet();
        List<(VariantRow Wanted, Variant? Stored)> matched = [];
        foreach (VariantRow w in wanted)
        {
            // A posted row whose id is no longer stored is treated like a row without an id and
            // goes through the name and SKU matching.
            Variant? stored = w.Id > 0 ? existing.FirstOrDefault(v => v.Id == w.Id) : null;
            if (stored == null)
            {
                stored = existing.FirstOrDefault(v => !claimed.Contains(v.Id)
                    && string.Equals(v.Name, w.Name, StringComparison.OrdinalIgnoreCase));
                // The SKU fallback only considers switched-off lines, and a row without a SKU
                // never matches by SKU.
                stored ??= w.Sku.Length == 0 ? null
                    : existing.FirstOrDefault(v => !v.Active && !claimed.Contains(v.Id) && v.Sku == w.Sku);
                // A line taken by name or SKU is claimed, so two posted rows can never share one
                // stored line.
                if (stored != null) claimed.Add(stored.Id);
            }
            // Rows with no match keep a null stored line and count as new.
            matched.Add((w, stored));
        }
        return matched;
    }

    /// <summary>
    /// Writes the posted rows in their order: a row matched to a stored line updates
    /// that line (its id, stock history and sales stay), an unmatched row becomes a
    /// new line, and a stored line no row took is switched off rather than deleted.
    /// </summary>
    private static async Task SaveVariantsAsync(ShopStore store, long productId, IReadOnlyList<VariantRow> rows,
        CancellationToken ct)
    {
        IReadOnlyList<Variant> existing = await store.VariantsAsync(productId, false, ct);
        List<(VariantRow Wanted, Variant? Stored)> matched = MatchVariants(existing, rows);
        for (int i = 0; i < matched.Count; i++)
        {
            (VariantRow w, Variant? stored) = matched[i];
            // A blank stock field means the line is not counted; the last count is kept.
            await store.SaveVariantAsync((stored ?? new Variant { ProductId = productId }) with
            {
                Name = w.Name, Sku = w.Sku, PriceDeltaCents = w.DeltaCents, Image = w.Image,
                TrackStock = w.Stock is not null, Stock = w.Stock ?? stored?.Stock ?? 0,
                Active = true, Sort = i,
            }, ct);
        }
        foreach (Variant gone in existing.Where(v => v.Active && matched.All(m => m.Stored?.Id != v.Id)))
            await store.SaveVariantAsync(gone with { Active = false }, ct);
    }

    /// <summary>
    /// The SKU errors of a save: a SKU a line of this product already has never
    /// trips the check, two posted lines with one SKU do, and so does a SKU that
    /// the store says is taken elsewhere.
    /// </summary>
    private static async Task<string?> SkuErrorAsync(IPluginContext ctx, ShopStore store, long productId,
        string storedSku, string sku, IReadOnlyList<VariantRow> rows, CancellationToken ct)
    {
        // The product's stored lines are read here; a new product has none.
        IReadOnlyList<Variant> existing = productId > 0
            ? await store.VariantsAsync(productId, false, ct) : [];
        // The first entry is always the product's own SKU, with OwnedBy 0. The rest pair each
        // posted row's SKU with the SKU and id of the stored line it matched, or "" and 0 for a
        // new row.
        List<(string Row, string Stored, long OwnedBy)> lines =
            [(sku, storedSku, 0L), ..MatchVariants(existing, rows)
                .Select(m => (m.Wanted.Sku, m.Stored?.Sku ?? "", m.Stored?.Id ?? 0L))];
        foreach ((string row, string stored, _) in lines)
        {
            // An empty SKU, or one equal to the SKU already stored for that line, is never
            // checked.
            if (row.Length == 0 || row == stored) continue;
            // Two lines of this post with the same SKU are rejected before the store is asked.
            if (lines.Count(o => o.Row == row) > 1)
                return ctx.T("shop.adm.errSkuTaken", row);
            // owner and same tell the store which line currently holds row but is giving it up.
            // Example: the product "A" moves its SKU to a variant and becomes "B". For the
            // variant's row "A", lines[0] has stored "A" and row "B", so owner is productId and
            // the product's own old "A" is passed on to the store as the product's.
            long owner = lines[0].Stored == row && lines[0].Row != row ? productId : 0L;
            long same = lines.Skip(1).Where(o => o.Stored == row && o.Row != row)
                .Select(o => o.OwnedBy).FirstOrDefault();
            // The store decides whether the SKU is used elsewhere; the first taken SKU ends the
            // check with its message.
            if (await store.SkuTakenAsync(row, owner, same, ct))
                return ctx.T("shop.adm.errSkuTaken", row);
        }
        // null means no SKU problem, and the caller goes on with the save.
        return null;
    }

    /// <summary>A category's edit address; a new one may carry its parent.</summary>
    private static string CategoryUrl(long id, long parent = 0)
        => $"{Section}/categories/{id}" + (id == 0 && parent > 0 ? "?parent=" + Intl(parent) : "");

    /// <summary>
    /// Lists the categories as an indented tree with product counts. A posted delete is handled
    /// first and always redirects back to this list.
    /// </summary>
    public static async Task<PluginResult> CategoriesAsync(IPluginContext ctx, CancellationToken ct)
    {
        static string Text(string? t) => WebUtility.HtmlEncode(t ?? "");

        ShopStore store = new(ctx.Data);
        if (ctx.Request.IsPost && ctx.Request.Action == "delete"
            && long.TryParse(ctx.Request.F("id"), out long gone))
        {
            // The delete goes by the posted id only.
            await store.DeleteCategoryAsync(gone, ct);
            return PluginResult.Redirect(
                "/admin/p/shop/categories", ctx.T("shop.adm.categoryDeleted"), false);
        }
        // The tree is loaded after any delete, so it never shows a category that was just removed.
        IReadOnlyList<Category> cats = await store.CategoriesAsync(ct);
        // How many products stand in each category.
        IReadOnlyDictionary<string, int> total =
            ShopMembership.Counts(cats, (await store.ProductsAsync(false, ct)).Item1, DateTime.UtcNow);

        // The 0 passed here, where the product list passes 25, is the only difference in how the
        // table is set up.
        UiTable table = Ui.Table(
            [Ui.Column(ctx.T("shop.adm.category"), false, false),
             Ui.Column(ctx.T("shop.adm.products"), true, false),
             // Order within the parent, which the storefront lists them in.
             Ui.Column(ctx.T("shop.adm.sort"), true, false) with { Phone = false },
             Ui.Column("", false, true)],
            ShopCategories.Flatten(cats).Select(t =>
            {
                Category c = t.Category;
                // The same 320-size thumbnail as product rows, with a category icon as the
                // placeholder.
                string src = ShopImages.Url(ctx, c.Image, 320);
                string img = src.Length > 0
                    ? "<span class=\"ui-thumb\" style=\"background-image:url('" + Text(src) + "')\"></span>"
                    : "<span class=\"ui-thumb empty\"><i class=\"ti ti-category\"></i></span>";
                // Descriptions longer than 90 characters are cut to 90 and end with "…"; shorter
                // ones show whole.
                string desc = c.Description.Length > 90 ? c.Description[..90] + "…" : c.Description;
                // The indent is 28 px per depth level, so a depth-2 category sits 56 px in. Nested
                // categories also get a corner arrow icon.
                string name = $"<div class=\"ui-media-cell\" style=\"padding-left:{t.Depth * 28}px\">"
                    + (t.Depth > 0 ? "<i class=\"ti ti-corner-down-right muted\" aria-hidden=\"true\"></i>" : "") + img
                    + "<div><a href=\"" + CategoryUrl(c.Id) + "\"><strong>" + Text(c.Name) + "</strong></a>"
                    + "<div class=\"muted\">" + CategorySubline(desc, c.Tags) + "</div></div></div>";
                // A category missing from the counts has no products and shows 0.
                int n = total.GetValueOrDefault(c.Slug);
                // The search text holds the full description, not the cut one shown in the cell.
                return Ui.RowFor($"{c.Name} {c.Slug} {c.Description} {c.Tags}", Ui.Html(name),
                    Ui.Text(Intl(n)) with { Inline = true },
                    Ui.Text(Intl(c.Sort)) with { Inline = true, Muted = true },
                    Ui.Inline(
                        Ui.Button(ctx.T("action.edit"), CategoryUrl(c.Id), UiButtonKind.Ghost, null, true),
                        // A new subcategory straight from its parent's row.
                        Ui.Button(ctx.T("shop.adm.addSub"),
                            CategoryUrl(0, c.Id), UiButtonKind.Ghost, "ti-plus", true) with { IconOnly = true },
                        Ui.Action(ctx.T("action.delete"), "delete", Intl(c.Id), UiButtonKind.Danger,
                            ctx.T("shop.adm.deleteCategoryConfirm", c.Name), icon: "ti-trash")));
            }),
            ctx.T("action.search"),
            0,
            ctx.T("shop.adm.noCategories"))
            with
        {
            Below = [Ui.Button(ctx.T("shop.adm.newCategory"), CategoryUrl(0), UiButtonKind.Primary, null, false)],
        };

        return PluginResult.Page(Ui.Stack([table]), ctx.T("shop.adm.categories"));
    }

    /// <summary>
    /// The edit page of one category, or of a new one when the id is 0: what the
    /// category is called, what it is for, and where it stands if it belongs
    /// inside another one.
    /// </summary>
    public static async Task<PluginResult> CategoryAsync(IPluginContext ctx, CancellationToken ct)
    {
        ShopStore store = new(ctx.Data);
        // An id that does not parse stays 0 and means a new category.
        long.TryParse(ctx.Request.R("id"), out long id);
        // The lookup also runs for id 0. Only a null for a real id counts as not found.
        Category? c = await store.CategoryAsync(id, ct);
        // An unknown id redirects to the list with the error flag set.
        if (id > 0 && c == null)
            return PluginResult.Redirect("/admin/p/shop/categories", ctx.T("shop.adm.notFound"), true);
        // A new category may take its parent from the query string, as the add-subcategory button
        // on the list sets it. An unreadable value means top level.
        c ??= new Category { ParentId = long.TryParse(ctx.Request.Q("parent"), out long p) ? p : 0 };

        IReadOnlyList<Category> cats = await store.CategoriesAsync(ct);
        string? error = null;
        IReadOnlyList<string> tLocales = ShopAdminTranslations.Locales(ctx);
        // A new category has no translations yet; an existing one loads what it holds.
        Dictionary<string, Translation> cTrans = id == 0
            ? []
            : await store.TranslationsOfAsync("category", id, ct);

        // Only "save" is handled here. Any other post renders the form unchanged.
        if (ctx.Request.IsPost && ctx.Request.Action == "save")
        {
            RequestData f = ctx.Request;
            // The posted translations replace the loaded ones, so a failed save shows them.
            cTrans = ShopAdminTranslations.ReadCategory(f, tLocales);
            string name = f.F("name").Trim();
            string desc = f.F("description").Trim();
            // The description is capped at 2000 characters and Sort is clamped to 0–100000. A
            // parent that does not parse becomes 0, which is top level. The slug is not touched,
            // so an existing category keeps its address.
            c = c with
            {
                Name = name,
                Description = desc.Length > 2000 ? desc[..2000] : desc,
                Image = ShopPublic.SafeUrl(f.F("image")),
                Tags = ShopTags.Normalise(f.F("tags")),
                Rule = ShopCollectionRule.Clean(f.F("rule")),
                Sort = int.TryParse(f.F("sort"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int s)
                    ? Math.Clamp(s, 0, 100_000) : 0,
                ParentId = long.TryParse(f.F("parent"), out long pp) ? pp : 0,
            };
            // A blank name is the only check, and it stops both new and existing saves.
            if (name.Length == 0) error = ctx.T("shop.adm.errCategoryName");
            else if (id == 0)
            {
                // A new category's address comes from what it is called, so the
                // two line up from the start.
                string cand = string.IsNullOrWhiteSpace(f.F("slug")) ? name : f.F("slug");
                string slug = PluginText.Slugify(cand);
                // A name that slugifies to nothing falls back to "kategorie".
                if (string.IsNullOrWhiteSpace(slug)) slug = "kategorie";
                // A reserved slug gets "-1" so the category address cannot take a reserved word.
                if (ShopPublic.ReservedSlugs.Contains(slug)) slug += "-1";
                string fin = slug;
                // Counts up from 2 until no category has the candidate. Example: "tools" taken
                // gives "tools-2".
                for (int n = 2; await store.CategoryBySlugAsync(fin, ct) != null; n++) fin = slug + "-" + n;
                // The translations need the new id, so they are saved only after the category.
                long savedId = await store.SaveCategoryAsync(c with { Slug = fin }, ct);
                await ShopAdminTranslations.SaveAsync(store, "category", savedId, tLocales, cTrans, ct);
                return PluginResult.Redirect(
                    "/admin/p/shop/categories", ctx.T("shop.adm.categorySaved"), false);
            }
            else
            {
                // An edit keeps its slug and saves under the id it already has.
                await store.SaveCategoryAsync(c, ct);
                await ShopAdminTranslations.SaveAsync(store, "category", id, tLocales, cTrans, ct);
                return PluginResult.Redirect(
                    "/admin/p/shop/categories", ctx.T("shop.adm.categorySaved"), false);
            }
        }

        // A category filed inside one of its own descendants would close a
        // circle, so only categories not below this one may become its parent.
        HashSet<long> below = id > 0 ? ShopCategories.IdsUnder(cats, id) : [];
        // The first option, "0", is top level. Each other category is listed with one "— " per
        // depth level, so a depth-2 category reads "— — Name".
        UiOption[] allCats = [Ui.Option("0", ctx.T("shop.adm.topLevel")),
            ..ShopCategories.Flatten(cats).Where(t => !below.Contains(t.Category.Id))
                .Select(t => Ui.Option(Intl(t.Category.Id),
                    string.Concat(Enumerable.Repeat("— ", t.Depth)) + t.Category.Name))];
        // The name, collection rule and translations go on the left; parent, sort and slug on the
        // right.
        List<UiNode> left = [];
        List<UiNode> right = [];

        left.Add(Ui.Card(ctx.T("shop.adm.secCategory"),
            Ui.Input("name", ctx.T("shop.adm.categoryName"), c.Name) with { Required = true },
            Ui.TextArea("description", ctx.T("shop.adm.categoryDescription"), c.Description, 4),
            Ui.Input("tags", ctx.T("shop.adm.categoryTags"), c.Tags) with
            {
                Help = ctx.T("shop.adm.categoryTagsHelp"),
            },
            Ui.Image("image", ctx.T("shop.adm.categoryImage"), c.Image)
        ));
        left.Add(Ui.Card(ctx.T("shop.adm.collection"),
            Ui.Muted(ctx.T("shop.adm.collectionHelp")),
            Ui.Input("rule", ctx.T("shop.adm.collectionRule"), c.Rule) with
            {
                Help = ctx.T("shop.adm.collectionRuleHelp"),
                Placeholder = "tag:Neuware; price<20",
            }));
        // The category's text in more languages.
        left.Add(ShopAdminTranslations.CategoryCard(ctx, cTrans));

        // An existing category shows its slug disabled. A new one offers an empty slug field,
        // which the save reads when it is filled.
        right.Add(Ui.Card(ctx.T("shop.adm.secPlace"),
            Ui.Select("parent", ctx.T("shop.adm.parentCategory"), Intl(c.ParentId), allCats),
            Ui.Input("sort", ctx.T("shop.adm.sort"), Intl(c.Sort), UiInputType.Number) with { Min = "0" },
            id != 0 ? Ui.Input("slug", ctx.T("shop.adm.slug"), c.Slug) with { Disabled = true }
                : Ui.Input("slug", ctx.T("shop.adm.slug"), "") with
                {
                    Help = ctx.T("shop.adm.categorySlugHelp"),
                }
        ));

        // The category's own page, where there is one - a new one has none yet.
        List<UiNode> pageAct =
        [
            Ui.PageHead(null, ctx.T(id == 0 ? "shop.adm.newCategory" : "shop.adm.editCategory"),
                id > 0 ? Ui.Button(ctx.T("shop.adm.view"), ShopUrls.Category(c.Slug),
                    UiButtonKind.Ghost, "ti-external-link", true) with { NewTab = true } : null),
            error == null ? null : Ui.Alert(error, UiTone.Danger),
            Ui.Form(
                Ui.Hidden("action", "save"),
                Ui.Columns(left, right),
                Ui.FormActions(Ui.Submit(ctx.T("action.save")),
                    Ui.Button(ctx.T("action.cancel"), $"{Section}/categories", UiButtonKind.Ghost, null, false)))
        ];
        // The title uses the same key choice as the page head.
        return PluginResult.Page(Ui.Stack([.. pageAct]),
            ctx.T(id == 0 ? "shop.adm.newCategory" : "shop.adm.editCategory"));
    }

    /// <summary>
    /// A category's line under its name: its description and its tags.
    /// </summary>
    private static string CategorySubline(string desc, string tags)
    {
        // Encodes for HTML and treats null as empty.
        static string Text(string? t) => WebUtility.HtmlEncode(t ?? "");

        // Example: description "Summer wear" and tags "sale" give "Summer wear · " followed by the
        // tag icon and "sale". When both are empty, the line is empty.
        List<string> parts = [];
        if (desc.Length > 0) parts.Add(Text(desc));
        if (tags.Length > 0) parts.Add("<i class=\"ti ti-tag\" aria-hidden=\"true\"></i> " + Text(tags));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The shipping rates: each rate its own block of fields, with its price,
    /// the countries it covers, from what amount it is free and up to what
    /// weight it applies, plus a block that adds a new one.
    /// </summary>
    public static async Task<PluginResult> ShippingAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Handles the shipping rates as one form. On save, every rate is checked before anything
        // is written.
        ShopStore store = new(ctx.Data);
        string? error = null;

        // The save reads every stored rate, including those the false argument brings back, so
        // each one on the page is matched by its id.
        if (ctx.Request.IsPost && ctx.Request.Action == "save")
        {
            RequestData f = ctx.Request;
            List<ShippingRate> existing = (await store.RatesAsync(false, ct)).ToList();
            List<ShippingRate> updates = [];
            List<long> deleted = [];
            foreach (ShippingRate r in existing)
            {
                string suffix = "_" + r.Id;
                // A rate ticked for removal skips validation, so an invalid rate can still be
                // removed.
                if (f.Form.ContainsKey("del_" + r.Id)) { deleted.Add(r.Id); continue; }
                ShippingRate next = ReadRate(ctx, f, suffix, r, out string? bad);
                // The first invalid rate stops the loop. Nothing is deleted or saved, and the form
                // renders again with the error.
                if (bad != null) { error = bad; break; }
                updates.Add(next);
            }
            ShippingRate? created = null;
            // The new-rate block only counts when its name is filled. Its Sort is the number of
            // stored rates, so it goes last.
            if (error == null && f.F("name_new").Trim().Length > 0)
                created = ReadRate(ctx, f, "_new", new ShippingRate { Sort = existing.Count }, out error);

            if (error == null)
            {
                // Deletes run first, then updates, then the new rate, and none of them start until
                // every check has passed.
                foreach (long id in deleted) await store.DeleteRateAsync(id, ct);
                foreach (ShippingRate r in updates) await store.SaveRateAsync(r, ct);
                if (created != null) await store.SaveRateAsync(created, ct);
                return PluginResult.Redirect(
                    "/admin/p/shop/shipping", ctx.T("shop.adm.saved"), false);
            }
        }

        ShopConfig.From(ctx.Settings);
        // Read after any save, so the form shows the stored result.
        IReadOnlyList<ShippingRate> rates = await store.RatesAsync(false, ct);

        List<UiNode> body = [Ui.Hidden("action", "save")];
        if (error != null) body.Add(Ui.Alert(error, UiTone.Danger));
        // Each stored rate's fields are named with the suffix "_" plus its id, which ReadRate uses
        // to find them on the next save.
        foreach (ShippingRate r in rates) body.Add(RateFields(ctx, "_" + r.Id, r, deletable: true));
        body.Add(Ui.Heading(ctx.T("shop.adm.newRate"), 3));
        // The empty rate has Id 0, so its active box starts ticked in RateFields.
        body.Add(RateFields(ctx, "_new", new ShippingRate { Name = "" }, deletable: false));
        body.Add(Ui.FormActions(Ui.Submit(ctx.T("action.save"))));

        return PluginResult.Page(
            ShopConditions.Frame(ctx, "shipping", [Ui.Form([.. body])]),
            ctx.T("shop.adm.shipping"));
    }

    /// <summary>One rate's fields. Suffix is "_&lt;id&gt;" for an existing one, "_new" for the row that adds one.</summary>
    private static UiNode RateFields(IPluginContext ctx, string suffix, ShippingRate r, bool deletable) =>
        Ui.Card(
            Ui.Grid(200,
                Ui.Input("name" + suffix, ctx.T("shop.adm.rateName"), r.Name),
                Ui.Input("countries" + suffix, ctx.T("shop.adm.rateCountries"), r.Countries) with
                {
                    Help = deletable ? null : ctx.T("shop.adm.rateCountriesHelp"),
                },
                Ui.Input("price" + suffix, ctx.T("shop.adm.ratePrice"), Money.ForInput(r.PriceCents)),
                Ui.Input("free" + suffix, ctx.T("shop.adm.rateFree"),
                    r.FreeFromCents > 0 ? Money.ForInput(r.FreeFromCents) : "") with
                {
                    Help = deletable ? null : ctx.T("shop.adm.rateFreeHelp"),
                },
                Ui.Input("weight" + suffix, ctx.T("shop.adm.rateWeight"),
                    r.MaxWeightGrams > 0 ? Intl(r.MaxWeightGrams) : "", UiInputType.Number) with
                {
                    Help = deletable ? null : ctx.T("shop.adm.rateWeightHelp"),
                }),
            Ui.Inline(
                Ui.Checkbox("active" + suffix, ctx.T("shop.adm.activeLabel"), r.Active || r.Id == 0),
                Ui.Checkbox("pickup" + suffix, ctx.T("shop.adm.ratePickup"), r.Pickup) with
                {
                    Help = deletable ? null : ctx.T("shop.adm.ratePickupHelp"),
                },
                deletable ? Ui.Checkbox("del" + suffix, ctx.T("shop.adm.removeRate"), false) : null));

    /// <summary>
    /// Reads one rate's fields by suffix onto a copy of current, keeping its Id and Sort. error
    /// holds the first problem found.
    /// </summary>
    private static ShippingRate ReadRate(IPluginContext ctx, RequestData f, string suffix, ShippingRate current, out string? error)
    {
        error = null;
        string name = f.F("name" + suffix).Trim();
        if (name.Length == 0) error = ctx.T("shop.adm.rateErrName");
        long price;
        // The price is required. An empty, unparsable or negative value names the value and the
        // rate.
        if (!Money.TryParse(f.F("price" + suffix), out price) || price < 0) error ??= ctx.T("shop.adm.rateErrPrice", f.F("price" + suffix), name);
        long freeFrom = 0;
        // Free-from is optional; a blank field stays 0.
        if (f.F("free" + suffix).Trim().Length > 0 && (!Money.TryParse(f.F("free" + suffix), out freeFrom) || freeFrom < 0))
            error ??= ctx.T("shop.adm.rateErrAmount", f.F("free" + suffix), name);
        // The maximum weight is in grams. A blank, unparsable, zero or negative value is stored as
        // 0, which RateFields shows as an empty field.
        int weight = int.TryParse(f.F("weight" + suffix), out int wGrams) && wGrams > 0 ? wGrams : 0;

        // Countries are stored upper-case and de-duplicated, so the customer's
        // value matches however cleanly the admin typed it.
        string countries = f.F("countries" + suffix).Trim();
        // A blank country field is stored as "*".
        if (countries.Length == 0) countries = "*";
        if (countries != "*")
        {
            // Commas, spaces and semicolons all separate codes, and codes are upper-cased.
            // Example: "de, at;ch" gives DE, AT, CH.
            List<string> codes = countries.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.ToUpperInvariant()).ToList();
            // Each code must be exactly two ASCII letters, so "DEU" or "D1" is rejected.
            if (codes.Any(c => c.Length != 2 || !char.IsAsciiLetter(c[0]) || !char.IsAsciiLetter(c[1])))
                error ??= ctx.T("shop.adm.rateErrCountries", name);
            // Repeated codes are kept once, in first order. Example: "de DE at" gives "DE,AT".
            countries = string.Join(",", codes.Distinct());
        }

        // Pickup and active come from checkbox presence, so an unticked box stores false.
        return current with
        {
            Name = name,
            Countries = countries,
            PriceCents = price,
            FreeFromCents = freeFrom,
            MaxWeightGrams = weight,
            Pickup = f.Form.ContainsKey("pickup" + suffix),
            Active = f.Form.ContainsKey("active" + suffix),
        };
    }

    /// <summary>Everyone ever recorded: account or guest, counts, spend.</summary>
    public static async Task<PluginResult> CustomersAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Lists every customer the store returns with their order count, spend and last order
        // date, filterable by account or guest.
        ShopStore store = new(ctx.Data);
        ShopConfig cfg = ShopConfig.From(ctx.Settings);
        // The config is only used for the currency of the spend column.
        IReadOnlyList<ShopStore.CustomerRow> customers = await store.CustomersAsync(ct);

        // The search text is the email and the name. A customer with a blank name links under
        // their email instead.
        UiTable table = Ui.Table(
            [Ui.Column(ctx.T("shop.adm.customer"), false, false),
             Ui.Column(ctx.T("shop.adm.account"), false, false) with { Phone = false },
             Ui.Column(ctx.T("shop.adm.orderCount"), true, false),
             Ui.Column(ctx.T("shop.adm.spent"), true, false),
             Ui.Column(ctx.T("shop.adm.lastOrder"), false, false) with { Phone = false },
             Ui.Column("", false, true)],
            customers.Select(c => Ui.RowFor(c.Email + " " + c.Name,
                Ui.Inline(
                    Ui.Link(string.IsNullOrWhiteSpace(c.Name) ? c.Email : c.Name,
                        ShopAdminCustomers.Url(c.Email)),
                    Ui.Text(c.Email) with { Inline = true, Muted = true }),
                c.MemberId > 0 ? Ui.Badge(ctx.T("shop.adm.hasAccount"), UiTone.Success)
                               : Ui.Badge(ctx.T("shop.adm.guest")),
                c.Orders,
                Money.Format(c.SpentCents, cfg.Currency, "de"),
                ShopTime.Local(c.LastOrderUtc).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                Ui.Button(ctx.T("shop.adm.open"),
                    ShopAdminCustomers.Url(c.Email), UiButtonKind.Ghost, null, true)) with
            {
                Tags = c.MemberId > 0 ? "account" : "guest",
            }),
            ctx.T("action.search"),
            25,
            ctx.T("shop.adm.noCustomers"))
            with
        {
            // The counts are taken from the whole customer list, and the keys match the "account"
            // and "guest" tags set on each row.
            Filter = Ui.ListFilter(ctx.T("shop.adm.filter"),
                ("", $"{ctx.T("shop.adm.all")} ({customers.Count})"),
                ("account", $"{ctx.T("shop.adm.hasAccount")} ({customers.Count(c => c.MemberId > 0)})"),
                ("guest", $"{ctx.T("shop.adm.guest")} ({customers.Count(c => c.MemberId <= 0)})")),
        };

        // The table is the page's only node.
        return PluginResult.Page(Ui.Stack([table]), ctx.T("shop.adm.customers"));
    }
}
