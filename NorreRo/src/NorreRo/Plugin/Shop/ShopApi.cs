/*
 * Maps the shop's HTTP routes onto ShopStore and ShopOps calls. Register binds each route to a
 * handler. Each handler reads the query or JSON body, checks every field with the shared helpers
 * Str, Has, Cents, Flag and CleanSku, and only then writes. Product handlers create a new
 * ShopStore per request and shape every product answer through ProductJson, so list, get and
 * upsert return the same form. The batch stock and price calls handle each line on its own and
 * report ok or failed per line. The order routes turn query and body into an argument object for
 * ShopOps, and FromOp turns ShopOps' status, message and data answer into HTTP codes.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

/// <summary>Die Programmierschnittstelle des Shops (unter /api/plugin/shop/v1/).
/// · PUT  products/{sku}           – ein Artikel, mit seinen Varianten
/// · POST stock    { items […] }   – bis 5000 Zeilen je Aufruf: {"sku":"…","stock":120} oder
///                                    {"sku":"…","add":-1}; stock: null = nicht gezählt
/// · POST prices   { items […] }   – bis 5000 Zeilen: {"sku":"…","price_cents":2490,
///                                    "compare_cents":2990}
/// Bestellungen: GET orders, GET orders/{number}, POST orders/{number}/ship|status.
/// Die Artikelnummer einer Variante ist eindeutig: zwei Artikel mit derselben Nummer weist die
/// Schnittstelle ab.</summary>
internal static class ShopApi
{
    /// <summary>
    /// Upper bound on lines per stock or price call, enforced in Items; a larger array is refused
    /// with 413 before any line is read.
    /// </summary>
    private const int MaxBatch = 5000;
    /// <summary>
    /// Upper bound for limit in ListAsync: Math.Clamp turns limit=9999 into 500 and limit=0 into 1.
    /// </summary>
    private const int MaxPage = 500;

    /// <summary>
    /// Binds every route to its handler once. Write routes carry ApiAccess.Write and all order
    /// routes ApiAccess.Orders; the product and category GET routes set no Access value here.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        b.Api("GET", "products", ListAsync, new() { Summary =
            "Produkte (Seiten): ?updated_since=2026-11-01T00:00:00Z, ?active=true|false, ?page=1, ?limit=100 (höchstens 500)." });
        b.Api("GET", "products/{sku}", GetAsync, new() { Summary =
            "Ein Produkt mit seinen Varianten – per Artikelnummer des Produkts oder einer Variante." });
        b.Api("PUT", "products/{sku}", UpsertAsync, new()
        {
            Access = ApiAccess.Write,
            Summary = "Legt ein Produkt mit dieser Artikelnummer an oder ändert es (nur die gesendeten Felder). Varianten per eigener Artikelnummer.",
            Example = "{ \"title\": \"Espresso Bohne 1 kg\", \"price_cents\": 2490, \"tax_percent\": 7, \"stock\": 120,"
                    + " \"gtin\": \"4012345678901\", \"category\": \"kaffee\", \"brand\": \"Röstwerk\", \"active\": true,"
                    + " \"variants\": [ { \"sku\": \"ESP-1000-M\", \"name\": \"Gemahlen\", \"price_delta_cents\": 0, \"stock\": 40 } ] }",
        });
        b.Api("DELETE", "products/{sku}", DeactivateAsync, new() { Access = ApiAccess.Write,
            Summary = "Schaltet ein Produkt ab (active = false). Gelöscht wird nichts – Bestellungen verweisen darauf." });
        b.Api("POST", "stock", StockAsync, new()
        {
            Access = ApiAccess.Write,
            Summary = "Bestand vieler Artikel in einem Aufruf (bis 5000 Zeilen): absolut (stock), relativ (add) oder ungezählt (stock: null).",
            Example = "{ \"items\": [ { \"sku\": \"ESP-1000\", \"stock\": 120 }, { \"sku\": \"ESP-1000-M\", \"add\": -3 }, { \"sku\": \"GUTSCHEIN\", \"stock\": null } ] }",
        });
        b.Api("POST", "prices", PricesAsync, new()
        {
            Access = ApiAccess.Write,
            Summary = "Preise vieler Artikel in einem Aufruf (brutto, in Cent). Für eine Variante ist es ihr Endpreis.",
            Example = "{ \"items\": [ { \"sku\": \"ESP-1000\", \"price_cents\": 2490, \"compare_cents\": 2990 }, { \"sku\": \"ESP-1000-M\", \"price_cents\": 2590 } ] }",
        });
        b.Api("GET", "categories", CategoriesAsync, new() { Summary =
            "Alle Kategorien (slug, name, parent)." });
        b.Api("PUT", "categories/{slug}", UpsertCategoryAsync, new()
        {
            Access = ApiAccess.Write,
            Summary = "Legt eine Kategorie an oder ändert sie (name, parent, description, sort).",
            Example = "{ \"name\": \"Kaffee\", \"parent\": \"\", \"description\": \"Bohnen und gemahlen\" }",
        });
        b.Api("GET", "orders", OrdersAsync, new() { Access = ApiAccess.Orders, Summary =
            "Bestellungen, neueste zuerst: ?status=paid, ?since=2026-11-01, ?limit=25 (höchstens 100). Mit Kundendaten." });
        b.Api("GET", "orders/{number}", OrderAsync, new() { Access = ApiAccess.Orders, Summary =
            "Eine Bestellung mit Positionen und Adressen." });
        b.Api("POST", "orders/{number}/ship", ShipAsync, new()
        {
            Access = ApiAccess.Orders,
            Summary = "Meldet eine Bestellung als versendet (Sendungsnummer, Versanddienst, Kunde benachrichtigen).",
            Example = "{ \"tracking\": \"00340434161234567890\", \"carrier\": \"dhl\", \"notify\": true }",
        });
        b.Api("POST", "orders/{number}/status", OrderStatusAsync, new()
        {
            Access = ApiAccess.Orders,
            Summary = "Bezahlt, abgeschlossen oder storniert melden, oder eine Notiz: action = paid | complete | cancel | note (mit text). Bei cancel benachrichtigt notify: true den Kunden (Standard: nein).",
            Example = "{ \"action\": \"paid\" }",
        });
    }

    // ---- gemeinsame Formung --------------------------------------------------

    private static PluginResult Fail(int status, string message) =>
        PluginResult.Json(new JsonObject { ["error"] = message }, status);

    /// <summary>
    /// Used wherever a handler needs an object body, so an array or scalar body ends here with 400.
    /// </summary>
    private static PluginResult BadBody() => Fail(400, "Der Body ist kein JSON-Objekt.");

    /// <summary>
    /// Reads a field as trimmed text. A JSON string comes back trimmed, and a number or boolean
    /// becomes its JSON text, so a gtin sent as the number 4012345678901 still yields
    /// "4012345678901". A missing key, null, object or array all give "", so Str alone cannot tell
    /// absent from empty.
    /// </summary>
    private static string Str(JsonObject o, string k) => o[k] switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s.Trim(),
        JsonValue v => v.ToString().Trim(),
        _ => "",
    };

    /// <summary>
    /// True even when the value is JSON null; handlers rely on this to treat {"stock": null} as an
    /// explicit instruction rather than an omitted field.
    /// </summary>
    private static bool Has(JsonObject o, string k) => o.ContainsKey(k);

    /// <summary>
    /// Callers treat a null result as leave unchanged and apply only an actual value, via the is {
    /// } pattern.
    /// </summary>
    private static bool? Flag(JsonObject o, string k) => ShopArgs.Flag(o[k]);

    private static bool Whole(JsonNode? n, out long value) => ShopArgs.Whole(n, out value);

    /// <summary>price/compare in Cent oder als Betrag. null = nicht mit gesendet.</summary>
    private static bool? Cents(JsonObject o, string key, out long cents)
    {
        // The out value stays 0 on every path that does not parse, so callers must check the
        // returned bool? before using it.
        cents = 0;
        // The _cents field wins: if price_cents is present, price is not looked at.
        // {"price_cents": 2490} gives true and 2490, {"price_cents": -5} gives false, and neither
        // key gives null, which lets callers tell not sent from sent but invalid.
        if (o.ContainsKey(key + "_cents"))
            return Whole(o[key + "_cents"], out cents) && cents >= 0;
        return o.ContainsKey(key) ? ShopArgs.Amount(o[key], out cents, allowNegative: false) : null;
    }

    /// <summary>Artikelnummern: getrimmt, höchstens 80 Zeichen; sonst leer.</summary>
    private static string CleanSku(string? s)
    {
        // Null and whitespace-only input become "". Example: "  ESP-1000 " gives "ESP-1000"; an
        // 81-character value gives "", which handlers then report as missing or unknown.
        var v = (s ?? "").Trim();
        return v.Length is > 0 and <= 80 ? v : "";
    }

    /// <summary>
    /// The one JSON shape for a product, shared by list, get and upsert. Variants are emitted in
    /// the order passed in. tax_percent turns TaxBp into percent (1900 gives 19, 700 gives 7).
    /// stock is null whenever counting is off, whatever value is stored in Stock.
    /// </summary>
    private static JsonObject ProductJson(Product p, IReadOnlyList<Variant> variants, ShopConfig cfg) => new()
    {
        ["sku"]    = p.Sku,
        ["gtin"]   = p.Gtin,
        ["slug"]   = p.Slug,
        ["url"]    = ShopUrls.Product(p.Slug),
        ["title"]  = p.Title,
        ["summary"] = p.Summary,
        ["description_html"] = p.DescriptionHtml,
        ["kind"]        = p.Kind,
        ["price_cents"] = p.PriceCents,
        ["compare_cents"] = p.CompareCents,
        ["tax_percent"] = (decimal)p.TaxBp / 100,
        ["currency"]    = cfg.Currency,
        ["active"]      = p.Active,
        ["stock"]       = p.TrackStock ? p.Stock : null,
        ["weight_g"]    = p.WeightGrams,
        ["category"]    = p.Category,
        ["brand"]       = p.Brand,
        ["categories"]  = new JsonArray(p.ExtraCategories.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => (JsonNode)x).ToArray()),
        ["tags"]        = new JsonArray(ShopTags.Split(p.Tags).Select(x => (JsonNode)x).ToArray()),
        ["featured"]    = p.Featured,
        ["image"]       = p.Image,
        ["gallery"]     = JsonNode.Parse(string.IsNullOrWhiteSpace(p.GalleryJson) ? "[]" : p.GalleryJson),
        ["updated"]     = DateTime.SpecifyKind(p.UpdatedUtc, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
        ["variants"]    = new JsonArray(variants.Select(v => (JsonNode)new JsonObject
        {
            // A variant's price_cents is derived, product price plus delta, e.g. 2490 + 100 =
            // 2590, so changing the product price moves every variant's final price. The delta is
            // returned too, so a caller can send back either form.
            ["sku"]               = v.Sku,
            ["gtin"]              = v.Gtin,
            ["name"]              = v.Name,
            ["price_cents"]       = p.PriceCents + v.PriceDeltaCents,
            ["price_delta_cents"] = v.PriceDeltaCents,
            ["stock"]             = v.TrackStock ? v.Stock : null,
            ["active"]            = v.Active,
            ["image"]             = v.Image,
        }).ToArray()),
    };

    // ---- die Schnittstellen ---------------------------------------------------

    /// <summary>Die Produkte: ?updated_since=… holt nur, was sich seitdem geändert hat.
    /// Mitgeliefert sind die Varianten jeder Seite.</summary>
    private static async Task<PluginResult> ListAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        DateTime? since = null;
        // updated_since is parsed with invariant culture and assumed to be UTC when it has no
        // offset, then converted to UTC. An unparsable value fails the whole call with 400 rather
        // than being ignored.
        var raw = ctx.Request.Q("updated_since");
        if (!string.IsNullOrEmpty(raw))
        {
            if (!DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
                return Fail(400, "updated_since muss ein Zeitpunkt sein (2026-11-01T00:00:00Z).");
            since = parsed;
        }
        // The value is lower-cased first, so "TRUE" works. Only true/1 and false/0 set a value;
        // anything else, including an empty value, passes null.
        bool? active = ctx.Request.Q("active").ToLowerInvariant() switch { "true" or "1" => true, "false" or "0" => false, _ => null };
        // A non-numeric, zero or negative page falls back to 1; a missing or non-numeric limit
        // becomes 100.
        int page = int.TryParse(ctx.Request.Q("page"), out var p) && p > 0 ? p : 1;
        int limit = int.TryParse(ctx.Request.Q("limit"), out var l) ? Math.Clamp(l, 1, MaxPage) : 100;

        // The offset is (page - 1) * limit, e.g. page 3 with limit 100 skips 200 rows. total comes
        // back with the items so callers can work out the number of pages.
        var (items, total) = await store.ProductsForApiAsync(since, active, (page - 1) * limit, limit, ct);
        // Variants for the whole page are fetched in one call and grouped by ProductId. A product
        // without variants gets an empty group from the lookup, and each group is sorted by Sort
        // before shaping.
        var variants = (await store.VariantsOfAsync(items.Select(p => p.Id), ct)).ToLookup(v => v.ProductId);

        var cfg = ShopConfig.From(ctx.Settings);
        return PluginResult.Json(new JsonObject
        {
            ["items"] = new JsonArray(items.Select(p => (JsonNode)ProductJson(p, variants[p.Id].OrderBy(v => v.Sort).ToList(), cfg)).ToArray()),
            ["page"]  = page,
            ["limit"] = limit,
            ["total"] = total,
        });
    }

    private static async Task<PluginResult> GetAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        var sku = CleanSku(ctx.Request.R("sku"));
        // The variant part of the tuple is dropped, so when the number belongs to a variant the
        // answer is its whole product.
        var (p, _) = await store.BySkuAsync(sku, ct);
        if (p is null) return Fail(404, $"Keine Artikelnummer „{sku}“.");
        // activeOnly: false, so inactive variants are listed as well, each with its active flag.
        var variants = await store.VariantsAsync(p.Id, activeOnly: false, ct);
        return PluginResult.Json(ProductJson(p, variants, ShopConfig.From(ctx.Settings)));
    }

    private static async Task<PluginResult> DeactivateAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        var sku = CleanSku(ctx.Request.R("sku"));
        // ProductBySkuAsync is used rather than BySkuAsync, so a variant number gives 404 here.
        var p = await store.ProductBySkuAsync(sku, ct);
        if (p is null) return Fail(404, $"Kein Produkt mit der Artikelnummer „{sku}“.");
        // The row is kept and saved with Active false and a new UpdatedUtc; variants are not
        // touched. Calling this again on an inactive product saves it again and still answers
        // active false.
        await store.SaveProductAsync(p with { Active = false, UpdatedUtc = DateTime.UtcNow }, ct);
        return PluginResult.Json(new JsonObject { ["sku"] = sku, ["active"] = false });
    }

    /// <summary>PUT products/{sku}: ein Produkt mit dieser Artikelnummer anlegen oder ändern –
    /// Varianten in variants mitschicken.</summary>
    private static async Task<PluginResult> UpsertAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The body is checked before the number, so a non-object body is always answered with
        // BadBody.
        if (ctx.Request.Json() is not JsonObject o) return BadBody();
        var sku = CleanSku(ctx.Request.R("sku"));
        if (sku.Length == 0) return Fail(400, "Die Artikelnummer fehlt oder ist länger als 80 Zeichen.");
        var store = new ShopStore(ctx.Data);
        var cfg = ShopConfig.From(ctx.Settings);

        // A number that already belongs to a variant cannot become a product (409). Otherwise a
        // missing product starts with the configured default tax and Active true.
        var existing = await store.ProductBySkuAsync(sku, ct);
        if (existing is null && await store.VariantBySkuAsync(sku, ct) is not null)
            return Fail(409, $"„{sku}“ ist die Artikelnummer einer Variante. Varianten werden über ihr Produkt geändert (variants) oder per /stock und /prices.");
        var p = existing ?? new Product { Sku = sku, TaxBp = cfg.DefaultTaxBp, Active = true };

        // Rules for creation only: a title and a valid price are required and a unique slug is
        // chosen. The slug comes from slug if sent, else from title; an empty result or a reserved
        // one falls back to "produkt". If "espresso" is taken, the loop tries "espresso-2", then
        // "espresso-3", always appending to the first base rather than to the last attempt.
        if (existing is null)
        {
            var title = Str(o, "title");
            if (title.Length == 0) return Fail(400, "Ein neues Produkt braucht einen Titel (title).");
            // This only checks that a valid price is present; the value itself is applied below by
            // the general price branch.
            if (Cents(o, "price", out var c0) != true) return Fail(400, "Ein neues Produkt braucht einen Preis (price_cents oder price).");
            var wanted = Str(o, "slug");
            var slug = PluginText.Slugify(wanted.Length > 0 ? wanted : title);
            if (slug.Length == 0 || ShopPublic.ReservedSlugs.Contains(slug)) slug = "produkt";
            var taken = slug; var n = 2;
            while (await store.SlugTakenAsync(slug, 0, ct)) slug = $"{taken}-{n++}";
            p = p with { Slug = slug };
        }
        // For an existing product a sent title must not be empty; leaving title out keeps the old
        // one.
        if (Has(o, "title"))
        {
            if (Str(o, "title").Length == 0) return Fail(400, "title darf nicht leer sein.");
            p = p with { Title = Str(o, "title") };
        }
        if (Has(o, "summary")) p = p with { Summary = Str(o, "summary") };
        // The HTML is passed through the site's sanitiser before it is stored; a JSON null is
        // handed on as null.
        if (Has(o, "description_html")) p = p with { DescriptionHtml = ctx.Site.SanitizeHtml(o["description_html"]?.ToString()) };
        // Cents gives null when neither price_cents nor price was sent, which skips the block;
        // false rejects the whole request before anything is saved.
        if (Cents(o, "price", out var price) is { } priceOk)
        { if (!priceOk) return Fail(400, "price_cents / price ist kein gültiger Preis."); p = p with { PriceCents = price }; }
        if (Cents(o, "compare", out var compare) is { } compareOk)
        { if (!compareOk) return Fail(400, "compare_cents / compare ist kein gültiger Preis."); p = p with { CompareCents = compare }; }
        if (Has(o, "tax_percent"))
        {
            // The value is read as text and the parsed result goes into TaxBp, which ProductJson
            // divides by 100 again.
            if (!Money.TryParsePercent(o["tax_percent"]?.ToString(), out var tax))
                return Fail(400, "tax_percent ist kein Steuersatz (z. B. 19 oder 7).");
            p = p with { TaxBp = tax };
        }
        if (Flag(o, "active") is { } act) p = p with { Active = act };
        if (Flag(o, "featured") is { } featured) p = p with { Featured = featured };
        // stock: null switches counting off and leaves the stored Stock untouched. A whole number
        // ≥ 0 switches counting on and sets it. A negative or non-whole value is a 400.
        if (Has(o, "stock"))
        {
            if (o["stock"] is null) p = p with { TrackStock = false };
            else if (Whole(o["stock"], out var st) && st >= 0) p = p with { TrackStock = true, Stock = st };
            else return Fail(400, "stock muss eine ganze Zahl ≥ 0 oder null (ungezählt) sein.");
        }
        if (Has(o, "gtin")) p = p with { Gtin = Str(o, "gtin") };
        if (Has(o, "weight_g"))
        {
            if (!Whole(o["weight_g"], out var weight) || weight < 0) return Fail(400, "weight_g muss eine ganze Zahl ≥ 0 sein.");
            p = p with { WeightGrams = (int)weight };
        }
        if (Has(o, "kind")) p = p with { Kind = ProductKind.Normalise(Str(o, "kind")) };
        if (Has(o, "image")) p = p with { Image = ShopPublic.SafeUrl(Str(o, "image")) };
        // A gallery value that is not an array is ignored without an error.
        if (o["gallery"] is JsonArray arr) p = p with { GalleryJson = ShopArgs.Gallery(arr) };
        // The array form is joined with ", " so that it goes through the same normalisation as a
        // single comma-separated tags string.
        if (o["tags"] is JsonArray tagArr) p = p with { Tags = ShopTags.Normalise(string.Join(", ", tagArr.Select(x => x?.ToString() ?? ""))) };
        else if (Has(o, "tags")) p = p with { Tags = ShopTags.Normalise(Str(o, "tags")) };

        // Eine Marke kommt per Name oder Adresse: eine bekannte wird übernommen, ein neuer Name
        // wird angelegt, sobald alles geprüft ist. Leer = keine.
        string? newBrandName = null;
        // A known brand is applied at once as its slug, and an empty value clears the brand. A
        // name whose Slugify result is empty is rejected here, before anything is saved.
        if (Has(o, "brand"))
        {
            var wanted = Str(o, "brand");
            if (wanted.Length == 0) p = p with { Brand = "" };
            else if (await store.ResolveBrandAsync(wanted, create: false, ct) is { } existingBrand)
                p = p with { Brand = existingBrand.Slug };
            else if (PluginText.Slugify(wanted).Length > 0) newBrandName = wanted;
            else return Fail(400, $"„{wanted}“ ist kein brauchbarer Markenname.");
        }
        // Die Kategorien: per Name oder Adresse; eine unbekannte ist ein Fehler.
        if (Has(o, "category"))
        {
            var wanted = Str(o, "category");
            if (wanted.Length == 0) p = p with { Category = "" }; else
            {
                // Unknown categories are an error and are not created, unlike brands. The stored
                // value is the slug the resolver returns, so sending the display name stores the
                // slug.
                var cat = await ResolveCategoryAsync(store, wanted, ct);
                if (cat is null) return Fail(400, $"Die Kategorie „{wanted}“ gibt es nicht (erst PUT categories/{{slug}}).");
                p = p with { Category = cat };
            }
        }
        // category is handled first, so the comparison below uses the new main category. Blank
        // entries are skipped, duplicates removed and the main category dropped: with category
        // "kaffee" and categories ["Kaffee","tee","tee"] the stored value is "tee". An empty array
        // clears the extra categories.
        if (o["categories"] is JsonArray extra)
        {
            var resolved = new List<string>();
            foreach (var raw in extra.Select(x => x?.ToString() ?? ""))
            {
                if (raw.Length == 0) continue;
                var cat = await ResolveCategoryAsync(store, raw, ct);
                if (cat is null) return Fail(400, $"Die Kategorie „{raw}“ gibt es nicht.");
                resolved.Add(cat);
            }
            p = p with { ExtraCategories = string.Join(",", resolved.Distinct().Where(s => s != p.Category)) };
        }
        // Inactive variants are loaded too, because variants_replace and the price check below
        // must see every variant of the product.
        var existingVariants = existing is null ? Array.Empty<Variant>() : await store.VariantsAsync(existing.Id, activeOnly: false, ct);
        var replace = Flag(o, "variants_replace") == true;

        // Die Varianten werden erst berechnet und geprüft, dann gespeichert.
        var planned = new List<Variant>();
        if (o["variants"] is JsonArray vs)
        {
            // New variants are appended after the highest existing Sort, e.g. existing sorts 0, 1,
            // 4 give new ones 5, 6 and so on. The counter advances only for variants not found in
            // the store.
            int nextSort = existingVariants.Count == 0 ? 0 : existingVariants.Max(v => v.Sort) + 1;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in vs)
            {
                if (raw is not JsonObject vo) return Fail(400, "variants enthält einen Eintrag, der kein Objekt ist.");
                var vsku = CleanSku(Str(vo, "sku"));
                if (vsku.Length == 0) return Fail(400, "Jede Variante braucht eine Artikelnummer (sku).");
                // The comparison is ordinal, so "esp-1" and "ESP-1" count as different entries.
                if (!seen.Add(vsku)) return Fail(400, $"Die Variante „{vsku}“ steht zweimal in variants.");
                var found = await store.VariantBySkuAsync(vsku, ct);
                // For a new product existing?.Id is null, so any stored variant with this number
                // counts as belonging to another product.
                if (found is not null && found.ProductId != existing?.Id)
                    return Fail(409, $"Die Variante „{vsku}“ gehört zu einem anderen Produkt.");
                // A variant may not reuse the product's own number or any product's number, the
                // reverse of the check near the top of the method.
                if (vsku == sku || await store.ProductBySkuAsync(vsku, ct) is not null)
                    return Fail(409, $"„{vsku}“ ist schon die Artikelnummer eines Produkts.");
                // A found variant is edited as it is and keeps its Id, so saving updates that row;
                // only new ones get Active true and the next Sort.
                var v = found ?? new Variant { Sku = vsku, Active = true, Sort = nextSort++ };
                // A name is required only for a new variant; for an existing one an empty or
                // missing name keeps the old name.
                if (found is null && Str(vo, "name").Length == 0) return Fail(400, $"Die neue Variante „{vsku}“ braucht einen Namen (name).");
                if (Has(vo, "name") && Str(vo, "name").Length > 0) v = v with { Name = Str(vo, "name") };
                // price_delta_cents wins over price, and a delta may be negative. An absolute
                // price becomes a delta against the product price as already changed by this
                // request, e.g. product 2490 and variant price 2590 give a delta of 100.
                if (Has(vo, "price_delta_cents"))
                {
                    if (!Whole(vo["price_delta_cents"], out var pd)) return Fail(400, $"price_delta_cents von „{vsku}“ ist keine ganze Zahl.");
                    v = v with { PriceDeltaCents = pd };
                }
                else if (Cents(vo, "price", out var abs) is { } havePrice)
                {
                    if (!havePrice) return Fail(400, $"Der Preis von „{vsku}“ ist ungültig.");
                    v = v with { PriceDeltaCents = abs - p.PriceCents };
                }
                if (Has(vo, "stock"))
                {
                    if (vo["stock"] is null) v = v with { TrackStock = false };
                    else if (Whole(vo["stock"], out var st) && st >= 0) v = v with { TrackStock = true, Stock = st };
                    else return Fail(400, $"stock von „{vsku}“ muss eine ganze Zahl ≥ 0 oder null sein.");
                }
                if (Flag(vo, "active") is { } va) v = v with { Active = va };
                if (Has(vo, "gtin")) v = v with { Gtin = Str(vo, "gtin") };
                if (Has(vo, "image")) v = v with { Image = ShopPublic.SafeUrl(Str(vo, "image")) };
                // The below-zero check runs only when the final price can change: a new or
                // reactivated variant, a changed delta, a new product or a changed product price.
                // Example: product 2490 with delta -2500 gives -10 and fails.
                var priceEffective = found is null || !found.Active || found.PriceDeltaCents != v.PriceDeltaCents
                    || existing is null || existing.PriceCents != p.PriceCents;
                if (v.Active && priceEffective && p.PriceCents + v.PriceDeltaCents < 0)
                    return Fail(400, $"Der Preis von „{vsku}“ läge unter 0 (price_delta_cents darf höchstens den Produktpreis abziehen).");
                planned.Add(v);
            }
        }
        // Ändert sich der Produktpreis, darf keine aktive Variante, die hier nicht mitgeschickt wird,
        // unter 0 fallen.
        if (existing is not null && p.PriceCents != existing.PriceCents)
        {
            // Variants sent in the request were checked above, so only active unsent ones are
            // checked here. When variants_replace is set and variants was sent, the unsent ones
            // are about to be switched off and are skipped too. The first one whose price plus
            // delta is below 0 aborts the request before any save.
            if (existingVariants.Where(v => v.Active && planned.All(x => x.Id != v.Id) && (!replace || o["variants"] is not JsonArray))
                    .ToList().FirstOrDefault(v => p.PriceCents + v.PriceDeltaCents < 0) is { } down)
                return Fail(400, $"Mit diesem Preis läge die Variante „{(down.Sku.Length > 0 ? down.Sku : down.Name)}“ unter 0 – "
                              + "ihren Preis mitschicken (variants) oder zuerst ändern.");
        }
        // Eine neue Marke wird erst angelegt, wenn alles geprüft ist.
        if (newBrandName is not null)
        {
            // If creation still yields nothing, the request fails; nothing has been saved at this
            // point.
            if (await store.ResolveBrandAsync(newBrandName, create: true, ct) is not { } made)
                return Fail(400, $"„{newBrandName}“ ist kein brauchbarer Markenname.");
            p = p with { Brand = made.Slug };
        }
        // The product is saved first because variants need its id as ProductId; for a new product
        // this call supplies that id.
        var id = await store.SaveProductAsync(p with { UpdatedUtc = DateTime.UtcNow }, ct);
        p = p with { Id = id };

        if (o["variants"] is JsonArray)
        {
            // seen gathers the ids returned by SaveVariantAsync, new ones included, so replace
            // switches off only variants absent from this request; variants that are already
            // inactive are not saved again.
            var seen = new HashSet<long>();
            foreach (var v in planned) seen.Add(await store.SaveVariantAsync(v with { ProductId = id }, ct));
            // variants_replace: aktive Varianten, die nicht mitgeschickt wurden, werden abgeschaltet.
            if (replace)
                foreach (var v in existingVariants.Where(v => !seen.Contains(v.Id) && v.Active))
                    await store.SaveVariantAsync(v with { Active = false }, ct);
        }

        // The answer is read back from the store so it shows what was stored; if that read finds
        // nothing, the product in memory is used. The status is 201 for a new product and 200 for
        // a change.
        var fresh = await store.ProductAsync(id, ct) ?? p;
        var variantsNow = await store.VariantsAsync(id, activeOnly: false, ct);
        return PluginResult.Json(ProductJson(fresh, variantsNow, cfg), existing is null ? 201 : 200);
    }

    /// <summary>GET categories: alle Kategorien mit slug, name, parent, description und sort.</summary>
    private static async Task<PluginResult> CategoriesAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Each parent is looked up in the same loaded list; ParentId 0 or an id not in the list
        // both give "".
        var all = await new ShopStore(ctx.Data).CategoriesAsync(ct);
        return PluginResult.Json(new JsonObject
        {
            ["items"] = new JsonArray(all.Select(c => (JsonNode)new JsonObject
            {
                ["slug"]        = c.Slug,
                ["name"]        = c.Name,
                ["parent"]      = all.FirstOrDefault(x => x.Id == c.ParentId)?.Slug ?? "",
                ["description"] = c.Description,
                ["sort"]        = c.Sort,
            }).ToArray()),
        });
    }

    /// <summary>PUT categories/{slug}: anlegen oder ändern – name, description, parent, sort.</summary>
    private static async Task<PluginResult> UpsertCategoryAsync(IPluginContext ctx, CancellationToken ct)
    {
        if (ctx.Request.Json() is not JsonObject o) return BadBody();
        // The route value is slugified and the cleaned slug is what gets stored and echoed in the
        // answer.
        var slug = PluginText.Slugify(ctx.Request.R("slug"));
        if (slug.Length == 0) return Fail(400, "Die Adresse (slug) der Kategorie fehlt.");
        var store = new ShopStore(ctx.Data);
        var existing = await store.CategoryBySlugAsync(slug, ct);
        var c = existing ?? new Category { Slug = slug };
        if (existing is null && Str(o, "name").Length == 0) return Fail(400, "Eine neue Kategorie braucht einen Namen (name).");
        // For an existing category an empty or missing name keeps the old one.
        if (Str(o, "name").Length > 0) c = c with { Name = Str(o, "name") };
        if (Has(o, "description")) c = c with { Description = Str(o, "description") };
        // A sort value that is not a whole number is ignored without an error.
        if (Has(o, "sort") && Whole(o["sort"], out var sort)) c = c with { Sort = (int)sort };
        if (Has(o, "parent"))
        {
            // An empty parent moves the category to the top level (ParentId 0). A non-empty parent
            // is looked up by slug directly, not through ResolveCategoryAsync, so a display name
            // is rejected.
            var parent = Str(o, "parent");
            if (parent.Length == 0) c = c with { ParentId = 0 };
            else if (await store.CategoryBySlugAsync(parent, ct) is { } up)
            {
                if (existing is not null && ShopCategories.IdsUnder(await store.CategoriesAsync(ct), existing.Id).Contains(up.Id))
                    return Fail(400, "Eine Kategorie kann nicht unter sich selbst oder eine ihrer Unterkategorien gestellt werden.");
                c = c with { ParentId = up.Id };
            }
            else return Fail(400, $"Die übergeordnete Kategorie „{parent}“ gibt es nicht.");
        }
        await store.SaveCategoryAsync(c, ct);
        return PluginResult.Json(new JsonObject { ["slug"] = slug, ["name"] = c.Name }, existing is null ? 201 : 200);
    }

    /// <summary>Eine Kategorie per Adresse oder Name: „kaffee“ wie „Kaffee“. Die Adresse gewinnt,
    /// wenn es beide gibt.</summary>
    private static async Task<string?> ResolveCategoryAsync(ShopStore store, string value, CancellationToken ct)
    {
        // Tries the lower-cased text as a slug first and then its Slugify form, so "Kaffee"
        // matches slug "kaffee" on the first try. Returns null when neither finds a category.
        if (await store.CategoryBySlugAsync(value.ToLowerInvariant(), ct) is { } bySlug) return bySlug.Slug;
        var slugified = PluginText.Slugify(value);
        return slugified.Length > 0 && await store.CategoryBySlugAsync(slugified, ct) is { } byWords ? byWords.Slug : null;
    }

    // ---- Bestand und Preise --------------------------------------------------

    /// <summary>body.items, höchstens <see cref="MaxBatch"/> Zeilen.</summary>
    private static List<JsonNode>? Items(IPluginContext ctx, out PluginResult error)
    {
        // On success error stays null; callers test the returned list for null before reading
        // error.
        error = null;
        if (ctx.Request.Json() is not JsonObject o || o["items"] is not JsonArray arr)
        { error = Fail(400, "Erwartet wird { \"items\": [ … ] }."); return null; }
        // The size check covers the whole array, so 5001 lines are refused entirely with 413, not
        // processed up to the limit.
        if (arr.Count > MaxBatch) { error = Fail(413, $"Höchstens {MaxBatch} Zeilen pro Aufruf."); return null; }
        return arr.ToList();
    }

    /// <summary>
    /// Answer for a batch line that is not an object; its sku is empty because none can be read.
    /// </summary>
    private static JsonObject NoObject() => new() { ["sku"] = "", ["ok"] = false, ["error"] = "die Zeile ist kein Objekt" };

    /// <summary>POST stock. Eine Zeile trägt stock (absolut) oder add (relativ).
    /// {"sku":"ESP-1000","stock":120} · {"sku":"ESP-1000-M","add":-1} · {"sku":"GUTSCHEIN","stock":null}</summary>
    private static async Task<PluginResult> StockAsync(IPluginContext ctx, CancellationToken ct)
    {
        var lines = Items(ctx, out var error);
        // Items sets error whenever it returns null, which is why the null-forgiving return is
        // used.
        if (lines is null) return error!;
        var store = new ShopStore(ctx.Data);
        var results = new JsonArray();
        int ok = 0, failed = 0;

        // Lines are handled in input order and each store call takes effect at once; a bad line is
        // reported and skipped, and earlier lines are not undone.
        foreach (var raw in lines)
        {
            if (raw is not JsonObject line) { results.Add(NoObject()); failed++; continue; }
            var sku = CleanSku(Str(line, "sku"));
            var answer = new JsonObject { ["sku"] = sku };
            var (p, v) = await store.BySkuAsync(sku, ct);
            string? why = null;
            // If a line carries both add and stock, add is used and stock is ignored.
            if (p is null) why = "unbekannte Artikelnummer";
            else if (line.ContainsKey("add"))
            {
                // AddStockAsync gives the new stock or null. On null the reason is picked here:
                // counting is off for the variant addressed, or for the product when no variant
                // was addressed; otherwise the message says the stock would fall below 0.
                if (!Whole(line["add"], out var add)) why = "add muss eine ganze Zahl sein";
                else if (await store.AddStockAsync(p, v, add, ct) is { } now) answer["stock"] = now;
                else why = v is { TrackStock: false } || v is null && !p.TrackStock
                    ? "der Bestand wird nicht gezählt (erst stock setzen)"
                    : "der Bestand würde unter 0 fallen";
            }
            else if (line.ContainsKey("stock"))
            {
                // stock: null passes null to SetStockAsync and answers stock null; a whole number
                // ≥ 0 is set as the absolute stock.
                if (line["stock"] is null) { await store.SetStockAsync(p, v, null, ct); answer["stock"] = null; }
                else if (Whole(line["stock"], out var stock) && stock >= 0)
                { await store.SetStockAsync(p, v, stock, ct); answer["stock"] = stock; }
                else why = "stock muss eine ganze Zahl ≥ 0 oder null sein";
            }
            else why = "weder stock noch add";

            answer["ok"] = why is null;
            if (why is null) ok++; else { answer["error"] = why; failed++; }
            results.Add(answer);
        }
        // The answer is 200 even when every line failed; callers must read ok, failed and each
        // line's error.
        return PluginResult.Json(new JsonObject { ["ok"] = ok, ["failed"] = failed, ["items"] = results });
    }

    /// <summary>POST prices. Eine Variante bekommt ihren Endpreis; daraus wird price_delta_cents
    /// aus dem Preis des Produkts.</summary>
    private static async Task<PluginResult> PricesAsync(IPluginContext ctx, CancellationToken ct)
    {
        var lines = Items(ctx, out var error);
        if (lines is null) return error!;
        var store = new ShopStore(ctx.Data);
        // answers is indexed like the input, so the response keeps line order even though products
        // and variants are written in two separate passes.
        var answers = new JsonObject[lines.Count];

        var jobs = new List<PriceLine>();
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i] is not JsonObject line) { answers[i] = NoObject(); continue; }
            var sku = CleanSku(Str(line, "sku"));
            answers[i] = new JsonObject { ["sku"] = sku };
            var (p, v) = await store.BySkuAsync(sku, ct);
            // Both are read before the checks: false means sent but invalid, null means not sent.
            var newPrice = Cents(line, "price", out var priceCents);
            var newCompare = Cents(line, "compare", out var compareCents);
            string? why = null;
            // Checks run in this order, so an unknown number is reported before an invalid price.
            // A compare price is refused on a variant line because only the product stores one.
            if (p is null) why = "unbekannte Artikelnummer";
            else if (newPrice == false || newCompare == false) why = "kein gültiger Preis";
            else if (newPrice is null && newCompare is null) why = "weder price_cents noch compare_cents";
            else if (v is not null && newCompare is not null) why = "ein Streichpreis gilt für das Produkt, nicht für eine Variante";
            if (why is not null) { Fail2(answers[i], why); continue; }
            // p is not null here because an unknown number sets why and continues; price and
            // compare are kept only when they were sent and valid.
            jobs.Add(new(i, p!, v, newPrice == true ? priceCents : null, newCompare == true ? compareCents : null));
        }

        // Erst die Produktpreise, dann die Varianten: der Endpreis einer Variante rechnet mit dem
        // neuen Produktpreis.
        var pricedHere = jobs.Where(v => v.Variant is not null).Select(x => x.Variant!.Id).ToHashSet();
        // Each product line reads the product again, so several lines for the same product apply
        // in order and a later one sees the earlier price.
        foreach (var (index, product, variant, price, compareRaw) in jobs.Where(v => v.Variant is null))
        {
            var now = await store.ProductAsync(product.Id, ct) ?? product;
            // A line with only a compare price keeps the current price, so the variant check below
            // is skipped for it.
            var newPrice = price ?? now.PriceCents;
            // Ein neuer Produktpreis darf keine Variante unter 0 drücken – außer einer, die in
            // diesem Aufruf selbst einen Preis bekommt.
            Variant? low = newPrice != now.PriceCents
                ? await ShopArgs.BelowZeroAsync(store, now.Id, newPrice, ct, pricedHere)
                : null;
            // A refused product price marks only this line as failed, naming the variant by
            // number, or by name when it has none; the other lines go on.
            if (low is not null)
            {
                Fail2(answers[index], $"die Variante „{(low.Sku.Length > 0 ? low.Sku : low.Name)}“ "
                                    + $"läge damit unter 0");
                continue;
            }
            // The nullable values are passed through, so a price-only line sends no compare price
            // and a compare-only line sends no price; the answer then shows the resulting pair.
            await store.SetPriceAsync(now.Id, price, compareRaw, ct);
            answers[index]["price_cents"] = newPrice;
            answers[index]["compare_cents"] = compareRaw ?? now.CompareCents;
            answers[index]["ok"] = true;
        }
        // Variant lines run after every product line and read the product again, so the delta is
        // computed against the final product price: product now 2590 and line price 2490 store a
        // delta of -100. price is never null here, because a variant line without a valid price
        // was rejected above.
        foreach (var (index, product, variant, price, _) in jobs.Where(v => v.Variant is not null))
        {
            var now = await store.ProductAsync(product.Id, ct) ?? product;
            await store.SetVariantDeltaAsync(variant!, price!.Value - now.PriceCents, ct);
            answers[index]["price_cents"] = price.Value;
            answers[index]["ok"] = true;
        }

        // Lines that never got ok true, such as non-objects or failed checks, count as failed.
        int ok = answers.Count(a => a["ok"]?.GetValue<bool>() == true);
        return PluginResult.Json(new JsonObject { ["ok"] = ok, ["failed"] = answers.Length - ok, ["items"] = new JsonArray(answers.Select(a => (JsonNode)a).ToArray()) });
    }

    // ---- Bestellungen --------------------------------------------------------

    /// <summary>Den Ausgang von ShopOps in die HTTP-Sprache übersetzen: eine unbekannte Bestellung
    /// bekommt 404, jeder andere Fehler failStatus – der Text ist bei beidem der von ShopOps.</summary>
    private static PluginResult FromOp(JsonNode? answer, int failStatus = 400)
    {
        // A missing answer or a missing status counts as failed. The 404 choice rests on the
        // message prefix "Keine Bestellung", so changing that text in ShopOps changes the status
        // code.
        var status = (answer?["status"]?.ToString()) ?? "failed";
        var message = answer?["message"]?.ToString() ?? "";
        // On success the data object is deep-cloned into a node with no parent, separate from
        // ShopOps' answer; without data the caller still gets ok and the message.
        return status == "failed"
            ? Fail(message.StartsWith("Keine Bestellung", StringComparison.Ordinal) ? 404 : failStatus, message)
            : PluginResult.Json(answer?["data"]?.DeepClone() as JsonObject ?? new JsonObject { ["ok"] = true, ["message"] = message });
    }

    /// <summary>GET /api/plugin/shop/v1/orders – die Bestellungen, neueste zuerst.
    /// ?status=…, ?since=YYYY-MM-DD, ?limit= (höchstens 100).</summary>
    private static async Task<PluginResult> OrdersAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Only non-empty query values are passed on. limit goes as a number when it parses and as
        // its raw text otherwise, and any range handling is left to ShopOps.
        var filter = new JsonObject();
        foreach (var (key, value) in new[] { ("status", ctx.Request.Q("status")), ("since", ctx.Request.Q("since")),
                                             ("limit", ctx.Request.Q("limit")) })
            if (!string.IsNullOrEmpty(value)) filter[key] = key == "limit" && int.TryParse(value, out var n) ? (JsonNode)n : value;
        return FromOp(await ShopOps.ListOrdersAsync(ctx, filter, ct));
    }

    /// <summary>GET /api/plugin/shop/v1/orders/{number} – die eine Bestellung; unbekannt: 404.</summary>
    private static async Task<PluginResult> OrderAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Reuses the list call with a number filter and takes the first order. A failed call goes
        // through FromOp, so its message decides between 404 and 400, and an empty result is
        // answered with 404 here.
        var answer = await ShopOps.ListOrdersAsync(ctx, new JsonObject { ["number"] = ctx.Request.R("number") }, ct);
        if (answer?["status"]?.ToString() == "failed") return FromOp(answer);
        return answer?["data"]?["orders"] is JsonArray { Count: > 0 } a ? PluginResult.Json(a[0]!.DeepClone()) : Fail(404, "Keine Bestellung.");
    }

    /// <summary>POST /api/plugin/shop/v1/orders/{number}/ship – als versendet melden: {"tracking":"…","carrier":"dhl",
    /// "notify":true} (notify entfällt ⇒ ja).</summary>
    private static async Task<PluginResult> ShipAsync(IPluginContext ctx, CancellationToken ct)
    {
        // A missing or non-object body is treated as empty, so a bare POST marks the order shipped
        // with empty tracking and carrier and notifies the customer, since notify defaults to true
        // here.
        var o = ctx.Request.Json() as JsonObject ?? new JsonObject();
        var args = new JsonObject
        {
            ["number"] = ctx.Request.R("number"), ["action"] = "ship",
            ["tracking"] = Str(o, "tracking"), ["carrier"] = Str(o, "carrier"),
            ["notify"] = Flag(o, "notify") ?? true,
            ["by"] = "api:" + ctx.Request.ApiCaller,
        };
        // Failures other than an unknown order become 409, an unknown order 404.
        return FromOp(await ShopOps.UpdateOrderAsync(ctx, args, ct), 409);
    }

    /// <summary>POST /api/plugin/shop/v1/orders/{number}/status – action paid|complete|cancel|note: ein Status-Schritt,
    /// eine Notiz ({"text":"…"}) oder – bei cancel – {"notify":true}, wenn der Kunde die Absage bekommen soll (Vorgabe: nichts).</summary>
    private static async Task<PluginResult> OrderStatusAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Unlike ship, this needs an object body because action is mandatory; action is
        // lower-cased first, so "PAID" is accepted.
        if (ctx.Request.Json() is not JsonObject o) return BadBody();
        var action = Str(o, "action").ToLowerInvariant();
        if (action is not ("paid" or "complete" or "cancel" or "note"))
            return Fail(400, "action muss paid, complete, cancel oder note sein (Versand: …/ship).");
        if (action == "note" && Str(o, "text").Length == 0) return Fail(400, "Eine Notiz braucht einen Text (text).");
        // text is passed for every action but is required only for note, which was checked just
        // above.
        var args = new JsonObject { ["number"] = ctx.Request.R("number"), ["action"] = action,
                                    ["text"] = Str(o, "text"),
                                    ["notify"] = Flag(o, "notify") ?? false, ["by"] = "api:" + ctx.Request.ApiCaller };
        // notify defaults to false here, the opposite of ship, so a cancel without notify tells
        // the customer nothing.
        return FromOp(await ShopOps.UpdateOrderAsync(ctx, args, ct), 409);
    }

    // Markiert eine Zeile des Batches als fehlgeschlagen.
    internal static void Fail2(JsonObject answer, string why)
    {
        // Used by PricesAsync; the answer keeps its sku, and ok false makes the final count treat
        // the line as failed.
        answer["ok"] = false;
        answer["error"] = why;
    }

    /// <summary>
    /// Index points back into answers so the two write passes fill in the answer of the original
    /// line.
    /// </summary>
    private sealed record PriceLine(int Index, Product Product, Variant? Variant, long? Price, long? Compare);
}
