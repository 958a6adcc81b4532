/*
 * Exposes coupon, product-attribute and shipping-method operations to the plugin host as named
 * handlers that take JSON arguments and return a JSON answer. Each handler builds a ShopStore over
 * the context's data and reads or writes through it. Changing handlers snapshot the record before
 * editing and attach an undo entry naming a restore or remove operation. The host can later run
 * that operation with the snapshot as arguments. Restore handlers only touch records that still
 * exist. Remove handlers switch off a used coupon or a sold variant instead of deleting it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Gutscheine, Produkt-Eigenschaften und Versandarten lesen und ändern,
/// dazu die Bausteine zum Rückgängigmachen dieser Änderungen.
/// </summary>
internal static class ShopOpsMore
{
    /// <summary>
    /// Each spec holds an operation name, a description, and an example argument object; handlers
    /// read exactly the keys shown in the example.
    /// </summary>
    public static readonly PluginOperationSpec CouponList = new PluginOperationSpec(
        "coupon.list",
        "Gutscheine lesen: Code, Art (percent|fixed|shipping), Wert (percent bzw. amountCents), Mindestwert, Kategorie, gültig von/bis, Nutzungen, aktiv, Notiz.",
        "{\"search\"?: \"SOMMER\", \"activeOnly\"?: false}");

    /// <summary>
    /// The writes flag marks the operations that change data, as opposed to the read-only listings.
    /// </summary>
    public static readonly PluginOperationSpec CouponUpdate = new PluginOperationSpec(
        "coupon.update",
        "Einen Gutschein ändern (gefunden über code); nicht genannte Felder bleiben. active: false schaltet ihn ab (gelöscht wird nie). expires \"\" = ohne Ablauf, category \"\" = alle Waren.",
        "{\"code\": \"SOMMER10\", \"kind\"?: \"percent|fixed|shipping\", \"percent\"?: 15, \"amount_cents\"?: 500, \"min_order_cents\"?: 2000, \"category\"?: \"slug\", \"expires\"?: \"2026-12-31\", \"max_uses\"?: 100, \"once_per_customer\"?: false, \"note\"?, \"active\"?: true}",
        writes: true);

    public static readonly PluginOperationSpec AttributeList = new PluginOperationSpec(
        "attribute.list",
        "Alle Produkt-Eigenschaften (für Filter und Tabelle): slug, Name, Art (choice|text|number|bool), Auswahlwerte, Einheit, filterbar, Kategorie, Reihenfolge, Anzahl Produkte.",
        "{}");

    public static readonly PluginOperationSpec AttributeUpdate = new PluginOperationSpec(
        "attribute.update",
        "Eine Eigenschaft ändern (gefunden über attribute = slug; die Adresse bleibt). Nicht genannte Felder bleiben; eine Auswahl braucht options.",
        "{\"attribute\": \"farbe\", \"name\"?, \"kind\"?: \"choice\", \"options\"?: [\"Rot\",\"Blau\"], \"unit\"?: \"kg\", \"filterable\"?: true, \"category\"?: \"slug\"|\"\", \"sort\"?: 10}",
        writes: true);

    public static readonly PluginOperationSpec ShippingList = new PluginOperationSpec(
        "shipping.list",
        "Alle Versandarten: id, Name, Länder (Kürzel, * = alle), Preis (Cent), versandkostenfrei ab (Cent, 0 = nie), Höchstgewicht (Gramm, 0 = ohne), Abholung, aktiv.",
        "{}");

    /// <summary>
    /// One spec covers both creating and updating: SaveRateAsync decides which by whether a
    /// positive id is given.
    /// </summary>
    public static readonly PluginOperationSpec ShippingSave = new PluginOperationSpec(
        "shipping.save",
        "Versandart anlegen (ohne id) oder ändern (mit id); nicht genannte Felder bleiben. Länder als Kürzel mit zwei Buchstaben (\"DE,AT\") oder \"*\". active: false schaltet sie ab.",
        "{\"id\"?: 3, \"name\": \"DHL Paket\", \"countries\"?: \"DE,AT\", \"price_cents\"?: 490, \"free_from_cents\"?: 5000, \"max_weight_grams\"?: 31500, \"pickup\"?: false, \"active\"?: true}",
        writes: true);

    /// <summary>
    /// The specs flagged system are the targets of undo entries; their argument shape is whatever
    /// the matching change handler put into the entry, so the example is only "{}".
    /// </summary>
    public static readonly PluginOperationSpec CouponRestore = new PluginOperationSpec(
        "coupon.restore", "Stellt einen Gutschein wieder her (Rückgängig).", "{}",
        writes: true, system: true);

    public static readonly PluginOperationSpec CouponRemove = new PluginOperationSpec(
        "coupon.remove", "Entfernt einen eben angelegten Gutschein (Rückgängig).", "{}",
        writes: true, system: true);

    public static readonly PluginOperationSpec AttributeRestore = new PluginOperationSpec(
        "attribute.restore", "Stellt eine Eigenschaft wieder her (Rückgängig).", "{}",
        writes: true, system: true);

    public static readonly PluginOperationSpec AttributeRemove = new PluginOperationSpec(
        "attribute.remove", "Entfernt eine eben angelegte Eigenschaft (Rückgängig).", "{}",
        writes: true, system: true);

    public static readonly PluginOperationSpec ProductAttributesRestore = new PluginOperationSpec(
        "product.attributes.restore", "Gibt einem Produkt seine früheren Eigenschaftswerte zurück (Rückgängig).", "{}",
        writes: true, system: true);

    public static readonly PluginOperationSpec VariantRestore = new PluginOperationSpec(
        "variant.restore", "Gibt einem Produkt seine früheren Varianten zurück (Rückgängig).", "{}",
        writes: true, system: true);

    public static readonly PluginOperationSpec ShippingRestore = new PluginOperationSpec(
        "shipping.restore", "Stellt eine Versandart wieder her (Rückgängig).", "{}",
        writes: true, system: true);

    public static readonly PluginOperationSpec ShippingRemove = new PluginOperationSpec(
        "shipping.remove", "Entfernt eine eben angelegte Versandart (Rückgängig).", "{}",
        writes: true, system: true);

    /// <summary>
    /// Binds each spec to its handler; the names used in Undo(...) calls below must match names
    /// registered here, or an undo entry points at nothing.
    /// </summary>
    public static void Register(IPluginBuilder b)
    {
        b.Operation(CouponList, ListCouponsAsync);
        b.Operation(CouponUpdate, UpdateCouponAsync);
        b.Operation(AttributeList, ListAttributesAsync);
        b.Operation(AttributeUpdate, UpdateAttributeAsync);
        b.Operation(ShippingList, ListRatesAsync);
        b.Operation(ShippingSave, SaveRateAsync);
        b.Operation(CouponRestore, RestoreCouponAsync);
        b.Operation(CouponRemove, RemoveCouponAsync);
        b.Operation(AttributeRestore, RestoreAttributeAsync);
        b.Operation(AttributeRemove, RemoveAttributeAsync);
        b.Operation(ProductAttributesRestore, RestoreProductAttributesAsync);
        b.Operation(VariantRestore, RestoreVariantsAsync);
        b.Operation(ShippingRestore, RestoreRateAsync);
        b.Operation(ShippingRemove, RemoveRateAsync);
    }

    /// <summary>
    /// Every handler returns this envelope; data and undo are left out entirely when null, so a
    /// failed answer never carries an undo entry.
    /// </summary>
    internal static JsonObject Answer(string status, string message, JsonNode? data = null, JsonNode? undo = null)
    {
        var o = new JsonObject { ["status"] = status, ["message"] = message };
        if (data is not null) o["data"] = data;
        if (undo is not null) o["undo"] = undo;
        return o;
    }

    /// <summary>
    /// An undo entry is just an operation name plus the arguments to call it with; the host replays
    /// it through the handler registered under that name.
    /// </summary>
    internal static JsonObject Undo(string name, JsonNode args)
        => new JsonObject { ["name"] = name, ["args"] = args };

    /// <summary>
    /// Returns a string value as-is and the raw JSON text of any other scalar, so a number 5
    /// becomes "5"; objects, arrays and missing keys give null.
    /// </summary>
    private static string? Str(JsonObject o, string key)
        => o[key] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToString()) : null;

    private static bool? Flag(JsonObject o, string key) => ShopArgs.Flag(o[key]);

    private static bool Whole(JsonNode? n, out long value) => ShopArgs.Whole(n, out value);

    /// <summary>
    /// Betrag aus Cent oder aus dem lesbaren Feld ("12,50"); null, wenn keiner
    /// angegeben ist oder er kein Betrag ist.
    /// </summary>
    private static long? Cents(JsonObject o, string centsKey, string moneyKey)
        => ShopArgs.Cents(o, centsKey, moneyKey, out var cents, true) == true ? cents : null;

    // ----- Gutscheine -------------------------------------------------------

    private static string Day(DateTime? utc) => utc is { } d ? d.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Percent coupons store their value in hundredths of a percent, so a stored 1500 is listed as
    /// 15. percent and amountCents are null for the kinds they don't apply to, and dates go out as
    /// local calendar days or "".
    /// </summary>
    private static JsonObject CouponJson(Coupon c)
        => new JsonObject
        {
            ["id"] = c.Id,
            ["code"] = c.Code,
            ["kind"] = c.Kind,
            ["percent"] = c.Kind == CouponKind.Percent ? c.Value / 100.0 : (JsonNode?)null,
            ["amountCents"] = c.Kind == CouponKind.Fixed ? c.Value : (JsonNode?)null,
            ["minOrderCents"] = c.MinOrderCents,
            ["category"] = c.Category,
            ["starts"] = Day(c.StartsUtc),
            ["expires"] = Day(c.ExpiresUtc),
            ["maxUses"] = c.MaxUses,
            ["used"] = c.Used,
            ["oncePerCustomer"] = c.OncePerCustomer,
            ["active"] = c.Active,
            ["note"] = c.Note,
        };

    /// <summary>
    /// Lists all coupons, optionally only active ones, filtered by a case-insensitive substring
    /// match on code or note.
    /// </summary>
    public static async Task<JsonNode> ListCouponsAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var a = args as JsonObject ?? new JsonObject();
        // An empty or missing search keeps every coupon, because the Length == 0 test
        // short-circuits the match.
        var search = (Str(a, "search") ?? "").Trim();
        var activeOnly = Flag(a, "activeOnly") == true;
        var store = new ShopStore(ctx.Data);
        var coupons = (await store.CouponsAsync(ct))
            .Where(c => !activeOnly || c.Active)
            .Where(c => search.Length == 0
                || c.Code.Contains(search, StringComparison.OrdinalIgnoreCase)
                || c.Note.Contains(search, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return Answer("applied", $"{coupons.Count} Gutschein(e)",
            new JsonArray(coupons.Select(c => (JsonNode)CouponJson(c)).ToArray()));
    }

    /// <summary>
    /// Applies only the fields present in the arguments, in a fixed order: kind first, then the
    /// value fields that depend on kind, then the rest. Then it saves and returns the pre-change
    /// snapshot as a coupon.restore undo.
    /// </summary>
    public static async Task<JsonNode> UpdateCouponAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // A non-object payload throws instead of returning a failed answer, unlike the listing and
        // remove handlers, which default to an empty object.
        var a = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        var store = new ShopStore(ctx.Data);
        var code = Coupon.NormaliseCode(Str(a, "code"));
        // An empty normalised code skips the lookup and ends in the same "not found" answer as an
        // unknown code.
        var existing = code.Length == 0 ? null : await store.CouponByCodeAsync(code, ct);
        if (existing is null)
            return Answer("failed", $"Keinen Gutschein „{Str(a, "code")}“ gefunden.");
        // The snapshot is taken before any edit; the later `with` expressions build new copies, so
        // existing keeps the stored state for the undo.
        var before = JsonSerializer.SerializeToNode(existing, ShopJson.Default.Coupon)!;
        var c = existing;

        // Art geändert: der alte Betrag fällt weg (0), damit z. B. ein fixer Betrag
        // nicht als Prozentsatz gelesen wird; die neue Art braucht ihren eigenen Wert.
        // Bleibt die Art gleich, bleibt der Betrag wie er ist.
        if (Str(a, "kind") is { Length: > 0 } k)
        {
            if (!CouponKind.All.Contains(k))
                return Answer("failed", "kind muss percent, fixed oder shipping sein.");
            // Example: a fixed coupon with 500 switched to percent gets Value 0, so unless this
            // call also sends percent, the check further down rejects it.
            c = c with { Kind = k, Value = k == existing.Kind ? existing.Value : 0 };
        }

        // Because kind was applied first, one call with kind percent and percent 15 passes this
        // test even on a coupon that was fixed before.
        if (a["percent"] is { } pct)
        {
            if (c.Kind != CouponKind.Percent)
                return Answer("failed", $"\"percent\" gilt nur für einen Prozent-Gutschein; {c.Code} ist „{c.Kind}“ (mit \"kind\": \"percent\" umstellen).");
            // Only zero or negative results and unparsable text are rejected here.
            if (!Money.TryParsePercent(pct.ToString(), out var prozent) || prozent <= 0)
                return Answer("failed", "\"percent\" muss zwischen 0 und 100 liegen.");
            c = c with { Value = prozent };
        }
        // Going by how the result is used, null means neither amount key was sent and false means
        // one was sent but is not an amount.
        if (ShopArgs.Cents(a, "amount_cents", "amount", out var amount, true) is { } hasAmount)
        {
            if (!hasAmount) return Answer("failed", "\"amount_cents\" / \"amount\" ist kein Betrag.");
            if (c.Kind != CouponKind.Fixed)
                return Answer("failed", $"\"amount_cents\" gilt nur für einen Festbetrag-Gutschein; {c.Code} ist „{c.Kind}“ (mit \"kind\": \"fixed\" umstellen).");
            if (amount <= 0) return Answer("failed", "Der Betrag muss größer als 0 sein.");
            c = c with { Value = amount };
        }
        // This runs after all value changes, so a percent or fixed coupon can never be saved with
        // a zero or negative value.
        if (c.Kind != CouponKind.Shipping && c.Value <= 0)
            return Answer("failed", c.Kind == CouponKind.Percent
                ? "Ein Prozent-Gutschein braucht \"percent\"."
                : "Ein Festbetrag-Gutschein braucht \"amount_cents\".");
        // Shipping coupons carry no value of their own, so any amount left over is cleared.
        if (c.Kind == CouponKind.Shipping) c = c with { Value = 0 };

        if (ShopArgs.Cents(a, "min_order_cents", "min_order", out var min, true) is { } hasMin)
        {
            if (!hasMin) return Answer("failed", "min_order ist kein Betrag (min_order_cents in ganzen Cent oder min_order wie \"25,00\").");
            // A negative minimum order is stored as 0 rather than rejected.
            c = c with { MinOrderCents = Math.Max(0, min) };
        }

        if (Str(a, "category") is { } cat)
        {
            // An empty or blank category clears the restriction (""); anything else is slugified
            // and must name an existing category.
            var slug = cat.Trim().Length == 0 ? "" : PluginText.Slugify(cat);
            if (slug.Length > 0 && await store.CategoryBySlugAsync(slug, ct) is null)
                return Answer("failed", $"Die Kategorie „{cat.Trim()}“ gibt es nicht.");
            c = c with { Category = slug };
        }

        if (Str(a, "expires") is { } exp)
        {
            // An empty expires removes the end date; any other text must match yyyy-MM-dd exactly.
            if (exp.Trim().Length == 0) c = c with { ExpiresUtc = null };
            else if (!DateTime.TryParseExact(exp.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                return Answer("failed", "\"expires\" muss ein Datum der Form JJJJ-MM-TT sein.");
            else
            {
                // The coupon stays valid through the whole given day: day D becomes D 23:59:59
                // local time, which is then converted to UTC for storage.
                var bis = day.AddDays(1).AddSeconds(-1);
                c = c with { ExpiresUtc = DateTime.SpecifyKind(bis, DateTimeKind.Local).ToUniversalTime() };
            }
        }
        // Sending max_uses at all replaces the limit. A positive whole number is capped at
        // int.MaxValue; null, zero, negative or non-numeric values all store 0.
        if (a.ContainsKey("max_uses"))
            c = c with { MaxUses = Whole(a["max_uses"], out var m) && m > 0 ? (int)Math.Min(m, int.MaxValue) : 0 };
        if (Flag(a, "once_per_customer") is { } once) c = c with { OncePerCustomer = once };
        if (Str(a, "note") is { } note) c = c with { Note = note.Trim() };
        if (Flag(a, "active") is { } act) c = c with { Active = act };

        // Item1 of the result reports whether the save succeeded; RestoreCouponAsync reports a
        // false there as the code being taken.
        var saved = await store.SaveCouponAsync(c, ct);
        if (!saved.Item1)
            return Answer("failed", $"Der Gutschein {c.Code} ließ sich nicht speichern.");
        // The answer carries the new state as data and the snapshot as the undo arguments.
        return Answer("applied", $"Gutschein {c.Code} geändert.", CouponJson(c), Undo("coupon.restore", before));
    }

    /// <summary>
    /// Writes a snapshot from UpdateCouponAsync back over the stored coupon, matched by Id; a
    /// coupon deleted since then is not recreated.
    /// </summary>
    public static async Task<JsonNode> RestoreCouponAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var c = JsonSerializer.Deserialize(args, ShopJson.Default.Coupon)
            ?? throw new InvalidOperationException("Kein Gutschein.");
        var store = new ShopStore(ctx.Data);
        if (await store.CouponAsync(c.Id, ct) is null)
            return Answer("failed", "Den Gutschein gibt es nicht mehr.");
        var saved = await store.SaveCouponAsync(c, ct);
        return saved.Item1
            ? Answer("applied", $"Gutschein {c.Code} wiederhergestellt.")
            : Answer("failed", $"Der Code {c.Code} ist inzwischen vergeben.");
    }

    /// <summary>
    /// Undoes a coupon creation by id; an already missing coupon counts as success, so repeating
    /// the undo is harmless.
    /// </summary>
    public static async Task<JsonNode> RemoveCouponAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var a = args as JsonObject ?? new JsonObject();
        if (!Whole(a["id"], out var id))
            return Answer("failed", "id fehlt.");
        var store = new ShopStore(ctx.Data);
        var c = await store.CouponAsync(id, ct);
        if (c is null) return Answer("applied", "Den Gutschein gibt es schon nicht mehr.");
        // Einen schon benutzten Gutschein löscht man nicht, man schaltet ihn ab.
        var used = c.Used > 0 || await store.OrdersWithCouponAsync(c.Code, ct) > 0;
        if (used)
        {
            // The result of this save is not checked; the answer reports the switch-off either
            // way.
            await store.SaveCouponAsync(c with { Active = false }, ct);
            return Answer("applied", $"Gutschein {c.Code} abgeschaltet – er wurde schon benutzt.");
        }
        await store.DeleteCouponAsync(id, ct);
        return Answer("applied", $"Gutschein {c.Code} entfernt.");
    }

    // ----- Eigenschaften ----------------------------------------------------

    private static JsonObject AttributeJson(ShopAttribute a, int products)
        => new JsonObject
        {
            ["id"] = a.Id,
            ["slug"] = a.Slug,
            ["name"] = a.Name,
            ["kind"] = a.Kind,
            ["options"] = new JsonArray(a.OptionList.Select(x => (JsonNode)x).ToArray()),
            ["unit"] = a.Unit,
            ["filterable"] = a.Filterable,
            ["category"] = a.Category,
            ["sort"] = a.Sort,
            ["products"] = products,
        };

    /// <summary>
    /// Lists every attribute with the number of products using it.
    /// </summary>
    public static async Task<JsonNode> ListAttributesAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        var all = await store.AttributesAsync(ct);
        // Wie viele Produkte sie tragen, ist gerade beim Aufräumen die Frage.
        var use = await store.AttrUseAsync(ct);
        // GetValueOrDefault yields 0 for attributes that no product uses.
        return Answer("applied", $"{all.Count} Eigenschaft(en)",
            new JsonArray(all.Select(a => (JsonNode)AttributeJson(a, use.GetValueOrDefault(a.Id))).ToArray()));
    }

    /// <summary>
    /// Looks the attribute up by slug and applies only the sent fields; the slug itself is never
    /// changed. It saves, then returns the new state with a fresh usage count and an
    /// attribute.restore undo.
    /// </summary>
    public static async Task<JsonNode> UpdateAttributeAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var a = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        var store = new ShopStore(ctx.Data);
        // The key attribute is preferred and slug is the fallback; both are slugified before the
        // lookup.
        var slug = PluginText.Slugify(Str(a, "attribute") ?? Str(a, "slug") ?? "");
        if (slug.Length == 0 || await store.AttributeBySlugAsync(slug, ct) is not { } existing)
            return Answer("failed", $"Die Eigenschaft „{Str(a, "attribute")}“ gibt es nicht.");
        var before = JsonSerializer.SerializeToNode(existing, ShopJson.Default.ShopAttribute)!;
        var attr = existing;

        if (Str(a, "name") is { } name)
        {
            var clean = ShopAttributes.CleanValue(name);
            if (clean.Length == 0) return Answer("failed", "Eine Eigenschaft braucht einen Namen.");
            // The cleaned name is cut to its first 80 characters.
            attr = attr with { Name = clean.Length > 80 ? clean[..80] : clean };
        }
        if (Str(a, "kind") is { Length: > 0 } kind)
            attr = attr with { Kind = AttributeKind.Normalise(kind) };
        // An options array is joined with newlines so it goes through the same normalisation as a
        // single options string.
        if (a["options"] is JsonArray opts)
            attr = attr with { Options = ShopAttributes.NormaliseOptions(
                string.Join("\n", opts.Select(n => n?.ToString() ?? ""))) };
        else if (Str(a, "options") is { } opt)
            attr = attr with { Options = ShopAttributes.NormaliseOptions(opt) };
        // Checked against the final kind and options, so this also rejects clearing the options of
        // an attribute that was already a choice.
        if (attr.Kind == AttributeKind.Choice && ShopAttributes.SplitOptions(attr.Options).Count == 0)
            return Answer("failed", "Eine Auswahl-Eigenschaft braucht options.");
        if (Str(a, "unit") is { } unit) attr = attr with { Unit = ShopAttributes.CleanValue(unit) };
        if (Flag(a, "filterable") is { } flag) attr = attr with { Filterable = flag };
        if (Str(a, "category") is { } cat)
        {
            var slug2 = cat.Trim().Length == 0 ? "" : PluginText.Slugify(cat);
            if (slug2.Length > 0 && await store.CategoryBySlugAsync(slug2, ct) is null)
                return Answer("failed", $"Die Kategorie „{cat.Trim()}“ gibt es nicht.");
            attr = attr with { Category = slug2 };
        }
        // sort is clamped to 0–100000; for example, -5 is stored as 0.
        if (Whole(a["sort"], out var sort)) attr = attr with { Sort = (int)Math.Clamp(sort, 0, 100_000) };

        // The usage count is read again after the save so the answer matches the stored state.
        await store.SaveAttributeAsync(attr, ct);
        return Answer("applied", $"Eigenschaft „{attr.Name}“ geändert.",
            AttributeJson(attr, (await store.AttrUseAsync(ct)).GetValueOrDefault(attr.Id)),
            Undo("attribute.restore", before));
    }

    /// <summary>
    /// Puts back an attribute snapshot by Id, but only while the attribute still exists.
    /// </summary>
    public static async Task<JsonNode> RestoreAttributeAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var a = JsonSerializer.Deserialize(args, ShopJson.Default.ShopAttribute)
            ?? throw new InvalidOperationException("Keine Eigenschaft.");
        var store = new ShopStore(ctx.Data);
        if (await store.AttributeAsync(a.Id, ct) is null)
            return Answer("failed", "Die Eigenschaft gibt es nicht mehr.");
        await store.SaveAttributeAsync(a, ct);
        return Answer("applied", $"Eigenschaft „{a.Name}“ wiederhergestellt.");
    }

    /// <summary>
    /// Undoes an attribute creation by deleting it by id; the answer is "applied" whatever the
    /// store finds.
    /// </summary>
    public static async Task<JsonNode> RemoveAttributeAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var a = args as JsonObject ?? new JsonObject();
        if (!Whole(a["id"], out var id))
            return Answer("failed", "id fehlt.");
        await new ShopStore(ctx.Data).DeleteAttributeAsync(id, ct);
        return Answer("applied", "Eigenschaft entfernt.");
    }

    /// <summary>
    /// Builds an undo entry for a product's values of the given attributes; other handlers call it
    /// before they change those values.
    /// </summary>
    internal static async Task<JsonObject> ProductValuesUndoAsync(
        ShopStore store, long productId, IEnumerable<long> attrIds, CancellationToken ct)
    {
        var current = await store.ProductValuesAsync(productId, ct);
        var values = new JsonObject();
        // Each attribute id appears once, keyed by its invariant decimal text. An attribute with
        // no current values gets an empty array, so the restore clears it.
        foreach (var id in attrIds.Distinct())
            values[id.ToString(CultureInfo.InvariantCulture)] = new JsonArray(
                (current.TryGetValue(id, out var list) ? list : new List<string>())
                    .Select(v => (JsonNode)v).ToArray());
        return Undo("product.attributes.restore", new JsonObject
        {
            ["productId"] = productId,
            ["values"] = values,
        });
    }

    /// <summary>
    /// Replays a snapshot from ProductValuesUndoAsync, setting each listed attribute's values on
    /// the product.
    /// </summary>
    public static async Task<JsonNode> RestoreProductAttributesAsync(
        IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var u = args as JsonObject ?? new JsonObject();
        if (!Whole(u["productId"], out var productId) || u["values"] is not JsonObject values)
            return Answer("failed", "productId oder values fehlt.");
        var store = new ShopStore(ctx.Data);
        if (await store.ProductAsync(productId, ct) is null)
            return Answer("failed", "Das Produkt gibt es nicht mehr.");
        foreach (var (key, node) in values)
        {
            // Keys that are not plain digits are skipped, as are attributes deleted since the
            // snapshot.
            if (!long.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var attrId)) continue;
            if (await store.AttributeAsync(attrId, ct) is null) continue;
            // Empty strings are dropped, and a non-array entry becomes an empty list, which clears
            // that attribute on the product.
            var vals = (node as JsonArray)?.Select(x => x?.ToString() ?? "").Where(x => x.Length > 0).ToList()
                       ?? new List<string>();
            await store.SetProductAttrAsync(productId, attrId, vals, ct);
        }
        return Answer("applied", "Eigenschaftswerte wiederhergestellt.");
    }

    // ----- Varianten (zum Rückgängigmachen) ---------------------------------

    internal static async Task<JsonObject> VariantsBeforeAsync(ShopStore store, Product product, CancellationToken ct)
    {
        // The snapshot holds the product's variant options text and every variant serialised
        // whole, in the shape RestoreVariantsAsync expects.
        var variants = await store.VariantsAsync(product.Id, false, ct);
        return new JsonObject
        {
            ["productId"] = product.Id,
            ["options"] = product.VariantOptions,
            ["variants"] = new JsonArray(variants.Select(v =>
                JsonSerializer.SerializeToNode(v, ShopJson.Default.Variant)!).ToArray()),
        };
    }

    /// <summary>
    /// Returns a product's variants to a snapshot from VariantsBeforeAsync, matched by variant Id.
    /// </summary>
    public static async Task<JsonNode> RestoreVariantsAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var u = args as JsonObject ?? new JsonObject();
        if (!Whole(u["productId"], out var productId) || u["variants"] is not JsonArray list)
            return Answer("failed", "productId oder variants fehlt.");
        var store = new ShopStore(ctx.Data);
        if (await store.ProductAsync(productId, ct) is not { } product)
            return Answer("failed", "Das Produkt gibt es nicht mehr.");
        // Entries that fail to deserialise or belong to another product are dropped, so a snapshot
        // cannot write variants onto the wrong product.
        var old = list.Select(n => JsonSerializer.Deserialize(n, ShopJson.Default.Variant))
            .Where(v => v is not null && v.ProductId == productId)
            .Select(v => v!).ToList();
        // Alte Varianten zurück (gleiche Id) – neu angelegte fallen weg. Eine schon
        // verkaufte Variante bleibt als verborgen erhalten.
        foreach (var v in old) await store.SaveVariantAsync(v, ct);
        // The list is read again after the old variants are saved, so anything not in the snapshot
        // was added after it.
        var current = await store.VariantsAsync(productId, false, ct);
        foreach (var v in current.Where(v => old.All(x => x.Id != v.Id)))
        {
            // A variant counts as sold if any order_items row references its id.
            var sold = await ctx.Data.Table("order_items").CountAsync(DataQuery.Everything.Eq("variant_id", v.Id), ct) > 0;
            if (sold) await store.SaveVariantAsync(v with { Active = false }, ct);
            else await store.DeleteVariantAsync(v.Id, ct);
        }
        // The options text is only restored when the snapshot has it.
        if (Str(u, "options") is { } opt) await store.SaveProductAsync(product with { VariantOptions = opt }, ct);
        return Answer("applied", $"Varianten von „{product.Title}“ wiederhergestellt.");
    }

    // ----- Versandarten -----------------------------------------------------

    private static JsonObject RateJson(ShippingRate r)
        => new JsonObject
        {
            ["id"] = r.Id,
            ["name"] = r.Name,
            ["countries"] = r.Countries,
            ["priceCents"] = r.PriceCents,
            ["freeFromCents"] = r.FreeFromCents,
            ["maxWeightGrams"] = r.MaxWeightGrams,
            ["pickup"] = r.Pickup,
            ["active"] = r.Active,
            ["sort"] = r.Sort,
        };

    /// <summary>
    /// Lists shipping methods with every stored field.
    /// </summary>
    public static async Task<JsonNode> ListRatesAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var rates = await new ShopStore(ctx.Data).RatesAsync(false, ct);
        return Answer("applied", $"{rates.Count} Versandart(en)",
            new JsonArray(rates.Select(r => (JsonNode)RateJson(r)).ToArray()));
    }

    /// <summary>Länderfeld normieren: "*" oder zweibuchstabige Kürzel, komma-getrennt.</summary>
    private static string? Countries(string text)
    {
        var t = text.Trim();
        // Empty input and "*" both mean all countries.
        if (t.Length == 0 || t == "*") return "*";
        // Commas, spaces and semicolons all separate codes, which are upper-cased; for example,
        // "de at;de" becomes "DE,AT" after duplicates are removed.
        var codes = t.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(c => c.ToUpperInvariant()).ToList();
        // A single code that is not exactly two ASCII letters, such as "DEU", rejects the whole
        // field with null.
        return codes.Any(c => c.Length != 2 || !char.IsAsciiLetter(c[0]) || !char.IsAsciiLetter(c[1]))
            ? null
            : string.Join(",", codes.Distinct());
    }

    /// <summary>
    /// A positive id loads the method to update; no id, or one at or below zero, creates a new
    /// method. Sent fields are applied, then the method is saved with an undo that fits the case.
    /// </summary>
    public static async Task<JsonNode> SaveRateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var a = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        var store = new ShopStore(ctx.Data);
        ShippingRate? existing = null;
        if (Whole(a["id"], out var id) && id > 0)
        {
            existing = await store.RateAsync(id, ct);
            if (existing is null)
                return Answer("failed", $"Keine Versandart mit der id {id}.");
        }
        // A new method starts active and is sorted after all existing ones, because its Sort is
        // the current count.
        var rate = existing ?? new ShippingRate { Sort = (await store.RatesAsync(false, ct)).Count, Active = true };

        if (Str(a, "name") is { } name) rate = rate with { Name = name.Trim() };
        // Checked after applying the name, so an update may leave out name, but a new method must
        // send one.
        if (rate.Name.Length == 0) return Answer("failed", "Eine Versandart braucht einen Namen.");
        if (Str(a, "countries") is { } countries)
        {
            var code = Countries(countries);
            if (code is null) return Answer("failed", "Länderkürzel müssen zwei Buchstaben haben (\"DE,AT\") oder \"*\" sein.");
            rate = rate with { Countries = code };
        }
        // Either the cents key or the readable money key is accepted; a new method must send one
        // of them.
        if (a.ContainsKey("price_cents") || a.ContainsKey("price"))
        {
            var price = Cents(a, "price_cents", "price");
            // A missing or negative amount fails.
            if (price is null or < 0) return Answer("failed", "Kein gültiger Preis.");
            rate = rate with { PriceCents = price.Value };
        }
        else if (existing is null)
        {
            return Answer("failed", "Eine neue Versandart braucht price_cents.");
        }
        if (a.ContainsKey("free_from_cents") || a.ContainsKey("free_from"))
        {
            // 0 = nie kostenfrei; negativ oder kaputt ist ein Fehler, kein „nie“
            // (ein verschriebener Betrag wäre sonst still versandkostenfrei).
            bool spelled = a["free_from_cents"] is not null || a["free_from"] is not null;
            var free = Cents(a, "free_from_cents", "free_from");
            if (spelled && free is null || free is < 0)
                return Answer("failed", "Kein gültiger Betrag für „versandkostenfrei ab“.");
            rate = rate with { FreeFromCents = free.GetValueOrDefault() };
        }
        if (a.ContainsKey("max_weight_grams"))
            rate = rate with { MaxWeightGrams = Whole(a["max_weight_grams"], out var w) && w > 0 ? (int)Math.Min(w, int.MaxValue) : 0 };
        if (Flag(a, "pickup") is { } pickup) rate = rate with { Pickup = pickup };
        if (Flag(a, "active") is { } active) rate = rate with { Active = active };

        if (existing is null)
        {
            // For a new method, the store returns the assigned id, which both the answer and the
            // shipping.remove undo need.
            var newId = await store.SaveRateAsync(rate, ct);
            return Answer("applied", $"Versandart „{rate.Name}“ angelegt.", RateJson(rate with { Id = newId }),
                Undo("shipping.remove", new JsonObject { ["id"] = newId }));
        }
        // existing was never modified by the `with` steps, so this snapshot is the state before
        // the call.
        var before = JsonSerializer.SerializeToNode(existing, ShopJson.Default.ShippingRate)!;
        await store.SaveRateAsync(rate, ct);
        return Answer("applied", $"Versandart „{rate.Name}“ geändert.", RateJson(rate),
            Undo("shipping.restore", before));
    }

    /// <summary>
    /// Writes a shipping snapshot back by Id; an Id at or below zero, or a method deleted since, is
    /// refused instead of recreated.
    /// </summary>
    public static async Task<JsonNode> RestoreRateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var r = JsonSerializer.Deserialize(args, ShopJson.Default.ShippingRate)
            ?? throw new InvalidOperationException("Keine Versandart.");
        var store = new ShopStore(ctx.Data);
        if (r.Id <= 0 || await store.RateAsync(r.Id, ct) is null)
            return Answer("failed", "Die Versandart gibt es nicht mehr.");
        await store.SaveRateAsync(r, ct);
        return Answer("applied", $"Versandart „{r.Name}“ wiederhergestellt.");
    }

    /// <summary>
    /// Undoes a shipping-method creation by deleting it by id.
    /// </summary>
    public static async Task<JsonNode> RemoveRateAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var a = args as JsonObject ?? new JsonObject();
        if (!Whole(a["id"], out var id))
            return Answer("failed", "id fehlt.");
        await new ShopStore(ctx.Data).DeleteRateAsync(id, ct);
        return Answer("applied", "Versandart entfernt.");
    }
}
