/*
 * Checks an administrator's name and password against the Admins table through ODBC when Button1
 * is clicked. On a match it sets the session flag and redirects to the order list; otherwise it
 * shows an error in Label1. OnInit must wire the click handler before the event can reach
 * Button1_Click.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace shop.admin
{
	/// <summary>
	/// login: the administrators' sign-in, which sets the flag the admin pages check (Session["admin"]).
	/// </summary>
	public class login : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.TextBox txtName;
		protected System.Web.UI.WebControls.TextBox txtPassWord;
		protected System.Web.UI.WebControls.Button Button1;
		protected System.Web.UI.WebControls.Label Label1;

		private void Page_Load(object sender, System.EventArgs e)
		{
		}

		#region Web 窗体设计器生成的代码
		override protected void OnInit(EventArgs e)
		{
			InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{
			this.Button1.Click += new System.EventHandler(this.Button1_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void Button1_Click(object sender, System.EventArgs e)
		{
			OdbcConnection myConn = new OdbcConnection(ConfigurationSettings.AppSettings["ConnectionString"]);
			// ODBC binds the ? markers by position, not by name, so the name parameter must be
			// added before the password parameter.
			OdbcCommand myCommand = new OdbcCommand("select count(*) from Admins where name=? and password=?", myConn);
			myCommand.Parameters.Add("name", OdbcType.VarChar).Value = txtName.Text;
			myCommand.Parameters.Add("password", OdbcType.VarChar).Value = txtPassWord.Text;
			myConn.Open();
			int found = Convert.ToInt32(myCommand.ExecuteScalar());
			myConn.Close();
			if (found > 0)
			{
				Session["admin"] = "hjkl258"; //"hjkl258"为成功登陆标志
				// Passing true ends the current request here, so nothing after the redirect runs
				// for a successful sign-in.
				Response.Redirect("orderNo.aspx?lei=no", true);
			}
			else
			{
				Label1.Text = "用户名或密码错误！";
			}
		}
	}
}
