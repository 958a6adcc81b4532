/*
 * Builds and reads the admin translation editor for products and categories. Locales gives the
 * site's languages minus the default culture, compared without regard to case. The card methods
 * render one block of inputs per such locale, with each field named "tr_{locale}_{field}". Read
 * and ReadCategory read those same names back from the posted form into a dictionary keyed by
 * locale, and SaveAsync writes each entry through the store. That shared field-name pattern is the
 * only link between the form and the readers, so changing it on one side breaks the round trip.
 */
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

/// <summary>Admin-side editing of per-language translations: loops over every locale other than the site's default
/// culture.</summary>
internal static class ShopAdminTranslations
{
    /// <summary>The non-default locales a product/category can translate into.</summary>
    public static IReadOnlyList<string> Locales(IPluginContext ctx)
        => ctx.Site.Locales.Where(l => !string.Equals(l, ctx.Site.DefaultCulture, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Known codes are matched in lower case and shown by their own language name. Any other code
    /// is shown in upper case, so "ja" becomes "JA", and a null locale gives an empty label.
    /// </summary>
    internal static string NameOf(string locale) => (locale ?? "").ToLowerInvariant() switch
    {
        "de" => "Deutsch", "en" => "English", "fr" => "Français", "it" => "Italiano", "es" => "Español",
        "nl" => "Nederlands", "pl" => "Polski", "cs" => "Čeština", "hr" => "Hrvatski", "sk" => "Slovenčina",
        "da" => "Dansk", "pt" => "Português", "sv" => "Svenska", "hu" => "Magyar", "sl" => "Slovenščina",
        var other => other.ToUpperInvariant()
    };

    /// <summary>Reads every locale's posted fields into one dictionary (an absent field is just empty text).</summary>
    public static Dictionary<string, Translation> Read(IPluginContext ctx, RequestData f, IEnumerable<string> locales)
    {
        // The case-insensitive comparer lets a lookup with "DE" find an entry stored under "de",
        // matching how Locales compares cultures.
        Dictionary<string, Translation> have = new(StringComparer.OrdinalIgnoreCase);
        // Plain fields are trimmed, but the rich-text description is passed to SanitizeHtml
        // untrimmed.
        foreach (string l in locales)
            have[l] = new Translation(
                f.F("tr_" + l + "_title").Trim(), f.F("tr_" + l + "_summary").Trim(),
                ctx.Site.SanitizeHtml(f.F("tr_" + l + "_description")),
                f.F("tr_" + l + "_seo_title").Trim(), f.F("tr_" + l + "_seo_description").Trim());
        return have;
    }

    /// <summary>The category form's own version: a category has no summary or SEO fields, so its editor posts only
    /// a title and a description per locale.</summary>
    public static Dictionary<string, Translation> ReadCategory(RequestData f, IEnumerable<string> locales)
    {
        Dictionary<string, Translation> have = new(StringComparer.OrdinalIgnoreCase);
        foreach (string l in locales)
        {
            // Unlike Read, the description is trimmed and cut to 2000 characters rather than
            // passed to SanitizeHtml, so a 2500-character text keeps its first 2000.
            string description = f.F("tr_" + l + "_description").Trim();
            // Summary and SEO fields are stored as empty strings, because the category card never
            // posts them.
            have[l] = new Translation(
                f.F("tr_" + l + "_title").Trim(), "",
                description.Length > 2000 ? description[..2000] : description, "", "");
        }
        return have;
    }

    /// <summary>
    /// A null dictionary writes nothing. Otherwise only locales that have an entry are saved, one
    /// awaited store call after another.
    /// </summary>
    public static async Task SaveAsync(ShopStore store, string kind, long id, IEnumerable<string> locales,
        IReadOnlyDictionary<string, Translation>? posted, CancellationToken ct)
    {
        if (posted is null) return;
        foreach (string l in locales)
            if (posted.TryGetValue(l, out Translation? t)) await store.SaveTranslationAsync(kind, id, l, t, ct);
    }

    public static UiNode? ProductCard(IPluginContext ctx, IReadOnlyDictionary<string, Translation> have)
    {
        IReadOnlyList<string> locales = Locales(ctx);
        // A site with only its default culture gets null, so there is no card to show.
        if (locales.Count == 0) return null;
        List<UiNode> rows = [Ui.Muted(ctx.T("shop.adm.tr.help"))];
        foreach (string l in locales)
        {
            // A locale with no stored translation yet is shown with empty fields.
            have.TryGetValue(l, out Translation? t); t ??= new Translation("", "", "", "", "");
            rows.Add(Ui.Text(NameOf(l)) with { Strong = true });
            rows.Add(Ui.Input("tr_" + l + "_title", ctx.T("shop.adm.title"), t.Title, UiInputType.Text));
            rows.Add(Ui.TextArea("tr_" + l + "_summary", ctx.T("shop.adm.summary"), t.Summary, 2));
            rows.Add(Ui.RichText("tr_" + l + "_description", ctx.T("shop.description"), t.Description));
            rows.Add(Ui.Input("tr_" + l + "_seo_title", ctx.T("shop.adm.seoTitle"), t.SeoTitle, UiInputType.Text));
            rows.Add(Ui.TextArea("tr_" + l + "_seo_description", ctx.T("shop.adm.seoDescription"), t.SeoDescription, 2));
        }
        return Ui.Card(ctx.T("shop.adm.tr.title"), [.. rows]);
    }

    /// <summary>
    /// Same layout as ProductCard, but with only the title and description inputs that ReadCategory
    /// reads back.
    /// </summary>
    public static UiNode? CategoryCard(IPluginContext ctx, IReadOnlyDictionary<string, Translation> have)
    {
        IReadOnlyList<string> locales = Locales(ctx);
        if (locales.Count == 0) return null;
        List<UiNode> rows = [Ui.Muted(ctx.T("shop.adm.tr.help"))];
        foreach (string l in locales)
        {
            have.TryGetValue(l, out Translation? t); t ??= new Translation("", "", "", "", "");
            rows.Add(Ui.Text(NameOf(l)) with { Strong = true });
            rows.Add(Ui.Input("tr_" + l + "_title", ctx.T("shop.adm.categoryName"), t.Title, UiInputType.Text));
            rows.Add(Ui.TextArea("tr_" + l + "_description", ctx.T("shop.adm.categoryDescription"), t.Description, 3));
        }
        return Ui.Card(ctx.T("shop.adm.tr.title"), [.. rows]);
    }
}
