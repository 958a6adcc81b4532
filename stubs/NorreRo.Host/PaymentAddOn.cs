// Stands in for another plug-in on the NorreRo host that contributes a payment method to the shop: with the setting
// Host:PaymentAddOn (the method's label; empty, the default, is off) it answers shop.payment.methods with that one
// method and shop.payment.start for it with a redirect to the order's return URL. It takes no payment; its notice
// shop.payment.paid is raised by hand at /admin/site.
using System.Text.Json.Nodes;
using NorreRo.Plugin;

namespace NorreRo.Host;

public static class PaymentAddOn
{
    public static void Register(PluginHost host)
    {
        string Label() => host.Options.PaymentAddOn;
        host.Registry.On("shop.payment.methods", (_, _, _) => Task.FromResult<JsonNode?>(Label().Length == 0 ? null
            : new JsonObject { ["id"] = PluginText.Slugify(Label()), ["label"] = Label() }));
        host.Registry.On("shop.payment.start", (_, start, _) => Task.FromResult<JsonNode?>(
            Label().Length == 0 || (string?)start?["method"] != PluginText.Slugify(Label()) ? null
            : new JsonObject { ["redirect"] = (string?)start?["return_url"] }));
    }
}
