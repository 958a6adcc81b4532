/*
 * Order view model holding amounts, status and a list of child lines, plus the inherited base
 * flags and message.
 */
using System;
using System.Collections.Generic;

namespace ClassModels
{
    public class OrderViewModel : BaseViewModel
    {
        public OrderViewModel()
        {
            // Creating the list here means a new instance has empty lines rather than null.
            orderChild = new List<OrderChildViewModel>();
        }
        public int OrderId { get; set; }
        public int UserId { get; set; }

        public DateTime CreatedDate { get; set; }

        public decimal? TotalAmount { get; set; }

        public decimal DiscountAmount { get; set; }

        public int OrderStatusId { get; set; }

        public List<OrderChildViewModel> orderChild { get; set; }
    }
}
