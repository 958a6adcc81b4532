/*
 * Edits one product. The first request selects the product row by ProductId and binds it to
 * DataList1, whose template holds the edit boxes. On Button1's click, the handler finds those
 * boxes, builds an update on Product from their text, runs it, and shows Label1. Postbacks skip
 * rebinding, so the DataList is rebuilt from view state with the values the admin typed.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace shop.admin
{
	/// <summary>
	/// productEdit 的摘要说明。
	/// </summary>
	public class productEdit : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Button Button1;
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.DataList DataList1;
		/// <summary>
		/// Not wired from markup; Button1_Click assigns these fields from the template controls.
		/// </summary>
		private System.Web.UI.WebControls.TextBox txtBoxName;
		private System.Web.UI.WebControls.TextBox txtBoxContent;
		private System.Web.UI.WebControls.TextBox txtBoxTxt1;
		private System.Web.UI.WebControls.TextBox txtBoxTxt2;
		private System.Web.UI.WebControls.TextBox txtBoxTxt3;
		private System.Web.UI.WebControls.TextBox txtBoxTxt4;
		private System.Web.UI.WebControls.TextBox txtBoxPrice;
		private System.Web.UI.WebControls.TextBox txtBoxMPrice;
		private System.Web.UI.WebControls.TextBox txtBoxStock;


		private void Page_Load(object sender, System.EventArgs e)
		{
			try
			{
				if (Session["admin"].ToString()!="hjkl258") //"hjkl258"为成功登陆标志
					Response.Redirect("login.aspx",true);
			}
			catch (Exception ex)
			{
				Response.Redirect("login.aspx?"+ex.Message.ToString(),true);
			}
			if(!IsPostBack)
			{
				string myTable="select * from product where productId="+int.Parse(Request["ProductId"].ToString());
				SqlDbCls myProduct=new SqlDbCls(myTable);
				DataList1.DataSource=myProduct.SelectFromDb();
				DataList1.DataBind();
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

		#region 更新产品信息
		private void Button1_Click(object sender, System.EventArgs e)
		{
			// Each pass overwrites the fields, so after the loop they point at the last item's
			// boxes. With one item, that is the edited product's row. With no items the fields
			// stay null, and the first Text access below throws.
			for(int i=0;i<DataList1.Items.Count;i++)
			{
				txtBoxName=(TextBox)DataList1.Items[i].FindControl("txtPName");
				txtBoxContent=(TextBox)DataList1.Items[i].FindControl("txtContent");
				txtBoxTxt1=(TextBox)DataList1.Items[i].FindControl("txt1");
				txtBoxTxt2=(TextBox)DataList1.Items[i].FindControl("txt2");
				txtBoxTxt3=(TextBox)DataList1.Items[i].FindControl("txt3");
				txtBoxTxt4=(TextBox)DataList1.Items[i].FindControl("txt4");
				txtBoxPrice=(TextBox)DataList1.Items[i].FindControl("txtPrice");
				txtBoxMPrice=(TextBox)DataList1.Items[i].FindControl("txtMemberPrice");
				txtBoxStock=(TextBox)DataList1.Items[i].FindControl("txtStock");				
			}
			//数据库更新操作。
			StringFillter myClass=new StringFillter();
			string mySql="update Product ";
			mySql=mySql+"set PName='"+myClass.strEdit(txtBoxName.Text)+"',";
			mySql=mySql+"PDetail='"+myClass.strEdit(txtBoxContent.Text)+"',";
			mySql=mySql+"Detail1='"+myClass.strEdit(txtBoxTxt1.Text)+"',";
			mySql=mySql+"Detail2='"+myClass.strEdit(txtBoxTxt2.Text)+"',";
			mySql=mySql+"Detail3='"+myClass.strEdit(txtBoxTxt3.Text)+"',";
			mySql=mySql+"Detail4='"+myClass.strEdit(txtBoxTxt4.Text)+"',";
			// Price and member price are parsed as decimal and stock as int after strEdit. Text
			// that fails to parse throws, and the update is not run.
			mySql=mySql+"PPrice="+decimal.Parse(myClass.strEdit(txtBoxPrice.Text))+",";
			mySql=mySql+"PMemberPrice="+decimal.Parse(myClass.strEdit(txtBoxMPrice.Text))+",";
			mySql=mySql+"PStock="+int.Parse(myClass.strEdit(txtBoxStock.Text));
			// ProductId is read from the request again, so the postback URL must still carry it.
			mySql=mySql+" where ProductId="+int.Parse(Request["ProductId"].ToString());
			SqlDbCls myProduct=new SqlDbCls(mySql);
			myProduct.ExecuteSql();
			// Reached only when the update ran without throwing.
			Label1.Visible=true;
		}
		#endregion

	}
}
