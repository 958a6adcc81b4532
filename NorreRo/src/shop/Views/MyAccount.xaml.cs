/*
 * A popup page whose two tappable labels store the chosen order list in a shared static field,
 * close the popup and open the order status page modally.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Shop.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyAccount : Rg.Plugins.Popup.Pages.PopupPage
    {
        #region Core Features

        #region Constructor(s)

        public MyAccount()
        {
            InitializeComponent();

            var completedTap = new TapGestureRecognizer();
            completedTap.Tapped += (s, e) =>
            {
                // The id is set before OrderStatus is constructed, so it is already in place when
                // that page is built; 1 is used for the completed label and 2 for the pending
                // label.
                Models.General.OrderStatusId = 1;
                // Neither call is awaited, so the modal push begins without waiting for the popup
                // to finish closing.
                Rg.Plugins.Popup.Services.PopupNavigation.PopAsync();
                Navigation.PushModalAsync(new OrderStatus());
            };
            lblCompletedOrders.GestureRecognizers.Add(completedTap);

            var pendingTap = new TapGestureRecognizer();
            pendingTap.Tapped += (s, e) =>
            {
                Models.General.OrderStatusId = 2;
                Rg.Plugins.Popup.Services.PopupNavigation.PopAsync();
                Navigation.PushModalAsync(new OrderStatus());
            };
            lblPendingOrders.GestureRecognizers.Add(pendingTap);
        }

        #endregion Constructor(s)

        #endregion Core Features
    }
}
