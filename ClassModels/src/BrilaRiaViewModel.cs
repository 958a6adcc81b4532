/*
 * Flat view model combining a description, product sizes, two price strings, voltage and wire
 * type, plus the inherited flags and message.
 */
namespace ClassModels
{
    public class BrilaRiaViewModel : BaseViewModel
    {
        public int DescId { get; set; }
        public int ChildId { get; set; }
        public string DescName { get; set; }
        public int ProductId { get; set; }
        public string Imperial { get; set; }
        public string Metric { get; set; }
        public string RegisteredPrice { get; set; }
        public string UnRegisteredPrice { get; set; }
        /// <summary>
        /// VoltageId is nullable, so a row may have no voltage.
        /// </summary>
        public int? VoltageId { get; set; }
        public string VoltageName { get; set; }
        public int WireTypeId { get; set; }
        public string WireTypeName { get; set; }

    }
}
