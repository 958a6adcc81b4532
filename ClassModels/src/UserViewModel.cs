/*
 * User view model with login, contact details and optional type and percentage, inheriting the
 * base flags.
 */
namespace ClassModels
{
    public class UserViewModel : BaseViewModel
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string UserPass { get; set; }
        public string EmailAddress { get; set; }
        public string CellNo { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Nullable, so it may be left unset.
        /// </summary>
        public int? UserTypeId { get; set; }
        public int? UserPercentage { get; set; }
    }
}
