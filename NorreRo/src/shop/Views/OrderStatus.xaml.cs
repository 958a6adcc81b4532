/*
 * Builds a page listing the current user's orders with the selected status, loading them under a
 * loading dialog from the getstatus endpoint, rounding each total and binding the list.
 */
using Acr.UserDialogs;
using ClassModels;
using Shop.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Shop.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OrderStatus : ContentPage
	{
		public OrderStatus ()
		{
			InitializeComponent ();
            // Runs after InitializeComponent so lstView exists; not awaited, so the constructor
            // returns before loading finishes.
            LoadStatus();
		}
		private async void LoadStatus()
		{
			UserDialogs.Instance.ShowLoading("Loading");

			await Task.Delay(3000);

			List<OrderViewModel> items = Models.General.GetCollectionResponse<OrderViewModel>(new OrderViewModel
			{ OrderStatusId=General.OrderStatusId, UserId= General.GetUsersDetail().UserId }, "BrilaRia/getstatus");

			foreach(OrderViewModel order in items)
            {
				// Rounds to two decimals through text, e.g. 1234.567 becomes "1,234.57", then
				// 1234.57.
				order.TotalAmount = decimal.Parse(order.TotalAmount.ToString("#,####.00"));
            }
			

			lstView.ItemsSource = items;
					

			
			UserDialogs.Instance.HideLoading();



		}
	}
}
