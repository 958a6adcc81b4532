/*
 * Shows one order's header record to a logged-in admin: after the session check, the OrderId
 * request value is parsed as an integer, used to select from Orders, and the rows are bound to
 * DataList1 on every request, postbacks included.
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
	/// Order_Detail 的摘要说明。
	/// </summary>
	public class Order_Detail : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.DataList DataList1;

		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				// If the session has no admin entry, ToString throws, and the catch sends the user
				// to login.aspx with the exception message appended to the query string.
				if (Session["admin"].ToString()!="hjkl258") //"hjkl258"为成功登陆标志
					Response.Redirect("login.aspx",true);
			}
			catch (Exception ex)
			{
				Response.Redirect("login.aspx?"+ex.Message.ToString(),true);
			}			
			// A missing or non-numeric OrderId throws here, since int.Parse lets only an integer
			// into the SQL text.
			string oi=int.Parse(Request["OrderId"].ToString()).ToString();
			string mySql="Select * from Orders where orderId="+oi;
			SqlDbCls myOrder=new SqlDbCls(mySql);
			DataList1.DataSource=myOrder.SelectFromDb();
			DataList1.DataBind();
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
