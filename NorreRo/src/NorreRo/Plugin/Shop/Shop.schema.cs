using System.Text.Json.Serialization;

namespace NorreRo.Plugin.Shop;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(Address))]
[JsonSerializable(typeof(Product))]
[JsonSerializable(typeof(Brand))]
[JsonSerializable(typeof(Category))]
[JsonSerializable(typeof(Coupon))]
[JsonSerializable(typeof(Variant))]
[JsonSerializable(typeof(ShopAttribute))]
[JsonSerializable(typeof(ShippingRate))]
internal sealed partial class ShopJson : JsonSerializerContext;
