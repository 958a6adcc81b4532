/*
 * Serves one data page that either returns a CSV download or renders the export and import forms,
 * optionally showing an import result. DataAsync decides from the request: an export kind from a
 * POST form or the export query parameter leads to the template or ExportAsync, and nothing else
 * is rendered. An import POST reads up to two uploads through Read and passes their text to the
 * product import; ReportCard then shows that report above the forms. Filters go through Pick, so
 * the same field names work as form fields on POST and as query parameters on GET links.
 */
using System.Globalization;
using System.Text;
using NorreRo.Plugin.Abstractions;

// Admin handler for /admin/p/shop/data: CSV export of orders, order lines, customers, products
// and variants, plus a two-file product import. Rows are built in ShopExport; this file takes
// filters off the form, loads the data and hands it over as a download or a result page.
namespace NorreRo.Plugin.Shop;

internal static class ShopAdminData {
  private const string Section = "/admin/p/shop";
  private static readonly string[] Kinds =
    ["orders", "items", "customers", "products", "variants"];

  public static async Task<PluginResult> DataAsync(
      IPluginContext ctx, CancellationToken ct) {
    RequestData req = ctx.Request;
    ShopStore store = new(ctx.Data);
    ShopConfig cfg = ShopConfig.From(ctx.Settings);
    string? Pick(string k) => req.IsPost ? req.F(k) : req.Q(k);

    ShopExport.ImportReport? report = null;
    UiNode? problem = null;

    // A POST with action "export" reads the kind from the form; any other request reads the
    // "export" query parameter. An unknown kind falls through to the normal page.
    string export = req.IsPost && req.Action == "export" ? req.F("kind") : req.Q("export");
    if (export.Length > 0) {
      // The template is checked first because it is not one of Kinds.
      if (export == "template")
        return File(ShopExport.TemplateBytes(ShopCsv.Of(Pick("format"))), "shop-products-template.csv");
      if (Array.IndexOf(Kinds, export) >= 0)
        return await ExportAsync(ctx, store, cfg, export, Pick, ct);
    }

    if (req.IsPost && req.Action == "import") {
      UploadedFile? products = req.File("products"), variants = req.File("variants");
      if (products is null && variants is null)
        problem = Ui.Alert(ctx.T("shop.data.noFile"), UiTone.Warning);
      else if ((products?.Length ?? 0) > 2 << 20 || (variants?.Length ?? 0) > 2 << 20)
        problem = Ui.Alert(ctx.T("shop.data.tooBig"), UiTone.Danger);
      else
        report = await ShopExport.ImportProductsAsync(ctx, store, cfg,
          Read(products), Read(variants), req.F("dry") == "1", ct);
    }

    string[] periods = ["30d", "month", "lastmonth", "year", "lastyear", "all", "custom"];
    UiCard down = Ui.Card(ctx.T("shop.data.export"),
      Ui.Muted(ctx.T("shop.data.exportHelp")),
      Ui.Form([Ui.Hidden("action", "export"),
        Ui.Select("kind", ctx.T("shop.data.what"), "orders",
          [.. Kinds.Select(k => Ui.Option(k, ctx.T("shop.data.k." + k)))]),
        Ui.Select("period", ctx.T("shop.data.period"), "month",
          [.. periods.Select(k => Ui.Option(k, ctx.T("shop.rep.p." + k)))]),
        Ui.Inline(Ui.Input("from", ctx.T("shop.rep.from"), "", UiInputType.Date),
          Ui.Input("to", ctx.T("shop.rep.to"), "", UiInputType.Date)),
        Ui.Select("status", ctx.T("shop.data.status"), "",
          [Ui.Option("", ctx.T("shop.data.allStatus")),
            .. OrderStatus.All.Select(s => Ui.Option(s, ctx.T("shop.status." + s)))]),
        Ui.Select("format", ctx.T("shop.data.format"), "de",
          [Ui.Option("de", ctx.T("shop.data.fmtDe")), Ui.Option("intl", ctx.T("shop.data.fmtIntl"))]),
        Ui.Muted(ctx.T("shop.data.periodNote")),
        Ui.FormActions(Ui.Submit(ctx.T("shop.data.download")))]) with { Narrow = true });

    UiCard up = Ui.Card(ctx.T("shop.data.import"),
      Ui.Muted(ctx.T("shop.data.importHelp")),
      Ui.Form([Ui.Hidden("action", "import"), Ui.File("products", ctx.T("shop.data.fileProducts"), ".csv,text/csv"),
        Ui.File("variants", ctx.T("shop.data.fileVariants"), ".csv,text/csv"),
        Ui.Checkbox("dry", ctx.T("shop.data.dry"), report is null || report.DryRun),
        Ui.FormActions(Ui.Submit(ctx.T("shop.data.run")),
          Ui.Button(ctx.T("shop.data.template"), Section + "/data?export=template",
            UiButtonKind.Secondary, icon: "ti-file-download"))]) with { Upload = true, Narrow = true },
      Ui.Muted(ctx.T("shop.data.importRules")));

    var kids = new List<UiNode> { Ui.PageHead(title: ctx.T("shop.tab.data")), problem };
    if (report is not null) kids.Add(ReportCard(ctx, report));
    kids.Add(Ui.Columns([down], [up]));
    return PluginResult.Page(Ui.Stack([.. kids]), ctx.T("shop.tab.data"));
  }

