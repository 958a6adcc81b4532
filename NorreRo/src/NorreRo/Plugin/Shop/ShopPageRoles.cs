/*
 * Describes each page role of the shop and the template variables that role offers, using two
 * static tables from which every other member builds its output. Register gives the plugin builder
 * one page-role spec per role and one block for placing sections. Strings supplies the German and
 * English labels under the same keys those specs name, so the key formats in both places must stay
 * in step. Variables flagged as HTML parts become the choices in the block's select field, as
 * "role.name" values. When such a block renders, SlotAsync checks the chosen value against the
 * table and copies the matching HTML from the page's scope into a wrapper, or prints nothing.
 */
namespace NorreRo.Plugin.Shop;

/// <summary>
/// Die Seiten, die der Shop eigens übergeben kann – in jeder Oberfläche des
/// Cores gewählt, in ihrer eigenen Schrift gesetzt, in ihrem eigenen Rahmen.
///
/// Jede Seite bringt, was die Vorlage zu drucken hat – der Shop rechnet nichts
/// für sie: Kasse und Bestellung ihre Schritte und Felder, der Katalog auch die
/// Filter.
/// </summary>
internal static class ShopPageRoles
{
    /// <summary>
    /// Builds a plain value variable: the flag is false, so it is left out of HtmlNames, IsHtml,
    /// the slot labels and SlotOptions, and a block can never print it.
    /// </summary>
    private static Var V(string role, string name, string de, string en) => new(role, name, false, de, en);
    /// <summary>
    /// Builds an HTML part: the flag is true, so the variable is marked Html in the page-role spec,
    /// gets a "shop.slot." label and becomes a choice in the block's select field.
    /// </summary>
    private static Var H(string role, string name, string de, string en) => new(role, name, true, de, en);

    /// <summary>
    /// Yields the role keys in the order of the Roles table, ten of them, starting with "catalog".
    /// The query is lazy and reads the table on each enumeration.
    /// </summary>
    public static IEnumerable<string> RoleNames => Roles.Select(r => r.Role);

    /// <summary>
    /// Returns the names of a role's HTML parts in table order, copied into a list. For example,
    /// "tags" gives crumbs_html, tags_html and nav_html. An unknown role, or a role with no HTML
    /// parts, gives an empty list rather than null.
    /// </summary>
    public static IReadOnlyCollection<string> HtmlNames(string role) =>
        Vars.Where(v => v.Role == role && v.Html).Select(v => v.Name).ToList();

    /// <summary>
    /// Expects the combined form "role.name" used by the slot options and compares it with an
    /// exact, case-sensitive string test. "cart.lines_html" is true. "cart.pieces" is false because
    /// it is a plain value. "cart", a name without its role, or a value with extra spaces are also
    /// false. Each call scans the whole table.
    /// </summary>
    public static bool IsHtml(string complete) =>
        Vars.Any(v => v.Html && v.Role + "." + v.Name == complete);

    // --- Beschriftungen ----------------------------------------------------

    public static IEnumerable<(string key, string de, string en)> Strings()
    {
        // Each role yields two entries: its name key, and its description key with the ".desc"
        // suffix. These are the exact keys Register hands to PageRoleSpec, so changing one format
        // without the other leaves the page-role labels unresolved.
        foreach (var role in Roles)
        {
            // Name keys have the form "shop.page.<role>", for example "shop.page.cart" paired with
            // "Shop – Warenkorb" and "Shop – cart".
            yield return ("shop.page." + role.Role, role.Name, role.NameEn);
            // The description key only appends ".desc" to the name key, so a role's two labels
            // always sit side by side under one prefix.
            yield return ("shop.page." + role.Role + ".desc", role.Desc, role.DescEn);
        }
        // Each variable's label key is "shop.var.<role>.<name>", the same string Register passes
        // to PageVariable. Plain values and HTML parts both get one. A duplicated role and name
        // pair in Vars would yield the same key twice.
        foreach (var v in Vars)
            yield return ("shop.var." + v.Role + "." + v.Name, v.De, v.En);

        // Auswahlfeld des Blocks: nur die Teile als Abschnitte
        foreach (var v in Vars.Where(x => x.Html))
            yield return ("shop.slot." + v.Role + "." + v.Name,
                Roles.First(r => r.Role == v.Role).Name.Replace("Shop – ", "")
                    + " › " + v.De,
                Roles.First(r => r.Role == v.Role).NameEn.Replace("Shop – ", "")
                    + " › " + v.En);
    }

