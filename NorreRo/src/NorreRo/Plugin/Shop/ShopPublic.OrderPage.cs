/*
 * Renders a customer's order page and handles the two POST actions on it: cancelling an unpaid
 * order and restarting payment with Stripe or PayPal. The order is looked up by number and checked
 * against the query token. POSTs either redirect or leave a message. A return from a provider
 * settles the payment and reloads the order, so everything below shows the fresh status. The page
 * is built from separate HTML fragments (head, messages, steps, payment box, items, history,
 * sidebar). They are passed to the page host both joined and one by one.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

internal static partial class ShopPublic
{
    public static async Task<PluginResult> OrderAsync(IPluginContext ctx, CancellationToken ct)
    {
        var cfg = ShopConfig.From(ctx.Settings);
        var store = ShopStore.Public(ctx);
        var order = await store.OrderByNumberAsync(ctx.Request.R("number"), ct);
        // A missing order and a denied access get the same 404 page, so the response does not
        // reveal whether an order number exists.
        if (order == null || !ShopAccess.May(ctx, order, ctx.Request.Q("t")))
            return await ShopHtml.PageAsync(ctx, cfg, ctx.T("shop.notFound"),
                $"<h1>{ShopHtml.E(ctx.T("shop.notFound"))}</h1>",
                status: 404, noIndex: true);
        var token = ctx.Request.Q("t");
        // The return URL keeps the token so that redirects and form posts back to this page still
        // pass the access check; for example, number "A-1" with token "x" gives
        // "/shop/order/A-1?t=x".
        var back = "/shop/order/" + Uri.EscapeDataString(order.Number)
                 + (token.Length > 0 ? "?t=" + Uri.EscapeDataString(token) : "");
        // Amounts, dates and invoice links of this page. An invoice link carries the same token as
        // the page, so InvoiceAsync grants the same access; a null number asks for the order's
        // invoice, any other the named credit note, and pdf asks for the file. The link comes back
        // escaped for the attribute it goes into.
        string Money(ShopConfig c, long cents) => M(ctx, c, cents);
        string Aby(DateTime utc) => LocalDate(utc);
        string InvoiceLink(string? number, bool pdf)
        {
            var query = new List<string>();
            if (pdf) query.Add("pdf=1");
            if (token.Length > 0) query.Add("t=" + Uri.EscapeDataString(token));
            if (number is not null) query.Add("doc=" + Uri.EscapeDataString(number));
            return ShopHtml.E("/shop/invoice/" + Uri.EscapeDataString(order.Number) + (query.Count > 0 ? "?" + string.Join("&", query) : ""));
        }
        string? message = null;
        string messageKind = "info";

        if (ctx.Request.IsPost)
        {
            // Cancelling is only honoured while payment is outstanding; a cancel POST for any
            // other status falls through and just renders the page.
            if (ctx.Request.Action == "cancel" && order.Status == "awaiting_payment")
            {
                await ShopOrders.CancelAsync(ctx, cfg, order.Id, "customer", "customer",
                    "Vom Kunden storniert", notifyCustomer: true, ct);
                // Redirecting after the POST means a reload does not submit the cancellation
                // again.
                return PluginResult.Redirect(back);
            }
            // The same provider-and-readiness condition decides below whether the retry button is
            // shown, so a retry is only accepted where the button could have appeared.
            if (ctx.Request.Action == "retry" && order.Status == "awaiting_payment"
                && ((order.PaymentProvider == "stripe" && cfg.StripeReady)
                 || (order.PaymentProvider == "paypal" && cfg.PayPalReady)))
            {
                PaymentStart ret;
                if (order.PaymentProvider == "paypal")
                {
                    var items = await store.ItemsAsync(order.Id, ct);
                    ret = await PayPalPayments.RestartAsync(ctx, cfg, order, items, ct);
                }
                else
                {
                    var items = await store.ItemsAsync(order.Id, ct);
                    ret = await StripePayments.RestartAsync(ctx, cfg, order, items, ct);
                }
                // A non-empty URL sends the customer to the provider; otherwise rendering
                // continues with the provider's error, or the generic payment error, shown as an
                // error alert.
                if (ret.RedirectUrl is { Length: > 0 })
                    return PluginResult.RedirectExternal(ret.RedirectUrl);
                message = ret.Error ?? ctx.T("shop.err.payment");
                messageKind = "error";
            }
        }
        // Runs only while the order is still unpaid, so revisiting the return URL after payment
        // does not reconcile again; the order is reloaded because reconciling may change its
        // status, which all later checks read.
        if (order.Status == "awaiting_payment" && ctx.Request.Q("paid") == "1")
        {
            // Rückkehr von Stripe: Bestätigung oder Zahlungsart ausstehend; den Ausgang gleich prüfen.
            await StripePayments.ReconcileAsync(ctx, cfg, order, ct);
            order = await store.OrderAsync(order.Id, ct);
        }
        // The same pattern applies for PayPal: capture only while unpaid, then reload so the page
        // reflects the capture result.
        if (order.Status == "awaiting_payment" && ctx.Request.Q("paypal") == "1")
        {
            // Rückkehr von PayPal: den Ausgang gleich erfassen.
            await PayPalPayments.CaptureAsync(ctx, cfg, order, ct);
            order = await store.OrderAsync(order.Id, ct);
        }

        var items2 = await store.ItemsAsync(order.Id, ct);
        var events = await store.EventsAsync(order.Id, ct);
        var head = $"<div class=\"shop-ordhead\"><h1>{ShopHtml.E(ctx.T("shop.orderNo", order.Number))}</h1>"
                 + $"{ShopHtml.StatusBadge(ctx, order.Status)}<span class=\"shop-muted\">{ShopHtml.E(Aby(order.CreatedUtc))}</span></div>";
        var msg = new StringBuilder();
        if (message != null) msg.Append(ShopHtml.Alert(message, messageKind));
        // After checkout or a provider return, the thank-you text follows the current status:
        // unpaid bank orders get the bank text, other unpaid orders the pending text as info, and
        // paid ones the paid text as ok.
        if (ctx.Request.Q("new") == "1" || ctx.Request.Q("paid") == "1" || ctx.Request.Q("paypal") == "1")
            msg.Append(ShopHtml.Alert(order.Status == "awaiting_payment"
                ? ctx.T(order.PaymentProvider == "bank" ? "shop.thanksBank" : "shop.thanksPending")
                : ctx.T("shop.thanksPaid"), order.Status == "awaiting_payment" ? "info" : "ok"));
        // The provider-cancelled hint is suppressed once the order is no longer awaiting payment.
        if (ctx.Request.Q("cancelled") == "1" && order.Status == "awaiting_payment")
            msg.Append(ShopHtml.Alert(ctx.T("shop.paymentCancelled"), "info"));

        // Status-Leiste (nur im regulären Lauf).
        var steps = new StringBuilder();
        // Cancelled and refunded orders get no progress bar.
        if (order.Status is not ("cancelled" or "refunded"))
        {
            // Any status other than the first three counts as the last step. For example, "paid"
            // gives 1, so step 0 is "done", step 1 is "done now" and steps 2 and 3 stay plain.
            var at = order.Status switch
            {
                "awaiting_payment" => 0,
                "paid" => 1,
                "shipped" => 2,
                _ => 3
            };
            // Each pair is a label key and the event kind whose time is shown; the last step is
            // labelled "done" but takes its time from "delivered" events.
            var list = new[] { ("placed", "placed"), ("paid", "paid"), ("shipped", "shipped"), ("done", "delivered") };
            steps.Append("<ol class=\"shop-steps\">");
            for (var i = 0; i < list.Length; i++)
            {
                // The last matching event wins, so a repeated event shows its latest time; a step
                // shows a time only when it is reached and such an event exists.
                var when = events.Where(e => e.Kind == list[i].Item2).Select(e => (DateTime?)e.CreatedUtc).LastOrDefault();
                steps.Append($"<li class=\"{(i < at ? "done" : i == at ? "done now" : "")}\">{ShopHtml.E(ctx.T("shop.step." + list[i].Item1))}"
                           + $"{(i <= at && when != null ? $"<small>{ShopHtml.E(Aby(when.Value))}</small>" : "")}</li>");
            }
            steps.Append("</ol>");
        }

        var payHtml = new StringBuilder();
        if (order.Status == "awaiting_payment")
        {
            payHtml.Append("<div class=\"shop-box shop-paybox\">");
            if (order.PaymentProvider == "bank")
                payHtml.Append($"<div class=\"shop-pre\">{ShopHtml.E(Payments.BankInstructions(ctx, cfg, order))}</div>");
            else if ((order.PaymentProvider == "stripe" && cfg.StripeReady)
                  || (order.PaymentProvider == "paypal" && cfg.PayPalReady))
                payHtml.Append($"<p>{ShopHtml.E(ctx.T("shop.payNow"))}</p><form method=\"post\" action=\"{ShopHtml.E(back)}\" class=\"shop-actions\">{Csrf(ctx)}" +
                               $"<input type=\"hidden\" name=\"action\" value=\"retry\"><button class=\"shop-btn\" type=\"submit\">{ShopHtml.E(ctx.T("shop.payAgain"))}</button></form>");
            payHtml.Append($"<form method=\"post\" action=\"{ShopHtml.E(back)}\" style=\"margin-top:12px\" data-confirm=\"{ShopHtml.E(ctx.T("shop.cancelConfirm"))}\">{Csrf(ctx)}" +
                           $"<input type=\"hidden\" name=\"action\" value=\"cancel\"><button class=\"shop-btn ghost\" type=\"submit\">{ShopHtml.E(ctx.T("shop.cancelOrder"))}</button></form></div>");
        }

        // Only positive, distinct product IDs are fetched; lines without a matching product get an
        // image span without a style.
        var thumbs = (await store.ProductsByIdsAsync(items2.Select(i => i.ProductId).Where(id => id > 0).Distinct(), ct)).ToDictionary(p => p.Id);
        var itemsHtml = new StringBuilder($"<section class=\"shop-card-box\"><h2>{ShopHtml.E(ctx.T("shop.item"))}</h2>");
        foreach (var l in items2)
        {
            var img = "<span class=\"img\"" + (thumbs.TryGetValue(l.ProductId, out var p) ? ShopImages.Style(ctx, cfg, p, 320) : "") + "></span>";
            itemsHtml.Append($"<div class=\"shop-oline\">{img}<div><div class=\"t\">{ShopHtml.E(l.DisplayTitle)}</div>"
                           + $"<div class=\"shop-muted shop-small\">{l.Qty} × {ShopHtml.E(Money(cfg, l.UnitCents))}</div></div>"
                           + $"<div class=\"p\">{ShopHtml.E(Money(cfg, l.LineCents))}</div></div>");
        }
        itemsHtml.Append("</section>");

        // Historie: was dem Kunden etwas sagt.
        string[] visible = { "placed", "paid", "shipped", "delivered", "cancelled", "refund" };
        // Only these kinds are listed, in the order the events come back from the store.
        var rows = events.Where(e => visible.Contains(e.Kind)).ToList();
        var historyHtml = new StringBuilder();
        if (rows.Count > 0)
        {
            historyHtml.Append($"<section class=\"shop-card-box\"><h2>{ShopHtml.E(ctx.T("shop.history"))}</h2><div class=\"shop-small\">");
            // Times are converted with ShopTime.Local and printed with a fixed pattern and the
            // invariant culture, so the format does not follow the visitor's locale.
            foreach (var e in rows)
                historyHtml.Append($"<div><span class=\"shop-muted\">{ShopTime.Local(e.CreatedUtc).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)}</span> — {ShopHtml.E(ctx.T("shop.event." + e.Kind))}</div>");
            historyHtml.Append("</div></section>");
        }

        // Seitenleiste: Summen, Versand, Rechnung, Adresse, Downloads.
        var sideHtml = new StringBuilder("<div class=\"shop-card-box\"><div class=\"shop-sum\">");
        sideHtml.Append($"<div><span>{ShopHtml.E(ctx.T("shop.subtotal"))}</span><span>{ShopHtml.E(Money(cfg, order.SubtotalCents))}</span></div>");
        // The discount line appears only for a positive discount and is shown with a minus sign.
        if (order.DiscountCents > 0)
            sideHtml.Append($"<div><span>{ShopHtml.E(ctx.T("shop.coupon.line", order.CouponCode))}</span><span>−{ShopHtml.E(Money(cfg, order.DiscountCents))}</span></div>");
        // A named shipping method shows the shipping line even when the cost is zero, so free
        // shipping still lists its method.
        if (order.ShippingCents > 0 || order.ShippingMethod.Length > 0)
            sideHtml.Append($"<div><span>{ShopHtml.E(ctx.T("shop.shipping"))}{(order.ShippingMethod.Length > 0 ? " (" + ShopHtml.E(order.ShippingMethod) + ")" : "")}</span>"
                           + $"<span>{ShopHtml.E(Money(cfg, order.ShippingCents))}</span></div>");
        sideHtml.Append($"<div class=\"total\"><span>{ShopHtml.E(ctx.T("shop.total"))}</span><span>{ShopHtml.E(Money(cfg, order.TotalCents))}</span></div>");
        // The refunded amount is shown under the total as a separate line; the total itself is
        // printed unchanged.
        if (order.RefundedCents > 0)
            sideHtml.Append($"<div><span>{ShopHtml.E(ctx.T("shop.refunded"))}</span><span>−{ShopHtml.E(Money(cfg, order.RefundedCents))}</span></div>");
        sideHtml.Append("</div></div>");
        // The carrier name and the tracking link are each optional; the number alone is shown when
        // neither is available.
        if (order.Tracking.Length > 0)
        {
            var turl = ShopTracking.UrlOf(cfg, order);
            var tname = ShopTracking.NameOf(cfg, order);
            sideHtml.Append($"<div class=\"shop-card-box shop-track\"><h2>{ShopHtml.E(ctx.T("shop.tracking"))}</h2>"
                          + $"{(tname.Length > 0 ? $"<div class=\"shop-muted shop-small\">{ShopHtml.E(tname)}</div>" : "")}"
                          + $"<p class=\"num\"><strong>{ShopHtml.E(order.Tracking)}</strong></p>");
            if (turl.Length > 0)
                sideHtml.Append($"<a class=\"shop-btn big\" href=\"{ShopHtml.E(turl)}\" target=\"_blank\" rel=\"noopener noreferrer\">{ShopHtml.E(ctx.T("shop.trackShipment"))}</a>");
            sideHtml.Append("</div>");
        }
        if (ShopWithdrawals.Offered(order))
        {
            sideHtml.Append($"<div class=\"shop-card-box shop-wd-box\"><h2>{ShopHtml.E(ctx.T("shop.wd.title"))}</h2>"
                          + $"<p class=\"shop-muted shop-small\">{ShopHtml.E(ctx.T("shop.wd.boxText"))}</p>"
                          + $"<a class=\"shop-btn ghost\" href=\"{ShopHtml.E(ShopWithdrawals.LinkFor(order, true))}\">{ShopHtml.E(ctx.T("shop.wd.button"))}</a></div>");
        }
        sideHtml.Append($"<div class=\"shop-card-box\"><h2>{ShopHtml.E(ctx.T("shop.billingAddress"))}</h2><div class=\"shop-pre\">{ShopHtml.E(order.Billing.Lines(ctx.Locale))}</div>");
        // The shipping address is shown only when it is complete; otherwise only the billing
        // address appears.
        if (order.Shipping.IsComplete)
            sideHtml.Append($"<h2 style=\"margin-top:16px\">{ShopHtml.E(ctx.T("shop.shippingAddress"))}</h2><div class=\"shop-pre\">{ShopHtml.E(order.Shipping.Lines(ctx.Locale))}</div>");
        sideHtml.Append("</div>");
        // Downloads are listed only for statuses that OrderStatus.IsPaid accepts, and revoked
        // downloads are left out.
        if (OrderStatus.IsPaid(order.Status))
        {
            var dls = (await store.DownloadsOfOrderAsync(order.Id, ct)).Where(d => !d.Revoked).ToList();
            if (dls.Count > 0)
            {
                sideHtml.Append($"<div class=\"shop-card-box\"><h2>{ShopHtml.E(ctx.T("shop.downloads"))}</h2>");
                foreach (var d in dls)
                {
                    var f = await store.FileAsync(d.FileId, ct);
                    // A download whose file cannot be loaded is skipped rather than listed.
                    if (f == null) continue;
                    // The download link carries the same token as the page so that the download
                    // request can pass the same access check; a remaining count is shown only when
                    // MaxDownloads is positive.
                    sideHtml.Append($"<div style=\"margin-bottom:8px\"><a href=\"/shop/download/{ShopHtml.E(Uri.EscapeDataString(order.Number))}/{Intl(f.Id)}"
                                   + (token.Length > 0 ? "?t=" + ShopHtml.E(Uri.EscapeDataString(token)) : "")
                                   + $"\">{ShopHtml.E(f.FileName)}</a> <span class=\"shop-muted shop-small\">({ShopHtml.E(FileSize(f.Size))}"
                                   + (d.MaxDownloads > 0 ? ", " + ShopHtml.E(DownloadsLeft(ctx, d)) : "") + $", {ShopHtml.E(ctx.T("shop.dlUntil", Aby(d.ExpiresUtc)))})</span></div>");
                }
                sideHtml.Append("</div>");
            }
        }
        // Invoice and credit-note links appear only once an invoice number exists. The first
        // argument is null for the invoice and the credit-note number otherwise; true selects the
        // PDF link.
        if (order.InvoiceNumber.Length > 0)
        {
            var cns = await store.CreditNotesOfOrderAsync(order.Id, ct);
            sideHtml.Append($"<div class=\"shop-card-box\"><p style=\"margin:0\"><a class=\"shop-btn ghost\" href=\"{InvoiceLink(null, false)}\" target=\"_blank\" rel=\"noopener\">"
                          + $"{ShopHtml.E(ctx.T("shop.invoice"))} {ShopHtml.E(order.InvoiceNumber)}</a> <a href=\"{InvoiceLink(null, true)}\" style=\"margin-left:10px\">{ShopHtml.E(ctx.T("shop.pdf"))}</a></p>");
            foreach (var cn in cns)
                sideHtml.Append($"<p class=\"shop-small\" style=\"margin:10px 0 0\"><a href=\"{InvoiceLink(cn.Number, false)}\" target=\"_blank\" rel=\"noopener\">"
                              + $"{ShopHtml.E(ctx.T("shop.creditNote"))} {ShopHtml.E(cn.Number)}</a> ({ShopHtml.E(Money(cfg, cn.AmountCents))}) · <a href=\"{InvoiceLink(cn.Number, true)}\">{ShopHtml.E(ctx.T("shop.pdf"))}</a></p>");
            sideHtml.Append("</div>");
        }

        // The link back to the account's order list is offered only to a signed-in member.
        var back2 = ctx.Member != null ? $"<p style=\"margin-top:24px\"><a href=\"/konto/bestellungen\">← {ShopHtml.E(ctx.T("shop.myOrders"))}</a></p>" : "";
        var html = head + msg + steps + payHtml
                 + $"<div class=\"shop-orderpage\"><div class=\"shop-order-main\">{itemsHtml}{historyHtml}</div>"
                 + $"<aside class=\"shop-order-side\">{sideHtml}</aside></div>{back2}";
        // Each fragment is also passed by name, together with plain values like number, status and
        // total, so the page host receives both the joined HTML and the parts.
        var bauen = new Dictionary<string, string>
        {
            ["title"] = ctx.T("shop.orderNo", order.Number),
            ["number"] = order.Number,
            ["status"] = order.Status,
            ["status_label"] = ctx.T("shop.status." + order.Status),
            ["date"] = Aby(order.CreatedUtc),
            ["total"] = Money(cfg, order.TotalCents),
            ["head_html"] = head,
            ["message_html"] = msg.ToString(),
            ["steps_html"] = steps.ToString(),
            ["pay_html"] = payHtml.ToString(),
            ["items_html"] = itemsHtml.ToString(),
            ["history_html"] = historyHtml.ToString(),
            ["side_html"] = sideHtml.ToString(),
            ["back_html"] = back2
        };
        // The page is marked no-index, and no-referrer keeps the page URL, which may carry the
        // access token, out of the Referer header on outgoing links such as tracking.
        return (await ShopPageHost.RunAsync(ctx, "order", new PageView(null!, ctx.T("shop.orderNo", order.Number), null, bauen, html) { NoIndex = true }, ct))
            .WithHeader("Referrer-Policy", "no-referrer");
    }
}
