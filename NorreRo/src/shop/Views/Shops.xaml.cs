/*
 * Backs a Xamarin.Forms page whose list view, lstView, is filled from a remote service through
 * General.GetCollectionResponse. The constructor loads products of wire type 1, and typing in the
 * search bar replaces the list with the service's answer to a shop search on the typed text. A
 * per-row button raises the quantity typed beside it. A separate method posts a shop record as
 * JSON and reads back the reply. The loads show a loading dialog around the request.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android.App;
using ClassModels;
using Newtonsoft.Json;
using Shop.Models;
using Shop.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Shop.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Shops : ContentPage
    {
        /// <summary>
        /// Rebuilt with empty header and child lists on each LoadShop call.
        /// </summary>
        ExpendenableClass expendenableClass;
        public Shops()
        {
            // LoadShop must follow InitializeComponent, because it writes lstView, which the XAML
            // setup creates.
            InitializeComponent();
            LoadShop();
            var Con = Android.App.Application.Context;
        }

        private void BtnId_Clicked(object sender, EventArgs e)
        {

            // Assumes the button sits in a StackLayout whose second child is the quantity Entry;
            // any other layout fails the cast or the index.
            Entry txtQty = (Entry)((StackLayout)((Button)sender).Parent).Children[1];

            // Empty or non-numeric text leaves qy at 0, so the entry becomes "1"; "4" becomes "5".
            int.TryParse(txtQty.Text, out int qy);
            txtQty.Text = (++qy).ToString();
        }

        private void ListView_OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            var item = e.Item as ShopsViewModel;

        }
        private async void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            UserDialogs.Instance.ShowLoading("Loading");
            Task.Delay(20000);
            var searchText = e.NewTextValue;
            // Runs the request on a worker thread so typing stays responsive; the shop name is the
            // only field set on the query model.
            var model = await Task.Run(() => General.GetCollectionResponse<ShopsViewModel>(
            new ShopsViewModel
            {
                ShopName = searchText,
            }
            , "Shops/SearchShops"));
            // An answer for text that has since changed is left for the newer search.
            if (((SearchBar)sender).Text != searchText) return;

            lstView.ItemsSource = model;
            UserDialogs.Instance.HideLoading();
        }
        async void LoadShop()
        {

            UserDialogs.Instance.ShowLoading("Loading");
            Task.Delay(2000);
            expendenableClass = new ExpendenableClass();
            expendenableClass.Header = new List<Headers>();
            expendenableClass.HeaderChild = new List<HeaderChilds>();

            // Unlike the search, this request runs on the calling thread.
            var model = General.GetCollectionResponse<BrilaRiaViewModel>(
            new BrilaRiaViewModel
            {
                WireTypeId = 1,
            }
            , "BrilaRia/getproducts");
            lstView.ItemsSource = model;
            UserDialogs.Instance.HideLoading();




        }

        private async void LoadShops()
        {

            try
            {
                // Builds a shop model with only its contact number set and posts it to the
                // saveshops endpoint.
                ShopsViewModel BOX = new ShopsViewModel();
                BOX.ContactNo = "88888";
                string sContent = JsonConvert.SerializeObject(BOX);
                var byteContent = new StringContent(sContent, UTF8Encoding.UTF8, "application/json");
                using (var http = new System.Net.Http.HttpClient
                {
                    BaseAddress = new Uri("http://203.0.113.10/ShopAPI/")
                })
                {
                    http.DefaultRequestHeaders.Clear();
                    http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // The Basic credential is "user:password" encoded as ASCII bytes, then as
                    // Base64.
                    http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.ASCIIEncoding.ASCII.GetBytes(string.Format("{0}:{1}", "<API_USER>", "<API_PASSWORD>"))));
                    var uri = "http://203.0.113.10/ShopAPI/api/Shops/saveshops";
                    using (var response = await http.PostAsync(uri, byteContent))
                    {
                        // A non-success status is passed over silently; only thrown exceptions,
                        // such as network or JSON errors, reach the alert.
                        if (response.IsSuccessStatusCode)
                        {
                            string Responsee = await response.Content.ReadAsStringAsync();

                            var items = JsonConvert.DeserializeObject<ShopsViewModel>(Responsee);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }
    }
}
