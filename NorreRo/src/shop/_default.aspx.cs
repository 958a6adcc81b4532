/*
 * Home page. On the first load it fills the product class dropdown and greets the visitor by the
 * name stored in the userCookie cookie, hiding Label3 when no cookie exists. The search button
 * redirects to productSearch.aspx. The login button checks the entered name and password against
 * Users and, on a match, writes userCookie for later pages such as checkOut to read.
 */
namespace shop
{
	using System;
	using System.Data; 
	using System.Web; 
	using System.Web.UI.WebControls; 
	using System.Web.UI.HtmlControls;
	using System.Web.Security;
	using shop.Controls;

	/// <summary>
	///		_default 的摘要说明。
	/// </summary>
	public class _default : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.TextBox txtUserName;
		protected System.Web.UI.WebControls.TextBox txtPassWord;
		protected System.Web.UI.WebControls.ImageButton imgBtnLoing;
		protected System.Web.UI.WebControls.Label Label1;
		/// <summary>
		/// userId, userPass and userName are set only by the login handler from the matched Users
		/// row.
		/// </summary>
		private string userId;
		private string userPass;
		protected System.Web.UI.WebControls.DropDownList dropProductClass;
		protected System.Web.UI.WebControls.TextBox txtStartPrice;
		protected System.Web.UI.WebControls.TextBox txtName;
		protected System.Web.UI.WebControls.TextBox txtEndPrice;
		protected System.Web.UI.WebControls.ImageButton imgBtnSearch;
		protected System.Web.UI.WebControls.Panel Panel1;
		protected System.Web.UI.WebControls.Label Label2;
		protected System.Web.UI.WebControls.HyperLink Label3;
		protected System.Web.UI.WebControls.HyperLink HyperLink1;
		string userName;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// 在此处放置用户代码以初始化页面
			if (!IsPostBack)
			{
				string classSql="Select * from AClass";
				SqlDbCls sqlAClass=new SqlDbCls(classSql);
				DataSet productClass=new DataSet("My");
				productClass=sqlAClass.SelectSql();
				for (int i=0;i<productClass.Tables["My"].Rows.Count;i++)
				{
					// Items are added by text, so each item's Value is the same class name that
					// the search handler sends.
					dropProductClass.Items.Add(productClass.Tables["My"].Rows[i][1].ToString());
				}
				//get user's id and name from cookies;
				if(Request.Cookies["userCookie"] == null)
				{
					Label2.Text="你尚未登陆";
					Label3.Visible=false;
				}
				else
				{
					HttpCookie myCookie=Request.Cookies["userCookie"];
					// The greeting uses the plain userName value stored in the cookie at login.
					Label2.Text=myCookie.Values["userName"]+"您好，欢迎光临!";
					Label3.Visible=true;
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
			this.imgBtnSearch.Click += new System.Web.UI.ImageClickEventHandler(this.imgBtnSearch_Click);
			this.imgBtnLoing.Click += new System.Web.UI.ImageClickEventHandler(this.imgBtnLoing_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
		//Product Search
		private void imgBtnSearch_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			Response.Redirect("productSearch.aspx?productClass="+HttpUtility.UrlEncode(dropProductClass.SelectedItem.Text)+"&productName="+HttpUtility.UrlEncode(txtName.Text)+"&startPrice="+HttpUtility.UrlEncode(txtStartPrice.Text)+"&endPrice="+HttpUtility.UrlEncode(txtEndPrice.Text),true);
		}
		//user loging
		private void imgBtnLoing_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			// Single quotes in the typed name are doubled for the SQL literal, so O'Brien is sent
			// as 'O''Brien'.
			string mysql="select UserId,UserName,Pwd from Users where UserName='"+txtUserName.Text.Replace("'","''")+"'";
			SqlDbCls myCls=new SqlDbCls(mysql);
			DataSet myData=new DataSet("My");
			myData=myCls.SelectSql();
			// If several rows match, the last one's values remain. If none match, userPass stays
			// null; TextBox.Text is never null, so the comparison fails and Label1 is shown.
			for(int i=0;i<myData.Tables["My"].Rows.Count;i++)
			{
				userId=myData.Tables["My"].Rows[i][0].ToString();
				userPass=myData.Tables["My"].Rows[i][2].ToString();
				userName=myData.Tables["My"].Rows[i][1].ToString();
			}
			if(userPass==txtPassWord.Text)
			{
				HttpCookie myCookie=new HttpCookie("userCookie");
				// Stores the user id inside an encrypted FormsAuthenticationTicket, not persistent
				// and with a 30-minute timeout. checkOut decrypts it and reads the id back from
				// the ticket's Name.
				myCookie.Values.Add("userId",FormsAuthentication.Encrypt(new FormsAuthenticationTicket(userId,false,30)));
				myCookie.Values.Add("userName",userName);
				// No Expires is set on the cookie, so the browser treats it as a session cookie.
				Response.AppendCookie(myCookie);
				Response.Redirect("default.aspx",true);
			}
			else
			{
				Label1.Visible=true;
			}
		}
	}
}
