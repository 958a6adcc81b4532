using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Acr.UserDialogs;
using Rg.Plugins.Popup.Services;
using Shop.Mobile.Host;
using Shop.Models;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shop.Mobile.Tests
{
    /// <summary>
    /// A fresh App on the console platform's loop, against the shop service stand-in started on a free port of
    /// 127.0.0.1, with the touches a user makes.
    /// </summary>
    public class Phone
    {
        static readonly MainLoop loop = Start();

        static MainLoop Start()
        {
            var service = ShopService.Server.Build(new[] { "--urls", "http://127.0.0.1:0" });
            service.StartAsync().Wait();
            Environment.SetEnvironmentVariable("SHOP_SERVICE_URL", service.Urls.First() + "/");
            var mainLoop = new MainLoop();
            Platform.Init(mainLoop);
            mainLoop.Start();
            return mainLoop;
        }

        public Phone()
        {
            Run(() =>
            {
                while (PopupNavigation.PopupStack.Count > 0)
                    PopupNavigation.PopAsync();
                Dialogs.Alerts.Clear();
                General.WireTypeId = 1;
                new App();
            });
        }

        public static UserDialogs Dialogs => (UserDialogs)UserDialogs.Instance;

        public T Run<T>(Func<T> f) => loop.Invoke(f);

        public void Run(Action a) => loop.Invoke(a);

        /// <summary>Waits until f, run on the app's loop, gives something other than null or false.</summary>
        public T WaitFor<T>(Func<T> f)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < deadline)
            {
                var value = Run(f);
                if (value != null && !(value is bool b && !b))
                    return value;
                Thread.Sleep(100);
            }
            throw new TimeoutException("the app did not get there");
        }

        /// <summary>The page on top: a popup, else the last modal page, else the shell.</summary>
        public Page Top => Run(() => PopupNavigation.PopupStack.Count > 0 ? PopupNavigation.PopupStack.Last()
            : Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() ?? Application.Current.MainPage);

        public P WaitForTop<P>() where P : Page => WaitFor(() => Top as P);

        /// <summary>The shell on top (demo or Main): its menu and its catalogue.</summary>
        public FlyoutPage Shell => (FlyoutPage)Top;

        /// <summary>The rows the page's list shows, once it shows some.</summary>
        public List<T> Rows<T>(Page page) => WaitFor(() => page.FindByName<ListView>("lstView").ItemsSource as List<T>);

        public void Tap(Element page, string nameOrText) => Run(() => Touch(Find(page, nameOrText)));

        public void Type(Page page, string name, string text) => Run(() =>
        {
            var field = page.FindByName<View>(name);
            if (field is Entry entry) entry.Text = text;
            else ((SearchBar)field).Text = text;
        });

        /// <summary>Taps a named control in the catalogue row of the product.</summary>
        public void TapInRow(Page catalogue, int productId, string name) => Run(() =>
        {
            var list = catalogue.FindByName<ListView>("lstView");
            var cell = list.TemplatedItems.First(c => ((Views.BrilaRiaViewModel)c.BindingContext).ProductId == productId);
            Touch(cell.FindByName<View>(name));
        });

        public void TapRow(Page page, int index) => Run(() =>
        {
            var list = page.FindByName<ListView>("lstView");
            list.NotifyRowTapped(index, list.TemplatedItems[index]);
        });

        public string Text(Element page, string name) => Run(() => page.FindByName<Label>(name).Text);

        /// <summary>Signs in through the menu's Login and the sign-in popup; the app then opens checkout.</summary>
        public Views.CheckOut SignIn(string email, string password)
        {
            Tap(Shell.Flyout, "lblLogout");
            var popup = WaitForTop<Views.ShowPopupDemo>();
            Type(popup, "EmailAddress", email);
            Type(popup, "Password", password);
            Tap(popup, "Login");
            return WaitForTop<Views.CheckOut>();
        }

        static void Touch(View view)
        {
            if (view is Button button)
                button.SendClicked();
            else
                foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    tap.SendTapped(view);
        }

        static View Find(Element root, string nameOrText) =>
            root.FindByName<View>(nameOrText) ?? All(root).OfType<Button>().First(b => b.Text == nameOrText);

        static IEnumerable<Element> All(Element e) =>
            new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(All));
    }
}
