/*
 * Carries a shop member's data through erasure and export, and handles the plugin's scheduled
 * upkeep. Erasure, export and confirmation are keyed by the payload's numeric "id" and a trimmed
 * lowercase "email". An external payment notice is checked against the stored order before the
 * order is marked paid. Maintenance runs in a fixed order: it settles expired unpaid orders,
 * rechecks open Stripe and PayPal orders, sends reminders and then deletes expired carts. The two
 * builders validate field values, return a status object from Aft and attach "data" and "undo" on
 * success. Every handler creates its own ShopStore over ctx.Data, so no state carries over between
 * calls.
 */
using System.Text.Json.Nodes;
using NorreRo.Plugin;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Ereignisse und Bausteine des Shops: Löschung und Auskunft (Artikel 17/20 DSGVO), Zuordnung von
/// Gastbestellungen, externe Zahlungsmeldungen, Wartung sowie das Anlegen von Produkten und Gutscheinen.
/// </summary>
internal static class ShopEvents
{
    /// <summary>
    /// Yields 0 when the payload is null, has no "id", or holds a value that cannot be read as a
    /// long; callers treat any id ≤ 0 as no member.
    /// </summary>
    private static long IdOf(JsonNode? payload) =>
        payload?["id"] is JsonValue v && v.TryGetValue<long>(out var id) ? id : 0;

