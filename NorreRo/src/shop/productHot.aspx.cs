/*
 * Lists up to 30 in-stock products with the highest PClick values in DataGrid1, binding only on
 * first load.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace shop
{
	public class productHot : System.Web.UI.Page
	{
	
		protected System.Web.UI.WebControls.DataGrid DataGrid1;

		private void Page_Load(object sender, System.EventArgs e)
		{
			if(!IsPostBack)
			{
				// Only these five columns are selected, so the grid can bind only to these names;
				// the LIMIT clause goes through ODBC as written, so the database must accept that
				// syntax.
				string strSql = "Select ProductId,PName,PPrice,PMemberPrice,PClick from Product where PStock>0 order by PClick desc limit 30";
				SqlDbCls mySqlDbCls = new SqlDbCls(strSql);
				DataGrid1.DataSource = mySqlDbCls.SelectSql();
				DataGrid1.DataBind();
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
