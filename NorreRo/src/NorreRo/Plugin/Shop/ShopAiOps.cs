/*
 * Turns JSON argument objects from an AI caller into reads and changes of shop products, brands
 * and categories through ShopStore, and wraps every outcome in the status and message object that
 * Answer builds. Each public operation takes the plugin context, its JSON arguments and a
 * cancellation token. Changing operations apply each given field to an immutable record copy with
 * `with` and write once at the end, so a failed check leaves stored data as it was. Before
 * changing a stored record they snapshot it and return it inside an undo object that names the
 * matching restore or remove operation. The static PluginOperationSpec fields declare the
 * operations, their argument templates and whether they are destructive or undo steps.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Was Shop-Verwaltung von einer KI verlangen darf – eine Erweiterung dieses Plugins.
///
/// Die ändernden Aufrufe sind als destruktiv beschrieben, und das Kernsystem bietet jede
/// Ausführung zur Bestätigung an. Alles bleibt auf den Shop beschränkt. Was eine Änderung
/// wegnimmt, soll das Rückgängig wiederbringen – deshalb gibt eine Änderung eine
/// Gegenoperation mit, die den vorigen Zustand hält (<c>undo</c>).
/// </summary>
internal static class ShopAiOps
{
    /// <summary>
    /// Builds the reply every operation returns. The statuses used here are applied, failed and
    /// skipped-exists. The data and undo keys are added only when a value is given, so a reply
    /// carries them only when they hold something.
    /// </summary>
    private static JsonObject Answer(string status, string message, JsonNode? data = null, JsonNode? undo = null)
    {
        var o = new JsonObject { ["status"] = status, ["message"] = message };
        if (data != null) o["data"] = data;
        if (undo != null) o["undo"] = undo;
        return o;
    }

    /// <summary>
    /// Describes the counter-operation as a name plus the arguments it needs. For example,
    /// product.restore gets the whole previous product, while brand.remove gets only the new id.
    /// </summary>
    private static JsonObject Undo(string name, JsonNode args) => new()
    {
        ["name"] = name,
        ["args"] = args,
    };

    /// <summary>
    /// Reads a scalar as text. A JSON string comes back unchanged; any other value, such as 12 or
    /// true, goes through ToString, so {"id": 12} and {"id": "12"} both yield "12". A missing key,
    /// null, an object or an array gives null, which callers treat as not given.
    /// </summary>
    private static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToString()) : null;

    /// <summary>
    /// Callers apply a flag only when this returns a non-null value; otherwise the field keeps its
    /// stored value.
    /// </summary>
    private static bool? Flag(JsonObject o, string key) => ShopArgs.Flag(o[key]);

    private static bool Whole(JsonNode? n, out long value) => ShopArgs.Whole(n, out value);

    /// <summary>
    /// Tries a whole-number id first. Otherwise it takes product, then slug, as text, and parses
    /// that as a number before using it as a slug: {"product": "12"} loads id 12, and {"product":
    /// "kaffee"} searches by slug. An empty key returns null without a query.
    /// </summary>
    private static async Task<Product?> FindProductAsync(ShopStore store, JsonObject o, CancellationToken ct)
    {
        if (Whole(o["id"], out var id)) return await store.ProductAsync(id, ct);
        var key = (Str(o, "product") ?? Str(o, "slug") ?? "").Trim();
        return long.TryParse(key, out id)
            ? await store.ProductAsync(id, ct)
            : key.Length > 0 ? await store.ProductBySlugAsync(key, ct) : null;
    }

    /// <summary>
    /// A compact product view shared by the list, read and update replies. stock is null when the
    /// product doesn't track stock, so a caller can tell "not counted" apart from a count of 0.
    /// </summary>
    private static JsonObject Short(Product p) => new()
    {
        ["id"] = p.Id,
        ["slug"] = p.Slug,
        ["url"] = ShopUrls.Product(p.Slug),
        ["title"] = p.Title,
        ["priceCents"] = p.PriceCents,
        ["category"] = p.Category,
        ["tags"] = p.Tags,
        ["active"] = p.Active,
        ["stock"] = p.TrackStock ? p.Stock : null,
        ["image"] = p.Image,
        ["featured"] = p.Featured,
        ["pickupOnly"] = p.PickupOnly,
        ["brand"] = p.Brand,
    };

    public static async Task<JsonNode?> ListProductsAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        // A payload that isn't an object is treated as empty, so every filter falls back to its
        // default.
        var o = args as JsonObject ?? [];
        // The long is clamped to 1–200 before the cast to int, so 0 becomes 1, 5000 becomes 200,
        // and a huge value cannot overflow the cast. A missing or non-whole limit gives 40.
        var limit = Whole(o["limit"], out var l) ? (int)Math.Clamp(l, 1, 200) : 40;
        // Inactive products are hidden unless includeInactive is exactly true. The store returns
        // one page of rows plus the total number of matches, and the message reports that total
        // even when it is larger than the page.
        var (rows, total) = await new ShopStore(ctx.Data).FindProductsAsync(new ProductQuery
        {
            ActiveOnly = Flag(o, "includeInactive") != true,
            Search = Str(o, "search"),
            Category = Str(o, "category"),
            Tag = Str(o, "tag"),
            SearchIn = "all",
            Take = limit,
        }, ct);
        return Answer("applied", $"{total} Produkte",
            new JsonArray([.. rows.Select(p => (JsonNode)Short(p))]));
    }

    public static async Task<JsonNode?> ReadProductAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        // A non-object payload becomes an empty object, which FindProductAsync answers with null,
        // so the caller gets a failed answer instead of an exception.
        var p = await FindProductAsync(store, args as JsonObject ?? [], ct);
        if (p == null) return Answer("failed", "Produkt nicht gefunden.");
        var data = Short(p);
        data["summary"] = p.Summary;
        data["descriptionHtml"] = p.DescriptionHtml;
        data["compareCents"] = p.CompareCents;
        // TaxBp holds basis points, so dividing by 100.0 gives a percentage: 1900 becomes 19.0.
        data["taxPercent"] = p.TaxBp / 100.0;
        data["sku"] = p.Sku;
        // The gallery is stored as JSON text. Blank text is replaced by an empty array, so the
        // reply carries an array instead of failing to parse.
        data["gallery"] = JsonNode.Parse(string.IsNullOrWhiteSpace(p.GalleryJson) ? "[]" : p.GalleryJson);
        data["kind"] = p.Kind;
        data["seoTitle"] = p.SeoTitle;
        data["seoDescription"] = p.SeoDescription;
        // Each variant reports its own active flag. As in Short, its stock is null when that
        // variant doesn't count stock.
        var variants = await store.VariantsAsync(p.Id, activeOnly: false, ct);
        data["variants"] = new JsonArray([.. variants.Select(v => (JsonNode)new JsonObject
        {
            ["name"] = v.Name,
            ["deltaCents"] = v.PriceDeltaCents,
            ["stock"] = v.TrackStock ? v.Stock : null,
            ["sku"] = v.Sku,
            ["active"] = v.Active,
        })]);
        return Answer("applied", p.Title, data);
    }

    public static async Task<JsonNode?> UpdateProductAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        // Unlike list and read, update throws on a non-object payload instead of returning a
        // failed answer.
        var o = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        var store = new ShopStore(ctx.Data);
        var p = await FindProductAsync(store, o, ct);
        if (p == null) return Answer("failed", "Produkt nicht gefunden.");
        // The snapshot is taken before anything changes and becomes the product.restore argument.
        // Undo therefore writes back the whole previous record, not just the fields this call
        // changed.
        var before = JsonSerializer.SerializeToNode(p, ShopJson.Default.Product);
        // n collects the changes as new record copies. p stays the stored state and is used for
        // the price and SKU comparisons further down.
        var n = p;
        // A blank title is rejected, while a missing title leaves the stored one unchanged.
        if (Str(o, "title") is { } t)
        {
            if (t.Trim().Length == 0) return Answer("failed", "Ein Produkt braucht einen Titel.");
            n = n with { Title = t.Trim() };
        }
        if (Str(o, "summary") is { } s) n = n with { Summary = s.Trim() };
        // Both the snake_case and the camelCase key are accepted. The HTML goes through the site's
        // sanitizer before it is stored.
        if ((Str(o, "description_html") ?? Str(o, "descriptionHtml")) is { } d)
            n = n with { DescriptionHtml = ctx.Site.SanitizeHtml(d) };

        // A null result means neither key was given, and the price stays as it is. false means a
        // value was present but unreadable, which gives the failed answer. true means price holds
        // the cents, for example "19,90" as 1990, going by the message.
        if (ShopArgs.Cents(o, "price_cents", "price", out var price) is { } priceGiven)
        {
            if (!priceGiven) return Answer("failed", "price_cents / price ist kein Preis (ganze Cent oder \"19,90\").");
            if (price < 0) return Answer("failed", "Der Preis darf nicht negativ sein.");
            n = n with { PriceCents = price };
        }
        // Variants are checked only when the price actually changed. Going by the message, a
        // variant whose surcharge would push it below zero blocks the change, for example a base
        // of 1000 with a delta of -1200. The check returns before the save, so nothing is written.
        if (n.PriceCents != p.PriceCents
            && await ShopArgs.BelowZeroAsync(store, p.Id, n.PriceCents, ct) is { } low)
            return Answer("failed",
                $"Mit diesem Preis würde die Variante „{low.Name}“ weniger als 0 kosten – erst ihren Aufpreis ändern (variant.set).");
        if (ShopArgs.Cents(o, "compare_cents", "compare_price", out var compare) is { } compareGiven)
        {
            if (!compareGiven) return Answer("failed", "compare_cents / compare_price ist kein Preis.");
            // A negative compare price is stored as 0 instead of being rejected, unlike the main
            // price.
            n = n with { CompareCents = Math.Max(0, compare) };
        }
        // Because the check is ContainsKey, an explicit null or "" image reaches SafeUrl and
        // replaces the stored image. A missing key leaves the image unchanged.
        if (o.ContainsKey("image")) n = n with { Image = ShopPublic.SafeUrl(Str(o, "image")) };
        if (o["gallery"] is JsonArray gallery) n = n with { GalleryJson = ShopArgs.Gallery(gallery) };
        // An empty category is stored as empty. A non-empty one must already exist as a slug,
        // because this path never creates categories.
        if (Str(o, "category") is { } cat)
        {
            cat = cat.Trim();
            if (cat.Length > 0 && await store.CategoryBySlugAsync(cat, ct) == null)
                return Answer("failed", $"Die Kategorie „{cat}“ gibt es nicht – erst category.create.");
            n = n with { Category = cat };
        }
        // An array is joined with ", ", so ["A","B"] and "A, B" reach ShopTags.Normalise in the
        // same form. For an array, Str returns null, so the text branch runs only for a scalar.
        if (o["tags"] is JsonArray tags)
            n = n with { Tags = ShopTags.Normalise(string.Join(", ", tags.Select(x => x?.ToString() ?? ""))) };
        else if (Str(o, "tags") is { } tagText) n = n with { Tags = ShopTags.Normalise(tagText) };
        if (Flag(o, "featured") is { } f) n = n with { Featured = f };
        // A digital product can never be pickup-only: if n.IsDigital holds, true is stored as
        // false.
        if (Flag(o, "pickup_only") is { } pickup) n = n with { PickupOnly = pickup && !n.IsDigital };
        // An empty brand clears it. Any other value must resolve to an existing brand by name or
        // slug, and the product stores that brand's slug rather than the text it was given.
        if (Str(o, "brand") is { } brand)
        {
            if (brand.Trim().Length == 0) n = n with { Brand = "" };
            else if (await store.ResolveBrandAsync(brand, create: false, ct) is { } b)
                n = n with { Brand = b.Slug };
            else return Answer("failed", $"Die Marke „{brand.Trim()}" + "“ gibt es nicht – erst brand.save.");
        }
        // active wins when both it and publish are given; publish is read only when active is
        // absent.
        if ((Flag(o, "active") ?? Flag(o, "publish")) is { } on) n = n with { Active = on };
        // stock: null turns counting off and keeps the old Stock value. A whole number of 0 or
        // more turns counting on. Anything else, such as -1, fails.
        if (o.ContainsKey("stock"))
        {
            if (o["stock"] == null) n = n with { TrackStock = false };
            else if (Whole(o["stock"], out var stock) && stock >= 0)
                n = n with { TrackStock = true, Stock = stock };
            else return Answer("failed", "stock muss eine ganze Zahl ≥ 0 oder null (nicht gezählt) sein.");
        }
        // An unchanged or empty SKU skips the uniqueness query. Any other value must not belong to
        // another product; this product is excluded from the check.
        if (Str(o, "sku") is { } sku)
        {
            sku = sku.Trim();
            if (sku.Length > 0 && sku != p.Sku && await store.SkuTakenAsync(sku, exceptProductId: p.Id, ct: ct))
                return Answer("failed", $"Die Artikelnummer „{sku}“ hat schon ein anderer Artikel.");
            n = n with { Sku = sku };
        }
        // The value goes through ToString, so 19 and "19" both reach Money.TryParsePercent. The
        // result is stored in basis points, which ReadProductAsync turns back into a percentage.
        if (o["tax_percent"] is { } tax)
        {
            if (!Money.TryParsePercent(tax.ToString(), out var bp))
                return Answer("failed", "tax_percent ist kein Steuersatz (z. B. 19 oder 7).");
            n = n with { TaxBp = bp };
        }
        if (Str(o, "seo_title") is { } st) n = n with { SeoTitle = st.Trim() };
        if (Str(o, "seo_description") is { } sd) n = n with { SeoDescription = sd.Trim() };
        // This is the only write. UpdatedUtc is stamped on the saved copy only, and Short(n)
        // doesn't include it anyway.
        await store.SaveProductAsync(n with { UpdatedUtc = DateTime.UtcNow }, ct);
        return Answer("applied", $"Produkt „{n.Title}" + "“ geändert.", Short(n), Undo("product.restore", before));
    }

    public static async Task<JsonNode?> RestoreProductAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        // The argument is a full serialized product, the one UpdateProductAsync returned as its
        // undo. A JSON null deserializes to null and throws instead of returning a failed answer.
        var p = JsonSerializer.Deserialize(args, ShopJson.Default.Product) ?? throw new InvalidOperationException("Kein Produkt.");
        var store = new ShopStore(ctx.Data);
        // Restore only overwrites a product that still exists; a product deleted in the meantime
        // is not recreated.
        if (await store.ProductAsync(p.Id, ct) == null) return Answer("failed", "Das Produkt gibt es nicht mehr.");
        await store.SaveProductAsync(p, ct);
        return Answer("applied", $"Produkt „{p.Title}" + "“ wiederhergestellt.");
    }

    public static async Task<JsonNode?> RemoveProductAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        var o = args as JsonObject ?? [];
        // Removal accepts only a numeric id, not a slug, which is the shape of a product.remove
        // undo argument.
        if (!Whole(o["id"], out var id)) return Answer("failed", "id fehlt.");
        var store = new ShopStore(ctx.Data);
        var p = await store.ProductAsync(id, ct);
        // A product that is already gone still counts as applied, so repeating the removal reports
        // success.
        if (p == null) return Answer("applied", "Das Produkt gibt es schon nicht mehr.");
        // Ein bestelltes Produkt bleibt als Stück der Vergangenheit bestehen – die
        // Rechnungen stehen auf seinen Zeilen. Dasselbe gilt für eins mit Downloads.
        if (await store.ProductInOrdersAsync(id, ct)
            || (await store.FilesOfProductAsync(id, ct)).Count > 0)
        {
            // The switch-off path returns here, so DeleteProductAsync never runs for such a
            // product, and the reply still says applied.
            await store.SwitchOffProductAsync(id, ct);
            return Answer("applied", $"Produkt „{p.Title}" + "“ abgeschaltet – es wurde inzwischen bestellt oder hat Dateien, darum bleibt es erhalten.");
        }
        await store.DeleteProductAsync(id, ct);
        return Answer("applied", "Produkt entfernt.");
    }

    // ---------------------------------------------------------- Marken (Hersteller)

    private static JsonObject BrandJson(Brand x, int products) => new()
    {
        ["id"] = x.Id,
        ["slug"] = x.Slug,
        ["name"] = x.Name,
        ["url"] = ShopUrls.Brand(x.Slug),
        ["summary"] = x.Summary,
        ["logo"] = x.Logo,
        ["image"] = x.Image,
        ["website"] = x.Website,
        ["active"] = x.Active,
        ["featured"] = x.Featured,
        ["badge"] = x.Badge,
        ["products"] = products,
    };

    /// <summary>
    /// Loads every brand, active or not, plus a slug-to-count map. A brand missing from the map
    /// reports 0 products through GetValueOrDefault.
    /// </summary>
    public static async Task<JsonNode?> ListBrandsAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        var all = await store.BrandsAsync(activeOnly: false, ct);
        var counts = await store.BrandCountsAsync(activeOnly: false, ct);
        return Answer("applied", $"{all.Count} Marken", new JsonArray([.. all.Select(x => (JsonNode)BrandJson(x, counts.GetValueOrDefault(x.Slug)))]));
    }

    public static async Task<JsonNode?> SaveBrandAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        var o = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        var store = new ShopStore(ctx.Data);
        // The lookup key is brand, then slug, then name. A null result from ResolveBrandAsync
        // leads to a new record below instead of a failure.
        var key = (Str(o, "brand") ?? Str(o, "slug") ?? Str(o, "name") ?? "").Trim();
        if (key.Length == 0) return Answer("failed", "Welche Marke? brand fehlt.");
        var existing = await store.ResolveBrandAsync(key, create: false, ct);
        // before stays null for a new brand; undoing a creation is brand.remove with the new id,
        // not a restore.
        var before = existing == null ? null : JsonSerializer.SerializeToNode(existing, ShopJson.Default.Brand);
        // A new brand starts active, is named after the key, and is sorted after the existing
        // ones: with 7 brands it gets Sort 7.
        var b = existing ?? new Brand { Name = key, Active = true, Sort = (await store.BrandsAsync(false, ct)).Count };
        // A blank name is ignored, not rejected, unlike a product title.
        if (Str(o, "name") is { } name && name.Trim().Length > 0) b = b with { Name = name.Trim() };
        if (Str(o, "summary") is { } sum) b = b with { Summary = sum.Trim() };
        if ((Str(o, "details_html") ?? Str(o, "detailsHtml")) is { } details)
            b = b with { DetailsHtml = ctx.Site.SanitizeHtml(details) };
        // ContainsKey lets an explicit null reach SafeUrl and replace the stored logo or image; a
        // missing key leaves it unchanged.
        if (o.ContainsKey("logo")) b = b with { Logo = ShopPublic.SafeUrl(Str(o, "logo")) };
        if (o.ContainsKey("image")) b = b with { Image = ShopPublic.SafeUrl(Str(o, "image")) };
        if (Str(o, "website") is { } web) b = b with { Website = ShopBrands.SafeWebsite(web) };
        if (Str(o, "seo_title") is { } st) b = b with { SeoTitle = st.Trim() };
        if (Str(o, "seo_description") is { } sd) b = b with { SeoDescription = sd.Trim() };
        if (Flag(o, "featured") is { } f) b = b with { Featured = f };
        if (Str(o, "badge") is { } bd) b = b with { Badge = ShopBrands.CleanBadge(bd) };
        if (Flag(o, "active") is { } on) b = b with { Active = on };
        // Only a new brand gets a slug, made by FreeBrandSlugAsync from the given slug or else the
        // name. An empty result fails before anything is saved. An existing brand keeps its slug,
        // so its address stays the same.
        if (existing == null)
        {
            var slug = await store.FreeBrandSlugAsync(Str(o, "slug") ?? b.Name, ct);
            if (slug.Length == 0) return Answer("failed", "Keine gültige Adresse.");
            // The value SaveBrandAsync returns is used as the new id in both the reply and the
            // undo argument.
            var newId = await store.SaveBrandAsync(b with { Slug = slug }, ct);
            return Answer("applied", $"Marke „{b.Name}“ angelegt ({ShopUrls.Brand(slug)}).",
                new JsonObject { ["id"] = newId, ["slug"] = slug }, Undo("brand.remove", new JsonObject { ["id"] = newId }));
        }
        await store.SaveBrandAsync(b, ct);
        // Counts are reloaded after the save, so the reply shows the brand's current product
        // count.
        var counts = await store.BrandCountsAsync(activeOnly: false, ct);
        // before is non-null here because this path is reached only for an existing brand.
        return Answer("applied", $"Marke „{b.Name}" + "“ geändert.", BrandJson(b, counts.GetValueOrDefault(b.Slug)), Undo("brand.restore", before!));
    }

    public static async Task<JsonNode?> RestoreBrandAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        var b = JsonSerializer.Deserialize(args, ShopJson.Default.Brand) ?? throw new InvalidOperationException("Keine Marke.");
        var store = new ShopStore(ctx.Data);
        // Like product restore, this checks by id and does not recreate a brand that has been
        // deleted.
        if (await store.BrandAsync(b.Id, ct) == null) return Answer("failed", "Die Marke gibt es nicht mehr.");
        await store.SaveBrandAsync(b, ct);
        return Answer("applied", $"Marke „{b.Name}" + "“ wiederhergestellt.");
    }

    public static async Task<JsonNode?> RemoveBrandAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        var o = args as JsonObject ?? [];
        // Removal is by numeric id, the shape a brand.remove undo argument carries. It reports
        // applied without first checking that the brand existed.
        if (!Whole(o["id"], out var id)) return Answer("failed", "id fehlt.");
        await new ShopStore(ctx.Data).DeleteBrandAsync(id, ct);
        return Answer("applied", "Marke entfernt.");
    }

    /// <summary>
    /// ParentId 0 marks a top-level category, as create and update set it.
    /// </summary>
    private static JsonObject CategoryJson(Category c) => new()
    {
        ["id"] = c.Id,
        ["slug"] = c.Slug,
        ["name"] = c.Name,
        ["parentId"] = c.ParentId,
        ["url"] = ShopUrls.Category(c.Slug),
        ["image"] = c.Image,
        ["description"] = c.Description,
        ["tags"] = c.Tags,
    };

    /// <summary>
    /// Returns the categories as a flat list in store order; the parent ids let a caller build the
    /// tree.
    /// </summary>
    public static async Task<JsonNode?> ListCategoriesAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        var all = await new ShopStore(ctx.Data).CategoriesAsync(ct);
        return Answer("applied", $"{all.Count} Kategorien",
            new JsonArray([.. all.Select(c => (JsonNode)CategoryJson(c))]));
    }

    public static async Task<JsonNode?> CreateCategoryAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        var o = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        var name = (Str(o, "name") ?? "").Trim();
        if (name.Length == 0) return Answer("failed", "Eine Kategorie braucht einen Namen.");
        // The slug comes from the given slug or, failing that, the name, both through
        // PluginText.Slugify. An empty result fails before the store is touched.
        var slug = PluginText.Slugify(Str(o, "slug") ?? name);
        if (slug.Length == 0) return Answer("failed", "Keine gültige Adresse.");
        var store = new ShopStore(ctx.Data);
        // An existing slug gives skipped-exists instead of failed, with no change and no undo.
        if (await store.CategoryBySlugAsync(slug, ct) != null)
            return Answer("skipped-exists", $"Die Kategorie „{slug}" + "“ gibt es schon.");
        // 0 means no parent. A given parent slug must already exist, and its id is stored in its
        // place.
        long parent = 0;
        if ((Str(o, "parent") ?? "").Trim() is { Length: > 0 } pslug)
        {
            var p = await store.CategoryBySlugAsync(pslug, ct);
            if (p == null) return Answer("failed", $"Die übergeordnete Kategorie „{pslug}" + "“ gibt es nicht – erst category.create.");
            parent = p.Id;
        }
        // Sort is the current number of categories, which places the new one last: with 5
        // categories it gets Sort 5. Tags are stored as given, without the normalising that
        // product tags get.
        var id = await store.SaveCategoryAsync(new Category
        {
            Slug = slug,
            Name = name,
            ParentId = parent,
            Sort = (await store.CategoriesAsync(ct)).Count,
            Image = ShopPublic.SafeUrl(Str(o, "image")),
            Description = (Str(o, "description") ?? "").Trim(),
            Tags = Str(o, "tags") ?? "",
        }, ct);
        // Undoing a creation removes the category again by its new id.
        return Answer("applied", $"Kategorie „{name}“ angelegt ({ShopUrls.Category(slug)}).",
            new JsonObject { ["id"] = id, ["slug"] = slug },
            Undo("category.remove", new JsonObject { ["id"] = id }));
    }

    public static async Task<JsonNode?> UpdateCategoryAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        var o = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        var store = new ShopStore(ctx.Data);
        // Categories are found only by slug. The slug is also never changed here, so the address
        // stays the same.
        var key = (Str(o, "category") ?? Str(o, "slug") ?? "").Trim();
        var c = await store.CategoryBySlugAsync(key, ct);
        if (c == null) return Answer("failed", $"Die Kategorie „{key}“ gibt es nicht.");
        var before = JsonSerializer.SerializeToNode(c, ShopJson.Default.Category);
        var n = c;
        if (Str(o, "name") is { } name && name.Trim().Length > 0) n = n with { Name = name.Trim() };
        if (o.ContainsKey("image")) n = n with { Image = ShopPublic.SafeUrl(Str(o, "image")) };
        if (Str(o, "description") is { } d) n = n with { Description = d.Trim() };
        if (Str(o, "tags") is { } tags) n = n with { Tags = tags };
        // An empty parent moves the category to the top level. A non-empty one must exist, or the
        // update fails before saving.
        if (Str(o, "parent") is { } parentKey)
        {
            if (parentKey.Trim().Length == 0) n = n with { ParentId = 0 };
            else if (await store.CategoryBySlugAsync(parentKey.Trim(), ct) is { } p)
            {
                if (ShopCategories.IdsUnder(await store.CategoriesAsync(ct), c.Id).Contains(p.Id))
                    return Answer("failed", "Eine Kategorie kann nicht unter sich selbst oder eine ihrer Unterkategorien gestellt werden.");
                n = n with { ParentId = p.Id };
            }
            else return Answer("failed", $"Die übergeordnete Kategorie „{parentKey.Trim()}" + "“ gibt es nicht – erst category.create.");
        }
        // The whole record is saved, with its slug and Sort unchanged. The undo carries the
        // snapshot taken before the changes.
        await store.SaveCategoryAsync(n, ct);
        return Answer("applied", $"Kategorie „{n.Name}" + "“ geändert.", CategoryJson(n), Undo("category.restore", before!));
    }

    public static async Task<JsonNode?> RestoreCategoryAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        // Saves the deserialized snapshot exactly as it arrived; a JSON null throws.
        var c = JsonSerializer.Deserialize(args, ShopJson.Default.Category) ?? throw new InvalidOperationException("Keine Kategorie.");
        await new ShopStore(ctx.Data).SaveCategoryAsync(c, ct);
        return Answer("applied", $"Kategorie „{c.Name}" + "“ wiederhergestellt.");
    }

    public static async Task<JsonNode?> RemoveCategoryAsync(IPluginContext ctx, JsonNode args, CancellationToken ct)
    {
        var o = args as JsonObject ?? [];
        // Removal is by numeric id, matching the category.remove undo argument, and it reports
        // applied whatever the store found.
        if (!Whole(o["id"], out var id)) return Answer("failed", "id fehlt.");
        await new ShopStore(ctx.Data).DeleteCategoryAsync(id, ct);
        return Answer("applied", "Kategorie entfernt.");
    }

    // ---------------------------------------------------------------- die Übersicht

    public static readonly PluginOperationSpec ProductList = new(
        "product.list", "Produkte finden: id, Adresse, Titel, Preis (Cent, brutto), Kategorie, Schlagwörter, aktiv, Lager.",
        "{\"search\"?: \"text\", \"category\"?: \"kategorie-slug\", \"tag\"?: \"…\", \"includeInactive\"?: false, \"limit\"?: 40}");

    /// <summary>
    /// The template offers product or id, the keys FindProductAsync reads; id is checked first.
    /// </summary>
    public static readonly PluginOperationSpec ProductRead = new(
        "product.read", "Ein Produkt vollständig lesen (Texte, Preise, Bilder, Varianten).",
        "{\"product\": \"slug\"} oder {\"id\": 12}");

    public static readonly PluginOperationSpec ProductCreate = new(
        "product.create",
        "Neues Produkt anlegen. Preis brutto: price_cents (Ganzzahl) oder price (\"19,90\"). Eine neue Kategorie wird mit angelegt. image: url aus der Mediathek. description_html: Absätze, Listen, Überschriften.",
        "{\"title\": \"…\", \"price_cents\": 1990, \"slug\"?, \"summary\"?, \"description_html\"?, \"image\"?: \"/uploads/…\", \"category\"?: \"Kaffee\", \"brand\"?: \"Hersteller\", \"tags\"?: \"A, B\", \"stock\"?: 10, \"tax_percent\"?: 19, \"compare_price\"?: \"24,90\", \"featured\"?: false, \"kind\"?: \"physical|digital\", \"sku\"?, \"publish\"?: true}",
        destructive: true);

    /// <summary>
    /// The template lists the keys UpdateProductAsync reads; stock takes a number or null, as
    /// handled there.
    /// </summary>
    public static readonly PluginOperationSpec ProductUpdate = new(
        "product.update",
        "Ein Produkt ändern; nicht genannte Felder bleiben. active: false nimmt es aus dem Shop (gelöscht wird nie).",
        "{\"product\": \"slug\" oder \"id\": 12, \"title\"?, \"summary\"?, \"description_html\"?, \"price_cents\"?|\"price\"?, \"compare_cents\"?|\"compare_price\"?, \"image\"?, \"gallery\"?: [\"/uploads/…\"], \"category\"?: \"slug\", \"brand\"?: \"Marke (Name oder slug, \\\"\\\" = keine)\", \"tags\"?, \"pickup_only\"?: true, \"featured\"?, \"stock\"?: 5|null, \"sku\"?, \"tax_percent\"?, \"seo_title\"?, \"seo_description\"?, \"active\"?}",
        destructive: true);

    /// <summary>
    /// The list specs take an empty template; their handlers don't read args.
    /// </summary>
    public static readonly PluginOperationSpec CategoryList = new(
        "category.list", "Alle Shop-Kategorien als Baum (id, slug, Name, Eltern-id, Bild, Text).", "{}");

    public static readonly PluginOperationSpec CategoryCreate = new(
        "category.create", "Neue Kategorie anlegen (parent = slug der übergeordneten, leer = oberste Ebene).",
        "{\"name\": \"…\", \"slug\"?, \"parent\"?: \"slug\", \"image\"?: \"/uploads/…\", \"description\"?: \"kurzer Text\", \"tags\"?: \"…\"}",
        destructive: true);

    public static readonly PluginOperationSpec CategoryUpdate = new(
        "category.update", "Kategorie ändern (Name, Bild, Text, Eltern, Schlagwörter; die Adresse bleibt).",
        "{\"category\": \"slug\", \"name\"?, \"parent\"?: \"slug\"|\"\", \"image\"?, \"description\"?, \"tags\"?}",
        destructive: true);

    public static readonly PluginOperationSpec BrandList = new(
        "brand.list",
        "Alle Marken (Hersteller) des Shops: slug, Name, Kurztext, Logo, Website, aktiv, hervorgehoben, Anzahl Produkte.", "{}");

    public static readonly PluginOperationSpec BrandSave = new(
        "brand.save",
        "Marke anlegen oder ändern (gefunden über brand = slug oder Name; neu, wenn es sie nicht gibt). summary: kurzer Text für Galerie und Listen; details_html: ausführlich, NUR auf der Markenseite; logo/image: url aus der Mediathek. Nicht genannte Felder bleiben.",
        "{\"brand\": \"Transrotor\", \"name\"?, \"summary\"?, \"details_html\"?, \"logo\"?: \"/uploads/…\", \"image\"?, \"website\"?: \"https://…\", \"seo_title\"?, \"seo_description\"?, \"featured\"?: false, \"badge\"?: \"Exklusiv\", \"active\"?: true}",
        destructive: true);

    /// <summary>
    /// Restore and remove specs carry undo: true and an empty template, because their arguments
    /// come from the undo object an earlier change returned.
    /// </summary>
    public static readonly PluginOperationSpec BrandRestore = new(
        "brand.restore", "Stellt eine Marke wieder her (Rückgängig).", "{}", destructive: true, undo: true);

    public static readonly PluginOperationSpec BrandRemove = new(
        "brand.remove", "Entfernt eine eben angelegte Marke (Rückgängig).", "{}", destructive: true, undo: true);

    public static readonly PluginOperationSpec CouponCreate = new(
        "coupon.create",
        "Gutschein anlegen: kind percent (percent 0–100) oder fixed (amount_cents), optional Mindestwert, Kategorie, Ablaufdatum.",
        "{\"code\"?: \"SOMMER10\", \"kind\": \"percent|fixed|shipping\", \"percent\"?: 10, \"amount_cents\"?: 500, \"min_order_cents\"?: 2000, \"category\"?: \"slug\", \"expires\"?: \"2026-12-31\", \"max_uses\"?: 100, \"note\"?}",
        destructive: true);

    public static readonly PluginOperationSpec VariantSet = new(
        "variant.set",
        "Varianten eines Produkts setzen (Größe, Farbe …): gleicher Name = aktualisiert, neuer = angelegt; replace schaltet fehlende ab. Bei einer bestehenden Variante ändert sich nur, was angegeben ist (ein weggelassenes Feld bleibt, wie es ist); stock: null = Bestand nicht zählen.",
        "{\"product\": \"slug\", \"variants\": [{\"name\": \"S / Rot\", \"delta_cents\"?: 0, \"stock\"?: 5|null, \"sku\"?, \"image\"?}], \"options\"?: {\"Größe\": [\"S\",\"M\"], \"Farbe\": [\"Rot\"]}, \"replace\"?: false}",
        destructive: true);

    public static readonly PluginOperationSpec AttributeCreate = new(
        "attribute.create", "Neue Produkt-Eigenschaft (für Filter und Tabelle): kind choice|text|number|bool.",
        "{\"name\": \"Farbe\", \"slug\"?, \"kind\": \"choice\", \"options\"?: [\"Rot\",\"Blau\"], \"unit\"?, \"filterable\"?: true, \"category\"?: \"slug\"}",
        destructive: true);

    public static readonly PluginOperationSpec ProductAttributes = new(
        "product.attributes", "Einem Produkt Eigenschaftswerte geben (Eigenschafts-slug → Wert; Auswahl darf eine Liste sein).",
        "{\"product\": \"slug\", \"values\": {\"farbe\": [\"Rot\"], \"gewicht\": 1.5}}",
        destructive: true);

    /// <summary>
    /// The two order specs pass their flags by position rather than by name.
    /// </summary>
    public static readonly PluginOperationSpec OrderList = new(
        "order.list",
        "Bestellungen lesen, neueste zuerst – mit Kundendaten, Adressen und Positionen. number = genau EINE Bestellung über ihre Nummer; sonst filtern: status (awaiting_payment, paid, shipped, completed, cancelled, refunded), since = bestellt ab diesem Tag (yyyy-MM-dd, deutsche Zeit), limit = höchstens so viele (1–100, Standard 25). total = wie viele es mit diesen Filtern insgesamt gibt.",
        "{\"number\"?: \"1042\", \"status\"?: \"paid\", \"since\"?: \"2026-11-01\", \"limit\"?: 25}",
        false, true);

    public static readonly PluginOperationSpec OrderUpdate = new(
        "order.update",
        "Eine Bestellung weiterschalten wie im Admin – nur erlaubte Schritte, sonst kommt der Grund zurück. action: paid (als bezahlt markieren), ship (versendet; tracking = Sendungsnummer, carrier = dhl|dhl-express|dpd|hermes|gls|ups|fedex|post-at|post-ch|custom, notify = Kunden benachrichtigen, Standard true), complete (abschließen), cancel (stornieren; notify = Kunden benachrichtigen, Standard false), note (interne Notiz in den Verlauf, text nötig), tracking (nur Sendungsnummer und Versanddienst speichern, ohne Statuswechsel).",
        "{\"number\": \"1042\", \"action\": \"paid|ship|complete|cancel|note|tracking\", \"tracking\"?: \"00340434161234567890\", \"carrier\"?: \"dhl\", \"notify\"?: false, \"text\"?: \"Per Telefon bestätigt\"}",
        true, true);

    /// <summary>
    /// Its argument is the product snapshot UpdateProductAsync returns under undo.
    /// </summary>
    public static readonly PluginOperationSpec ProductRestore = new(
        "product.restore", "Stellt ein Produkt aus einer Rückgängig-Aufzeichnung wieder her.", "{}",
        destructive: true, undo: true);

    /// <summary>
    /// Its argument is {"id": …}, the only key RemoveProductAsync reads.
    /// </summary>
    public static readonly PluginOperationSpec ProductRemove = new(
        "product.remove", "Entfernt ein eben angelegtes Produkt (Rückgängig).", "{}",
        destructive: true, undo: true);

    public static readonly PluginOperationSpec CategoryRestore = new(
        "category.restore", "Stellt eine Kategorie wieder her (Rückgängig).", "{}",
        destructive: true, undo: true);

    public static readonly PluginOperationSpec CategoryRemove = new(
        "category.remove", "Entfernt eine eben angelegte Kategorie (Rückgängig).", "{}",
        destructive: true, undo: true);
}
