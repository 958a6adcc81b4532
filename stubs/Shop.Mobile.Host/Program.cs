// Stands in for the device the Xamarin.Forms app runs on (no Android/iOS project is in the repository): starts the
// shop service stand-in on 127.0.0.1 (unless SHOP_SERVICE_URL already names a service), points the app at it,
// creates App and shows its pages on the console, one typed command a line.
using System;
using System.Linq;
using System.Threading;
using Shop.Mobile.Host;

var serviceUrl = Environment.GetEnvironmentVariable("SHOP_SERVICE_URL");
Microsoft.AspNetCore.Builder.WebApplication service = null;
if (serviceUrl == null)
{
    service = ShopService.Server.Build(new[] { "--urls", "http://127.0.0.1:0" });
    service.StartAsync().Wait();
    serviceUrl = service.Urls.First() + "/";
    Environment.SetEnvironmentVariable("SHOP_SERVICE_URL", serviceUrl);
}
Console.WriteLine("Shop service: " + serviceUrl);
Console.WriteLine(Screen.Help);

var loop = new MainLoop();
Platform.Init(loop);
var screen = new Screen();
loop.Error += e => Console.WriteLine("(error: " + e.GetBaseException().Message + ")");
loop.Idle += screen.PrintIfChanged;
loop.Post(_ => new Shop.App(), null);
// Ctrl+C or a stop signal stops the service; the app's loop ends with it.
service?.Lifetime.ApplicationStopping.Register(loop.Stop);

new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && words[0] == "quit")
            break;
        if (words.Length == 2 && words[0] == "wait" && double.TryParse(words[1], out var seconds))
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            continue;
        }
        var command = line;
        loop.Post(_ =>
        {
            var problem = screen.Execute(command);
            if (problem != null)
            {
                Console.WriteLine(problem);
                screen.Reprint();
            }
        }, null);
    }
    loop.Stop();
}) { IsBackground = true }.Start();

loop.Run();
service?.StopAsync().Wait();
