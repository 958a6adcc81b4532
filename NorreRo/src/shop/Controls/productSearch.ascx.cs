/*
 * Search box as a user control. On the first load it lists every AClass row in the class dropdown.
 * Its image button sends the chosen class, the name text and the two price bounds to
 * productSearch.aspx as URL-encoded query values.
 */
namespace shop.Controls
{
	using System;
	using System.Data; 
	using System.Web; 
	using System.Web.UI.WebControls; 
	using System.Web.UI.HtmlControls;

	/// <summary>
	///		productSearch 的摘要说明。
	/// </summary>
	public abstract class productSearch : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.TextBox txtEndPrice;
		protected System.Web.UI.WebControls.ImageButton imgBtnSearch;
		protected System.Web.UI.WebControls.TextBox txtName;
		protected System.Web.UI.WebControls.TextBox txtStartPrice;
		protected System.Web.UI.WebControls.DropDownList dropProductClass;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// 在此处放置用户代码以初始化页面
			if (!IsPostBack)
			{
				string classSql="Select * from AClass";
				SqlDbCls sqlAClass=new SqlDbCls(classSql);
				DataSet productClass=sqlAClass.SelectSql();
				// Runs only when not posting back, so a postback keeps the items and the user's
				// choice instead of adding the classes a second time.
				for (int i=0;i<productClass.Tables["My"].Rows.Count;i++)
				{
					// Column 1 of each AClass row becomes an item added by text alone, so its
					// Value equals its Text; the click handler relies on this by sending Value as
					// the class name.
					dropProductClass.Items.Add(productClass.Tables["My"].Rows[i][1].ToString());
				}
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
			this.imgBtnSearch.Click += new System.Web.UI.ImageClickEventHandler(this.ImageButton1_Click);
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

		private void ImageButton1_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			// Each field is URL-encoded so spaces, ampersands or non-ASCII text survive in the
			// query string; passing true ends the current response after the redirect.
			Response.Redirect("productSearch.aspx?productClass="+HttpUtility.UrlEncode(dropProductClass.SelectedItem.Value.ToString())+"&productName="+HttpUtility.UrlEncode(txtName.Text)+"&startPrice="+HttpUtility.UrlEncode(txtStartPrice.Text)+"&endPrice="+HttpUtility.UrlEncode(txtEndPrice.Text),true);
		}
	}
}
