/*
 * Turns loosely typed JSON tool arguments into reads and writes on the shop store, and always
 * answers with an object holding a status, a message, optional data and optional undo information.
 * Every public method creates its own ShopStore over ctx.Data and resolves its target (an order by
 * number, a product by slug) before it does anything else. The variant and attribute methods
 * validate every entry before the first write, and they record undo information from the stored
 * state before any change is saved. Order actions that change status are passed to ShopOrders,
 * which decides whether the status allows the transition.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// KI-Werkzeuge: Bestellungen einsehen/bearbeiten, Varianten anlegen, Eigenschaften und ihre Werte setzen.
/// </summary>
internal static class ShopOps
{
    public const int MaxOrders = 100;

    // --- Nachricht / Feldhelfer ---------------------------------------------------------------------------------

    private static JsonObject Answer(string status, string message, JsonNode? data = null, JsonNode? undo = null)
    {
        // Optional parts are left out rather than written as JSON null, so callers can test
        // whether data or undo exists.
        var o = new JsonObject { ["status"] = status, ["message"] = message };
        if (data != null) o["data"] = data;
        if (undo != null) o["undo"] = undo;
        return o;
    }

    /// <summary>
    /// A JSON string is trimmed as given, while other nodes such as numbers are converted with
    /// ToString, so 5 gives "5". A missing or null key gives "", so callers test Length instead of
    /// null.
    /// </summary>
    private static string Str(JsonObject o, string key)
        => (o[key] as JsonValue)?.TryGetValue<string>(out var s) == true ? s!.Trim() : (o[key]?.ToString() ?? "").Trim();

    /// <summary>
    /// ShopArgs.Flag returns null when it cannot read a boolean, and the default is used only in
    /// that case.
    /// </summary>
    private static bool Flag(JsonObject o, string key, bool def) => ShopArgs.Flag(o[key]) ?? def;

    private static bool Whole(JsonNode? n, out long value) => ShopArgs.Whole(n, out value);

    // --- Auskunft ------------------------------------------------------------------------------------------------

    private static JsonObject AddressJson(Address a) => new()
    {
        ["name"] = a.Name, ["line1"] = a.Line1, ["line2"] = a.Line2, ["zip"] = a.Zip, ["city"] = a.City, ["country"] = a.Country
    };

    /// <summary>
    /// Money stays in whole cents and times are written in round-trip "o" format with the invariant
    /// culture, so the output does not depend on server locale.
    /// </summary>
    private static JsonObject OrderJson(Order o, IReadOnlyList<OrderItem> items) => new()
    {
        ["number"] = o.Number, ["status"] = o.Status, ["createdUtc"] = o.CreatedUtc.ToString("o", CultureInfo.InvariantCulture),
        ["paidUtc"] = o.PaidUtc?.ToString("o", CultureInfo.InvariantCulture), ["email"] = o.Email, ["name"] = o.Name, ["phone"] = o.Phone,
        ["currency"] = o.Currency, ["subtotalCents"] = o.SubtotalCents, ["discountCents"] = o.DiscountCents, ["shippingCents"] = o.ShippingCents,
        ["taxCents"] = o.TaxCents, ["totalCents"] = o.TotalCents, ["refundedCents"] = o.RefundedCents, ["payment"] = o.PaymentProvider,
        ["coupon"] = o.CouponCode, ["invoiceNumber"] = o.InvoiceNumber, ["carrier"] = o.Carrier, ["tracking"] = o.Tracking, ["note"] = o.Note,
        ["shippingMethod"] = o.ShippingMethod, ["billingAddress"] = AddressJson(o.Billing), ["shippingAddress"] = AddressJson(o.Shipping),
        ["items"] = new JsonArray(items.Select(i => (JsonNode)new JsonObject
        {
            ["title"] = i.Title, ["variant"] = i.VariantTitle, ["sku"] = i.Sku, ["qty"] = i.Qty, ["unitCents"] = i.UnitCents,
            ["taxBp"] = i.TaxBp, ["lineCents"] = i.LineCents, ["productId"] = i.ProductId, ["variantId"] = i.VariantId
        }).ToArray())
    };

    public static async Task<JsonNode?> ListOrdersAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // A missing or non-object payload becomes an empty object here, which lists the newest
        // orders instead of throwing like the other tools do.
        var o = args as JsonObject ?? new JsonObject();
        var store = new ShopStore(ctx.Data);
        string number = Str(o, "number");

        // An order number takes precedence, and status, since and limit are then ignored.
        if (number.Length > 0)
        {
            var found = await store.OrderByNumberAsync(number, ct);
            if (found == null) return Answer("failed", $"Keine Bestellung „{number}“.");
            // The single order is still wrapped in an "orders" array, so a caller parses the same
            // shape in both branches.
            return Answer("applied", $"Bestellung {found.Number}.", new JsonObject { ["orders"] = new JsonArray(OrderJson(found, await store.ItemsAsync(found.Id, ct))) });
        }

        string status = Str(o, "status");
        // An empty status means no status filter, and any other value must be one of
        // OrderStatus.All.
        if (status.Length > 0 && !OrderStatus.All.Contains(status))
            return Answer("failed", $"Unbekannter Status „{status}“. Erlaubt: {string.Join(", ", OrderStatus.All)}.");

        DateTime? since = null;
        string sinceArg = Str(o, "since");
        if (sinceArg.Length > 0)
        {
            // Only an exact day such as "2024-03-05" is accepted, and it becomes the UTC start of
            // that day through ShopArgs.DayStartUtc.
            if (!DateOnly.TryParseExact(sinceArg, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                return Answer("failed", "since muss ein Datum yyyy-MM-dd sein.");
            since = ShopArgs.DayStartUtc(day);
        }

        // A non-integer or missing limit gives 25, and an integer is clamped, so 500 becomes 100
        // and 0 or -3 becomes 1.
        int limit = Whole(o["limit"], out long l) ? (int)Math.Clamp(l, 1, 100) : 25;
        var (found2, total) = await store.OrdersAsync(status.Length > 0 ? status : null, null, 0, 0, limit, ct, sinceUtc: since);
        // Items for all listed orders are fetched in one call, and an order absent from the map is
        // shown with an empty item list.
        var itemMap = await store.ItemsOfOrdersAsync(found2.Select(x => x.Id), ct);
        var arr = new JsonArray();
        foreach (var order in found2)
            arr.Add(OrderJson(order, itemMap.TryGetValue(order.Id, out var its) ? its : new List<OrderItem>()));
        // The message compares the returned count with the total matching count, for example "25
        // von 140 Bestellung(en).".
        return Answer("applied", $"{found2.Count} von {total} Bestellung(en).", new JsonObject { ["orders"] = arr, ["total"] = total });
    }

    /// <summary>Bestellung bearbeiten – bezahlt, versendet, erledigt, storniert, Notiz, Sendungsnummer.</summary>
    public static async Task<JsonNode?> UpdateOrderAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // Unlike listing, changing an order needs an object payload, so a malformed payload throws
        // instead of returning a failed answer.
        var o = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        var store = new ShopStore(ctx.Data);
        var cfg = ShopConfig.From(ctx.Settings);
        string number = Str(o, "number");
        var order = await store.OrderByNumberAsync(number, ct);
        if (order == null) return Answer("failed", $"Keine Bestellung „{number}“.");

        // The actor is recorded with the change and defaults to "agent" when "by" is empty.
        string actor = Str(o, "by") is { Length: > 0 } by ? by : "agent";
        // The action is lowercased, so "Paid" and "PAID" both match.
        switch (Str(o, "action").ToLowerInvariant())
        {
            case "paid":
                // The failure text shows the status that was read before the call, which explains
                // why ShopOrders refused the transition.
                return await ShopOrders.MarkPaidAsync(ctx, cfg, order.Id, actor, "Per Agent als bezahlt markiert", ct: ct)
                    ? Answer("applied", $"{order.Number} ist bezahlt.") : Answer("failed", $"{order.Number} kann nicht als bezahlt markiert werden (Status {order.Status}).");

            case "ship":
                // Customer notification defaults to on for shipping, and the carrier is passed
                // through ShopTracking.Clean first.
                return await ShopOrders.ShipAsync(ctx, order.Id, Str(o, "tracking"), actor, Flag(o, "notify", true), ct, ShopTracking.Clean(Str(o, "carrier")))
                    ? Answer("applied", $"{order.Number} ist versendet.") : Answer("failed", $"{order.Number} kann nicht versendet werden (Status {order.Status}).");

            case "complete":
                return await ShopOrders.CompleteAsync(ctx, order.Id, actor, ct)
                    ? Answer("applied", $"{order.Number} ist abgeschlossen.") : Answer("failed", $"{order.Number} kann nicht abgeschlossen werden (Status {order.Status}).");

            case "cancel":
                // Cancelling passes the fixed reason source "admin", and unlike shipping it
                // notifies the customer only when notify is set explicitly.
                return await ShopOrders.CancelAsync(ctx, cfg, order.Id, "admin", actor, "Per Agent storniert", Flag(o, "notify", false), ct)
                    ? Answer("applied", $"{order.Number} ist storniert.") : Answer("failed", $"{order.Number} kann nicht storniert werden (Status {order.Status}).");

            case "note":
                string text = Str(o, "text");
                if (text.Length == 0) return Answer("failed", "Die Notiz ist leer.");
                // A note is stored as an order event and does not change the order itself.
                await store.AddEventAsync(order.Id, "note", text, actor, null, ct);
                return Answer("applied", "Notiz gespeichert.");

            case "tracking":
                // Both fields are always written, so an omitted tracking or carrier argument is
                // stored as an empty value.
                await store.UpdateOrderAsync(order.Id, new Dictionary<string, object?> { ["tracking"] = Str(o, "tracking"), ["carrier"] = ShopTracking.Clean(Str(o, "carrier")) }, ct);
                return Answer("applied", "Sendungsnummer gespeichert.");

            default:
                return Answer("failed", "action muss paid, ship, complete, cancel, note oder tracking sein.");
        }
    }

    // --- Varianten ------------------------------------------------------------------------------------------------

    public static async Task<JsonNode?> SetVariantsAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // Every entry is checked in the loop below before anything is saved, so an invalid entry
        // makes the whole call fail with no variant changed.
        var o = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        var store = new ShopStore(ctx.Data);
        string slug = Str(o, "product");
        var product = await store.ProductBySlugAsync(slug, ct);
        if (product == null) return Answer("failed", $"Kein Produkt „{slug}“.");
        // Entries that are not JSON objects are skipped by the loop, but they still count toward
        // the 60-entry limit.
        if (o["variants"] is not JsonArray arr || arr.Count == 0) return Answer("failed", "variants fehlt oder ist leer.");
        if (arr.Count > 60) return Answer("failed", $"Höchstens {60} Varianten.");

        // Existing variants are matched by name without regard to case, so "Rot" in the request
        // updates a stored "rot".
        var existing = (await store.VariantsAsync(product.Id, false, ct)).ToList();
        // SKUs sind eindeutig; ein Abschlag darf den Produktpreis nicht unter 0 drücken.
        var wanted = new List<Variant>();
        var skus = new HashSet<string>(StringComparer.Ordinal);

        foreach (var node in arr.OfType<JsonObject>())
        {
            string name = Str(node, "name");
            if (name.Length == 0 || name.Length > ShopVariants.MaxName)
                return Answer("failed", $"Ein Variantenname fehlt oder ist länger als {ShopVariants.MaxName} Zeichen.");
            if (wanted.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
                return Answer("failed", $"Die Variante „{name}“ steht doppelt in der Liste.");

            var current = existing.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            // A new variant is appended after the existing ones. With 3 existing variants, the
            // first new variant gets Sort 3 and the second gets Sort 4, because new entries
            // already in the list have Id 0.
            var variant = (current ?? new Variant { ProductId = product.Id, Sort = existing.Count + wanted.Count(w => w.Id == 0) }) with
            {
                Name = name, Active = true
            };

            // Cents gives null when neither delta key is present, which keeps the current
            // surcharge, and false when a value is present but unreadable.
            if (ShopArgs.Cents(node, "delta_cents", "delta", out long delta, allowNegative: true) is { } d)
            {
                if (!d) return Answer("failed", $"Der Aufpreis von „{name}“ ist kein Betrag (delta_cents in ganzen Cent oder delta wie \"2,50\").");
                // With a product price of 1000 cents, a delta of -1000 gives a price of 0 and is
                // allowed, while -1200 is rejected.
                if (product.PriceCents + delta < 0) return Answer("failed", $"„{name}“ würde weniger als 0 kosten – ein Abschlag darf höchstens den Produktpreis ({product.PriceCents} Cent) abziehen.");
                variant = variant with { PriceDeltaCents = delta };
            }
            if (node.ContainsKey("stock"))
            {
                // An explicit JSON null turns stock counting off, while a missing key keeps the
                // current stock settings.
                if (node["stock"] == null) variant = variant with { TrackStock = false };
                else if (Whole(node["stock"], out long n) && n >= 0) variant = variant with { TrackStock = true, Stock = n };
                else return Answer("failed", $"stock von „{name}“ muss eine ganze Zahl ≥ 0 oder null (nicht gezählt) sein.");
            }
            if (node.ContainsKey("sku"))
            {
                string sku = Str(node, "sku");
                bool changed = sku != current?.Sku;
                // The SKU is added to the set for every entry, so a repeat inside the request is
                // detected even when the first occurrence was not checked.
                bool duplicate = !skus.Add(sku);
                // An empty SKU or an unchanged SKU skips the uniqueness checks, so several
                // variants may have no SKU at all.
                if (sku.Length > 0 && changed)
                {
                    if (duplicate || await store.SkuTakenAsync(sku, 0, current?.Id ?? 0, ct))
                        return Answer("failed", $"Die Artikelnummer „{sku}“ hat schon ein anderer Artikel.");
                }
                variant = variant with { Sku = sku };
            }
            if (node.ContainsKey("image")) variant = variant with { Image = ShopPublic.SafeUrl(Str(node, "image")) };

            wanted.Add(variant);
        }

        // The undo snapshot is read before the first save, so it holds the state from before this
        // call.
        var undoArgs = await ShopOpsMore.VariantsBeforeAsync(store, product, ct);
        var undo = ShopOpsMore.Undo("variant.restore", undoArgs);
        int created = 0, updated = 0, removed = 0;
        foreach (var v in wanted)
        {
            await store.SaveVariantAsync(v, ct);
            // Created and updated are counted from the Id held in the list, where 0 marks a
            // variant that did not exist before.
            if (v.Id == 0) created++;
            else updated++;
        }

        // replace=true schaltet auch die nicht genannten Varianten ab.
        if (Flag(o, "replace", false))
        {
            // Deactivated variants are saved with Active false and are not deleted, and variants
            // that are already inactive are not counted.
            foreach (var loser in existing.Where(v => v.Active &&
                                                      !wanted.Any(w => string.Equals(w.Name, v.Name, StringComparison.OrdinalIgnoreCase))))
            {
                await store.SaveVariantAsync(loser with { Active = false }, ct);
                removed++;
            }
        }

        // options setzt höchstens drei Auswahlfelder.
        if (o["options"] is JsonObject provided)
        {
            // Only the first three properties are used, and an array value is joined with commas
            // before ShopVariants.Split. Options with an empty name or no values are dropped, so
            // an object with only invalid entries saves an empty option list.
            var supplied = provided.Take(3).Select(kv => new VariantOption(kv.Key.Trim(),
                ShopVariants.Split(kv.Value is JsonArray a
                    ? string.Join(",", a.Select(x => x?.ToString() ?? ""))
                    : kv.Value?.ToString())))
                .Where(x => x.Values.Count > 0 && x.Name.Length > 0).ToList();
            await store.SaveProductAsync(product with { VariantOptions = ShopVariants.OptionsToJson(supplied) }, ct);
        }

        return Answer("applied", $"„{product.Title}“: {created} Variante(n) neu, {updated} aktualisiert" + (removed > 0 ? $", {removed} abgeschaltet." : "."), undo: undo);
    }

    // --- Eigenschaften --------------------------------------------------------------------------------------------

    public static async Task<JsonNode?> CreateAttributeAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // An explicit slug overrides the name as the source, and either one is passed through
        // PluginText.Slugify.
        var o = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        var store = new ShopStore(ctx.Data);

        string name = Str(o, "name");
        if (name.Length == 0) return Answer("failed", "Eine Eigenschaft braucht einen Namen.");
        string slug = PluginText.Slugify(Str(o, "slug").Length > 0 ? Str(o, "slug") : name);
        if (slug.Length == 0) return Answer("failed", "Aus dem Namen lässt sich keine Adresse ableiten.");
        // An existing slug is reported as "skipped-exists" instead of a failure, so repeating the
        // call is harmless.
        if ((await store.AttributeBySlugAsync(slug, ct)) != null) return Answer("skipped-exists", $"Es gibt schon eine Eigenschaft „{slug}“.");

        string kind = AttributeKind.Normalise(Str(o, "kind"));
        // Array options are joined with newlines, so this branch and a plain string arrive in the
        // same form for ShopAttributes.SplitOptions.
        string options = o["options"] is JsonArray opts
            ? string.Join("\n", opts.Select(x => x?.ToString() ?? ""))
            : Str(o, "options");
        string category = Str(o, "category");
        if (category.Length > 0)
        {
            string named = category;
            // The category is stored as a slug, and the message names it as the caller wrote it.
            category = PluginText.Slugify(category);
            if (await store.CategoryBySlugAsync(category, ct) == null) return Answer("failed", $"Die Kategorie „{named}“ gibt es nicht.");
        }
        if (kind == "choice" && ShopAttributes.SplitOptions(options).Count == 0)
            return Answer("failed", "Eine Auswahl-Eigenschaft braucht options.");

        // The new attribute is sorted last, because its Sort is the number of attributes that
        // already exist.
        int sort = (await store.AttributesAsync(ct)).Count;
        long id = await store.SaveAttributeAsync(new ShopAttribute
        {
            Slug = slug, Name = name.Length > 80 ? name[..80] : name, Kind = kind,
            Options = kind == "choice" ? options : "",
            Unit = kind == "number" ? Str(o, "unit") : "",
            Filterable = Flag(o, "filterable", true), Category = category, Sort = sort
        }, ct);

        // The undo removes the new attribute by its id.
        return Answer("applied", $"Eigenschaft „{name}“ ({kind}) angelegt.", new JsonObject { ["id"] = id, ["slug"] = slug },
            undo: ShopOpsMore.Undo("attribute.remove", new JsonObject { ["id"] = id }));
    }

    /// <summary>
    /// Setzt Eigenschaftswerte an einem Produkt.
    /// </summary>
    public static async Task<JsonNode?> SetProductAttributesAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var o = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        var store = new ShopStore(ctx.Data);
        string slug = Str(o, "product");
        var product = await store.ProductBySlugAsync(slug, ct);
        if (product == null) return Answer("failed", $"Kein Produkt „{slug}“.");
        if (o["values"] is not JsonObject values || values.Count == 0) return Answer("failed", "values fehlt oder ist leer.");

        var cats = await store.CategoriesAsync(ct);
        var notes = new List<string>();
        int set = 0;
        var attrIds = new List<long>();
        // A first pass collects the ids of the attributes that exist, so the undo snapshot covers
        // exactly the values this call may overwrite before any of them change.
        var names = values.Select(kv => kv.Key).ToList();
        foreach (var key in names)
        {
            var candidate = await store.AttributeBySlugAsync(PluginText.Slugify(key), ct);
            if (candidate != null) attrIds.Add(candidate.Id);
        }
        var undo = await ShopOpsMore.ProductValuesUndoAsync(store, product.Id, attrIds, ct);
        foreach (var (key, node) in values)
        {
            var attr = await store.AttributeBySlugAsync(PluginText.Slugify(key), ct);
            // Unknown keys and attributes that do not apply to the product's category are noted
            // and skipped, so the other values are still set.
            if (attr == null) { notes.Add($"„{key}“ ist keine Eigenschaft"); continue; }
            if (!ShopAttributes.AppliesTo(attr, cats, product.Category))
            { notes.Add($"„{attr.Slug}“ gilt nicht für die Kategorie des Produkts"); continue; }

            // true becomes "1" and false, null or an empty array becomes "". Arrays are joined
            // with commas, and other values use ToString.
            string raw = node switch
            {
                JsonArray arr => string.Join(",", arr.Select(x => x?.ToString() ?? "")),
                null => "",
                JsonValue v when v.TryGetValue<bool>(out var b) => b ? "1" : "",
                _ => node.ToString()
            };
            var parsed = ShopAttributes.ReadValues(attr, raw, raw != null && raw.Length > 0);
            // A non-empty value that yields nothing is reported and left unchanged, while an empty
            // value is stored as an empty list and so clears the attribute.
            if (parsed.Count == 0 && raw != null && raw.Length > 0)
            { notes.Add($"„{attr.Slug}“: „{raw}“ ist kein gültiger Wert"); continue; }

            await store.SetProductAttrAsync(product.Id, attr.Id, parsed, ct);
            set++;
        }
        // The answer counts as failed only when nothing was set, and undo is offered only when at
        // least one value changed.
        return Answer(set > 0 ? "applied" : "failed", $"„{product.Title}“: {set} Eigenschaft(en) gesetzt" + (notes.Count > 0 ? "; " + string.Join("; ", notes) : "") + ".", undo: set > 0 ? undo : null);
    }
}
