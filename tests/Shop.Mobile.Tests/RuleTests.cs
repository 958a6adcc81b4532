/*
 * Checks three rules of the mobile app by driving it through Phone: the checkout figures for a
 * signed-in user, basket quantities kept while switching product categories, and that a failed
 * sign-in leaves the user a guest. xUnit builds a new RuleTests for each test, so each test starts
 * with its own Phone. Tests tap buttons inside list rows picked by product id, then read page
 * labels or, through phone.Run, the shared General state.
 */
using System.Linq;
using Shop.Models;
using Shop.Views;
using Xamarin.Forms;
using Xunit;

namespace Shop.Mobile.Tests
{
    /// <summary>The rules the jobs rest on: checkout figures, basket quantities, sign-in failure.</summary>
    public class RuleTests
    {
        readonly Phone phone = new Phone();

        [Fact]
        public void CheckoutTakesTheUsersOwnDiscountAndLeavesOutProductsAtZero()
        {
            var catalogue = phone.Shell.Detail;
            phone.Rows<BrilaRiaViewModel>(catalogue);
            // Three taps on product 101 put 3 in the basket. Product 102 goes up once and back
            // down once, so it ends at 0 and must not appear at checkout.
            for (int i = 0; i < 3; i++)
                phone.TapInRow(catalogue, 101, "BtnId");
            phone.TapInRow(catalogue, 102, "BtnId");
            phone.TapInRow(catalogue, 102, "BtnMinus");

            // SignIn returns the checkout page, so the discount shown is the one for the account
            // that just signed in.
            var checkout = phone.SignIn("bilal@example.com", "copper8");
            Assert.Equal(new[] { 101 }, phone.Rows<CheckOutViewModel>(checkout).Select(l => l.ProductId));
            // Worked figures: 5% of 3,750 is 187.5, and 3,750 − 187.5 = 3,562.5, which the gross
            // label shows rounded as 3,563.
            Assert.Equal("3,750", phone.Text(checkout, "lblTotalAmount"));
            Assert.Equal("5%", phone.Text(checkout, "lblDiscountPercent"));
            Assert.Equal("187.5", phone.Text(checkout, "lblDiscountAmount"));
            Assert.Equal("3,563", phone.Text(checkout, "lblGrossTotalAmount"));
            Assert.Equal("3", phone.Text(checkout, "lblGrossQty"));

            // Answering the confirmation dialog with false must leave the checkout page on top,
            // with nothing navigated away.
            phone.Tap(checkout, "lblProceed");
            phone.Run(() => Phone.Dialogs.Answer(false));
            Assert.Same(checkout, phone.Top);
        }

        [Fact]
        public void BasketKeepsQuantitiesAcrossCategoriesAndNeverGoesBelowZero()
        {
            var general = phone.Shell.Detail;
            phone.Rows<BrilaRiaViewModel>(general);
            // Product 103 starts at 0, so this minus tap tests the floor; the basket later still
            // shows 0 for it.
            phone.TapInRow(general, 103, "BtnMinus");
            phone.TapInRow(general, 101, "BtnId");

            // Opening another category through the flyout replaces Main, so the test waits for the
            // new Main before reading its Detail.
            phone.Tap(phone.Shell.Flyout, "lblFlexWiring");
            var flex = phone.WaitForTop<Main>().Detail;
            phone.Rows<BrilaRiaViewModel>(flex);
            phone.TapInRow(flex, 201, "BtnId");
            phone.TapInRow(flex, 201, "BtnId");

            phone.Tap(phone.Shell.Flyout, "lblGeneralWiring");
            phone.Rows<BrilaRiaViewModel>(phone.WaitForTop<Main>().Detail);

            // The basket is read from General's static list on the app's side through phone.Run,
            // not from the page.
            var basket = phone.Run(() => General.LstbrilaRiaViewModels.ToDictionary(p => p.ProductId, p => p.Qty));
            // 102 and 202 were never tapped, yet they are keys too: the list holds a row for every
            // product loaded from both categories, not just those tapped.
            Assert.Equal(new[] { 101, 102, 103, 201, 202 }, basket.Keys.OrderBy(k => k));
            Assert.Equal(1, basket[101]);
            Assert.Equal(0, basket[103]);
            Assert.Equal(2, basket[201]);
        }

        [Fact]
        public void GuestIsAskedToSignInAndAWrongPasswordKeepsThemAGuest()
        {
            phone.Tap(phone.Shell.Flyout, "lblCheckout");
            var popup = phone.WaitForTop<ShowPopupDemo>();
            phone.Tap(popup, "Close");
            phone.Tap(phone.Shell.Flyout, "lblAccount");
            popup = phone.WaitForTop<ShowPopupDemo>();

            phone.Type(popup, "EmailAddress", "amira@example.com");
            phone.Type(popup, "Password", "wire2023");
            phone.Tap(popup, "Login");
            // UserId 0 is the guest value the test checks for after the wrong password, while the
            // popup stays on top.
            phone.WaitFor(() => Phone.Dialogs.Alerts.Contains("Invalid username or password"));
            Assert.Same(popup, phone.Top);
            Assert.Equal(0, phone.Run(() => General.GetUsersDetail().UserId));
        }
    }
}
