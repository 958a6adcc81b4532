/*
 * Turns the shop's orders, order lines, customers, products and variants into spreadsheet
 * documents, and reads products and variants back from them. Each export builds a list of rows, a
 * header row first and then one row per record in the same column order, and hands it to
 * ShopCsv.Document with the caller's format. The import reads the product sheet first and the
 * variant sheet second. Both passes share the slugs of rows that passed, the SKUs given out in this run and the
 * category list, so later rows see what earlier rows did. Variant price deltas are read before the
 * product pass so that price checks already use them.
 */
namespace NorreRo.Plugin.Shop;

/// <summary>CSV-Export von Bestellungen, Kunden und Katalog sowie Import von Artikeln und Varianten.</summary>
internal static class ShopExport
{
    // ---- Katalog-Export -------------------------------------------------

    /// <summary>Eine Zeile je Produkt. Alle Preise in Hauptwährung, Steuersatz in Prozent.</summary>
    public static readonly string[] ProductColumns =
        ["slug", "title", "summary", "description", "price", "compare", "tax", "sku",
         "category", "extra_categories", "tags", "stock", "weight", "active", "featured",
         "kind", "image", "gallery", "seo_title", "seo_description", "pickup_only",
         "brand", "image_focus"];

    /// <summary>
    /// Column order of the variant export; the import finds columns through VariantAliases, so
    /// their order there does not matter.
    /// </summary>
    public static readonly string[] VariantColumns =
        ["product", "name", "delta", "stock", "sku", "image"];

