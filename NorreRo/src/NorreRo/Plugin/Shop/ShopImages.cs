/*
 * Turns a product image URL and an optional focus into what a page needs: a resized image URL and
 * an inline background style whose position is the focus. Clean normalizes focus values to whole
 * percentages, and the focus comes from the product, then the media item, then the shop default.
 * URLs pass through SafeUrl both before and after the site's image processor.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using static NorreRo.Plugin.Shop.ShopPublic;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Product image tools: focus validation, image URLs by width and
/// background-image styles.
/// </summary>
internal static partial class ShopImages
{
    public const int Small = 320;
    public const int Card = 640;
    public const int Large = 1200;
    public const int Wide = 1920;
    
    /// <summary>
    /// Each axis takes one to three digits with an optional fraction and the whole string must
    /// match, so "12.5% 999%" matches but "50%,50%" or negative values do not.
    /// </summary>
    [GeneratedRegex(@"^(\d{1,3}(?:\.\d+)?)%\s+(\d{1,3}(?:\.\d+)?)%$")] 
    private static partial Regex FocusRx();

    // "X% Y%" with both values clamped to 0-100, else "".
    public static string Clean(string v)
    {
        // Rounding uses the default midpoint-to-even rule before clamping, so "12.6% 140%" becomes
        // "13% 100%".
        static string P(string s) => Math.Clamp((int)Math.Round(double.Parse(s, CultureInfo.InvariantCulture)), 0, 100)
            .ToString(CultureInfo.InvariantCulture);
        
        var m = FocusRx().Match((v ?? "").Trim());
        
        return m.Success ? P(m.Groups[1].Value) + "% " + P(m.Groups[2].Value) + "%" : "";
    }

    // The product's own focus, else the focus stored with the media item,
    // falling back to the global product default.
    public static string Focus(IPluginContext ctx, ShopConfig cfg, string url, string own = null)
    {
        // Clean turns null or an unmatched value into an empty string, which moves the lookup on
        // to the next source.
        var mine = Clean(own);
        if (mine is { Length: > 0 }) {
            return mine;
        }
        
        var u = SafeUrl(url ?? "");
        if (u.Length > 0) {
            // The stored focus goes through the same Clean, so a malformed stored value falls
            // through to the shop default.
            var m = Clean(ctx.Site.ImageFocus(u));
            if (m is { Length: > 0 }) {
                return m;
            }
        }
        
        // The shop default is returned as configured, without Clean.
        return cfg.ImageFocus;
    }

    // Only checked URLs are handed to the site's image processor, and its
    // result is checked again.
    public static string Url(IPluginContext ctx, string url, int width) 
    
    => SafeUrl(url ?? "") is { Length: > 0 } u ? SafeUrl(ctx.Site.ImageUrl(u, width)) : "";

    // Background-image style with the focus as background-position,
    // or "" when there is no usable image.
    public static string Style(IPluginContext ctx, ShopConfig cfg, string url, int width, string own = null)
    {
        var u = Url(ctx, url, width);
        // An empty URL gives no attribute at all, and the leading space lets callers paste the
        // result straight into a tag; Focus is looked up with the raw url, not the resized one.
        return u.Length == 0 ? "" : $" style=\"background-image:url('{WebUtility.HtmlEncode(u)}');background-position:{Focus(ctx, cfg, url, own)}\"";
    }
    
    public static string Style(IPluginContext ctx, ShopConfig cfg, Product p, int width) 
    
    => Style(ctx, cfg, p.Image, width, p.ImageFocus);

    // The nine image-focus positions with their label keys.
    public static readonly (string Value, string Label)[] Positions =
    [
        ("50% 50%", "set.focus.center"),
        ("50% 0%", "set.focus.top"), ("50% 100%", "set.focus.bottom"),
        ("0% 50%", "set.focus.left"), ("100% 50%", "set.focus.right"),
        ("0% 0%", "set.focus.topLeft"), ("100% 0%", "set.focus.topRight"),
        ("0% 100%", "set.focus.bottomLeft"), ("100% 100%", "set.focus.bottomRight"),
    ];
}
