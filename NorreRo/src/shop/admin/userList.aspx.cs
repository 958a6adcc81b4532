/*
 * Pages through all users, newest userId first, five per DataList page. The first request reads
 * the start page from the pageNow label, binds it and stores the page count in pTotal. Later
 * postbacks go to the paging handlers, which rebuild curPage from pageNow and call refreshProduct.
 * refreshProduct reselects the whole Users table and lets PageSelect cut out the page.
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
	/// userList 的摘要说明。
	/// </summary>
	public class userList : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label Label2;
		protected System.Web.UI.WebControls.LinkButton toEnd;
		protected System.Web.UI.WebControls.LinkButton nextPage;
		protected System.Web.UI.WebControls.LinkButton prePage;
		protected System.Web.UI.WebControls.LinkButton toFirst;
		protected System.Web.UI.WebControls.Label pTotal;
		protected System.Web.UI.WebControls.Label pageNow;
		protected System.Web.UI.WebControls.DataList DataList1;

		int pageSize=5;
		int curPage;
		int totalPage;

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
				refreshProduct();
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
			this.toEnd.Click += new System.EventHandler(this.toEnd_Click);
			this.nextPage.Click += new System.EventHandler(this.nextPage_Click);
			this.prePage.Click += new System.EventHandler(this.prePage_Click);
			this.toFirst.Click += new System.EventHandler(this.toFirst_Click);
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion


		#region 首页、上一页、下一页、末页按钮操作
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

		private void prePage_Click(object sender, System.EventArgs e)
		{
			// From page 1 the label drops to "0" and is set back to "1", while curPage 0 goes to
			// the refresh.
			pageNow.Text=(int.Parse(pageNow.Text)-1).ToString();
			curPage=int.Parse(pageNow.Text);
			if(curPage<=0)
				pageNow.Text="1";
			refreshProduct();
		}

		private void nextPage_Click(object sender, System.EventArgs e)
		{
			pageNow.Text=(int.Parse(pageNow.Text)+1).ToString();
			curPage=int.Parse(pageNow.Text);
			// Taken before clamping, so the message shows only when a click tries to go past the
			// last page. On page 3 of 3, curPage 4 sets pastEnd, and both curPage and the label
			// fall back to 3. On page 2 of 3, curPage 3 is not past the end, so no message shows.
			bool pastEnd=curPage>int.Parse(pTotal.Text);
			if(curPage>=int.Parse(pTotal.Text))
			{
				curPage=int.Parse(pTotal.Text);
				pageNow.Text=pTotal.Text;
			}
			refreshProduct();
			if(pastEnd)
				Label2.Text="对不起，本页已经是最后一页了！";
		}

		private void toEnd_Click(object sender, System.EventArgs e)
		{
			curPage=int.Parse(pTotal.Text);
			pageNow.Text=curPage.ToString();
			refreshProduct();
		}
		#endregion
        
		#region 显示数据库内容。
		private void refreshProduct()
		{	
			try
			{
				string mySql;
				mySql="select * from Users order by userId desc";
				SqlDbCls myComm=new SqlDbCls(mySql);
				DataSet ds=myComm.SelectFromDb();
				PageSelect myPager=new PageSelect(ds,pageSize);
				DataTable myTable=myPager.PSelect(curPage);
				totalPage=myPager.PageTotal();
				DataList1.DataSource=myTable;
				DataList1.DataBind();
			}
			catch(Exception e)
			{
				// Any failure in the query or paging is shown as its message in Label2.
				Label2.Text="已经是第一页了！"+e.Message.ToString();
			}
		}
		#endregion
	}
}
