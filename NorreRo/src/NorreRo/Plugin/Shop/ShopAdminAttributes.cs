/*
 * Serves two admin pages for product attributes: a list that also handles delete posts, and a
 * create/edit form that handles save posts. Both build a ShopStore over ctx.Data for each request
 * and load the categories, so that scope can be shown on the list or checked against existing
 * category slugs on save. A successful post ends in a redirect back to the list with a message,
 * while a failed save re-renders the form with the posted values and an error alert. A new
 * attribute gets a slug made unique by probing the store, and an existing attribute's slug is only
 * displayed here, never changed.
 */
using System.Globalization;
using System.Net;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

/// <summary>Admin pages for the attribute catalog: listing, creating, editing and deleting
/// product attributes.</summary>
internal static class ShopAdminAttributes
{
    private const string Section = "/admin/p/shop";

    /// <summary>
    /// Invariant formatting keeps ids and counts free of culture-specific digits or separators, so
    /// the text written into links, delete actions and the sort field reads back as the same
    /// number.
    /// </summary>
    private static string Intl(long n) => n.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Id 0 addresses the blank form, which AttributeAsync treats as creating a new attribute.
    /// </summary>
    private static string AttributeUrl(long id) => $"{Section}/attributes/{id}";

    /// <summary>
    /// The kind is normalised before the translation key is built, so stored kinds that differ from
    /// the normal form still share the key of their normalised kind.
    /// </summary>
    internal static string KindLabel(IPluginContext ctx, string kind)
        => ctx.T("shop.adm.attrKind." + AttributeKind.Normalise(kind));

    public static async Task<PluginResult> AttributesAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        // Delete is handled before any data is loaded; a post whose id does not parse falls
        // through and simply renders the list.
        if (ctx.Request.IsPost && ctx.Request.Action == "delete"
            && long.TryParse(ctx.Request.F("id"), out var delId))
        {
            await store.DeleteAttributeAsync(delId, ct);
            return PluginResult.Redirect($"{Section}/attributes", ctx.T("shop.adm.attrDeleted"));
        }

        var attrs = await store.AttributesAsync(ct);
        var cats = await store.CategoriesAsync(ct);
        // Maps attribute id to product count; an attribute missing from the map shows 0 through
        // GetValueOrDefault.
        var use = await store.AttrUseAsync(ct);

        var table = Ui.Table(
            [Ui.Column(ctx.T("shop.adm.attrName")), Ui.Column(ctx.T("shop.adm.attrKind")),
             Ui.Column(ctx.T("shop.adm.attrScope")), Ui.Column(ctx.T("shop.adm.products"), numeric: true),
             Ui.Column(string.Empty, false, true)],
            attrs.Select(a =>
            {
                // The table filter searches this text, so a row can be found by its slug, raw
                // option text or category slug even where the cell shows something else.
                var rowSearch = $"{a.Name} {a.Slug} {a.Options} {a.Category}";
                // The name cell previews at most six options for choice attributes; with eight
                // options, for example, the first six are shown followed by an ellipsis. The scope
                // cell shows a category label only when the stored slug matches a loaded category,
                // and an empty or unmatched slug falls back to the "all" text.
                return Ui.RowFor(
                    rowSearch,
                    Ui.Html(
                        $"<a href=\"{AttributeUrl(a.Id)}\"><strong>{WebUtility.HtmlEncode(a.Name)}</strong></a>"
                        + $"<div class=\"muted\">{WebUtility.HtmlEncode(a.Slug)}"
                        + (a.Kind == "choice" && a.OptionList.Count > 0
                            ? " · " + WebUtility.HtmlEncode(string.Join(", ", a.OptionList.Take(6)) + (a.OptionList.Count > 6 ? " …" : ""))
                            : "")
                        + "</div>"),
                    Ui.Inline(Ui.Text(KindLabel(ctx, a.Kind)) with { Inline = true },
                              a.Filterable ? Ui.Badge(ctx.T("shop.adm.attrFilter"), UiTone.Success) : null),
                    a.Category.Length > 0 && cats.FirstOrDefault(c => c.Slug == a.Category) is { } cat
                        ? ShopCategories.Label(cats, cat)
                        : ctx.T("shop.adm.attrAll"),
                    Ui.Text(Intl(use.GetValueOrDefault(a.Id))) with { Inline = true },
                    Ui.Inline(
                        Ui.Button(ctx.T("action.edit"), AttributeUrl(a.Id), UiButtonKind.Secondary, null, true),
                        Ui.Action(ctx.T("action.delete"), "delete", Intl(a.Id), UiButtonKind.Danger,
                            ctx.T("shop.adm.attrDeleteConfirm", a.Name), "ti-trash")));
            }),
            filter: ctx.T("action.search"),
            emptyText: ctx.T("shop.adm.noAttributes")) with
        {
            Below = [Ui.Button(ctx.T("shop.adm.newAttribute"), AttributeUrl(0))],
        };

