namespace ClassModels
{
    /// <summary>
    /// A shop as the shop search lists it.
    /// </summary>
    public class ShopsViewModel : BaseViewModel
    {
        public long ShopId { get; set; }
        public string ShopName { get; set; }
        public string ContactNo { get; set; }
    }
}
