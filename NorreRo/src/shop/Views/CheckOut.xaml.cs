/*
 * Builds an order summary from the shared product list. Each item with a positive quantity becomes
 * a checkout row whose price is unit price times quantity. The page then totals quantity and
 * price, applies the user's percentage discount and shows the net amount. Tapping the proceed
 * label asks for confirmation; on yes, the discount and net figures are copied into shared state
 * and the main page opens modally.
 */
using Shop.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Shop.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CheckOut : ContentPage
    {
        public CheckOut()
        {
            InitializeComponent();
            // Any exception during setup is shown in an alert; the labels after the failing step
            // stay blank.
            try
            {
                List<CheckOutViewModel> lstCheckOutViewModel = new List<CheckOutViewModel>();

                foreach (BrilaRiaViewModel BrilaRiaViewModel in Models.General.LstbrilaRiaViewModels.Where(o => o.Qty > 0).ToList())
                {
                    var CheckOutViewModel = new CheckOutViewModel();
                    // Commas and a trailing ".00" are stripped before parsing, so a price of
                    // "1,250.00" with Qty 3 gives 1250 × 3 = 3750, shown as "3,750".
                    CheckOutViewModel.UnRegisteredPrice = (long.Parse(BrilaRiaViewModel.UnRegisteredPrice.Replace(",", "").Replace(".00", "")) * int.Parse(BrilaRiaViewModel.Qty.ToString())).ToString("#,###");
                    CheckOutViewModel.DescName = BrilaRiaViewModel.DescName + " " + BrilaRiaViewModel.Imperial +  BrilaRiaViewModel.Metric;
                    CheckOutViewModel.ProductId = BrilaRiaViewModel.ProductId;
                    CheckOutViewModel.Qty = BrilaRiaViewModel.Qty;
                    lstCheckOutViewModel.Add(CheckOutViewModel);
                }

                lstView.ItemsSource = lstCheckOutViewModel.Where(o => o.Qty > 0).ToList();

                lblQty.Text = lstCheckOutViewModel.Where(o => o.Qty > 0).Sum(o => o.Qty).ToString();
                // The total is computed by parsing the formatted row prices back into numbers, so
                // rows of "3,750" and "1,000" give "4,750".
                lblTotalAmount.Text = lstCheckOutViewModel.Where(o => o.Qty > 0).Sum(o => long.Parse(o.UnRegisteredPrice.Replace(",", "").Replace(".00", ""))).ToString("#,##0");

                int? Discount = General.GetUsersDetail().UserPercentage;

                lblDiscountAmount.Text = ((double.Parse(lblTotalAmount.Text) * ((double?)Discount ?? 0)) / 100).ToString();
                lblDiscountPercent.Text = Discount.ToString() + "%";

                // The net amount is read back from the label texts: 4750 − 475 = 4275, shown as
                // "4,275".
                lblGrossTotalAmount.Text = (double.Parse(lblTotalAmount.Text) - double.Parse(lblDiscountAmount.Text)).ToString("#,##0");
                lblGrossQty.Text = lblQty.Text;

                var tapGestureRecognizer = new TapGestureRecognizer();
                tapGestureRecognizer.Tapped += (s, e) =>
                {
                    Acr.UserDialogs.UserDialogs.Instance.Confirm(new Acr.UserDialogs.ConfirmConfig
                    {
                        Title = "Order confirmation!",
                        Message = "Are you sure! wants to confirm order?",
                        OkText = "yes",
                        CancelText = "no",
                        OnAction = (needToResume) =>
                        {
                            // OnAction receives true when the user picks "yes".
                            DoThings(needToResume);
                        }
                    });
                };
                lblProceed.GestureRecognizers.Add(tapGestureRecognizer);
            }
            catch (Exception ex)
            {
                DisplayAlert("Error", ex.Message, "OK");
            }
        }

        private void DoThings(bool needToResume)
        {
            if (needToResume)
            {
                // Only a confirmed order reaches here. The shared values are the label strings, so
                // they keep their display formatting.
                General.IsCheckout = true;
                General.lblDiscountAmount = lblDiscountAmount.Text;
                General.lblDiscountPercent = lblDiscountPercent.Text;
                General.lblGrossTotalAmount = lblGrossTotalAmount.Text;
                Navigation.PushModalAsync(new Main());
            }
        }
    }
}
