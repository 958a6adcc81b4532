/*
 * Registration form whose user name box is prefilled on first load from the userName query value
 * sent by the name-check pages. Submitting requires a choice in Select5 and a user name not yet in
 * Users. Each text field but post is then run through strFillter, the values are inserted into
 * Users, and the visitor is sent to userEntry.aspx to log in. Exceptions show in Label1.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace shop
{
	public class regirst : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.TextBox txtName;
		protected System.Web.UI.WebControls.TextBox txtPhone;
		protected System.Web.UI.WebControls.TextBox txtEmail;
		protected System.Web.UI.WebControls.TextBox txtAddress;
		protected System.Web.UI.WebControls.TextBox txtPost;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator4;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator5;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator6;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator7;
		protected System.Web.UI.WebControls.RegularExpressionValidator RegularExpressionValidator1;
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator9;
		protected System.Web.UI.WebControls.TextBox txtAns;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator8;
		protected System.Web.UI.WebControls.TextBox txtQues;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator3;
		protected System.Web.UI.WebControls.TextBox txtPassB;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator2;
		protected System.Web.UI.WebControls.TextBox txtPassA;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
		protected System.Web.UI.WebControls.TextBox txtMName;
		protected System.Web.UI.WebControls.TextBox TextBox1;
		protected System.Web.UI.HtmlControls.HtmlSelect Select1;
		protected System.Web.UI.HtmlControls.HtmlSelect Select2;
		protected System.Web.UI.HtmlControls.HtmlSelect Select3;
		protected System.Web.UI.HtmlControls.HtmlSelect Select5;
		protected System.Web.UI.HtmlControls.HtmlSelect Select6;
		protected System.Web.UI.WebControls.CompareValidator CompareValidator1;
		protected System.Web.UI.WebControls.RadioButtonList radSex;
		protected System.Web.UI.WebControls.RegularExpressionValidator RegularExpressionValidator2;
		protected System.Web.UI.WebControls.RegularExpressionValidator RegularExpressionValidator3;
		protected System.Web.UI.WebControls.Label Label2;
		protected System.Web.UI.WebControls.Label Label3;
		protected System.Web.UI.WebControls.ImageButton btnSubmit;

		private void Page_Load(object sender, System.EventArgs e)
		{
			if(!IsPostBack)
			{
				// Done only on first load, so on postback the box keeps what the user typed.
				txtMName.Text = Convert.ToString(Request["userName"]);
			}
		}

		#region warn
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
			this.btnSubmit.Click += new System.Web.UI.ImageClickEventHandler(this.btnSubmit_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void btnSubmit_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			try
			{
				// A Select5 value of "0" counts as no choice: Label2 is shown and nothing is
				// saved.
				if (Select5.Value.ToString()== "0")
				{
					Label2.Visible=true;
				}
				else
				{         
					Label2.Visible=false;
				
					//check if user exist
					string strSql0 = "select UserName from Users where UserName='"+txtMName.Text.Replace("'","''")+"'";
					SqlDbCls mySqlDbCls0 = new SqlDbCls(strSql0);
					DataSet myDataSet0 = new DataSet("My");
					myDataSet0 = mySqlDbCls0.SelectFromDb();
					if (myDataSet0.Tables["My"].Rows.Count >=1)
						Label3.Text ="用户名已经存在！请使用其它名字！";
					else
					{

					StringFillter myFillter = new StringFillter();
					// Passwords are filtered like the other fields, so they are stored in the
					// rewritten form; for example a space is stored as &nbsp;.
					string mName = myFillter.strFillter(txtMName.Text);
					string pass = myFillter.strFillter(txtPassA.Text);
					string pass1 = myFillter.strFillter(txtPassB.Text);
					string quest = myFillter.strFillter(txtQues.Text);
					string ans = myFillter.strFillter(txtAns.Text);
					string name = myFillter.strFillter(txtName.Text);
					// SelectedItem is null when no radio button is chosen; the exception this
					// causes goes to Label1 through the catch.
					string sex = radSex.SelectedItem.Value.ToString();
					string phone = myFillter.strFillter(txtPhone.Text);
					string email = myFillter.strFillter(txtEmail.Text);
					string address = myFillter.strFillter(txtAddress.Text);
					// The post code only has its quotes doubled; it keeps its commas and spaces.
					string post = txtPost.Text.Replace("'","''");
					
					// Values must follow this column order; Pwd takes pass1, which comes from
					// txtPassB.
					string strSql = "INSERT INTO Users (UserName,Question,Answer,Name,sex,Phone,Email,Address,Post,Pwd) ";
					strSql += "VALUES ('"+mName+"','"+quest+"','";
					strSql += ans+"','"+name+"','"+sex+"','"+phone+"','";
					strSql += email+"','"+address+"','"+post+"','"+pass1+"')";
		
					SqlDbCls mySqlDbCls = new SqlDbCls(strSql);
					mySqlDbCls.ExecuteSql();
				
					// The redirect right after this ends the response, so the page with this label
					// text is not sent.
					Label1.Text = "用户创建成功！";
					Response.Redirect("userEntry.aspx",true);
				}
				}
			}
			catch(Exception a)
			{
				Label1.Text = a.Message.ToString();
			}
		}
	}
}
