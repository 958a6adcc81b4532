/*
 * Turns each variant's name into one value per option and gives each combination a price,
 * availability and image. It then renders chips for those values, with the combinations embedded
 * as JSON and an inline script. Html expects the list Plan produced, since it indexes each
 * choice's Parts by option position. The script keeps one selected value per option group and
 * finds the choice that matches every selected value. From that choice it sets the hidden variant
 * field, the submit button, the price text and the main image.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

internal static class ShopVariantPicker
{
    public const string Separator = " / ";

    public sealed record Choice(long Id, string[] Parts, long PriceCents, bool Available, string Image);

    public static IReadOnlyList<Choice>? Plan(
        IReadOnlyList<VariantOption> options,
        IReadOnlyList<Variant> variants,
        long basePriceCents,
        Product? product = null)
    {
        // A null result means the variants cannot be mapped onto the options; at most three
        // options are accepted.
        if (options.Count == 0 || options.Count > 3 || variants.Count == 0) return null;
        var plan = new List<Choice>();
        foreach (var variant in variants)
        {
            // For example, "Red / XL" against options Colour and Size gives ["Red", "XL"]; a name
            // with a different number of parts rejects the whole plan.
            string[] parts = variant.Name.Split(Separator, StringSplitOptions.TrimEntries);
            if (parts.Length != options.Count) return null;
            var canon = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // Matching ignores case, but the option's own spelling is stored, so "xl" becomes
                // "XL" when the option lists "XL".
                string? match = options[i].Values.FirstOrDefault(v => string.Equals(v, parts[i], StringComparison.OrdinalIgnoreCase));
                if (match == null) return null;
                canon[i] = match;
            }
            // Two variants naming the same combination reject the whole plan rather than keeping
            // one.
            if (plan.Any(c => c.Parts.SequenceEqual(canon, StringComparer.Ordinal))) return null;
            // A negative total is clamped, so base 1000 with delta -1500 gives 0.
            plan.Add(new Choice(variant.Id, canon, Math.Max(0, basePriceCents + variant.PriceDeltaCents), ShopPublic.VariantAvailable(product, variant), ShopPublic.SafeUrl(variant.Image)));
        }
        return plan;
    }

    private static string E(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    public static string Html(IReadOnlyList<VariantOption> options, IReadOnlyList<Choice> choices, Func<long, string> priceText, string notAvailable)
    {
        // Prices are formatted on the server through priceText, so the script only copies the
        // text.
        string payload = new JsonArray(choices.Select(c => (JsonNode)new JsonObject
        {
            ["id"] = c.Id,
            ["parts"] = new JsonArray(c.Parts.Select(p => JsonValue.Create(p)!).ToArray()),
            ["price"] = priceText(c.PriceCents),
            ["ok"] = c.Available,
            ["img"] = c.Image,
        }).ToArray()).ToJsonString();
        StringBuilder sb = new();
        // The JSON is HTML-encoded for the attribute, and the browser decodes it again when the
        // script reads dataset.choices.
        sb.Append("<div class=\"shop-opts\" data-choices=\"").Append(E(payload)).Append("\">");
        for (int i = 0; i < options.Count; i++)
        {
            sb.Append("<div class=\"shop-optgroup\"><div class=\"shop-optlabel\">").Append(E(options[i].Name))
              .Append("</div><div class=\"shop-chips\" role=\"radiogroup\" aria-label=\"").Append(E(options[i].Name)).Append("\">");
            // Only values used by at least one choice get a chip, listed in the option's own
            // order.
            foreach (string v in options[i].Values.Where(v => choices.Any(c => string.Equals(c.Parts[i], v, StringComparison.Ordinal))))
                sb.Append("<button type=\"button\" class=\"shop-chip\" role=\"radio\" aria-checked=\"false\" data-opt=\"").Append(i).Append("\" data-val=\"")
                  .Append(E(v)).Append("\">").Append(E(v)).Append("</button>");
            sb.Append("</div></div>");
        }
        // The hidden field stays empty until a complete, available combination is chosen.
        sb.Append("<input type=\"hidden\" name=\"variant\" value=\"\"><p class=\"shop-small shop-optnote\" hidden>").Append(E(notAvailable)).Append("</p></div>");
        // The script finds the picker through previousElementSibling, so it must come straight
        // after the div. It starts from the first available choice, or else the first choice. A
        // chip gets "na" when no available choice has its value and fits the other selections.
        // Arrow keys wrap within a group. The first image src is kept for choices that have no
        // image.
        sb.Append("<script>(function(){var box=document.currentScript.previousElementSibling;if(!box||!box.dataset.choices)return;var ch=JSON.parse(box.dataset.choices),form=box.closest('form'),hid=box.querySelector('input[name=variant]'),note=box.querySelector('.shop-optnote'),chips=[].slice.call(box.querySelectorAll('.shop-chip')),n=box.querySelectorAll('.shop-optgroup').length,sel=[],first=null;function btn(){return form.querySelector('button[type=submit]')}function mainImg(){return document.querySelector('.main-img')}function find(){return ch.find(function(c){return c.parts.every(function(p,i){return p===sel[i]})})}function refresh(){var c=find();hid.value=c&&c.ok?c.id:'';note.hidden=!(sel.length===n&&sel.every(Boolean))||(c&&c.ok);var b=btn();if(b)b.disabled=!(c&&c.ok);if(c){[].slice.call(document.querySelectorAll('[data-shop-price]')).forEach(function(p){p.textContent=c.price});var m=mainImg();if(m){if(first===null)first=m.getAttribute('src');m.src=c.img||first}}chips.forEach(function(b){var i=+b.dataset.opt,on=sel[i]===b.dataset.val;b.setAttribute('aria-checked',on);b.tabIndex=on?0:-1;b.classList.toggle('na',!ch.some(function(c2){return c2.ok&&c2.parts[i]===b.dataset.val&&c2.parts.every(function(p,j){return j===i||!sel[j]||p===sel[j]})}))})}chips.forEach(function(b){b.addEventListener('click',function(){sel[+b.dataset.opt]=b.dataset.val;refresh()});b.addEventListener('keydown',function(e){var k=e.key;if(k!=='ArrowRight'&&k!=='ArrowLeft'&&k!=='ArrowDown'&&k!=='ArrowUp')return;e.preventDefault();var g=chips.filter(function(x){return x.dataset.opt===b.dataset.opt}),i=g.indexOf(b)+(k==='ArrowRight'||k==='ArrowDown'?1:-1);var t=g[(i+g.length)%g.length];t.focus();t.click()})});var start=ch.find(function(c){return c.ok})||ch[0];if(start)start.parts.forEach(function(p,i){sel[i]=p});refresh();if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',function(){var m=mainImg();if(m&&first===null)first=m.getAttribute('src');refresh()});})();</script>");
        return sb.ToString();
    }
}

/// <summary>
/// The order of Values sets the chip order.
/// </summary>
internal sealed record VariantOption(string Name, IReadOnlyList<string> Values);

internal sealed record VariantRow(long Id, string Name, long DeltaCents, long? Stock, string Sku, string Image = "");
