/*
 * Lists products with price, member price and stock, twenty per page, and searches them by number
 * or name. The lei value comes from the query string when present and is kept in the lei text box
 * across postbacks. It sets the title and, when it is "Stock", limits refreshProduct's select to
 * PStock<=0. selectDb loads every matching row and binds the curPage page through PageSelect,
 * while the keyword search binds its result unpaged.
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
	/// stock 的摘要说明。
	/// </summary>
	public class stock : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label Label2;
		protected System.Web.UI.WebControls.LinkButton toEnd;
		protected System.Web.UI.WebControls.LinkButton nextPage;
		protected System.Web.UI.WebControls.LinkButton prePage;
		protected System.Web.UI.WebControls.LinkButton toFirst;
		protected System.Web.UI.WebControls.Label pTotal;
		protected System.Web.UI.WebControls.Label pageNow;
		protected System.Web.UI.WebControls.DataGrid DataGrid1;

		int pageSize=20;
		int curPage,totalPage;
		protected System.Web.UI.WebControls.TextBox lei;
		/// <summary>
		/// mySql feeds the paged list through selectDb; mySql1 is used only by the search.
		/// </summary>
		string mySql,mySql1;
		
		protected System.Web.UI.WebControls.DropDownList DropDownList1;
		protected System.Web.UI.WebControls.TextBox txtSearch;
		protected System.Web.UI.WebControls.Button btnSearch;
		protected System.Web.UI.WebControls.Label Label3;
		
		protected System.Web.UI.WebControls.Label Label1;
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
				if(Request["lei"]!=null)
					lei.Text=Request["lei"].ToString();
				// Any non-empty lei gives the stock title, but refreshProduct filters only for
				// exactly "Stock". Other values list all products under that title.
				if(lei.Text=="")
				{
					Label1.Text="产品信息编辑";
				}
				else
					Label1.Text="产品库存管理，以下是库存数量小于等于0得商品";
				refreshProduct();
				// Set only here, from the first request's page count.
				pTotal.Text=totalPage.ToString();
			}
		}

		private void refreshProduct()
		{	
			try
			{
				if(lei.Text=="Stock")
					mySql="select ProductId,PName,PPrice,PMemberPrice,PStock from Product where PStock<=0 order by ProductId desc";
				else
					mySql="select ProductId,PName,PPrice,PMemberPrice,PStock from Product order by ProductId desc";
				selectDb();
			}
			catch(Exception e)
			{
				Label2.Text="已经是第一页了！"+e.Message.ToString();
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
			this.toFirst.Click += new System.EventHandler(this.toFirst_Click);
			this.prePage.Click += new System.EventHandler(this.prePage_Click);
			this.nextPage.Click += new System.EventHandler(this.nextPage_Click);
			this.toEnd.Click += new System.EventHandler(this.toEnd_Click);
			this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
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
			// From page 1 the label drops to "0" and is set back to "1", while the refresh runs
			// with curPage 0.
			pageNow.Text=(int.Parse(pageNow.Text)-1).ToString();
			curPage=int.Parse(pageNow.Text);
			if(curPage<=0)
				pageNow.Text="1";
			refreshProduct();
		}

		private void nextPage_Click(object sender, System.EventArgs e)
		{
			// curPage is clamped before the refresh; the label is clamped after it. On page 3 of
			// 3, pageNow becomes "4", curPage is held at 3 and page 3 is rebound. The label then
			// equals pTotal+1, so it is set back to "3" and the message shows.
			pageNow.Text=(int.Parse(pageNow.Text)+1).ToString();
			curPage=int.Parse(pageNow.Text);
			if(curPage>int.Parse(pTotal.Text))
				curPage=int.Parse(pTotal.Text);
			refreshProduct();
			if(pageNow.Text==(int.Parse(pTotal.Text)+1).ToString())
			{
				pageNow.Text=pTotal.Text;
				Label2.Text="对不起，本页已经是最后一页了！";
			}
		}

		private void toEnd_Click(object sender, System.EventArgs e)
		{
			curPage=int.Parse(pTotal.Text);
			pageNow.Text=curPage.ToString();
			refreshProduct();
		}
		#endregion
        
		#region 按关键词查询
		private void btnSearch_Click(object sender, System.EventArgs e)
		{
			if(txtSearch.Text=="")
			{
				Label3.Text="请输入查询关键字！";
			}
			else
			{
				// Option "0" searches by product number. Any other option matches PName with LIKE
				// '%text%' after single quotes are doubled.
				if(DropDownList1.SelectedItem.Value.ToString()=="0")
				{
					mySql1="select ProductId,PName,PPrice,PMemberPrice,PStock from Product where ProductId=";
					try
					{
						mySql1=mySql1+int.Parse(txtSearch.Text)+" order by ProductId desc";
					}
					catch(FormatException)
					{
						Label3.Text="请输入正确的商品编号！";
						return;
					}
				}
				else
				{
					mySql1="select ProductId,PName,PPrice,PMemberPrice,PStock from Product where PName like '%";
					mySql1=mySql1+txtSearch.Text.Replace("'","''")+"%' order by ProductId desc";
				}
				SqlDbCls my1=new SqlDbCls(mySql1);
				DataGrid1.DataSource=my1.SelectFromDb();
				DataGrid1.DataBind();
			}
		}
		#endregion
	}
}
