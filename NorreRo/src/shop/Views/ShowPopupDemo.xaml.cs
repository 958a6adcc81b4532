/*
 * Popup page that takes an email address and password, looks up matching users through the shared
 * General helper, and on a match saves that user's fields and opens checkout. Both the close
 * button and a successful login pop this popup off the popup stack.
 */
namespace Shop.Views {
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class ShowPopupDemo : global::Rg.Plugins.Popup.Pages.PopupPage {
        
        public ShowPopupDemo() {
            this.InitializeComponent();
        }
        
        private async void Button_Clicked(object sender, global::System.EventArgs e)
        {
            await global::Rg.Plugins.Popup.Services.PopupNavigation.PopAsync();
        }
        
        private async void Login_Clicked(object sender, global::System.EventArgs e)
        {
            global::Acr.UserDialogs.IUserDialogs Dialogs = global::Acr.UserDialogs.UserDialogs.Instance;
            Dialogs.ShowLoading("Loading");
            // The loading dialog stays up at least four seconds, because the user lookup only
            // starts after this delay.
            await global::System.Threading.Tasks.Task.Delay(4000);
            global::System.Collections.Generic.List<UserViewModel> user = Models.General.GetCollectionResponse<UserViewModel>(new UserViewModel() {
                        UserName = EmailAddress.Text,
                        UserPass = Password.Text
                    }, "BrilaRia/GetLogin");
            Dialogs.HideLoading();
            if ((user.Count > 0))
            {
                // If several users come back, only the first is used.
                UserViewModel Login = global::System.Linq.Enumerable.First(user);
                // Saves six fields joined with ^ in this order: id, name, password, email, type
                // id, percentage.
                Models.General.SaveData(Login.UserId.ToString() + "^"
                                + Login.UserName + "^"
                                + Login.UserPass + "^"
                                + Login.EmailAddress + "^"
                                + Login.UserTypeId + "^"
                                + Login.UserPercentage);
                Dialogs.Alert("Login successfully");
                await global::Rg.Plugins.Popup.Services.PopupNavigation.PopAsync();
                // Runs after the popup is popped, and is not awaited.
                Navigation.PushModalAsync(new CheckOut());
            }
            else {
                Dialogs.Alert("Invalid username or password");
            }
        }
    }
}