    /// <summary>
    /// Löschung nach Mitglied: Adressen und Warenkörbe (auch die unter seiner Adresse) gehen. Die
    /// Bestellungen bleiben stehen — Rechnung, Zahlungsdaten, Steuer-Aufbewahrung — und verlieren
    /// nur die Zuordnung zum Mitglied.
    /// </summary>
    public static async Task EraseAsync(IPluginContext ctx, JsonNode? payload)
    {
        var id = IdOf(payload);
        // A missing or non-positive id stops the handler before anything is deleted.
        if (id <= 0) return;
        var store = new ShopStore(ctx.Data);
        await store.DeleteAddressesOfMemberAsync(id);
        await store.DeleteCartsOfMemberAsync(id);
        // Carts stored under the member's address are removed only when an email is given; if it
        // is blank after trimming, this step is skipped.
        var mail = (payload?["email"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
        if (mail.Length > 0) await store.DeleteCartsOfEmailAsync(mail);
        // Orders and withdrawals are detached from the member rather than deleted, so they remain
        // on record.
        await store.UnlinkMemberAsync(id);
        await store.UnlinkWithdrawalsOfMemberAsync(id);
    }

    /// <summary>
    /// Der Auskunftsanspruch über den eigenen Speicher: Bestellungen, Adressen und was der Shop
    /// sonst zum Mitglied hält.
    /// </summary>
    public static async Task<JsonNode?> ExportAsync(IPluginContext ctx, JsonNode? payload, CancellationToken ct)
    {
        var id = IdOf(payload);
        // Null means there is nothing to export when the id is missing or invalid.
        if (id <= 0) return null;
        var export = await ShopAccount.ExportAsync(new ShopStore(ctx.Data), id, ct);
        // The export is wrapped with the plugin name so that it can be told apart from other
        // plugins' sections.
        return new JsonObject { ["plugin"] = "shop", ["data"] = export };
    }

    /// <summary>
    /// Die Anmeldung ist bestätigt: Bestellungen, die der Gast auf seine Adresse aufgegeben hat,
    /// gehören ab hier zum Konto — wer gekauft und die Seite wieder verlassen hat, findet sie
    /// beim Anmelden.
    /// </summary>
    public static async Task ConfirmedAsync(IPluginContext ctx, JsonNode? payload)
    {
        var id = IdOf(payload);
        var mail = (payload?["email"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
        // Both a member id and a nonblank address are needed; otherwise no orders are linked.
        if (id > 0 && mail.Length > 0)
            await new ShopStore(ctx.Data).LinkGuestOrdersAsync(mail, id);
    }

    /// <summary>
    /// Eine externe Zahlung ist angekommen — das Gateway hat sie geprüft, deshalb die Vollmacht.
    /// Die Meldung trägt die Bestellnummer, optional Betrag, Währung und eine Anbieter-Referenz.
    /// </summary>
    public static async Task ExternalPaidAsync(IPluginContext ctx, JsonNode? payload)
    {
        // A missing or blank "order" leaves order null, and an unknown number does the same; both
        // end the handler silently without a log entry.
        var number = (ShopArgs.Text(payload?["order"]) ?? "").Trim();
        var store = new ShopStore(ctx.Data);
        Order? order = null;
        if (number.Length > 0) order = await store.OrderByNumberAsync(number);
        if (order == null) return;
        // Only orders set up for external payment may be settled by this notice; the rest are only
        // logged.
        if (order.PaymentProvider != "external")
        {
            ctx.Log($"Zahlungsmeldung für {order.Number} abgewiesen: die Bestellung wird über „{order.PaymentProvider}“ bezahlt.");
            return;
        }
        // Betrag und Währung der Meldung gegen die Bestellung prüfen — wo ein Gateway reinredet
        // (oder ein Fehler liegt), wird nichts still als bezahlt übernommen, sondern abgelehnt.
        // Fehlen Betrag oder Währung in der Meldung, gilt das Geprüfte.
        var rawAmount = payload?["total"];
        var rawCurrency = payload?["currency"];
        // amount stays null when "total" is absent or ShopArgs.Whole rejects it.
        long? amount = ShopArgs.Whole(rawAmount, out var a) ? a : null;
        string? currency = rawCurrency is JsonValue cv && cv.TryGetValue<string>(out var c) ? c : null;
        // A field that is present but unreadable counts as a mismatch, because a null amount never
        // equals TotalCents. For example, total 1990 with currency "eur" against an order of 1990
        // EUR passes, since currencies are compared ignoring case.
        if ((rawAmount is not null && amount != order.TotalCents) ||
            (rawCurrency is not null && !string.Equals(currency, order.Currency, StringComparison.OrdinalIgnoreCase)))
        {
            // The rejection is recorded on the order as a warning, with "?" standing in for any
            // value that could not be read.
            await store.AddEventAsync(
                order.Id, "warning",
                $"Zahlung gemeldet über {amount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"} {currency ?? "?"}, " +
                $"die Bestellung kostet {order.TotalCents} {order.Currency} — nicht als bezahlt übernommen.",
                "extern");
            return;
        }
        // The provider reference is shown in parentheses only when it is nonempty, and it is
        // passed on separately as well.
        await ShopOrders.MarkPaidAsync(ctx, ShopConfig.From(ctx.Settings), order.Id, "extern",
            "Zahlung gemeldet" + ((ShopArgs.Text(payload?["ref"]) is { Length: > 0 } r) ? $" ({r})" : ""),
            ShopArgs.Text(payload?["ref"]));
    }

    /// <summary>
    /// Regelmäßige Wartung: unbezahlte Bestellungen mit abgelaufener Frist abgleichen und
    /// stornieren, offene Stripe- und PayPal-Bestellungen beim Anbieter nachprüfen, Erinnerungen
    /// verschicken und abgelaufene Warenkörbe räumen.
    /// </summary>
    public static async Task MaintenanceAsync(IPluginContext ctx, CancellationToken ct)
    {
        // now is taken once, so every query and the expiry check below use the same instant.
        var cfg = ShopConfig.From(ctx.Settings);
        var store = new ShopStore(ctx.Data);
        var now = DateTime.UtcNow;
        // Unbezahlte mit abgelaufener Frist: Stripe und PayPal zuerst beim Anbieter prüfen (eine
        // verspätete Zahlung holt die Bestellung zurück, statt sie zu stornieren).
        var due = await store.OrdersWhereAsync(DataQuery.Everything
            .Eq("status", "awaiting_payment").Where("reserved_until", DataOp.Lt, now).Page(0, 200), ct);
        // Each run handles at most 200 expired orders; any others wait for the next run.
        foreach (var order in due)
        {
            // Der Anbieter soll zuerst reden dürfen — holt eine verspätete Zahlung die Bestellung
            // aus dem Ablauf zurück, muss der Schluss unten das wissen.
            if (order.PaymentProvider == "stripe")
                await StripePayments.ReconcileAsync(ctx, cfg, order, ct);
            else if (order.PaymentProvider == "paypal")
                await PayPalPayments.ReconcileAsync(ctx, cfg, order, ct);
            // The order is re-read because reconciliation may have changed it; if it no longer
            // exists, current is null and the order is skipped.
            var current = await store.OrderAsync(order.Id, ct);
            // Gegen den frisch gelesenen Stand prüfen: nur was noch unbezahlt und abgelaufen ist,
            // wird storniert; Bank-Bestellungen geben dabei den Bestand zurück.
            if (current?.Status != "awaiting_payment" ||
                (current.ReservedUntilUtc is { } t && t > now)) continue;
            // The final argument is true only for bank orders, so only their stock goes back;
            // Stripe and PayPal orders are cancelled with a different reason text.
            await ShopOrders.CancelAsync(ctx, cfg, order.Id, "expired", "system",
                order.PaymentProvider == "bank" ? "Zahlungsfrist abgelaufen" : "Nicht bezahlt, Reservierung abgelaufen",
                order.PaymentProvider == "bank", ct);
        }

        // Stripe: offene Bestellungen, die älter als zehn Minuten sind und deren Frist noch läuft,
        // beim Anbieter abgleichen — eine Zahlung, deren Rückmeldung verloren ging, wird so nachgeholt.
        if (cfg.StripeReady)
        {
            // Picks up orders older than ten minutes whose reservation is still running, up to 50
            // per run. For example, an order created at 12:00 and reserved until 12:30 is checked
            // at 12:15; expired orders were already handled above.
            var stale = await store.OrdersWhereAsync(DataQuery.Everything
                .Eq("status", "awaiting_payment").Eq("payment_provider", "stripe")
                .Where("created", DataOp.Lt, now.AddMinutes(-10)).Where("reserved_until", DataOp.Gt, now).Page(0, 50), ct);
            foreach (var order in stale)
                await StripePayments.ReconcileAsync(ctx, cfg, order, ct);
        }

        // PayPal: dasselbe für offene PayPal-Bestellungen.
        if (cfg.PayPalReady)
        {
            // Same selection as for Stripe, limited to PayPal orders and 50 per run.
            var stale = await store.OrdersWhereAsync(DataQuery.Everything
                .Eq("status", "awaiting_payment").Eq("payment_provider", "paypal")
                .Where("created", DataOp.Lt, now.AddMinutes(-10)).Where("reserved_until", DataOp.Gt, now).Page(0, 50), ct);
            foreach (var order in stale)
                await PayPalPayments.ReconcileAsync(ctx, cfg, order, ct);
        }

        // Erinnerungen.
        await ShopReminders.RunAsync(ctx, cfg, store, now, ct);

        // Abgelaufene Warenkörbe räumen.
        await store.DeleteExpiredCartsAsync(ct);
    }

    // ------------------------------------------------------------------ Bausteine (Plugin)

    /// <summary>
    /// Ein Produkt aus Feldwerten anlegen; „publish“ entscheidet über die Veröffentlichung
    /// (Standard: ja).
    /// </summary>
    public static async Task<JsonNode?> CreateProductAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        // Arguments that are not an object throw rather than returning a "failed" status.
        var o = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        var cfg = ShopConfig.From(ctx.Settings);
        // Missing fields become the empty string, and all text is trimmed.
        string Text(string key) => (ShopArgs.Text(o[key]) ?? "").Trim();

        var title = Text("title");
        if (title.Length == 0) return Aft("failed", "Ein Produkt braucht einen Titel.");
        // Cents returns null when neither key is present, false when a value cannot be read, and
        // true with the amount otherwise; each case gets its own message.
        var hasPrice = ShopArgs.Cents(o, "price_cents", "price", out var priceCents, true);
        if (hasPrice == null)
            return Aft("failed", "Der Preis fehlt (price_cents oder price).");
        if (hasPrice == false)
            return Aft("failed", "price_cents / price ist kein Preis (ganze Cent oder \"19,90\").");
        // A price of zero is allowed; only negative prices are refused.
        if (priceCents < 0) return Aft("failed", "Der Preis darf nicht negativ sein.");

        // Adresse: vorgegeben oder aus dem Titel — Kollision hier heißt: vorhanden, nichts anlegen.
        var slugArg = Text("slug");
        // If slugifying gives nothing, or a reserved name, a random slug is used: "produkt-"
        // followed by six hex characters of a new Guid.
        var slug = PluginText.Slugify(slugArg.Length > 0 ? slugArg : title);
        if (slug.Length == 0 || ShopPublic.ReservedSlugs.Contains(slug))
            slug = "produkt-" + Guid.NewGuid().ToString("N")[..6];
        var store = new ShopStore(ctx.Data);
        // An existing slug yields "skipped-exists" rather than "failed", so a repeated call does
        // not create a duplicate.
        if (await store.ProductBySlugAsync(slug, ct) != null)
            return Aft("skipped-exists", $"Es gibt schon ein Produkt „{slug}“.");

        var tax = cfg.DefaultTaxBp;
        // A tax_percent that is absent or JSON null keeps the default; a present value must parse
        // into the same unit as DefaultTaxBp.
        if (o["tax_percent"] != null && !Money.TryParsePercent(o["tax_percent"]?.ToString(), out tax))
            return Aft("failed", "tax_percent ist kein Steuersatz (z. B. 19 oder 7).");
        long? stock = null;
        // Without "stock" the product is not stock-tracked and stores 0; with it, stock must be a
        // whole number of at least 0.
        if (o["stock"] is { } stockNode)
        {
            if (!ShopArgs.Whole(stockNode, out var s) || s < 0)
                return Aft("failed", "stock muss eine ganze Zahl ≥ 0 sein (weglassen = nicht gezählt).");
            stock = s;
        }
        long compareCents = 0;
        // A compare price is optional, but if one is given it must be readable.
        var hasCompare = ShopArgs.Cents(o, "compare_cents", "compare_price", out var cc, true);
        if (hasCompare == false) return Aft("failed", "compare_cents / compare_price ist kein Preis.");
        if (hasCompare == true) compareCents = cc;

        var sku = Text("sku");
        // The SKU uniqueness check runs only when a SKU is given; an empty SKU is never checked.
        if (sku.Length > 0 && await store.SkuTakenAsync(sku, 0, 0, ct))
            return Aft("failed", $"Die Artikelnummer „{sku}“ hat schon ein anderer Artikel.");

        // Kategorie: vorgegeben oder neu anlegen — im Stil des Ladens, der Slug aus dem Namen.
        var category = "";
        // An unknown category is created and placed after the existing ones, with its position set
        // to the current count; a name that slugifies to nothing leaves the category empty.
        if (Text("category") is { Length: > 0 } wantedCategory)
        {
            var slugOf = PluginText.Slugify(wantedCategory);
            if (slugOf.Length > 0 && await store.CategoryBySlugAsync(slugOf, ct) == null)
            {
                var count = (await store.CategoriesAsync(ct)).Count;
                await store.AddCategoryAsync(slugOf, wantedCategory, count, ct);
            }
            category = slugOf;
        }

        // Die Marke wird über ihren Namen aufgelöst.
        var brand = Text("brand") is { Length: > 0 } wantedBrand ? (await store.ResolveBrandAsync(wantedBrand, true, ct))?.Slug ?? "" : "";

        var tagsArray = o["tags"] as JsonArray;
        // A tags array is joined with ", " and anything else is taken as its text form; both then
        // go through ShopTags.Normalise.
        var tags = tagsArray != null ? string.Join(", ", tagsArray.Select(x => x?.ToString() ?? "")) : (o["tags"]?.ToString() ?? "");

        // CompareCents is kept only when it is above the price; for example, a price of 1990 with
        // a compare price of 1500 stores 0. Featured requires an explicit true, while Active
        // defaults to true when "publish" is absent.
        var id = await store.SaveProductAsync(new Product
        {
            Slug = slug,
            Title = title,
            Summary = Text("summary"),
            DescriptionHtml = ctx.Site.SanitizeHtml(ShopArgs.Text(o["description_html"])),
            Category = category,
            Brand = brand,
            Tags = ShopTags.Normalise(tags),
            Featured = ShopArgs.Flag(o["featured"]) == true,
            Image = ShopPublic.SafeUrl(Text("image")),
            Kind = ProductKind.Normalise(Text("kind")),
            PriceCents = priceCents,
            CompareCents = compareCents > priceCents ? compareCents : 0,
            TaxBp = tax,
            Sku = sku,
            TrackStock = stock.HasValue,
            Stock = stock ?? 0,
            Active = ShopArgs.Flag(o["publish"]) ?? true,
        }, ct);
        var result = Aft("applied", $"Produkt „{title}“ angelegt ({Money.Format(priceCents, cfg.Currency, "de")}, /shop/{slug}).");
        result["data"] = new JsonObject { ["id"] = id, ["slug"] = slug };
        // The undo entry names product.remove with the new id, so the creation can be reversed.
        result["undo"] = new JsonObject { ["name"] = "product.remove", ["args"] = new JsonObject { ["id"] = id } };
        return result;
    }

    /// <summary>Einen Gutschein anlegen — Prozent, Festbetrag oder eine andere Art.</summary>
    public static async Task<JsonNode?> CreateCouponAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        var o = args as JsonObject ?? throw new InvalidOperationException("PayloadJson ist kein Objekt.");
        var cfg = ShopConfig.From(ctx.Settings);
        string Text(string key) => (ShopArgs.Text(o[key]) ?? "").Trim();

        // Only the percent and fixed kinds are given a value here; any other normalised kind keeps
        // a value of 0.
        var kind = CouponKind.Normalise(Text("kind"));
        long value = 0;
        if (kind == "percent")
        {
            // A percent that cannot be parsed, or is ≤ 0, is refused.
            if (!Money.TryParsePercent(o["percent"]?.ToString(), out var pct) || pct <= 0)
                return Aft("failed", "Ein Prozent-Gutschein braucht \"percent\" zwischen 0 und 100.");
            value = pct;
        }
        else if (kind == "fixed")
        {
            // Unlike the product price, a missing amount also fails here, because anything other
            // than true is refused.
            if (ShopArgs.Cents(o, "amount_cents", "amount", out var amount, false) != true || amount <= 0)
                return Aft("failed", "Ein Festbetrag-Gutschein braucht \"amount_cents\" oder \"amount\" größer als 0.");
            value = amount;
        }
        var code = Coupon.NormaliseCode(Text("code"));
        // An empty code after normalising is replaced by a random one.
        if (code.Length == 0) code = ShopAdminCoupons.RandomCode();
        long minOrder = 0;
        // A null result means no minimum and leaves 0; false means a value was present but could
        // not be read.
        if (ShopArgs.Cents(o, "min_order_cents", "min_order", out var min, false) is { } hasMin)
        {
            if (!hasMin) return Aft("failed", "\"min_order_cents\" ist kein Betrag.");
            minOrder = min;
        }
        DateTime? expires = null;
        var expiresArg = Text("expires");
        if (expiresArg.Length > 0)
        {
            if (!DateTime.TryParseExact(expiresArg, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
                return Aft("failed", "\"expires\" muss ein Datum der Form JJJJ-MM-TT sein.");
            // The expiry includes the whole given day: it becomes one second before the following
            // midnight in server local time, then converted to UTC.
            expires = DateTime.SpecifyKind(d.AddDays(1).AddSeconds(-1), DateTimeKind.Local).ToUniversalTime();
        }
        var store = new ShopStore(ctx.Data);
        var category = "";
        if (Text("category") is { Length: > 0 } wanted)
        {
            // An unknown category fails here instead of being created, unlike in
            // CreateProductAsync.
            var slugOf = PluginText.Slugify(wanted);
            if (await store.CategoryBySlugAsync(slugOf, ct) == null)
                return Aft("failed", $"Die Kategorie „{wanted}“ gibt es nicht.");
            category = slugOf;
        }
        // created is false when the code already exists, which is reported below as
        // "skipped-exists".
        var (created, id) = await store.SaveCouponAsync(new Coupon
        {
            Code = code,
            Kind = kind,
            Value = value,
            MinOrderCents = minOrder,
            Category = category,
            ExpiresUtc = expires,
            Note = Text("note"),
            MaxUses = ShopArgs.Whole(o["max_uses"], out var m) && m > 0 ? (int)Math.Min(m, int.MaxValue) : 0,
            OncePerCustomer = ShopArgs.Flag(o["once_per_customer"]) == true,
            Active = true,
        }, ct);
        if (!created) return Aft("skipped-exists", $"Es gibt schon einen Gutschein {code}.");
        // The description is built from a temporary Coupon holding only the kind and value.
        var result = Aft("applied", $"Gutschein {code} angelegt ({ShopCoupons.Describe(ctx, new Coupon { Kind = kind, Value = value }, cfg.Currency)}).");
        result["data"] = new JsonObject { ["id"] = id, ["code"] = code };
        // The undo entry for coupon.remove is built through ShopOpsMore.Undo from the new id.
        result["undo"] = ShopOpsMore.Undo("coupon.remove", new JsonObject { ["id"] = id });
        return result;
    }

    /// Antwortform der Anlege-Bausteine.
    internal static JsonObject Aft(string status, string message) =>
        new() { ["status"] = status, ["message"] = message };
}
