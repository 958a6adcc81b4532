/*
 * Maps every shop table to typed records and back, on the NorreRo plugin data API. Declare
 * describes the tables once, and each section below pairs a static row reader such as ProductOf or
 * OrderOf with queries and writes that reach their table through T by name. Storefront reads pass
 * through LocalizeAsync, which loads the active locale's translations once per instance into
 * _translations and paints them over products and categories; an instance built without a locale
 * skips that step entirely. Deletes clear dependent rows before the owning row. Counters for
 * stock, coupon use, downloads and numbering change through IncrementAsync or NextNumberAsync
 * rather than a read followed by a write, and every stamp written here comes from DateTime.UtcNow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NorreRo.Plugin;

namespace NorreRo.Plugin.Shop;

/// <summary>All data access for the shop, on the NorreRo plugin data API.</summary>
sealed class ShopStore
{
    /// <summary>
    /// The one data API instance every read and write in this class goes through, by way of T.
    /// </summary>
    private readonly IPluginData _data;

    /// <summary>The active locale, or null for the domain's own language. A locale paints
    /// its own translation over each row it finds, and keeps the original everywhere else.</summary>
    private readonly string? _locale;

    /// <summary>Translated texts keyed by kind and id, built once per request. Empty when
    /// no locale is active, which makes every read here a plain pass-through.</summary>
    private Dictionary<(string kind, long refId), Translation>? _translations;

    /// <summary>
    /// Admin instances come from here: _locale stays null, so every LocalizeAsync overload hands
    /// its input back unchanged and TranslationsAsync never queries the translations table.
    /// </summary>
    public ShopStore(IPluginData data) => _data = data;

    /// <summary>Public reads: the active locale decides which texts the shopper sees.
    /// The admin uses the constructor without a locale, because the back office always
    /// works in the domain's own language.</summary>
    public ShopStore(IPluginData data, string? locale)
    {
        _data = data;
        // A blank or whitespace-only locale is stored as null, so "" and " " behave exactly like
        // no locale, and the null checks in LocalizeAsync and TranslationsAsync are the only test
        // needed.
        _locale = string.IsNullOrWhiteSpace(locale) ? null : locale;
    }

    /// <summary>Public reads: the same store, but with the active locale from the
    /// request context attached, so every list and detail comes back translated.</summary>
    public static ShopStore Public(IPluginContext ctx) => new(ctx.Data, ctx.Locale);

    /// <summary>
    /// Exposes the same IPluginData instance that was handed to the constructor.
    /// </summary>
    public IPluginData Data => _data;

    /// <summary>
    /// Looks the table up by name on every call. The name must be one that Declare registers, for
    /// example "products" or "carts".
    /// </summary>
    private IDataTable T(string name) => _data.Table(name);

    // ------------------------------------------------------ schema

    /// <summary>
    /// Your plugin's database, declared once. NorreRo creates and migrates these tables
    /// itself. Your code talks to the tables through names only.
    /// </summary>
    public static void Declare(IDataBuilder d)
    {
        // The catalogue's main rows. Money columns hold minor units, so a price_cents of 1999 is
        // 19.99, and tax_bp holds basis points, so 700 is 7.00 %. Values fills every column listed
        // here except created, which SaveProductAsync sets only on insert. The unique slug index
        // backs ProductBySlugAsync, and SlugTakenAsync checks against it before a save.
        d.Table("products", t => t
            .Text("slug", true, false, "")
            .Text("title", true, false, "")
            .Text("summary", false, false, null)
            .Text("description", false, false, null)   // HTML
            .Text("image", false, false, null)
            .Json("gallery", false, "[]")              // JSON array of storage names
            .Text("kind", false, false, "physical")
            .Int("price_cents", false, "0")            // gross price in minor units
            .Int("tax_bp", false, "1900")              // VAT in basis points, 19.00 %
            .Text("sku", false, false, null)
            .Bool("track_stock", false, "0")
            .Int("stock", false, "0")
            .Int("weight_g", false, "0")
            .Text("category", false, false, null)
            .Int("max_per_order", false, "0")          // 0 = no limit
            .Bool("active", false, "1")
            .Int("sort", false, "0")
            .Timestamp("created", false)
            .Timestamp("updated", false)
            .Text("tags", false, false, null)          // free labels, comma separated
            .Bool("featured", false, "0")              // highlighted on the storefront
            .Int("compare_cents", false, "0")          // former price, struck through
            .Json("var_options", false, "[]")          // shopper choices, JSON array
            .Text("seo_title", false, false, null)     // own search title, falls back to the title
            .Text("seo_description", false, false, null) // own search text, falls back to the summary
            .Text("cats_extra", false, false, null)    // further categories, comma separated
            .Text("gtin", false, false, null)          // GTIN/EAN
            .Bool("pickup_only", false, "0")           // order only for self-collection
            .Text("brand", false, false, "")           // slug of a row in brands, blank for none
            .Text("image_focus", false, false, "")     // focus point of the image, blank to centre it
            .UniqueIndex("slug")
            .Index("active", "sort")
            .Index("category")                         // the storefront filters by it
            .Index("sku")                              // scanners and ERP sync look up by the code
            .Index("brand"));                          // the storefront filters the range by maker

        // Choices within a product. A variant's price is the product price plus price_delta, so a
        // product at 2000 with a delta of 250 sells the variant at 2250. When a variant tracks
        // stock, TakeStockAsync and ReturnStockAsync move its own counter instead of the
        // product's. The table has no updated column, so changes to a variant stamp the owning
        // product through TouchProductAsync instead.
        d.Table("variants", t => t
            .Int("product_id", true, "0")
            .Text("name", true, false, "")
            .Text("sku", false, false, null)
            .Int("price_delta", false, "0")            // added to the product price
            .Bool("track_stock", false, "0")
            .Int("stock", false, "0")
            .Bool("active", false, "1")
            .Int("sort", false, "0")
            .Text("image", false, false, null)
            .Text("gtin", false, false, null)
            .Index("product_id")
            .Index("sku"));

        // Downloadable files that belong to a product. The downloads table refers to these rows by
        // file_id, and DeleteProductAsync removes them together with their product.
        d.Table("product_files", t => t
            .Int("product_id", true, "0")
            .Text("file_name", true, false, "")        // name shown and sent to customers
            .Text("storage_name", true, false, "")     // where the bytes live
            .Int("size", false, "0")
            .Int("sort", false, "0")
            .Index("product_id"));

        // A tree of categories linked by parent_id. SaveCategoryAsync refuses parents that would
        // create a cycle, and DeleteCategoryAsync moves children, products and coupons one level
        // up before it removes a row. Products point at a category by slug, not by id.
        d.Table("categories", t => t
            .Text("slug", true, false, "")
            .Text("name", true, false, "")
            .Int("sort", false, "0")
            // Sub-categories. Top level rows carry 0.
            .Int("parent_id", false, "0")
            // A picture chosen in the media library, kept as its storage name.
            .Text("image", false, false, "")
            .Text("description", false, false, "")
            .Text("tags", false, false, "")
            // Optional rule that collects a category automatically, see ShopCollectionRule.
            // Blank for a hand-picked one.
            .Text("rule", false, false, "")
            .UniqueIndex("slug"));

        // Makers. A product may carry one of these or nothing; deleting one sets its
        // products back to blank.
        d.Table("brands", t => t
            .Text("slug", true, false, "")
            .Text("name", true, false, "")
            .Text("logo", false, false, null)          // logo in the media library, storage name
            .Text("image", false, false, null)         // optional hero image for the brand page
            .Text("summary", false, false, null)
            .Text("details", false, false, null)       // longer story, HTML, shown on the page
            .Text("website", false, false, null)
            .Text("seo_title", false, false, null)     // search and share titles, fall back to the name
            .Text("seo_description", false, false, null)
            .Bool("featured", false, "0")
            .Bool("active", false, "1")
            .Int("sort", false, "0")
            .Timestamp("updated", false)
            // One short line shown above the name on the storefront.
            .Text("badge", false, false, "")
            .UniqueIndex("slug"));

        // Withdrawal and return requests. The row points to the order and keeps the names
        // of the items in case the product is later changed or deleted. The admin sets the
        // status, the member reads it.
        d.Table("withdrawals", t => t
            .Int("order_id", false, "0")
            .Text("order_number", false, false, null)
            .Int("member_id", false, "0")              // only set when the shopper was signed in
            .Text("name", false, false, null)
            .Text("email", false, false, null)
            .Json("items", false, "[]")                // JSON list of the returned items
            .Text("items_text", false, false, null)    // same list as one readable line for the list
            .Text("what", false, false, null)          // resolution asked for
            .Text("message", false, false, null)
            .Text("status", false, false, "received")
            .Text("note", false, false, null)          // internal note for the admin, not shown to the member
            .Timestamp("created", false)
            .Timestamp("updated", false)
            .Index("status")
            .Index("order_id")
            .Index("member_id"));

        // The shop's own attribute catalogue, scoped by category.
        d.Table("attributes", t => t
            .Text("slug", true, false, "")
            .Text("name", true, false, "")
            .Text("kind", false, false, "choice")      // "measure" or "choice"
            .Text("options", false, false, null)       // choices, one per line
            .Text("unit", false, false, null)          // shown after a measured value
            .Bool("filterable", false, "1")
            .Text("category", false, false, null)      // blank for all, else a category slug
            .Int("sort", false, "0")
            .UniqueIndex("slug"));

        // The values a given product carries. Several values per attribute are allowed.
        d.Table("product_attrs", t => t
            .Int("product_id", true, "0")
            .Int("attr_id", true, "0")
            .Text("value", false, false, "")
            .Index("product_id")
            .Index("attr_id"));

        // One row per cart cookie. items holds short keys that LinesJson writes and CartOf reads
        // back. Every SaveCartAsync pushes expires thirty days ahead, and reads through CartAsync
        // ignore rows whose expires lies in the past. The unique token index is the reason
        // SaveCartAsync looks the row up before it decides between insert and update.
        d.Table("carts", t => t
            .Text("token", true, false, "")            // the cart cookie, for guests too
            .Int("member_id", false, "0")              // set as soon as the shopper signs in
            .Json("items", false, "[]")                // JSON list of product, variant and quantity
            .Timestamp("updated", false)
            .Timestamp("expires", false)
            // The code of the coupon the shopper typed, blank when none.
            .Text("coupon", false, false, null)
            // The shopper's address for the cart reminder, empty until asked for.
            .Text("email", false, false, null)
            .Bool("remind", false, "0")
            // When the reminder mail went out. Empty until it did, so one cart never
            // gets two reminders.
            .Timestamp("reminded", false)
            // Secret that turns a reminder mail into a restorable cart link.
            .Text("restore_key", false, false, null)
            .UniqueIndex("token")
            .Index("expires")
            .Index("restore_key"));

        // Old slugs that must keep resolving after a product gets a new one, so links
        // already in the outside world do not go dead.
        d.Table("slug_redirects", t => t
            .Text("old_slug", true, false, "")
            .Int("product_id", true, "0")
            .UniqueIndex("old_slug")
            .Index("product_id"));

        // The same product or category with its texts in other languages. Kept in a
        // table of its own rather than columns per language, because languages come and
        // go and a new one must not need a migration.
        d.Table("translations", t => t
            .Text("kind", true, false, "product")
            .Int("ref_id", true, "0")
            .Text("locale", true, false, "")
            .Text("title", false, false, null)
            .Text("summary", false, false, null)
            .Text("description", false, false, null)
            .Text("seo_title", false, false, null)
            .Text("seo_description", false, false, null)
            .UniqueIndex("kind", "ref_id", "locale"));

        // Discount codes.
        d.Table("coupons", t => t
            .Text("code", true, false, "")
            .Text("kind", true, false, "percent")
            .Int("value", false, "0")
            .Int("min_order", false, "0")              // cents on the undiscounted lines
            .Int("max_uses", false, "0")               // 0 means unlimited
            .Int("used", false, "0")
            .Bool("per_customer", false, "0")
            .Timestamp("starts", false)
            .Timestamp("expires", false)
            .Text("category", false, false, null)      // empty for all, else a category slug
            .Bool("active", false, "1")
            .Text("note", false, false, null)
            .Timestamp("created", false)
            .UniqueIndex("code"));

        // Orders. Lines carry a product snapshot (title, price, rate at the time), so later
        // product edits never rewrite the past.
        d.Table("orders", t => t
            .Text("number", true, false, "")
            .Text("status", true, false, "awaiting_payment")
            .Text("cancel_reason", false, false, null)
            .Int("member_id", false, "0")              // 0 for guest checkout
            .Text("email", false, false, null)
            .Text("name", false, false, null)
            .Text("phone", false, false, null)
            .Json("billing", false, "{}")              // Address as JSON
            .Json("shipping", false, "{}")
            .Text("shipping_method", false, false, null)
            .Int("subtotal", false, "0")
            .Int("shipping_cents", false, "0")
            .Int("tax", false, "0")                    // total tax
            .Int("total", false, "0")                  // gross final, cents
            .Int("refunded", false, "0")               // cents already refunded
            .Text("currency", false, false, "EUR")
            .Text("payment_provider", false, false, null)
            .Text("payment_ref", false, false, null)
            .Text("payment_intent", false, false, null)
            .Timestamp("paid", false)
            .Text("access_token", false, false, null)  // lets a guest open their own order without logging in
            .Text("terms_version", false, false, null) // version of the terms in force at the order
            .Timestamp("terms_accepted", false)
            .Bool("waiver", false, "0")
            .Text("note", false, false, null)          // internal note for support
            .Text("tracking", false, false, null)      // carrier number
            .Text("carrier", false, false, null)
            .Text("invoice_number", false, false, null)
            .Text("locale", false, false, "de")        // language of mails and invoice
            .Bool("small_business", false, "0")
            .Timestamp("reserved_until", false)        // stock hold for unfinished payments
            .Timestamp("created", false)
            .Timestamp("updated", false)
            .Int("discount", false, "0")
            .Text("coupon_code", false, false, null)
            .Text("tax_note", false, false, null)
            // -1 means unknown, derive from the items.
            .Int("shipping_tax_bp", false, "-1")
            .UniqueIndex("number")
            .Index("status")
            .Index("member_id")
            .Index("email")
            .Index("payment_ref")
            .Index("payment_intent")
            .Index("created"));

        // Snapshot lines of an order. unit, tax, line and discount are frozen amounts in minor
        // units, so reports and invoices read these columns rather than the current product.
        // product_id is left 0 on lines that have no product, and TopSellersAsync skips such
        // lines.
        d.Table("order_items", t => t
            .Int("order_id", true, "0")
            .Int("product_id", false, "0")
            .Int("variant_id", false, "0")             // 0 = none
            .Text("title", false, false, null)
            .Text("variant_title", false, false, null)
            .Text("sku", false, false, null)
            .Text("kind", false, false, "physical")
            .Int("qty", false, "1")
            .Int("unit", false, "0")
            .Int("tax_bp", false, "0")
            .Int("tax", false, "0")
            .Int("line", false, "0")                   // gross line total
            .Int("discount", false, "0")               // coupon share of the line, gross
            .Index("order_id"));

        // The order history. AddEventAsync caps text at 2000 characters, and EventsAsync reads the
        // rows back oldest first.
        d.Table("order_events", t => t
            .Int("order_id", true, "0")
            .Text("kind", true, false, "note")
            .Text("text", false, false, null)
            .Json("data", false, null)
            .Text("actor", false, false, null)         // admin name or "system", shown in the order history
            .Timestamp("created", false)
            .Index("order_id"));

        // Provider transactions, so a refund knows which reference to hit.
        d.Table("payments", t => t
            .Int("order_id", true, "0")
            .Text("provider", false, false, null)
            .Text("ref", false, false, null)           // checkout session or payment intent
            .Int("amount", false, "0")
            .Text("currency", false, false, null)
            .Text("status", false, false, null)
            .Timestamp("created", false)
            .Index("order_id")
            .Index("ref"));

        // Webhook de-duplication. Providers retry the same event.
        d.Table("webhook_events", t => t
            .Text("event_id", true, false, "")
            .Text("provider", false, false, null)
            .Timestamp("received", false)
            .UniqueIndex("event_id"));

        // Saved addresses of signed-in members. SaveAddressAsync keeps at most one row per member
        // flagged is_default, and every read or delete also filters by member_id.
        d.Table("addresses", t => t
            .Int("member_id", true, "0")
            .Text("label", false, false, null)
            .Text("name", false, false, null)
            .Text("line1", false, false, null)
            .Text("line2", false, false, null)
            .Text("zip", false, false, null)
            .Text("city", false, false, null)
            .Text("country", false, false, "DE")
            .Text("phone", false, false, null)
            .Bool("is_default", false, "0")
            .Index("member_id"));

        // Shipping options. A blank countries value is read back as "*" by RateOf.
        d.Table("shipping_rates", t => t
            .Text("name", true, false, "")
            .Text("countries", false, false, "*")      // comma separated ISO codes, "*" for everywhere
            .Int("price", false, "0")                  // cents
            .Int("free_from", false, "0")              // cart total that zeroes the shipping
            .Int("max_weight", false, "0")             // grams, 0 for no limit
            .Bool("active", false, "1")
            .Int("sort", false, "0")
            .Bool("pickup", false, "0"));              // self-collection point

        // Invoices and credit notes. kind "credit" marks a credit note, which InvoiceRow.IsCredit
        // reads; any other value counts as an invoice. The PDF is kept as base64 text, and
        // InvoiceRow.Pdf decodes it again.
        d.Table("invoices", t => t
            .Int("order_id", true, "0")
            .Text("number", true, false, "")
            .Timestamp("issued", false)
            .Text("html", false, false, null)
            .Text("kind", false, false, "invoice")
            .Text("pdf", false, false, null)           // base64 of the PDF
            .Int("amount", false, "0")
            .UniqueIndex("number")
            .Index("order_id"));

        // Download grants. Only a hash of the token is stored, and DownloadByHashAsync looks
        // grants up by that hash. count rises through TryCountDownloadAsync, where a max_downloads
        // of 0 means no cap.
        d.Table("downloads", t => t
            .Int("order_id", true, "0")
            .Int("file_id", false, "0")
            .Text("token_hash", true, false, "")       // token lives only in the mail link
            .Timestamp("expires", false)
            .Int("max_downloads", false, "0")
            .Int("count", false, "0")
            .Bool("revoked", false, "0")
            .Timestamp("created", false)
            .UniqueIndex("token_hash")
            .Index("order_id"));

        // One counter per name, for invoice and order numbers.
        d.Table("sequences", t => t
            .Text("name", true, false, "")
            .Int("value", true, "0")
            .UniqueIndex("name"));
    }

    // ------------------------------------------------------ products

    static string Js(JsonNode? n) => n?.ToJsonString() ?? "null";

    /// <summary>
    /// Reads an address stored as JSON. Blank text and malformed JSON both give null instead of an
    /// exception, and OrderOf turns that null into an empty Address.
    /// </summary>
    static Address? ParseAddress(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize(json, ShopJson.Default.Address); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Uses the same ShopJson type info as ParseAddress, so what InsertOrderAsync writes parses
    /// back to the same shape.
    /// </summary>
    static string ToJson(Address value) => JsonSerializer.Serialize(value, ShopJson.Default.Address);

    /// <summary>
    /// Turns a products row into a Product. A blank gallery or var_options becomes "[]", so callers
    /// always get a JSON array to parse. kind and image_focus are normalised on the way in. A
    /// missing created or updated stamp falls back to the current time instead of staying empty.
    /// </summary>
    static Product ProductOf(DataRow r) => new()
    {
        Id = r.Id,
        Slug = r.Text("slug"),
        Kind = ProductKind.Normalise(r.Text("kind")),
        Title = r.Text("title"),
        Summary = r.Text("summary"),
        DescriptionHtml = r.Text("description"),
        Image = r.Text("image"),
        GalleryJson = r.Text("gallery") is { Length: > 0 } g ? g : "[]",
        VariantOptions = r.Text("var_options") is { Length: > 0 } ov ? ov : "[]",
        PriceCents = r.Int("price_cents"),
        TaxBp = (int)r.Int("tax_bp"),
        Sku = r.Text("sku"),
        Gtin = r.Text("gtin"),
        Tags = r.Text("tags"),
        Featured = r.Bool("featured"),
        CompareCents = r.Int("compare_cents"),
        ExtraCategories = r.Text("cats_extra"),
        SeoTitle = r.Text("seo_title"),
        SeoDescription = r.Text("seo_description"),
        TrackStock = r.Bool("track_stock"),
        Stock = r.Int("stock"),
        WeightGrams = (int)r.Int("weight_g"),
        Category = r.Text("category"),
        MaxPerOrder = (int)r.Int("max_per_order"),
        PickupOnly = r.Bool("pickup_only"),
        Brand = r.Text("brand"),
        ImageFocus = ShopImages.Clean(r.Text("image_focus")),
        Active = r.Bool("active"),
        Sort = (int)r.Int("sort"),
        CreatedUtc = r.Timestamp("created") ?? DateTime.UtcNow,
        UpdatedUtc = r.Timestamp("updated") ?? DateTime.UtcNow,
    };

    /// <summary>
    /// The column map for a product write. There is no id and no created in it: SaveProductAsync
    /// adds created only on insert, and the id goes through UpdateAsync. Tags are normalised,
    /// compare_cents is floored at 0 (so -500 is stored as 0) and image_focus is cleaned. updated
    /// is set on every save, which ProductsForApiAsync relies on for its updatedSince filter.
    /// </summary>
    static Dictionary<string, object?> Values(Product p) => new()
    {
        ["slug"] = p.Slug,
        ["kind"] = p.Kind,
        ["title"] = p.Title,
        ["summary"] = p.Summary,
        ["description"] = p.DescriptionHtml,
        ["image"] = p.Image,
        ["gallery"] = p.GalleryJson,
        ["var_options"] = p.VariantOptions,
        ["price_cents"] = p.PriceCents,
        ["tax_bp"] = p.TaxBp,
        ["sku"] = p.Sku,
        ["gtin"] = p.Gtin,
        ["tags"] = ShopTags.Normalise(p.Tags),
        ["featured"] = p.Featured,
        ["compare_cents"] = Math.Max(0, p.CompareCents),
        ["cats_extra"] = p.ExtraCategories,
        ["seo_title"] = p.SeoTitle,
        ["seo_description"] = p.SeoDescription,
        ["track_stock"] = p.TrackStock,
        ["stock"] = p.Stock,
        ["weight_g"] = p.WeightGrams,
        ["category"] = p.Category,
        ["max_per_order"] = p.MaxPerOrder,
        ["pickup_only"] = p.PickupOnly,
        ["brand"] = p.Brand,
        ["image_focus"] = ShopImages.Clean(p.ImageFocus),
        ["active"] = p.Active,
        ["sort"] = p.Sort,
        ["updated"] = DateTime.UtcNow,
    };

    public async Task<Product?> ProductAsync(long id, CancellationToken ct = default)
    {
        // An id of 0 or less answers null without touching the database.
        var r = id <= 0 ? null : await T("products").GetAsync(id, ct);
        return r is null ? null : await LocalizeAsync(ProductOf(r), ct);
    }

    /// <summary>
    /// Matches only the current slug. Slugs a product has given up are resolved separately by
    /// ProductByOldSlugAsync.
    /// </summary>
    public async Task<Product?> ProductBySlugAsync(string slug, CancellationToken ct = default)
    {
        var r = await T("products").FindByAsync("slug", slug, ct);
        return r is null ? null : await LocalizeAsync(ProductOf(r), ct);
    }

    /// <summary>
    /// Drops duplicate ids before the IN query. Rows come back in database order, not in the order
    /// of ids, and ids with no row are simply absent. TopSellersAsync depends on that when it
    /// filters its ranking.
    /// </summary>
    public async Task<IReadOnlyList<Product>> ProductsByIdsAsync(IEnumerable<long> ids, CancellationToken ct = default)
    {
        // An empty id list returns before any query is made.
        var list = ids.Distinct().ToList();
        if (list.Count == 0) return Array.Empty<Product>();
        var rows = await T("products").QueryAsync(DataQuery.Everything.Where("id", DataOp.In, list), ct);
        return await LocalizeAsync(rows.Select(ProductOf).ToList(), ct);
    }

    /// <summary>
    /// Loads every matching row with no paging, so the total it returns is just the length of the
    /// list.
    /// </summary>
    public async Task<(IReadOnlyList<Product> Items, long Total)> ProductsAsync(bool activeOnly, CancellationToken ct = default)
    {
        var q = DataQuery.Everything;
        if (activeOnly) q = q.Eq("active", true);
        q = q.OrderBy("sort").OrderBy("title");
        var rows = await T("products").QueryAsync(q, ct);
        var list = await LocalizeAsync(rows.Select(ProductOf).ToList(), ct);
        return (list, list.Count);
    }

    /// <summary>Counts only, for the admin navigation badge: one COUNT(*) instead of
    /// loading all product rows and discarding them.</summary>
    public Task<long> CountProductsAsync(bool activeOnly, CancellationToken ct = default)
    {
        // Applies the same active filter as ProductsAsync but counts in the database instead.
        var q = DataQuery.Everything;
        if (activeOnly) q = q.Eq("active", true);
        return T("products").CountAsync(q, ct);
    }

    /// <summary>One page of products with matches and total. What the query cannot express
    /// (several tags at once, a category with its subcategories, items on sale) is settled
    /// against the loaded rows after the database prefilter.</summary>
    public async Task<(IReadOnlyList<Product> Items, long Total)> FindProductsAsync(ProductQuery pq, CancellationToken ct = default)
    {
        // A non-null but empty Ids set is a request for nothing, and it answers an empty page with
        // a total of 0. A null Ids places no restriction on ids at all.
        if (pq.Ids is { Count: 0 })
            return (Array.Empty<Product>(), 0);

        var q = DataQuery.Everything;
        if (pq.ActiveOnly) q = q.Eq("active", true);
        if (pq.FeaturedOnly) q = q.Eq("featured", true);
        // The database only narrows to rows that have a compare price. The in-memory branch below
        // applies Product.OnSale to decide the final set, so this line is a prefilter.
        if (pq.OnSaleOnly) q = q.Where("compare_cents", DataOp.Gt, 0L);
        if (pq.ExceptId > 0) q = q.Where("id", DataOp.Ne, pq.ExceptId);
        if (pq.MinCents is long min) q = q.Where("price_cents", DataOp.Gte, min);
        if (pq.MaxCents is long max) q = q.Where("price_cents", DataOp.Lte, max);
        if (pq.Ids is not null) q = q.Where("id", DataOp.In, pq.Ids.ToList());
        if (pq.Brands is { Count: > 0 }) q = q.Where("brand", DataOp.In, pq.Brands.ToList());

        // A category counts itself and every category below it, both via the primary
        // category and via additional ones, so the category page does not have to know
        // how deep the tree goes.
        var memberSlugs = (HashSet<string>?)null;
        // Stays empty unless a category is asked for, so the in-memory membership check gets an
        // empty list when no category filter applies.
        var ruleCats = new List<Category>();
        if (!string.IsNullOrWhiteSpace(pq.Category))
        {
            var all = await CategoriesAsync(ct);
            // Ordinal comparison, so category slugs must match exactly, including case.
            memberSlugs = ShopCategories.SlugsUnder(all, pq.Category!).ToHashSet(StringComparer.Ordinal);
            // Hands the loaded categories and the member slugs to ShopMembership.RuleCategories.
            // ShopMembership.In uses the result below, together with now.
            ruleCats = ShopMembership.RuleCategories(all, memberSlugs);
        }
        // Taken once, so every product in the in-memory pass is judged against the same moment.
        var now = DateTime.UtcNow;

        var tagSel = ShopTags.Selection(pq.Tag);
        // Only one tag reaches the database: the longest ASCII tag of the selection. For a
        // selection of "red" and "cotton" the prefilter is Contains "cotton". Every tag in the
        // selection, this one included, is then checked against the loaded rows by
        // ShopTags.HasAll.
        var tagWide = tagSel.Where(ShopSpelling.IsAscii).OrderByDescending(t => t.Length).FirstOrDefault();
        // A Contains filter also matches longer words, so "cotton" also passes rows tagged
        // "cottonwool". That is why the exact check happens in memory.
        if (tagWide is not null) q = q.Where("tags", DataOp.Contains, tagWide);

        if (!string.IsNullOrWhiteSpace(pq.Search))
        {
            // The columns the search looks at come with the request; requests without them
            // fall back to the older flag.
            var columns = pq.SearchFields ?? ShopSearchFields.Legacy(pq.SearchIn);
            // Each spelling variant becomes its own Contains filter on every searched column. Two
            // variants across title and sku therefore add four filters before gtin is counted.
            var spellings = ShopSpelling.Variants(pq.Search);
            var where = new List<DataFilter>();
            void OnColumn(string column)
            {
                foreach (var v in spellings) where.Add(new DataFilter(column, DataOp.Contains, v));
            }
            // The title is searched whatever the columns list holds.
            OnColumn("title");
            if (columns.Contains("sku"))
            {
                // The sku choice covers the GTIN column as well, so a scanned barcode finds the
                // product either way.
                OnColumn("sku");
                OnColumn("gtin");
            }
            if (columns.Contains("summary"))
            {
                OnColumn("summary");
            }
            if (columns.Contains("tags"))
            {
                OnColumn("tags");
            }
            if (columns.Contains("description"))
            {
                OnColumn("description");
            }
            // The words a translation of the product carries for the active locale, where
            // the default-language fields above miss.
            if (_locale is not null)
            {
                // Matches the search text against the active locale's translated title, and
                // against its summary and description when those columns are chosen. The product
                // ids found go into the search group as an id IN filter.
                var inLocale = new List<DataFilter>();
                foreach (var v in spellings)
                {
                    inLocale.Add(new DataFilter("title", DataOp.Contains, v));
                    if (columns.Contains("summary"))
                        inLocale.Add(new DataFilter("summary", DataOp.Contains, v));
                    if (columns.Contains("description"))
                        inLocale.Add(new DataFilter("description", DataOp.Contains, v));
                }
                // At most 5000 translation rows are read. Matches beyond that number do not widen
                // the search.
                var tr = await T("translations").QueryAsync(
                    DataQuery.Everything.Eq("kind", "product").Eq("locale", _locale)
                        .Either(inLocale.ToArray()).Page(0, 5000), ct);
                var ids = tr.Select(r => r.Int("ref_id")).Distinct().ToList();
                // Nothing is added when no translation matches, so an empty IN list never reaches
                // the query.
                if (ids.Count > 0) where.Add(new DataFilter("id", DataOp.In, ids));
            }
            if (columns.Contains("category"))
            {
                // Matches category names, case-insensitive under the current culture, then takes
                // every category under each match. A search for "Shoes" therefore also finds
                // products in a sub-category of Shoes. Only the primary category column is
                // compared here.
                var allCats = await CategoriesAsync(ct);
                var inCats = allCats.Where(c => c.Name.Contains(pq.Search!, StringComparison.CurrentCultureIgnoreCase))
                    .SelectMany(c => ShopCategories.SlugsUnder(allCats, c.Slug)).Distinct().ToList();
                if (inCats.Count > 0) where.Add(new DataFilter("category", DataOp.In, inCats));
            }
            if (columns.Contains("brand"))
            {
                // Active brands whose name contains the search text.
                var namedBrands = (await BrandsAsync(true, ct))
                    .Where(b => b.Name.Contains(pq.Search!, StringComparison.CurrentCultureIgnoreCase))
                    .Select(b => b.Slug).ToList();
                // Only active brands are searched, and with no matching name no filter is added.
                if (namedBrands.Count > 0)
                {
                    where.Add(new DataFilter("brand", DataOp.In, namedBrands));
                }
            }
            if (columns.Contains("attributes"))
            {
                // Products that carry an attribute value matching the search text.
                var attrRows = await T("product_attrs").QueryAsync(
                    DataQuery.Everything.Either(spellings
                        .Select(v => new DataFilter("value", DataOp.Contains, v)).ToArray()).Page(0, 5000), ct);
                // Reads at most 5000 attribute rows. A product that carries several matching
                // values appears once in the id list.
                var ids = attrRows.Select(r => r.Int("product_id")).Distinct().ToList();
                if (ids.Count > 0) where.Add(new DataFilter("id", DataOp.In, ids));
            }
            // All collected filters join as one Either group, while the filters set earlier stay
            // in force alongside it.
            q = q.Either(where.ToArray());
        }
        // Every named order falls back to the title as a tie-break. An unknown or missing Sort
        // uses the manual sort column, then the title.
        q = pq.Sort switch
        {
            "new" => q.OrderBy("created", true).OrderBy("title"),
            "price_asc" => q.OrderBy("price_cents").OrderBy("title"),
            "price_desc" => q.OrderBy("price_cents", true).OrderBy("title"),
            "name" => q.OrderBy("title"),
            _ => q.OrderBy("sort").OrderBy("title"),
        };

        // These three filters can only be settled against loaded rows, so this branch reads every
        // prefiltered row without paging. It then filters in memory and cuts the page itself, and
        // its total counts only the rows that survive.
        if (tagSel.Count > 0 || pq.OnSaleOnly || memberSlugs is not null)
        {
            // Anything the query cannot express, several tags at once, a category together with
            // subcategories, is settled against the rows actually loaded, under the prefilter
            // that already narrowed the rest.
            var rows = await T("products").QueryAsync(q, ct);
            var all = rows.Select(ProductOf)
                .Where(p => ShopTags.HasAll(p, tagSel) && (!pq.OnSaleOnly || p.OnSale)
                    && (memberSlugs is null || ShopMembership.In(p, memberSlugs, ruleCats, now))).ToList();
            // A Take of 0 or less returns every surviving row and ignores Skip.
            var page = pq.Take > 0 ? all.Skip(pq.Skip).Take(pq.Take).ToList() : all;
            return (await LocalizeAsync(page, ct), all.Count);
        }

        // The count is taken before Page is applied, so Total is the number of all matches. On the
        // default sort, for example, Skip 20 with Take 10 returns rows 21 to 30 and still reports
        // the full total.
        var total = await T("products").CountAsync(q, ct);
        if (pq.Take > 0) q = q.Page(pq.Skip, pq.Take);
        var rows2 = await T("products").QueryAsync(q, ct);
        return (await LocalizeAsync(rows2.Select(ProductOf).ToList(), ct), total);
    }

    /// <summary>Every tag in use with its number of active products, plus the number of
    /// active products per category, the two numbers the tag sidebar needs.</summary>
    public async Task<(Dictionary<string, int> Cats, List<(string Tag, int Count)> Tags)> FacetsAsync(CancellationToken ct = default)
    {
        // Both numbers come from active products only, loaded in one query.
        var rows = await T("products").QueryAsync(DataQuery.Everything.Eq("active", true), ct);
        var active = rows.Select(ProductOf).ToList();
        // Category counts go through ShopMembership, so sub-categories, additional categories and
        // rule categories count the same way they do on the category page.
        var cats = ShopMembership.Counts(await CategoriesAsync(ct), active, DateTime.UtcNow);
        // Tags are merged case-insensitively, and the spelling seen first stays. "Red" on one
        // product and "red" on the next give ("Red", 2).
        var tally = new Dictionary<string, (string Tag, int Count)>(StringComparer.OrdinalIgnoreCase); // first spelling kept
        foreach (var t in active.SelectMany(p => ShopTags.Split(p.Tags)))
            tally[t] = tally.TryGetValue(t, out var cur) ? (cur.Tag, cur.Count + 1) : (t, 1);
        // The most used tags come first, and equal counts sort alphabetically without regard to
        // case.
        var tags = tally.Values.OrderByDescending(x => x.Count).ThenBy(x => x.Tag, StringComparer.OrdinalIgnoreCase).ToList();
        return (cats, tags);
    }

    public async Task<long> SaveProductAsync(Product p, CancellationToken ct = default)
    {
        // An Id of 0 means a new row: created is added and the new id is returned. Any other id is
        // updated in place and returned unchanged.
        var values = Values(p);
        if (p.Id == 0)
        {
            values["created"] = DateTime.UtcNow;
            return await T("products").InsertAsync(values, ct);
        }
        await T("products").UpdateAsync(p.Id, values, ct);
        return p.Id;
    }

    public async Task DeleteProductAsync(long id, CancellationToken ct = default)
    {
        // Dependent rows go first and the product row goes last. Order lines are not touched,
        // because they carry their own snapshot of title and price.
        await T("variants").DeleteWhereAsync(DataQuery.Everything.Eq("product_id", id), ct);
        await T("product_files").DeleteWhereAsync(DataQuery.Everything.Eq("product_id", id), ct);
        await T("product_attrs").DeleteWhereAsync(DataQuery.Everything.Eq("product_id", id), ct);
        await T("slug_redirects").DeleteWhereAsync(DataQuery.Everything.Eq("product_id", id), ct);
        await T("translations").DeleteWhereAsync(DataQuery.Everything.Eq("kind", "product").Eq("ref_id", id), ct);
        await T("products").DeleteAsync(id, ct);
    }

    /// <summary>
    /// exceptId lets a product keep its own slug when it is saved again. DuplicateProductAsync
    /// passes 0, so any existing row counts as taken.
    /// </summary>
    public async Task<bool> SlugTakenAsync(string slug, long exceptId, CancellationToken ct = default)
    {
        var r = await T("products").FindByAsync("slug", slug, ct);
        return r is not null && r.Id != exceptId;
    }

    /// <summary>Whether any order line refers to the product.</summary>
    public async Task<bool> ProductInOrdersAsync(long productId, CancellationToken ct = default) =>
        await T("order_items").CountAsync(DataQuery.Everything.Eq("product_id", productId), ct) > 0;

    /// <summary>
    /// Writes only active and updated and leaves every other column as it was.
    /// </summary>
    public Task SwitchOffProductAsync(long productId, CancellationToken ct = default) =>
        T("products").UpdateAsync(productId, new Dictionary<string, object?>
        {
            ["active"] = false,
            ["updated"] = DateTime.UtcNow,
        }, ct);

    /// <summary>Whether a SKU is already held by another product or variant.</summary>
    public async Task<bool> SkuTakenAsync(string sku, long exceptProductId = 0, long exceptVariantId = 0, CancellationToken ct = default)
    {
        // An empty SKU never counts as taken, so any number of products and variants may have
        // none.
        if (sku.Length == 0) return false;
        // Products and variants have separate id sequences, hence two exception ids. With the
        // default 0, every row of that table is compared.
        if (await T("products").CountAsync(DataQuery.Everything.Eq("sku", sku).Where("id", DataOp.Ne, exceptProductId), ct) > 0)
            return true;
        return await T("variants").CountAsync(DataQuery.Everything.Eq("sku", sku).Where("id", DataOp.Ne, exceptVariantId), ct) > 0;
    }

    // ------------------------------------------------------ attributes

    static ShopAttribute AttributeOf(DataRow r) => new()
    {
        Id = r.Id,
        Slug = r.Text("slug"),
        Name = r.Text("name"),
        Kind = AttributeKind.Normalise(r.Text("kind")),
        Options = r.Text("options"),
        Unit = r.Text("unit"),
        Filterable = r.Bool("filterable"),
        Category = r.Text("category"),
        Sort = (int)r.Int("sort"),
    };

    /// <summary>
    /// Ordered by the manual sort column, then by name, for admin lists and filters.
    /// </summary>
    public async Task<IReadOnlyList<ShopAttribute>> AttributesAsync(CancellationToken ct = default) =>
        (await T("attributes").QueryAsync(
            DataQuery.Everything.OrderBy("sort").OrderBy("name"), ct)).Select(AttributeOf).ToList();

    public async Task<ShopAttribute?> AttributeAsync(long id, CancellationToken ct = default)
    {
        // An id of 0 or less answers null without a query.
        if (id <= 0) return null;
        var r = await T("attributes").GetAsync(id, ct);
        return r is null ? null : AttributeOf(r);
    }

    public async Task<ShopAttribute?> AttributeBySlugAsync(string slug, CancellationToken ct = default)
    {
        var r = await T("attributes").FindByAsync("slug", slug, ct);
        return r is null ? null : AttributeOf(r);
    }

    public async Task<long> SaveAttributeAsync(ShopAttribute a, CancellationToken ct = default)
    {
        // slug is left out here on purpose: an update keeps the stored slug, and only the insert
        // branch below writes one. Options are normalised before they are stored.
        var values = new Dictionary<string, object?>
        {
            ["name"] = a.Name, ["kind"] = AttributeKind.Normalise(a.Kind),
            ["options"] = ShopAttributes.NormaliseOptions(a.Options),
            ["unit"] = a.Unit, ["filterable"] = a.Filterable,
            ["category"] = a.Category, ["sort"] = a.Sort,
        };
        if (a.Id > 0)
        {
            await T("attributes").UpdateAsync(a.Id, values, ct);
            return a.Id;
        }
        values["slug"] = a.Slug;
        return await T("attributes").InsertAsync(values, ct);
    }

    public async Task DeleteAttributeAsync(long id, CancellationToken ct = default)
    {
        // Values first, then the attribute, so no product keeps values for an attribute that no
        // longer exists.
        await T("product_attrs").DeleteWhereAsync(DataQuery.Everything.Eq("attr_id", id), ct);
        await T("attributes").DeleteAsync(id, ct);
    }

    /// <summary>The stored attribute values, narrowed by product and attribute ids with an
    /// IN list per side. Empty lists short-circuit, a request for nothing is not a request
    /// for everything.</summary>
    public async Task<IReadOnlyList<AttrRow>> AttrRowsAsync(IReadOnlyCollection<long>? productIds,
        IReadOnlyCollection<long>? attrIds = null, CancellationToken ct = default)
    {
        // A null list means no restriction, while an empty list answers empty at once.
        // AttrRowsAsync([], null) is therefore [], but AttrRowsAsync(null, null) reads every value
        // row.
        if ((productIds is not null && productIds.Count == 0) || (attrIds is not null && attrIds.Count == 0))
            return [];
        var q = DataQuery.Everything;
        if (productIds is not null) q = q.Where("product_id", DataOp.In, productIds.ToList());
        if (attrIds is not null) q = q.Where("attr_id", DataOp.In, attrIds.ToList());
        var rows = await T("product_attrs").QueryAsync(q, ct);
        return rows.Select(r => new AttrRow(r.Int("product_id"), r.Int("attr_id"), r.Text("value"))).ToList();
    }

    public async Task<Dictionary<long, List<string>>> ProductValuesAsync(long productId, CancellationToken ct = default)
    {
        // One product's values grouped by attribute. An attribute with two values, such as red and
        // blue, gives one key with a list of both.
        var rows = await AttrRowsAsync([productId], null, ct);
        return rows.GroupBy(r => r.AttrId).ToDictionary(g => g.Key, g => g.Select(r => r.Value).ToList());
    }

    /// <summary>Replaces everything one product carries for one attribute.</summary>
    public async Task SetProductAttrAsync(long productId, long attrId, IReadOnlyList<string> values,
        CancellationToken ct = default)
    {
        // Replaces everything: the old values are deleted first, then one row is inserted per
        // value. An empty list therefore clears the attribute for the product, and repeated values
        // are stored once for each time they appear.
        await T("product_attrs").DeleteWhereAsync(
            DataQuery.Everything.Eq("product_id", productId).Eq("attr_id", attrId), ct);
        foreach (var v in values)
            await T("product_attrs").InsertAsync(new Dictionary<string, object?>
            {
                ["product_id"] = productId, ["attr_id"] = attrId, ["value"] = v,
            }, ct);
    }

    /// <summary>How many products carry each attribute, for the admin list. One query for
    /// every attribute rather than one per row, and a product counts once even if it
    /// carries several values of the same attribute.</summary>
    public async Task<Dictionary<long, int>> AttrUseAsync(CancellationToken ct = default)
    {
        // Attributes no product carries are absent from the dictionary rather than present with 0.
        var rows = await AttrRowsAsync(null, null, ct);
        return rows.GroupBy(r => r.AttrId)
            .ToDictionary(g => g.Key, g => g.Select(r => r.ProductId).Distinct().Count());
    }

    // ------------------------------------------------------ variants

    static Variant VariantOf(DataRow r) => new()
    {
        Id = r.Id,
        ProductId = r.Int("product_id"),
        Name = r.Text("name"),
        Sku = r.Text("sku"),
        Gtin = r.Text("gtin"),
        PriceDeltaCents = r.Int("price_delta"),
        TrackStock = r.Bool("track_stock"),
        Stock = r.Int("stock"),
        Active = r.Bool("active"),
        Sort = (int)r.Int("sort"),
        Image = r.Text("image"),
    };

    /// <summary>
    /// Ordered by sort, then id, so variants with the same sort keep the order in which they were
    /// created.
    /// </summary>
    public async Task<IReadOnlyList<Variant>> VariantsAsync(long productId, bool activeOnly = false, CancellationToken ct = default)
    {
        var q = DataQuery.Everything.Eq("product_id", productId);
        if (activeOnly) q = q.Eq("active", true);
        var rows = await T("variants").QueryAsync(q.OrderBy("sort").OrderBy("id"), ct);
        return rows.Select(VariantOf).ToList();
    }

    /// <summary>Every variant of several products at once, without one round trip per row.</summary>
    public async Task<IReadOnlyList<Variant>> VariantsOfAsync(IEnumerable<long> productIds, CancellationToken ct = default)
    {
        // Duplicate product ids are dropped, and an empty list returns without a query.
        var ids = productIds.Distinct().ToList();
        if (ids.Count == 0) return Array.Empty<Variant>();
        var rows = await T("variants").QueryAsync(DataQuery.Everything.Where("product_id", DataOp.In, ids), ct);
        return rows.Select(VariantOf).ToList();
    }

    public async Task<Variant?> VariantAsync(long id, CancellationToken ct = default)
    {
        // An id of 0 or less answers null without a query.
        var r = id <= 0 ? null : await T("variants").GetAsync(id, ct);
        return r is null ? null : VariantOf(r);
    }

    public async Task<long> SaveVariantAsync(Variant v, CancellationToken ct = default)
    {
        var values = new Dictionary<string, object?>
        {
            ["product_id"] = v.ProductId,
            ["name"] = v.Name,
            ["sku"] = v.Sku,
            ["gtin"] = v.Gtin,
            ["price_delta"] = v.PriceDeltaCents,
            ["track_stock"] = v.TrackStock,
            ["stock"] = v.Stock,
            ["active"] = v.Active,
            ["sort"] = v.Sort,
            ["image"] = v.Image,
        };
        // Id 0 inserts and takes the new id. Any other id is updated in the next line. Both paths
        // then stamp the product, because the variants table has no updated column of its own.
        var id = v.Id is 0 ? await T("variants").InsertAsync(values, ct) : v.Id;
        if (v.Id != 0) await T("variants").UpdateAsync(id, values, ct);
        await TouchProductAsync(v.ProductId, ct);
        return id;
    }

    /// <summary>
    /// Removes only the variant row and returns the number of rows deleted. The product's updated
    /// stamp stays as it is.
    /// </summary>
    public Task<int> DeleteVariantAsync(long id, CancellationToken ct = default) => T("variants").DeleteAsync(id, ct);

    // ------------------------------------------------------ product files

    static ProductFile FileOf(DataRow r) => new()
    {
        Id = r.Id,
        ProductId = r.Int("product_id"),
        FileName = r.Text("file_name"),
        StorageName = r.Text("storage_name"),
        Size = r.Int("size"),
        Sort = (int)r.Int("sort"),
    };

    /// <summary>
    /// Ordered by sort, then id.
    /// </summary>
    public async Task<IReadOnlyList<ProductFile>> FilesOfProductAsync(long productId, CancellationToken ct = default)
    {
        var rows = await T("product_files").QueryAsync(
            DataQuery.Everything.Eq("product_id", productId).OrderBy("sort").OrderBy("id"), ct);
        return rows.Select(FileOf).ToList();
    }

    public async Task<ProductFile?> FileAsync(long id, CancellationToken ct = default)
    {
        // An id of 0 or less answers null without a query.
        var r = id <= 0 ? null : await T("product_files").GetAsync(id, ct);
        return r is null ? null : FileOf(r);
    }

    /// <summary>
    /// Inserts a new file row and returns its id.
    /// </summary>
    public Task<long> AddFileAsync(ProductFile f, CancellationToken ct = default) => T("product_files").InsertAsync(new Dictionary<string, object?>
    {
        ["product_id"] = f.ProductId,
        ["file_name"] = f.FileName,
        ["storage_name"] = f.StorageName,
        ["size"] = f.Size,
        ["sort"] = f.Sort,
    }, ct);

    /// <summary>
    /// Removes the file row and returns the number of rows deleted.
    /// </summary>
    public Task<int> DeleteFileAsync(long id, CancellationToken ct = default) => T("product_files").DeleteAsync(id, ct);

    // ------------------------------------------------------ categories

    static Category CategoryOf(DataRow r) => new()
    {
        Id = r.Id,
        Slug = r.Text("slug"),
        Name = r.Text("name"),
        Sort = (int)r.Int("sort"),
        ParentId = r.Int("parent_id"),
        Image = r.Text("image"),
        Description = r.Text("description"),
        Tags = r.Text("tags"),
        Rule = r.Text("rule"),
    };

    /// <summary>
    /// Localized like products, so the category tree and breadcrumbs show translated names.
    /// </summary>
    public async Task<IReadOnlyList<Category>> CategoriesAsync(CancellationToken ct = default)
    {
        var rows = await T("categories").QueryAsync(DataQuery.Everything.OrderBy("sort").OrderBy("name"), ct);
        return await LocalizeAsync(rows.Select(CategoryOf).ToList(), ct);
    }

    /// <summary>
    /// The visitor face's reads go through here, so a category page or breadcrumb shows
    /// the shopper's own language and falls back to the domain's texts wherever no
    /// translation was entered.
    /// </summary>
    public async Task<Category?> CategoryBySlugAsync(string slug, CancellationToken ct = default)
    {
        var r = await T("categories").FindByAsync("slug", slug, ct);
        return r is null ? null : await LocalizeAsync(CategoryOf(r), ct);
    }

    public async Task<Category?> CategoryAsync(long id, CancellationToken ct = default)
    {
        var r = id <= 0 ? null : await T("categories").GetAsync(id, ct);
        // An id of 0 or less answers null without a query.
        return r is null ? null : await LocalizeAsync(CategoryOf(r), ct);
    }

    /// <summary>
    /// Creates a top-level category with blank image and description. tags and rule take their
    /// column defaults.
    /// </summary>
    public Task<long> AddCategoryAsync(string slug, string name, int sort, CancellationToken ct = default) =>
        T("categories").InsertAsync(new Dictionary<string, object?> { ["slug"] = slug, ["name"] = name, ["sort"] = sort, ["parent_id"] = 0L, ["image"] = "", ["description"] = "" }, ct);

    public async Task<long> SaveCategoryAsync(Category c, CancellationToken ct = default)
    {
        // Loads every category only to validate the chosen parent.
        var all = await CategoriesAsync(ct);
        // The picked parent has to be another existing row. An unknown id, or an attempt to
        // move a category into itself or into its own subtree, collapses to top level,
        // which also breaks a cycle that a caller might otherwise create.
        var parent = c.ParentId;
        // An example with A(1) above B(2) above C(3): saving A with parent 3 finds 3 under A, so
        // the parent drops to 0. Saving C with parent 99 finds no such row, with the same result.
        if (parent != 0 && (all.All(x => x.Id != parent)
            || (c.Id > 0 && ShopCategories.IdsUnder(all, c.Id).Contains(parent))))
        {
            parent = 0;
        }
        var row = new Dictionary<string, object?>
        {
            ["name"] = c.Name,
            ["sort"] = c.Sort,
            ["parent_id"] = parent,
            ["image"] = c.Image,
            ["description"] = c.Description,
            ["tags"] = ShopTags.Normalise(c.Tags),
            ["rule"] = ShopCollectionRule.Clean(c.Rule),
        };
        // An update keeps the stored slug. Only a new row gets the slug from the caller.
        if (c.Id > 0)
        {
            await T("categories").UpdateAsync(c.Id, row, ct);
            return c.Id;
        }
        row["slug"] = c.Slug;
        return await T("categories").InsertAsync(row, ct);
    }

    /// <summary>Children move up a level rather than being deleted, the assortment does
    /// not disappear when a sub-category is removed.</summary>
    public async Task DeleteCategoryAsync(long id, CancellationToken ct = default)
    {
        // An unknown id does nothing.
        var c = await T("categories").GetAsync(id, ct);
        if (c is null) return;
        // Children, products and coupons move to the deleted row's parent, but only when that
        // parent exists and has a slug. Deleting B under A (slug "a") moves B's children to A and
        // its products and coupons to "a". Deleting a top-level row moves children to 0 and
        // products to a blank category.
        var up = c.Int("parent_id");
        var parent = up > 0 ? await T("categories").GetAsync(up, ct) : null;
        var upSlug = parent is null ? "" : parent.Text("slug");
        await T("categories").UpdateWhereAsync(
            DataQuery.Everything.Eq("parent_id", id),
            new Dictionary<string, object?> { ["parent_id"] = upSlug.Length > 0 ? up : 0 }, ct);
        await T("products").UpdateWhereAsync(
            DataQuery.Everything.Eq("category", c.Text("slug")),
            new Dictionary<string, object?> { ["category"] = upSlug }, ct);
        await T("coupons").UpdateWhereAsync(
            DataQuery.Everything.Eq("category", c.Text("slug")),
            new Dictionary<string, object?> { ["category"] = upSlug }, ct);
        // The additional slots too, and of them only the rows that carried this one.
        var gone = c.Text("slug");
        // Contains also matches longer slugs, so a search for "shoe" finds "shoes". SplitSlugs and
        // the exact test in the loop skip such rows, and they only rewrite the rows that carry
        // this very slug.
        foreach (var row in await T("products").QueryAsync(DataQuery.Everything.Where("cats_extra", DataOp.Contains, gone), ct))
        {
            var rest = ShopMembership.SplitSlugs(row.Text("cats_extra"));
            if (!rest.Contains(gone)) continue;
            await T("products").UpdateAsync(row.Id, new Dictionary<string, object?>
            {
                ["cats_extra"] = string.Join(",", rest.Where(h => h != gone))
            }, ct);
        }
        // The category's translations go before the row, as DeleteProductAsync does for products.
        await T("translations").DeleteWhereAsync(
            DataQuery.Everything.Eq("kind", "category").Eq("ref_id", id), ct);
        await T("categories").DeleteAsync(id, ct);
    }

    // ------------------------------------------------------ cart

    /// <summary>One stored cart: its lines, the coupon typed and the reminder settings.</summary>
    public sealed record CartRow(long Id, string Token, long MemberId, IReadOnlyList<CartLine> Lines,
        string Coupon = "", string Email = "", bool Remind = false);

    /// <summary>
    /// Reads the stored JSON leniently. Entries that are not objects, or that lack a numeric p or
    /// q, or whose product id or quantity is 0 or less, are skipped; {"p":5,"q":0} is dropped, for
    /// example. A missing or non-numeric v reads as variant 0.
    /// </summary>
    static CartRow CartOf(DataRow r)
    {
        var lines = new List<CartLine>();
        if (r.Json("items") is JsonArray arr)
        {
            foreach (var n in arr)
            {
                if (n is not JsonObject o) continue;
                if (o["p"] is not JsonValue pv || o["q"] is not JsonValue qv) continue;
                if (!pv.TryGetValue<long>(out var pid) || !qv.TryGetValue<int>(out var q) || pid <= 0 || q <= 0) continue;
                lines.Add(new CartLine(pid, o["v"] is JsonValue vv && vv.TryGetValue<long>(out var vid) ? vid : 0, q));
            }
        }
        return new CartRow(r.Id, r.Text("token"), r.Int("member_id"), lines, r.Text("coupon"), r.Text("email"), r.Bool("remind"));
    }

    /// <summary>
    /// Writes the short keys CartOf reads back. v is always written, as 0 when there is no variant.
    /// </summary>
    public static string LinesJson(IEnumerable<CartLine> lines) =>
        new JsonArray(lines.Select(l => (JsonNode)new JsonObject { ["p"] = l.ProductId, ["v"] = l.VariantId, ["q"] = l.Qty }).ToArray()).ToJsonString();

    /// <summary>The open cart row by token, ignoring expired carts (someone might still
    /// carry the token in an old cookie).</summary>
    public async Task<CartRow?> CartAsync(string token, CancellationToken ct = default)
    {
        // An empty or null token answers null without a query.
        if (string.IsNullOrEmpty(token)) return null;
        // Only rows whose expiry lies in the future count.
        var q = DataQuery.Everything.Eq("token", token).Where("expires", DataOp.Gt, DateTime.UtcNow);
        var r = await T("carts").FindAsync(q, ct);
        return r is null ? null : CartOf(r);
    }

    /// <summary>
    /// Insert or update the cart row for a token. Every save pushes the expiry thirty
    /// days ahead.
    /// </summary>
    public async Task SaveCartAsync(string token, long memberId, IReadOnlyList<CartLine> lines, CancellationToken ct = default)
    {
        // The expiry is pushed 30 days from now on every save, not from when the cart was created.
        var expires = DateTime.UtcNow.AddDays(30);
        var values = new Dictionary<string, object?>
        {
            ["member_id"] = memberId,
            ["items"] = LinesJson(lines),
            ["updated"] = DateTime.UtcNow,
            ["expires"] = expires,
        };
        // The lookup ignores expiry. An expired row with the same token is updated and so revived,
        // and the unique token index never sees a second insert for that token.
        var existing = await T("carts").FindByAsync("token", token, ct);
        if (existing is null)
        {
            values["token"] = token;
            await T("carts").InsertAsync(values, ct);
        }
        else await T("carts").UpdateAsync(existing.Id, values, ct);
    }

    /// <summary>
    /// Stores the shopper's discount code on the cart. False when there is no cart for the token.
    /// </summary>
    public async Task<bool> SetCartCouponAsync(string token, string code, CancellationToken ct = default)
    {
        // Finds the row by token without checking expiry.
        var row = await T("carts").FindByAsync("token", token, ct);
        if (row is null) return false;
        await T("carts").UpdateAsync(row.Id, new Dictionary<string, object?> { ["coupon"] = code }, ct);
        return true;
    }

    /// <summary>Does the stored active cart still hold exactly these lines.</summary>
    public async Task<bool> CartHoldsAsync(string token, IReadOnlyList<CartLine> lines, CancellationToken ct = default)
    {
        var row = await CartAsync(token, ct);
        // SequenceEqual compares in order, so the same lines in a different order count as
        // different. A missing or expired cart answers false.
        return row is not null && row.Lines.SequenceEqual(lines);
    }

    /// <summary>Empties the lines of the cart behind a token, keeping the row itself.
    /// Returns the number of carts touched.</summary>
    public Task<int> ClearCartLinesAsync(string token, CancellationToken ct = default) =>
        T("carts").UpdateWhereAsync(DataQuery.Everything.Eq("token", token),
            new Dictionary<string, object?> { ["items"] = LinesJson([]) }, ct);

    /// <summary>
    /// Removes every row with this token and returns how many went.
    /// </summary>
    public Task<int> DeleteCartAsync(string token, CancellationToken ct = default) =>
        T("carts").DeleteWhereAsync(DataQuery.Everything.Eq("token", token), ct);

    /// <summary>
    /// Removes carts whose expiry has passed. Their tokens then no longer resolve through any cart
    /// read.
    /// </summary>
    public Task<int> DeleteExpiredCartsAsync(CancellationToken ct = default) =>
        T("carts").DeleteWhereAsync(DataQuery.Everything.Where("expires", DataOp.Lt, DateTime.UtcNow), ct);

    /// <summary>
    /// Removes every cart linked to the member, guest carts that share an email included only when
    /// member_id matches.
    /// </summary>
    public Task<int> DeleteCartsOfMemberAsync(long memberId, CancellationToken ct = default) =>
        T("carts").DeleteWhereAsync(DataQuery.Everything.Eq("member_id", memberId), ct);

    // ------------------------------------------------------ cart reminders

    /// <summary>
    /// A cart due for a reminder, with the restore key that turns the mail's link back
    /// into a cart.
    /// </summary>
    public sealed record ReminderCart(long Id, string Token, string Email, string RestoreKey,
        IReadOnlyList<CartLine> Lines, DateTime UpdatedUtc);

    /// <summary>Switches the reminder for a cart on or off. Switching it on clears the sent
    /// mark and mints a restore key once. False when there is no cart for the token.</summary>
    public async Task<bool> SetCartReminderAsync(string token, string email, bool remind, CancellationToken ct = default)
    {
        // The row is found by token without checking expiry.
        var row = await T("carts").FindByAsync("token", token, ct);
        if (row is null) return false;
        // Switching off blanks the email but leaves restore_key and reminded as they are.
        var values = new Dictionary<string, object?>
        {
            ["remind"] = remind,
            ["email"] = remind ? email : "",
        };
        if (remind)
        {
            // Clearing the sent mark lets a cart that was reminded before become due again.
            values["reminded"] = null;
            // A key is minted only when none exists, so links in reminder mails already sent keep
            // working.
            if (row.Text("restore_key").Length == 0) values["restore_key"] = NewRestoreKey();
        }
        await T("carts").UpdateAsync(row.Id, values, ct);
        return true;
    }

    /// <summary>
    /// Draws 24 random bytes from the system's cryptographic generator and writes them as 48
    /// lowercase hex characters, which clears the 32-character floor in CartByRestoreKeyAsync.
    /// </summary>
    public static string NewRestoreKey() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>Carts with a reminder asked for and not yet sent, idle since before
    /// <paramref name="idleBefore"/> but changed after <paramref name="notOlderThan"/>.</summary>
    public async Task<IReadOnlyList<ReminderCart>> CartsDueForReminderAsync(DateTime idleBefore, DateTime notOlderThan, int take,
        CancellationToken ct = default)
    {
        // The cart must be idle longer than the first bound but not older than the second. With
        // idleBefore one hour ago and notOlderThan seven days ago, a cart last changed three hours
        // ago is due, and one changed ten days ago is not. The oldest carts come first and at most
        // take rows are read.
        var rows = await T("carts").QueryAsync(DataQuery.Everything
            .Eq("remind", true)
            .Where("reminded", DataOp.IsNull, null)
            .Where("updated", DataOp.Lt, idleBefore)
            .Where("updated", DataOp.Gt, notOlderThan)
            .OrderBy("updated").OrderBy("id").Page(0, take), ct);
        // Repeats the sent check and also drops rows without an email or restore key. The list can
        // therefore hold fewer than take carts even when more are due.
        return rows
            .Where(r => r.Timestamp("reminded") is null && r.Text("email").Length > 0 && r.Text("restore_key").Length > 0)
            .Select(r => new ReminderCart(r.Id, r.Text("token"), r.Text("email"), r.Text("restore_key"),
                CartOf(r).Lines, r.Timestamp("updated") ?? DateTime.UtcNow))
            .ToList();
    }

    /// <summary>
    /// Sets the sent stamp that CartsDueForReminderAsync filters on, so the cart is skipped from
    /// then on until SetCartReminderAsync clears it.
    /// </summary>
    public Task MarkCartRemindedAsync(long cartId, CancellationToken ct = default) =>
        T("carts").UpdateAsync(cartId, new Dictionary<string, object?> { ["reminded"] = DateTime.UtcNow }, ct);

    /// <summary>The open cart behind a reminder link. Keys shorter than 32 characters are refused.</summary>
    public async Task<CartRow?> CartByRestoreKeyAsync(string key, CancellationToken ct = default)
    {
        // Keys shorter than 32 characters answer null without a query. Expired carts are ignored
        // like in CartAsync.
        if (key.Length < 32) return null;
        var r = await T("carts").FindAsync(DataQuery.Everything.Eq("restore_key", key)
            .Where("expires", DataOp.Gt, DateTime.UtcNow), ct);
        return r is null ? null : CartOf(r);
    }

    /// <summary>
    /// The email must match exactly as stored, and only orders created after sinceUtc count.
    /// </summary>
    public async Task<bool> HasOrderSinceAsync(string email, DateTime sinceUtc, CancellationToken ct = default) =>
        await T("orders").CountAsync(DataQuery.Everything.Eq("email", email).Where("created", DataOp.Gt, sinceUtc), ct) > 0;

    /// <summary>
    /// Removes every cart that carries this reminder email.
    /// </summary>
    public Task<int> DeleteCartsOfEmailAsync(string email, CancellationToken ct = default) =>
        T("carts").DeleteWhereAsync(DataQuery.Everything.Eq("email", email), ct);

    // ------------------------------------------------------ orders

    static Order OrderOf(DataRow r) => new()
    {
        Id = r.Id,
        Number = r.Text("number"),
        Status = r.Text("status"),
        CancelReason = r.Text("cancel_reason"),
        MemberId = r.Int("member_id"),
        Email = r.Text("email"),
        Name = r.Text("name"),
        Phone = r.Text("phone"),
        Billing = ParseAddress(r.Text("billing")) ?? new Address(),
        Shipping = ParseAddress(r.Text("shipping")) ?? new Address(),
        ShippingMethod = r.Text("shipping_method"),
        SubtotalCents = r.Int("subtotal"),
        ShippingCents = r.Int("shipping_cents"),
        TaxCents = r.Int("tax"),
        TotalCents = r.Int("total"),
        RefundedCents = r.Int("refunded"),
        Currency = r.Text("currency") is { Length: > 0 } cur ? cur : "EUR",
        PaymentProvider = r.Text("payment_provider"),
        PaymentRef = r.Text("payment_ref"),
        PaymentIntent = r.Text("payment_intent"),
        PaidUtc = r.Timestamp("paid"),
        AccessToken = r.Text("access_token"),
        TermsVersion = r.Text("terms_version"),
        TermsAcceptedUtc = r.Timestamp("terms_accepted"),
        WithdrawalWaiver = r.Bool("waiver"),
        Note = r.Text("note"),
        Tracking = r.Text("tracking"),
        Carrier = r.Text("carrier"),
        InvoiceNumber = r.Text("invoice_number"),
        Locale = r.Text("locale") is { Length: > 0 } lc ? lc : "de",
        SmallBusiness = r.Bool("small_business"),
        ReservedUntilUtc = r.Timestamp("reserved_until"),
        DiscountCents = r.Int("discount"),
        CouponCode = r.Text("coupon_code"),
        TaxNote = r.Text("tax_note"),
        ShippingTaxBp = (int)r.Int("shipping_tax_bp"),
        CreatedUtc = r.Timestamp("created") ?? DateTime.UtcNow,
        UpdatedUtc = r.Timestamp("updated") ?? DateTime.UtcNow,
    };

    public async Task<Order?> OrderAsync(long id, CancellationToken ct = default)
    {
        // An id of 0 or less answers null without a query.
        var r = id <= 0 ? null : await T("orders").GetAsync(id, ct);
        return r is null ? null : OrderOf(r);
    }

    public async Task<Order?> OrderByNumberAsync(string number, CancellationToken ct = default)
    {
        // Uses the unique number index.
        var r = await T("orders").FindByAsync("number", number, ct);
        return r is null ? null : OrderOf(r);
    }

    public async Task<Order?> OrderByPaymentRefAsync(string paymentRef, CancellationToken ct = default)
    {
        // An empty reference answers null, so orders with no payment_ref stored are never matched
        // by a blank lookup.
        if (string.IsNullOrEmpty(paymentRef)) return null;
        var r = await T("orders").FindByAsync("payment_ref", paymentRef, ct);
        return r is null ? null : OrderOf(r);
    }

    /// <summary>The order a payment intent belongs to.</summary>
    public async Task<Order?> OrderByPaymentIntentAsync(string intent, CancellationToken ct = default)
    {
        // Same guard as OrderByPaymentRefAsync, for the intent column.
        if (string.IsNullOrEmpty(intent)) return null;
        var r = await T("orders").FindByAsync("payment_intent", intent, ct);
        return r is null ? null : OrderOf(r);
    }

    /// <summary>
    /// All filters combine. A blank status or search and a memberId of 0 or less leave their filter
    /// out, and take 0 returns every match.
    /// </summary>
    public async Task<(IReadOnlyList<Order> Items, long Total)> OrdersAsync(
        string? status = null, string? search = null, long memberId = 0, int skip = 0, int take = 0, CancellationToken ct = default,
        DateTime? sinceUtc = null, DateTime? untilUtc = null)
    {
        var q = DataQuery.Everything;
        if (!string.IsNullOrWhiteSpace(status)) q = q.Eq("status", status!);
        // The range includes sinceUtc and excludes untilUtc, so back-to-back ranges never count an
        // order twice.
        if (sinceUtc is DateTime since) q = q.Where("created", DataOp.Gte, since);
        if (untilUtc is DateTime until) q = q.Where("created", DataOp.Lt, until);
        if (memberId > 0) q = q.Eq("member_id", memberId);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // A single search text is compared against number, email, name and invoice number at
            // once.
            q = q.Either(
                new DataFilter("number", DataOp.Contains, search!),
                new DataFilter("email", DataOp.Contains, search!),
                new DataFilter("name", DataOp.Contains, search!),
                new DataFilter("invoice_number", DataOp.Contains, search!));
        }
        // Counted before ordering and paging, so Total covers every match.
        var total = await T("orders").CountAsync(q, ct);
        // Newest first, with the id breaking ties between orders created in the same instant.
        q = q.OrderBy("created", true).OrderBy("id", true);
        if (take > 0) q = q.Page(skip, take);
        var rows = await T("orders").QueryAsync(q, ct);
        return (rows.Select(OrderOf).ToList(), total);
    }

    /// <summary>
    /// Counts orders whose status equals the given text.
    /// </summary>
    public Task<long> CountOrdersAsync(string? status, CancellationToken ct = default) =>
        T("orders").CountAsync(DataQuery.Everything.Eq("status", status!), ct);

    /// <summary>Full rows matching a caller's own query.</summary>
    public async Task<IReadOnlyList<Order>> OrdersWhereAsync(DataQuery q, CancellationToken ct = default) =>
        (await T("orders").QueryAsync(q, ct)).Select(OrderOf).ToList();

    public Task<long> InsertOrderAsync(Order o, CancellationToken ct = default)
    {
        // The addresses go in as JSON through ToJson. created and updated are stamped now, so any
        // CreatedUtc on the passed order is not stored.
        var values = new Dictionary<string, object?>
        {
            ["number"] = o.Number,
            ["status"] = o.Status,
            ["cancel_reason"] = o.CancelReason,
            ["member_id"] = o.MemberId,
            ["email"] = o.Email,
            ["name"] = o.Name,
            ["phone"] = o.Phone,
            ["billing"] = ToJson(o.Billing),
            ["shipping"] = ToJson(o.Shipping),
            ["shipping_method"] = o.ShippingMethod,
            ["subtotal"] = o.SubtotalCents,
            ["shipping_cents"] = o.ShippingCents,
            ["tax"] = o.TaxCents,
            ["total"] = o.TotalCents,
            ["refunded"] = o.RefundedCents,
            ["currency"] = o.Currency,
            ["payment_provider"] = o.PaymentProvider,
            ["payment_ref"] = o.PaymentRef,
            ["payment_intent"] = o.PaymentIntent,
            ["paid"] = o.PaidUtc,
            ["access_token"] = o.AccessToken,
            ["terms_version"] = o.TermsVersion,
            ["terms_accepted"] = o.TermsAcceptedUtc,
            ["waiver"] = o.WithdrawalWaiver,
            ["note"] = o.Note,
            ["tracking"] = o.Tracking,
            ["carrier"] = o.Carrier,
            ["invoice_number"] = o.InvoiceNumber,
            ["locale"] = o.Locale,
            ["small_business"] = o.SmallBusiness,
            ["reserved_until"] = o.ReservedUntilUtc,
            ["created"] = DateTime.UtcNow,
            ["updated"] = DateTime.UtcNow,
            ["discount"] = o.DiscountCents,
            ["coupon_code"] = o.CouponCode,
            ["tax_note"] = o.TaxNote,
            ["shipping_tax_bp"] = o.ShippingTaxBp,
        };
        // Returns the new row's id.
        return T("orders").InsertAsync(values, ct);
    }

    public Task<int> UpdateOrderAsync(long id, Dictionary<string, object?> changes, CancellationToken ct = default)
    {
        // Copies the caller's changes into a new dictionary and adds updated, replacing any
        // updated key the caller passed. The caller's dictionary is left unchanged.
        var values = new Dictionary<string, object?>(changes) { ["updated"] = DateTime.UtcNow };
        return T("orders").UpdateAsync(id, values, ct);
    }

    /// <summary>Status change with the cancel reason in the same write. Empty clears
    /// the reason.</summary>
    internal Task<int> SetStatusAsync(long id, string status, string cancelReason = "", CancellationToken ct = default) =>
        T("orders").UpdateAsync(id, new Dictionary<string, object?>
        {
            ["status"] = status,
            ["cancel_reason"] = cancelReason,
            ["updated"] = DateTime.UtcNow,
        }, ct);

    /// <summary>
    /// Turns the member's orders into guest orders by setting member_id to 0. The rows themselves
    /// stay.
    /// </summary>
    public Task<int> UnlinkMemberAsync(long memberId, CancellationToken ct = default) =>
        T("orders").UpdateWhereAsync(DataQuery.Everything.Eq("member_id", memberId),
            new Dictionary<string, object?> { ["member_id"] = 0L }, ct);

    /// <summary>Guest orders get linked to the account once that email registers.</summary>
    public Task<int> LinkGuestOrdersAsync(string email, long memberId, CancellationToken ct = default) =>
        T("orders").UpdateWhereAsync(DataQuery.Everything.Eq("email", email).Eq("member_id", 0L),
            new Dictionary<string, object?> { ["member_id"] = memberId }, ct);

    // ------------------------------------------------------ order items

    static OrderItem ItemOf(DataRow r) => new()
    {
        Id = r.Id,
        OrderId = r.Int("order_id"),
        ProductId = r.Int("product_id"),
        VariantId = r.Int("variant_id"),
        Title = r.Text("title"),
        VariantTitle = r.Text("variant_title"),
        Sku = r.Text("sku"),
        Kind = ProductKind.Normalise(r.Text("kind")),
        Qty = (int)r.Int("qty"),
        UnitCents = r.Int("unit"),
        TaxBp = (int)r.Int("tax_bp"),
        TaxCents = r.Int("tax"),
        LineCents = r.Int("line"),
        DiscountCents = r.Int("discount"),
    };

    public async Task<IReadOnlyList<OrderItem>> ItemsAsync(long orderId, CancellationToken ct = default)
    {
        // Lines in insertion order.
        var rows = await T("order_items").QueryAsync(DataQuery.Everything.Eq("order_id", orderId).OrderBy("id"), ct);
        return rows.Select(ItemOf).ToList();
    }

    /// <summary>The lines of many orders at once, keyed by order id, queried in chunks of 500 ids.</summary>
    public async Task<Dictionary<long, List<OrderItem>>> ItemsOfOrdersAsync(IEnumerable<long> orderIds, CancellationToken ct = default)
    {
        // Duplicate ids are dropped and the rest are queried 500 at a time, so 1200 ids take three
        // queries of 500, 500 and 200. Orders without lines are absent from the result.
        var result = new Dictionary<long, List<OrderItem>>();
        foreach (var chunk in orderIds.Distinct().Chunk(500))
        {
            var rows = await T("order_items").QueryAsync(
                DataQuery.Everything.Where("order_id", DataOp.In, chunk.ToList()).OrderBy("id"), ct);
            foreach (var item in rows.Select(ItemOf))
            {
                if (!result.TryGetValue(item.OrderId, out var list))
                    result[item.OrderId] = list = new List<OrderItem>();
                list.Add(item);
            }
        }
        return result;
    }

    /// <summary>
    /// Inserts one snapshot line and returns its id.
    /// </summary>
    public Task<long> AddItemAsync(OrderItem i, CancellationToken ct = default) => T("order_items").InsertAsync(new Dictionary<string, object?>
    {
        ["order_id"] = i.OrderId,
        ["product_id"] = i.ProductId,
        ["variant_id"] = i.VariantId,
        ["title"] = i.Title,
        ["variant_title"] = i.VariantTitle,
        ["sku"] = i.Sku,
        ["kind"] = i.Kind,
        ["qty"] = i.Qty,
        ["unit"] = i.UnitCents,
        ["tax_bp"] = i.TaxBp,
        ["tax"] = i.TaxCents,
        ["line"] = i.LineCents,
        ["discount"] = i.DiscountCents,
    }, ct);

    // ------------------------------------------------------ order events

    public sealed record OrderEvent(long Id, long OrderId, string Kind, string? Text, string? Actor, DateTime CreatedUtc);

    /// <summary>The history of an order, oldest first.</summary>
    public async Task<IReadOnlyList<OrderEvent>> EventsAsync(long orderId, CancellationToken ct = default)
    {
        // Events with the same created stamp keep insertion order through the id.
        var rows = await T("order_events").QueryAsync(
            DataQuery.Everything.Eq("order_id", orderId).OrderBy("created").OrderBy("id"), ct);
        return rows.Select(r => new OrderEvent(r.Id, r.Int("order_id"), r.Text("kind"), r.Text("text"), r.Text("actor"),
            r.Timestamp("created") ?? DateTime.UtcNow)).ToList();
    }

    /// <summary>
    /// text longer than 2000 characters is cut to its first 2000. actor defaults to "system", and
    /// data is stored as given.
    /// </summary>
    public Task<long> AddEventAsync(long orderId, string kind, string text, string actor = "system",
        JsonNode? data = null, CancellationToken ct = default) =>
        T("order_events").InsertAsync(new Dictionary<string, object?>
        {
            ["order_id"] = orderId,
            ["kind"] = kind,
            ["text"] = text.Length > 2000 ? text[..2000] : text,
            ["actor"] = actor,
            ["data"] = data,
            ["created"] = DateTime.UtcNow,
        }, ct);

    // ------------------------------------------------------ payments and webhooks

    public Task<long> AddPaymentAsync(long orderId, string provider, string reference, long amount,
        string currency, string status, CancellationToken ct = default) => T("payments").InsertAsync(new Dictionary<string, object?>
    {
        ["order_id"] = orderId,
        ["provider"] = provider,
        ["ref"] = reference,
        ["amount"] = amount,
        ["currency"] = currency,
        ["status"] = status,
        ["created"] = DateTime.UtcNow,
    }, ct);

    /// <summary>
    /// True once TryRecordWebhookAsync has stored the id.
    /// </summary>
    public async Task<bool> HasSeenWebhookAsync(string eventId, CancellationToken ct = default) =>
        await T("webhook_events").FindByAsync("event_id", eventId, ct) is not null;

    /// <summary>
    /// Record a webhook event id. False when it was already recorded, callers stop there.
    /// An insert that fails because a concurrent delivery already stored the id also answers false.
    /// </summary>
    public async Task<bool> TryRecordWebhookAsync(string eventId, string provider, CancellationToken ct = default)
    {
        // The lookup answers the common retry. A delivery that slips in between lookup and insert
        // meets the unique event_id index, and the catch below then answers false as well.
        if (await T("webhook_events").FindByAsync("event_id", eventId, ct) is not null) return false;
        try
        {
            await T("webhook_events").InsertAsync(new Dictionary<string, object?>
            {
                ["event_id"] = eventId,
                ["provider"] = provider,
                ["received"] = DateTime.UtcNow,
            }, ct);
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (await T("webhook_events").FindByAsync("event_id", eventId, ct) is not null) return false;
            throw;
        }
    }

    /// <summary>
    /// Removes a recorded webhook id again, for a record whose handling then failed.
    /// </summary>
    public Task<int> ForgetWebhookAsync(string eventId, CancellationToken ct = default) =>
        T("webhook_events").DeleteWhereAsync(DataQuery.Everything.Eq("event_id", eventId), ct);

    // ------------------------------------------------------ addresses

    public sealed record SavedAddress(long Id, long MemberId, string Label, Address Address, bool IsDefault);

    /// <summary>
    /// Splits the stored columns into a SavedAddress with its Address, label and default flag.
    /// </summary>
    static SavedAddress AddressOf(DataRow r) => new(r.Id, r.Int("member_id"), r.Text("label"),
        new Address { Name = r.Text("name"), Line1 = r.Text("line1"), Line2 = r.Text("line2"),
            Zip = r.Text("zip"), City = r.Text("city"), Country = r.Text("country"), Phone = r.Text("phone") },
        r.Bool("is_default"));

    /// <summary>
    /// The default address sorts first, then the rest in the order they were saved.
    /// </summary>
    public async Task<IReadOnlyList<SavedAddress>> AddressesAsync(long memberId, CancellationToken ct = default) =>
        (await T("addresses").QueryAsync(
            DataQuery.Everything.Eq("member_id", memberId).OrderBy("is_default", true).OrderBy("id"), ct))
            .Select(AddressOf).ToList();

    /// <summary>An address only counts when it belongs to the given member, never go by the id alone.</summary>
    public async Task<SavedAddress?> AddressAsync(long id, long memberId, CancellationToken ct = default)
    {
        // Both id and member must match, so an id belonging to another member answers null.
        var r = await T("addresses").FindAsync(DataQuery.Everything.Eq("id", id).Eq("member_id", memberId), ct);
        return r is null ? null : AddressOf(r);
    }

    public async Task<long> SaveAddressAsync(long id, long memberId, string label, Address a, bool isDefault, CancellationToken ct = default)
    {
        // Id 0 inserts. Any other id is updated only where member_id also matches, so a write
        // never lands on another member's address.
        var row = new Dictionary<string, object?>
        {
            ["member_id"] = memberId, ["label"] = label, ["name"] = a.Name,
            ["line1"] = a.Line1, ["line2"] = a.Line2, ["zip"] = a.Zip,
            ["city"] = a.City, ["country"] = a.Country, ["phone"] = a.Phone,
            ["is_default"] = isDefault,
        };
        long saved;
        if (id == 0) saved = await T("addresses").InsertAsync(row, ct);
        else
        {
            await T("addresses").UpdateWhereAsync(DataQuery.Everything.Eq("id", id).Eq("member_id", memberId), row, ct);
            saved = id;
        }
        // Only one default per member: after saving, every other address of the member is
        // unflagged. Saving address 7 as default leaves 3 and 5 with is_default false.
        if (isDefault)
        {
            await T("addresses").UpdateWhereAsync(
                DataQuery.Everything.Eq("member_id", memberId).Where("id", DataOp.Ne, saved),
                new Dictionary<string, object?> { ["is_default"] = false }, ct);
        }
        return saved;
    }

    /// <summary>
    /// Deletes only when both id and member match. Returns 0 otherwise.
    /// </summary>
    public Task<int> DeleteAddressAsync(long id, long memberId, CancellationToken ct = default) =>
        T("addresses").DeleteWhereAsync(DataQuery.Everything.Eq("id", id).Eq("member_id", memberId), ct);

    /// <summary>
    /// Removes all saved addresses of a member.
    /// </summary>
    public Task<int> DeleteAddressesOfMemberAsync(long memberId, CancellationToken ct = default) =>
        T("addresses").DeleteWhereAsync(DataQuery.Everything.Eq("member_id", memberId), ct);

    /// <summary>The distinct e-mail addresses of a member's carts that have a reminder
    /// switched on.</summary>
    public async Task<IReadOnlyList<string>> CartReminderAddressesOfMemberAsync(long memberId, CancellationToken ct = default)
    {
        // Members with an id of 0 or less get an empty list without a query.
        if (memberId <= 0) return [];
        var rows = await T("carts").QueryAsync(
            DataQuery.Everything.Eq("member_id", memberId).Eq("remind", true), ct);
        // Blank addresses are dropped, and each address appears once even when several carts carry
        // it.
        return rows.Select(r => r.Text("email")).Where(e => e.Length > 0).Distinct().ToList();
    }

    // ------------------------------------------------------ shipping

    static ShippingRate RateOf(DataRow r) => new()
    {
        Id = r.Id,
        Name = r.Text("name"),
        Countries = r.Text("countries") is { Length: > 0 } c ? c : "*",
        PriceCents = r.Int("price"),
        FreeFromCents = r.Int("free_from"),
        MaxWeightGrams = (int)r.Int("max_weight"),
        Pickup = r.Bool("pickup"),
        Active = r.Bool("active"),
        Sort = (int)r.Int("sort"),
    };

    public async Task<IReadOnlyList<ShippingRate>> RatesAsync(bool activeOnly = false, CancellationToken ct = default)
    {
        // Ordered by sort, then id.
        var q = DataQuery.Everything;
        if (activeOnly) q = q.Eq("active", true);
        var rows = await T("shipping_rates").QueryAsync(q.OrderBy("sort").OrderBy("id"), ct);
        return rows.Select(RateOf).ToList();
    }

    public async Task<ShippingRate?> RateAsync(long id, CancellationToken ct = default)
    {
        // An id of 0 or less answers null without a query.
        var r = id <= 0 ? null : await T("shipping_rates").GetAsync(id, ct);
        return r is null ? null : RateOf(r);
    }

    public async Task<long> SaveRateAsync(ShippingRate s, CancellationToken ct = default)
    {
        var values = new Dictionary<string, object?>
        {
            ["name"] = s.Name, ["countries"] = s.Countries, ["price"] = s.PriceCents,
            ["free_from"] = s.FreeFromCents, ["max_weight"] = s.MaxWeightGrams,
            ["pickup"] = s.Pickup, ["active"] = s.Active, ["sort"] = s.Sort,
        };
        // Id 0 inserts and returns the new id. Otherwise the row is updated and its id returned.
        if (s.Id == 0) return await T("shipping_rates").InsertAsync(values, ct);
        await T("shipping_rates").UpdateAsync(s.Id, values, ct);
        return s.Id;
    }

    /// <summary>
    /// Removes the rate and returns the number of rows deleted.
    /// </summary>
    public Task<int> DeleteRateAsync(long id, CancellationToken ct = default) => T("shipping_rates").DeleteAsync(id, ct);

    // ------------------------------------------------------ invoices

    public sealed record InvoiceRow(long Id, long OrderId, string Number, string Kind, DateTime IssuedUtc, string Html, string? PdfBase64, long AmountCents)
    {
        /// <summary>
        /// Only the exact kind "credit" counts as a credit note. InvoiceOfOrderAsync takes the
        /// first row that is not one.
        /// </summary>
        public bool IsCredit => Kind == "credit";

        /// <summary>The stored PDF, or no bytes when the row carries none.</summary>
        public byte[] Pdf => PdfBase64 is { Length: > 0 } b64 ? Convert.FromBase64String(b64) : [];
    }

    /// <summary>
    /// A blank kind reads as "invoice", and a missing issued stamp falls back to now.
    /// </summary>
    static InvoiceRow InvoiceOf(DataRow r) => new(r.Id, r.Int("order_id"), r.Text("number"),
        r.Text("kind") is { Length: > 0 } k ? k : "invoice",
        r.Timestamp("issued") ?? DateTime.UtcNow, r.Text("html"), r.Text("pdf"), r.Int("amount"));

    /// <summary>The order's first document that is not a credit note.</summary>
    public async Task<InvoiceRow?> InvoiceOfOrderAsync(long orderId, CancellationToken ct = default) =>
        (await T("invoices").QueryAsync(DataQuery.Everything.Eq("order_id", orderId).OrderBy("id"), ct))
        .Select(InvoiceOf).FirstOrDefault(i => !i.IsCredit);

    /// <summary>Every credit note on the order, oldest first.</summary>
    public async Task<IReadOnlyList<InvoiceRow>> CreditNotesOfOrderAsync(long orderId, CancellationToken ct = default) =>
        (await T("invoices").QueryAsync(DataQuery.Everything.Eq("order_id", orderId).OrderBy("id", false), ct))
        .Select(InvoiceOf).Where(i => i.IsCredit).ToList();

    /// <summary>A document by its number, only when it sits on this order.</summary>
    public async Task<InvoiceRow?> DocumentOfOrderAsync(long orderId, string number, CancellationToken ct = default)
    {
        // Numbers are unique, so the lookup finds at most one row. The order check keeps an order
        // page from showing a document that belongs to another order.
        var r = await T("invoices").FindByAsync("number", number, ct);
        return r is not null && r.Int("order_id") == orderId ? InvoiceOf(r) : null;
    }

    /// <summary>
    /// Stores the PDF bytes as base64 text and stamps issued now. InvoiceRow.Pdf turns them back
    /// into bytes.
    /// </summary>
    public Task<long> AddInvoiceAsync(long orderId, string number, string kind, string html, byte[] pdf,
        long amountCents, CancellationToken ct = default) =>
        T("invoices").InsertAsync(new Dictionary<string, object?>
        {
            ["order_id"] = orderId,
            ["number"] = number,
            ["kind"] = kind,
            ["issued"] = DateTime.UtcNow,
            ["html"] = html,
            ["pdf"] = Convert.ToBase64String(pdf),
            ["amount"] = amountCents,
        }, ct);

    // ------------------------------------------------------ coupons

    static Coupon CouponOf(DataRow r) => new()
    {
        Id = r.Id,
        Code = r.Text("code"),
        Kind = CouponKind.Normalise(r.Text("kind")),
        Value = r.Int("value"),
        MinOrderCents = r.Int("min_order"),
        MaxUses = (int)r.Int("max_uses"),
        Used = (int)r.Int("used"),
        OncePerCustomer = r.Bool("per_customer"),
        StartsUtc = r.Timestamp("starts"),
        ExpiresUtc = r.Timestamp("expires"),
        Category = r.Text("category"),
        Active = r.Bool("active"),
        Note = r.Text("note"),
        CreatedUtc = r.Timestamp("created") ?? DateTime.UtcNow,
    };

    public async Task<IReadOnlyList<Coupon>> CouponsAsync(CancellationToken ct = default)
    {
        // Newest first, with the id breaking ties.
        var rows = await T("coupons").QueryAsync(DataQuery.Everything.OrderBy("created", true).OrderBy("id", true), ct);
        return rows.Select(CouponOf).ToList();
    }

    public async Task<Coupon?> CouponAsync(long id, CancellationToken ct = default)
    {
        // An id of 0 or less answers null without a query.
        var r = id <= 0 ? null : await T("coupons").GetAsync(id, ct);
        return r is null ? null : CouponOf(r);
    }

    /// <summary>Looks the code up in its normalised form.</summary>
    public async Task<Coupon?> CouponByCodeAsync(string code, CancellationToken ct = default)
    {
        // A null or empty code answers null.
        if (string.IsNullOrEmpty(code)) return null;
        // The typed code is normalised with Coupon.NormaliseCode before it is compared with the
        // stored column.
        var r = await T("coupons").FindByAsync("code", Coupon.NormaliseCode(code), ct);
        return r is null ? null : CouponOf(r);
    }

    /// <summary>Insert or write back a full row. False and no id when another row
    /// already holds that code.</summary>
    public async Task<(bool Ok, long Id)> SaveCouponAsync(Coupon c, CancellationToken ct = default)
    {
        // The code column is unique. A row with this code answers (false, 0) unless it is the
        // coupon being saved.
        var taken = await T("coupons").FindByAsync("code", c.Code, ct);
        if (taken is not null && taken.Id != c.Id) return (false, 0);

        // used is not written, so editing a coupon never resets its redemption counter.
        var values = new Dictionary<string, object?>
        {
            ["code"] = c.Code, ["kind"] = c.Kind, ["value"] = c.Value,
            ["min_order"] = c.MinOrderCents, ["max_uses"] = c.MaxUses,
            ["per_customer"] = c.OncePerCustomer, ["starts"] = c.StartsUtc,
            ["expires"] = c.ExpiresUtc, ["category"] = c.Category, ["active"] = c.Active,
            ["note"] = c.Note,
        };
        if (c.Id == 0)
        {
            // Only a new row gets created.
            values["created"] = DateTime.UtcNow;
            return (true, await T("coupons").InsertAsync(values, ct));
        }
        await T("coupons").UpdateAsync(c.Id, values, ct);
        return (true, c.Id);
    }

    public Task<int> DeleteCouponAsync(long id, CancellationToken ct = default) => T("coupons").DeleteAsync(id, ct);

    /// <summary>Counts one redemption, as a column increment rather than a read-modify-write.</summary>
    public async Task UseCouponAsync(string code, CancellationToken ct = default)
    {
        // An unknown code changes nothing. The increment has no floor.
        var r = await T("coupons").FindByAsync("code", code, ct);
        if (r is not null) await T("coupons").IncrementAsync(r.Id, "used", 1, null, ct);
    }

    /// <summary>Counts a redemption back off. Floored at zero.</summary>
    public async Task ReleaseCouponAsync(string code, CancellationToken ct = default)
    {
        // Passes a floor of 0 to IncrementAsync, so releasing a code with used already at 0 does
        // not go negative.
        var r = await T("coupons").FindByAsync("code", code, ct);
        if (r is not null) await T("coupons").IncrementAsync(r.Id, "used", -1, 0, ct);
    }

    /// <summary>Orders of one customer with the code, cancelled ones not counted.</summary>
    public Task<long> CouponOrdersOfAsync(string code, string email, CancellationToken ct = default) =>
        T("orders").CountAsync(DataQuery.Everything.Eq("coupon_code", code)
            .Eq("email", email.Trim().ToLowerInvariant()).Where("status", DataOp.Ne, "cancelled"), ct);

    /// <summary>Orders carrying one coupon code, cancelled ones not counted.</summary>
    public Task<long> OrdersWithCouponAsync(string code, CancellationToken ct = default) =>
        T("orders").CountAsync(DataQuery.Everything.Eq("coupon_code", code).Where("status", DataOp.Ne, "cancelled"), ct);

    // ------------------------------------------------------ downloads

    public sealed record DownloadRow(long Id, long OrderId, long FileId, string TokenHash, DateTime ExpiresUtc,
        int MaxDownloads, int Count, bool Revoked);

    /// <summary>
    /// A missing expires stamp reads as the current time.
    /// </summary>
    static DownloadRow DownloadOf(DataRow r) => new(r.Id, r.Int("order_id"), r.Int("file_id"), r.Text("token_hash"),
        r.Timestamp("expires") ?? DateTime.UtcNow, (int)r.Int("max_downloads"), (int)r.Int("count"), r.Bool("revoked"));

    /// <summary>
    /// Every grant starts with count 0 and not revoked.
    /// </summary>
    public Task<long> AddDownloadAsync(long orderId, long fileId, string tokenHash, DateTime expiresUtc, int maxDownloads,
        CancellationToken ct = default) => T("downloads").InsertAsync(new Dictionary<string, object?>
    {
        ["order_id"] = orderId,
        ["file_id"] = fileId,
        ["token_hash"] = tokenHash,
        ["expires"] = expiresUtc,
        ["max_downloads"] = maxDownloads,
        ["count"] = 0L,
        ["revoked"] = false,
        ["created"] = DateTime.UtcNow,
    }, ct);

    /// <summary>Lookup is by hash only, the token itself lives just in the mail.</summary>
    public async Task<DownloadRow?> DownloadByHashAsync(string tokenHash, CancellationToken ct = default)
    {
        // Finds the grant by its stored token hash, through the unique index.
        var r = await T("downloads").FindByAsync("token_hash", tokenHash, ct);
        return r is null ? null : DownloadOf(r);
    }

    public async Task<IReadOnlyList<DownloadRow>> DownloadsOfOrderAsync(long orderId, CancellationToken ct = default)
    {
        // Grants in the order they were created.
        var rows = await T("downloads").QueryAsync(DataQuery.Everything.Eq("order_id", orderId).OrderBy("id"), ct);
        return rows.Select(DownloadOf).ToList();
    }

    /// <summary>Counts one completed download. Returns false once a non-zero cap is
    /// reached, callers then must not serve the bytes.</summary>
    public async Task<bool> TryCountDownloadAsync(DownloadRow d, CancellationToken ct = default)
    {
        // Increments first and checks afterwards, so two downloads at once cannot both see room
        // under the cap. With a cap of 3 and a count of 3, the increment gives 4, which is over
        // the cap, and the count is set back to 3 with false.
        var table = T("downloads");
        var left = await table.IncrementAsync(d.Id, "count", 1, null, ct);
        if (left is null) return false;
        // A MaxDownloads of 0 skips the check, so the count keeps rising without limit.
        if (d.MaxDownloads > 0 && left.Value > d.MaxDownloads)
        {
            // Over the cap after all, give the count back.
            await table.IncrementAsync(d.Id, "count", -1, null, ct);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Flags every grant of the order as revoked and returns how many rows changed.
    /// </summary>
    public Task<int> RevokeDownloadsAsync(long orderId, CancellationToken ct = default) =>
        T("downloads").UpdateWhereAsync(DataQuery.Everything.Eq("order_id", orderId),
            new Dictionary<string, object?> { ["revoked"] = true }, ct);

    // ------------------------------------------------------ numbering

    public Task LockForWriteAsync(CancellationToken ct = default) =>
        T("sequences").UpdateWhereAsync(DataQuery.Everything.Eq("name", "__lock"),
            new Dictionary<string, object?> { ["value"] = 0L }, ct);

    /// <summary>
    /// Hands out the next value of the named counter, creating the counter first when it does not
    /// exist.
    /// </summary>
    public Task<long> NextAsync(string name, long start, CancellationToken ct = default) =>
        NextCoreAsync(name, start, ct);

    private async Task<long> NextCoreAsync(string name, long start, CancellationToken ct)
    {
        // The row is seeded with start minus one, floored at 0, so a counter that steps by one
        // hands out start first. A start of 1000 seeds 999.
        var t = T("sequences");
        // An insert error means another request created this very row between find and insert.
        if (await t.FindByAsync("name", name, ct) is null)
        {
            try { await t.InsertAsync(new Dictionary<string, object?> { ["name"] = name, ["value"] = Math.Max(0L, start - 1) }, ct); }
            catch { /* lost the race for the row itself, the increment below still hands each caller a distinct number */ }
        }
        return await t.NextNumberAsync(name, "name", "value", ct);
    }

    // ------------------------------------------------------ stock

    public async Task<bool> TakeStockAsync(Product p, Variant? v, int qty, CancellationToken ct = default)
    {
        // A variant that tracks stock takes from its own counter. A null answer from
        // IncrementAsync counts as failure.
        if (v is not null && v.TrackStock)
            return (await T("variants").IncrementAsync(v.Id, "stock", -qty, 0, ct)) is not null;
        // An untracked variant falls through to the product. An untracked product answers true
        // without writing anything.
        return !p.TrackStock || (await T("products").IncrementAsync(p.Id, "stock", -qty, 0, ct)) is not null;
    }

    public async Task ReturnStockAsync(long productId, long variantId, int qty, CancellationToken ct = default)
    {
        // Reloads the variant rather than trusting the caller, so a variant that stopped tracking
        // sends the units back to the product instead.
        if (variantId > 0)
        {
            var v = await VariantAsync(variantId, ct);
            if (v is not null && v.TrackStock)
            {
                await T("variants").IncrementAsync(variantId, "stock", qty, null, ct);
                return;
            }
        }
        var p = await ProductAsync(productId, ct);
        // A product that no longer exists or does not track stock takes nothing back.
        if (p is not null && p.TrackStock) await T("products").IncrementAsync(productId, "stock", qty, null, ct);
    }

    public async Task<IReadOnlyList<Product>> LowStockAsync(int threshold, CancellationToken ct = default)
    {
        // Active, tracked products at or below the threshold, lowest stock first. A threshold of 5
        // lists products holding 0 to 5.
        var rows = await T("products").QueryAsync(
            DataQuery.Everything.Eq("active", true).Eq("track_stock", true).Where("stock", DataOp.Lte, threshold).OrderBy("stock"), ct);
        return rows.Select(ProductOf).ToList();
    }

    /// <summary>Product ids by units sold, best first. Covers paid, shipped and completed
    /// orders, of which the newest 2000 are tallied.</summary>
    public async Task<List<long>> TopSellerIdsAsync(int take, CancellationToken ct = default) =>
        (await TopSellersAsync(take, ct)).Select(t => t.ProductId).ToList();

    /// <summary>Bestsellers with their sold units, best first.</summary>
    public async Task<List<(long ProductId, long Units)>> TopSellersAsync(int take, CancellationToken ct = default)
    {
        // Only the newest 2000 orders in these three statuses are counted, which keeps both
        // queries bounded.
        var orders = await T("orders").QueryAsync(
            DataQuery.Everything.Where("status", DataOp.In, new List<string> { "paid", "shipped", "completed" }).OrderBy("created", true).Page(0, 2000), ct);
        var ids = orders.Select(r => r.Id).ToList();
        if (ids.Count == 0) return [];
        var sold = new Dictionary<long, long>();
        // One IN query for the lines of every counted order.
        var items = await T("order_items").QueryAsync(DataQuery.Everything.Where("order_id", DataOp.In, ids), ct);
        foreach (var i in items)
        {
            var pid = i.Int("product_id");
            // Lines without a product id are skipped. Quantities add up per product.
            if (pid > 0) sold[pid] = sold.GetValueOrDefault(pid) + i.Int("qty");
        }
        // The most units come first, and equal units sort by the lower product id.
        var ranked = sold.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Select(kv => kv.Key).ToList();
        // Products that no longer exist or are switched off drop out before the first `take` are kept.
        var avail = (await ProductsByIdsAsync(ranked, ct)).Where(p => p.Active).Select(p => p.Id).ToHashSet();
        // A take of 0 or less still keeps one. With take 3 and ranked ids 8, 4, 9, 2, where 4 is
        // switched off, the result is 8, 9 and 2.
        return ranked.Where(avail.Contains).Take(Math.Max(1, take)).Select(id => (id, sold[id])).ToList();
    }

    // ------------------------------------------------------ customers

    public sealed record CustomerRow(string Email, string Name, long MemberId, int Orders, long SpentCents, DateTime LastOrderUtc);

    /// <summary>Distinct buyers aggregated from the orders table itself, there is no
    /// separate customer table. Keyed by lower-cased email, counts every order including
    /// unpaid ones, spend only counts from paid statuses.</summary>
    public async Task<IReadOnlyList<CustomerRow>> CustomersAsync(CancellationToken ct = default)
    {
        // Newest first, so the first row of every group below is that customer's latest order.
        var rows = await T("orders").QueryAsync(DataQuery.Everything.OrderBy("created", true), ct);
        // Case does not matter when grouping emails, so "Ann@x" and "ann@x" count as one buyer.
        // Orders with a blank email are left out.
        return rows
            .GroupBy(r => r.Text("email").ToLowerInvariant())
            .Where(g => g.Key.Length > 0)
            .Select(g =>
            {
                // Name and last order date come from the newest order.
                var first = g.First(); // newest order, for name and last order date
                // Spend is the total minus refunds over orders whose status OrderStatus.IsPaid
                // accepts. Orders counts every order of the group.
                var counted = g.Where(r => OrderStatus.IsPaid(r.Text("status")));
                return new CustomerRow(
                    Email: g.Key,
                    Name: first.Text("name"),
                    MemberId: g.Select(r => r.Int("member_id")).FirstOrDefault(m => m > 0),
                    Orders: g.Count(),
                    SpentCents: counted.Sum(r => r.Int("total") - r.Int("refunded")),
                    LastOrderUtc: first.Timestamp("created") ?? DateTime.UtcNow);
            })
            .OrderByDescending(c => c.LastOrderUtc)
            .ToList();
    }

    public async Task<IReadOnlyList<Order>> OrdersOfMemberAsync(long memberId, CancellationToken ct = default)
    {
        // An id of 0 or less answers empty, so the unfiltered memberId 0 path in OrdersAsync is
        // never reached from here.
        if (memberId <= 0) return Array.Empty<Order>();
        return (await OrdersAsync(memberId: memberId, ct: ct)).Items;
    }

    public async Task<Product?> ProductBySkuAsync(string sku, CancellationToken ct = default)
    {
        // Several products could share a SKU; the lowest id wins. The row is then reloaded through
        // ProductAsync, so the result is localized.
        var r = sku.Length == 0 ? null
            : await T("products").FindAsync(DataQuery.Everything.Eq("sku", sku).OrderBy("id"), ct);
        return r is null ? null : await ProductAsync(r.Id, ct);
    }

    public async Task<Variant?> VariantBySkuAsync(string sku, CancellationToken ct = default)
    {
        // The lowest id wins here as well.
        var r = sku.Length == 0 ? null
            : await T("variants").FindAsync(DataQuery.Everything.Eq("sku", sku).OrderBy("id"), ct);
        return r is null ? null : await VariantAsync(r.Id, ct);
    }

    /// <summary>What a barcode scan asks for: the owning product and the variant when there
    /// is one. A product SKU wins over a variant SKU.</summary>
    public async Task<(Product? Product, Variant? Variant)> BySkuAsync(string sku, CancellationToken ct = default)
    {
        // A product SKU wins, and the variant lookup only runs when no product has the code.
        var p = await ProductBySkuAsync(sku, ct);
        if (p is not null) return (p, null);
        var v = await VariantBySkuAsync(sku, ct);
        // A variant whose product no longer exists answers (null, null) instead of a variant
        // without an owner.
        if (v is not null && await ProductAsync(v.ProductId, ct) is { } owner) return (owner, v);
        return (null, null);
    }

    /// <summary>One page of products for the API, optionally only those changed since a
    /// point in time, with the total of matching rows.</summary>
    public async Task<(IReadOnlyList<Product> Items, long Total)> ProductsForApiAsync(
        DateTime? updatedSince, bool? active, int skip, int take, CancellationToken ct = default)
    {
        // Both filters are optional. updated is stamped by every write path that goes through
        // Values or TouchProductAsync.
        var q = DataQuery.Everything;
        if (updatedSince is DateTime s) q = q.Where("updated", DataOp.Gte, s);
        if (active is bool a) q = q.Eq("active", a);
        var total = await T("products").CountAsync(q, ct);
        // Ordered by id, so pages stay stable while rows change. These rows are not localized.
        var rows = await T("products").QueryAsync(q.OrderBy("id").Page(skip, take), ct);
        return (rows.Select(ProductOf).ToList(), total);
    }

    /// <summary>Marks the product as changed.</summary>
    private Task TouchProductAsync(long productId, CancellationToken ct) =>
        T("products").UpdateAsync(productId, new Dictionary<string, object?> { ["updated"] = DateTime.UtcNow }, ct);

    /// <summary>Set an exact stock value; null switches stock tracking off.</summary>
    public async Task SetStockAsync(Product p, Variant? v, long? stock, CancellationToken ct = default)
    {
        // A null stock switches tracking off and stores 0. Any other value switches tracking on
        // with that exact count.
        var changes = new Dictionary<string, object?> { ["track_stock"] = stock is not null, ["stock"] = stock ?? 0L };
        if (v is not null)
        {
            // Variants carry no updated column, so the product is stamped instead.
            await T("variants").UpdateAsync(v.Id, changes, ct);
            await TouchProductAsync(v.ProductId, ct);
            return;
        }
        changes["updated"] = DateTime.UtcNow;
        await T("products").UpdateAsync(p.Id, changes, ct);
    }

    /// <summary>
    /// Add or remove stock (negative delta clamps at zero). Returns the new value or
    /// null when the product or variant is not tracked at all.
    /// </summary>
    public async Task<long?> AddStockAsync(Product p, Variant? v, long delta, CancellationToken ct = default)
    {
        // An untracked row answers null without writing. The floor of 0 is passed to
        // IncrementAsync, and the product is stamped only when the increment answers a value.
        if (v is not null)
        {
            if (!v.TrackStock) return null;
            var left = await T("variants").IncrementAsync(v.Id, "stock", delta, 0, ct);
            if (left is not null) await TouchProductAsync(v.ProductId, ct);
            return left;
        }
        if (!p.TrackStock) return null;
        var now = await T("products").IncrementAsync(p.Id, "stock", delta, 0, ct);
        if (now is not null) await TouchProductAsync(p.Id, ct);
        return now;
    }

    /// <summary>
    /// Change the list price, the strike-through compare price, or both in one go. Only
    /// the given values are written; the compare price never goes below zero.
    /// </summary>
    public Task SetPriceAsync(long productId, long? priceCents, long? compareCents, CancellationToken ct = default)
    {
        // updated is always written, even when both prices are null.
        var changes = new Dictionary<string, object?> { ["updated"] = DateTime.UtcNow };
        if (priceCents is long price) changes["price_cents"] = price;
        // A compare price below zero is stored as 0.
        if (compareCents is long compare) changes["compare_cents"] = Math.Max(0, compare);
        return T("products").UpdateAsync(productId, changes, ct);
    }

    /// <summary>Sets the price delta of a variant.</summary>
    public async Task SetVariantDeltaAsync(Variant v, long deltaCents, CancellationToken ct = default)
    {
        // Writes the delta, then stamps the product, because the variant has no updated column.
        await T("variants").UpdateAsync(v.Id, new Dictionary<string, object?> { ["price_delta"] = deltaCents }, ct);
        await TouchProductAsync(v.ProductId, ct);
    }

    // ------------------------------------------------------ brands

    static Brand BrandOf(DataRow r) => new()
    {
        Id = r.Id,
        Slug = r.Text("slug"),
        Name = r.Text("name"),
        Logo = r.Text("logo"),
        Image = r.Text("image"),
        Summary = r.Text("summary"),
        DetailsHtml = r.Text("details"),
        Website = r.Text("website"),
        SeoTitle = r.Text("seo_title"),
        SeoDescription = r.Text("seo_description"),
        Featured = r.Bool("featured"),
        Badge = r.Text("badge"),
        Active = r.Bool("active"),
        Sort = (int)r.Int("sort"),
        UpdatedUtc = r.Timestamp("updated") ?? DateTime.UtcNow,
    };

    public async Task<IReadOnlyList<Brand>> BrandsAsync(bool activeOnly = false, CancellationToken ct = default)
    {
        var q = DataQuery.Everything;
        if (activeOnly) q = q.Eq("active", true);
        // Featured brands first, then the manual sort column, then the name.
        var rows = await T("brands").QueryAsync(q.OrderBy("featured", true).OrderBy("sort").OrderBy("name"), ct);
        return rows.Select(BrandOf).ToList();
    }

    public async Task<Brand?> BrandAsync(long id, CancellationToken ct = default)
    {
        // An id of 0 or less answers null without a query.
        var r = id <= 0 ? null : await T("brands").GetAsync(id, ct);
        return r is null ? null : BrandOf(r);
    }

    public async Task<Brand?> BrandBySlugAsync(string slug, CancellationToken ct = default)
    {
        // An empty slug answers null without a query.
        if (slug.Length == 0) return null;
        var r = await T("brands").FindByAsync("slug", slug, ct);
        return r is null ? null : BrandOf(r);
    }

    /// <summary>New rows pass a slug the caller already resolved against its siblings,
    /// existing rows never change their own.</summary>
    public async Task<long> SaveBrandAsync(Brand b, CancellationToken ct = default)
    {
        // The badge is cleaned by ShopBrands.CleanBadge and updated is stamped. An update keeps
        // the stored slug, and only the insert branch writes one.
        var row = new Dictionary<string, object?>
        {
            ["name"] = b.Name,
            ["logo"] = b.Logo,
            ["image"] = b.Image,
            ["summary"] = b.Summary,
            ["details"] = b.DetailsHtml,
            ["website"] = b.Website,
            ["seo_title"] = b.SeoTitle,
            ["seo_description"] = b.SeoDescription,
            ["featured"] = b.Featured,
            ["badge"] = ShopBrands.CleanBadge(b.Badge),
            ["active"] = b.Active,
            ["sort"] = b.Sort,
            ["updated"] = DateTime.UtcNow,
        };
        if (b.Id > 0)
        {
            await T("brands").UpdateAsync(b.Id, row, ct);
            return b.Id;
        }
        row["slug"] = b.Slug;
        return await T("brands").InsertAsync(row, ct);
    }

    /// <summary>Products that carried the brand go back to blank rather than holding
    /// on to a link nothing resolves any more. An id that is not there is nothing to do.</summary>
    public async Task DeleteBrandAsync(long id, CancellationToken ct = default)
    {
        // Products are cleared by the brand's slug before the row goes, so no product points at a
        // slug that no longer resolves.
        var b = await T("brands").GetAsync(id, ct);
        if (b is null) return;
        await T("products").UpdateWhereAsync(DataQuery.Everything.Eq("brand", b.Text("slug")),
            new Dictionary<string, object?> { ["brand"] = "" }, ct);
        await T("brands").DeleteAsync(id, ct);
    }

    /// <summary>Writes a brand slug onto a product, or blank to clear it.</summary>
    public Task<int> SetProductBrandAsync(long productId, string brandSlug, CancellationToken ct = default) =>
        T("products").UpdateAsync(productId, new Dictionary<string, object?> { ["brand"] = brandSlug }, ct);

    /// <summary>How many products carry each brand slug. Inactive rows are left out by
    /// default.</summary>
    public async Task<Dictionary<string, int>> BrandCountsAsync(bool activeOnly = true, CancellationToken ct = default)
    {
        // Rows with a blank brand are excluded in the query, and again in memory. Counting is
        // case-sensitive by slug.
        var q = DataQuery.Everything.Where("brand", DataOp.Ne, "");
        if (activeOnly) q = q.Eq("active", true);
        var rows = await T("products").QueryAsync(q, ct);
        return rows.Select(r => r.Text("brand")).Where(s => s.Length > 0)
            .GroupBy(s => s, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
    }

    /// <summary>A slug no brand holds yet.</summary>
    public async Task<string> FreeBrandSlugAsync(string wanted, CancellationToken ct = default)
    {
        // Starts from PluginText.Slugify and appends -2, -3 and so on until no brand holds the
        // slug. If "Acme" slugifies to "acme" and that slug is taken, the result is "acme-2". Text
        // that slugifies to nothing answers "".
        var slug = PluginText.Slugify(wanted);
        if (slug.Length == 0) return "";
        var baseSlug = slug;
        var n = 2;
        while (await T("brands").FindByAsync("slug", slug, ct) is not null) slug = $"{baseSlug}-{n++}";
        return slug;
    }

    /// <summary>Resolves a catalogue's brand column to a row. The same slug, the same name
    /// regardless of case, or a name with the same slug picks the same brand. With create
    /// off an unknown name answers null. A blank input answers null without asking around.</summary>
    public async Task<Brand?> ResolveBrandAsync(string text, bool create, CancellationToken ct = default)
    {
        // Null or blank text answers null without any query.
        var t = (text ?? "").Trim();
        if (t.Length == 0) return null;

        // The slug the row holds, the spelling a link or a catalogue file uses.
        var bySlug = await BrandBySlugAsync(t, ct);
        // The text is first taken as a slug exactly as given.
        if (bySlug is not null) return bySlug;

        // Every brand, inactive ones included, so an import never creates a second row for a maker
        // that is merely switched off.
        var all = await BrandsAsync(false, ct);
        // Exactly as the catalogue spells it, checked before the slugifier folds the
        // accents off.
        var identical = all.FirstOrDefault(b => string.Equals(b.Name, t, StringComparison.OrdinalIgnoreCase));
        // The name is compared ignoring case but keeping accents.
        if (identical is not null) return identical;
        // The last match compares slugs, so differing punctuation or accents in a name still find
        // the same row.
        var normalized = all.FirstOrDefault(b => b.Slug == PluginText.Slugify(t));
        if (normalized is not null) return normalized;
        // The creating path needs create on and a free slug. Blank slugs answer null.
        if (!create) return null;

        var slug = await FreeBrandSlugAsync(t, ct);
        if (slug.Length == 0) return null;
        // The row should not carry an essay as a name.
        var name = t.Length > 120 ? t[..120] : t;
        // The new brand takes the number of existing brands as its sort value, and is read back
        // through BrandAsync so the caller gets the stored row.
        var id = await SaveBrandAsync(new Brand { Slug = slug, Name = name, Sort = all.Count }, ct);
        return await BrandAsync(id, ct);
    }

    // ------------------------------------------------------ translations

    /// <summary>
    /// The texts stored for the active locale, once per store instance. An empty dictionary
    /// where no locale is active or nothing was translated into it.
    /// </summary>
    private async Task<Dictionary<(string kind, long refId), Translation>> TranslationsAsync(CancellationToken ct)
    {
        // The cache lives as long as the instance. A translation saved after the first read is not
        // seen by this instance.
        if (_translations is not null) return _translations;
        // Set before the locale check, so an instance without a locale keeps an empty dictionary
        // and never queries again.
        _translations = new();
        if (_locale is null) return _translations;
        // One query for every kind of the active locale. Rows are keyed by kind and ref_id, such
        // as ("product", 12).
        foreach (var r in await T("translations").QueryAsync(DataQuery.Everything.Eq("locale", _locale), ct))
            _translations[(r.Text("kind"), r.Int("ref_id"))] = TranslationOf(r);
        return _translations;
    }

    /// <summary>
    /// Takes the five text columns in the order the Translation record declares them.
    /// </summary>
    private static Translation TranslationOf(DataRow r) => new(
        r.Text("title"), r.Text("summary"), r.Text("description"),
        r.Text("seo_title"), r.Text("seo_description"));

    /// <summary>A translated text stands in for the base one only where it actually says something.</summary>
    private static string Pick(string own, string main) => string.IsNullOrWhiteSpace(own) ? main : own;

    /// <summary>Paints the active locale's texts over the products. Ids, slugs, prices and
    /// stock stay as they are.</summary>
    private async Task<IReadOnlyList<Product>> LocalizeAsync(IReadOnlyList<Product> list, CancellationToken ct)
    {
        // Without a locale, or with an empty list, the input list itself is returned unchanged.
        if (_locale is null || list.Count == 0) return list;
        var tr = await TranslationsAsync(ct);
        if (tr.Count == 0) return list;
        // Only the five texts are replaced, and through Pick, so a blank translated summary keeps
        // the base summary. Products without a translation row pass through as they are.
        return list.Select(p => tr.TryGetValue(("product", p.Id), out var t) switch
        {
            true => p with
            {
                Title = Pick(t.Title, p.Title),
                Summary = Pick(t.Summary, p.Summary),
                DescriptionHtml = Pick(t.Description, p.DescriptionHtml),
                SeoTitle = Pick(t.SeoTitle, p.SeoTitle),
                SeoDescription = Pick(t.SeoDescription, p.SeoDescription),
            },
            _ => p,
        }).ToList();
    }

    /// <summary>
    /// Wraps one product in a list so the single and list paths share the same rules.
    /// </summary>
    private async Task<Product?> LocalizeAsync(Product? p, CancellationToken ct) =>
        p is null ? null : (await LocalizeAsync([p], ct))[0];

    /// <summary>
    /// Categories use the same cache as products, keyed under "category".
    /// </summary>
    private async Task<IReadOnlyList<Category>> LocalizeAsync(IReadOnlyList<Category> list, CancellationToken ct)
    {
        if (_locale is null || list.Count == 0) return list;
        var tr = await TranslationsAsync(ct);
        if (tr.Count == 0) return list;
        // Only the name and the description change. Slug, parent and rule stay as stored.
        return list.Select(c => tr.TryGetValue(("category", c.Id), out var t) switch
        {
            true => c with
            {
                // A category has no title of its own, the translated title becomes its name.
                Name = Pick(t.Title, c.Name),
                Description = Pick(t.Description, c.Description),
            },
            _ => c,
        }).ToList();
    }

    /// <summary>
    /// Single-category form of the list overload above.
    /// </summary>
    private async Task<Category?> LocalizeAsync(Category? c, CancellationToken ct) =>
        c is null ? null : (await LocalizeAsync([c], ct))[0];

    /// <summary>
    /// The stored texts for one page in every language, keyed by locale code.
    /// </summary>
    public async Task<Dictionary<string, Translation>> TranslationsOfAsync(string kind, long refId, CancellationToken ct = default)
    {
        // Every locale's row for one product or category, whatever the active locale is. The
        // dictionary ignores case in the locale keys.
        var rows = await T("translations").QueryAsync(
            DataQuery.Everything.Eq("kind", kind).Eq("ref_id", refId), ct);
        return rows.ToDictionary(r => r.Text("locale"), TranslationOf, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes one language's texts, and deletes the row again once every text has been
    /// taken away.
    /// </summary>
    public async Task SaveTranslationAsync(string kind, long refId, string locale, Translation t, CancellationToken ct = default)
    {
        // At most one row per kind, ref_id and locale, which the unique index on those three
        // columns guarantees.
        var row = await T("translations").FindAsync(DataQuery.Everything
            .Eq("kind", kind).Eq("ref_id", refId).Eq("locale", locale), ct);
        // An empty translation removes the row rather than storing blanks. Saving an all-blank
        // form therefore takes the language away.
        if (t.IsEmpty)
        {
            if (row is not null) await T("translations").DeleteAsync(row.Id, ct);
            return;
        }
        // Every text is trimmed except the description, whose HTML is kept exactly as entered.
        var values = new Dictionary<string, object?>
        {
            ["kind"] = kind,
            ["ref_id"] = refId,
            ["locale"] = locale,
            ["title"] = t.Title.Trim(),
            ["summary"] = t.Summary.Trim(),
            ["description"] = t.Description,
            ["seo_title"] = t.SeoTitle.Trim(),
            ["seo_description"] = t.SeoDescription.Trim(),
        };
        if (row is null) await T("translations").InsertAsync(values, ct);
        else await T("translations").UpdateAsync(row.Id, values, ct);
    }

    // ------------------------------------------------------ old slugs

    /// <summary>
    /// Remembers a slug a product is about to give up, so a link out in the world to the
    /// old address keeps working.
    /// </summary>
    public async Task RememberSlugAsync(string oldSlug, long productId, CancellationToken ct = default)
    {
        // Blank slugs and product ids of 0 or less are ignored.
        if (string.IsNullOrWhiteSpace(oldSlug) || productId <= 0) return;
        // old_slug is unique, so a slug that is already remembered is moved to the new product
        // rather than inserted twice.
        var row = await T("slug_redirects").FindByAsync("old_slug", oldSlug, ct);
        if (row is null)
        {
            await T("slug_redirects").InsertAsync(new Dictionary<string, object?>
            {
                ["old_slug"] = oldSlug,
                ["product_id"] = productId,
            }, ct);
            return;
        }
        // Already remembered, point at the latest product.
        await T("slug_redirects").UpdateAsync(row.Id, new Dictionary<string, object?> { ["product_id"] = productId }, ct);
    }

    /// <summary>
    /// Takes a slug back off the redirect list, for when a product is given that very
    /// slug again.
    /// </summary>
    public async Task ForgetRedirectAsync(string slug, CancellationToken ct = default)
    {
        // Removes the slug from the redirect table when a row holds it, and does nothing
        // otherwise.
        var row = await T("slug_redirects").FindByAsync("old_slug", slug, ct);
        if (row is not null) await T("slug_redirects").DeleteAsync(row.Id, ct);
    }

    /// <summary>The product behind a slug it used to carry, or null when there is none.</summary>
    public async Task<Product?> ProductByOldSlugAsync(string slug, CancellationToken ct = default)
    {
        // Goes through ProductAsync, so the product comes back localized like any other storefront
        // read.
        var row = await T("slug_redirects").FindByAsync("old_slug", slug, ct);
        var id = row?.Int("product_id") ?? 0;
        // A missing redirect row reads as id 0 and answers null.
        return id > 0 ? await ProductAsync(id, ct) : null;
    }

    // ------------------------------------------------------ copying

    /// <summary>
    /// Makes a switched-off copy of a product with a fresh slug, the copy word in the
    /// title and no SKU. Active variants, attribute values and translations come along.
    /// </summary>
    public async Task<long> DuplicateProductAsync(long id, string copyWord, CancellationToken ct = default)
    {
        // An unknown id answers 0, and nothing is copied.
        var p = await ProductAsync(id, ct);
        if (p is null) return 0;
        // The copy's slug is the source slug with "-kopie" appended, or "produkt-kopie" when the
        // source has none, then numbered until free. "shirt" gives "shirt-kopie", or
        // "shirt-kopie-2" when that is taken.
        var baseSlug = (p.Slug.Length > 0 ? p.Slug : "produkt") + "-kopie";
        var slug = baseSlug;
        var n = 2;
        while (await SlugTakenAsync(slug, 0, ct)) slug = $"{baseSlug}-{n++}";
        // Saved as a new row because Id is 0. The copy is switched off, not featured and has no
        // SKU, so it cannot clash with the original's SKU.
        var newId = await SaveProductAsync(p with
        {
            Id = 0,
            Slug = slug,
            Title = p.Title + " (" + copyWord + ")",
            Active = false,
            Featured = false,
            Sku = "",
        }, ct);
        // Only active variants come along, each as a new row with an empty SKU.
        foreach (var v in await VariantsAsync(id, true, ct))
            await SaveVariantAsync(v with { Id = 0, ProductId = newId, Sku = "" }, ct);
        // Attribute values are copied one attribute at a time.
        foreach (var (attrId, values) in await ProductValuesAsync(id, ct))
            await SetProductAttrAsync(newId, attrId, values, ct);
        // Every stored language is copied, whatever the active locale is.
        foreach (var (locale, t) in await TranslationsOfAsync("product", id, ct))
            await SaveTranslationAsync("product", newId, locale, t, ct);
        return newId;
    }

    // ------------------------------------------------------ withdrawals

    static Withdrawal WithdrawalOf(DataRow r) => new()
    {
        Id = r.Id,
        OrderId = r.Int("order_id"),
        OrderNumber = r.Text("order_number"),
        MemberId = r.Int("member_id"),
        Name = r.Text("name"),
        Email = r.Text("email"),
        ItemsJson = r.Text("items") is { Length: > 0 } items ? items : "[]",
        ItemsText = r.Text("items_text"),
        What = r.Text("what"),
        Message = r.Text("message"),
        Status = r.Text("status") is { Length: > 0 } st ? st : "received",
        Note = r.Text("note"),
        CreatedUtc = r.Timestamp("created") ?? DateTime.UtcNow,
        UpdatedUtc = r.Timestamp("updated") ?? DateTime.UtcNow,
    };

    /// <summary>Stores a new request with status "received" and an empty note.</summary>
    public Task<long> AddWithdrawalAsync(Withdrawal w, CancellationToken ct = default) =>
        T("withdrawals").InsertAsync(new Dictionary<string, object?>
        {
            ["order_id"] = w.OrderId,
            ["order_number"] = w.OrderNumber,
            ["member_id"] = w.MemberId,
            ["name"] = w.Name,
            ["email"] = w.Email,
            ["items"] = w.ItemsJson,
            ["items_text"] = w.ItemsText,
            ["what"] = w.What,
            ["message"] = w.Message,
            ["status"] = "received",
            ["note"] = "",
            ["created"] = w.CreatedUtc,
            ["updated"] = w.CreatedUtc,
        }, ct);

    /// <summary>The newest 5000 requests, newest first.</summary>
    public async Task<IReadOnlyList<Withdrawal>> WithdrawalsAsync(CancellationToken ct = default) =>
        (await T("withdrawals").QueryAsync(
            DataQuery.Everything.OrderBy("created", true).OrderBy("id", true).Page(0, 5000), ct))
            .Select(WithdrawalOf).ToList();

    public async Task<Withdrawal?> WithdrawalAsync(long id, CancellationToken ct = default)
    {
        // An id of 0 or less answers null without a query.
        var r = id <= 0 ? null : await T("withdrawals").GetAsync(id, ct);
        return r is null ? null : WithdrawalOf(r);
    }

    /// <summary>
    /// The requests for one order, oldest first.
    /// </summary>
    public async Task<IReadOnlyList<Withdrawal>> WithdrawalsOfOrderAsync(long orderId, CancellationToken ct = default) =>
        (await T("withdrawals").QueryAsync(
            DataQuery.Everything.Eq("order_id", orderId).OrderBy("created"), ct))
            .Select(WithdrawalOf).ToList();

    public async Task<IReadOnlyList<Withdrawal>> WithdrawalsOfMemberAsync(long memberId, CancellationToken ct = default)
    {
        // Member ids of 0 or less answer empty, so guest requests stored with member_id 0 never
        // show up here.
        if (memberId <= 0) return Array.Empty<Withdrawal>();
        return (await T("withdrawals").QueryAsync(
            DataQuery.Everything.Eq("member_id", memberId).OrderBy("created"), ct))
            .Select(WithdrawalOf).ToList();
    }

    /// <summary>Requests for one order by one address since a point in time.</summary>
    public async Task<IReadOnlyList<Withdrawal>> RecentWithdrawalsAsync(string email, string orderNumber, DateTime sinceUtc,
        CancellationToken ct = default) =>
        (await T("withdrawals").QueryAsync(DataQuery.Everything
            .Eq("email", email).Eq("order_number", orderNumber)
            .Where("created", DataOp.Gte, sinceUtc).OrderBy("id"), ct))
            .Select(WithdrawalOf).ToList();

    /// <summary>
    /// Counts requests whose status equals the given text.
    /// </summary>
    public Task<long> CountWithdrawalsAsync(string status, CancellationToken ct = default) =>
        T("withdrawals").CountAsync(DataQuery.Everything.Eq("status", status), ct);

    /// <summary>
    /// Overwrites status and note together and stamps updated.
    /// </summary>
    public Task<int> SetWithdrawalAsync(long id, string status, string note, CancellationToken ct = default) =>
        T("withdrawals").UpdateAsync(id, new Dictionary<string, object?>
        {
            ["status"] = status,
            ["note"] = note,
            ["updated"] = DateTime.UtcNow,
        }, ct);

    /// <summary>
    /// Sets member_id to 0. The requests stay, but they are no longer linked to the member.
    /// </summary>
    public Task<int> UnlinkWithdrawalsOfMemberAsync(long memberId, CancellationToken ct = default) =>
        T("withdrawals").UpdateWhereAsync(DataQuery.Everything.Eq("member_id", memberId),
            new Dictionary<string, object?> { ["member_id"] = 0 }, ct);
}
