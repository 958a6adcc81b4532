/*
 * Provides one shared, fixed default card view for pages without their own choice.
 */
namespace NorreRo.Plugin.Shop;

internal static partial class ShopPublic
{
    /// Which parts of a catalogue card show — each a page's own choice.
    internal readonly partial record struct CardView
    {
        /// <summary>
        /// Being static readonly, this field cannot be reassigned after type initialisation.
        /// </summary>
        public static readonly CardView Default = new(true, true, false);
    }
}
