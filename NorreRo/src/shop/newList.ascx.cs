/*
 * On the first load, fills DIV1 with links to the five newest news items whose NewsType is 1,
 * newest first. Each link opens newsDetail.aspx for its NewsId in a popup.
 */
namespace shop
{
	using System;
	using System.Data; 
	using System.Web; 
	using System.Web.UI.WebControls; 
	using System.Web.UI.HtmlControls;

	/// <summary>
	///		newList 的摘要说明。
	/// </summary>
	public abstract class newList : System.Web.UI.UserControl
	{
		protected System.Web.UI.HtmlControls.HtmlGenericControl DIV1;
		/// <summary>
		/// Holds the display text of the current row only, replaced on every loop pass.
		/// </summary>
		private string content;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// 在此处放置用户代码以初始化页面
			if(!IsPostBack)
			{
				//Collect one by one
				string mysql="Select NewsId,NewsTitle from News where NewsType=1 order by NewsId desc limit 5";
				SqlDbCls sqlDbCls=new SqlDbCls(mysql);
				DataSet myData=new DataSet("My");
				// The loop below reads the table named "My", so SelectSql is expected to return
				// its rows under that name.
				myData=sqlDbCls.SelectSql();
				for(int i=0;i<myData.Tables["My"].Rows.Count;i++)
				{
					// Titles longer than 11 characters show their first 11 characters followed by
					// "..."; a title of 20 characters is shown as 14.
					if(myData.Tables["My"].Rows[i][1].ToString().Length>11)
						content=myData.Tables["My"].Rows[i][1].ToString().Substring(0,11)+"...";
					else
						content=myData.Tables["My"].Rows[i][1].ToString();
					// Each pass appends to DIV1's existing markup, so the links appear in query
					// order.
					DIV1.InnerHtml=DIV1.InnerHtml+"·<a href=# onClick=\"javascript:window.open('newsDetail.aspx?NewsId="+myData.Tables["My"].Rows[i][0].ToString()+"','popuge', 'toolbars=0, scrollbars=yes, location=0, statusbars=0, menubars=0, resizable=0,width=580, height=480, left = 150, top = 50')\">"+content+"</a><br>";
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
