namespace ClassModels
{
    /// <summary>
    /// One line of an order: the product, its quantity, rate and amount.
    /// </summary>
    public class OrderChildViewModel : BaseViewModel
    {
        public int OrderId { get; set; }
        public int OrderChildId { get; set; }
        public int ProductId { get; set; }
        public int Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal Amount { get; set; }
    }
}
