// Stands in for Rg.Plugins.Popup's PopupPage (package not served here): a page shown above the app's pages
// by PopupNavigation, with the animation its XAML sets.
using Rg.Plugins.Popup.Animations;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        /// <summary>How the popup would appear and go; a screen without animation ignores it.</summary>
        public ScaleAnimation Animation { get; set; }
    }
}
