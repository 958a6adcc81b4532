/*
 * Serves the staff pages for discount coupons. CouponsAsync first handles a delete post, then
 * builds the list table with a status badge and a status filter. CouponAsync loads a stored coupon
 * or starts a new one. On save it passes the form through Read, fills an empty code with
 * RandomCode, and either redirects or shows the form again with the error. StateOf reads the
 * current UTC time on every call, so a coupon's status can change between page loads without any
 * stored change. Dates are stored in UTC and converted to and from the server's local time by
 * Read, AtDate and AtLocal.
 */
using System.Globalization;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// الكوبونات: قائمة بالحالة، تعديل بكل القواعد — عدد مرات الاستعمال، مرة للعميل،
/// فترة الصلاحية، حد الأدنى للسلة، القسم، ونسبة / مبلغ ثابت / شحن مجاني.
/// </summary>
internal static class ShopAdminCoupons
{
    private const string Section = "/admin/p/shop";
    /// <summary>
    /// Formats with the invariant culture so ids and counts do not depend on the request thread's
    /// culture, and posted ids still parse with long.TryParse.
    /// </summary>
    private static string Intl(long n) => n.ToString(CultureInfo.InvariantCulture);
    private static string CouponUrl(long id) => $"{Section}/coupons/{id}";

    /// <summary>توليد بسيط؛ الأرقام المتشابهة (1/I/0/O) مستبعدة لتسهيل إدخاله يدويًا.</summary>
    internal static string RandomCode()
    {
        // GetInt32 returns an index from 0 up to but not including 32, so each of the 8 characters
        // is drawn evenly from the pool, giving 32^8 possible codes.
        const string pool = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return new string(Enumerable.Range(0, 8)
            .Select(_ => pool[System.Security.Cryptography.RandomNumberGenerator.GetInt32(pool.Length)]).ToArray());
    }

    /// <summary>
    /// The order of the checks decides which status wins when several apply. Inactive beats
    /// expired, expired beats used up, and used up beats scheduled. For example, an active coupon
    /// with MaxUses 5 and Used 5 that starts tomorrow shows as used up. A MaxUses of 0 means no
    /// cap, so such a coupon is never used up. The returned key is both the badge text and the
    /// filter tag.
    /// </summary>
    private static (string Key, UiTone Tone) StateOf(Coupon c)
    {
        var now = DateTime.UtcNow;
        if (!c.Active) return ("shop.adm.cpInactive", UiTone.Neutral);
        if (c.ExpiresUtc is { } ex && ex < now) return ("shop.adm.cpExpired", UiTone.Neutral);
        if (c.MaxUses > 0 && c.Used >= c.MaxUses) return ("shop.adm.cpUsedUp", UiTone.Warning);
        if (c.StartsUtc is { } st && st > now) return ("shop.adm.cpScheduled", UiTone.Info);
        return ("shop.adm.active", UiTone.Success);
    }

    public static async Task<PluginResult> CouponsAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        // A post with a non-numeric id is not treated as a delete and falls through to rendering
        // the list.
        if (ctx.Request.IsPost && ctx.Request.Action == "delete" && long.TryParse(ctx.Request.F("id"), out var did))
        {
            await store.DeleteCouponAsync(did, ct);
            return PluginResult.Redirect("/admin/p/shop/coupons", ctx.T("shop.adm.cpDeleted"));
        }
        var cfg = ShopConfig.From(ctx.Settings);
        var coupons = await store.CouponsAsync(ct);
        var allCats = await store.CategoriesAsync(ct);
        // Maps each category slug to its display label and assumes slugs are unique, since
        // ToDictionary throws on a duplicate key.
        var cats = allCats.ToDictionary(c => c.Slug, c => ShopCategories.Label(allCats, c));

