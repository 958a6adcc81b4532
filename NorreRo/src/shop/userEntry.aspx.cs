/*
 * Login and name-check page. ImageButton1 looks up the typed name in Users and compares the stored
 * Pwd with the typed password. On a match it sets userCookie, holding an encrypted forms ticket
 * with the user id plus the user name, then redirects by the tag query value: "yes" to checkout,
 * "Order" to order lookup, anything else to the home page. ImageButton2 checks that a wanted name
 * is free and, if so, passes it to regirst.aspx.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Security;


namespace shop
{
	public class userEntry : System.Web.UI.Page
	{
		private string userPass;
		private string userId;
		protected System.Web.UI.WebControls.ImageButton ImageButton1;
		protected System.Web.UI.WebControls.Panel Panel1;
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.TextBox txtName;
		protected System.Web.UI.WebControls.TextBox txtPassWord;
		protected System.Web.UI.WebControls.Label Label2;
		protected System.Web.UI.WebControls.TextBox txtName1;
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
			this.ImageButton1.Click += new System.Web.UI.ImageClickEventHandler(this.ImageButton1_Click);
			this.ImageButton2.Click += new System.Web.UI.ImageClickEventHandler(this.ImageButton2_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void ImageButton1_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{

			string strSql = "select UserId,UserName,Pwd from Users where UserName='" + txtName.Text.Replace("'","''")+"'";
			SqlDbCls mySqlDbCls = new SqlDbCls(strSql);
			DataSet myDataSet = new DataSet("My");
			myDataSet = mySqlDbCls.SelectSql();
			
			// If several rows match, the last one wins; if none match, userId and userPass stay
			// null.
			for(int i=0;i<myDataSet.Tables["My"].Rows.Count;i++)
			{
				userId = myDataSet.Tables["My"].Rows[i][0].ToString();
				userPass = myDataSet.Tables["My"].Rows[i][2].ToString();
			}

			// When no user matched, userPass is null while a TextBox's Text is never null, so the
			// test fails and login is refused.
			if(userPass==txtPassWord.Text)
			{
				Label1.Text ="成功！";
				HttpCookie c = new HttpCookie("userCookie");
				// The ticket's name carries the user id and 30 is its timeout in minutes;
				// queryOrder.aspx decrypts it and parses the name as the id.
				c.Values.Add("userId",FormsAuthentication.Encrypt(new FormsAuthenticationTicket(userId,false,30)));
				c.Values.Add("userName",txtName.Text);
				Response.AppendCookie(c);
				if(Request["tag"]=="yes")
					Response.Redirect("checkOut.aspx",true);
				else if (Request["tag"]=="Order")
					Response.Redirect("queryOrder.aspx",true);
				else
					Response.Redirect("default.aspx",true);
			}
			else  
			{
				Label1.Text ="登陆失败，请重试！";
			}
		}

		private void ImageButton2_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			//check if user exist
			string strSql = "select UserName from Users where UserName='"+txtName1.Text.Replace("'","''")+"'";
			SqlDbCls mySqlDbCls = new SqlDbCls(strSql);
			DataSet myDataSet = new DataSet("My");
			myDataSet = mySqlDbCls.SelectFromDb();

			// Any returned row means taken; otherwise UrlEncode keeps the name intact in the query
			// string so regirst.aspx can prefill it.
			if (myDataSet.Tables["My"].Rows.Count >=1)
				Label2.Text ="用户名已经存在！请使用其它名字！";
			else
				Response.Redirect("regirst.aspx?userName="+Server.UrlEncode(txtName1.Text),true);
		}
	}
}
