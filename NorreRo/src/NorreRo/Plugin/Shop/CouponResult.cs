namespace NorreRo.Plugin.Shop;

/// <summary>One coupon applied to one cart — the cart itself, and the coupon, or only the reason it would not.</summary>
internal sealed record CouponResult(PricedCart Cart, Coupon? Coupon, string? Problem);
