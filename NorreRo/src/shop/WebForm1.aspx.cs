/*
 * Binds every row of the product table to the MyList grid on first load. On a button click it
 * appends the text of the TextBox1 control in each grid row to Label1.
 */
namespace shop
{
	using System;
	using System.Data.OleDb;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	public class WebForm1 : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.DataGrid MyList;
		protected System.Web.UI.WebControls.Button Button1;
		protected System.Web.UI.WebControls.Panel Panel1;
		protected System.Web.UI.WebControls.Label Label1;

		private void Page_Load(object sender, System.EventArgs e)
		{
			if(!IsPostBack)
			{
				string strSql = "Select * from product";
				SqlDbCls mySqlDbCls = new SqlDbCls(strSql);
				// Binding only on the first request lets the grid rebuild its rows from view state
				// on postback, so Button1_Click reads what the user typed.
				MyList.DataSource = mySqlDbCls.SelectFromDb();
				MyList.DataBind();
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void Button1_Click(object sender, System.EventArgs e)
		{
			for(int i=0;i<MyList.Items.Count;i++)
			{
				TextBox myTemp = (TextBox)MyList.Items[i].FindControl("TextBox1");
				string aa = myTemp.Text;
				// The texts are joined with no separator; FindControl returns null when a row has
				// no TextBox1, and reading Text then throws.
				Label1.Text +=aa;
			}
		}
	}
}
