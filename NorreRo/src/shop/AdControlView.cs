/*
 * Declares a Xamarin.Forms view that adds no properties, content or behavior of its own.
 */
using Xamarin.Forms;
namespace Shop
{
    public class AdControlView:View
    {
        public AdControlView ()
        {
        }
    }
}