  private static UiNode ReportCard(IPluginContext ctx, ShopExport.ImportReport r) {
    // A fatal error replaces the whole result card with a single alert.
    if (r.Fatal is not null) return Ui.Alert(r.Fatal, UiTone.Danger);
    var kids = new List<UiNode> {
      Ui.Alert(ctx.T(r.DryRun ? "shop.data.drySummary" : "shop.data.summary",
        r.Created, r.Updated, r.Skipped, r.CategoriesMade),
        r.Skipped > 0 ? UiTone.Warning : UiTone.Success) };
    if (r.Ignored.Count > 0)
      kids.Add(Ui.Muted(ctx.T("shop.data.ignored") + " " + string.Join(", ", r.Ignored)));
    kids.Add(Ui.Table(Ui.Column(ctx.T("shop.data.row")), Ui.Column(ctx.T("shop.item")),
      Ui.Column(ctx.T("shop.adm.status")),
      rows: r.Lines.Select(l => Ui.Row(l.Row.ToString(CultureInfo.InvariantCulture), l.Subject,
        Ui.Badge(l.Outcome, l.Ok ? UiTone.Success : UiTone.Warning))),
      pageSize: 50, empty: "—"));
    return Ui.Card(ctx.T("shop.data.result"), [.. kids]);
  }

  // A missing file stays null, which means "this file stays as it was". Strict UTF-8 is tried
  // first; a file saved by Excel as ANSI fails that check and is read as Latin-1 instead of
  // arriving as mojibake.
  private static string? Read(UploadedFile? f) {
    if (f is null) return null;
    using MemoryStream ms = new();
    // The inner using closes the upload stream before decoding starts.
    using (Stream st = f.OpenRead()) st.CopyTo(ms);
    byte[] bytes = ms.ToArray();
    try {
      // The second constructor argument makes invalid byte sequences throw, which triggers the
      // fallback. Latin-1 maps every byte to a character, so the fallback itself cannot fail.
      return new UTF8Encoding(false, true).GetString(bytes);
    } catch (DecoderFallbackException) {
      return Encoding.Latin1.GetString(bytes);
    }
  }

  private static PluginResult File(byte[] bytes, string name) =>
    PluginResult.File(bytes, "text/csv; charset=utf-8", name);

  // ---------------------------------------------------------------------
  // Export
  // ---------------------------------------------------------------------

  private static async Task<PluginResult> ExportAsync(IPluginContext ctx, ShopStore store,
      ShopConfig cfg, string kind, Func<string, string?> pick, CancellationToken ct) {
    ShopCsv.Format f = ShopCsv.Of(pick("format"));
    // "Today" is taken in shop-local time, so period bounds and the file-name stamp follow the
    // local date rather than UTC.
    DateOnly today = DateOnly.FromDateTime(ShopTime.Local(DateTime.UtcNow));
    // A request without a period, such as a GET link, exports everything, even though the form
    // preselects "month".
    ShopReports.Period period = ShopReports.Resolve(
      string.IsNullOrEmpty(pick("period")) ? "all" : pick("period")!,
      pick("from"), pick("to"), today);
    string stamp = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    // The "all" period adds nothing to the file name; any other period appends both bounds as
    // "-yyyyMMdd-yyyyMMdd".
    string span = period.Key == "all" ? ""
      : $"-{period.From:yyyyMMdd}-{period.To:yyyyMMdd}";
    // Orders and order lines are filtered by period and status. Customers, products and variants
    // are full snapshots named with today's date. The default arm covers "variants", because the
    // kind was already checked against Kinds.
    return kind switch {
      "orders" => File(await ShopExport.OrdersAsync(store, f, period.From, period.To,
        pick("status"), ct), "shop-orders" + span + ".csv"),
      "items" => File(await ShopExport.ItemsAsync(store, f, period.From, period.To,
        pick("status"), ct), "shop-order-lines" + span + ".csv"),
      "customers" => File(await ShopExport.CustomersAsync(store, cfg, f, ct),
        "shop-customers-" + stamp + ".csv"),
      "products" => File(await ShopExport.ProductsAsync(store, f, ct),
        "shop-products-" + stamp + ".csv"),
      _ => File(await ShopExport.VariantsAsync(store, f, ct),
        "shop-variants-" + stamp + ".csv") };
  }
}