    /// <summary>Ein Abschnitt, den man mit dem Block aufs Blatt legt.</summary>
    public static IReadOnlyList<FieldOption> SlotOptions() =>
        Vars.Where(v => v.Html).Select(v =>
                new FieldOption(v.Role + "." + v.Name, "shop.slot." + v.Role + "." + v.Name))
            .ToList();

    // --- Aufbau ------------------------------------------------------------

    public static void Register(IPluginBuilder b)
    {
        // Walks Roles, not Vars, so every role is registered even if it had no variables; such a
        // role would get an empty variable list. Variables are matched to their role by the exact
        // role string.
        foreach (var role in Roles)
        {
            // The label and description keys built here must match those in Strings. Each variable
            // carries its own "shop.var." key and its Html flag, in table order. The Preview and
            // Scope lambdas each capture this iteration's role, so every page role asks the sample
            // helpers for its own key. Layout is looked up per role key as well.
            b.PageRole(new PageRoleSpec(role.Role, "shop.page." + role.Role)
            {
                Description = "shop.page." + role.Role + ".desc",
                Variables = Vars.Where(v => v.Role == role.Role)
                    .Select(v => new PageVariable(v.Name, "shop.var." + v.Role + "." + v.Name)
                    {
                        Html = v.Html,
                    }).ToList(),
                Layout = ShopPageLayouts.For(role.Role),
                Preview = (ctx, ct) => ShopPageSamples.PreviewUrlAsync(ctx, role.Role, ct),
                Scope   = (ctx, ct) => ShopPageSamples.ScopeAsync(ctx, role.Role, ct),
            });
        }

        // EIN Definitionsblock, der wie in jeder Oberfläche gewählt, in der
        // Schrift der Zone gesetzt und im Rahmen des Auftritts gedruckt wird:
        // er streut keine neuen Schlüssel in die Vorlage ein.  Welchen
        // Abschnitt er druckt, wählt der Redakteur im Feld „Abschnitt".
        b.Block(new BlockSpec("shop_slot", "shop.slot.name", "shop.slot.desc")
        {
            Category = "design",
            IconSvg = "<rect x=\"3\" y=\"4\" width=\"18\" height=\"16\" rx=\"2\"/>"
                + "<path d=\"M7 9h10M7 13h6\"/>",
            Fields = new[]
            {
                new FieldSpec("slot", "shop.slot.field", FieldKind.Select)
                {
                    // The choices are built once, when Register runs. Each value is a "role.name"
                    // string such as "product.form_html", which SlotAsync later checks with IsHtml
                    // and looks up in the page scope. Each label key is the "shop.slot." entry
                    // that Strings produces, so the select shows names such as "Produkt › Kaufen:
                    // …".
                    Options = SlotOptions(), Help = "shop.slot.fieldHelp",
                },
            },
        }, SlotAsync);
    }

    /// <summary>
    /// Renders one placed block by copying an HTML part that the current page has already put into
    /// its scope. It computes nothing of its own and always completes synchronously through
    /// Task.FromResult.
    /// </summary>
    private static Task<PluginResult> SlotAsync(IPluginContext ctx,
        CancellationToken ct)
    {
        // A missing block, or a missing "slot" value, falls back to the empty string, which IsHtml
        // rejects. Trimming lets a stored value with stray spaces, such as " cart.lines_html ",
        // still match.
        var slot = (ctx.Block?.Get("slot") ?? "").Trim();
        // Three conditions give an empty fragment instead of an error. The value must name a known
        // HTML part, so plain values such as "order.total" are refused even when they are present
        // in the scope. The page's scope must hold that key, so a product section placed on a cart
        // page prints nothing. The HTML must not be empty or blank.
        if (!IsHtml(slot) ||
            !ctx.PageScope.TryGetValue(slot, out var html) ||
            string.IsNullOrWhiteSpace(html))
            return Task.FromResult(PluginResult.Fragment(""));

        // The stored HTML is placed inside the wrapper as it is, without encoding, because it is
        // already markup. The three classes are added around every slot, so styles can target all
        // shop blocks or only placed sections.
        return Task.FromResult(PluginResult.Fragment(
            "<div class=\"shop shop-block shop-slot\">" + html + "</div>"));
    }

    // --- die Teile ---------------------------------------------------------

    private sealed record Var(string Role, string Name, bool Html,
        string De, string En);

