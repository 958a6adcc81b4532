using System.Text.Json.Serialization;

namespace NorreRo.Plugin.Shop;

/// <summary>
/// AOT / trimming-safe JSON context for the Shop plugin's models. Generated at
/// compile time, so serializing these types never needs reflection.
/// </summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(Product))]
[JsonSerializable(typeof(Brand))]
[JsonSerializable(typeof(Category))]
[JsonSerializable(typeof(Variant))]
[JsonSerializable(typeof(ShopAttribute))]
[JsonSerializable(typeof(Coupon))]
[JsonSerializable(typeof(Address))]
[JsonSerializable(typeof(ShippingRate))]
internal sealed partial class ShopJson : JsonSerializerContext;
