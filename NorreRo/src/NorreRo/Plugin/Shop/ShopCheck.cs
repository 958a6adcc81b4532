/*
 * Collects shared string constants and one enum for the shop: the outcomes a setup check reports,
 * the two invoice document kinds, and the keys that settings are stored under. Most keys are
 * dotted strings grouped by a prefix such as seller, tax, paypal or catalog. Stored values are
 * found by these exact strings, so changing a constant's value orphans anything saved under the
 * old one. These are const fields, so their values are copied into each place that uses them and
 * take effect only after a rebuild.
 */
namespace NorreRo.Plugin.Shop;

/// <summary>
/// Members are ordered Ok, Warn, Fail, so their underlying values 0, 1 and 2 rise with severity.
/// Comparing two states, or taking the larger, gives the more serious one.
/// </summary>
internal enum CheckState { Ok, Warn, Fail }

/// <summary>
/// These are string literals rather than an enum, so the value written with a document and the
/// value later compared against it are the same text.
/// </summary>
internal static class InvoiceKinds
{
    public const string Invoice = "invoice";
    public const string Credit = "credit";
}

/// <summary>
/// The shop's setting keys, collected in one place so that a number in an admin screen, the
/// value stored under it and the shortcode reading it cannot drift apart.
/// </summary>
internal static class Keys
{
    public const string SellerName = "seller.name";
    public const string SellerAddress = "seller.address";
    public const string SellerEmail = "seller.email";
    public const string SellerPhone = "seller.phone";
    public const string SellerVatId = "seller.vatId";
    public const string SellerTaxNumber = "seller.taxNumber";
    /// <summary>
    /// The stored key uses the seller prefix even though the constant is named for invoices.
    /// InvoiceAccent below does the same with seller.accent.
    /// </summary>
    public const string InvoiceFooter = "seller.invoiceFooter";
    public const string SellerLogo = "seller.logo";
    public const string ShowSearch = "catalog.showSearch";
    public const string ShowSort = "catalog.showSort";
    public const string ShowCategories = "catalog.showCategories";
    public const string ShowTags = "catalog.showTags";
    public const string ShowFilters = "catalog.showFilters";
    public const string SearchIn = "catalog.searchIn";
    /// <summary>
    /// SearchIn and SearchFields are two distinct stored keys, and each needs its own value.
    /// </summary>
    public const string SearchFields = "catalog.searchFields";
    public const string CatPageTags = "catpage.tags";
    public const string CatPageSubs = "catpage.subs";
    public const string CatPageDesc = "catpage.desc";
    public const string CatPageCounts = "catpage.counts";
    public const string InvoiceAccent = "seller.accent";
    /// <summary>
    /// Currency is the only key with no dotted group prefix.
    /// </summary>
    public const string Currency = "currency";
    public const string SmallBusiness = "tax.smallBusiness";
    public const string ShippingTaxPercent = "tax.shippingPercent";
    public const string DefaultTaxPercent = "tax.defaultPercent";
    public const string OrderStart = "order.start";
    public const string OrderPrefix = "order.prefix";
    public const string InvoicePrefix = "invoice.prefix";
    public const string CreditPrefix = "credit.prefix";
    /// <summary>domestic | oss</summary>
    public const string TaxMode = "tax.mode";
    public const string HomeCountry = "tax.homeCountry";
    public const string OssKeepGross = "tax.ossKeepGross";
    public const string TaxRates = "tax.rates";
    public const string TermsUrl = "legal.termsUrl";
    public const string WithdrawalUrl = "legal.withdrawalUrl";
    public const string PrivacyUrl = "legal.privacyUrl";
    /// <summary>
    /// TermsVersion is stored under legal.version, not under a key that mentions terms.
    /// </summary>
    public const string TermsVersion = "legal.version";
    public const string GuaranteeNotice = "legal.guaranteeNotice";
    public const string BankEnabled = "bank.enabled";
    public const string BankDetails = "bank.details";
    public const string BankHoldDays = "bank.holdDays";
    public const string PayPalEnabled = "paypal.enabled";
    public const string PayPalClientId = "paypal.clientId";
    /// <summary>
    /// These constants hold only the names of the keys where credentials are stored, never the
    /// credentials themselves.
    /// </summary>
    public const string PayPalSecret = "paypal.secret";
    public const string PayPalWebhookId = "paypal.webhookId";
    public const string PayPalSandbox = "paypal.sandbox";
    public const string StripeEnabled = "stripe.enabled";
    /// <summary>
    /// The stored key ends in secretKey even though the constant is called StripeSecret, so search
    /// for the key text, not the constant name.
    /// </summary>
    public const string StripeSecret = "stripe.secretKey";
    public const string StripeWebhookSecret = "stripe.webhookSecret";
    public const string NotifyEmail = "notify.email";
    public const string AccountsAtCheckout = "checkout.accounts";
    public const string GuestCheckout = "checkout.guest";
    /// <summary>
    /// PerPage and FilterLimit belong to the catalog group even though they are declared away from
    /// the other catalog keys. Declaration order has no effect.
    /// </summary>
    public const string PerPage = "catalog.perPage";
    public const string ImageFocus = "images.focus";
    public const string FilterLimit = "catalog.filterLimit";
    public const string BrandFeaturedBadge = "brands.featuredBadge";
    public const string WithdrawIntro = "withdraw.intro";
    public const string ReturnAddress = "withdraw.returnAddress";
    public const string ReturnInfo = "withdraw.returnInfo";
    public const string BrandFeaturedHeading = "brands.featuredHeading";
    public const string Carrier = "track.carrier";
    public const string TrackingUrl = "track.url";
    public const string DownloadDays = "downloads.days";
    public const string DownloadLimit = "downloads.limit";
    public const string CustomCss = "design.customCss";
    public const string LowStock = "stock.low";
    /// <summary>
    /// RemindEnabled and RemindHours are the only keys with a two-level prefix, cart.remind.
    /// </summary>
    public const string RemindEnabled = "cart.remind.enabled";
    public const string RemindHours = "cart.remind.hours";
}
