/*
 * Drives each job of the mobile app as a user would, through the Phone helper: taps, typing and
 * list rows read on the app's UI loop, against the shop service that Phone starts. Every test
 * begins on the general wiring catalogue a fresh App shows. Tests reach other pages through the
 * flyout menu, the sign-in popup and modal pages, and wait for each page with WaitForTop or Rows
 * before touching it. Ids, prices and orders come from that service's data.
 */
using System.Linq;
using Xamarin.Forms;
using Shop.Models;
using Shop.Views;
using Xunit;

namespace Shop.Mobile.Tests
{
    /// <summary>One test per job of the mobile app, through App and its pages.</summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit makes a new JobTests for each test, so each test gets its own Phone. Its
        /// constructor clears popups and alerts and creates a new App.
        /// </summary>
        readonly Phone phone = new Phone();

        [Fact]
        public void CatalogueShowsGeneralWiringThenFlexWiringWithPrices()
        {
            var general = phone.Rows<BrilaRiaViewModel>(phone.Shell.Detail);
            Assert.Equal(new[] { 101, 102, 103 }, general.Select(p => p.ProductId));
            Assert.Equal("1,250.00", general[0].UnRegisteredPrice);
            Assert.Equal("1,150.00", general[0].RegisteredPrice);

            // Choosing a category in the menu puts up a new Main, so the test waits for it instead
            // of reusing the old Shell.
            phone.Tap(phone.Shell.Flyout, "lblFlexWiring");
            var flex = phone.Rows<BrilaRiaViewModel>(phone.WaitForTop<Main>().Detail);
            Assert.Equal(new[] { 201, 202 }, flex.Select(p => p.ProductId));
            Assert.Equal("1,750.00", flex[1].UnRegisteredPrice);
        }

        [Fact]
        public void PlusAndMinusChangeTheQuantityShownAndInTheBasket()
        {
            // Row 1 is product 102, the second of 101, 102 and 103.
            string QtyShown(Page page) => phone.Run(() => page.FindByName<ListView>("lstView").TemplatedItems[1].FindByName<Label>("lblQty").Text);
            var catalogue = phone.Shell.Detail;
            phone.Rows<BrilaRiaViewModel>(catalogue);
            phone.TapInRow(catalogue, 102, "BtnId");
            phone.TapInRow(catalogue, 102, "BtnId");
            // Plus twice and minus once leaves 1, both on the row and in General's basket list.
            phone.TapInRow(catalogue, 102, "BtnMinus");

            Assert.Equal("1", QtyShown(catalogue));
            Assert.Equal(1, phone.Run(() => General.LstbrilaRiaViewModels.Single(p => p.ProductId == 102).Qty));

            // Another category and back: the row shows what the basket holds, and + goes on from there.
            phone.Tap(phone.Shell.Flyout, "lblFlexWiring");
            phone.Rows<BrilaRiaViewModel>(phone.WaitForTop<Main>().Detail);
            phone.Tap(phone.Shell.Flyout, "lblGeneralWiring");
            var again = phone.WaitForTop<Main>().Detail;
            phone.Rows<BrilaRiaViewModel>(again);
            Assert.Equal("1", QtyShown(again));
            phone.TapInRow(again, 102, "BtnId");
            Assert.Equal("2", QtyShown(again));
            Assert.Equal(2, phone.Run(() => General.LstbrilaRiaViewModels.Single(p => p.ProductId == 102).Qty));
        }

        [Fact]
        public void SignInOpensCheckoutAndSignOutTurnsTheMenuBackToLogin()
        {
            var menu = phone.Shell.Flyout;
            Assert.Equal("Login", phone.Text(menu, "lblLogout"));

            // Logging in shows an alert and stores user id 7. Logging out resets the id to 0 and
            // turns the menu item back to Login.
            phone.SignIn("amira@example.com", "wire2024");
            Assert.Contains("Login successfully", Phone.Dialogs.Alerts);
            Assert.Equal(7, phone.Run(() => General.GetUsersDetail().UserId));

            phone.Tap(menu, "lblLogout");
            Assert.Contains("Logout successfully", Phone.Dialogs.Alerts);
            Assert.Equal("Login", phone.Text(phone.WaitForTop<Main>().Flyout, "lblLogout"));
            Assert.Equal(0, phone.Run(() => General.GetUsersDetail().UserId));
        }

