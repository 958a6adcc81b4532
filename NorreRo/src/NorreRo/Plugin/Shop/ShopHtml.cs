/*
 * Produces the HTML and CSS shared by every shop page. PageAsync is the entry point. It inlines
 * the whole stylesheet plus the store's custom CSS, and can wrap the body in a .shop container
 * headed by the navigation from NavAsync. It then turns the markup into a PluginResult with an
 * optional robots entry and extra meta pairs. The smaller helpers return HTML fragments for
 * callers to place inside that body, and they pass visible text through E before it reaches
 * markup. The stylesheet is built from three constant strings at compile time, so calls share no
 * state.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// Static and without fields of its own. Each member returns either a constant or a string built
/// from its arguments. NavAsync and PageAsync also depend on the current request context. Nothing
/// is cached between calls, so every page render reads the cart again and writes the full style
/// block again.
/// </summary>
internal static class ShopHtml
{
    /// <summary>
    /// Makes any text inert in markup. A null argument becomes the empty string first, so the
    /// result is never null. Then WebUtility.HtmlEncode replaces characters such as less-than,
    /// greater-than, ampersand and both kinds of quote with entities. Because quotes are encoded
    /// too, the result can go between tags and inside the double-quoted attribute values built
    /// below. Example: the text 1&lt;2 comes back with the less-than sign as an entity, so it
    /// cannot open a tag.
    /// </summary>
    public static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// Formats a whole number with the invariant culture. The output is plain digits with a leading
    /// hyphen-minus for negatives, whatever culture the server thread runs under. Example:
    /// Intl(-1500) gives -1500 with no grouping separator. This keeps numbers written into
    /// attributes, URLs or script free of culture-specific signs.
    /// </summary>
    public static string Intl(long n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Card and listing styles: the product grid with fixed column variants, cards, list and
    /// feature layouts, option chips, buttons, badges, the carousel, the trust list and the
    /// full-screen guarantee overlay. Colours, fonts and radii are looked up through custom
    /// properties in the order --shop-x, then the theme's --x, then a literal value. A theme can
    /// therefore restyle the shop alone or the whole site. Breakpoints at 900, 520 and 340 pixels
    /// step the fixed column counts down to two and then one. prefers-reduced-motion removes the
    /// hover lift on cards and subcategory tiles.
    /// </summary>
    internal const string CardCss = """
.shop{max-width:1100px;margin:0 auto;padding:24px 16px;color:inherit}.shop.shop-block{max-width:none;padding:0}
.shop h1,.shop h2,.shop h3{font-family:var(--shop-font-head,var(--font-head,inherit))}.shop h1{margin:0 0 16px}.shop h2{margin:28px 0 12px}.shop.shop-block h2{margin-top:0}.shop a{color:var(--shop-link,inherit)}
.shop-muted{opacity:.7}.shop-small{font-size:.85em}
.shop-grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(230px,1fr));gap:20px}
.shop-grid.cols-2{grid-template-columns:repeat(2,minmax(0,1fr))}.shop-grid.cols-3{grid-template-columns:repeat(3,minmax(0,1fr))}.shop-grid.cols-4{grid-template-columns:repeat(4,minmax(0,1fr))}
@media(max-width:900px){.shop-grid.cols-3,.shop-grid.cols-4{grid-template-columns:repeat(2,minmax(0,1fr))}}
@media(max-width:520px){.shop-grid,.shop-grid.cols-2,.shop-grid.cols-3,.shop-grid.cols-4{grid-template-columns:repeat(2,minmax(0,1fr));gap:12px}.shop-card .body{padding:9px 10px;gap:3px}.shop-card .title{font-size:.94em;line-height:1.3}.shop-card .shop-tags{display:none}.shop-card .shop-btn{padding:8px 10px}}
@media(max-width:340px){.shop-grid,.shop-grid.cols-2,.shop-grid.cols-3,.shop-grid.cols-4{grid-template-columns:minmax(0,1fr)}}
.shop-card{display:flex;flex-direction:column;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)));border-radius:var(--shop-radius,12px);overflow:hidden;background:var(--shop-card,transparent);transition:transform .2s ease,box-shadow .2s ease}
.shop-card:hover{transform:translateY(-3px);box-shadow:0 14px 34px rgba(0,0,0,.09)}@media(prefers-reduced-motion:reduce){.shop-card,.shop-subcat{transition:none}.shop-card:hover,.shop-subcat:hover{transform:none}}
.shop-card .img{aspect-ratio:4/3;background:rgba(0,0,0,.06) center/cover no-repeat}.shop-card .body{padding:12px 14px;display:flex;flex-direction:column;gap:6px;flex:1}
.shop-card .title{font-weight:600;text-decoration:none;font-family:var(--shop-font-head,var(--font-head,inherit));font-size:1.05em;line-height:1.3}.shop-price{font-weight:700}.shop-card .shop-price{font-size:1.08em;margin-top:auto}
[data-shop-price]{font-size:1.7em;font-weight:700;font-family:var(--shop-font-head,var(--font-head,inherit));line-height:1.2}
.shop-list{display:grid;gap:14px}.shop-list .shop-card{flex-direction:row}.shop-list .shop-card .img{aspect-ratio:auto;width:170px;min-height:130px;flex:none}
@media(max-width:520px){.shop-list .shop-card .img{width:100px;min-height:100px}}
.shop-feature{display:grid;grid-template-columns:minmax(0,1fr) minmax(0,1fr);gap:28px;align-items:center}@media(max-width:700px){.shop-feature{grid-template-columns:minmax(0,1fr)}}
.shop-feature .img{display:block;aspect-ratio:4/3;border-radius:10px;background:rgba(0,0,0,.06) center/cover no-repeat}.shop-feature h3{margin:0 0 8px;font-size:1.5em}
.shop-express{display:flex;flex-wrap:wrap;gap:8px;align-items:center;margin-top:10px}.shop-express .shop-btn{flex:1 1 auto;text-align:center}
.shop-remind{margin-top:14px;padding-top:12px;border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.15)))}.shop-remind-row{display:flex;gap:8px;margin:6px 0}.shop-remind-row input{flex:1;min-width:0}
.shop-est{margin:14px 0;padding:12px 14px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.15)));border-radius:10px}.shop-est-form{display:flex;gap:8px;align-items:center;flex-wrap:wrap;margin:0 0 8px}.shop-est-form label{font-weight:600}.shop-est select{padding:7px 30px 7px 10px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));border-radius:8px;font:inherit;background-color:transparent;color:inherit;cursor:pointer;max-width:100%}
.shop-est-list{list-style:none;margin:0 0 8px;padding:0}.shop-est-list li,.shop-est-total{display:flex;justify-content:space-between;gap:12px;padding:3px 0}.shop-est-total{border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.15)));margin:6px 0}
.shop-opts{display:grid;gap:14px;margin-bottom:14px}.shop-optlabel{font-size:.85em;opacity:.7;margin-bottom:6px}.shop-chips{display:flex;gap:8px;flex-wrap:wrap}
.shop-chip{padding:8px 16px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.25)));border-radius:var(--shop-radius,10px);background:transparent;color:inherit;font:inherit;cursor:pointer}
.shop-chip[aria-checked=true]{border-color:var(--shop-accent,var(--accent,#1a1a1a));box-shadow:0 0 0 1px var(--shop-accent,var(--accent,#1a1a1a));font-weight:600}
.shop-chip.na{opacity:.45;text-decoration:line-through}.shop-chip:focus-visible{outline:2px solid var(--shop-accent,var(--accent,#1a1a1a));outline-offset:2px}.shop-form button[disabled]{opacity:.5;cursor:not-allowed}
.shop-tags{display:flex;gap:6px;flex-wrap:wrap}.shop-tags a{padding:2px 10px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));border-radius:99px;font-size:.8em;text-decoration:none}
.shop-tags a.on{background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff)}
.shop-btn,.shop a.shop-btn{display:inline-block;padding:11px 22px;border-radius:var(--btn-radius,8px);border:1px solid var(--shop-accent,var(--accent,#1a1a1a));background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff);font:inherit;font-weight:600;cursor:pointer;text-decoration:none;transition:filter .15s ease,transform .15s ease}
.shop-btn:hover:not([disabled]){filter:brightness(.92)}.shop-btn:active:not([disabled]){transform:translateY(1px)}
.shop-btn.ghost,.shop a.shop-btn.ghost{background:transparent;color:inherit}.shop-btn[disabled]{opacity:.5;cursor:not-allowed}
.shop-badge{display:inline-block;padding:2px 10px;border-radius:99px;font-size:.8em;background:rgba(0,0,0,.08)}.shop-badge.ok{background:#d9f0dc;color:#1d5b28}.shop-badge.warn{background:#fdf0cf;color:#6b4e00}.shop-badge.bad{background:#f8d9d9;color:#8a1f1f}.shop-badge.pickup{background:#fdf0cf;color:#6b4e00}
.shop-pickup{margin:12px 0;padding:10px 14px;border-radius:var(--shop-radius,8px);border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.15)));background:#fdf6e3;font-size:.92em}
.shop-carousel{position:relative}.shop-carousel .track{display:flex;gap:20px;overflow-x:auto;scroll-snap-type:x mandatory;scroll-behavior:smooth;padding:2px 2px 12px;scrollbar-width:thin}
.shop-carousel .track .shop-card{flex:0 0 min(260px,78%);scroll-snap-align:start}
.shop-carousel button{position:absolute;top:38%;z-index:2;width:42px;height:42px;border-radius:50%;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));background:var(--shop-bg,var(--bg,#fff));color:inherit;font-size:26px;line-height:1;cursor:pointer;box-shadow:0 2px 8px rgba(0,0,0,.15)}
.shop-carousel button[hidden]{display:none}.shop-carousel .prev{left:-10px}.shop-carousel .next{right:-10px}
.shop-trust{list-style:none;margin:18px 0 0;padding:14px 0 0;border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)));display:grid;gap:9px;font-size:.92em}
.shop-guarantee{margin:12px 0}.shop-guarantee.compact{margin:0}.shop-guarantee>summary{cursor:pointer;list-style:none;text-decoration:underline;text-underline-offset:3px}.shop-guarantee>summary::-webkit-details-marker{display:none}
.shop-guarantee>summary .close{display:none}.shop-guarantee[open]>summary{position:fixed;top:14px;right:16px;z-index:9991;width:44px;height:44px;border-radius:50%;background:#fff;color:#111;text-decoration:none;display:flex;align-items:center;justify-content:center;font-size:28px;line-height:1;box-shadow:0 2px 12px rgba(0,0,0,.35)}
.shop-guarantee[open]>summary .open{display:none}.shop-guarantee[open]>summary .close{display:block}
.shop-guarantee-body{position:fixed;inset:0;z-index:9990;background:rgba(0,0,0,.92);overflow:auto;padding:64px 16px 32px;display:flex;justify-content:center;align-items:flex-start}
.shop-guarantee-sheet{width:min(595px,100%)}.shop-guarantee-sheet img,.shop-guarantee-page img{display:block;width:100%;height:auto;background:#fff}.shop-guarantee-sheet p{margin:10px 0 0;text-align:center}.shop-guarantee-sheet p a{color:#fff}
.shop-guarantee-page{max-width:595px}.shop-guarantee-page p{margin:10px 0 0}
.shop-trust li{display:flex;align-items:center;gap:10px}.shop-trust svg{flex:none;width:20px;height:20px;fill:none;stroke:var(--shop-accent,var(--accent,currentColor));stroke-width:1.8;stroke-linecap:round;stroke-linejoin:round}
.shop input[type=radio],.shop input[type=checkbox],.shop-form input[type=radio],.shop-form input[type=checkbox]{accent-color:var(--shop-accent,var(--accent,currentColor))}
.shop-more{margin-top:16px}.shop-was{font-weight:400;opacity:.6;margin-left:4px}.shop-coupon{margin-top:18px;display:flex;gap:8px;align-items:center;flex-wrap:wrap}
.shop-coupon input[type=text]{padding:9px 12px;border:1px solid rgba(0,0,0,.25);border-radius:6px;font:inherit;text-transform:uppercase}
""";

    // nur die Kachel-CSS (Kategorie + Unterkategorie), an BaseCss angehaengt
    internal const string TileCss = """
.shop-subcats{display:grid;grid-template-columns:repeat(auto-fill,minmax(200px,1fr));gap:18px;margin:0 0 24px}
.shop-subcat{position:relative;display:flex;flex-direction:column;text-decoration:none;color:inherit;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)));border-radius:var(--shop-radius,12px);overflow:hidden;background:var(--shop-card,transparent);transition:transform .2s ease,box-shadow .2s ease}
.shop-subcat:hover{transform:translateY(-3px);box-shadow:0 12px 30px rgba(0,0,0,.1)}
.shop-subcat .img{display:block;aspect-ratio:4/3;background:var(--shop-line,var(--line,rgba(0,0,0,.08))) center/cover no-repeat;transition:transform .35s ease}.shop-subcat:hover .img{transform:scale(1.03)}
.shop-subcat .name{font-weight:600;padding:12px 14px 14px;font-family:var(--font-head,inherit)}
.shop-subcat .shop-muted{position:absolute;top:10px;right:10px;min-width:24px;padding:2px 9px;border-radius:99px;background:rgba(255,255,255,.92);color:#2a1b12;font-size:.8em;font-weight:600;text-align:center;opacity:1}
""";

    /// <summary>
    /// The complete stylesheet: CardCss, then TileCss, then the rules below, joined into one
    /// compile-time constant. Raw string literals drop their first and last line break, so the
    /// pieces meet with no separator and each piece must end on a complete rule. Order matters for
    /// the cascade: where a selector repeats with equal specificity, the later rule wins. For
    /// example, .shop-check gets align-items:center first and flex-start later, so flex-start
    /// applies. Below 900 pixels the filter sidebar shows only while the hidden .shop-ftoggle
    /// checkbox before it is checked, using the sibling selector and no script.
    /// </summary>
    private const string BaseCss = CardCss + TileCss + """
.shop-brands{display:grid;grid-template-columns:repeat(auto-fill,minmax(170px,1fr));gap:16px}
.shop-brands.cols-3{grid-template-columns:repeat(3,minmax(0,1fr))}.shop-brands.cols-4{grid-template-columns:repeat(4,minmax(0,1fr))}.shop-brands.cols-5{grid-template-columns:repeat(5,minmax(0,1fr))}.shop-brands.cols-6{grid-template-columns:repeat(6,minmax(0,1fr))}
@media(max-width:900px){.shop-brands.cols-5,.shop-brands.cols-6{grid-template-columns:repeat(3,minmax(0,1fr))}}
@media(max-width:600px){.shop-brands,.shop-brands.cols-3,.shop-brands.cols-4,.shop-brands.cols-5,.shop-brands.cols-6{grid-template-columns:repeat(2,minmax(0,1fr));gap:10px}}
.shop-brand{display:flex;flex-direction:column;align-items:center;gap:8px;padding:16px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)));border-radius:var(--shop-radius,12px);text-decoration:none;color:inherit;background:var(--shop-card,transparent);transition:transform .2s ease,box-shadow .2s ease}
.shop-brand:hover{transform:translateY(-2px);box-shadow:0 12px 28px rgba(0,0,0,.08)}@media(prefers-reduced-motion:reduce){.shop-brand{transition:none}.shop-brand:hover{transform:none}}
.shop-brand .logo{display:flex;align-items:center;justify-content:center;width:100%;aspect-ratio:3/2}.shop-brand .logo img{max-width:100%;max-height:100%;object-fit:contain}
.shop-brand .logo .ph{font-weight:700;font-size:1.15em;text-align:center;font-family:var(--shop-font-head,var(--font-head,inherit))}
.shop-brand{position:relative}.shop-brand .badge,.shop-brandbadge{display:inline-block;padding:3px 9px;border-radius:999px;background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff);font-size:.72em;font-weight:600;letter-spacing:.02em;line-height:1.4;white-space:nowrap}
.shop-brand .badge{position:absolute;top:8px;right:8px;z-index:1;max-width:calc(100% - 16px);overflow:hidden;text-overflow:ellipsis}.shop-brandbadge{margin-bottom:6px}
.shop-brand.featured{border-color:var(--shop-accent,var(--accent,#1a1a1a));box-shadow:inset 0 0 0 1px var(--shop-accent,var(--accent,#1a1a1a))}
.shop-brands.bare .shop-brand.featured,.shop-carousel.bare .shop-brand.featured{border-color:var(--shop-accent,var(--accent,#1a1a1a));background:transparent}
.shop-brandsec{margin:0 0 36px}.shop-brandsec>h2{margin:0 0 16px;font-family:var(--shop-font-head,var(--font-head,inherit))}
.shop-brand .name{font-weight:600;text-align:center;font-family:var(--shop-font-head,var(--font-head,inherit))}.shop-brand .count{font-size:.8em;opacity:.65}
.shop-brand.card{align-items:stretch;text-align:left}.shop-brand.card .logo{aspect-ratio:auto;height:120px;padding:6px 0}.shop-brand.card .name{text-align:left}.shop-brand.card .summary{font-size:.9em;opacity:.8;margin:0}
.shop-brands.bare .shop-brand,.shop-carousel.bare .shop-brand{border-color:transparent;background:transparent}.shop-brands.bare .shop-brand:hover,.shop-carousel.bare .shop-brand:hover{box-shadow:none}
.shop-brands.grey .shop-brand img,.shop-carousel.grey .shop-brand img{filter:grayscale(1);opacity:.7;transition:filter .2s ease,opacity .2s ease}.shop-brands.grey .shop-brand:hover img,.shop-carousel.grey .shop-brand:hover img{filter:none;opacity:1}
.shop-carousel .track .shop-brand{flex:0 0 min(190px,44%);scroll-snap-align:start}
.shop-brandhead{display:flex;gap:28px;align-items:center;margin:0 0 22px}.shop-brandhead .logo{flex:none;width:200px;max-height:130px;display:flex;align-items:center;justify-content:center}
.shop-brandhead .logo img{max-width:100%;max-height:130px;object-fit:contain}.shop-brandhead h1{margin:0 0 8px}.shop-brandhead p{margin:0 0 8px}
@media(max-width:640px){.shop-brandhead{flex-direction:column;align-items:flex-start;gap:14px}.shop-brandhead .logo{width:150px}}
.shop-brandhero{aspect-ratio:21/8;border-radius:var(--shop-radius,12px);background:rgba(0,0,0,.06) center/cover no-repeat;margin:0 0 26px}
.shop-branddetails{margin:0 0 30px;max-width:860px}.shop-brandsite{font-size:.92em}.shop-brandlink{display:inline-flex;align-items:center;gap:10px;margin:0 0 8px;text-decoration:none;font-size:.9em;opacity:.85}
.shop-brandlink img{height:34px;max-width:120px;object-fit:contain}.shop-brandlink:hover{opacity:1}.shop-price-lg{font-size:1.5em}.shop-ptags{margin-top:14px}
.shop-fmore{display:inline-block;margin-top:8px;font-size:.9em;color:var(--shop-accent,var(--accent,inherit));text-decoration:underline;text-underline-offset:3px;cursor:pointer}
.shop-tagsgroup .shop-fmore{display:block}
.shop-fdialog{border:0;border-radius:var(--shop-radius,12px);padding:0;width:min(440px,92vw);max-height:80vh;background:var(--shop-bg,var(--bg,#fff));color:inherit;box-shadow:0 20px 60px rgba(0,0,0,.25)}
.shop-fdialog[open]{display:flex;flex-direction:column}.shop-fdialog::backdrop{background:rgba(0,0,0,.4)}
.shop-fdialog .hd{display:flex;justify-content:space-between;align-items:center;gap:12px;padding:14px 18px;border-bottom:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)))}
.shop-fdialog .x{border:0;background:none;color:inherit;font-size:1.6em;line-height:1;cursor:pointer;padding:0 4px}
.shop-fdialog .q{margin:12px 18px 4px;padding:9px 12px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));border-radius:8px;font:inherit;background:transparent;color:inherit}
.shop-fdialog .body{overflow:auto;padding:0 18px 16px;border:0}.shop-fdialog .body .opts{margin-top:4px}
.shop-wd-orderrow{display:flex;gap:8px;align-items:center}.shop-wd-orderrow input{flex:1}.shop-wd-items{border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:10px;padding:12px 14px;display:grid;gap:6px}
.shop-wd-items legend{padding:0 6px;font-weight:600}.shop-check{display:flex;gap:8px;align-items:center}.shop-wd-sum{display:grid;grid-template-columns:max-content 1fr;gap:6px 18px;margin:12px 0}.shop-wd-sum dt{font-weight:600}.shop-wd-sum dd{margin:0;white-space:pre-wrap}
.shop-wd-orders{display:grid;gap:4px;margin-top:6px}.shop-wd-order{display:grid;gap:2px;padding:10px 12px;border-radius:8px;text-decoration:none;color:inherit;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)))}
.shop-wd-order:hover{border-color:var(--shop-accent,var(--accent,#1a1a1a))}.shop-wd-order .t{font-size:.9em;opacity:.75}.shop-wd-actions{display:flex;gap:10px;flex-wrap:wrap;align-items:center}.shop-wd .shop-card-box{max-width:760px}.shop-nav{display:flex;gap:18px;flex-wrap:wrap;align-items:center;margin-bottom:24px;padding-bottom:12px;border-bottom:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)))}
.shop-nav .spacer{flex:1}body[data-els~="shop.cart"] .shop-nav{display:none}
.shop-filter{display:flex;gap:10px;flex-wrap:wrap;align-items:center;margin-bottom:16px}.shop-filter input,.shop-filter select{padding:10px 12px;border:1px solid rgba(0,0,0,.25);border-radius:8px;font:inherit;background:transparent;color:inherit}
.shop-crumbs{font-size:.9em;margin:0 0 10px;opacity:.8}
.shop-product{display:grid;grid-template-columns:minmax(0,1fr) minmax(0,1fr);gap:32px}@media(max-width:760px){.shop-product{grid-template-columns:1fr}}
.shop-product.single{grid-template-columns:1fr;max-width:720px}.shop-product .main-img{width:100%;border-radius:10px;background:rgba(0,0,0,.06)}.shop-gallery{display:flex;gap:8px;flex-wrap:wrap;margin-top:8px}.shop-gallery img{width:72px;height:72px;object-fit:cover;border-radius:6px}
.shop table{width:100%;border-collapse:collapse}.shop th,.shop td{padding:10px 8px;border-bottom:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)));text-align:left;vertical-align:top}
.shop td.r,.shop th.r{text-align:right;white-space:nowrap}.shop-sum{max-width:380px;margin-left:auto;margin-top:16px}.shop-sum div{display:flex;justify-content:space-between;gap:14px;padding:4px 0}.shop-sum .total{font-weight:700;border-top:2px solid currentColor;margin-top:6px;padding-top:8px}
.shop-form{display:grid;gap:14px;max-width:640px}.shop-form label{display:block;font-size:.9em;margin-bottom:4px}
.shop-form input[type=text],.shop-form input[type=email],.shop-form input[type=password],.shop-form input[type=tel],.shop-form input[type=number],.shop-form select,.shop-form textarea{width:100%;padding:10px 12px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.25)));border-radius:8px;font:inherit;box-sizing:border-box;background:transparent;color:inherit}
.shop-row{display:grid;grid-template-columns:1fr 1fr;gap:12px}@media(max-width:560px){.shop-row{grid-template-columns:1fr}}.shop-row.shop-zipcity{grid-template-columns:minmax(84px,128px) minmax(0,1fr)}
.shop-check{display:flex;gap:8px;align-items:flex-start}.shop-check input{margin-top:4px}
.shop-alert{padding:12px 14px;border-radius:8px;margin:0 0 16px;border:1px solid}.shop-alert.error{background:#fdecec;color:#8a1f1f;border-color:#f3c0c0}.shop-alert.ok{background:#eef8ee;color:#1d5b28;border-color:#bfe3c4}.shop-alert.info{background:#eef3fb;color:#1f3f6e;border-color:#c5d6ef}
.shop-box{border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)));border-radius:10px;padding:16px;margin:0 0 16px}.shop-pre{white-space:pre-line}
.shop-pager{display:flex;gap:6px;margin-top:24px;flex-wrap:wrap}.shop-pager a,.shop-pager span{padding:6px 12px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));border-radius:6px;text-decoration:none}.shop-pager .on{background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff)}
.shop-cats{display:flex;gap:8px;flex-wrap:wrap;margin-bottom:20px}.shop-cats a{padding:6px 14px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));border-radius:99px;text-decoration:none}.shop-cats a.on{background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff)}
.shop-cathero{height:200px;background:#eee center/cover no-repeat;border-radius:10px;margin:0 0 18px}.shop-catdesc{max-width:720px;margin:-4px 0 18px}
.shop-qty{width:70px!important}.shop-actions{display:flex;gap:10px;flex-wrap:wrap;align-items:center}
.shop-cartcount{font-size:.55em;font-weight:400;margin-left:6px}
.shop-steps-mini{max-width:520px;margin:12px 0 28px}.shop-steps-mini li a{color:inherit;text-decoration:none}
.shop-checkout{display:grid;grid-template-columns:minmax(0,1fr) 390px;gap:30px;align-items:start}@media(max-width:900px){.shop-checkout{grid-template-columns:1fr}}
.shop-checkout-main,.shop-checkout-side{display:flex;flex-direction:column;gap:18px;min-width:0}.shop-checkout-side{position:sticky;top:20px}@media(max-width:900px){.shop-checkout-side{position:static}}
.shop-sec h2{display:flex;align-items:center;gap:10px}.shop-sec h2 .n{display:inline-flex;align-items:center;justify-content:center;width:26px;height:26px;border-radius:50%;background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff);font-size:.8em}
.shop-sec .shop-form{max-width:none}
.shop-form .shop-opt,.shop-opt{display:flex;align-items:center;gap:12px;font-size:1em;padding:12px 14px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));border-radius:10px;cursor:pointer;margin:0!important}
.shop-opt .t{display:flex;flex-direction:column;flex:1;gap:2px}.shop-opt .p{font-weight:600;white-space:nowrap}.shop-opt input{margin:0;width:auto!important}
.shop-opt:hover{border-color:var(--shop-accent,var(--accent,#1a1a1a))}.shop-opt:has(input:checked){border-color:var(--shop-accent,var(--accent,#1a1a1a));box-shadow:0 0 0 1px var(--shop-accent,var(--accent,#1a1a1a));background:color-mix(in srgb,var(--shop-accent,var(--accent,#1a1a1a)) 5%,transparent)}
.shop-summary h2{margin:0 0 12px}.shop-sline{display:grid;grid-template-columns:52px minmax(0,1fr) auto;gap:12px;align-items:center;padding:8px 0}
.shop-sline .img{position:relative;display:block;width:52px;height:52px;border-radius:8px;background:var(--shop-line,var(--line,rgba(0,0,0,.08))) center/cover no-repeat}
.shop-sline .img b{position:absolute;top:-6px;right:-6px;min-width:20px;height:20px;padding:0 5px;box-sizing:border-box;border-radius:99px;background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff);font-size:.72em;line-height:20px;text-align:center}
.shop-sline .t{font-size:.95em}.shop-sline .p{font-weight:600;white-space:nowrap}.shop-summary .shop-sum{margin-top:10px;padding-top:10px;border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)))}
.shop-summary .shop-confirm{margin-top:14px;font-size:.9em}.shop-summary .shop-btn.big{margin-top:18px}
.shop-gal .main-img{display:block}.shop-thumbs{display:flex;gap:8px;flex-wrap:wrap;margin-top:10px}.shop-thumbs .th{display:block;border:2px solid transparent;border-radius:9px;opacity:.7;line-height:0;transition:opacity .15s}
.shop-thumbs .th:hover{opacity:1}.shop-thumbs .th.on{border-color:var(--shop-accent,var(--accent,#1a1a1a));opacity:1}.shop-thumbs .th img{width:72px;height:72px;object-fit:cover;border-radius:6px;display:block}
.shop-lightbox{position:fixed;inset:0;z-index:2000;background:rgba(0,0,0,.86);display:flex;align-items:center;justify-content:center;padding:24px}.shop-lightbox img{max-width:100%;max-height:100%;border-radius:8px;box-shadow:0 10px 40px rgba(0,0,0,.5)}
.shop-lightbox button{position:absolute;border:0;background:rgba(255,255,255,.14);color:#fff;font-size:34px;line-height:1;width:48px;height:48px;border-radius:50%;cursor:pointer}.shop-lightbox button:hover{background:rgba(255,255,255,.28)}
.shop-lightbox .x{top:18px;right:18px;font-size:30px}.shop-lightbox .p{left:18px;top:50%;margin-top:-24px}.shop-lightbox .n{right:18px;top:50%;margin-top:-24px}
.shop-find{display:flex;align-items:center;max-width:720px;margin:0 0 26px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:99px;background:var(--shop-bg,var(--bg,#fff));padding:4px 4px 4px 18px;transition:box-shadow .15s,border-color .15s}
.shop-find:focus-within{border-color:var(--shop-accent,var(--accent,#1a1a1a));box-shadow:0 0 0 3px color-mix(in srgb,var(--shop-accent,var(--accent,#1a1a1a)) 18%,transparent)}
.shop-find .ico{flex:none;width:20px;height:20px;opacity:.5;margin-right:10px}.shop-find input[type=search]{flex:1;min-width:0;border:0;outline:0;background:transparent;font:inherit;color:inherit;padding:10px 4px}
.shop-find .shop-btn{border-radius:99px;padding:10px 24px}body[data-els~="shop.search"] .shop-find{display:none}
.shop-layout{display:grid;grid-template-columns:268px minmax(0,1fr);gap:36px;align-items:start}.shop-layout.no-side{grid-template-columns:minmax(0,1fr)}
.shop-ftoggle{position:absolute;opacity:0;pointer-events:none;width:0;height:0}.shop-ftbtn{display:none}
.shop-side{position:sticky;top:16px;display:flex;flex-direction:column;min-width:0}.shop-side:empty{display:none}
.shop-side h3{margin:0 0 10px;font-size:1em;font-weight:600;font-family:inherit;letter-spacing:0;text-transform:none}
.shop-catnav,.shop-fgroup{padding:16px 0;border-bottom:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)))}.shop-catnav{padding-top:0}.shop-side>:last-child,.shop-filters>.shop-fgroup:last-of-type{border-bottom:0}
.shop-catnav ul{list-style:none;margin:0;padding:0}.shop-catnav li a{display:flex;justify-content:space-between;gap:10px;padding:5px 0;text-decoration:none;color:inherit}
.shop-catnav li a:hover,.shop-catnav li a[aria-current]{color:var(--shop-accent,var(--accent,#1a1a1a))}.shop-catnav li a.on{font-weight:600}.shop-catnav li a span{opacity:.5;font-size:.85em;font-weight:400}
.shop-catnav ul ul{margin:2px 0 6px 3px;padding-left:12px;border-left:2px solid var(--shop-line,var(--line,rgba(0,0,0,.14)))}.shop-catnav ul ul a{font-size:.95em}
.shop-fgroup>summary{display:flex;justify-content:space-between;align-items:center;gap:10px;cursor:pointer;list-style:none;font-weight:600}.shop-fgroup>summary::-webkit-details-marker{display:none}
.shop-fgroup>summary::after{content:"";flex:none;width:7px;height:7px;border-right:2px solid currentColor;border-bottom:2px solid currentColor;transform:rotate(45deg);opacity:.55;transition:transform .15s}.shop-fgroup[open]>summary::after{transform:rotate(-135deg)}
.shop-fgroup .opts{display:flex;flex-direction:column;gap:1px;margin-top:10px}.shop-fgroup .opts a{display:flex;align-items:center;gap:10px;padding:5px 0;text-decoration:none;color:inherit;font-size:.95em}
.shop-fgroup .opts a span{margin-left:auto;opacity:.5;font-size:.85em}
.shop-fgroup .box{flex:none;position:relative;width:17px;height:17px;border:1.5px solid color-mix(in srgb,currentColor 40%,transparent);border-radius:4px;background:var(--shop-bg,var(--bg,#fff));box-sizing:border-box}
.shop-fgroup .opts a:hover .box{border-color:var(--shop-accent,var(--accent,#1a1a1a))}.shop-fgroup .opts a.on .box{background:var(--shop-accent,var(--accent,#1a1a1a));border-color:var(--shop-accent,var(--accent,#1a1a1a))}
.shop-fgroup .opts a.on .box::after{content:"";position:absolute;left:4.5px;top:1px;width:4px;height:8px;border:solid var(--shop-on-accent,#fff);border-width:0 2px 2px 0;transform:rotate(45deg)}
.shop-frange{display:flex;gap:6px;align-items:center;margin-top:10px}.shop-frange input[type=number]{flex:1 1 0;min-width:0;width:auto;padding:7px 9px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:8px;font:inherit;background:transparent;color:inherit;box-sizing:border-box}
.shop-frange .cur{opacity:.6;font-size:.85em}.shop-frange .shop-btn{flex:none;padding:7px 12px}
.shop-filters .clear{display:inline-block;margin-top:12px;font-size:.88em}.shop-tagsgroup .shop-tags{margin:0}
.shop-toolbar{display:flex;align-items:center;gap:14px;margin:0 0 14px;padding-bottom:12px;border-bottom:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)))}.shop-count{margin:0;font-weight:600}
.shop-sort{margin-left:auto}.shop-sort label{display:flex;align-items:center;gap:8px}.shop-sort label span{opacity:.65;font-size:.9em;white-space:nowrap}
.shop-sort select{padding:8px 32px 8px 12px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:8px;font:inherit;background-color:transparent;color:inherit;cursor:pointer}
.shop-active{display:flex;flex-wrap:wrap;gap:8px;align-items:center;margin:0 0 18px}
.shop-active .chip{display:inline-flex;align-items:center;gap:8px;padding:4px 5px 4px 12px;border-radius:99px;background:color-mix(in srgb,var(--shop-accent,var(--accent,#1a1a1a)) 9%,transparent);border:1px solid color-mix(in srgb,var(--shop-accent,var(--accent,#1a1a1a)) 28%,transparent);text-decoration:none;color:inherit;font-size:.88em}
.shop-active .chip span{display:inline-flex;align-items:center;justify-content:center;width:18px;height:18px;border-radius:50%;background:color-mix(in srgb,var(--shop-accent,var(--accent,#1a1a1a)) 22%,transparent);line-height:1}.shop-active .chip:hover span{background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff)}
.shop-active .clear{font-size:.88em;margin-left:4px}
.shop-acc{display:grid;grid-template-columns:262px minmax(0,1fr);gap:36px;align-items:start}
.shop-accside{position:sticky;top:16px;display:flex;flex-direction:column;gap:14px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:16px;padding:18px;background:var(--shop-bg,var(--bg,#fff))}
.shop-accwho{display:flex;align-items:center;gap:12px;padding-bottom:16px;border-bottom:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));min-width:0}.shop-accwho>div{min-width:0}
.shop-accwho .avatar{flex:none;display:flex;align-items:center;justify-content:center;width:46px;height:46px;border-radius:50%;background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff);font-weight:700;letter-spacing:.02em}
.shop-accwho strong{display:block;overflow:hidden;text-overflow:ellipsis}.shop-accwho .mail{display:block;font-size:.85em;opacity:.65;overflow:hidden;text-overflow:ellipsis}
.shop-accnav{display:flex;flex-direction:column;gap:2px}
.shop-accnav a,.shop-accout button{display:flex;align-items:center;gap:12px;box-sizing:border-box;width:100%;padding:10px 12px;border:0;border-radius:10px;background:none;color:inherit;font:inherit;text-align:left;text-decoration:none;cursor:pointer}
.shop-accnav a:hover,.shop-accout button:hover{background:color-mix(in srgb,var(--shop-accent,var(--accent,#1a1a1a)) 8%,transparent)}.shop-accnav a.on{background:color-mix(in srgb,var(--shop-accent,var(--accent,#1a1a1a)) 12%,transparent);color:var(--shop-accent,var(--accent,#1a1a1a));font-weight:600}
.shop-accnav .ico,.shop-accout .ico{flex:none;width:20px;height:20px}.shop-accout{margin:0;padding-top:12px;border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)))}
.shop-accmain{min-width:0}.shop-accmain h1{margin:0 0 20px}
.shop-stats{display:grid;grid-template-columns:repeat(3,minmax(0,1fr));gap:14px;margin:0 0 28px}
.shop-stats>div{border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:14px;padding:16px 18px;background:linear-gradient(135deg,color-mix(in srgb,var(--shop-accent,var(--accent,#1a1a1a)) 8%,transparent),transparent)}
.shop-stats .n{display:block;font-size:1.55em;font-weight:700;line-height:1.25}.shop-stats .l{font-size:.85em;opacity:.65}
.shop-sechead{display:flex;flex-wrap:wrap;justify-content:space-between;align-items:baseline;gap:12px;margin:0 0 12px}.shop-sechead h2{margin:0}
.shop-ocards{display:flex;flex-direction:column;gap:16px}
.shop-ocard{border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:16px;padding:18px 20px;background:var(--shop-bg,var(--bg,#fff));transition:box-shadow .15s}.shop-ocard:hover{box-shadow:0 6px 22px rgba(0,0,0,.07)}
.shop-ocard>header{display:flex;justify-content:space-between;align-items:flex-start;gap:12px;margin-bottom:12px}.shop-ocard>header>div{display:flex;flex-direction:column}.shop-ocard .num{font-weight:700;font-size:1.05em;text-decoration:none}
.shop-prog{display:flex;gap:6px;margin:0 0 16px;padding:0;list-style:none}.shop-prog li{flex:1;display:flex;flex-direction:column;gap:5px;font-size:.78em;opacity:.55}
.shop-prog li i{display:block;height:5px;border-radius:99px;background:var(--shop-line,var(--line,rgba(0,0,0,.14)))}.shop-prog li.on{opacity:1}.shop-prog li.on i{background:var(--shop-accent,var(--accent,#1a1a1a))}
.shop-ocard .body{display:grid;grid-template-columns:auto minmax(0,1fr) auto;gap:16px;align-items:center}.shop-ocard .thumbs{display:flex;gap:6px}
.shop-ocard .th{position:relative;display:flex;align-items:center;justify-content:center;width:56px;height:56px;border-radius:10px;background:var(--shop-line,var(--line,rgba(0,0,0,.14))) center/cover no-repeat;color:inherit;font-weight:600;text-decoration:none}
.shop-ocard .th b{position:absolute;top:-6px;right:-6px;min-width:19px;height:19px;padding:0 5px;box-sizing:border-box;border-radius:99px;background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff);font-size:.7em;line-height:19px;text-align:center}
.shop-ocard .th.more{font-size:.9em;background:color-mix(in srgb,var(--shop-accent,var(--accent,#1a1a1a)) 10%,transparent)}.shop-ocard .what .t{font-weight:600}.shop-ocard .sum{font-weight:700;font-size:1.1em;white-space:nowrap}
.shop-ocard footer{display:flex;flex-wrap:wrap;gap:8px;margin-top:16px;padding-top:14px;border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)))}
.shop-ocard footer .shop-btn{display:inline-flex;align-items:center;gap:8px;padding:8px 16px;font-size:.92em}.shop-ocard footer .ico{width:18px;height:18px}
.shop-accgrid{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));gap:16px;margin:28px 0 0}.shop-accgrid .shop-card-box{margin:0}.shop-accgrid .shop-card-box>a{display:inline-block;margin-top:12px;font-size:.92em}
.shop-card-box h2 .ico{width:20px;height:20px;vertical-align:-4px;margin-right:8px;color:var(--shop-accent,var(--accent,#1a1a1a))}.shop-track .num{margin:2px 0 14px;font-size:1.1em;word-break:break-all}
.shop-accempty{text-align:center;padding:44px 16px;border:1px dashed var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:16px;margin:0 0 20px}.shop-accempty .ico{width:64px;height:64px;opacity:.35}.shop-accempty h2{margin:10px 0 6px}
.shop-addrs{display:grid;grid-template-columns:repeat(auto-fill,minmax(250px,1fr));gap:16px;margin:0 0 8px}
.shop-addr{display:flex;flex-direction:column;gap:8px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:14px;padding:16px;background:var(--shop-bg,var(--bg,#fff))}.shop-addr.default{border-color:var(--shop-accent,var(--accent,#1a1a1a));box-shadow:0 0 0 1px var(--shop-accent,var(--accent,#1a1a1a))}
.shop-addr .head{display:flex;flex-wrap:wrap;align-items:center;gap:8px}.shop-addr .shop-actions{margin-top:auto;padding-top:6px}.shop-addr .shop-actions .shop-btn{padding:6px 12px;font-size:.88em}
.shop-accform{margin-top:20px}.shop-accform .shop-form{max-width:560px}.shop-danger{border-color:color-mix(in srgb,#c0392b 40%,transparent)}.shop-danger h2{color:#b3261e}
@media(max-width:860px){.shop-acc{grid-template-columns:minmax(0,1fr);gap:18px}.shop-accside{position:static;padding:12px 14px;display:grid;grid-template-columns:minmax(0,1fr) auto;align-items:center;gap:8px 10px}.shop-accwho{grid-area:1/1;padding-bottom:0;min-width:0}.shop-accout{grid-area:1/2;padding-top:0;border-top:0;display:flex;justify-content:flex-end;margin:-4px 0 0}.shop-accout button{width:auto;padding:6px 4px;font-size:.92em;opacity:.8}.shop-accnav{grid-area:2/1/3/3;display:flex;flex-direction:row;gap:6px;overflow-x:auto;scrollbar-width:none;margin:0 -2px;padding:2px}.shop-accnav::-webkit-scrollbar{display:none}.shop-accnav a{flex:none;width:auto;white-space:nowrap;padding:8px 12px;font-size:.95em;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:99px}.shop-accnav a.on{border-color:transparent}}
@media(max-width:600px){.shop-accgrid{grid-template-columns:minmax(0,1fr)}.shop-stats{gap:8px}.shop-stats>div{padding:12px;min-width:0}.shop-stats .n{font-size:1.1em}.shop-stats .l{font-size:.78em}.shop-ocard .body{grid-template-columns:minmax(0,1fr) auto}.shop-ocard .thumbs{grid-column:1/-1}.shop-ocard{padding:14px}.shop-ocard>header{flex-wrap:wrap}.shop-ocard .num{white-space:nowrap}.shop-ocard footer .shop-btn{flex:1 1 calc(50% - 8px);justify-content:center;text-align:center}}
.shop-fpanel{position:sticky;top:16px;min-width:0}.shop-fpanel>summary{display:none;list-style:none;cursor:pointer}.shop-fpanel>summary::-webkit-details-marker{display:none}
.shop-fpanel>:last-child{border-bottom:0}.shop-fpanel h3{margin:0 0 10px;font-size:1em;font-weight:600;font-family:inherit;letter-spacing:0;text-transform:none}
@media(max-width:900px){.shop-fpanel{position:static;margin-bottom:14px}.shop-fpanel>summary{display:inline-flex;align-items:center;padding:8px 16px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:99px;font-weight:600}
.shop-fpanel[open]>summary{background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff);border-color:var(--shop-accent,var(--accent,#1a1a1a));margin-bottom:12px}}
.shop-slot{margin:0 0 16px}.shop-slot:last-child{margin-bottom:0}
.shop-nomatch{text-align:center;padding:52px 16px;border:1px dashed var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:14px}.shop-nomatch p{margin:0 0 16px;font-size:1.1em}
@media(max-width:900px){.shop-layout{display:flex;flex-direction:column;align-items:stretch;gap:14px}.shop-main{display:contents}.shop-main>*{order:3}.shop-main>.shop-toolbar{order:1;margin:0}.shop-side{order:2;display:none;position:static;padding:6px 18px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:12px}.shop-ftoggle:checked ~ .shop-side{display:flex}
.shop-ftbtn{display:inline-flex;align-items:center;gap:8px;padding:8px 16px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:99px;cursor:pointer;font-weight:600}.shop-ftoggle:checked ~ .shop-main .shop-ftbtn{background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff);border-color:var(--shop-accent,var(--accent,#1a1a1a))}
.shop-layout.no-side .shop-ftbtn{display:none}.shop-toolbar{flex-wrap:wrap}.shop-count{order:1;margin:0}.shop-sort{order:2;margin-left:auto}}
@media(max-width:520px){.shop-sort label span{display:none}.shop-grid .shop-card .body>p.shop-muted{display:none}}
.shop-attrh{font-size:1.05em;margin:18px 0 6px}.shop-attrs{width:100%;border-collapse:collapse}.shop-attrs th{width:40%;font-weight:500;opacity:.7;padding:7px 8px 7px 0}.shop-attrs td{padding:7px 0}
.shop-ordhead{display:flex;align-items:center;gap:14px;flex-wrap:wrap;margin-bottom:6px}.shop-ordhead h1{margin:0}
.shop-sum>div>span:last-child{white-space:nowrap}@media(max-width:480px){.shop-steps li{font-size:.78em;overflow-wrap:anywhere}.shop-steps li small{font-size:.8em}}
.shop-steps{display:flex;margin:26px 0 30px;padding:0;list-style:none}.shop-steps li{flex:1;text-align:center;position:relative;font-size:.92em;opacity:.55}
.shop-steps li small{display:block;font-size:.82em;opacity:.8;margin-top:2px}
.shop-steps li::before{content:"";display:block;width:26px;height:26px;border-radius:50%;border:2px solid var(--shop-line,var(--line,rgba(0,0,0,.25)));margin:0 auto 8px;background:var(--shop-bg,var(--bg,#fff));position:relative;z-index:1;box-sizing:border-box;line-height:22px;font-size:14px;color:var(--shop-on-accent,#fff)}
.shop-steps li::after{content:"";position:absolute;top:12px;left:calc(50% + 15px);right:calc(-50% + 15px);height:2px;background:var(--shop-line,var(--line,rgba(0,0,0,.2)))}.shop-steps li:last-child::after{display:none}
.shop-steps li.done{opacity:1}.shop-steps li.done::before{content:"\2713";background:var(--shop-accent,var(--accent,#1a1a1a));border-color:var(--shop-accent,var(--accent,#1a1a1a))}.shop-steps li.done::after{background:var(--shop-accent,var(--accent,#1a1a1a))}
.shop-steps li.now{font-weight:600}.shop-steps li.now::before{box-shadow:0 0 0 5px color-mix(in srgb,var(--shop-accent,var(--accent,#1a1a1a)) 18%,transparent)}.shop-steps li.now::after{background:var(--shop-line,var(--line,rgba(0,0,0,.2)))}
.shop-paybox{margin-bottom:24px}
.shop-orderpage{display:grid;grid-template-columns:minmax(0,1fr) 340px;gap:28px;align-items:start}@media(max-width:860px){.shop-orderpage{grid-template-columns:1fr}}
.shop-order-main,.shop-order-side{display:flex;flex-direction:column;gap:20px;min-width:0}
.shop-card-box{border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:12px;padding:18px 20px}.shop-card-box h2{margin:0 0 12px;font-size:1.05em}.shop-card-box .shop-sum{max-width:none;margin:0}
.shop-oline{display:grid;grid-template-columns:64px minmax(0,1fr) auto;gap:6px 16px;align-items:center;padding:12px 0;border-bottom:1px solid var(--shop-line,var(--line,rgba(0,0,0,.1)))}.shop-oline:last-child{border-bottom:0;padding-bottom:0}
.shop-oline .img{display:block;width:64px;height:64px;border-radius:8px;background:var(--shop-line,var(--line,rgba(0,0,0,.08))) center/cover no-repeat}.shop-oline .t{font-weight:600}.shop-oline .p{font-weight:700;white-space:nowrap}
.shop-catintro{margin:-6px 0 18px}.shop-catgrid{display:grid;grid-template-columns:repeat(auto-fill,minmax(260px,1fr));gap:24px;margin:0 0 36px}
.shop-catcard{display:flex;flex-direction:column;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:14px;overflow:hidden;background:var(--shop-bg,var(--bg,#fff));transition:box-shadow .18s,transform .18s}
.shop-catcard:hover{box-shadow:0 12px 30px rgba(0,0,0,.13);transform:translateY(-2px)}
.shop-catcard .img{display:block;aspect-ratio:16/10;background:var(--shop-line,var(--line,rgba(0,0,0,.08))) center/cover no-repeat;text-decoration:none}
.shop-catcard .img.empty{display:flex;align-items:center;justify-content:center;background:linear-gradient(135deg,color-mix(in srgb,var(--shop-accent,var(--accent,#1a1a1a)) 16%,transparent),color-mix(in srgb,var(--shop-accent,var(--accent,#1a1a1a)) 4%,transparent));color:var(--shop-accent,var(--accent,#1a1a1a))}
.shop-catcard .img.empty span{font-size:3.4em;font-weight:700;opacity:.45}
.shop-catcard .body{padding:16px 18px 20px;display:flex;flex-direction:column;gap:6px;flex:1}.shop-catcard h3{margin:0;font-size:1.2em}.shop-catcard h3 a{color:inherit;text-decoration:none}.shop-catcard h3 a:hover{text-decoration:underline}
.shop-catcard .count{font-size:.85em;opacity:.65}.shop-catcard .desc{margin:2px 0 0;font-size:.92em;opacity:.8;display:-webkit-box;-webkit-line-clamp:2;-webkit-box-orient:vertical;overflow:hidden}
.shop-catcard .subs{display:flex;flex-wrap:wrap;gap:6px;margin-top:auto;padding-top:10px}.shop-catcard .subs a{padding:3px 11px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.2)));border-radius:99px;font-size:.82em;text-decoration:none;color:inherit}
.shop-catcard .subs a:hover{background:var(--shop-accent,var(--accent,#1a1a1a));color:var(--shop-on-accent,#fff);border-color:transparent}
.shop-qty{padding:8px 10px;border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.25)));border-radius:6px;font:inherit;background:transparent;color:inherit}
.shop-tagcloud a{font-size:1em;padding:6px 16px}
.shop-cartpage{display:grid;grid-template-columns:minmax(0,1fr) 340px;gap:36px;align-items:start}@media(max-width:860px){.shop-cartpage{grid-template-columns:1fr;gap:24px}}
.shop-cartlines{border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)))}
.shop-line{display:grid;grid-template-columns:96px minmax(0,1fr) auto;gap:6px 18px;padding:18px 0;border-bottom:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)))}
.shop-line .img{display:block;width:96px;height:96px;border-radius:8px;background:var(--shop-line,var(--line,rgba(0,0,0,.08))) center/cover no-repeat}
.shop-line .title{font-weight:600;text-decoration:none;color:inherit}.shop-line .title:hover{text-decoration:underline}.shop-line .lineprice{font-weight:700;white-space:nowrap;text-align:right}
.shop-line .controls{display:flex;gap:18px;align-items:center;flex-wrap:wrap;margin-top:10px}.shop-qtylabel{display:inline-flex;gap:8px;align-items:center}
.shop-linkbtn{background:none;border:0;padding:0;font:inherit;font-size:.9em;color:inherit;text-decoration:underline;opacity:.75;cursor:pointer}.shop-linkbtn:hover{opacity:1}@media(pointer:coarse){.shop-linkbtn{padding:10px 6px}}
.shop-cartupdate{display:flex;gap:16px;align-items:center;flex-wrap:wrap;margin:18px 0 0}
.shop-cartsum{border:1px solid var(--shop-line,var(--line,rgba(0,0,0,.14)));border-radius:12px;padding:20px;position:sticky;top:20px}@media(max-width:860px){.shop-cartsum{position:static}}
.shop-cartsum h2{margin:0 0 10px;font-size:1.15em}.shop-cartsum .shop-sum{max-width:none;margin:0}
.shop-btn.big,.shop a.shop-btn.big{display:block;box-sizing:border-box;width:100%;padding:14px 20px;text-align:center;font-weight:600;font-size:1.05em}.shop-cartsum .shop-btn.big{margin-top:18px}
.shop-cartsum .shop-coupon{margin-top:16px;padding-top:16px;border-top:1px solid var(--shop-line,var(--line,rgba(0,0,0,.12)))}.shop-cartsum .shop-coupon input[type=text]{flex:1 1 120px;min-width:0}
.shop-cart-empty{text-align:center;max-width:520px;margin:28px auto 40px}.shop-cart-empty .icon svg{width:84px;height:84px;opacity:.35}.shop-cart-empty h2{margin:10px 0 6px}
.shop-cart-empty .shop-btn.big{display:inline-block;width:auto;min-width:240px}.shop-cart-empty .shop-cats{justify-content:center;margin:22px 0 0}
.shop-cartpicks{margin:8px 0 16px;font-size:1.2em}
@media(max-width:560px){.shop-line{grid-template-columns:72px minmax(0,1fr);}.shop-line .img{width:72px;height:72px}.shop-line .lineprice{grid-column:2;text-align:left}}
""";

    /// <summary>
    /// Builds the bar placed at the top of every wrapped page. It holds a link to the shop, a link
    /// to the cart with its item count, a flexible spacer, and then either the account link or a
    /// sign-in link. The cart is read on each call, so the count matches the state at render time.
    /// BaseCss hides this bar whenever the body element's data-els attribute contains shop.cart.
    /// The markup is emitted regardless, and hiding it is left to CSS.
    /// </summary>
    public static async Task<string> NavAsync(IPluginContext ctx)
    {
        // Resolved before the cart lookup because ShopCart.LinesAsync takes this store as its
        // second argument next to the context.
        var store = ShopStore.Public(ctx);
        // count is the sum of Qty over all lines, not the number of lines. A cart with one line of
        // 2 and one line of 3 gives 5. An empty cart sums to 0, and no count is shown.
        // Enumerable.Sum over int values is checked, so a total above int.MaxValue throws
        // OverflowException instead of wrapping to a negative number.
        var lines = await ShopCart.LinesAsync(ctx, store); int count = lines.Sum(l => l.Qty);
        // The builder starts with the opening nav element. Each Append below adds one complete
        // link or span, so the markup is balanced once the closing element is appended before
        // returning.
        var sb = new StringBuilder("<nav class=\"shop-nav\">");
        // Link targets are fixed paths. The labels come from ctx.T with fixed keys and go through
        // E, so any markup characters in a label are shown literally rather than parsed.
        sb.Append($"<a href=\"/shop\">{E(ctx.T("shop.nav.shop"))}</a>");
        // The count suffix is added only when count is above zero, and it is formatted with the
        // invariant culture. Example: a label Cart with count 5 gives Cart (5), while count 0
        // gives just Cart. Only the label is encoded. The suffix contains nothing but a space,
        // parentheses and digits.
        sb.Append($"<a href=\"/shop/cart\">{E(ctx.T("shop.nav.cart"))}{(count > 0 ? " (" + count.ToString(CultureInfo.InvariantCulture) + ")" : "")}</a>");
        // In BaseCss the nav is a wrapping flex row and this span has flex:1. It takes up the free
        // width and pushes the account or sign-in link to the right edge. Without it, all links
        // would sit together on the left.
        sb.Append("<span class=\"spacer\"></span>");
        // A non-null Member selects the account link at /konto. Otherwise the sign-in link carries
        // returnUrl=%2Fkonto, the percent-encoded form of /konto. The slash then travels through
        // the query string unambiguously, and the parameter points back at the account page.
        if (ctx.Member is not null)
            sb.Append($"<a href=\"/konto\">{E(ctx.T("shop.nav.account"))}</a>");
        else
            sb.Append($"<a href=\"/anmelden?returnUrl=%2Fkonto\">{E(ctx.T("shop.nav.signin"))}</a>");
        // Closes the element opened in the StringBuilder constructor. The result is one line of
        // HTML with nothing outside the nav element.
        sb.Append("</nav>");
        return sb.ToString();
    }

    /// <summary>
    /// Turns a rendered body into a complete plugin page. The steps run in a fixed order. First the
    /// style block is built. Then the body is optionally wrapped together with the navigation. Next
    /// the meta list is assembled from the noIndex flag and the caller's pairs. Finally the
    /// PluginResult is created and gets the requested status. title and description are passed on
    /// unchanged, and the body is inserted as given without encoding.
    /// </summary>
    public static async Task<PluginResult> PageAsync(
        IPluginContext ctx, ShopConfig cfg, string title, string body,
        string? description = null, int status = 200, bool noIndex = false,
        bool blocks = false,
        IReadOnlyList<KeyValuePair<string, string>>? meta = null)
    {
        // The whole stylesheet is inlined into every page. The store's custom CSS comes after
        // BaseCss, so its rules override the built-in ones at equal specificity. Wherever the
        // custom text contains a less-than sign, slash and the word style, in any letter case, a
        // backslash is inserted before the slash. The HTML parser then never sees the style
        // element end early, and the rest of the custom text stays inside it as CSS.
        var css = "<style>" + BaseCss + cfg.CustomCss.Replace("</style", "<\\/style", StringComparison.OrdinalIgnoreCase) + "</style>";
        // With blocks set, the body follows the style element directly, with no .shop container
        // and no navigation. The global stylesheet still applies. Otherwise the body is wrapped in
        // a div with class shop, which is what scoped rules such as .shop h1 and .shop table
        // select, and the NavAsync output comes first inside it. NavAsync, and with it the cart
        // lookup, runs only in the wrapped case.
        var html = blocks
            ? css + body
            : css + "<div class=\"shop\">" + await NavAsync(ctx) + body + "</div>";
        // Gathers meta entries in output order in a fresh list on every call, so a list passed in
        // as meta is only read, never changed.
        var shopMeta = new List<KeyValuePair<string, string>>();
        // noIndex puts robots with value noindex first, ahead of all caller entries. If meta also
        // contains a robots pair, both entries are kept, because no merging or deduplication
        // happens here.
        if (noIndex) shopMeta.Add(new KeyValuePair<string, string>("robots", "noindex"));
        // Caller pairs are appended in their given order after the robots entry. A null meta adds
        // nothing, and so does an empty one.
        if (meta is not null) shopMeta.AddRange(meta);
        // When neither noIndex nor meta contributed anything, null is passed instead of an empty
        // list, so PluginResult.Page receives the same argument as for a page without meta.
        // Example: noIndex false with meta null gives null, while noIndex true with one caller
        // pair gives a list of two, robots first.
        var result = PluginResult.Page(html, title, description,
            shopMeta.Count > 0 ? shopMeta : null);
        // For the common status 200, the page result is returned as built. Any other value, such
        // as 404 or 500, is applied through WithStatus. No range check happens here, so whatever
        // integer the caller passes is handed on unchanged.
        return status == 200 ? result : result.WithStatus(status);
    }

    /// <summary>
    /// Message box. The text is encoded with E, while kind is written into the class attribute as
    /// given. BaseCss styles info, ok and error, each with its own background, text and border
    /// colour. Any other kind keeps only the base padding, rounded corners and a border in the
    /// current text colour. Example: Alert("Saved", "ok") gives a green box reading Saved.
    /// </summary>
    public static string Alert(string text, string kind = "info") =>
        $"<div class=\"shop-alert {kind}\">{E(text)}</div>";

    /// <summary>
    /// Renders a single-choice select, marking the option whose value equals current. Options are
    /// written in the order the sequence yields them, and the sequence is enumerated exactly once,
    /// so a deferred query such as CountryOptions works as input. An empty sequence produces a
    /// select with no options.
    /// </summary>
    public static string Select(string name, string current, IEnumerable<(string Value, string Label)> options, string? cls = null)
    {
        // name is encoded. The class attribute is written only when cls is non-null, so null
        // leaves it out, while an empty string still writes an empty class attribute. cls itself
        // is inserted as given.
        var sb = new StringBuilder($"<select name=\"{E(name)}\"{(cls is null ? "" : " class=\"" + cls + "\"")}>");
        // Matching uses ordinal, case-sensitive equality, so with current set to DE an option
        // valued de is not selected. If no value matches, no option has selected and the browser
        // shows the first one. Several equal values each receive the attribute. Value and label
        // are encoded separately, so what is submitted can differ from what the visitor reads.
        foreach (var o in options)
            sb.Append($"<option value=\"{E(o.Value)}\"{(o.Value == current ? " selected" : "")}>{E(o.Label)}</option>");
        // Append returns the same builder, so the closing element and ToString chain in one
        // expression.
        return sb.Append("</select>").ToString();
    }

    /// <summary>
    /// Projects Countries.All into value and label pairs for Select. The value is the country code.
    /// The label is the German name when locale is exactly de, and the English one for anything else. The check is
    /// ordinal and exact, so de-DE, DE or an empty locale all get the English labels. The order is
    /// that of Countries.All. The projection is deferred and runs again each time the sequence is
    /// enumerated.
    /// </summary>
    public static IEnumerable<(string, string)> CountryOptions(string locale) =>
        Countries.All.Select(c => (c.iso, locale == "de" ? c.de : c.en));

    /// <summary>
    /// Shows an order status as a coloured pill. The status decides the CSS class and so the
    /// colour. The text is what ctx.T returns for the key shop.status followed by a dot and the raw
    /// status, encoded with E.
    /// </summary>
    public static string StatusBadge(IPluginContext ctx, string status)
    {
        // Only three classes can result. paid, shipped and completed map to ok (green).
        // awaiting_payment maps to warn (amber). Every other string maps to bad (red), including
        // an empty one or an unexpected value such as refunded. Matching is exact and
        // case-sensitive, so Paid also ends up as bad. Example: status shipped gives a green badge
        // whose text comes from the key shop.status.shipped.
        var cls = status switch { "paid" or "shipped" or "completed" => "ok", "awaiting_payment" => "warn", _ => "bad" };
        return $"<span class=\"shop-badge {cls}\">{E(ctx.T("shop.status." + status))}</span>";
    }
}
