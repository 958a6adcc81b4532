/*
 * Base view model class holding shared status flags and a message.
 */
namespace ClassModels
{
    public class BaseViewModel
    {
        public int MyProperty { get; set; }
        public bool IsDataPosted { get; set; }
        public bool IsData { get; set; }
        public string Message { get; set; }
    }
}
