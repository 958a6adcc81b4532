using System.Collections.Generic;
using Shop;
using Shop.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Shop.Models;
using Acr.UserDialogs;

namespace Shop
{
	public partial class App : Application
	{
		public App ()
		{
			// Loads App.xaml resources before any page is created.
			InitializeComponent();
            General.BaseAddress = "http://service.storefront.example/";
            // Empty rather than null, so readers before any load see zero items.
            General.LstbrilaRiaViewModels = new List<BrilaRiaViewModel>();
            MainPage = new demo();
			
        }

		protected override void OnStart ()
		{
			// Handle when your app starts
		}

		protected override void OnSleep ()
		{
			// Handle when your app sleeps
		}

		protected override void OnResume ()
		{
			// Handle when your app resumes
		}
		}
}
