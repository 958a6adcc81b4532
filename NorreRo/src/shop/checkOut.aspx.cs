/*
 * Checkout page. The first load requires userCookie and sends visitors without it to
 * userEntry.aspx. It then builds the cart grid and total from the Session entries and fills the
 * contact fields from the user's Users row. It also copies the encrypted id into a hidden field.
 * On submit it inserts one Orders row, reads back that order's id, inserts one OrdersDetail row
 * per grid line, clears the session and redirects to checkOutComplete.aspx.
 */
namespace shop
{
	using System;
	using System.Data; 
	using System.Web; 
	using System.Web.UI.WebControls; 
	using System.Web.UI.HtmlControls;
	using System.Web.Security;

	/// <summary>
	///		checkOut 的摘要说明。
	/// </summary>
	public class checkOut : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label lblUserName;
		protected System.Web.UI.WebControls.Label lblError;
		protected System.Web.UI.WebControls.DataGrid grdShopList;
		/// <summary>
		/// Numeric user id taken from the decrypted ticket's Name; a page instance does not keep it
		/// between requests.
		/// </summary>
		string userId;
		protected System.Web.UI.WebControls.Label Label1;
		private string productId;
		protected System.Web.UI.WebControls.TextBox txtLinkMan;
		protected System.Web.UI.WebControls.TextBox txtEmail;
		protected System.Web.UI.WebControls.TextBox txtPhone;
		protected System.Web.UI.WebControls.TextBox txtAddress;
		protected System.Web.UI.WebControls.TextBox txtRemark;
		protected System.Web.UI.WebControls.DropDownList dropTime;
		protected System.Web.UI.WebControls.DropDownList dropSMode;
		protected System.Web.UI.WebControls.DropDownList dropFMode;
		protected System.Web.UI.WebControls.RadioButtonList radButton;
		protected System.Web.UI.WebControls.Button btnSure;
		protected System.Web.UI.WebControls.TextBox txtPost;
		protected System.Web.UI.WebControls.Label lblError2;
		protected System.Web.UI.HtmlControls.HtmlInputHidden hiUserId;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator2;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator3;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator4;
		protected System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator5;
		/// <summary>
		/// Sum of price times quantity over the cart lines; it starts at zero on each request.
		/// </summary>
		int totalPrice;
		string myOrderId;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// 在此处放置用户代码以初始化页面
			if(!IsPostBack)
			{
				//get user's id from cookies;
				if(Request.Cookies["userCookie"] != null)
				{
					HttpCookie myCookie=Request.Cookies["userCookie"];
					userId=FormsAuthentication.Decrypt(myCookie.Values["userId"]).Name;
				}
				else
				{
					// The true argument ends the response, so the cart and user lookups below run
					// only when the cookie exists.
					Response.Redirect("userEntry.aspx?tag=yes",true);
				}
				//show the Cart
				showCart();
				// ShowUser needs userId from above, and lblUserName below reads txtLinkMan, which
				// ShowUser fills, so this order matters.
				ShowUser();
				lblUserName.Text=txtLinkMan.Text;
				// The encrypted ticket is kept in the hidden field because userId is lost on
				// postback; btnSure_Click decrypts it again.
				this.hiUserId.Value=Request.Cookies["userCookie"].Values["userId"];
			}
		}
		//Show Cart's List
		private void showCart()
		{
			try
			{
				//Create the DataTable ShopList
				DataTable ShopList=new DataTable("My");
				ShopList.Columns.Add("ProductId");
				ShopList.Columns.Add("PName");
				ShopList.Columns.Add("PMemberPrice");
				ShopList.Columns.Add("PNumber");
				DataRow newRow;
				// Every Session entry is treated as one cart line: its key is a ProductId and its
				// value the quantity.
				for(int i=0;i<Session.Count;i++)
				{
					newRow=ShopList.NewRow();
					productId=Session.Keys[i].ToString();
					string pNumber=Session[productId].ToString();
					string mySql="Select ProductId,PName,PMemberPrice from product where ProductId="+productId;
					SqlDbCls productCls=new SqlDbCls(mySql);
					DataSet myData=new DataSet("My");
					myData=productCls.SelectSql();
					// If no product row matches, column 2 stays unset, and the int.Parse below
					// throws; the catch then shows the message in lblError.
					for(int j=0;j<myData.Tables["My"].Rows.Count;j++)
					{
						newRow[0]=myData.Tables["My"].Rows[j][0].ToString();
						newRow[1]=myData.Tables["My"].Rows[j][1].ToString();
						newRow[2]=myData.Tables["My"].Rows[j][2].ToString();
					}
					newRow[3]=pNumber;
					// Example: lines of price 25 × quantity 3 and price 10 × quantity 2 add up to
					// 75 + 20 = 95. Both values must parse as whole numbers.
					totalPrice=totalPrice+int.Parse(newRow[2].ToString())*int.Parse(pNumber);
					ShopList.Rows.Add(newRow);
				}
				// Label1 keeps the total across the postback, and btnSure_Click reads it to refuse
				// an empty cart.
				Label1.Text=totalPrice.ToString();
				grdShopList.DataSource=ShopList;
				grdShopList.DataBind();
				ShopList.Dispose();
			}
			catch(Exception myE)
			{
				lblError.Text=myE.Message.ToString();
			}
		
		}
		//Show User
		private void ShowUser()
		{
			string mySql="select UserId,Name,Phone,Email,Address,Post from ";
			// The int.Parse round trip puts only a number into the query; text that is not numeric
			// throws a FormatException here.
			mySql=mySql+"Users where UserId="+int.Parse(userId).ToString();
			SqlDbCls userCls=new SqlDbCls(mySql);
			DataSet userInfo=new DataSet("My");
			userInfo=userCls.SelectSql();
			// Column order is UserId, Name, Phone, Email, Address, Post, so index 1 fills the
			// contact name and index 2 the phone. If several rows match, the last one wins.
			for(int i=0;i<userInfo.Tables["My"].Rows.Count;i++)
			{
				txtLinkMan.Text=userInfo.Tables["My"].Rows[i][1].ToString();
				txtEmail.Text=userInfo.Tables["My"].Rows[i][3].ToString();
				txtPhone.Text=userInfo.Tables["My"].Rows[i][2].ToString();
				txtPost.Text=userInfo.Tables["My"].Rows[i][5].ToString();
				txtAddress.Text=userInfo.Tables["My"].Rows[i][4].ToString();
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
			this.btnSure.Click += new System.EventHandler(this.btnSure_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		//save the order
		private void btnSure_Click(object sender, System.EventArgs e)
		{
			try
			{
				// An empty Session yields a total of 0, shown as "0", so no order is written.
				if(Label1.Text!="0")
				{
					StringFillter myStringFillter=new StringFillter();
					// The id is taken again from the hidden field because the field set during the
					// first load does not survive the postback.
					userId=FormsAuthentication.Decrypt(this.hiUserId.Value).Name;
					//save Order first
					string sql="insert into Orders (UserId,LinkMan,Email,Phone,";
					sql=sql+"PostalCode,Address,ReMark,SongHuoQixian,SongHuoFangShi,";
					sql=sql+"YiWaiChuLi) values ("+int.Parse(userId).ToString()+",'";
					sql=sql+myStringFillter.strFillter(txtLinkMan.Text)+"','";
					sql=sql+myStringFillter.strFillter(txtEmail.Text)+"','";
					sql=sql+myStringFillter.strFillter(txtPhone.Text)+"','";
					sql=sql+myStringFillter.strFillter(txtPost.Text)+"','";
					sql=sql+myStringFillter.strFillter(txtAddress.Text)+"','";
					sql=sql+myStringFillter.strFillter(txtRemark.Text)+" ','";
					// The three selected values have their single quotes doubled before they go
					// into the SQL literals.
					sql=sql+dropTime.SelectedItem.Value.ToString().Replace("'","''")+"','";
					sql=sql+dropSMode.SelectedItem.Value.ToString().Replace("'","''")+"','";
					sql=sql+radButton.SelectedItem.Value.ToString().Replace("'","''")+"')";
					SqlDbCls myorder=new SqlDbCls(sql);
					myorder.ExecuteSql();
					//get a OrderId
					string mySql="select OrderId,UserId from Orders where UserId="+int.Parse(userId).ToString()+" order by OrderId desc limit 1";
					SqlDbCls myCls=new SqlDbCls(mySql);
					DataSet myData=new DataSet("My");
					myData=myCls.SelectSql();
					// Rows[0] throws if nothing comes back; the catch shows that in lblError2.
					myOrderId=myData.Tables["My"].Rows[0][0].ToString();
					//save Order's Detail
					for(int i=0;i<grdShopList.Items.Count;i++)
					{
						Label lblProductId=(Label)grdShopList.Items[i].FindControl("lblProductId");
						Label lblPrice=(Label)grdShopList.Items[i].FindControl("lblPrice");
						Label lblNumber=(Label)grdShopList.Items[i].FindControl("lblNumber");
						Label lblProductName=(Label)grdShopList.Items[i].FindControl("lblProductName");
						string sql_Id="insert into OrdersDetail (OrderId,ProductId,Quantity,UnitCost,ProductName) ";
						sql_Id=sql_Id+"Values ("+int.Parse(this.myOrderId).ToString()+",";
						sql_Id=sql_Id+int.Parse(lblProductId.Text).ToString()+","+int.Parse(lblNumber.Text).ToString()+",";//product's id and quantity
						sql_Id=sql_Id+int.Parse(lblPrice.Text).ToString()+",'"+lblProductName.Text.Replace("'","''")+"')";
						SqlDbCls myOrder=new SqlDbCls(sql_Id);
						myOrder.ExecuteSql();
					}
					// Clearing the whole session empties the cart only after all detail rows are
					// written.
					Session.Clear();
					// checkOutComplete compares the Mode value with its online-payment text to
					// choose which panel to show.
					Response.Redirect("checkOutComplete.aspx?Mode="+this.dropFMode.SelectedItem.Value.ToString()+"&OrderId="+myOrderId,true);
				}
				else
				{
					lblError.Text="对不起！你没有购买任何商品，不能提交订单！";
				}
			}
			catch(Exception myE)
			{
				lblError2.Text=myE.Message.ToString();
			}
		}

	}
}
