// Test code only: what the shopper does on the payment services' own pages, the one way a payment of the
// payments stand-in (stubs/Payments) becomes paid. The stand-in itself takes no payment.
using System.Text.Json.Nodes;

namespace Payments;

static class PaymentsPaid
{
    /// <summary>
    /// Test code only: the shopper paid on Stripe's page. The open session becomes complete and paid, with a
    /// succeeded payment intent and charge for its total. Returns the checkout.session.completed event Stripe
    /// would then send, as JSON text.
    /// </summary>
    public static string PaySession(this StripeStandIn stripe, string sessionId)
    {
        lock (stripe._lock)
        {
            var s = stripe.Session(sessionId) ?? throw new InvalidOperationException("no such session " + sessionId);
            if ((string?)s["status"] != "open") throw new InvalidOperationException("session is " + s["status"]);
            var live = (bool)s["livemode"]!;
            var pi = Ids.Stripe("pi");
            var ch = Ids.Stripe("ch");
            stripe._charges[ch] = new JsonObject
            {
                ["id"] = ch, ["object"] = "charge", ["amount"] = s["amount_total"]!.DeepClone(), ["amount_refunded"] = 0L,
                ["refunded"] = false, ["currency"] = s["currency"]!.DeepClone(), ["payment_intent"] = pi, ["paid"] = true,
                ["status"] = "succeeded", ["livemode"] = live,
            };
            stripe._intents[pi] = new JsonObject
            {
                ["id"] = pi, ["object"] = "payment_intent", ["amount"] = s["amount_total"]!.DeepClone(),
                ["currency"] = s["currency"]!.DeepClone(), ["status"] = "succeeded", ["latest_charge"] = ch,
                ["metadata"] = s["metadata"]!.DeepClone(), ["livemode"] = live,
            };
            s["status"] = "complete";
            s["payment_status"] = "paid";
            s["payment_intent"] = pi;
            return StripeStandIn.Event("checkout.session.completed", s, live);
        }
    }

    /// <summary>Test code only: the payer approved the order on PayPal's page, so it can now be captured.</summary>
    public static void Approve(this PayPalStandIn paypal, string orderId)
    {
        lock (paypal._lock)
        {
            var o = paypal._orders.GetValueOrDefault(orderId) ?? throw new InvalidOperationException("no such order " + orderId);
            if ((string?)o["status"] is not ("CREATED" or "PAYER_ACTION_REQUIRED")) throw new InvalidOperationException("order is " + o["status"]);
            o["status"] = "APPROVED";
        }
    }
}
