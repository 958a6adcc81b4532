/*
 * Maps kind text to digital or physical; anything except exactly "digital", including null,
 * becomes physical.
 */
namespace NorreRo.Plugin.Shop;

// Product kinds stored as text, not an enum index.
internal static class ProductKind
{
    public const string Physical = "physical";
    public const string Digital = "digital";   // no shipping

    public static string Normalise(string kind) => kind == Digital ? Digital : Physical;
}
