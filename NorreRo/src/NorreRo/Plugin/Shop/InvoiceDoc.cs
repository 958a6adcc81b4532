/*
 * Immutable record holding one invoice or credit note's printable content, plus helpers that
 * derive the title, label language, money text and dates from its own fields. Labels, locale and
 * money text all follow En and Currency, so these must be set when the record is built.
 */
using System.Globalization;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// One printable document's content.
/// </summary>
internal sealed record InvoiceDoc
{
    /// <summary>
    /// Only the exact value "credit" makes IsCredit true; any other value prints as an invoice.
    /// </summary>
    public string Kind { get; init; } = "invoice"; // "invoice" | "credit"
    public string Number { get; init; } = "";
    public string InvoiceNumber { get; init; } = "";
    public string OrderNumber { get; init; } = "";
    public DateTime IssuedUtc { get; init; } = DateTime.UtcNow;
    public DateTime? PaidUtc { get; init; }
    public bool En { get; init; }
    public string Currency { get; init; } = "EUR";

    public string SellerName { get; init; } = "";
    public string SellerAddress { get; init; } = "";
    public string SellerEmail { get; init; } = "";
    public string SellerPhone { get; init; } = "";
    public string SellerVatId { get; init; } = "";
    public string SellerTaxNumber { get; init; } = "";

    public string Billing { get; init; } = "";
    public string Shipping { get; init; } = "";
    public IReadOnlyList<DocLine> Lines { get; init; } = [];
    public IReadOnlyList<TaxGroup> Groups { get; init; } = [];
    /// <summary>
    /// Kept as given; nothing here sums Lines or Groups into it.
    /// </summary>
    public long TotalCents { get; init; }

    public bool SmallBusiness { get; init; }

    public string TaxNote { get; init; } = "";
    public string BankInfo { get; init; } = "";
    public string Footer { get; init; } = "";
    public string Logo { get; init; } = "";
    public string Accent { get; init; } = "#111111";

    public bool IsCredit => Kind == "credit";
    public string Locale => En ? "en" : "de";
    /// <summary>Tax lines are suppressed only for small businesses.</summary>
    public bool ShowTax => !SmallBusiness;

    /// <summary>
    /// Picks one of two caller-supplied texts, e.g. L("Rechnung", "Invoice") gives "Invoice" when
    /// En is true.
    /// </summary>
    public string L(string de, string en) => En ? en : de;
    public string M(long cents) => Money.Format(cents, Currency, Locale);
    public string Title => IsCredit ? L("Gutschrift", "Credit note") : L("Rechnung", "Invoice");
    /// <summary>
    /// Static, so it ignores En: both languages get dd.MM.yyyy after ShopTime.Local, and invariant
    /// culture keeps the dots fixed.
    /// </summary>
    public static string D(DateTime d) => ShopTime.Local(d).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
}
