/*
 * Shows a signed-in user's orders and the lines of one order. On first load the user id comes from
 * the encrypted forms ticket in userCookie, and the user's orders fill DataList1 newest first. The
 * order named by the OrderId query value, or else the newest order, has its lines bound to
 * DataGrid1 and its result text put in Label2. ShowOrderDetail also writes the order total to
 * Label1. Without the cookie the visitor goes to the login page with tag=Order, and Button1
 * reloads this page with a typed order id.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;
using System.Data.OleDb;

namespace shop
{
	public class queryOrder : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.TextBox TextBox1;
		protected System.Web.UI.WebControls.DataList DataList1;
		protected System.Web.UI.WebControls.DataGrid DataGrid1;
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.Label Label2;
		private string userId;
		private DataSet ds;
		protected System.Web.UI.WebControls.Label Label3;
		private int total;
		protected System.Web.UI.WebControls.Button Button1;
		protected System.Web.UI.WebControls.RegularExpressionValidator RegularExpressionValidator1;
		private string orderResult;
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				if(!IsPostBack)
				{
					
					//get userId from cookie
					if(Request.Cookies["userCookie"]!=null)
					{
						HttpCookie myCookie = Request.Cookies["userCookie"];
						// Decrypt turns the cookie value back into the ticket made at login, whose
						// Name holds the user id; int.Parse below needs it to be numeric.
						userId = FormsAuthentication.Decrypt(myCookie.Values["userId"]).Name;

						string strSql = "Select OrderId,UserId,result from Orders where userId=" +int.Parse(userId) + " order by OrderId desc";
						SqlDbCls mySqlDbCls = new SqlDbCls(strSql);
						ds = new DataSet("My");
						ds = mySqlDbCls.SelectFromDb();
						DataList1.DataSource = ds.Tables["My"];
						DataList1.DataBind();
					}
					else
						Response.Redirect("userEntry.aspx?tag=Order",true);

					if(Request["OrderId"]!= null)
					{
						// Select searches only the rows already loaded for this user; when no row
						// matches, [0] throws, and the catch shows the no-orders message. Column 0
						// is OrderId and column 2 is result, in the SELECT order.
						DataRow myOrder = ds.Tables["My"].Select("OrderId=" + int.Parse(Request["OrderId"]))[0];
						DataGrid1.DataSource = ShowOrderDetail(myOrder[0].ToString());
						DataGrid1.DataBind();
			
						orderResult = myOrder[2].ToString();
						Label2.Text = orderResult;
					}
					else
					{
						// Without OrderId, row 0 is the newest order because the query sorts by
						// OrderId descending; a user with no orders makes Rows[0] throw into the
						// catch.
						DataGrid1.DataSource = ShowOrderDetail(ds.Tables["My"].Rows[0][0].ToString());
						DataGrid1.DataBind();
			
						orderResult = ds.Tables["My"].Rows[0][2].ToString();
						Label2.Text = orderResult;
					}
					
				}
			}
			catch(Exception ex)
			{
				Label3.Text = "对不起，没有系统没有查询到您的任何订单！ "+ex.Message.ToString();
			}
		}
		/// <summary>
		/// Loads one order's lines and adds UnitCost times Quantity (columns 3 and 2) into total,
		/// so lines of 2×15 and 1×40 give 70. int.Parse means both must be whole numbers. total
		/// starts at zero because each request gets a new page object, and Page_Load calls this
		/// once.
		/// </summary>
		private DataSet ShowOrderDetail(string orderId)
		{
			string strSql = "Select OrderId,ProductId,Quantity,UnitCost,ProductName from OrdersDetail where orderId=" + int.Parse(orderId);
			SqlDbCls mySqlDbCls = new SqlDbCls(strSql);
			DataSet myDataSet = new DataSet("My");
			myDataSet = mySqlDbCls.SelectFromDb();

			for(int i =0;i<myDataSet.Tables["My"].Rows.Count;i++)
				total += int.Parse(myDataSet.Tables["My"].Rows[i][3].ToString())*int.Parse(myDataSet.Tables["My"].Rows[i][2].ToString());
			Label1.Text = total.ToString();
			return myDataSet;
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
			this.Button1.Click += new System.EventHandler(this.Button1_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void Button1_Click(object sender, System.EventArgs e)
		{
			// The typed text goes into the query string as is; Page_Load parses it with int.Parse,
			// so a non-number ends in the catch.
			Response.Redirect("queryOrder.aspx?OrderId="+TextBox1.Text,true);
		}
	}
}