        // The filter offers "all" plus one option per status that at least one coupon currently
        // has, each with its count, so statuses with no coupons get no option.
        var table = Ui.Table(
            [Ui.Column(ctx.T("shop.adm.cpCode")), Ui.Column(ctx.T("shop.adm.cpWorth")),
             Ui.Column(ctx.T("shop.adm.cpMin"), true) with { Phone = false }, Ui.Column(ctx.T("shop.adm.cpUsed"), true),
             Ui.Column(ctx.T("shop.adm.cpValid")) with { Phone = false }, Ui.Column(ctx.T("shop.adm.status")), Ui.Column("", false, true)],
            coupons.Select(c =>
            {
                // The same status key is set as the row's Tags, which is what the filter options
                // built from StateOf keys match against.
                var (stKey, tone) = StateOf(c);
                // When a coupon's category slug is no longer among the categories, the raw slug is
                // shown instead of a label.
                return Ui.RowFor($"{c.Code} {c.Note}",
                    Ui.Inline(Ui.Text(c.Code) with { Inline = true, Strong = true },
                        c.Category.Length > 0 ? (Ui.Text(cats.TryGetValue(c.Category, out var l) ? l : c.Category) with { Inline = true, Muted = true }) : null!),
                    ShopCoupons.Describe(ctx, c, cfg.Currency),
                    c.MinOrderCents > 0 ? Money.Format(c.MinOrderCents, cfg.Currency) : "—",
                    c.MaxUses > 0 ? $"{c.Used} / {c.MaxUses}" : Intl(c.Used),
                    c.StartsUtc is null && c.ExpiresUtc is null ? "—" : $"{AtLocal(c.StartsUtc)} – {AtLocal(c.ExpiresUtc)}".Trim(' ', '–', ' '),
                    Ui.Badge(ctx.T(stKey), tone),
                    Ui.Inline(
                        Ui.Button(ctx.T("action.edit"), CouponUrl(c.Id), UiButtonKind.Subtle, small: true),
                        Ui.Action(ctx.T("action.delete"), "delete", Intl(c.Id), UiButtonKind.Danger, ctx.T("shop.adm.cpDeleteConfirm", c.Code), "ti-trash"))) with
                { Tags = stKey };
            }),
            ctx.T("action.search"), pageSize: 25, empty: ctx.T("shop.adm.noCoupons")) with
        {
            Filter = Ui.ListFilter(ctx.T("shop.adm.filter"),
                [("", $"{ctx.T("shop.adm.all")} ({coupons.Count})"),
                 .. coupons.GroupBy(c => StateOf(c).Key).Select(g => (g.Key, $"{ctx.T(g.Key)} ({g.Count()})"))]),
            Below = [Ui.Button(ctx.T("shop.adm.newCoupon"), CouponUrl(0), UiButtonKind.Primary)]
        };

