/*
 * Lists the line items of one order with their total. On the first request only, the raw OrderId
 * is shown in Label1 and then parsed to an integer for a select on OrdersDetail, which is bound to
 * DataGrid1. The bound rows are then read back to sum price times quantity into Label2.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace shop.admin
{
	/// <summary>
	/// orderDetail 的摘要说明。
	/// </summary>
	public class orderDetail : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.Label Label2;
		protected System.Web.UI.WebControls.DataGrid DataGrid1;

		/// <summary>
		/// Starts at 0 on each request, since every request builds a new page object.
		/// </summary>
		int totalPrice=0;
		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				if (Session["admin"].ToString()!="hjkl258") //"hjkl258"为成功登陆标志
					Response.Redirect("login.aspx",true);
			}
			catch (Exception ex)
			{
				Response.Redirect("login.aspx?"+ex.Message.ToString(),true);
			}
			if(!IsPostBack)
			{
			Label1.Text=Request["OrderId"].ToString();
			string oi=int.Parse(Request["OrderId"].ToString()).ToString();
			string mySql="Select * from OrdersDetail where OrderId="+oi;
			SqlDbCls myOrder=new SqlDbCls(mySql);
			DataGrid1.DataSource=myOrder.SelectFromDb();
			DataGrid1.DataBind();
			int i=0;
			for(i=0;i<DataGrid1.Items.Count;i++)
			{
				Label lbPrice=(Label)DataGrid1.Items[i].FindControl("lblPrice");
				Label lbNumber=(Label)DataGrid1.Items[i].FindControl("lblNumber");
				// Reads the rendered label text of each template row: rows of 12 x 3 and 5 x 2
				// give 36 + 10 = 46. Text that is not a whole number, such as 12.50, makes
				// int.Parse throw.
				totalPrice=totalPrice+int.Parse(lbPrice.Text)*int.Parse(lbNumber.Text);
			}	
			Label2.Text=totalPrice.ToString();
		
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
