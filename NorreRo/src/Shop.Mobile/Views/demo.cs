using Xamarin.Forms;

namespace Shop.Views
{
    /// <summary>
    /// The app's shell: the side menu (MasterPage) beside the wire catalogue (DetailPage), which loads the
    /// category in General.WireTypeId.
    /// </summary>
    public class demo : FlyoutPage
    {
        public demo()
        {
            Flyout = new MasterPage();
            Detail = new DetailPage();
        }
    }

    /// <summary>The shell opened again after a category is chosen, a sign-out or an order confirmed.</summary>
    public class Main : demo
    {
    }
}
