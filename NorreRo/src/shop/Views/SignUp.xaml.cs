/*
 * Code-behind for a Xamarin.Forms page whose layout comes from compiled XAML; this part only
 * builds it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ClassModels;
using Shop.Views;
using Acr.UserDialogs;


namespace Shop.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignUp : ContentPage
    {

        public SignUp()
        {
            // Builds the XAML-defined controls, so named elements are null until this call
            // returns.
            InitializeComponent();
        }

      
    }
}