    /// <summary>
    /// Every variable of every role, with its German and English labels. The order here sets the
    /// order of the page variables, the label entries and the select choices. Each Role must appear
    /// in Roles, or the slot labels in Strings throw from First while they are enumerated. A name
    /// only has to be unique within its role, because keys always combine the two, for example
    /// "catalog.nav_html" and "cart.nav_html".
    /// </summary>
    private static readonly Var[] Vars =
    {
        // Katalog ............................................................
        V("catalog", "title",              "Titel der Seite (Name der Kategorie, „Ergebnisse für …“ oder „Shop“)",
                                           "Title of the page (category name, “Results for …” or “Shop”)"),
        V("catalog", "category",           "Name der Kategorie (leer im ganzen Shop)",
                                           "Name of the category (empty in the whole shop)"),
        V("catalog", "category_description", "Text der Kategorie",
                                           "The category's text"),
        V("catalog", "category_image_url", "Bild der Kategorie (Adresse)",
                                           "The category's picture (address)"),
        V("catalog", "query",              "Suchbegriff",
                                           "Search words"),
        V("catalog", "total",              "Anzahl der gefundenen Produkte",
                                           "Number of products found"),
        H("catalog", "crumbs_html",        "Brotkrumen-Navigation",
                                           "Breadcrumbs"),
        H("catalog", "category_image_html", "Bild der Kategorie",
                                           "The category's picture"),
        H("catalog", "subcategories_html", "Unterkategorien als Kacheln",
                                           "Subcategories as tiles"),
        H("catalog", "search_html",        "Suchfeld",
                                           "Search field"),
        H("catalog", "sort_html",          "Sortierung (Auswahl)",
                                           "Sorting (drop-down)"),
        H("catalog", "count_html",         "Anzahl der Produkte",
                                           "Number of products"),
        H("catalog", "toolbar_html",       "Anzahl und Sortierung",
                                           "Count and sorting"),
        H("catalog", "active_html",        "Aktive Filter als Chips",
                                           "Active filters as chips"),
        H("catalog", "categories_html",    "Kategorien als Liste",
                                           "Categories as a list"),
        H("catalog", "filters_html",       "Filter (Preis, Eigenschaften)",
                                           "Filters (price, attributes)"),
        H("catalog", "tags_html",          "Schlagwörter",
                                           "Keywords"),
        H("catalog", "panel_html",         "Filterbereich: Kategorien, Filter und Schlagwörter (auf dem Handy eingeklappt)",
                                           "Filter area: categories, filters and keywords (folded on a phone)"),
        H("catalog", "grid_html",          "Die Produktkarten",
                                           "The product cards"),
        H("catalog", "pager_html",         "Seitenzahlen",
                                           "Page numbers"),
        H("catalog", "nav_html",           "Kleine Shop-Navigation (Shop, Warenkorb, Konto)",
                                           "The small shop navigation (shop, cart, account)"),

        // Kategorien .........................................................
        V("categories", "title",           "Titel der Seite",
                                           "Title of the page"),
        V("categories", "total",           "Anzahl der Kategorien",
                                           "Number of categories"),
        V("categories", "tag",             "Das gewählte Schlagwort",
                                           "The keyword chosen"),
        H("categories", "crumbs_html",     "Brotkrumen-Navigation",
                                           "Breadcrumbs"),
        H("categories", "tags_html",       "Schlagwörter der Kategorien",
                                           "The categories' keywords"),
        H("categories", "tiles_html",      "Kategorien als Kacheln",
                                           "Categories as tiles"),
        H("categories", "list_html",       "Kategorien als verschachtelte Liste",
                                           "Categories as a nested list"),
        H("categories", "nav_html",        "Kleine Shop-Navigation",
                                           "The small shop navigation"),

        // Schlagwörter .......................................................
        V("tags", "title",                 "Titel der Seite",
                                           "Title of the page"),
        V("tags", "total",                 "Anzahl der Schlagwörter",
                                           "Number of keywords"),
        H("tags", "crumbs_html",           "Brotkrumen-Navigation",
                                           "Breadcrumbs"),
        H("tags", "tags_html",             "Alle Schlagwörter",
                                           "All keywords"),
        H("tags", "nav_html",              "Kleine Shop-Navigation",
                                           "The small shop navigation"),

        // Marken .............................................................
        V("brands", "title",               "Titel der Seite",
                                           "Title of the page"),
        V("brands", "total",               "Anzahl der Marken",
                                           "Number of brands"),
        H("brands", "crumbs_html",         "Brotkrumen-Navigation",
                                           "Breadcrumbs"),
        H("brands", "grid_html",           "Alle Marken als Karten",
                                           "All brands as cards"),
        H("brands", "nav_html",            "Kleine Shop-Navigation",
                                           "The small shop navigation"),

        // Marke ..............................................................
        V("brand", "name",                 "Name der Marke",
                                           "The brand's name"),
        V("brand", "summary",              "Kurztext der Marke",
                                           "The brand's short text"),
        V("brand", "url",                  "Adresse der Markenseite",
                                           "Address of the brand's page"),
        V("brand", "logo_url",             "Logo (Adresse)",
                                           "Logo (address)"),
        V("brand", "image_url",            "Titelbild (Adresse)",
                                           "Header picture (address)"),
        V("brand", "website",              "Website des Herstellers",
                                           "The manufacturer's website"),
        V("brand", "total",                "Anzahl der Produkte der Marke",
                                           "Number of the brand's products"),
        V("brand", "products_heading",     "Überschrift „Produkte von …“ (leer ohne Produkte)",
                                           "Heading “Products by …” (empty without products)"),
        H("brand", "crumbs_html",          "Brotkrumen-Navigation",
                                           "Breadcrumbs"),
        H("brand", "head_html",            "Kopf: Logo, Name, Kurztext und Website",
                                           "Head: logo, name, short text and website"),
        H("brand", "logo_html",            "Logo",
                                           "Logo"),
        H("brand", "image_html",           "Titelbild",
                                           "Header picture"),
        H("brand", "website_html",         "Link zur Website des Herstellers",
                                           "Link to the manufacturer's website"),
        H("brand", "details_html",         "Details (nur auf dieser Seite)",
                                           "Details (only on this page)"),
        H("brand", "products_html",        "Die Produkte der Marke",
                                           "The brand's products"),
        H("brand", "pager_html",           "Seitenzahlen",
                                           "Page numbers"),
        H("brand", "more_html",            "Button „Alle im Shop filtern“",
                                           "Button “Filter the shop by it”"),
        H("brand", "nav_html",             "Kleine Shop-Navigation",
                                           "The small shop navigation"),

        // Produkt ............................................................
        V("product", "title",              "Name des Produkts",
                                           "The product's name"),
        V("product", "summary",            "Kurzbeschreibung",
                                           "Short description"),
        V("product", "sku",                "Artikelnummer",
                                           "SKU"),
        V("product", "category",           "Name der Kategorie",
                                           "Name of the category"),
        V("product", "brand",              "Name der Marke",
                                           "Name of the brand"),
        V("product", "brand_url",          "Adresse der Markenseite",
                                           "Address of the brand's page"),
        V("product", "brand_logo_url",     "Logo der Marke (Adresse)",
                                           "The brand's logo (address)"),
        H("product", "brand_html",         "Marke: Logo mit Link zur Markenseite",
                                           "Brand: logo linking to the brand's page"),
        V("product", "category_url",       "Adresse der Kategorie",
                                           "Address of the category"),
        V("product", "url",                "Adresse des Produkts",
                                           "Address of the product"),
        V("product", "image_url",          "Hauptbild (Adresse)",
                                           "Main picture (address)"),
        V("product", "price",              "Preis (z. B. „24,90 €“, bei Varianten „ab …“)",
                                           "Price (e.g. “€24.90”, “from …” with variants)"),
        V("product", "price_old",          "Früherer Preis (leer ohne Angebot)",
                                           "Earlier price (empty without an offer)"),
        V("product", "save_percent",       "Ersparnis in Prozent (leer ohne Angebot)",
                                           "Saving in percent (empty without an offer)"),
        V("product", "on_sale",            "Gesetzt, wenn das Produkt im Angebot ist",
                                           "Set when the product is on offer"),
        V("product", "sold_out",           "Gesetzt, wenn das Produkt ausverkauft ist",
                                           "Set when the product is sold out"),
        V("product", "digital",            "Gesetzt bei digitalen Produkten",
                                           "Set for digital products"),
        V("product", "digital_note",       "Hinweis zu digitalen Produkten",
                                           "Note on digital products"),
        V("product", "pickup_only",        "Gesetzt, wenn das Produkt nur abgeholt werden kann",
                                           "Set when the product can only be collected"),
        V("product", "pickup_note",        "Hinweis „nur Abholung“ (leer sonst)",
                                           "The “collection only” note (empty otherwise)"),
        V("product", "tax_note",           "Hinweis zu Steuer und Versand",
                                           "Note on tax and shipping"),
        V("product", "description_label",  "Das Wort „Beschreibung“",
                                           "The word “Description”"),
        H("product", "breadcrumbs_html",   "Brotkrumen-Navigation",
                                           "Breadcrumbs"),
        H("product", "image_html",         "Bilder: Hauptbild mit Galerie",
                                           "Pictures: main picture with gallery"),
        H("product", "price_html",         "Preis, Statt-Preis und Ersparnis",
                                           "Price, earlier price and saving"),
        H("product", "notice_html",        "Hinweise (ausverkauft, nur noch wenige …)",
                                           "Notices (sold out, only a few left …)"),
        H("product", "form_html",          "Kaufen: Variante, Menge und „In den Warenkorb“",
                                           "Buy: variant, quantity and “Add to cart”"),
        H("product", "tags_html",          "Schlagwörter des Produkts",
                                           "The product's keywords"),
        H("product", "attributes_html",    "Eigenschaften als Tabelle",
                                           "Attributes as a table"),
        H("product", "description_html",   "Ausführliche Beschreibung",
                                           "The full description"),
        H("product", "related_html",       "Ähnliche Produkte",
                                           "Related products"),
        H("product", "nav_html",           "Kleine Shop-Navigation",
                                           "The small shop navigation"),

        // Warenkorb ..........................................................
        V("cart", "title",                 "Das Wort „Warenkorb“",
                                           "The word “Cart”"),
        V("cart", "pieces",                "Anzahl der Artikel im Warenkorb",
                                           "Number of items in the cart"),
        V("cart", "pieces_text",           "„3 Artikel“",
                                           "“3 items”"),
        V("cart", "has_items",             "Gesetzt, wenn etwas im Warenkorb liegt",
                                           "Set when the cart holds something"),
        V("cart", "empty",                 "Gesetzt, wenn der Warenkorb leer ist",
                                           "Set when the cart is empty"),
        H("cart", "notices_html",          "Hinweise (Gutschein, Preisänderungen)",
                                           "Notices (coupon, price changes)"),
        H("cart", "lines_html",            "Die Positionen mit Menge und „Entfernen“",
                                           "The lines with quantity and “Remove”"),
        H("cart", "summary_html",          "Zusammenfassung mit dem Button zur Kasse und dem Gutschein-Feld",
                                           "Summary with the checkout button and coupon box"),
        H("cart", "empty_html",            "Der leere Warenkorb mit Wegen zurück in den Shop",
                                           "The empty cart with ways back into the shop"),
        H("cart", "nav_html",              "Kleine Shop-Navigation",
                                           "The small shop navigation"),

        // Kasse ..............................................................
        V("checkout", "title",             "Das Wort „Kasse“",
                                           "The word “Checkout”"),
        V("checkout", "has_errors",        "Gesetzt, wenn etwas zu korrigieren ist",
                                           "Set when something has to be corrected"),
        H("checkout", "steps_html",        "Fortschritt: Warenkorb › Kasse › Bestätigung",
                                           "Progress: cart › checkout › confirmation"),
        H("checkout", "errors_html",       "Hinweise zu Eingaben",
                                           "Notices about the input"),
        H("checkout", "form_html",         "Das Kassenformular mit Adresse, Versand, Zahlung und Bestellübersicht",
                                           "The checkout form with address, shipping, payment and the order summary"),
        H("checkout", "nav_html",          "Kleine Shop-Navigation",
                                           "The small shop navigation"),

        // Bestellung .........................................................
        V("order", "title",                "„Bestellung R-1000“",
                                           "“Order R-1000”"),
        V("order", "number",               "Bestellnummer",
                                           "Order number"),
        V("order", "status",               "Status (Schlüssel: paid, shipped …)",
                                           "Status (key: paid, shipped …)"),
        V("order", "status_label",         "Status als Wort",
                                           "Status as a word"),
        V("order", "date",                 "Bestelldatum",
                                           "Order date"),
        V("order", "total",                "Gesamtsumme",
                                           "Total"),
        H("order", "head_html",            "Überschrift mit Status und Datum",
                                           "Heading with status and date"),
        H("order", "message_html",         "Hinweise (Danke, Zahlung abgebrochen …)",
                                           "Notices (thank you, payment cancelled …)"),
        H("order", "steps_html",           "Fortschritt: bestellt, bezahlt, versendet, abgeschlossen",
                                           "Progress: ordered, paid, shipped, completed"),
        H("order", "items_html",           "Die bestellten Artikel",
                                           "The items ordered"),
        H("order", "pay_html",             "Zahlung einer offenen Bestellung (Überweisung, erneut zahlen, stornieren)",
                                           "Payment of an open order (transfer, pay again, cancel)"),
        H("order", "history_html",         "Verlauf der Bestellung",
                                           "The order's history"),
        H("order", "side_html",            "Seitenspalte: Summe, Sendungsnummer, Adressen, Downloads, Rechnung",
                                           "Side column: total, tracking, addresses, downloads, invoice"),
        H("order", "back_html",            "Link zurück zu „Meine Bestellungen“",
                                           "Link back to “My orders”"),
        H("order", "nav_html",             "Kleine Shop-Navigation",
                                           "The small shop navigation"),

        // Konto ..............................................................
        V("account", "title",              "Überschrift der Seite („Hallo Erika“, „Meine Bestellungen“ …)",
                                           "Heading of the page (“Hello Erika”, “My orders” …)"),
        V("account", "section",            "Der Bereich: home, orders, addresses, profile",
                                           "The section: home, orders, addresses, profile"),
        V("account", "name",               "Name des Kunden",
                                           "The customer's name"),
        V("account", "email",              "E-Mail-Adresse des Kunden",
                                           "The customer's e-mail address"),
        V("account", "initials",           "Initialen des Kunden",
                                           "The customer's initials"),
        H("account", "profile_html",       "Wer angemeldet ist (Bild mit Initialen, Name, E-Mail)",
                                           "Who is signed in (picture with initials, name, e-mail)"),
        H("account", "nav_html",           "Navigation des Kontos",
                                           "The account's navigation"),
        H("account", "signout_html",       "„Abmelden“",
                                           "“Sign out”"),
        H("account", "content_html",       "Der Inhalt der Seite (Übersicht, Bestellungen, Adressen, Profil)",
                                           "The page's content (overview, orders, addresses, profile)"),
    };

