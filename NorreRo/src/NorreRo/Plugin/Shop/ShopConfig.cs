/*
 * Turns the flat key/value settings store into one immutable, checked settings record, and
 * describes the same keys to the admin screens. From reads every key through IPluginSettings and
 * runs each value through a trim, clamp, whitelist or helper parser, so the record holds only
 * accepted values. Safe and LocalOrHttp are the shared filters for prefixes and links. Declare
 * registers each key with its label, kind, default and bounds through ISettingsBuilder. Its keys
 * and ranges must match the ones From reads and clamps, because From applies its own limits
 * whatever the admin form allowed.
 */
namespace NorreRo.Plugin.Shop;

/// <summary>
/// The plugin's typed settings with sane fallbacks, plus the declaration of every setting the
/// shop shows on the admin screens.
/// </summary>
internal sealed record ShopConfig
{
    /// <summary>
    /// From sets every property of this record explicitly, so these initializer values only take
    /// effect for an instance made with new ShopConfig() rather than through From.
    /// </summary>
    public string SellerName { get; init; } = "";
    public string SellerAddress { get; init; } = "";
    public string SellerEmail { get; init; } = "";
    public string SellerPhone { get; init; } = "";
    public string SellerVatId { get; init; } = "";
    public string SellerTaxNumber { get; init; } = "";
    public string InvoiceFooter { get; init; } = "";
    /// <summary>
    /// Filtered by ShopPublic.SafeUrl instead of a plain trim, since the logo ends up as a link in
    /// rendered output.
    /// </summary>
    public string SellerLogo { get; init; } = "";
    /// <summary>
    /// These flags come straight from GetBool on the matching catalog keys, and the admin form
    /// declares each with a default of true.
    /// </summary>
    public bool ShowSearch { get; init; } = true;
    public bool ShowSort { get; init; } = true;
    public bool ShowCategories { get; init; } = true;
    public bool ShowTags { get; init; } = true;
    public bool ShowFilters { get; init; } = true;

    /// <summary>Legacy search scope: "text", "title" or "all".</summary>
    public string SearchIn { get; init; } = "text";

    /// <summary>What the general storefront search covers (see <c>ShopSearchFields</c>).
    /// Falls back to the legacy <see cref="SearchIn"/> alias while the stored list is still the
    /// default and the old setting says <c>title</c> or <c>all</c>.</summary>
    public IReadOnlyCollection<string> SearchFields { get; init; } = ShopSearchFields.Parse("sku,summary,tags,category,brand");

    // Category detail page: which parts are shown.
    public bool CatPageTags { get; init; } = true;
    public bool CatPageSubs { get; init; } = true;
    public bool CatPageDesc { get; init; } = true;
    public bool CatPageCounts { get; init; } = true;

    /// <summary>
    /// Holds whatever ShopTracking.Clean returns for the stored carrier key; the admin choice list
    /// offers an empty entry, each known carrier key and custom.
    /// </summary>
    public string Carrier { get; init; } = "";
    /// <summary>Tracking link template; empty when the stored value is not a valid template.</summary>
    public string TrackingUrl { get; init; } = "";
    /// <summary>
    /// Comes from ShopInvoice.AccentOf on the stored colour; the admin form and this initializer
    /// both use #111111 as the default.
    /// </summary>
    public string InvoiceAccent { get; init; } = "#111111";
    /// <summary>
    /// Passed through Currencies.Normalise. The admin choice list is built from Currencies.All, so
    /// both depend on the same currency table.
    /// </summary>
    public string Currency { get; init; } = "EUR";

    /// <summary>Kleinunternehmer (§19 UStG): sell without VAT. Off by default.</summary>
    public bool SmallBusiness { get; init; }

    /// <summary>Shipping/fees VAT in basis points (1900 = 19 %).</summary>
    public int ShippingTaxBp { get; init; } = 1900;

    /// <summary>VAT billed on new products in basis points when no rate is chosen – 1900 = 19 %.</summary>
    public int DefaultTaxBp { get; init; } = 1900;

