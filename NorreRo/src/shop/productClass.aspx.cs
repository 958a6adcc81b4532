/*
 * Paged product list for one class, named by the ClassName request value. The current page number
 * lives in the pageNow label and the page count in pTotal, both kept in view state. Each
 * navigation handler first updates pageNow and curPage, then calls refreshProduct. That method
 * queries the class's products and passes them to PageSelect with pageSize to get the rows for
 * curPage and the page count.
 */
namespace shop
{
	using System;
	using System.Data; 
	using System.Web; 
	using System.Web.UI.WebControls; 
	using System.Web.UI.HtmlControls;

	/// <summary>
	///		productClass 的摘要说明。
	/// </summary>
	public class productClass : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label pageNow;
		/// <summary>
		/// Not kept between requests, so each handler sets it from the labels before calling
		/// refreshProduct.
		/// </summary>
		private int curPage;
		/// <summary>
		/// Number of products per page given to PageSelect.
		/// </summary>
		private int pageSize=10;
		private int totalPage;
		protected System.Web.UI.WebControls.Label pTotal;
		protected System.Web.UI.WebControls.LinkButton toFirst;
		protected System.Web.UI.WebControls.LinkButton prePage;
		protected System.Web.UI.WebControls.LinkButton nextPage;
		protected System.Web.UI.WebControls.LinkButton toEnd;
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.Label Label2;
		protected System.Web.UI.WebControls.HyperLink HyperLink1;
		protected System.Web.UI.WebControls.Repeater Repeater1;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// 在此处放置用户代码以初始化页面
			if(!IsPostBack)
			{
				//initial curPage
				curPage=int.Parse(pageNow.Text);
				//refresh Product
				refreshProduct();
				//show total pages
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
		///		设计器支持所需的方法 - 不要使用代码编辑器修改
		///		此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{   
			this.toFirst.Click += new System.EventHandler(this.toFirst_Click);
			this.prePage.Click += new System.EventHandler(this.prePage_Click);
			this.nextPage.Click += new System.EventHandler(this.nextPage_Click);
			this.toEnd.Click += new System.EventHandler(this.toEnd_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
		//回到首页
		private void toFirst_Click(object sender, System.EventArgs e)
		{
			try
			{
				curPage=1;
				pageNow.Text="1";
				refreshProduct();
			}
			catch(Exception myE)
			{
				Label2.Text="此分类中暂时没有任何商品！"+myE.Message.ToString();
			}
		}

		//转到尾页
		private void toEnd_Click(object sender, System.EventArgs e)
		{
			// Jumps to the last page using the count shown in pTotal.
			curPage=int.Parse(pTotal.Text);
			pageNow.Text=curPage.ToString();
			refreshProduct();
		}

		//上一页
		private void prePage_Click(object sender, System.EventArgs e)
		{
			// Example: from page 3 the label becomes 2 and page 2 is fetched. From page 1 it drops
			// to 0, and the check below puts the label back to 1.
			pageNow.Text=(int.Parse(pageNow.Text)-1).ToString();
			curPage=int.Parse(pageNow.Text);
			if(curPage<=0)
				pageNow.Text="1";
			refreshProduct();
		}

		//下一页
		private void nextPage_Click(object sender, System.EventArgs e)
		{
			// Example: on page 2 of 5 the label becomes 3. Once the new number reaches or passes
			// the total, the label is set to the total.
			pageNow.Text=(int.Parse(pageNow.Text)+1).ToString();
			curPage=int.Parse(pageNow.Text);
			if(curPage>=int.Parse(pTotal.Text))
				pageNow.Text=pTotal.Text;
			refreshProduct();
		}
		//刷新产品
		private void refreshProduct()
		{
			try
			{
				string productClassName=Request["ClassName"].ToString();
				// Quotes in the class name are doubled for the SQL literal; newest products by
				// PTime come first.
				string sql="Select * from Product where BClassNmae='"+productClassName.Replace("'","''")+"' order by PTime desc";   
				SqlDbCls productCls=new SqlDbCls(sql);
				DataSet myData=productCls.SelectFromDb();
				PageSelect myPageSelect=new PageSelect(myData,pageSize);
				DataTable myTable=myPageSelect.PSelect(curPage);
				totalPage=myPageSelect.PageTotal();
				Repeater1.DataSource=myTable;
				Repeater1.DataBind();
			}
			catch(Exception myE)
			{
				// Any failure, such as a missing ClassName or an empty class, shows the "no
				// products in this class" message followed by the exception text.
				Label2.Text="此分类中暂时没有任何商品！"+myE.Message.ToString();
			}
		}
	}
}
