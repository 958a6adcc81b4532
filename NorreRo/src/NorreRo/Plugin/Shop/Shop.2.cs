/*
 * Turns a visitor's question into lower-case terms, scores pages by where those terms appear, and
 * cuts a 900-character window around the earliest hit from text stripped of markup. Renders a
 * standalone HTML packing slip from the shop config, the order and its items, listing only
 * non-digital items and no money figures. Decides category membership by three paths (own
 * category, extra slug list, rule match) and counts each product once per category it reaches.
 * Also lists casing variants for non-ASCII search terms and converts UTC to Berlin wall-clock
 * time, which the slip uses for its order date.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;
//
// ── Search text ──────────────────────────────────────────────────────────
//

/// <summary>
/// What the assistant reads into its prompt: the page's readable words, cut to one part around
/// what best matches the question. Stopwords are dropped so ranking and the excerpt match on
/// what carries meaning; <see cref="Plain"/> strips markup and decodes numeric entities so
/// common words are findable even if the page encodes them (&amp;#269;-style).
/// </summary>
internal static class ShopSearchText {
    /// <summary>
    /// Window length in characters for ExcerptOf; a page of this length or shorter is returned
    /// whole.
    /// </summary>
    private const int Excerpt = 900;

    // Deliberately small, and both languages: German and English filler words say nothing
    // about what someone wants to buy.
    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase) {
        "der", "die", "das", "den", "dem", "des", "ein", "eine", "einen", "einem", "einer", "und", "oder", "aber", "mit", "für", "von", "vom", "zum", "zur",
        "auf", "aus", "bei", "bis", "ist", "sind", "war", "wie", "was", "wer", "wann", "wo", "warum", "welche", "welcher", "welches", "kann", "können",
        "ich", "du", "sie", "wir", "ihr", "mir", "mich", "mein", "meine", "dein", "ihre", "ihren", "es", "nicht", "auch", "noch", "nur", "gibt", "habe",
        "hat", "haben", "wird", "werden", "bitte", "danke", "hallo", "the", "and", "for", "you", "your", "what", "how", "are", "can", "with", "this",
        "that", "does", "is", "an", "in", "im", "am", "um", "so", "da", "als", "wenn", "dass", "man", "mal", "gerne", "eure", "euer", "euch", "uns",
        "unser", "unsere"
    };

    /// <summary>The readable words of a question, filler dropped, a handful kept (most useful first).</summary>
    public static IReadOnlyList<string> Terms(string query) =>
        Regex.Matches((query ?? "").ToLowerInvariant(), @"[\p{L}\p{N}]{3,}")
            .Select(m => m.Value)
            .Where(w => !Stop.Contains(w))
            .Distinct()
            .Take(12)
            .ToList();

    /// <summary>Rank a page against the terms: a title hit counts four, a body hit counts once (capped).</summary>
    public static double Score(string titleLower, string textLower, IReadOnlyList<string> terms) {
        // Adds 4 for each term found in the title plus up to 6 body occurrences per term, then
        // scales the sum by the share of terms found at all. Example: with terms tee and kanne, a
        // title holding tee and a body holding tee twice and kanne never give s = 4 + 2 = 6 and
        // hit = 1, so the result is 6 × 1.5 = 9. Both strings must already be lower case, because
        // matching is ordinal against terms that Terms lowered.
        double s = 0;
        var hit = 0;
        foreach (var t in terms) {
            var inTitle = titleLower.Contains(t, StringComparison.Ordinal);
            var inBody = Count(textLower, t, 6);
            if (inTitle || inBody > 0) { hit++; }
            s += (inTitle ? 4 : 0) + inBody;
        }
        // An empty term list leaves hit at zero, so the division by terms.Count is never reached
        // with a zero count.
        return hit == 0 ? 0 : s * (1 + (double)hit / terms.Count); // matching more of the question outweighs repetition
    }

    /// <summary>
    /// The part of a page that answers the question: a window starting shortly before the
    /// first term found. If no term occurs at all, the start of the page stands in.
    /// </summary>
    public static string ExcerptOf(string text, IReadOnlyList<string> terms) {
        if (text.Length <= Excerpt) { return text; }
        var lower = text.ToLowerInvariant();
        // Finds the earliest position of any term in the lowered text. DefaultIfEmpty(0) means
        // that no hit, or no terms, starts the window at the top of the page instead of making Min
        // throw.
        var first = terms.Select(t => lower.IndexOf(t, StringComparison.Ordinal)).Where(i => i >= 0).DefaultIfEmpty(0).Min();
        // The window opens up to 300 characters before the hit so the surrounding sentence comes
        // along. Example: a text of length 2000 with a hit at 1000 gives start 700 and end 1600,
        // with an ellipsis on both sides; a hit at 100 gives start 0 and end 900, with only a
        // trailing ellipsis.
        var start = Math.Max(0, first - 300);
        var end = Math.Min(text.Length, start + Excerpt);
        return (start > 0 ? "… " : "") + text[start..end].Trim() + (end < text.Length ? " …" : "");
    }

    /// <summary>Readable words of a page body: markup and script out, entities (named and numeric) decoded.</summary>
    public static string Plain(string html) => WebUtility.HtmlDecode(
        Regex.Replace(
            Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase),
            "<[^>]+>", " "));

    /// <summary>
    /// Counts non-overlapping occurrences and stops at cap, so a term repeated many times cannot
    /// dominate Score. Example: the term aa in aaaaa counts 2, because each search resumes after
    /// the end of the previous match.
    /// </summary>
    private static int Count(string text, string term, int cap) {
        var n = 0;
        for (var i = 0; n < cap && (i = text.IndexOf(term, i, StringComparison.Ordinal)) >= 0; i += term.Length) { n++; }
        return n;
    }
}

//
// ── Packing slip ─────────────────────────────────────────────────────────
//
// A minimal delivery document in the same visual language as the invoice: the
// goods and the delivery address, deliberately without prices and tax figures,
// for the person packing the box and the courier, not for the books.
//

/// <summary>The packing slip (Lieferschein), rendered the same way as the invoice: HTML out, print to PDF.</summary>
internal static class ShopSlip {
    /// <summary>
    /// Every piece of order, item or config text passes through this before it reaches the HTML;
    /// null becomes an empty string.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// What goes into the box and where it goes. No prices, no tax: a packing slip has to be
    /// readable by whoever packs the parcel and by the courier, and deliberately tells them
    /// nothing about what the order cost.
    /// </summary>
    public static string Html(IPluginContext ctx, ShopConfig cfg, Order order, IReadOnlyList<OrderItem> items) {
        // Any locale other than en, including an empty one, gets German wording; L then picks the
        // German or the English text accordingly.
        var de = !string.Equals(order.Locale, "en", StringComparison.OrdinalIgnoreCase);
        string L(string n, string o) => de ? n : o;
        // The billing address is used whenever the shipping address is not complete.
        var to = order.Shipping.IsComplete ? order.Shipping : order.Billing; // the address the parcel goes to
        var accent = ShopInvoice.AccentOf(cfg.InvoiceAccent); // main color, same choice as the invoice
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"").Append(de ? "de" : "en").Append("\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"robots\" content=\"noindex\">");
        sb.Append("<title>").Append(E(L("Lieferschein", "Packing slip"))).Append(' ').Append(E(order.Number)).Append("</title><style>");
        sb.Append("body{font:14px/1.5 -apple-system,Segoe UI,Helvetica,Arial,sans-serif;color:#111;margin:0;padding:32px;background:#fff}.slip{max-width:820px;margin:0 auto}");
        sb.Append("h1{font-size:22px;margin:0 0 4px;color:").Append(accent).Append("}.logo{display:block;max-height:64px;max-width:240px;margin:0 0 14px}.muted{color:#666}");
        sb.Append(".top{display:flex;justify-content:space-between;gap:24px;flex-wrap:wrap;margin-bottom:28px}.to{font-size:16px;line-height:1.45;margin-bottom:24px}");
        sb.Append("table{width:100%;border-collapse:collapse}th,td{padding:8px 6px;border-bottom:1px solid #ddd;text-align:left;vertical-align:top}th{font-size:12px;text-transform:uppercase;letter-spacing:.04em;color:#555;border-bottom:2px solid #111}");
        sb.Append(".r{text-align:right}.box{margin-top:24px;padding:12px 14px;background:#f6f6f6;border-radius:6px;border-left:3px solid ").Append(accent).Append(";white-space:pre-line}");
        sb.Append(".chk{width:28px}.chk span{display:inline-block;width:14px;height:14px;border:1.5px solid #555;border-radius:3px}.noprint a{margin-right:14px}@media print{body{padding:0}.noprint{display:none}}</style></head><body><div class=\"slip\">");
        sb.Append("<p class=\"noprint\"><a href=\"javascript:window.print()\">").Append(E(L("Drucken", "Print"))).Append("</a></p>");
        sb.Append("<div class=\"top\"><div>");
        // The logo is written only when SafeUrl returns a non-empty value, and that value is
        // encoded again for the attribute.
        if (ShopPublic.SafeUrl(cfg.SellerLogo).Length > 0) { sb.Append("<img class=\"logo\" src=\"").Append(E(ShopPublic.SafeUrl(cfg.SellerLogo))).Append("\" alt=\"").Append(E(cfg.SellerName)).Append("\">"); }
        sb.Append("<h1>").Append(E(L("Lieferschein", "Packing slip"))).Append("</h1>");
        sb.Append("<div>").Append(E(L("Bestellnummer: ", "Order number: "))).Append("<strong>").Append(E(order.Number)).Append("</strong></div>");
        // The date is always written as day.month.year with invariant digits in both languages,
        // after conversion to Berlin time.
        sb.Append("<div>").Append(E(L("Bestelldatum: ", "Order date: "))).Append(ShopTime.Local(order.CreatedUtc).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)).Append("</div>");
        if (order.ShippingMethod.Length > 0) { sb.Append("<div class=\"muted\">").Append(E(L("Versandart: ", "Shipping: "))).Append(E(order.ShippingMethod)).Append("</div>"); }
        sb.Append("</div><div style=\"text-align:right\">");
        if (cfg.SellerName.Length > 0) { sb.Append("<strong>").Append(E(cfg.SellerName)).Append("</strong><br>"); }
        // Encoding happens before line breaks become br tags, so those tags are the only markup
        // left. Carriage returns are dropped so that CRLF addresses leave no stray characters.
        if (cfg.SellerAddress.Length > 0) { sb.Append(E(cfg.SellerAddress).Replace("\n", "<br>").Replace("\r", "")).Append("<br>"); }
        if (cfg.SellerEmail.Length > 0) { sb.Append(E(cfg.SellerEmail)).Append("<br>"); }
        if (cfg.SellerPhone.Length > 0) { sb.Append(E(cfg.SellerPhone)); }
        sb.Append("</div></div>");
        sb.Append("<div class=\"muted\">").Append(E(L("Lieferadresse", "Ship to"))).Append("</div><div class=\"to\"><strong>").Append(E(to.Name)).Append("</strong>");
        // Blank address lines are skipped, and the country code is turned into its name in the
        // slip's language.
        foreach (var l in new[] { to.Line1, to.Line2, (to.Zip + " " + to.City).Trim(), Countries.Name(to.Country, de ? "de" : "en") }.Where(l => l.Trim().Length > 0)) { sb.Append("<br>").Append(E(l)); }
        // The phone of the delivery address wins; the order's own phone is shown only when that
        // one is empty.
        if (to.Phone.Length > 0 || order.Phone.Length > 0) { sb.Append("<br><span class=\"muted\">").Append(E(to.Phone.Length > 0 ? to.Phone : order.Phone)).Append("</span>"); }
        sb.Append("</div>");
        // Only items whose Kind is not exactly digital (ordinal, case-sensitive) are listed, and
        // quantities are shown as stored.
        var physical = items.Where(i => i.Kind != "digital").ToList();
        sb.Append("<table><thead><tr><th class=\"chk\"></th><th>").Append(E(L("Artikel", "Item"))).Append("</th><th>").Append(E(L("Art.-Nr.", "SKU"))).Append("</th><th class=\"r\">").Append(E(L("Menge", "Qty"))).Append("</th></tr></thead><tbody>");
        foreach (var i in physical) {
            sb.Append("<tr><td class=\"chk\"><span></span></td><td>").Append(E(i.Title));
            if (i.VariantTitle.Length > 0) { sb.Append("<div class=\"muted\">").Append(E(i.VariantTitle)).Append("</div>"); }
            sb.Append("</td><td>").Append(E(i.Sku)).Append("</td><td class=\"r\"><strong>").Append(i.Qty.ToString(CultureInfo.InvariantCulture)).Append("</strong></td></tr>");
        }
        // When every item is digital, the table keeps its header and shows one row spanning all
        // four columns instead of an empty body.
        if (physical.Count == 0) { sb.Append("<tr><td colspan=\"4\" class=\"muted\">").Append(E(L("Nichts zu versenden (nur digitale Artikel).", "Nothing to ship (digital items only)."))).Append("</td></tr>"); }
        sb.Append("</tbody></table>");
        // The box style uses white-space pre-line, so the newline after the label and any line
        // breaks in the note display as breaks without inserting markup.
        if (order.Note.Length > 0) { sb.Append("<div class=\"box\"><strong>").Append(E(L("Hinweis des Kunden", "Customer's note"))).Append("</strong>\n").Append(E(order.Note)).Append("</div>"); }
        sb.Append("</div></body></html>");
        return sb.ToString();
    }
}

/// <summary>
/// Translatable wording of one item: title, summary, description and the SEO texts.
/// </summary>
internal sealed record Translation(
    string Title = "",
    string Summary = "",
    string Description = "",
    string SeoTitle = "",
    string SeoDescription = "") {

    /// <summary>
    /// True only when all five texts are null, empty or whitespace; a single filled field makes the
    /// translation count as present.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Title) && string.IsNullOrWhiteSpace(Summary)
        && string.IsNullOrWhiteSpace(Description) && string.IsNullOrWhiteSpace(SeoTitle) && string.IsNullOrWhiteSpace(SeoDescription);
}

//
// ── Membership rules ─────────────────────────────────────────────────────
//
// One definition of "this product is in that category". Three paths in: the
// product's own category, its additional categories, and categories whose rule
// matches the product.
//

internal static class ShopMembership {
    /// <summary>Category slugs in the separated form products store them in.</summary>
    public static List<string> SplitSlugs(string? text) =>
        (text ?? "").Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>The criteria categories among those named by `slugs`.</summary>
    public static List<Category> RuleCategories(IReadOnlyList<Category> cats, IReadOnlySet<string> slugs) =>
        cats.Where(c => slugs.Contains(c.Slug) && ShopCollectionRule.Any(c.Rule)).ToList();

    /// <summary>Whether `p` belongs to a category whose members are `slugs`.</summary>
    public static bool In(Product p, IReadOnlySet<string> slugs, IReadOnlyList<Category> ruleCats, DateTime nowUtc) =>
        (p.Category.Length > 0 && slugs.Contains(p.Category))
        || (p.ExtraCategories.Length > 0 && SplitSlugs(p.ExtraCategories).Any(slugs.Contains))
        || ruleCats.Any(c => ShopCollectionRule.Matches(c.Rule, p, nowUtc));

    /// <summary>Products per category, a product counted once under each category it belongs to.</summary>
    public static Dictionary<string, int> Counts(IReadOnlyList<Category> cats, IReadOnlyList<Product> products, DateTime nowUtc) {
        // Inverts SlugsUnderAll. For each slug in a category's under list, holders records that
        // category, so a product standing at that slug counts for all of the recorded categories.
        var holders = new Dictionary<string, List<string>>(StringComparer.Ordinal); // slug -> categories a product standing there counts for
        foreach (var (slug, under) in ShopCategories.SlugsUnderAll(cats)) {
            // The conditional either reuses the existing list or stores a new one through the
            // assignment expression, then adds the category to it.
            foreach (var s in under) { (holders.TryGetValue(s, out var h) ? h : holders[s] = new()).Add(slug); }
        }
        var ruleCats = cats.Where(c => ShopCollectionRule.Any(c.Rule)).ToList();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Collects one product's categories across all three paths, so a product reached through
        // its own category, an extra slug and a rule is still counted only once per category.
        var hit = new HashSet<string>(StringComparer.Ordinal);
        // A slug with no entry in holders adds nothing, so a product that stands only at such
        // slugs counts nowhere.
        void Stand(string slug) { if (holders.TryGetValue(slug, out var h)) { hit.UnionWith(h); } }
        foreach (var p in products) {
            // Cleared for each product, because the same set is reused throughout the loop.
            hit.Clear();
            if (p.Category.Length > 0) { Stand(p.Category); }
            if (p.ExtraCategories.Length > 0) { foreach (var s in SplitSlugs(p.ExtraCategories)) { Stand(s); } }
            foreach (var rc in ruleCats) { if (ShopCollectionRule.Matches(rc.Rule, p, nowUtc)) { Stand(rc.Slug); } }
            // A category that no product reaches never gets a key, so a slug missing from the
            // result means zero.
            foreach (var slug in hit) { counts[slug] = counts.GetValueOrDefault(slug) + 1; }
        }
        return counts;
    }
}

//
// ── Customer spelling ────────────────────────────────────────────────────
//

/// <summary>
/// Case variants of a search term. Terms with letters outside ASCII get them listed
/// explicitly; ASCII terms stay as typed.
/// </summary>
internal static class ShopSpelling {
    /// <summary>Whether `s` is ASCII, i.e. cannot carry an umlaut or ß at all.</summary>
    public static bool IsAscii(string s) {
        // Any char above 127 counts as non-ASCII. Chars are UTF-16 units, so a surrogate pair also
        // fails the test.
        foreach (var c in s) { if (c > 127) { return false; } }
        return true;
    }

    /// <summary>
    /// Every casing of `term` worth trying: as typed first, then lower case, upper case,
    /// first letter capitalised, and every word capitalised. ASCII terms mint no variants.
    /// </summary>
    public static IReadOnlyList<string> Variants(string term) {
        // An ASCII term comes back as the single typed value, with no other casings.
        if (IsAscii(term)) { return [term]; }
        var lower = term.ToLowerInvariant();
        var list = new List<string> { term };
        // Keeps the first occurrence and skips exact duplicates, so a term typed in lower case
        // does not appear twice.
        void Add(string v) { if (!list.Contains(v, StringComparer.Ordinal)) { list.Add(v); } }
        Add(lower);
        Add(term.ToUpperInvariant());
        // Capitalises only the first character of the lowered term; for a one-character term the
        // remainder is empty.
        Add(lower.Length > 0 ? char.ToUpperInvariant(lower[0]) + lower[1..] : lower);
        var sent = lower.ToCharArray(); // first letter of every word
        // A character is capitalised at the start or after any character that is neither a letter
        // nor a digit. Example: typed äpfel grün yields itself, then ÄPFEL GRÜN, Äpfel grün and
        // Äpfel Grün.
        for (var i = 0; i < sent.Length; i++) { if (i == 0 || !char.IsLetterOrDigit(sent[i - 1])) { sent[i] = char.ToUpperInvariant(sent[i]); } }
        Add(new string(sent));
        return list;
    }
}

//
// ── Time in Germany ──────────────────────────────────────────────────────
//

/// <summary>
/// Wall-clock time in Germany, for the dates shown to the people this store serves.
/// </summary>
internal static class ShopTime {
    /// <summary>
    /// Lazy looks up the zone once, on the first call to Local.
    /// </summary>
    private static readonly Lazy<TimeZoneInfo?> Berlin = new(() =>
        TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"));

    /// <summary>Europe/Berlin wall-clock time: the zone's offset at UTC on exactly this date.</summary>
    public static DateTime Local(DateTime utc) {
        try {
            // SpecifyKind relabels the value as UTC without shifting it, so a value of Local or
            // Unspecified kind is converted as if it were UTC. Berlin's offset, including daylight
            // saving, is taken at that instant.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Berlin.Value!);
        } catch {
            // Any failure here, including a missing time zone, returns the input unchanged.
            return utc; // no zone data for this, better to show UTC than nothing at all
        }
    }
}