    /// <summary>First order number handed out (at least 1).</summary>
    public long OrderStart { get; init; } = 1000;
    /// <summary>
    /// Reduced by Safe to ASCII letters, digits, '-' and '_', at most 12 characters. For example,
    /// "my shop/" becomes "myshop", and a blank value stays empty.
    /// </summary>
    public string OrderPrefix { get; init; } = "";
    /// <summary>
    /// Like the order prefix, this goes through Safe, so spaces and punctuation other than '-' and
    /// '_' are dropped.
    /// </summary>
    public string InvoicePrefix { get; init; } = "RE-";
    /// <summary>
    /// A blank or whitespace-only stored value becomes "GS-". Anything else is filtered by Safe, so
    /// "!!" ends up as an empty prefix, not "GS-".
    /// </summary>
    public string CreditPrefix { get; init; } = "GS-";

    /// <summary>"domestic" or "oss".</summary>
    public string TaxMode { get; init; } = "domestic";
    /// <summary>Two-letter ISO country code, uppercase.</summary>
    public string HomeCountry { get; init; } = "DE";
    /// <summary>
    /// Only affects tax handling through the Oss mode, which From sets when tax.mode is exactly
    /// "oss".
    /// </summary>
    public bool OssKeepGross { get; init; } = true;
    /// <summary>Raw "tax.rates" text as the admin typed it – shown back on the settings page.</summary>
    public string TaxRateOverrides { get; init; } = "";
    /// <summary>Country → rate, already parsed.</summary>
    public IReadOnlyDictionary<string, VatRate> TaxRates { get; init; } = new Dictionary<string, VatRate>();

    /// <summary>OSS applies only when selected AND not a small business.</summary>
    public bool Oss => TaxMode == "oss" && !SmallBusiness;

    public string TermsUrl { get; init; } = "";
    public string WithdrawalUrl { get; init; } = "";
    public string PrivacyUrl { get; init; } = "";
    /// <summary>Bump when the terms change.</summary>
    public string TermsVersion { get; init; } = "1";
    /// <summary>
    /// From compares the raw stored text with "false", so only that exact text turns the notice
    /// off; "False", "0" or an empty value leaves it on.
    /// </summary>
    public bool GuaranteeNotice { get; init; } = true;

    /// <summary>
    /// Read by GetBool; unlike the PayPal and Stripe flags, there is no matching readiness check
    /// for the bank details.
    /// </summary>
    public bool BankEnabled { get; init; }
    public string BankDetails { get; init; } = "";
    /// <summary>How long bank-transfer stock stays reserved without payment (1–90 days).</summary>
    public int BankHoldDays { get; init; } = 14;

    /// <summary>
    /// Having this flag on is not enough to take payments; PayPalReady also requires usable
    /// credentials.
    /// </summary>
    public bool PayPalEnabled { get; init; }
    public string PayPalClientId { get; init; } = "";
    /// <summary>
    /// Trimmed but otherwise stored as typed; the admin form shows it as a password field.
    /// </summary>
    public string PayPalSecret { get; init; } = "";
    /// <summary>Webhook ID from the admin's own PayPal app.</summary>
    public string PayPalWebhookId { get; init; } = "";
    /// <summary>
    /// Read by GetBool; the form defaults it to off, like the other unchecked booleans.
    /// </summary>
    public bool PayPalSandbox { get; init; }

    /// <summary>
    /// On its own the flag does not enable checkout; StripeReady also checks the key shape.
    /// </summary>
    public bool StripeEnabled { get; init; }
    public string StripeSecret { get; init; } = "";
    /// <summary>
    /// Trimmed only; the key format is not checked here, unlike the secret key.
    /// </summary>
    public string StripeWebhookSecret { get; init; } = "";

    /// <summary>
    /// Trimmed only; no address format check happens here.
    /// </summary>
    public string NotifyEmail { get; init; } = "";
    /// <summary>Show/hide the account part at checkout (sign in / create account). On by default.</summary>
    public bool AccountsAtCheckout { get; init; } = true;
    /// <summary>Allow buying without an account. Admins may switch it off so everyone needs one.</summary>
    public bool GuestCheckout { get; init; } = true;

