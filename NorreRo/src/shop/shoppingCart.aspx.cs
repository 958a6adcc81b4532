/*
 * Shows the cart kept in session state, where each key is a product id and each value a quantity.
 * UpdateCart builds one table row per session entry with the product's name and member price, adds
 * price times quantity to totalPrice, shows the total in Label1, and binds myGrid. The update
 * button rebuilds the session from the grid, leaving out rows whose remove box is checked. The
 * clear button empties the session; both buttons then call UpdateCart.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace shop
{
	public class shoppingCart : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.DataGrid myGrid;
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.ImageButton imgUpdateCart;
		protected System.Web.UI.WebControls.ImageButton imgBtnClear;
		/// <summary>
		/// UpdateCart adds to this without resetting it; each request calls UpdateCart only once,
		/// and the page object is new per request.
		/// </summary>
		private int totalPrice = 0;
		private string productId;


		private void Page_Load(object sender, System.EventArgs e)
		{
			if(!IsPostBack)
			{
				UpdateCart();
			}
		}

		private void UpdateCart()
		{
			try
			{
			DataTable myDataTable = new DataTable("My");
			myDataTable.Columns.Add("ProductId");
			myDataTable.Columns.Add("PName");
			myDataTable.Columns.Add("PMemberPrice");
			myDataTable.Columns.Add("PNumber");
			// Every session key is read as a product id, so any key that is not an integer makes
			// int.Parse throw and the catch ends the whole listing.
			for(int i=0;i<Session.Count;i++)
			{
				DataRow dr = myDataTable.NewRow();
				productId = Session.Keys[i].ToString();
				string pNumber = Session[productId].ToString();
				
				string strSql ="Select ProductId,PName,PMemberPrice from product where ProductId="+int.Parse(productId);
				SqlDbCls mySqlDbCls = new SqlDbCls(strSql);
				DataSet myDataSet = new DataSet("My");
				myDataSet = mySqlDbCls.SelectSql();
				// If no product row is found, dr[2] stays empty and int.Parse below throws into
				// the catch.
				for(int j=0;j<myDataSet.Tables["My"].Rows.Count;j++)
				{
					dr[0] = myDataSet.Tables["My"].Rows[j][0].ToString();
					dr[1] = myDataSet.Tables["My"].Rows[j][1].ToString();
					dr[2] = myDataSet.Tables["My"].Rows[j][2].ToString();
				}
				dr[3] = pNumber;
				// Price and quantity must both be whole numbers; a member price of 30 with
				// quantity 2 adds 60.
				this.totalPrice +=int.Parse(dr[2].ToString())*int.Parse(pNumber);
				myDataTable.Rows.Add(dr);
			}
			Label1.Text = totalPrice.ToString();
			myGrid.DataSource = myDataTable;
			myGrid.DataBind();
			myDataTable.Dispose();
			}
			catch(Exception ex)
			{
				Label1.Text = ex.Message.ToString();
			}
		}

		#region Web 窗体设计器生成的代码
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: 该调用是 ASP.NET Web 窗体设计器所必需的。
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{    
			this.imgUpdateCart.Click += new System.Web.UI.ImageClickEventHandler(this.imgUpdateCart_Click);
			this.imgBtnClear.Click += new System.Web.UI.ImageClickEventHandler(this.imgBtnClear_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void imgUpdateCart_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			try
			{
				// Clear removes every session entry, not just cart lines; the grid's rows are then
				// written back, with txtNumber's text as the quantity.
				Session.Clear();
				for(int i=0;i<myGrid.Items.Count;i++)
				{
					
					Label lblProductId = (Label)myGrid.Items[i].FindControl("lblProductId") ;
					Label lblPrice = (Label)myGrid.Items[i].FindControl("lblPrice") ;
					TextBox txtNumber = (TextBox)myGrid.Items[i].FindControl("txtNumber") ;
					CheckBox chkRemove = (CheckBox)myGrid.Items[i].FindControl("chkRemove") ;
					if (!chkRemove.Checked)
						Session.Add(lblProductId.Text,txtNumber.Text) ;
				}
				UpdateCart();
			}
			catch(Exception ex)
			{
				Label1.Text = ex.Message.ToString();
			}
		}

		private void imgBtnClear_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			Session.Clear() ;
			UpdateCart() ;
		}

		private void imgBtnCheckOut_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			Response.Redirect("checkOut.aspx",true);
		}

		private void imgBtnGoOn_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
		
		}

	}
}
