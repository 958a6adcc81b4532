/*
 * A page that loads the products for the current wire type, shows them in a list and lets the user
 * raise or lower a quantity per row, keeping each change in the shared product list in
 * Models.General. Products already in that shared list keep their existing entry, so quantities
 * set earlier survive a reload. A search bar replaces the list with shops matching the typed name,
 * and tapping a shop opens a popup. LoadShops posts a shop record to the web API with basic
 * authentication.
 */
using Shop.ModalViews;
using Acr.UserDialogs;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using Shop.Models;
using Xamarin.Forms;
using ClassModels;
using System.Data;

namespace Shop.Views
{
    public partial class DetailPage : ContentPage
    {
        /// <summary>
        /// LoadShop replaces this with a new instance whose Header and HeaderChild lists start
        /// empty.
        /// </summary>
        ExpendenableClass expendenableClass = null;
        public DetailPage()
        {
            InitializeComponent();
            // LoadShop is async void, so the constructor returns before products arrive while the
            // loading dialog stays up.
            LoadShop();
        }
        private void BtnMinus_Clicked(object sender, EventArgs e)
        {
            // The button's StackLayout sits in a row of the outer grid, and the column-1 child of
            // that same row holds the quantity and product id labels.
            var btn = (StackLayout)((Button)sender).Parent;
            var row = Grid.GetRow(btn);

            var parentGrid = btn.Parent as Grid;

            // If no column-1 child shares the row, this is null and the FindByName calls below
            // throw.
            var actualFrame =
                parentGrid.Children
                .Where(c => (Grid.GetRow(c) == row && Grid.GetColumn(c) == 1))
                .FirstOrDefault();

            Label lblQty = actualFrame.FindByName<Label>("lblQty");
            Label ProductId = actualFrame.FindByName<Label>("ProductId");

            int Pid = int.Parse(ProductId.Text);
            // The shared quantity stops at zero: 2 becomes 1, and 0 stays 0.
            foreach (var a in Models.General.LstbrilaRiaViewModels.Where(o => o.ProductId == Pid))
            {
                if (a.Qty != 0)
                {
                    a.Qty = a.Qty - 1;
                }
            }
            // The label follows the same floor, so label and shared entry stay equal if they
            // started equal.
            var qty = int.Parse(lblQty.Text);
            if (qty >= 1)
            {
                lblQty.Text = (--qty).ToString();
            }



        }
        private void BtnId_Clicked(object sender, EventArgs e)
        {
            var btn = (StackLayout)((Button)sender).Parent;
            var row = Grid.GetRow(btn);

            var parentGrid = btn.Parent as Grid;

            var actualFrame =
                parentGrid.Children
                .Where(c => (Grid.GetRow(c) == row && Grid.GetColumn(c) == 1))
                .FirstOrDefault();

            Label lblQty = actualFrame.FindByName<Label>("lblQty");
            Label ProductId = actualFrame.FindByName<Label>("ProductId");

            int Pid = int.Parse(ProductId.Text);
            // Increments have no upper bound.
            foreach (var a in Models.General.LstbrilaRiaViewModels.Where(o => o.ProductId == Pid))
            {
                a.Qty = a.Qty + 1;

            }
            var qty = int.Parse(lblQty.Text);
            {
                lblQty.Text = (++qty).ToString();
            }

        }
        private void ListView_OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Only shop items open the popup, so tapping a product row does nothing.
            if (e.Item is ShopsViewModel)
            {
                PopupNavigation.PushAsync(new ShowPopupDemo(), true);
            }
        }

        async void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            UserDialogs.Instance.ShowLoading("Loading");
            Task.Delay(20000);
            // Each text change starts its own search off the UI thread.
            var lst = await Task.Run(() => Models.General.GetCollectionResponse<ClassModels.ShopsViewModel>(new ClassModels.ShopsViewModel { ShopName = e.NewTextValue }, "Shops/SearchShops"));
            // An answer for text that has since changed is left for the newer search.
            if (((SearchBar)sender).Text != e.NewTextValue) return;
            // A search whose text is no longer current returns before this line, so the dialog is
            // hidden by the search for the current text.
            lstView.ItemsSource = lst;
            UserDialogs.Instance.HideLoading();
        }
        async void LoadShop()
        {
            UserDialogs.Instance.ShowLoading("Loading");
            await Task.Delay(3000);

            expendenableClass = new ExpendenableClass();
            expendenableClass.Header = new List<Headers>();
            expendenableClass.HeaderChild = new List<HeaderChilds>();
            // This request runs on the UI thread after the delay.
            var lst = Models.General.GetCollectionResponse<BrilaRiaViewModel>(new BrilaRiaViewModel { WireTypeId = Models.General.WireTypeId }, "BrilaRia/getproducts");
            foreach (var phone in lst)
            {
                // An existing entry is kept, and the fetched object is dropped when the list is
                // bound.
                if (!Models.General.LstbrilaRiaViewModels.Any(o => o.ProductId == phone.ProductId))
                {
                    Models.General.LstbrilaRiaViewModels.Add(phone);
                }
                // int.Parse needs plain integer text, and the pattern gives 1234567 as
                // 1,234,567.00 with the current culture's separators, but 0 as .00.
                phone.RegisteredPrice = int.Parse(phone.RegisteredPrice).ToString("#,####.00");
                phone.UnRegisteredPrice = int.Parse(phone.UnRegisteredPrice).ToString("#,####.00");
            }
            // Binds the shared entries, in the order the server returned them.
            lstView.ItemsSource = lst.Select(p => Models.General.LstbrilaRiaViewModels.First(o => o.ProductId == p.ProductId)).ToList();
            UserDialogs.Instance.HideLoading();
        }
        async void LoadShops()
        {
            try
            {
                var outString = JsonConvert.SerializeObject(new ShopsViewModel { ContactNo = "88888" });

                StringContent sContent = new StringContent(outString, Encoding.UTF8, "application/json");

                HttpClient _httpClient;
                _httpClient = new HttpClient
                {
                    BaseAddress = new Uri("http://203.0.113.10/ShopAPI/"),
                };
                // Clearing first leaves only the JSON Accept header and the authorization set
                // below.
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                //to auth using basic auth
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("{0}:{1}", "<api-user>", "<api-password>"))));
                var uri = new Uri(string.Format("http://203.0.113.10/ShopAPI/api/" + "Shops/saveshops", string.Empty));
                // .Result blocks the calling thread until the response arrives.
                HttpResponseMessage response = _httpClient.PostAsync(uri, sContent).Result;
                // A failed status skips the body, and any exception in the try is caught and
                // discarded.
                if (response.IsSuccessStatusCode)
                {
                    var content = response.Content.ReadAsStringAsync().Result;
                    var s = JsonConvert.DeserializeObject<ShopsViewModel>(content);
                }


            }
            catch (Exception ex)
            {
            }
        }


    }
}