    /// <summary>Akzeptierte Spaltennamen (Englisch und Deutsch, ohne Beachtung der Groß-/Kleinschreibung).</summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["slug"] = "slug", ["adresse"] = "slug", ["url"] = "slug",
        ["title"] = "title", ["titel"] = "title", ["name"] = "title", ["produkt"] = "title", ["produktname"] = "title",
        ["summary"] = "summary", ["kurztext"] = "summary", ["kurzbeschreibung"] = "summary",
        ["description"] = "description", ["beschreibung"] = "description",
        ["price"] = "price", ["preis"] = "price",
        ["compare"] = "compare", ["statt-preis"] = "compare", ["streichpreis"] = "compare",
        ["tax"] = "tax", ["steuer"] = "tax", ["mwst"] = "tax", ["steuersatz"] = "tax",
        ["sku"] = "sku", ["art.-nr."] = "sku", ["artikelnummer"] = "sku", ["art-nr"] = "sku",
        ["category"] = "category", ["kategorie"] = "category",
        ["extra_categories"] = "extra_categories", ["weitere kategorien"] = "extra_categories",
        ["tags"] = "tags", ["schlagwörter"] = "tags", ["schlagworte"] = "tags",
        ["stock"] = "stock", ["bestand"] = "stock",
        ["weight"] = "weight", ["gewicht"] = "weight",
        ["active"] = "active", ["aktiv"] = "active",
        ["featured"] = "featured", ["hervorgehoben"] = "featured",
        ["kind"] = "kind", ["art"] = "kind",
        ["image"] = "image", ["bild"] = "image",
        ["gallery"] = "gallery", ["galerie"] = "gallery",
        ["seo_title"] = "seo_title", ["meta-titel"] = "seo_title",
        ["seo_description"] = "seo_description", ["meta-beschreibung"] = "seo_description",
        ["pickup_only"] = "pickup_only", ["nur abholung"] = "pickup_only", ["abholung"] = "pickup_only",
        ["brand"] = "brand", ["marke"] = "brand", ["hersteller"] = "brand", ["vendor"] = "brand", ["manufacturer"] = "brand",
        ["image_focus"] = "image_focus", ["bildfokus"] = "image_focus", ["fokus"] = "image_focus",
    };

    /// <summary>
    /// Header aliases for the variant sheet; "slug" here means the product column, not the
    /// variant's own key.
    /// </summary>
    private static readonly Dictionary<string, string> VariantAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["product"] = "product", ["produkt"] = "product", ["slug"] = "product",
        ["name"] = "name", ["variante"] = "name",
        ["delta"] = "delta", ["aufpreis"] = "delta",
        ["stock"] = "stock", ["bestand"] = "stock",
        ["sku"] = "sku", ["art.-nr."] = "sku",
        ["image"] = "image", ["bild"] = "image",
    };

    /// <summary>
    /// One row per order in the period, oldest first, with money in the given format.
    /// </summary>
    public static async Task<byte[]> OrdersAsync(ShopStore store, ShopCsv.Format f,
        DateOnly? from, DateOnly? to, string status, CancellationToken ct)
    {
        // The header order must match the cell order in the row built below, because cells are
        // placed by position only.
        var rows = new List<List<string>> { new()
        {
            "Bestellnummer", "Datum", "Status", "Name", "E-Mail", "Land", "Zahlart",
            "Zwischensumme", "Rabatt", "Gutschein", "Versand", "Steuer", "Gesamt",
            "Erstattet", "Währung", "Rechnungsnummer", "Bezahlt am", "Paketdienst", "Sendungsnummer",
        } };
        // Tracking values are written as they are; the carrier is turned into a display name
        // through ShopTracking.NameOf.
        foreach (var o in await OrdersOfAsync(store, from, to, status, ct))
            rows.Add(
            [
                ShopCsv.Text(o.Number, f), ShopCsv.Date(o.CreatedUtc), ShopCsv.Text(o.Status, f),
                ShopCsv.Text(string.IsNullOrWhiteSpace(o.Name) ? o.Billing.Name : o.Name, f),
                ShopCsv.Text(o.Email, f), ShopCsv.Text(o.Billing.Country, f), ShopCsv.Text(o.PaymentProvider, f),
                ShopCsv.Money(o.SubtotalCents, f), ShopCsv.Money(o.DiscountCents, f), ShopCsv.Text(o.CouponCode, f),
                ShopCsv.Money(o.ShippingCents, f), ShopCsv.Money(o.TaxCents, f), ShopCsv.Money(o.TotalCents, f),
                ShopCsv.Money(o.RefundedCents, f), ShopCsv.Text(o.Currency, f),
                ShopCsv.Text(o.InvoiceNumber, f), o.PaidUtc is { } paid ? ShopCsv.Date(paid) : "",
                ShopCsv.Text(ShopTracking.NameOf(o.Carrier), f), ShopCsv.Text(o.Tracking, f),
            ]);
        // The header row always comes first, so with no matching orders the document holds only
        // the header.
        return ShopCsv.Document(rows, f);
    }

    /// <summary>Eine Zeile je Position, mit der Bestellung davor. So rechnet der Aufrufer auf Artikeln nach.</summary>
    public static async Task<byte[]> ItemsAsync(ShopStore store, ShopCsv.Format f,
        DateOnly? from, DateOnly? to, string status, CancellationToken ct)
    {
        // Header cells map one to one onto the cell order built below.
        var rows = new List<List<string>> { new()
        {
            "Bestellnummer", "Datum", "Status", "Artikel", "Variante", "Art.-Nr.",
            "Menge", "Einzelpreis", "Steuersatz %", "Rabatt", "Steuer", "Zeilensumme", "Währung",
        } };
        // The orders are loaded once and reused, so items and orders come from the same list and
        // keep its date order.
        var orders = await OrdersOfAsync(store, from, to, status, ct);
        // Items for all orders are fetched in one call and grouped by order id; an order with no
        // entry there adds no rows at all.
        var items = await store.ItemsOfOrdersAsync(orders.Select(o => o.Id), ct);
        foreach (var o in orders)
            foreach (var i in items.TryGetValue(o.Id, out var v) ? v : [])
                rows.Add(
                [
                    ShopCsv.Text(o.Number, f), ShopCsv.Date(o.CreatedUtc), ShopCsv.Text(o.Status, f),
                    ShopCsv.Text(i.Title, f), ShopCsv.Text(i.VariantTitle, f), ShopCsv.Text(i.Sku, f),
                    ShopCsv.Number(i.Qty), ShopCsv.Money(i.UnitCents, f), ShopCsv.Percent(i.TaxBp, f),
                    ShopCsv.Money(i.DiscountCents, f), ShopCsv.Money(i.TaxCents, f),
                    ShopCsv.Money(i.NetOfDiscountCents, f), ShopCsv.Text(o.Currency, f),
                ]);
        // Each row repeats the order's number, date, status and currency, so the file can be
        // filtered by order without a join.
        return ShopCsv.Document(rows, f);
    }

    /// <summary>Bestellungen im Zeitraum, nach Anlagedatum sortiert.</summary>
    private static async Task<IReadOnlyList<Order>> OrdersOfAsync(
        ShopStore store, DateOnly? from, DateOnly? to, string status, CancellationToken ct)
    {
        // Only a status listed in OrderStatus.All is passed on; any other text, including null or
        // empty, is sent as null.
        var st = OrderStatus.All.Contains(status ?? "") ? status : null;
        // Limit and offset are 0 and only the total count is discarded. The upper bound is the
        // start of the day after "to", so the whole last day is covered: a to-day D becomes the
        // start of D+1.
        var (rows, _) = await store.OrdersAsync(
            st, search: null, memberId: 0, skip: 0, take: 0, ct: ct,
            sinceUtc: from is { } f ? ShopArgs.DayStartUtc(f) : null,
            untilUtc: to is { } t ? ShopArgs.DayStartUtc(t.AddDays(1)) : null);
        // Rows are sorted by creation time ascending, whatever order the store returns them in.
        return rows.OrderBy(o => o.CreatedUtc).ToList();
    }

    /// <summary>
    /// One row per customer as the store reports them.
    /// </summary>
    public static async Task<byte[]> CustomersAsync(ShopStore store, ShopConfig cfg, ShopCsv.Format f, CancellationToken ct)
    {
        // The currency column is filled from the shop config for every row, not from each
        // customer's orders.
        var rows = new List<List<string>> { new() { "E-Mail", "Name", "Konto", "Bestellungen", "Umsatz", "Letzte Bestellung", "Währung" } };
        // The account column is "ja" when a member id above zero is linked, otherwise "nein".
        foreach (var c in await store.CustomersAsync(ct))
            rows.Add(
            [
                ShopCsv.Text(c.Email, f), ShopCsv.Text(c.Name, f), c.MemberId > 0 ? "ja" : "nein",
                ShopCsv.Number(c.Orders), ShopCsv.Money(c.SpentCents, f), ShopCsv.Date(c.LastOrderUtc),
                ShopCsv.Text(cfg.Currency, f),
            ]);
        return ShopCsv.Document(rows, f);
    }

    /// <summary>
    /// Exports every product the store returns for the false argument, in the ProductColumns order,
    /// so the file can be imported again as it is.
    /// </summary>
    public static async Task<byte[]> ProductsAsync(ShopStore store, ShopCsv.Format f, CancellationToken ct)
    {
        // The header is a copy of ProductColumns, and the cells below must follow that exact
        // order.
        var rows = new List<List<string>> { ProductColumns.Select(c => c).ToList() };
        foreach (var p in (await store.ProductsAsync(false, ct)).Items)
        {
            // Gallery URLs are joined with "|", the separator the import splits on; alt texts are
            // not exported, so a round trip leaves them empty.
            var gallery = string.Join("|", ShopPublic.ParseGalleryUrls(p.GalleryJson));
            // Compare price 0 and untracked stock are written as empty cells, which the import
            // reads back as 0 and as "do not track".
            rows.Add(
            [
                ShopCsv.Text(p.Slug, f), ShopCsv.Text(p.Title, f), ShopCsv.Text(p.Summary, f),
                ShopCsv.Text(p.DescriptionHtml, f), ShopCsv.Money(p.PriceCents, f),
                p.CompareCents > 0 ? ShopCsv.Money(p.CompareCents, f) : "",
                ShopCsv.Percent(p.TaxBp, f), ShopCsv.Text(p.Sku, f), ShopCsv.Text(p.Category, f),
                ShopCsv.Text(p.ExtraCategories.Replace(",", "|"), f),
                ShopCsv.Text(string.Join("|", ShopTags.Split(p.Tags)), f),
                p.TrackStock ? ShopCsv.Number(p.Stock) : "", ShopCsv.Number(p.WeightGrams),
                ShopCsv.Yes(p.Active), ShopCsv.Yes(p.Featured), ShopCsv.Text(p.Kind, f),
                ShopCsv.Text(p.Image, f), ShopCsv.Text(gallery, f), ShopCsv.Text(p.SeoTitle, f),
                ShopCsv.Text(p.SeoDescription, f),
                ShopCsv.Yes(p.PickupOnly),
                ShopCsv.Text(p.Brand, f), ShopCsv.Text(p.ImageFocus, f),
            ]);
        }
        return ShopCsv.Document(rows, f);
    }

    /// <summary>Vorlage mit genau einer Beispielzeile.</summary>
    public static byte[] TemplateBytes(ShopCsv.Format f)
    {
        // The example holds one value per column in order; money and percent are already formatted
        // here for the chosen format.
        string[] example =
        [
            "tasse-blau", "Tasse „Blau“", "Handgemacht, spülmaschinenfest",
            "<p>Steinzeug, 300 ml.</p>", ShopCsv.Money(1990, f), ShopCsv.Money(2490, f),
            ShopCsv.Percent(1900, f), "TASSE-B", "Geschirr", "Küche|Geschenke", "neu|handgemacht",
            "25", "420", "1", "0", "physical", "", "", "Blaue Tasse aus Steinzeug",
            "Handgemachte Tasse, 300 ml, spülmaschinenfest.", "0", "Töpferei Blau",
        ];
        // Cells at positions 4, 5 and 6 are preformatted money and percent, and 11 to 14 are plain
        // stock, weight and flag values, so only the rest go through ShopCsv.Text.
        return ShopCsv.Document([
            ProductColumns.Select(c => c),
            example.Select((c, i) => i is 4 or 5 or 6 or 11 or 12 or 13 or 14 ? c : ShopCsv.Text(c, f)),
        ], f);
    }

    /// <summary>Varianten aller gelisteten Artikel; deaktivierte entfallen.</summary>
    public static async Task<byte[]> VariantsAsync(ShopStore store, ShopCsv.Format f, CancellationToken ct)
    {
        // Same column order as VariantColumns, with product slugs in place of product ids so the
        // import can find the product again.
        var rows = new List<List<string>> { VariantColumns.Select(c => c).ToList() };
        // Products are keyed by id so each variant can look up its product's slug.
        var products = (await store.ProductsAsync(false, ct)).Items.ToDictionary(p => p.Id);
        foreach (var v in await store.VariantsOfAsync(products.Keys, ct))
        {
            // A variant is left out when it is inactive or its product is not among the loaded
            // products.
            if (!v.Active || !products.TryGetValue(v.ProductId, out var p)) continue;
            // A delta of 0 is written as an empty cell, and the import turns an empty delta back
            // into 0.
            rows.Add(
            [
                ShopCsv.Text(p.Slug, f), ShopCsv.Text(v.Name, f), v.PriceDeltaCents == 0 ? "" : ShopCsv.Money(v.PriceDeltaCents, f),
                v.TrackStock ? ShopCsv.Number(v.Stock) : "", ShopCsv.Text(v.Sku, f), ShopCsv.Text(v.Image, f),
            ]);
        }
        return ShopCsv.Document(rows, f);
    }

    // ---- Import ----------------------------------------------------------

    public sealed record ImportReport(bool DryRun, int Created, int Updated, int Skipped,
        int CategoriesMade, IReadOnlyList<ImportLine> Lines, IReadOnlyList<string> Ignored, string? Fatal = null);

    public sealed record ImportLine(int Row, string Subject, string Outcome, bool Ok);

    /// <summary>
    /// Counts data rows only: a sheet of 2,001 lines including the header is still accepted.
    /// </summary>
    public const int MaxImportRows = 2_000;
    public const long MaxImportBytes = 2L << 20;

    /// <summary>
    /// Anything outside the listed words counts as false, for example "nein", "no" or "0"; callers
    /// only use it on non-empty cells, so empty cells leave the flag unchanged.
    /// </summary>
    private static bool Truth(string s) =>
        s.Trim().ToLowerInvariant() is "ja" or "yes" or "true" or "wahr" or "1" or "j" or "x";

    /// <summary>Aufpreise aus dem Varianten-CSV je (Artikel-Kennung, Variantenname in Kleinschrift), damit die
    /// Preisprüfung beim Artikel-Import schon die neuen Aufpreise kennt.</summary>
    private static Dictionary<(string Slug, string Name), long> VariantDeltasOf(string? variantsCsv)
    {
        // Returns an empty map when there is no variant sheet, only a header, or no product, name
        // or delta column.
        var deltas = new Dictionary<(string, string), long>();
        if (string.IsNullOrWhiteSpace(variantsCsv)) return deltas;
        var vrows = ShopCsv.Parse(variantsCsv, out _);
        if (vrows.Count < 2) return deltas;
        // Headers not in VariantAliases become "", so IndexOf finds only known columns; with
        // duplicated aliases the first column wins.
        var vh = vrows[0].Select(h => VariantAliases.TryGetValue(h.Trim(), out var a) ? a : "").ToArray();
        var (p, n, d) = (Array.IndexOf(vh, "product"), Array.IndexOf(vh, "name"), Array.IndexOf(vh, "delta"));
        if (p < 0 || n < 0 || d < 0) return deltas;
        foreach (var row in vrows.Skip(1))
        {
            // Cells missing from a short row count as empty.
            string Cell(int i) => i < row.Length ? ShopCsv.Unguard(row[i].Trim()).Trim() : "";
            // Empty or unparsable deltas are left out; a leading "+" is removed first. The key
            // uses the slugified product and the lower-cased name, and a later row with the same
            // key overwrites an earlier one.
            if (Cell(d).Length > 0 && Money.TryParse(Cell(d).TrimStart('+'), out var v))
                deltas[(PluginText.Slugify(Cell(p)), Cell(n).ToLowerInvariant())] = v;
        }
        return deltas;
    }

    /// <summary>
    /// Runs the product pass and then the variant pass, and returns counts and one report line per
    /// data row. With dryRun set nothing is saved, and brands and categories are looked up but not
    /// created.
    /// </summary>
    public static async Task<ImportReport> ImportProductsAsync(IPluginContext ctx, ShopStore store, ShopConfig cfg,
        string productsCsv, string? variantsCsv, bool dryRun, CancellationToken ct)
    {
        var lines = new List<ImportLine>();
        var ignored = new List<string>();
        int created = 0, updated = 0, skippedN = 0, catsMade = 0;
        // The category list grows during the run, so a category made by one row is found by later
        // rows.
        var cats = (await store.CategoriesAsync(ct)).ToList();
        // Slugs handled in this run, compared case-insensitively; it rejects duplicate rows.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Slugs whose product row passed all checks; a dry run treats these as existing in the variant pass.
        var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var skus = new Dictionary<string, string>();                 // SKU → Artikel, in diesem Lauf vergeben
        // Aufpreise aus dem Varianten-CSV, damit die Preisprüfung unten die neuen Werte kennt.
        var deltasOfFile = VariantDeltasOf(variantsCsv);

        // An empty product sheet skips straight to the variant pass.
        if (!string.IsNullOrWhiteSpace(productsCsv))
        {
            var rows = ShopCsv.Parse(productsCsv, out _);
            // A fatal problem returns zero counts and the message in Fatal; nothing has been
            // written at that point.
            if (rows.Count < 2) return new(dryRun, 0, 0, 0, 0, lines, ignored, ctx.T("shop.imp.noRows"));
            if (rows.Count - 1 > MaxImportRows)
                return new(dryRun, 0, 0, 0, 0, lines, ignored, ctx.T("shop.imp.tooMany", MaxImportRows));

            // Unknown headers become "" here and are collected as ignored in the loop below,
            // trimmed and without empty header cells.
            var header = rows[0].Select(h => Aliases.TryGetValue(h.Trim(), out var a) ? a : "").ToArray();
            foreach (var (h, i) in rows[0].Select((h, i) => (h, i)))
                if (header[i].Length == 0 && h.Trim().Length > 0) ignored.Add(h.Trim());
            if (!header.Contains("title") && !header.Contains("slug"))
                return new(dryRun, 0, 0, 0, 0, lines, ignored, ctx.T("shop.imp.needTitle"));
            // Ohne Preisspalte wird jede neue Zeile übersprungen; das einmal melden.
            if (header.Count(h => h == "price") == 0)
                ignored.Add(ctx.T("shop.imp.noPriceCol"));

            for (int ri = 1; ri < rows.Count; ri++)
            {
                var row = rows[ri];
                // Looks up the first column with that canonical name; a missing column or a short
                // row gives "". Cell values are trimmed, then passed through ShopCsv.Unguard, then
                // trimmed again.
                string Cell(string col) => Array.IndexOf(header, col) is var i && i >= 0 && i < row.Length
                    ? ShopCsv.Unguard(row[i].Trim()).Trim() : "";
                var title = Cell("title");
                // The slug column wins; without it the slug is made from the title.
                var slug = PluginText.Slugify(Cell("slug").Length > 0 ? Cell("slug") : title);
                var subject = title.Length > 0 ? title : slug;

                // A row with neither a usable slug nor a title is skipped and the loop moves on.
                if (slug.Length == 0) { lines.Add(new(ri + 1, subject, ctx.T("shop.imp.skipped", ctx.T("shop.imp.noTitleSlug")), false)); skippedN++; continue; }
                // A reserved slug gets "-1" appended before the duplicate check, so two rows that
                // both end up on the same suffixed slug still collide.
                if (ShopPublic.ReservedSlugs.Contains(slug)) slug += "-1";
                // Only the first row per slug in the sheet is used; later ones are skipped with
                // the slug named.
                if (!seen.Add(slug)) { lines.Add(new(ri + 1, subject, ctx.T("shop.imp.skipped", ctx.T("shop.imp.dupSlug", slug)), false)); skippedN++; continue; }

                var existing = await store.ProductBySlugAsync(slug, ct);
                // New products start active with the shop's default tax rate; existing ones keep
                // every field that the sheet does not set.
                var p = existing ?? new Product { Slug = slug, Active = true, TaxBp = cfg.DefaultTaxBp };
                // Each check sets error only if none is set yet (??=), so the report shows the
                // first problem in the row while the remaining cells are still read.
                string? error = null;
                // An empty title cell never clears the title of an existing product.
                if (header.Contains("title") && title.Length > 0) p = p with { Title = title };
                if (existing is null && p.Title.Length == 0) error = ctx.T("shop.imp.noTitle");
                if (header.Contains("summary")) p = p with { Summary = Cell("summary") };
                // The description is not trimmed like the other cells; it passes through
                // ShopCsv.Unguard and then the site's HTML sanitizer.
                if (header.Contains("description")) p = p with { DescriptionHtml = ctx.Site.SanitizeHtml(row.Length > Array.IndexOf(header, "description") ? ShopCsv.Unguard(row[Array.IndexOf(header, "description")]) : "") };
                // Negative or unparsable prices are errors. A new product without a price is an
                // error, while an existing one keeps its price.
                if (header.Contains("price") && Cell("price").Length > 0)
                {
                    if (Money.TryParse(Cell("price"), out var v) && v >= 0) p = p with { PriceCents = v };
                    else error ??= ctx.T("shop.imp.badPrice", Cell("price"));
                }
                else if (existing is null && error is null) error = ctx.T("shop.imp.noPrice");

                // Runs only when an existing product's price changes. Each active variant is
                // checked with its delta from the variant sheet if present, or else its stored
                // delta: a new price of 500 cents with a delta of -700 gives -200, and the row is
                // skipped.
                if (error is null && existing is not null && p.PriceCents != existing.PriceCents)
                {
                    var below = (await store.VariantsAsync(existing.Id, activeOnly: true, ct)).FirstOrDefault(v =>
                        p.PriceCents + (deltasOfFile.TryGetValue((existing.Slug, v.Name.ToLowerInvariant()), out var d) ? d : v.PriceDeltaCents) < 0);
                    if (below is not null) error = ctx.T("shop.imp.variantBelowZero", below.Name);
                }
                // An empty compare cell clears the compare price to 0, matching the empty cell
                // written by the export.
                if (header.Contains("compare"))
                {
                    if (Cell("compare").Length == 0) p = p with { CompareCents = 0 };
                    else if (Money.TryParse(Cell("compare"), out var v) && v >= 0) p = p with { CompareCents = v };
                    else error ??= ctx.T("shop.imp.badCompare", Cell("compare"));
                }
                // An empty tax cell keeps the current rate; otherwise it must parse as a
                // percentage.
                if (header.Contains("tax") && Cell("tax").Length > 0)
                {
                    if (Money.TryParsePercent(Cell("tax"), out var v)) p = p with { TaxBp = v };
                    else error ??= ctx.T("shop.imp.badTax", Cell("tax"));
                }
                // An empty SKU cell clears the SKU. A SKU equal to the product's current one is
                // not checked again.
                if (header.Contains("sku"))
                {
                    var sku = Cell("sku");
                    // A new SKU is refused if another slug already took it earlier in this run, or
                    // if the store reports it taken by another product; the product's own id, or 0
                    // for a new one, is passed to the store.
                    if (sku.Length > 0 && sku != existing?.Sku
                        && ((skus.TryGetValue(sku, out var other) && other != slug) || await store.SkuTakenAsync(sku, existing?.Id ?? 0, 0, ct)))
                        error ??= ctx.T("shop.imp.skuTaken", sku);
                    else p = p with { Sku = sku };
                }
                // Pipes are turned into commas before normalising, the reverse of the export,
                // which joins tags with "|".
                if (header.Contains("tags")) p = p with { Tags = ShopTags.Normalise(Cell("tags").Replace('|', ',')) };
                // An empty stock cell switches stock tracking off and sets stock to 0; a
                // non-negative whole number switches it on.
                if (header.Contains("stock"))
                {
                    if (Cell("stock").Length == 0) p = p with { TrackStock = false, Stock = 0 };
                    else if (long.TryParse(Cell("stock"), System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0) p = p with { TrackStock = true, Stock = v };
                    else error ??= ctx.T("shop.imp.badStock", Cell("stock"));
                }
                // Weight must be a non-negative whole number in invariant format, and an empty
                // cell leaves it unchanged.
                if (header.Contains("weight") && Cell("weight").Length > 0)
                {
                    if (int.TryParse(Cell("weight"), System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0) p = p with { WeightGrams = v };
                    else error ??= ctx.T("shop.imp.badWeight", Cell("weight"));
                }
                if (header.Contains("active") && Cell("active").Length > 0) p = p with { Active = Truth(Cell("active")) };
                if (header.Contains("featured") && Cell("featured").Length > 0) p = p with { Featured = Truth(Cell("featured")) };
                if (header.Contains("pickup_only") && Cell("pickup_only").Length > 0) p = p with { PickupOnly = Truth(Cell("pickup_only")) };
                // Only "digital" or "download" make a digital product, and every other non-empty
                // value becomes "physical".
                if (header.Contains("kind") && Cell("kind").Length > 0)
                {
                    var k = Cell("kind").ToLowerInvariant();
                    p = p with { Kind = k is "digital" or "download" ? "digital" : "physical" };
                }
                // The image is stored as returned by ShopPublic.SafeUrl, and an empty cell clears
                // it.
                if (header.Contains("image")) p = p with { Image = ShopPublic.SafeUrl(Cell("image")) };
                if (header.Contains("image_focus"))
                {
                    // A non-empty focus value that ShopImages.Clean reduces to "" is an error,
                    // while an empty cell clears the focus.
                    var focus = ShopImages.Clean(Cell("image_focus"));
                    if (focus.Length == 0 && Cell("image_focus").Length > 0) error ??= ctx.T("shop.imp.badFocus", Cell("image_focus"));
                    else p = p with { ImageFocus = focus };
                }
                // Splits on "|" and runs each entry through SafeUrl, dropping entries that come
                // back empty; each URL becomes an object with an empty alt text. An empty cell
                // gives an empty array.
                if (header.Contains("gallery"))
                    p = p with { GalleryJson = new System.Text.Json.Nodes.JsonArray(Cell("gallery").Split('|', StringSplitOptions.RemoveEmptyEntries)
                        .Select(u => ShopPublic.SafeUrl(u.Trim())).Where(u => u.Length > 0)
                        .Select(u => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject { ["url"] = u, ["alt"] = "" }).ToArray()).ToJsonString() };
                // SEO title and description are cut to 120 and 320 characters.
                if (header.Contains("seo_title")) p = p with { SeoTitle = Cell("seo_title").Length > 120 ? Cell("seo_title")[..120] : Cell("seo_title") };
                if (header.Contains("seo_description")) p = p with { SeoDescription = Cell("seo_description").Length > 320 ? Cell("seo_description")[..320] : Cell("seo_description") };

                // Categories are matched by slug or name, or else made; an empty cell keeps the
                // current category.
                if (header.Contains("category") && Cell("category").Length > 0)
                    p = p with { Category = await ResolveCategoryAsync(Cell("category"), ri + 1) };
                if (header.Contains("brand"))
                {
                    var brand = Cell("brand");
                    if (brand.Length == 0) p = p with { Brand = "" };
                    else
                    {
                        // Im Probelauf nur nach einer vorhandenen Marke suchen, sie anzulegen ist ein Schreibvorgang
                        var named = await store.ResolveBrandAsync(brand, create: !dryRun, ct);
                        // When no brand is found, as in a dry run with an unknown brand, the
                        // slugified cell text is stored instead.
                        p = p with { Brand = named?.Slug ?? PluginText.Slugify(brand) };
                    }
                }
                // Extra categories are resolved one by one, and empty results, the primary
                // category and duplicates are dropped before joining with commas.
                if (header.Contains("extra_categories"))
                {
                    var more = new List<string>();
                    foreach (var c in Cell("extra_categories").Split('|', StringSplitOptions.RemoveEmptyEntries))
                        more.Add(await ResolveCategoryAsync(c.Trim(), ri + 1));
                    p = p with { ExtraCategories = string.Join(",", more.Where(x => x.Length > 0 && x != p.Category).Distinct()) };
                }

                // A row with any error is reported and counted as skipped, and its product is not
                // saved.
                if (error is not null) { lines.Add(new(ri + 1, subject, ctx.T("shop.imp.skipped", error), false)); skippedN++; continue; }
                if (!dryRun) await store.SaveProductAsync(p, ct);
                planned.Add(slug);
                // The SKU is recorded in dry runs too, so a later row in the same sheet with the
                // same SKU is refused either way.
                if (p.Sku.Length > 0) skus[p.Sku] = slug;
                // Created or updated depends only on whether the slug existed before the row; the
                // report line uses the final title.
                if (existing is null) { created++; lines.Add(new(ri + 1, p.Title, ctx.T(dryRun ? "shop.imp.wouldCreate" : "shop.imp.created"), true)); }
                else { updated++; lines.Add(new(ri + 1, p.Title, ctx.T(dryRun ? "shop.imp.wouldUpdate" : "shop.imp.updated"), true)); }
                // Ends the row here; the local function below is only a declaration and is never
                // reached by falling through.
                continue;

                // Vorhandene Kategorie per Kennung oder Bezeichnung, sonst neu anlegen (im Probelauf nur mit negativer Kennung vormerken)
                async Task<string> ResolveCategoryAsync(string text, int rowNo)
                {
                    // Slug matches are tried before name matches, both case-insensitive, over the
                    // stored categories plus those added in this run.
                    var hit = cats.FirstOrDefault(c => string.Equals(c.Slug, text, StringComparison.OrdinalIgnoreCase))
                           ?? cats.FirstOrDefault(c => string.Equals(c.Name, text, StringComparison.OrdinalIgnoreCase));
                    if (hit is not null) return hit.Slug;
                    var slug2 = PluginText.Slugify(text);
                    // Text that slugifies to nothing or to a reserved slug yields "", and that
                    // category is left out.
                    if (slug2.Length == 0 || ShopPublic.ReservedSlugs.Contains(slug2)) return "";
                    // The current list length is passed as the new category's position, so new
                    // categories go after the others.
                    if (!dryRun) await store.AddCategoryAsync(slug2, text, cats.Count, ct);
                    // The list entry gets a negative placeholder id: with 5 categories it is -6,
                    // and no row uses the id.
                    cats.Add(new Category { Id = -cats.Count - 1, Slug = slug2, Name = text });
                    catsMade++;
                    return slug2;
                }
            }
        }

        // ---- Varianten (zweites CSV, schluesselt ueber die Kennung oder den Namen) --------
        if (!string.IsNullOrWhiteSpace(variantsCsv))
        {
            // The variant sheet is read even if the product sheet failed to parse as rows.
            var vrows = ShopCsv.Parse(variantsCsv, out _);
            // Sheets with no data rows or with more than 20,000 data rows are passed over without
            // any report line.
            if (vrows.Count >= 2 && vrows.Count - 1 <= 20_000)
            {
                var vh = vrows[0].Select(h => VariantAliases.TryGetValue(h.Trim(), out var a) ? a : "").ToArray();
                // Product and name columns are required; delta, stock, SKU and image are optional.
                if (!vh.Contains("product") || !vh.Contains("name"))
                    ignored.Add(ctx.T("shop.imp.varCols"));
                else for (int ri = 1; ri < vrows.Count; ri++)
                {
                    var row = vrows[ri];
                    string Cell(string col) => Array.IndexOf(vh, col) is var i && i >= 0 && i < row.Length
                        ? ShopCsv.Unguard(row[i].Trim()).Trim() : "";
                    var slug = PluginText.Slugify(Cell("product"));
                    var name = Cell("name");
                    // The product is looked up fresh for each row, so products saved in the
                    // product pass of a real run are found.
                    var existing = await store.ProductBySlugAsync(slug, ct);
                    // Ein Probelauf gilt die im selben CSV geschriebene Artikel-Zeile als wirklich, sonst landet jede
                    // Variante je Artikel als "übersprungen" im Bericht, der Echtlauf schreibt dieselbe Zeile sehr wohl.
                    var willExist = existing is not null || (dryRun && planned.Contains(slug));
                    var subject = $"{slug} / {name}";
                    string? error = null;
                    // Variantennamen sind auf 80 Zeichen begrenzt.
                    if (name.Length == 0 || name.Length > ShopVariants.MaxName) error = ctx.T("shop.imp.varName");
                    else if (existing is null && !(dryRun && willExist)) error = ctx.T("shop.imp.varNoProduct");
                    long delta = 0;
                    // A leading "+" is removed before parsing, and negative deltas are allowed. An
                    // empty cell leaves delta at 0.
                    if (Cell("delta").Length > 0 && !Money.TryParse(Cell("delta").TrimStart('+'), out delta)) error ??= ctx.T("shop.imp.badAmount", Cell("delta"));
                    // Null means an empty stock cell, and the variant then stops tracking stock.
                    long? stock = null;
                    if (Cell("stock").Length > 0)
                    {
                        if (long.TryParse(Cell("stock"), System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out var sv) && sv >= 0) stock = sv;
                        else error ??= ctx.T("shop.imp.badStock", Cell("stock"));
                    }
                    // Any error skips the row with the first message found.
                    if (error is not null) { lines.Add(new(ri + 1, subject, ctx.T("shop.imp.varSkipped", error), false)); skippedN++; continue; }

                    // Nur bei vorhandenem Artikel speichern; im Probelauf zählt ein Artikel aus derselben Datei als vorhanden.
                    if (existing is not null)
                    {
                        // Inactive variants are included so that re-importing a name reactivates
                        // that variant instead of adding a second one.
                        var exVariants = await store.VariantsAsync(existing.Id, activeOnly: false, ct);
                        // Variants match by name ignoring case; a new one is placed after all
                        // existing variants.
                        var v = exVariants.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                                ?? new Variant { ProductId = existing.Id, Sort = exVariants.Count };
                        v = v with { Name = name, Active = true };
                        // Delta, stock and image change only when their column exists, so a sheet
                        // without them keeps the stored values.
                        if (Array.IndexOf(vh, "delta") >= 0) v = v with { PriceDeltaCents = delta };
                        if (Array.IndexOf(vh, "stock") >= 0) v = v with { TrackStock = stock is not null, Stock = stock ?? 0 };
                        if (Array.IndexOf(vh, "image") >= 0) v = v with { Image = ShopPublic.SafeUrl(Cell("image")) };
                        var vsku = Cell("sku");
                        // Same SKU rule as for products, except that a SKU given out earlier in
                        // this run is compared against "slug / name" entries, and the variant's
                        // own id is passed to the store.
                        if (Array.IndexOf(vh, "sku") >= 0 && vsku.Length > 0 && vsku != v.Sku
                            && ((skus.TryGetValue(vsku, out var other) && other != subject) || await store.SkuTakenAsync(vsku, 0, v.Id, ct)))
                        { lines.Add(new(ri + 1, subject, ctx.T("shop.imp.varSkipped", ctx.T("shop.imp.skuTaken", vsku)), false)); skippedN++; continue; }
                        if (Array.IndexOf(vh, "sku") >= 0) v = v with { Sku = vsku };
                        // The check uses the product's stored price; in a real run the product
                        // pass has already saved the new price, while a dry run still uses the old
                        // one.
                        if (Array.IndexOf(vh, "delta") >= 0 && existing.PriceCents + v.PriceDeltaCents < 0)
                        { lines.Add(new(ri + 1, subject, ctx.T("shop.imp.varSkipped", ctx.T("shop.imp.belowZero")), false)); skippedN++; continue; }
                        // The SKU is recorded in dry runs as well, so later rows see it as taken.
                        if (!dryRun) await store.SaveVariantAsync(v, ct);
                        if (v.Sku.Length > 0) skus[v.Sku] = subject;
                    }
                    // Also reached in a dry run for a product that exists only in this sheet; its
                    // SKU and price checks are not run, because there is no stored product to
                    // compare against.
                    lines.Add(new(ri + 1, subject, ctx.T(dryRun ? "shop.imp.varWouldSave" : "shop.imp.varSaved"), true));
                }
            }
        }

        // Skipped counts both product and variant rows, while created and updated count products
        // only.
        return new(dryRun, created, updated, skippedN, catsMade, lines, ignored);
    }
}
