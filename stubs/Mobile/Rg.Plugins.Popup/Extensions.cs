// Stands in for Rg.Plugins.Popup's Extensions namespace (package not served here): the app imports it and
// uses nothing from it.
namespace Rg.Plugins.Popup.Extensions
{
    internal static class NamespaceMarker { }
}
