using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Shop.Views;
using Xamarin.Forms;

namespace Shop.Models
{
    /// <summary>
    /// What the pages share: the service's address and its calls, the signed-in user, the basket, the chosen
    /// wire type and order status, and the figures of the last confirmed checkout.
    /// </summary>
    public static class General
    {
        const string UserDataKey = "UserData";
        static string baseAddress;

        /// <summary>
        /// The service's address. The setting SHOP_SERVICE_URL (environment), where set, takes the place of the
        /// address the app gives.
        /// </summary>
        public static string BaseAddress
        {
            get { return Environment.GetEnvironmentVariable("SHOP_SERVICE_URL") ?? baseAddress; }
            set { baseAddress = value; }
        }

        /// <summary>The basket: every product loaded, each with the quantity chosen.</summary>
        public static List<BrilaRiaViewModel> LstbrilaRiaViewModels { get; set; }

        /// <summary>1 General Wiring, 2 Flex Wiring; the catalogue opens on General Wiring.</summary>
        public static int WireTypeId { get; set; } = 1;

        /// <summary>1 completed orders, 2 pending orders.</summary>
        public static int OrderStatusId { get; set; }

        public static bool IsCheckout { get; set; }
        public static string lblDiscountAmount { get; set; }
        public static string lblDiscountPercent { get; set; }
        public static string lblGrossTotalAmount { get; set; }

        /// <summary>
        /// Posts the model as JSON to the service's api/ + relativePath and reads back the list it answers.
        /// </summary>
        public static List<T> GetCollectionResponse<T>(T model, string relativePath)
        {
            using (var client = new HttpClient { BaseAddress = new Uri(BaseAddress) })
            {
                var content = new StringContent(JsonConvert.SerializeObject(model), Encoding.UTF8, "application/json");
                var response = client.PostAsync("api/" + relativePath, content).Result;
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<List<T>>(response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// Keeps the signed-in user's details as "UserId^UserName^UserPass^EmailAddress^UserTypeId^UserPercentage";
        /// "" signs out.
        /// </summary>
        public static void SaveData(string data)
        {
            Application.Current.Properties[UserDataKey] = data;
            Application.Current.SavePropertiesAsync();
        }

        /// <summary>The signed-in user's details, or a user with UserId 0 (a guest) when none is kept.</summary>
        public static UserViewModel GetUsersDetail()
        {
            object data;
            if (!Application.Current.Properties.TryGetValue(UserDataKey, out data) || string.IsNullOrEmpty((string)data))
            {
                return new UserViewModel();
            }
            var parts = ((string)data).Split('^');
            return new UserViewModel
            {
                UserId = int.Parse(parts[0]),
                UserName = parts[1],
                UserPass = parts[2],
                EmailAddress = parts[3],
                UserTypeId = parts[4] == "" ? (int?)null : int.Parse(parts[4]),
                UserPercentage = parts[5] == "" ? (int?)null : int.Parse(parts[5])
            };
        }
    }
}
