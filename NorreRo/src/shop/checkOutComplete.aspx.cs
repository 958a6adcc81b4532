/*
 * Confirmation page. It shows the OrderId from the request, HTML-encoded, and picks one of two
 * panels depending on whether the Mode value is the online-payment text.
 */
namespace shop
{
	using System;
	using System.Web; 
	using System.Web.UI.WebControls; 
	using System.Web.UI.HtmlControls;

	/// <summary>
	///		checkOutComplete 的摘要说明。
	/// </summary>
	public class checkOutComplete : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Panel Panel1;
		protected System.Web.UI.WebControls.Label lblOrderId;
		protected System.Web.UI.WebControls.Panel Panel2;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// 在此处放置用户代码以初始化页面
			if(!IsPostBack)
			{
				// Missing OrderId or Mode values make ToString throw here, since the indexer
				// returns null.
				lblOrderId.Text=HttpUtility.HtmlEncode(Request["OrderId"].ToString());
				// Only the exact text 网上支付 shows Panel1; any other Mode shows Panel2.
				if(Request["Mode"].ToString()=="网上支付")
					Panel1.Visible=true;
				else
					Panel2.Visible=true;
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
