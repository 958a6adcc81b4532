/*
 * Holds plain settable state (an integer, two flags and a message) without raising any
 * property-change notifications.
 */
using Shop.Models;
namespace Shop
{
    public class BaseViewModel
    {
        public int MyProperty { get; set; }
        public bool IsDataPosted { get; set; }
        public bool IsData { get; set; }
        public string Message { get; set; }
        public BaseViewModel()
        {

        }
    }
}