        return PluginResult.Page(
            Ui.Stack(Ui.Muted(ctx.T("shop.adm.attrIntro")), table),
            ctx.T("shop.adm.attributes"));
    }

    public static async Task<PluginResult> AttributeAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        // A missing or unparseable id leaves id at 0, which selects the create path.
        long.TryParse(ctx.Request.R("id"), out var id);

        var existing = await store.AttributeAsync(id, ct);
        // Only a positive id without a record counts as not found; every other case continues with
        // a blank attribute when nothing was loaded.
        if (id > 0 && existing is null)
        {
            return PluginResult.Redirect($"{Section}/attributes", ctx.T("shop.adm.notFound"), true);
        }
        existing ??= new ShopAttribute();
        var cats = await store.CategoriesAsync(ct);
        string? error = null;

        if (ctx.Request.IsPost && ctx.Request.Action == "save")
        {
            var kind = AttributeKind.Normalise(ctx.Request.F("kind"));
            var options = ShopAttributes.NormaliseOptions(ctx.Request.F("options"));
            var name = ShopAttributes.CleanValue(ctx.Request.F("name"));
            var category = ctx.Request.F("category").Trim();
            // Posted values go onto the record before validation, so a rejected save re-renders
            // the form with what was typed. An unchecked checkbox is absent from the form, so
            // presence alone sets Filterable. A category slug that matches no category becomes
            // empty, meaning all categories. Sort is clamped, so 250000 becomes 100000, -5 becomes
            // 0, and text that does not parse becomes 0.
            existing = existing with
            {
                Name = name,
                Kind = kind,
                Options = options,
                Unit = ShopAttributes.CleanValue(ctx.Request.F("unit")),
                Filterable = ctx.Request.Form.ContainsKey("filterable"),
                Category = cats.Any(c => c.Slug == category) ? category : "",
                Sort = int.TryParse(ctx.Request.F("sort"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var vs)
                    ? Math.Clamp(vs, 0, 100000)
                    : 0,
            };

            // A name is required, and a choice attribute needs at least one option left after
            // normalisation.
            if (name.Length == 0) { error = ctx.T("shop.adm.errAttrName"); }
            else if (kind == "choice" && options.Length == 0) { error = ctx.T("shop.adm.errAttrOptions"); }
            else
            {
                // Only creation assigns a slug, so editing an attribute never changes its
                // identifier.
                if (id == 0)
                {
                    // The posted slug wins, and the name is the fallback. If slugifying leaves
                    // nothing, the fixed fallback word is used instead.
                    var slug = string.IsNullOrWhiteSpace(ctx.Request.F("slug")) ? name : ctx.Request.F("slug");
                    var baseSlug = PluginText.Slugify(slug);
                    if (string.IsNullOrWhiteSpace(baseSlug)) { baseSlug = "eigenschaft"; }
                    var slugCandidate = baseSlug;
                    var counter = 2;
                    // Suffixes are tried from 2 upward until the store finds no match; if "farbe"
                    // and "farbe-2" are taken, the attribute gets "farbe-3".
                    while (await store.AttributeBySlugAsync(slugCandidate, ct) is not null)
                    {
                        slugCandidate = $"{baseSlug}-{counter++}";
                    }
                    existing = existing with { Slug = slugCandidate };
                }

                await store.SaveAttributeAsync(existing, ct);
                return PluginResult.Redirect($"{Section}/attributes", ctx.T("shop.adm.attrSaved"));
            }
        }

        var title = ctx.T(id == 0 ? "shop.adm.newAttribute" : "shop.adm.editAttribute");
        var categoryOptions = ShopCategories.Flatten(cats)
            .Select(t => Ui.Option(t.Item1.Slug, ShopCategories.Label(cats, t.Item1)))
            .Prepend(Ui.Option(string.Empty, ctx.T("shop.adm.attrAll")))
            .ToArray();

        // The filterable box starts checked for a new attribute. The slug is an input only on
        // create and becomes read-only text afterwards, in line with the save path that sets it
        // only once.
        var body = Ui.Form(
            Ui.Hidden("action", "save"),
            Ui.Columns(
                [Ui.Card(ctx.T("shop.adm.secAttribute"),
                    Ui.Input("name", ctx.T("shop.adm.attrName"), existing.Name) with { Required = true },
                    Ui.Select("kind", ctx.T("shop.adm.attrKind"), existing.Kind,
                        Ui.Option("choice", KindLabel(ctx, "choice")),
                        Ui.Option("text", KindLabel(ctx, "text")),
                        Ui.Option("number", KindLabel(ctx, "number")),
                        Ui.Option("bool", KindLabel(ctx, "bool"))),
                    Ui.TextArea("options", ctx.T("shop.adm.attrOptions"), existing.Options, 6) with
                    {
                        Help = ctx.T("shop.adm.attrOptionsHelp"),
                    },
                    Ui.Input("unit", ctx.T("shop.adm.attrUnit"), existing.Unit) with { Help = ctx.T("shop.adm.attrUnitHelp") })],
                [Ui.Card(ctx.T("shop.adm.secPlace"),
                    Ui.Checkbox("filterable", ctx.T("shop.adm.attrFilterable"), existing.Filterable || (id == 0 && error is null)) with
                    {
                        Help = ctx.T("shop.adm.attrFilterableHelp"),
                    },
                    Ui.Select("category", ctx.T("shop.adm.attrScope"), existing.Category, [.. categoryOptions]) with
                    {
                        Help = ctx.T("shop.adm.attrScopeHelp"),
                    },
                    Ui.Input("sort", ctx.T("shop.adm.sort"), Intl(existing.Sort), UiInputType.Number) with { Min = "0" },
                    id != 0
                        ? (UiNode)Ui.KeyValue((ctx.T("shop.adm.slug"), existing.Slug))
                        : Ui.Input("slug", ctx.T("shop.adm.slug"), ctx.Request.F("slug")) with { Help = ctx.T("shop.adm.attrSlugHelp") })]),
            Ui.FormActions(Ui.Submit(ctx.T("action.save")), Ui.Button(ctx.T("action.cancel"), $"{Section}/attributes", UiButtonKind.Secondary)));

        // Stack receives null in place of the alert when there is no validation error.
        return PluginResult.Page(
            Ui.Stack(error is null ? null : Ui.Alert(error, UiTone.Danger), body),
            title);
    }
}
