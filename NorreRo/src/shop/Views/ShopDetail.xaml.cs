/*
 * Shows a shop's detail page and declares plain data classes for headers, child items, users,
 * products, checkout lines, orders and order lines. The page constructor shows the shop name
 * passed in and writes a fixed access key into app preferences through the Android application
 * context. Orders hold their lines as a list of child records that repeat the order id, and header
 * children point back to headers by header id.
 */
using Rg.Plugins.Popup.Extensions;
using Shop.Models;
using Shop.ViewModels;
using System;
using System.Collections.Generic;
using System.Net.Http;

using Newtonsoft.Json;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;

namespace Shop.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShopDetail : ContentPage
    {
        /// <summary>
        /// ShopId is accepted but not read in this constructor.
        /// </summary>
        public ShopDetail(string ShopName, long ShopId)
        {
            // Must run first, because it loads the XAML and assigns named elements such as
            // LblName; before it, LblName is null.
            InitializeComponent();

            

            LblName.Text = ShopName;

            // Uses the Android application context, so this page only builds on Android.
            AppPreferences preferences = new AppPreferences(Android.App.Application.Context);
            string accessKey = "YOUR_ACCESS_KEY";
            preferences.saveAccessKey(accessKey);


        }
    }

    
    /// <summary>
    /// Groups a list of headers with a flat list of children; HeaderChilds.HeaderId is the nullable
    /// int that matches Headers.HeaderId.
    /// </summary>
    public class ExpendenableClass
    {
        public List<Headers> Header { get; set; }
        public List<HeaderChilds> HeaderChild { get; set; }
    }
    public class Headers
    {
        public int? HeaderId { get; set; }
        public string HeaderName { get; set; }
        public bool IsGenerated { get; set; }
    }
    public class Users
    {
        public int? UserId { get; set; }
        public string UserName { get; set; }
        public string UserPassword { get; set; }
        public string EmailAdd { get; set; }
        public int? UserTypeId { get; set; }
    }
    /// <summary>
    /// Carries a Qty and an AddToCart flag along with the child's group, name and label.
    /// </summary>
    public class HeaderChilds
    {
        public int? HeaderId { get; set; }
        public int HeaderChildId { get; set; }
        public int HeaderChildGroupId { get; set; }
        public string HeaderChildName { get; set; }
        public string HeaderChildLabel { get; set; }
        public bool IsGenerated { get; set; }

        public bool AddToCart { get; set; }

        public int Qty { get; set; }
    }

    /// <summary>
    /// Prices are kept as strings, so any arithmetic on them needs parsing first.
    /// </summary>
    public class BrilaRiaViewModel : BaseViewModel
    {
        public int DescId { get; set; }
        public int ChildId { get; set; }
        public string DescName { get; set; }
        public int ProductId { get; set; }
        public string Imperial { get; set; }
        public string Metric { get; set; }
        public string RegisteredPrice { get; set; }
        public string UnRegisteredPrice { get; set; }
        public int? VoltageId { get; set; }
        public string VoltageName { get; set; }
        public int WireTypeId { get; set; }
        public string WireTypeName { get; set; }
        public int Qty { get; set; }

    }
    public class CheckOutViewModel : BaseViewModel
    {
        public string DescName { get; set; }
        public int ProductId { get; set; }
        public string UnRegisteredPrice { get; set; }
        public int Qty { get; set; }
    }

    public class OrderViewModel : BaseViewModel
    {
        /// <summary>
        /// Starts orderChild as an empty list, so a new order has no lines but the list is not
        /// null.
        /// </summary>
        public OrderViewModel()
        {
            orderChild = new List<OrderChildViewModel>();
        }
        public int OrderId { get; set; }
        public int UserId { get; set; }
        public DateTime CreatedDate { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public int OrderStatusId { get; set; }
        public List<OrderChildViewModel> orderChild { get; set; }

    }

    /// <summary>
    /// Amount is stored on its own and not computed from Qty and Rate here.
    /// </summary>
    public class OrderChildViewModel : BaseViewModel
    {
        public int OrderId { get; set; }
        public int OrderChildId { get; set; }
        public int ProductId { get; set; }
        public int Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// Both UserTypeId and UserPercentage are nullable, so either may be missing.
    /// </summary>
    public class UserViewModel : BaseViewModel
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string UserPass { get; set; }
        public string EmailAddress { get; set; }
        public string CellNo { get; set; }
        public string Address { get; set; }
        public int? UserTypeId { get; set; }
        public int? UserPercentage { get; set; }
    }
}