    /// <summary>
    /// The ten page roles, each with a key, German and English names, and descriptions. Every name
    /// starts with "Shop – ", which Strings strips to build the shorter slot labels, so a name
    /// without that prefix is kept whole there. The key is the value Vars refers to, and the one
    /// Register uses for layouts, previews and scopes.
    /// </summary>
    private static readonly (string Role, string Name, string NameEn,
        string Desc, string DescEn)[] Roles =
    {
        ("catalog",
         "Shop – Katalog", "Shop – catalogue",
         "Die Produktliste unter /shop, einer Kategorie und der Suche.",
         "The product list at /shop, a category and the search."),
        ("categories",
         "Shop – Kategorien", "Shop – categories",
         "Die Seite /shop/categories mit allen Kategorien.",
         "The /shop/categories page with all categories."),
        ("tags",
         "Shop – Schlagwörter", "Shop – keywords",
         "Die Seite /shop/tags mit allen Schlagwörtern.",
         "The /shop/tags page with all keywords."),
        ("brands",
         "Shop – Marken", "Shop – brands",
         "Die Seite /shop/brands mit allen Marken.",
         "The /shop/brands page with all brands."),
        ("brand",
         "Shop – Marke", "Shop – brand",
         "Die Seite einer Marke: Logo, Texte, Details und ihre Produkte.",
         "A brand's page: logo, texts, details and its products."),
        ("product",
         "Shop – Produkt", "Shop – product",
         "Die Seite eines Produkts: Bilder, Preis, Kaufen, Beschreibung.",
         "A product's page: pictures, price, buy, description."),
        ("cart",
         "Shop – Warenkorb", "Shop – cart",
         "Der Warenkorb mit den Positionen und der Zusammenfassung.",
         "The cart with its lines and the summary."),
        ("checkout",
         "Shop – Kasse", "Shop – checkout",
         "Das Kassenformular.",
         "The checkout form."),
        ("order",
         "Shop – Bestellung", "Shop – order",
         "Die Seite einer Bestellung für den Kunden.",
         "An order's page for the customer."),
        ("account",
         "Shop – Kundenkonto", "Shop – customer account",
         "Der Rahmen des Kundenbereichs /konto mit seinen Seiten.",
         "The frame of the customer area /konto with its pages."),
    };
}
