/*
 * Checks whether a wanted user name is already in Users. If it is taken, Label1 says so; otherwise
 * the visitor goes to regirst.aspx with the name in the userName query value, where it is
 * prefilled.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace shop
{
	public class userRegirst : System.Web.UI.Page
	{

		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.TextBox txtName1;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
		protected System.Web.UI.WebControls.RegularExpressionValidator RegularExpressionValidator1;
		protected System.Web.UI.WebControls.ImageButton ImageButton2;
	
		private void Page_Load(object sender, System.EventArgs e)
		{
			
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
			this.ImageButton2.Click += new System.Web.UI.ImageClickEventHandler(this.ImageButton2_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void ImageButton2_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			//check if user exist
			string strSql = "select UserName from Users where UserName='"+txtName1.Text.Replace("'","''")+"'";
			SqlDbCls mySqlDbCls = new SqlDbCls(strSql);
			DataSet myDataSet = new DataSet("My");
			myDataSet = mySqlDbCls.SelectFromDb();

			// The lookup matches the typed name with single quotes doubled, and any returned row
			// counts as taken.
			if (myDataSet.Tables["My"].Rows.Count >=1)
				Label1.Text ="用户名已经存在！请使用其它名字！";
			else
				Response.Redirect("regirst.aspx?userName="+Server.UrlEncode(txtName1.Text),true);
		}
	}
}