        return PluginResult.Page(Ui.Stack(table),
            ctx.T("shop.adm.coupons"));
    }

    public static async Task<PluginResult> CouponAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new ShopStore(ctx.Data);
        var cfg = ShopConfig.From(ctx.Settings);
        // A missing or non-numeric route id becomes 0, which means a new coupon that is not yet
        // stored.
        var id = long.TryParse(ctx.Request.R("id"), out var n) ? n : 0;
        var current = id == 0 ? new Coupon { Kind = "percent", Value = 1000 } : await store.CouponAsync(id, ct);
        // Null can only come from the lookup of an existing id, so an unknown id sends the user
        // back to the list with an error.
        if (current is null) return PluginResult.Redirect("/admin/p/shop/coupons", ctx.T("shop.adm.notFound"), error: true);

        string? error = null;
        if (ctx.Request.IsPost && ctx.Request.Action == "save")
        {
            // Read returns the coupon with the submitted values even when it reports an error, so
            // the form shows again with what was typed rather than the stored values.
            current = Read(ctx, ctx.Request, current, out error);
            if (error is null)
            {
                // The random code is assigned only after validation passes. A false result from
                // SaveCouponAsync is reported as the code already being taken.
                if (current.Code.Length == 0) current = current with { Code = RandomCode() };
                var (ok, savedId) = await store.SaveCouponAsync(current, ct);
                if (ok) return PluginResult.Redirect(CouponUrl(savedId), ctx.T("shop.adm.cpSaved"));
                error = ctx.T("shop.adm.cpCodeTaken", current.Code);
            }
        }

        var cats = await store.CategoriesAsync(ct);
        var body = new List<UiNode>();
        if (error is not null) body.Add(Ui.Alert(error, UiTone.Danger));
        body.Add(Ui.Hidden("action", "save"));
        body.Add(Ui.Input("code", ctx.T("shop.adm.cpCode"), current.Code) with
        {
            Help = ctx.T("shop.adm.cpCodeHelp"),
            MaxLength = 32
        });
        body.Add(Ui.Select("kind", ctx.T("shop.adm.cpKind"), current.Kind,
            Ui.Option("percent", ctx.T("shop.coupon.kind.percent")),
            Ui.Option("fixed", ctx.T("shop.coupon.kind.fixed")),
            Ui.Option("shipping", ctx.T("shop.coupon.kind.shipping"))));
        // A fixed coupon shows an amount and a percent coupon shows a percentage. A shipping
        // coupon shows an empty field, because Read stores Value 0 for that kind.
        body.Add(Ui.Input("value", ctx.T("shop.adm.cpValue"),
            current.Kind == "fixed" ? Money.ForInput(current.Value)
                : current.Kind == "percent" ? Money.Percent((int)current.Value) : "") with
        {
            Help = ctx.T("shop.adm.cpValueHelp", cfg.Currency)
        });
        body.Add(Ui.Input("min", ctx.T("shop.adm.cpMinOrder", cfg.Currency),
            current.MinOrderCents > 0 ? Money.ForInput(current.MinOrderCents) : "") with
        {
            Help = ctx.T("shop.adm.cpMinHelp")
        });
        body.Add(Ui.Select("category", ctx.T("shop.adm.category"), current.Category,
            Enumerable.Concat(
                [Ui.Option("", ctx.T("shop.adm.cpAllCategories"))],
                ShopCategories.Flatten(cats).Select(t => Ui.Option(t.Item1.Slug, ShopCategories.Label(cats, t.Item1)))).ToArray()));
        body.Add(Ui.Input("max_uses", ctx.T("shop.adm.cpMaxUses"),
            current.MaxUses > 0 ? Intl(current.MaxUses) : "", UiInputType.Number) with
        {
            Min = "0",
            Help = ctx.T("shop.adm.cpMaxHelp")
        });
        body.Add(Ui.Checkbox("per_customer", ctx.T("shop.adm.cpOnce"), current.OncePerCustomer) with
        {
            Help = ctx.T("shop.adm.cpOnceHelp")
        });
        body.Add(Ui.Input("starts", ctx.T("shop.adm.cpStarts"), AtDate(current.StartsUtc), UiInputType.Date));
        body.Add(Ui.Input("expires", ctx.T("shop.adm.cpExpires"), AtDate(current.ExpiresUtc), UiInputType.Date) with
        {
            Help = ctx.T("shop.adm.cpExpiresHelp")
        });
        body.Add(Ui.Input("note", ctx.T("shop.adm.cpNote"), current.Note) with
        {
            Help = ctx.T("shop.adm.cpNoteHelp")
        });
        // A new coupon (id 0) always renders this box ticked.
        body.Add(Ui.Checkbox("active", ctx.T("shop.adm.activeLabel"), current.Active || id == 0));
        body.Add(Ui.FormActions(Ui.Submit(ctx.T("action.save")), Ui.Button(ctx.T("action.cancel"), "/admin/p/shop/coupons", UiButtonKind.Subtle)));

        var all = new List<UiNode> { Ui.Card(Ui.Form([.. body])) };
        if (id > 0)
        {
            // عدد الطلبات التي استخدمته، من السجل المثبّت تحت الكوبون.
            var logged = await store.OrdersWithCouponAsync(current.Code, ct);
            all.Add(Ui.Muted(ctx.T("shop.adm.cpStats", current.Used, logged)));
        }

        return PluginResult.Page(Ui.Stack(all.ToArray()),
            ctx.T(id == 0 ? "shop.adm.newCoupon" : "shop.adm.editCoupon"));
    }

    /// <summary>يقبل "" للإلغاء فقط؛ الباقي لازم يكون صحيحًا حتى لا يُخزَّن —
    /// مثلًا — نص غير متوقع في الحقل.</summary>
    internal static Coupon Read(IPluginContext ctx, RequestData f, Coupon current, out string? error)
    {
        // Only the first validation error is kept. The percent and amount checks run first and
        // assign directly, and every later check uses ??=, so a bad percentage hides a bad date.
        error = null;
        // For any kind other than percent or fixed, the value field is ignored and v stays 0.
        var kind = CouponKind.Normalise(f.F("kind"));
        var code = Coupon.NormaliseCode(f.F("code"));
        long v = 0;
        if (kind == "percent")
        {
            if (!Money.TryParsePercent(f.F("value"), out var pct) || pct <= 0) error = ctx.T("shop.adm.cpErrPercent");
            else v = pct;
        }
        else if (kind == "fixed")
        {
            if (!Money.TryParse(f.F("value"), out v) || v <= 0) { error = ctx.T("shop.adm.cpErrAmount"); v = 0; }
        }
        long min = 0;
        // A blank minimum means no minimum (0). An unparsable or negative minimum also stores 0
        // and records an error.
        if (f.F("min").Trim().Length > 0 && (!Money.TryParse(f.F("min"), out min) || min < 0)) { error ??= ctx.T("shop.adm.cpErrMin"); min = 0; }
        // A blank, non-numeric, zero or negative entry gives 0, meaning unlimited uses. Larger
        // entries are capped, so "25000000" is stored as 10,000,000.
        var maxUses = int.TryParse(f.F("max_uses"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var mu) && mu > 0
            ? Math.Min(mu, 10_000_000) : 0;
        DateTime? starts = null, expires = null;
        if (f.F("starts").Trim().Length > 0)
        {
            // The start date is read as midnight at the beginning of that day in server local
            // time, then converted to UTC.
            if (DateTime.TryParseExact(f.F("starts").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                starts = DateTime.SpecifyKind(d, DateTimeKind.Local).ToUniversalTime();
            else error ??= ctx.T("shop.adm.cpErrDate");
        }
        if (f.F("expires").Trim().Length > 0)
        {
            // One day minus one second is added, so the expiry falls at 23:59:59 local time and
            // the coupon works through the whole expiry date.
            if (DateTime.TryParseExact(f.F("expires").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                expires = DateTime.SpecifyKind(d.AddDays(1).AddSeconds(-1), DateTimeKind.Local).ToUniversalTime();
            else error ??= ctx.T("shop.adm.cpErrDate");
        }
        // Both dates must be set for the range check. A start and expiry on the same day passes,
        // because the expiry is the end of that day.
        if (starts is { } s2 && expires is { } e2 && e2 < s2) error ??= ctx.T("shop.adm.cpErrRange");
        // Unticked checkboxes are left out of the posted form, so presence of the key alone
        // decides OncePerCustomer and Active. The category is taken as posted, without checking it
        // against the known slugs.
        return current with
        {
            Code = code,
            Kind = kind,
            Value = v,
            MinOrderCents = min,
            MaxUses = maxUses,
            OncePerCustomer = f.Form.ContainsKey("per_customer"),
            StartsUtc = starts,
            ExpiresUtc = expires,
            Category = f.F("category").Trim(),
            Active = f.Form.ContainsKey("active"),
            Note = f.F("note").Trim(),
        };
    }

    /// <summary>
    /// Converts the stored UTC value back to local time in the yyyy-MM-dd form that date inputs
    /// use, so a saved start date reloads as the same day. AtLocal gives the shorter day-first form
    /// used in the list.
    /// </summary>
    internal static string AtDate(DateTime? d) => d is { } v ? v.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
    internal static string AtLocal(DateTime? d) => d is { } v ? v.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "";
}
