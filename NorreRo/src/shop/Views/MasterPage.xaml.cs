/*
 * Builds a side menu whose labels open screens when tapped, and most of them branch on the user id
 * from General.GetUsersDetail(). A positive id sets the last label to "Logout"; otherwise it reads
 * "Login". That check runs at construction and again each time the page appears. The two wiring
 * labels set the shared General.WireTypeId to 1 or 2 before opening Main modally. The checkout,
 * account and logout labels show ShowPopupDemo as a popup when the id is zero, and otherwise open
 * their own screen.
 */
using Acr.UserDialogs;
using Rg.Plugins.Popup.Services;
using Shop.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Shop.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterPage : ContentPage
    {
        /// <summary>
        /// This repeats the constructor's check because the constructor runs only once, so the
        /// label text would stay stale if the user id changes while this page instance is kept.
        /// </summary>
        protected override void OnAppearing()
        {
            if(General.GetUsersDetail().UserId > 0)
            {
                lblLogout.Text = "Logout";
            }
            else
            {
                lblLogout.Text = "Login";
            }
        }
        public MasterPage()
        {
            InitializeComponent();

            if (General.GetUsersDetail().UserId > 0)
            {
                lblLogout.Text = "Logout";
            }
            else
            {
                lblLogout.Text = "Login";
            }

            // Each handler reads General state when the label is tapped, not when the handler is
            // attached.
            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += (s, e) => {
                General.WireTypeId = 1;
                Navigation.PushModalAsync(new Main());
            };
            lblGeneralWiring.GestureRecognizers.Add(tapGesture);

            var tapGesture2 = new TapGestureRecognizer();
            tapGesture2.Tapped += (s, e) => {
                General.WireTypeId = 2;
                Navigation.PushModalAsync(new Main());
            };
            lblFlexWiring.GestureRecognizers.Add(tapGesture2);

            var tapGesture3 = new TapGestureRecognizer();
            tapGesture3.Tapped += (s, e) => {

                // Only an id of exactly zero shows the popup; any other value opens CheckOut.
                if(General.GetUsersDetail().UserId == 0)
                {
                    PopupNavigation.PushAsync(new ShowPopupDemo(), true);
                }
                else
                {
                    Navigation.PushModalAsync(new CheckOut());
                }
                
            };
            lblCheckout.GestureRecognizers.Add(tapGesture3);

            var tapGesture4 = new TapGestureRecognizer();
            tapGesture4.Tapped += (s, e) => {

                if (General.GetUsersDetail().UserId == 0)
                {
                    PopupNavigation.PushAsync(new ShowPopupDemo(), true);
                }
                else
                {
                    PopupNavigation.PushAsync(new MyAccount(), true);
                }

            };
            lblAccount.GestureRecognizers.Add(tapGesture4);

            var tapGesture5 = new TapGestureRecognizer();
            tapGesture5.Tapped += (s, e) => {
                var userDialogs = UserDialogs.Instance;

                if (General.GetUsersDetail().UserId == 0)
                {
                    PopupNavigation.PushAsync(new ShowPopupDemo(), true);
                }
                else
                {
                    // The order matters here: data is saved and the alert is shown, then
                    // WireTypeId is reset to 1 before Main is pushed, the same value the general
                    // wiring tap uses.
                    General.SaveData("");
                    userDialogs.Alert("Logout successfully");
                    General.WireTypeId = 1;
                    Navigation.PushModalAsync(new Main());
                }
                
            };
            lblLogout.GestureRecognizers.Add(tapGesture5);
        }
    }
}
