using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(WriteIndented = false, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(Address))]
[JsonSerializable(typeof(Product))]
[JsonSerializable(typeof(Brand))]
[JsonSerializable(typeof(Category))]
[JsonSerializable(typeof(Coupon))]
[JsonSerializable(typeof(Variant))]
[JsonSerializable(typeof(ShopAttribute))]
[JsonSerializable(typeof(ShippingRate))]
internal sealed partial class ShopJson : JsonSerializerContext { }
