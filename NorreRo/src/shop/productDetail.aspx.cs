/*
 * Shows one product with its reviews and lets a visitor post a review. On first load the ProductId
 * query value is parsed, saved in view state, and used to bind Repeater1 to the product row and
 * Repeater2 to its reviews newest first; PClick is then updated. The review button reads the id
 * back from view state, inserts the filtered name and text into review, and redirects to this page
 * so it reloads with the new review.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls; 

namespace shop
{
	public class productDetail : System.Web.UI.Page 
	{
		/// <summary>
		/// Page_Load parses this as an integer after both repeaters are bound, so it must hold
		/// digits by then.
		/// </summary>
		public string strClick;
		private string pId;

		protected System.Web.UI.WebControls.Repeater Repeater2;
		protected System.Web.UI.WebControls.TextBox txtName;
		protected System.Web.UI.WebControls.TextBox txtContent;
		protected System.Web.UI.WebControls.Button btnReView;
		protected System.Web.UI.WebControls.Label Test;
		protected System.Web.UI.WebControls.Repeater Repeater1;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
		protected System.Web.UI.WebControls.Label lblClick;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator2;
		protected System.Web.UI.WebControls.HyperLink HyperLink1;
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			if(!IsPostBack)
			{			
				// Parsing and printing the id turns "007" into "7" before it goes into the SQL;
				// non-numeric input throws FormatException, and a missing ProductId throws at
				// ToString.
				pId = int.Parse(Request["ProductId"].ToString()).ToString();
				// Kept in view state because pId is a field of the page object, and the review
				// postback gets a new one.
				ViewState["ProductId"] = pId;
				string strSql = "Select * from Product where ProductId="+pId;
				SqlDbCls mySqlDbCls = new SqlDbCls(strSql);
				DataSet myDs = new DataSet("My");
				myDs = mySqlDbCls.SelectSql();
				
				Repeater1.DataSource = myDs.Tables["My"];
				Repeater1.DataBind();
			
				string strSql2 = "Select * from review where productId="+pId+" order by time desc";
				SqlDbCls mySqlDbCls2= new SqlDbCls(strSql2);
				Repeater2.DataSource = mySqlDbCls2.SelectSql();
				Repeater2.DataBind();

				// The new count is strClick plus one, so 41 is written back as 42.
				string strClickAdd = "update Product set PClick="+ (int.Parse(strClick)+1) +" where ProductId="+pId;
				SqlDbCls updateClick = new SqlDbCls(strClickAdd);
				updateClick.ExecuteSql();
			}
		}
	

		private void btnReView_Click(object sender, System.EventArgs e)
		{
			// Reads the id saved on first load; this runs on a postback, where Page_Load sets
			// nothing.
			pId = Convert.ToString(ViewState["ProductId"]);
			StringFillter myStringFillter = new StringFillter();

			string strSql = "insert into review (GuestName,GuestContent,ProductId) values ('";
			strSql +=myStringFillter.strFillter(txtName.Text)+"','";
			strSql +=myStringFillter.strFillter(txtContent.Text)+"'," +pId+")";
			SqlDbCls mySqlDbCls = new SqlDbCls(strSql);
			mySqlDbCls.ExecuteSql();
			
			// Passing true ends this response; the redirect is a fresh GET, so the first-load path
			// binds the reviews again and raises PClick once more.
			Response.Redirect("productDetail.aspx?ProductId="+pId,true);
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
			this.btnReView.Click += new System.EventHandler(this.btnReView_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
