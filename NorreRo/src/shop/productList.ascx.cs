/*
 * Builds the category menu as raw HTML. For each AClassName in Aclass, it selects the matching
 * Bclass rows, writes the A name in bold, then adds one link per row to productClass.aspx. Each
 * link uses the row's second column as both the ClassName parameter and the link text. This runs
 * once, on the first request, with one extra query per A class.
 */
namespace shop
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Web;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

	/// <summary>
	///		__productList 的摘要说明。
	/// </summary>
	public abstract class __productList : System.Web.UI.UserControl
	{
		protected System.Web.UI.HtmlControls.HtmlGenericControl DIV1;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// 在此处放置用户代码以初始化页面
			if(!IsPostBack)
			{
				string myTable="Select AClassName from Aclass";
				SqlDbCls myCategory=new SqlDbCls(myTable);
				System.Data.DataSet myData=new System.Data.DataSet("My");
				// The DataSet created above is replaced by SelectSql's result; the loops read that
				// result's table named "My".
				myData=myCategory.SelectSql();
				for(int i=0;i<myData.Tables["My"].Rows.Count;i++)
				{
					// Single quotes in the class name are doubled before it goes into the SQL
					// literal.
					string myBtable="Select * from Bclass where AClassName='"+myData.Tables["My"].Rows[i][0].ToString().Replace("'","''")+"'";
					SqlDbCls myBCategory=new SqlDbCls(myBtable);
					System.Data.DataSet myBData=new System.Data.DataSet("My");
					myBData=myBCategory.SelectSql();
                    DIV1.InnerHtml=DIV1.InnerHtml+"<b>"+myData.Tables["My"].Rows[i][0].ToString()+"</b>&nbsp;&nbsp;";
					for(int j=0;j<myBData.Tables["My"].Rows.Count;j++)
					{
						DIV1.InnerHtml=DIV1.InnerHtml+"<a href=productClass.aspx?ClassName="+myBData.Tables["My"].Rows[j][1].ToString()+">"+myBData.Tables["My"].Rows[j][1].ToString()+"</a>&nbsp;&nbsp;";
					}
					DIV1.InnerHtml=DIV1.InnerHtml+"<br>";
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