        [Fact]
        public void CheckoutShowsLinesTotalsAndDiscountAndConfirms()
        {
            var catalogue = phone.Shell.Detail;
            phone.Rows<BrilaRiaViewModel>(catalogue);
            phone.TapInRow(catalogue, 101, "BtnId");
            phone.TapInRow(catalogue, 101, "BtnId");
            phone.TapInRow(catalogue, 103, "BtnId");

            // Sign-in lands on checkout, which holds 2 × product 101 and 1 × product 103.
            var checkout = phone.SignIn("amira@example.com", "wire2024");
            var lines = phone.Rows<CheckOutViewModel>(checkout);
            // 2 × 1,250 = 2,500 for 101, and 2,500 + 3,600 = 6,100. 10% of that is 610, and 6,100
            // − 610 = 5,490; the quantity is 2 + 1 = 3.
            Assert.Equal(new[] { "2,500", "3,600" }, lines.Select(l => l.UnRegisteredPrice));
            Assert.Equal("3", phone.Text(checkout, "lblQty"));
            Assert.Equal("6,100", phone.Text(checkout, "lblTotalAmount"));
            Assert.Equal("10%", phone.Text(checkout, "lblDiscountPercent"));
            Assert.Equal("610", phone.Text(checkout, "lblDiscountAmount"));
            Assert.Equal("5,490", phone.Text(checkout, "lblGrossTotalAmount"));

            // Sorted by price ascending, the four products come as Blau 8,00, Rot 12,00, Weiss
            // 15,00 and Gelb 20,00. With three per page, Gelb, the dearest, lands alone on page 2,
            // which the next asserts check.
            phone.Tap(checkout, "lblProceed");
            Assert.Equal("Order confirmation!", Phone.Dialogs.OpenConfirm.Title);
            // The confirm dialog is answered on the app's loop. The app then returns to Main and
            // keeps the checkout flag and gross total in General.
            phone.Run(() => Phone.Dialogs.Answer(true));
            phone.WaitForTop<Main>();
            Assert.True(General.IsCheckout);
            Assert.Equal("5,490", General.lblGrossTotalAmount);
        }

        [Fact]
        public void MyAccountListsCompletedAndPendingOrders()
        {
            phone.SignIn("amira@example.com", "wire2024");
            // SignIn leaves checkout open as a modal page. Popping it puts the shell back on top,
            // which Shell's cast needs.
            phone.Run(() => Application.Current.MainPage.Navigation.PopModalAsync());

            phone.Tap(phone.Shell.Flyout, "lblAccount");
            phone.Tap(phone.WaitForTop<MyAccount>(), "lblCompletedOrders");
            var completed = phone.Rows<OrderViewModel>(phone.WaitForTop<OrderStatus>());
            Assert.Equal(new[] { 1001, 1003 }, completed.Select(o => o.OrderId));
            Assert.Equal(1962.50m, completed[1].TotalAmount);

            // OrderStatus is popped for the same reason before the pending list is opened.
            phone.Run(() => Application.Current.MainPage.Navigation.PopModalAsync());
            phone.Tap(phone.Shell.Flyout, "lblAccount");
            phone.Tap(phone.WaitForTop<MyAccount>(), "lblPendingOrders");
            var pending = phone.Rows<OrderViewModel>(phone.WaitForTop<OrderStatus>());
            Assert.Equal(new[] { 1004 }, pending.Select(o => o.OrderId));
        }

        [Fact]
        public void SearchBarListsMatchingShopsAndATapAsksToSignIn()
        {
            var catalogue = phone.Shell.Detail;
            phone.Rows<BrilaRiaViewModel>(catalogue);
            phone.Type(catalogue, "searchBar", "ace");

            // Rows waits until the list's source is a list of shops, that is until the search has
            // replaced the product rows. The labels in the drawn cells must match that list.
            var shops = phone.Rows<ClassModels.ShopsViewModel>(catalogue);
            Assert.Equal(new[] { "Ace Electricals", "Ace Lighting Hub" }, shops.Select(s => s.ShopName));
            Assert.Equal(new[] { "Ace Electricals", "Ace Lighting Hub" },
                phone.Run(() => catalogue.FindByName<ListView>("lstView").TemplatedItems.Select(c => c.FindByName<Label>("lblShopName").Text).ToList()));
            // Tapping the second shop must bring up ShowPopupDemo, the popup that SignIn types
            // into.
            phone.TapRow(catalogue, 1);
            phone.WaitForTop<ShowPopupDemo>();
        }
    }
}