    /// <summary>
    /// Clamped to 3–60 in From, with 12 as the fallback. For example, a stored 100 becomes 60 and 0
    /// becomes 3.
    /// </summary>
    public int PerPage { get; init; } = 12;
    /// <summary>CSS background position storefront images are cropped to ("50% 50%" = centre).</summary>
    public string ImageFocus { get; init; } = "50% 50%";
    /// <summary>
    /// Clamped to 0–100 with 0 as the fallback; the admin form declares the same bounds.
    /// </summary>
    public int FilterLimit { get; init; }
    /// <summary>
    /// This and the two return fields are trimmed multiline text from the withdraw.* keys.
    /// </summary>
    public string WithdrawIntro { get; init; } = "";

    /// <summary>Where returned goods must be sent ("Rücksendeadresse").</summary>
    public string ReturnAddress { get; init; } = "";
    public string ReturnInfo { get; init; } = "";

    /// <summary>
    /// From clamps the days to 1–3650 (fallback 30) and the limit to 0–1000 (fallback 5), matching
    /// the Min and Max given in Declare.
    /// </summary>
    public int DownloadDays { get; init; } = 30;
    public int DownloadLimit { get; init; } = 5;

    /// <summary>
    /// Kept exactly as stored, without trimming or filtering, unlike every other text field read in
    /// From.
    /// </summary>
    public string CustomCss { get; init; } = "";
    /// <summary>
    /// Clamped to 0–1000 with 3 as the fallback.
    /// </summary>
    public int LowStock { get; init; } = 3;
    public bool RemindEnabled { get; init; }
    /// <summary>
    /// Clamped to 1–168 with 24 as the fallback; the reminder flag defaults to off on the admin
    /// form.
    /// </summary>
    public int RemindHours { get; init; } = 24;

    /// <summary>
    /// Each credential must be longer than 5 characters after trimming, so a 5-character client ID
    /// leaves PayPal not ready even when it is enabled.
    /// </summary>
    public bool PayPalReady => PayPalEnabled && PayPalClientId.Length > 5 && PayPalSecret.Length > 5;

    /// <summary>
    /// Requires the enable flag, a key starting with "sk_" and more than 12 characters; for
    /// example, "sk_live_abc" has 11 and fails.
    /// </summary>
    public bool StripeReady => StripeEnabled && StripeSecret.StartsWith("sk_", StringComparison.Ordinal) && StripeSecret.Length > 12;

    /// <summary>
    /// Depends only on the key prefix and ignores StripeEnabled. It is true for "sk_test_" and
    /// "rk_test_" keys and false for "sk_live_" keys.
    /// </summary>
    public bool StripeTestMode => StripeSecret.StartsWith("sk_test_", StringComparison.Ordinal) || StripeSecret.StartsWith("rk_test_", StringComparison.Ordinal);

    // ── Brands ────────────────────────────────────────────────────────────
    const string DefaultFeaturedBadge = "Premium-Partner";

