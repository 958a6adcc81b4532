/*
 * A shipping rate per zone, with amounts in integer cents.
 */
namespace NorreRo.Plugin.Shop;

public sealed record ShippingRate(
    long Id,
    string Zone,
    string Kind,
    long AmountCents,
    long ThresholdCents,
    int Sort,
    bool Active);
