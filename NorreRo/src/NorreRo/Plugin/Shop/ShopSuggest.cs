/*
 * Search suggestions for the shop: SuggestAsync answers the dropdown request with up to six
 * matching products, up to three categories and, only when both lists are empty, a spelling
 * correction built by DidYouMean from the catalog vocabulary. Words splits both the query and the
 * catalog texts into words, and Distance scores each unknown query word against every vocabulary
 * word. The embedded script attaches to shop search fields, waits 180 ms after typing, and asks
 * the suggest endpoint under the form's language prefix. It drops answers that arrive after a
 * newer request or after the input has changed.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Shop;

/// <summary>Autocomplete-Dropdown und «Meinten Sie»-Vorschlag im Suchfeld.</summary>
internal static class ShopSuggest {
    /// <summary>
    /// Queries are trimmed and then cut to this many characters before any lookup, so the echoed
    /// "q" may be shorter than what was typed.
    /// </summary>
    public const int MaxQuery = 60;
    public const int MaxProducts = 6;
    public const int MaxCategories = 3;

    // ── Fehlertoleranz: Ein Wort ab vier Zeichen, das im Katalog fehlt, wird durch das
    //    ähnlichste Katalogwort ersetzt, wenn die Distanz höchstens ein Viertel der
    //    Wortlänge beträgt (mindestens eins). ──

    /// <summary>Bearbeitungsdistanz, Transposition zählt als ein Schritt (Hadn → Hand).</summary>
    public static int Distance(string a, string b) {
        // Both words are lowercased first, so case differences cost nothing; d[i, j] holds the
        // cost of turning the first i characters of a into the first j characters of b.
        a = a.ToLowerInvariant(); b = b.ToLowerInvariant();
        var d = new int[a.Length + 1, b.Length + 1];
        // Row and column zero: turning a prefix into the empty string costs one deletion per
        // character, and the reverse costs one insertion per character.
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++) {
                var c = a[i - 1] == b[j - 1] ? 0 : 1;
                // Takes the cheapest of deletion, insertion or substitution, and substitution is
                // free when the two characters match.
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + c);
                // Swapping two neighbours counts as one step: for Hadn against Hand at i = j = 4,
                // n equals b[2] and d equals b[3], so d[4,4] = d[2,2] + 1 = 1 instead of 2.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
            }
        return d[a.Length, b.Length];
    }

    /// <summary>Wörter aus Titeln, Tags und Kategorien, mindestens drei Zeichen, ohne Dopplung.</summary>
    public static List<string> Words(IEnumerable<string?> texts) {
        // seen holds the lowercased forms, so Hand and hand count once, while the list keeps the
        // spelling met first.
        var seen = new HashSet<string>();
        var words = new List<string>();
        void Flush(StringBuilder w) {
            // Words shorter than three characters are dropped, and the builder is cleared in
            // either case so the next word starts empty.
            if (w.Length >= 3 && seen.Add(w.ToString().ToLowerInvariant())) words.Add(w.ToString());
            w.Clear();
        }
        foreach (var text in texts) {
            var w = new StringBuilder();
            // Any character that is not a letter or digit ends the current word, so "T-Shirt"
            // yields only "Shirt" because "T" is too short; null texts count as empty.
            foreach (var ch in text ?? "") { if (char.IsLetterOrDigit(ch)) w.Append(ch); else Flush(w); }
            Flush(w);
        }
        return words;
    }

    /// <summary>«Meinten Sie»: jedes unbekannte Wort durch das ähnlichste ersetzen; <c>null</c>,
    /// wenn nichts zu korrigieren ist.</summary>
    public static string? DidYouMean(string query, IReadOnlyList<string> vocabulary) {
        // The query goes through the same tokenizer, so punctuation, words under three characters
        // and repeated words disappear from the corrected text.
        var q = Words(new[] { query ?? "" });
        if (q.Count == 0 || vocabulary.Count == 0) return null;
        // Known words are looked up without regard to case, while the candidate loop still walks
        // the original list.
        var known = new HashSet<string>(vocabulary.Select(v => v.ToLowerInvariant()));
        var changed = false;
        var output = new List<string>();
        foreach (var raw in q) {
            // Known words and words of three characters stay as typed.
            if (known.Contains(raw.ToLowerInvariant()) || raw.Length < 4) { output.Add(raw); continue; }
            // The allowed distance is a quarter of the length, at least one: 4 to 7 characters
            // allow 1 and 8 to 11 allow 2, so "Tastatru" (8) may differ from its match by 2.
            var limit = Math.Max(1, raw.Length / 4);
            string? best = null;
            var score = int.MaxValue;
            foreach (var candidate in vocabulary) {
                // A candidate whose length differs by more than the limit cannot fall within it,
                // so Distance is not computed for it.
                if (Math.Abs(candidate.Length - raw.Length) > limit) continue;
                var d = Distance(raw, candidate);
                // On equal distance the ordinally smaller word wins, so the result does not depend
                // on the order of the vocabulary.
                if (d < score || d == score && best is not null && string.CompareOrdinal(candidate, best) < 0) { best = candidate; score = d; }
            }
            // The best candidate is used only if it lies within the limit; otherwise the word
            // stays unchanged.
            if (best is not null && score <= limit) { output.Add(best); changed = true; }
            else output.Add(raw);
        }
        // Words are rejoined with single spaces; null means no word was replaced, so no hint is
        // shown.
        return changed ? string.Join(' ', output) : null;
    }

    /// <summary>Katalog-Wörter für die Korrektur.</summary>
    public static async Task<List<string>> VocabularyAsync(ShopStore store, CancellationToken ct) {
        // Only the product list of the tuple is used; each product's title and tags string join
        // the category names in the vocabulary.
        var products = (await store.ProductsAsync(true, ct)).Item1;
        var categories = await store.CategoriesAsync(ct);
        return Words(products.SelectMany(p => new[] { p.Title, p.Tags }).Concat(categories.Select(c => c.Name)));
    }

    /// <summary>Vorschläge als JSON. Preise nur aus aktiven Varianten;
    /// Kategorien erscheinen nur, wenn sie sichtbare Artikel enthalten.</summary>
    public static async Task<PluginResult> SuggestAsync(IPluginContext ctx, CancellationToken ct) {
        var cfg = ShopConfig.From(ctx.Settings);
        // Trimming happens before the cut, so leading spaces do not eat into the 60-character
        // limit.
        var q = ctx.Request.Q("q").Trim(); if (q.Length > MaxQuery) q = q[..MaxQuery];
        // All four keys are present even in an empty answer, because the script reads
        // products.length and categories.length without checking them.
        var answer = new JsonObject { ["q"] = q, ["products"] = new JsonArray(), ["categories"] = new JsonArray(), ["didYouMean"] = null };
        // Below two characters, or with search turned off in the settings, the empty answer
        // returns without touching the store.
        if (q.Length < 2 || !cfg.ShowSearch) return Json(answer);
        var store = ShopStore.Public(ctx);

        // Search settings from the config decide which fields are matched, and Take caps the
        // result at MaxProducts.
        var (found, _) = await store.FindProductsAsync(new ProductQuery { Search = q, SearchIn = cfg.SearchIn, SearchFields = cfg.SearchFields, Sort = "", Take = MaxProducts }, ct);
        // Variants of all found products load in one call; inactive ones are dropped before
        // grouping, and a product with no active variant gets an empty list for its price text.
        var prices = (await store.VariantsOfAsync(found.Select(p => p.Id), ct))
            .Where(v => v.Active).GroupBy(v => v.ProductId).ToDictionary(g => g.Key, g => g.ToList());
        var products = (JsonArray)answer["products"]!;
        foreach (var p in found)
            products.Add(new JsonObject {
                ["title"] = p.Title, ["url"] = ShopUrls.Product(p.Slug), ["image"] = ShopImages.Url(ctx, p.Image, 320),
                ["price"] = ShopPublic.PriceText(ctx, cfg, p, prices.TryGetValue(p.Id, out var v) ? v : new List<Variant>())
            });

        var categories = (JsonArray)answer["categories"]!;
        // Category names are matched by substring, ignoring case under the current culture.
        var named = (await store.CategoriesAsync(ct)).Where(c => c.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        if (named.Count > 0) {
            var (counts, _) = await store.FacetsAsync(ct);
            // A category is offered only if its slug has an entry in the facet counts, and the
            // MaxCategories cap applies after that filter.
            foreach (var c in named.Where(c => counts.ContainsKey(c.Slug)).Take(MaxCategories))
                categories.Add(new JsonObject { ["name"] = c.Name, ["url"] = ShopUrls.Category(c.Slug) });
        }

        // The correction loads the whole catalog vocabulary, so it is computed only when the
        // search found nothing.
        if (products.Count == 0 && categories.Count == 0) {
            var fix = DidYouMean(q, await VocabularyAsync(store, ct));
            if (fix is not null) answer["didYouMean"] = fix;
        }
        return Json(answer);
    }

    /// <summary>
    /// Answers depend on the query and the settings, so they are marked private and kept out of
    /// caches.
    /// </summary>
    private static PluginResult Json(JsonObject o) => PluginResult.Json(o).WithHeader("Cache-Control", "private, no-store");

    /// <summary>Das Skript samt übersetztem «Meinten Sie»-Text.</summary>
    public static string ScriptFor(IPluginContext ctx) => Script + $"<script>window.__shopSuggestFix=" + JsonSerializer.Serialize(ctx.T("shop.sg.didYouMean")) + ";</script>";

    /// <summary>Progressiv: ohne JavaScript bleibt das Suchfeld ganz normal.
    /// Pfadbasiert, damit nur Suchformulare des Shops den Vorschlag bekommen.</summary>
    public const string Script = """
        <script>(function(){if(window.__shopSuggest)return;window.__shopSuggest=1;
        function path(f){try{return new URL(f.action,location.href).pathname}catch(e){return ''}}
        function shop(p){return /^(\/[a-z]{2})?\/shop(\/categories\/[^\/]+)?$/.test(p)}
        function pre(f){var m=/^\/[a-z]{2}(?=\/shop)/.exec(path(f));return m?m[0]:''}
        function attach(input){if(input.__sg||!input.form||!shop(path(input.form)))return;input.__sg=1;
         var box=null,items=[],cur=-1,timer=0,seq=0;
         input.setAttribute('autocomplete','off');input.setAttribute('role','combobox');input.setAttribute('aria-expanded','false');
         var host=input.closest('.shop-find,.shop-searchbar,.mat-search')||input.parentNode;
         function close(){if(box){box.remove();box=null}items=[];cur=-1;input.setAttribute('aria-expanded','false')}
         var raf=0;
         function place(){raf=0;if(!box)return;
          var r=host.getBoundingClientRect();
          if(r.bottom<0||r.top>innerHeight){close();return}
          var w=Math.max(r.width,280),l=Math.min(r.left,innerWidth-Math.min(w,innerWidth-8)-4);
          box.style.left=Math.max(4,l)+'px';box.style.top=(r.bottom+4)+'px';box.style.minWidth=Math.min(w,innerWidth-8)+'px';box.style.maxHeight=Math.max(160,innerHeight-r.bottom-16)+'px'}
         function later(){if(box&&!raf)raf=requestAnimationFrame(place)}
         function mk(tag,cls,txt){var e=document.createElement(tag);if(cls)e.className=cls;if(txt!=null)e.textContent=txt;return e}
         function link(href,main,sub,img){var a=mk('a','shop-sg-item');a.href=href;a.setAttribute('role','option');
          if(img){var i=mk('img');i.src=img;i.alt='';i.loading='lazy';a.appendChild(i)}else if(sub){a.appendChild(mk('span','ph'))}
          var s=mk('span','t');s.appendChild(mk('span','n',main));if(sub)s.appendChild(mk('span','p',sub));a.appendChild(s);return a}
         function draw(d){close();
          if(!d||(!d.products.length&&!d.categories.length&&!d.didYouMean))return;
          box=mk('div','shop-suggest');box.setAttribute('role','listbox');
          d.products.forEach(function(p){box.appendChild(link(p.url,p.title,p.price,p.image))});
          d.categories.forEach(function(c){box.appendChild(link(c.url,c.name,null,null))});
          if(d.didYouMean){var u=new URL(input.form.action,location.href);u.searchParams.set('q',d.didYouMean);
           var a=mk('a','shop-sg-item shop-sg-fix');a.href=u.pathname+u.search;a.appendChild(mk('span','n',d.didYouMean));
           a.insertBefore(mk('span','p',(window.__shopSuggestFix||'Meinten Sie')+' '),a.firstChild);box.appendChild(a)}
          place();box.addEventListener('mousedown',function(e){e.preventDefault()});
          document.body.appendChild(box);items=[].slice.call(box.querySelectorAll('a'));input.setAttribute('aria-expanded','true')}
         function mark(i){items.forEach(function(x){x.classList.remove('on')});cur=i;if(i>=0&&items[i]){items[i].classList.add('on');items[i].scrollIntoView({block:'nearest'})}}
         function ask(){var q=input.value.trim();if(q.length<2){close();return}var n=++seq;
          fetch(pre(input.form)+'/shop/suggest?q='+encodeURIComponent(q),{credentials:'same-origin'})
           .then(function(r){return r.ok?r.json():null})
           .then(function(d){if(n===seq&&input.value.trim()===q)draw(d)}).catch(function(){})}
         input.addEventListener('input',function(){clearTimeout(timer);timer=setTimeout(ask,180)});
         input.addEventListener('keydown',function(e){if(!box)return;
          if(e.key==='ArrowDown'){e.preventDefault();mark((cur+1)%items.length)}
          else if(e.key==='ArrowUp'){e.preventDefault();mark((cur-1+items.length)%items.length)}
          else if(e.key==='Escape'){close()}
          else if(e.key==='Enter'&&cur>=0){e.preventDefault();location.href=items[cur].href}});
         document.addEventListener('click',function(e){if(box&&!host.contains(e.target)&&!box.contains(e.target))close()});
         window.addEventListener('resize',later);window.addEventListener('scroll',later,{passive:true,capture:true});
         input.addEventListener('blur',function(){setTimeout(function(){if(!host.contains(document.activeElement))close()},150)})}
        function scan(){[].slice.call(document.querySelectorAll('form input[name=q]')).forEach(attach)}
        if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',scan);else scan()})();</script>
        """;
}
