// Stands in for Rg.Plugins.Popup's static PopupNavigation (package not served here): a stack of popups shown
// above the application's pages. A pushed popup is parented to the application's main page, so its own
// Navigation.PushModalAsync reaches the application's modal stack.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        static readonly List<PopupPage> popupStack = new List<PopupPage>();

        /// <summary>The popups shown, the top one last.</summary>
        public static IReadOnlyList<PopupPage> PopupStack => popupStack;

        public static Task PushAsync(PopupPage page, bool animate = true)
        {
            page.Parent = Application.Current.MainPage;
            popupStack.Add(page);
            return Task.CompletedTask;
        }

        public static Task PopAsync(bool animate = true)
        {
            if (popupStack.Count == 0)
                throw new InvalidOperationException("No popup to pop");
            var page = popupStack[popupStack.Count - 1];
            popupStack.RemoveAt(popupStack.Count - 1);
            return Task.CompletedTask;
        }
    }
}