    /// <summary>Reads and validates every stored setting, falling back to safe values.</summary>
    public static ShopConfig From(IPluginSettings s)
    {
        // The local helper captures the settings source, so each tax key is parsed once through
        // Money.TryParsePercent. On failure it falls back to the given basis points, for example
        // an unparsable value gives 1900.
        int Pct(string key, int def) => Money.TryParsePercent(s.Get(key), out var v) ? v : def;

        // The stored default field list "sku,summary,tags,category,brand" together with
        // catalog.searchIn "title" or "all" gives ShopSearchFields.Legacy of that choice; any
        // other list goes to Parse, and any other searchIn becomes "text". HomeCountry keeps the
        // trimmed, uppercased value only when Countries.Known accepts it, so "at" would become
        // "AT", and otherwise it is "DE". TaxRateOverrides keeps the raw text while TaxRates holds
        // the parsed map, so the settings page can show the text back as typed.
        return new ShopConfig
        {
            SellerName = s.Get("seller.name").Trim(),
            SellerAddress = s.Get("seller.address").Trim(),
            SellerEmail = s.Get("seller.email").Trim(),
            SellerPhone = s.Get("seller.phone").Trim(),
            SellerVatId = s.Get("seller.vatId").Trim(),
            SellerTaxNumber = s.Get("seller.taxNumber").Trim(),
            InvoiceFooter = s.Get("seller.invoiceFooter").Trim(),
            SellerLogo = ShopPublic.SafeUrl(s.Get("seller.logo")),
            ShowSearch = s.GetBool("catalog.showSearch"),
            ShowSort = s.GetBool("catalog.showSort"),
            ShowCategories = s.GetBool("catalog.showCategories"),
            ShowTags = s.GetBool("catalog.showTags"),
            ShowFilters = s.GetBool("catalog.showFilters"),
            SearchIn = s.Get("catalog.searchIn") is "title" or "all" ? s.Get("catalog.searchIn") : "text",
            // Installs that still carry the default field list but an old "title"/"all" choice
            // keep the scope of that legacy alias.
            SearchFields = s.Get("catalog.searchFields") == "sku,summary,tags,category,brand" &&
                           s.Get("catalog.searchIn") is "title" or "all"
                ? ShopSearchFields.Legacy(s.Get("catalog.searchIn"))
                : ShopSearchFields.Parse(s.Get("catalog.searchFields")),
            CatPageTags = s.GetBool("catpage.tags"),
            CatPageSubs = s.GetBool("catpage.subs"),
            CatPageDesc = s.GetBool("catpage.desc"),
            CatPageCounts = s.GetBool("catpage.counts"),
            InvoiceAccent = ShopInvoice.AccentOf(s.Get("seller.accent")),
            Currency = Currencies.Normalise(s.Get("currency")),
            Carrier = ShopTracking.Clean(s.Get("track.carrier")),
            TrackingUrl = ShopTracking.ValidTemplate(s.Get("track.url").Trim())
                ? s.Get("track.url").Trim() : "",
            SmallBusiness = s.GetBool("tax.smallBusiness"),
            ShippingTaxBp = Pct("tax.shippingPercent", 1900),
            DefaultTaxBp = Pct("tax.defaultPercent", 1900),
            OrderStart = Math.Max(1, s.GetInt("order.start", 1000)),
            OrderPrefix = Safe(s.Get("order.prefix")),
            InvoicePrefix = Safe(s.Get("invoice.prefix")),
            CreditPrefix = s.Get("credit.prefix").Trim().Length == 0
                ? "GS-" : Safe(s.Get("credit.prefix")),
            TaxMode = s.Get("tax.mode") == "oss" ? "oss" : "domestic",
            HomeCountry = Countries.Known(s.Get("tax.homeCountry"))
                ? s.Get("tax.homeCountry").Trim().ToUpperInvariant() : "DE",
            OssKeepGross = s.GetBool("tax.ossKeepGross"),
            TaxRateOverrides = s.Get("tax.rates"),
            TaxRates = ShopTax.ParseOverrides(s.Get("tax.rates"), null),
            TermsUrl = LocalOrHttp(s.Get("legal.termsUrl")),
            WithdrawalUrl = LocalOrHttp(s.Get("legal.withdrawalUrl")),
            PrivacyUrl = LocalOrHttp(s.Get("legal.privacyUrl")),
            TermsVersion = string.IsNullOrWhiteSpace(s.Get("legal.version")) ? "1" : s.Get("legal.version").Trim(),
            GuaranteeNotice = s.Get("legal.guaranteeNotice") != "false",
            BankEnabled = s.GetBool("bank.enabled"),
            BankDetails = s.Get("bank.details").Trim(),
            BankHoldDays = (int)Math.Clamp(s.GetInt("bank.holdDays", 14), 1, 90),
            PayPalEnabled = s.GetBool("paypal.enabled"),
            PayPalClientId = s.Get("paypal.clientId").Trim(),
            PayPalSecret = s.Get("paypal.secret").Trim(),
            PayPalWebhookId = s.Get("paypal.webhookId").Trim(),
            PayPalSandbox = s.GetBool("paypal.sandbox"),
            StripeEnabled = s.GetBool("stripe.enabled"),
            StripeSecret = s.Get("stripe.secretKey").Trim(),
            StripeWebhookSecret = s.Get("stripe.webhookSecret").Trim(),
            NotifyEmail = s.Get("notify.email").Trim(),
            AccountsAtCheckout = s.GetBool("checkout.accounts"),
            GuestCheckout = s.GetBool("checkout.guest"),
            PerPage = (int)Math.Clamp(s.GetInt("catalog.perPage", 12), 3, 60),
            FilterLimit = (int)Math.Clamp(s.GetInt("catalog.filterLimit", 0), 0, 100),
            WithdrawIntro = s.Get("withdraw.intro").Trim(),
            ReturnAddress = s.Get("withdraw.returnAddress").Trim(),
            ReturnInfo = s.Get("withdraw.returnInfo").Trim(),
            ImageFocus = ShopImages.Clean(s.Get("images.focus")) is { Length: > 0 } f ? f : "50% 50%",
            DownloadDays = (int)Math.Clamp(s.GetInt("downloads.days", 30), 1, 3650),
            DownloadLimit = (int)Math.Clamp(s.GetInt("downloads.limit", 5), 0, 1000),
            CustomCss = s.Get("design.customCss"),
            LowStock = (int)Math.Clamp(s.GetInt("stock.low", 3), 0, 1000),
            RemindEnabled = s.GetBool("cart.remind.enabled"),
            RemindHours = (int)Math.Clamp(s.GetInt("cart.remind.hours", 24), 1, 168),
        };
    }

