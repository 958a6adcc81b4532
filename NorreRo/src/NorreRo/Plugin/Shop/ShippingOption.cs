namespace NorreRo.Plugin.Shop;

/// <summary>A shipping method the shopper can pick at checkout, with its price.</summary>
internal sealed record ShippingOption(ShippingRate Rate, long PriceCents);
