// Stands in for the shop's REST service the mobile app calls through Shop.Models.General (not in the repository):
// the four paths it posts to under api/, each answering a JSON list filtered from the data file by the posted model.
using System.Text.Json;

namespace ShopService
{
    public static class Server
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] == null)
                builder.WebHost.UseUrls("http://127.0.0.1:5085");
            builder.Logging.ClearProviders();
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);

            var dataPath = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
            var data = JsonSerializer.Deserialize<ShopData>(File.ReadAllText(dataPath));

            var app = builder.Build();

            // Products of the wire type asked for (1 General Wiring, 2 Flex Wiring), prices as whole numbers.
            app.MapPost("/api/BrilaRia/getproducts", (Product query) =>
                data.Products.Where(p => p.WireTypeId == query.WireTypeId));

            // The user whose e-mail address or user name and password match; none when they don't.
            app.MapPost("/api/BrilaRia/GetLogin", (User query) =>
                data.Users.Where(u => (string.Equals(u.EmailAddress, query.UserName, StringComparison.OrdinalIgnoreCase)
                                       || u.UserName == query.UserName)
                                      && u.UserPass == query.UserPass));

            // The user's orders in the status asked for (1 completed, 2 pending).
            app.MapPost("/api/BrilaRia/getstatus", (Order query) =>
                data.Orders.Where(o => o.UserId == query.UserId && o.OrderStatusId == query.OrderStatusId));

            // Shops whose name contains the text searched for; all shops for an empty search.
            app.MapPost("/api/Shops/SearchShops", (ShopEntry query) =>
                data.Shops.Where(s => string.IsNullOrEmpty(query.ShopName)
                                      || s.ShopName.Contains(query.ShopName, StringComparison.OrdinalIgnoreCase)));

            return app;
        }
    }

    public class ShopData
    {
        public List<Product> Products { get; set; }
        public List<User> Users { get; set; }
        public List<Order> Orders { get; set; }
        public List<ShopEntry> Shops { get; set; }
    }

    public class Product
    {
        public int ProductId { get; set; }
        public int DescId { get; set; }
        public string DescName { get; set; }
        public string Imperial { get; set; }
        public string Metric { get; set; }
        public string RegisteredPrice { get; set; }
        public string UnRegisteredPrice { get; set; }
        public int WireTypeId { get; set; }
        public string WireTypeName { get; set; }
    }

    public class User
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string UserPass { get; set; }
        public string EmailAddress { get; set; }
        public int? UserTypeId { get; set; }
        public int? UserPercentage { get; set; }
    }

    public class Order
    {
        public int OrderId { get; set; }
        public int UserId { get; set; }
        public DateTime CreatedDate { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public int OrderStatusId { get; set; }
    }

    public class ShopEntry
    {
        public long ShopId { get; set; }
        public string ShopName { get; set; }
        public string ContactNo { get; set; }
    }
}
