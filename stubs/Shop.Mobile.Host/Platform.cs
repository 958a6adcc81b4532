// Stands in for the device platform Xamarin.Forms runs on (Forms.Init of an Android/iOS project, not in the
// repository): the platform services and system resources Xamarin.Forms asks for, on a console with no native views.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Shop.Mobile.Host
{
    public static class Platform
    {
        /// <summary>Sets Xamarin.Forms' platform services to run on the given loop (once per process).</summary>
        public static void Init(MainLoop loop)
        {
            Device.PlatformServices = new PlatformServices(loop);
            Device.Info = new ConsoleDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
        }
    }

    /// <summary>A phone-sized screen held upright.</summary>
    class ConsoleDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    class PlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();
        readonly MainLoop loop;

        public PlatformServices(MainLoop loop) => this.loop = loop;

        public bool IsInvokeRequired => !loop.IsLoopThread;

        /// <summary>
        /// "Console" matches neither Device.Android nor Device.iOS, so OnPlatform values and
        /// RuntimePlatform checks in the app take their default branch.
        /// </summary>
        public string RuntimePlatform => "Console";

        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

        public void BeginInvokeOnMainThread(Action action) => loop.Post(_ => action(), null);

        public Ticker CreateTicker() => new LoopTicker(loop);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) =>
            string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));

        /// <summary>A console has no named platform colours.</summary>
        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// These sizes are fixed, where a device takes them from its platform and the user's
        /// text-size setting.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 28;
                case NamedSize.Subtitle: return 20;
                case NamedSize.Header: return 24;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            throw new NotSupportedException("A console has no native views to measure");

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            http.GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() =>
            throw new NotSupportedException("A console has no isolated storage");

        /// <summary>
        /// The address is only printed, where a device would open it in the browser or in the app
        /// registered for it.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine("(open " + uri + ")");

        public void QuitApplication() => loop.Stop();

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => loop.Post(__ =>
            {
                if (!callback())
                    timer.Dispose();
            }, null), null, interval, interval);
        }
    }

    class LoopTicker : Ticker
    {
        readonly MainLoop loop;
        Timer timer;

        public LoopTicker(MainLoop loop) => this.loop = loop;

        protected override void EnableTimer() =>
            timer = new Timer(_ => loop.Post(__ => SendSignals(), null), null, 16, 16);

        protected override void DisableTimer() => timer?.Dispose();
    }
}
