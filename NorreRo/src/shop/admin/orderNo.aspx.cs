/*
 * Pages through orders by category for an admin and can look up a single order by number. The lei
 * query value ("yes", "no" or "now") picks the category and is kept in the lei text box, so
 * postbacks still know it. refreshProduct turns that value into a select on Orders, and selectDb
 * loads every row, asks PageSelect for the page in curPage and binds it to DataGrid1. The paging
 * handlers rebuild curPage from the pageNow label before each refresh, while pTotal is filled only
 * on the first request.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace shop.admin
{
	/// <summary>
	/// orderNo 的摘要说明。
	/// </summary>
	public class orderNo : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label pageNow;
		protected System.Web.UI.WebControls.LinkButton toFirst;
		protected System.Web.UI.WebControls.LinkButton prePage;
		protected System.Web.UI.WebControls.Label pTotal;
		protected System.Web.UI.WebControls.Label Label2;
		protected System.Web.UI.WebControls.LinkButton nextPage;
		protected System.Web.UI.WebControls.DataGrid DataGrid1;
		protected System.Web.UI.WebControls.Label Label1;
		int pageSize=20;
		/// <summary>
		/// These values live for one request only; the pageNow and pTotal labels carry page numbers
		/// between postbacks.
		/// </summary>
		int curPage,totalPage;
		protected System.Web.UI.WebControls.Button Button1;
		protected System.Web.UI.WebControls.TextBox txtOrderId;
		protected System.Web.UI.WebControls.DropDownList DropDownList1;
		protected System.Web.UI.WebControls.Label Label4;
		protected System.Web.UI.WebControls.TextBox lei;
		protected System.Web.UI.WebControls.LinkButton toEnd;
		/// <summary>
		/// Set by refreshProduct and read by selectDb, so refreshProduct must run first.
		/// </summary>
		string mySql;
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
				curPage=int.Parse(pageNow.Text);
				// The query string must carry lei; if it is absent, ToString throws outside any
				// try.
				lei.Text=Request["lei"].ToString();
				if(lei.Text=="yes")
				{
					Label1.Text="已经处理的订单";
				}
				else if(lei.Text=="no")
				{
					Label1.Text="未处理的订单";
				}
				else if(lei.Text=="now")
				{
					Label1.Text="今天的订单";
				}
				refreshProduct();
				// Written only here, so the total shown is the one computed on the first request.
				pTotal.Text=totalPage.ToString();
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
			this.Button1.Click += new System.EventHandler(this.Button1_Click);
			this.toFirst.Click += new System.EventHandler(this.toFirst_Click);
			this.prePage.Click += new System.EventHandler(this.prePage_Click);
			this.nextPage.Click += new System.EventHandler(this.nextPage_Click);
			this.toEnd.Click += new System.EventHandler(this.toEnd_Click);
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

		private void toFirst_Click(object sender, System.EventArgs e)
		{
			try
			{
				curPage=1;
				pageNow.Text="1";
				refreshProduct();
			}
			catch(Exception ex)
			{
				Label2.Text="此分类中暂时没有任何商品！"+ex.Message.ToString();
			}
		}

		private void nextPage_Click(object sender, System.EventArgs e)
		{
			// On page 2 of 3, pageNow becomes "3", which equals pTotal, so the last-page message
			// follows the refresh. On page 3 of 3, pageNow goes to "4" and is set back to "3",
			// while curPage stays 4 for PSelect.
			pageNow.Text=(int.Parse(pageNow.Text)+1).ToString();
			curPage=int.Parse(pageNow.Text);
			if(curPage>=int.Parse(pTotal.Text))
				pageNow.Text=pTotal.Text;
			refreshProduct();
			if(pageNow.Text==pTotal.Text)
				Label2.Text="对不起，本页已经是最后一页了！";
		}

		private void prePage_Click(object sender, System.EventArgs e)
		{
			// From page 1 the label drops to "0" and is set back to "1", while the refresh runs
			// with curPage 0.
			pageNow.Text=(int.Parse(pageNow.Text)-1).ToString();
			curPage=int.Parse(pageNow.Text);
			if(curPage<=0)
				pageNow.Text="1";
			refreshProduct();
		}
		private void toEnd_Click(object sender, System.EventArgs e)
		{
			curPage=int.Parse(pTotal.Text);
			pageNow.Text=curPage.ToString();
			refreshProduct();
		}
		private void refreshProduct()
		{	
			try
			{
				if(lei.Text=="yes")
				{
					mySql="Select * from Orders where Result='已处理' order by OrderDate desc";
				}
				else if(lei.Text=="no")
				{
					mySql="Select * from Orders where Result='未处理' order by OrderDate desc";
				}
				else if(lei.Text=="now")
				{
					// Compares OrderDate with a string literal built from midnight today and
					// formatted by the server's current culture.
					mySql="Select * from Orders where OrderDate>'"+DateTime.Today.ToString()+"' order by OrderId desc";
				}
				selectDb();
			}
			catch(Exception e)
			{
				Label2.Text="已经是第一页了！"+e.Message.ToString();
			}
		}

		private void Button1_Click(object sender, System.EventArgs e)
		{
			try
			{
				if(txtOrderId.Text=="")
				{
					Label4.Text="请输入订单号！";
				}
				else
				{
					string mysql;
					// The order number goes through int.Parse and the chosen Result value has its
					// single quotes doubled. The result is bound unpaged and replaces the current
					// page.
					mysql="select * from Orders where OrderId="+int.Parse(txtOrderId.Text)+" and Result='"+DropDownList1.SelectedItem.Value.ToString().Replace("'","''")+"'";
					SqlDbCls my1=new SqlDbCls(mysql);
					DataGrid1.DataSource=my1.SelectFromDb();
					DataGrid1.DataBind();
				}
			}
			catch(Exception e1)
			{
				Label4.Text="请输入正确的订单编号！"+e1.Message.ToString();
			}
		}

		private void selectDb()
		{
			SqlDbCls myComm=new SqlDbCls(mySql);
			DataSet ds=myComm.SelectFromDb();
			PageSelect myPager=new PageSelect(ds,pageSize);
			DataTable myTable=myPager.PSelect(curPage);
			totalPage=myPager.PageTotal();
			DataGrid1.DataSource=myTable;
			DataGrid1.DataBind();
		}
	}
}
