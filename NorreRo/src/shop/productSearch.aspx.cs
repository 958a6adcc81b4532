/*
 * Searches in-stock products whose PName contains the productName request value, ordered by PClick
 * descending, and binds them to DataList1. A price range filter is added only when both startPrice
 * and endPrice are present. Label2 shows the keyword or says none was given, and the message of
 * any exception goes to Label1.
 */
using System;
using System.Data.OleDb;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace shop
{
	public class productSearch : System.Web.UI.Page
	{
		private string className;
		private string productName;
		private string startPrice;
		private string endPrice;

		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.DataList DataList1;
		protected System.Web.UI.WebControls.Label Label2;

		private void Page_Load(object sender, System.EventArgs e)
		{
		
			try
			{
				className = Request["productClass"];
			
				productName = Request["productName"];
				startPrice = Request["startPrice"];
				endPrice = Request["endPrice"];
				// Only an empty string takes this branch; a missing productName is null, falls
				// through to the search, and matches every name through LIKE '%%'.
				if(productName=="")
					Label2.Text = "你没有输入产品名称关键字！";
				else
				{
					// HtmlEncode makes the label show the keyword as plain text.
					Label2.Text = "关键字："+Server.HtmlEncode(productName)+"  以下是我们为您找到的结果";
	
				// If either bound is null or empty, the price filter is dropped entirely.
				if(string.IsNullOrEmpty(startPrice) | string.IsNullOrEmpty(endPrice))
				{
				string strSql = "Select ProductId,PName,PPrice,PMemberPrice,PClick,";
				strSql +="PTime,PStock from Product where PName like '%";   	
				// Doubling single quotes keeps the keyword inside the SQL string literal, so a'b
				// becomes a''b.
				strSql += (productName ?? "").Replace("'","''") +"%' and PStock>0 order by PClick desc";
				
				SqlDbCls mySqlDbCls = new SqlDbCls(strSql);
				DataList1.DataSource = mySqlDbCls.SelectFromDb();
				DataList1.DataBind();
				}
					else
				{
				string strSql = "Select ProductId,PName,PPrice,PMemberPrice,PClick,";
				strSql +="PTime,PStock from Product where PName like '%";   	
				// Both bounds are parsed and printed with the invariant culture, so "12.5" reaches
				// SQL with a dot; an unparseable bound throws FormatException, which shows in
				// Label1, and BETWEEN includes both ends.
				strSql += (productName ?? "").Replace("'","''") +"%' and PStock>0 and (PPrice between "+decimal.Parse(startPrice, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)+" and "+decimal.Parse(endPrice, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)+") order by PClick desc";
				
				SqlDbCls mySqlDbCls = new SqlDbCls(strSql);
				DataList1.DataSource = mySqlDbCls.SelectSql();
				DataList1.DataBind();
			}
					}
			}
			catch (Exception ex)
			{
				Label1.Text=ex.Message.ToString();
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}
}
