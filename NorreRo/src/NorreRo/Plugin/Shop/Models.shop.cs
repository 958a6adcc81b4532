using System.Text.Json;
using System.Text.Json.Serialization;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Shop;

// JSON serializer context: the single place that exposes every shop type
// to System.Text.Json's source generator.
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