    /// <summary>ASCII letters, digits, '-' and '_' only, at most 12 characters.</summary>
    static string Safe(string text) =>
        new((text ?? "").Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').Take(12).ToArray());

    /// <summary>
    /// Accepts only site-relative paths and absolute http(s) links; anything else becomes empty.
    /// </summary>
    internal static string LocalOrHttp(string url)
    {
        // A null argument is treated as empty, and surrounding whitespace is removed before the
        // prefix checks.
        var u = (url ?? "").Trim();
        // A single leading slash keeps the link on this site. "//host" and "/\host" are rejected
        // because browsers read both as links to another host.
        if (u.StartsWith('/') && !u.StartsWith("//") && !u.StartsWith("/\\")) return u;
        return u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? u : "";
    }
    /// <summary>The German wording of a supported setting's fallback – null when there is none.</summary>
    internal static string GermanDefault(string key) => key switch
    {
        "brands.featuredBadge" => DefaultFeaturedBadge,
        "brands.featuredHeading" => "Unsere Premium-Partner",
        _ => null
    };

    /// <summary>
    /// GermanDefault repeats this text as a literal rather than using the constant, so an edit here
    /// does not change that fallback.
    /// </summary>
    const string DefaultFeaturedHeading = "Unsere Premium-Partner";

    /// <summary>Declares every setting group the shop shows on the admin screens.</summary>
    public static void Declare(ISettingsBuilder s)
    {
        // ── Payment providers ─────────────────────────────────────────────
        s.Add(new SettingSpec("stripe.enabled", "set.stripeEnabled", SettingKind.Boolean) { Group = "set.groupStripe", Help = "set.stripeEnabledHelp" });
        // The keys declared here are the ones From reads. Renaming a key on either side leaves the
        // other reading an empty value, and From then falls back to its defaults.
        s.Add(new SettingSpec("stripe.secretKey", "set.stripeSecret", SettingKind.Password) { Help = "set.stripeSecretHelp" });
        s.Add(new SettingSpec("stripe.webhookSecret", "set.stripeWebhook", SettingKind.Password) { Help = "set.stripeWebhookHelp" });

        s.Add(new SettingSpec("paypal.enabled", "set.paypalEnabled", SettingKind.Boolean) { Group = "set.groupPayPal", Help = "set.paypalEnabledHelp" });
        s.Add(new SettingSpec("paypal.clientId", "set.paypalClientId", SettingKind.Text) { Help = "set.paypalClientIdHelp" });
        s.Add(new SettingSpec("paypal.secret", "set.paypalSecret", SettingKind.Password));
        s.Add(new SettingSpec("paypal.webhookId", "set.paypalWebhookId", SettingKind.Text) { Help = "set.paypalWebhookIdHelp" });
        s.Add(new SettingSpec("paypal.sandbox", "set.paypalSandbox", SettingKind.Boolean) { Help = "set.paypalSandboxHelp" });

        s.Add(new SettingSpec("bank.enabled", "set.bankEnabled", SettingKind.Boolean) { Group = "set.groupBank", Help = "set.bankEnabledHelp" });
        s.Add(new SettingSpec("bank.details", "set.bankDetails", SettingKind.Multiline) { Help = "set.bankDetailsHelp" });
        // Min 1 and Max 90 match the clamp in From, which applies even if a stored value lies
        // outside this range.
        s.Add(new SettingSpec("bank.holdDays", "set.bankHold", SettingKind.Number) { Default = "14", Min = 1, Max = 90, Help = "set.bankHoldHelp" });

        // ── Seller details (Anbieterinformationen) ─────────────────────────
        s.Add(new SettingSpec("seller.name", "set.sellerName", SettingKind.Text) { Group = "set.groupSeller", Help = "set.sellerNameHelp" });
        // This and the following seller fields are read back trimmed, with no format check on the
        // email, phone or tax numbers.
        s.Add(new SettingSpec("seller.address", "set.sellerAddress", SettingKind.Multiline));
        s.Add(new SettingSpec("seller.email", "set.sellerEmail", SettingKind.Text));
        s.Add(new SettingSpec("seller.phone", "set.sellerPhone", SettingKind.Text));
        s.Add(new SettingSpec("seller.vatId", "set.sellerVatId", SettingKind.Text));
        s.Add(new SettingSpec("seller.taxNumber", "set.sellerTaxNumber", SettingKind.Text));
        s.Add(new SettingSpec("seller.invoiceFooter", "set.invoiceFooter", SettingKind.Multiline) { Help = "set.invoiceFooterHelp" });
        s.Add(new SettingSpec("seller.logo", "set.sellerLogo", SettingKind.Media) { Help = "set.sellerLogoHelp" });
        // The default matches the InvoiceAccent initializer, and From still runs the stored colour
        // through ShopInvoice.AccentOf.
        s.Add(new SettingSpec("seller.accent", "set.invoiceAccent", SettingKind.Color) { Default = "#111111", Help = "set.invoiceAccentHelp" });

        // ── Money, VAT ─────────────────────────────────────────────────────
        s.Add(new SettingSpec("currency", "set.currency", SettingKind.Choice) { Group = "set.groupMoney", Default = "EUR",
            Options = Currencies.All.Select(c => new FieldOption(c, c)).ToList() });
        // When on, Oss is false whatever tax.mode says.
        s.Add(new SettingSpec("tax.smallBusiness", "set.smallBusiness", SettingKind.Boolean) { Help = "set.smallBusinessHelp" });
        // The default "19" is stored as a percent, while From's fallback for an unparsable value
        // is 1900 basis points.
        s.Add(new SettingSpec("tax.defaultPercent", "set.defaultTax", SettingKind.Choice) { Default = "19",
            Help = "set.defaultTaxHelp", Options = ShopTaxChoices.ForSettings() });
        s.Add(new SettingSpec("tax.shippingPercent", "set.shippingTax", SettingKind.Choice) { Default = "19",
            Help = "set.shippingTaxHelp", Options = ShopTaxChoices.ForSettings() });
        // From maps every stored value other than exactly "oss" to "domestic".
        s.Add(new SettingSpec("tax.mode", "set.taxMode", SettingKind.Choice) { Default = "domestic", Help = "set.taxModeHelp",
            Options = new List<FieldOption> { new("domestic", "set.taxMode.domestic"), new("oss", "set.taxMode.oss") } });
        // A free text field, so From checks it with Countries.Known and falls back to "DE".
        s.Add(new SettingSpec("tax.homeCountry", "set.homeCountry", SettingKind.Text) { Default = "DE", Help = "set.homeCountryHelp" });
        s.Add(new SettingSpec("tax.ossKeepGross", "set.ossKeepGross", SettingKind.Boolean) { Default = "true", Help = "set.ossKeepGrossHelp" });
        // Multiline text that From parses with ShopTax.ParseOverrides and also keeps raw for
        // display.
        s.Add(new SettingSpec("tax.rates", "set.taxRates", SettingKind.Multiline) { Help = "set.taxRatesHelp" });

        // ── Legal pages ────────────────────────────────────────────────────
        s.Add(new SettingSpec("legal.termsUrl", "set.termsUrl", SettingKind.Text) { Group = "set.groupLegal", Help = "set.termsUrlHelp" });
        // Read back through LocalOrHttp, so an entry without a leading slash or an http(s) scheme
        // is treated as empty.
        s.Add(new SettingSpec("legal.withdrawalUrl", "set.withdrawalUrl", SettingKind.Text));
        s.Add(new SettingSpec("legal.privacyUrl", "set.privacyUrl", SettingKind.Text));
        // A blank value is read as "1", the same as this default.
        s.Add(new SettingSpec("legal.version", "set.termsVersion", SettingKind.Text) { Default = "1", Help = "set.termsVersionHelp" });
        // The default "true" agrees with From, which turns the notice off only for the exact text
        // "false".
        s.Add(new SettingSpec("legal.guaranteeNotice", "set.guaranteeNotice", SettingKind.Boolean) { Default = "true", Help = "set.guaranteeNoticeHelp" });

        // ── Numbering ──────────────────────────────────────────────────────
        s.Add(new SettingSpec("order.start", "set.orderStart", SettingKind.Number) { Group = "set.groupNumbers", Default = "1000", Min = 1, Help = "set.orderStartHelp" });
        // Whatever is typed here is filtered by Safe to at most 12 allowed characters.
        s.Add(new SettingSpec("order.prefix", "set.orderPrefix", SettingKind.Text) { Help = "set.orderPrefixHelp" });
        s.Add(new SettingSpec("invoice.prefix", "set.invoicePrefix", SettingKind.Text) { Default = "RE-", Help = "set.invoicePrefixHelp" });
        // Clearing the field does not remove the prefix; From restores "GS-" for blank input.
        s.Add(new SettingSpec("credit.prefix", "set.creditPrefix", SettingKind.Text) { Default = "GS-", Help = "set.creditPrefixHelp" });

        // ── Checkout behaviour ─────────────────────────────────────────────
        s.Add(new SettingSpec("checkout.guest", "set.guestCheckout", SettingKind.Boolean) { Group = "set.groupCheckout", Default = "true", Help = "set.guestCheckoutHelp" });
        // This and checkout.guest both default to true, matching the record's initializers.
        s.Add(new SettingSpec("checkout.accounts", "set.accounts", SettingKind.Boolean) { Default = "true", Help = "set.accountsHelp" });

        // ── Notification, shipping, downloads, stock, reminders ────────────
        s.Add(new SettingSpec("notify.email", "set.notifyEmail", SettingKind.Text) { Help = "set.notifyEmailHelp" });
        // The option list starts with an empty "none" entry, then one entry per ShopTracking.All
        // carrier, and ends with "custom", so each stored value is one of these keys.
        s.Add(new SettingSpec("track.carrier", "set.carrier", SettingKind.Choice) { Group = "set.groupShipping", Default = "",
            Help = "set.carrierHelp",
            Options = new FieldOption[] { new("", "set.carrierNone") }
                .Concat(ShopTracking.All.Select(c => new FieldOption(c.Key, c.Name)))
                .Append(new FieldOption("custom", "set.carrierCustom")).ToList() });
        // From keeps the trimmed template only when ShopTracking.ValidTemplate accepts it;
        // otherwise TrackingUrl is empty.
        s.Add(new SettingSpec("track.url", "set.trackingUrl", SettingKind.Text) { Help = "set.trackingUrlHelp" });
        s.Add(new SettingSpec("downloads.days", "set.downloadDays", SettingKind.Number) { Group = "set.groupDownloads", Default = "30", Min = 1, Max = 3650 });
        s.Add(new SettingSpec("downloads.limit", "set.downloadLimit", SettingKind.Number) { Default = "5", Min = 0, Max = 1000, Help = "set.downloadLimitHelp" });
        // The bounds match the clamp in From of 3–60 with 12 as the fallback.
        s.Add(new SettingSpec("catalog.perPage", "set.perPage", SettingKind.Number) { Group = "set.groupShop", Default = "12", Min = 3, Max = 60 });
        s.Add(new SettingSpec("stock.low", "set.lowStock", SettingKind.Number) { Default = "3", Min = 0, Max = 1000, Help = "set.lowStockHelp" });
        // Default "false" matches the record, where RemindEnabled starts unset.
        s.Add(new SettingSpec("cart.remind.enabled", "set.remindEnabled", SettingKind.Boolean) { Group = "set.groupReminder", Default = "false", Help = "set.remindEnabledHelp" });
        s.Add(new SettingSpec("cart.remind.hours", "set.remindHours", SettingKind.Number) { Default = "24", Min = 1, Max = 168, Help = "set.remindHoursHelp" });

        // ── Storefront design ──────────────────────────────────────────────
        s.Add(new SettingSpec("design.customCss", "set.customCss", SettingKind.Multiline) { Help = "set.customCssHelp" });

        // The catalog visibility switches all default to true, like their record properties.
        s.Add(new SettingSpec("catalog.showSearch", "set.showSearch", SettingKind.Boolean) { Group = "set.groupCatalog", Default = "true" });
        // The fields behind the storefront search box.
        s.Add(new SettingSpec("catalog.searchFields", "set.searchFields", SettingKind.MultiChoice) { Default = "sku,summary,tags,category,brand",
            Help = "set.searchFieldsHelp",
            Options = ShopSearchFields.All.Select(f => new FieldOption(f, "set.sf." + f)).ToList() });
        s.Add(new SettingSpec("catalog.showSort", "set.showSort", SettingKind.Boolean) { Default = "true" });
        s.Add(new SettingSpec("catalog.showCategories", "set.showCategories", SettingKind.Boolean) { Default = "true", Help = "set.showCategoriesHelp" });
        s.Add(new SettingSpec("catalog.showTags", "set.showTags", SettingKind.Boolean) { Default = "true", Help = "set.showTagsHelp" });
        s.Add(new SettingSpec("catalog.showFilters", "set.showFilters", SettingKind.Boolean) { Default = "true", Help = "set.showFiltersHelp" });
        // The range 0–100 and default 0 match FilterLimit's clamp in From.
        s.Add(new SettingSpec("catalog.filterLimit", "set.filterLimit", SettingKind.Number) { Default = "0", Min = 0, Max = 100, Help = "set.filterLimitHelp" });
        // What a category's own detail page shows.
        s.Add(new SettingSpec("catpage.tags", "set.catPageTags", SettingKind.Boolean) { Group = "set.groupCatPage", Default = "true", Help = "set.catPageTagsHelp" });
        s.Add(new SettingSpec("catpage.subs", "set.catPageSubs", SettingKind.Boolean) { Default = "true" });
        s.Add(new SettingSpec("catpage.desc", "set.catPageDesc", SettingKind.Boolean) { Default = "true" });
        s.Add(new SettingSpec("catpage.counts", "set.catPageCounts", SettingKind.Boolean) { Default = "true" });
        // The three withdraw.* fields are read back as trimmed text.
        s.Add(new SettingSpec("withdraw.intro", "set.withdrawIntro", SettingKind.Multiline) { Group = "set.groupWithdraw", Help = "set.withdrawIntroHelp" });
        s.Add(new SettingSpec("withdraw.returnAddress", "set.returnAddress", SettingKind.Multiline) { Help = "set.returnAddressHelp" });
        s.Add(new SettingSpec("withdraw.returnInfo", "set.returnInfo", SettingKind.Multiline) { Help = "set.returnInfoHelp" });

        // No property of this record holds the brand settings and From never reads them;
        // GermanDefault supplies their German fallback wording.
        s.Add(new SettingSpec("brands.featuredBadge", "set.brandFeaturedBadge", SettingKind.Text) { Group = "set.groupBrands", Default = DefaultFeaturedBadge, Help = "set.brandFeaturedBadgeHelp" });
        s.Add(new SettingSpec("brands.featuredHeading", "set.brandFeaturedHeading", SettingKind.Text) { Default = DefaultFeaturedHeading, Help = "set.brandFeaturedHeadingHelp" });

        // Options come from ShopImages.Positions as value and label pairs. From passes the stored
        // value through ShopImages.Clean and uses "50% 50%" when that returns an empty string.
        s.Add(new SettingSpec("images.focus", "set.imageFocus", SettingKind.Choice) { Group = "set.groupImages", Default = "50% 50%", Help = "set.imageFocusHelp",
            Options = ShopImages.Positions.Select(p => new FieldOption(p.Item1, p.Item2)).ToList() });
    }
}
