/*
 * Image upload page. The server-click handler saves the posted file into the pic folder under a
 * timestamp name, keeping its extension. Only .jpg, .jpeg, .gif, .png and .bmp files are accepted.
 * Span1 reports the outcome.
 */
namespace shop
{
	using System;
	using System.Web; 
	using System.Web.UI.WebControls; 
	using System.Web.UI.HtmlControls;

	/// <summary>
	///		fileUp 的摘要说明。
	/// </summary>
	public class fileUp : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlInputFile File1;
		protected System.Web.UI.HtmlControls.HtmlInputButton Button1;
		protected System.Web.UI.HtmlControls.HtmlGenericControl Span1;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// 在此处放置用户代码以初始化页面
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
			this.Button1.ServerClick += new System.EventHandler(this.Button1_ServerClick);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		private void Button1_ServerClick(object sender, System.EventArgs e)
		{
			string fileName;
			// The yyyyMMddHHmmss format gives 14 digits, to the second, as the base name.
			fileName=DateTime.Now.ToString("yyyyMMddHHmmss");
			fileName=fileName.Replace("-","");
			fileName=fileName.Replace(":","");
			fileName=fileName.Replace(" ","");
			//get the file's extension
			string filePath=File1.PostedFile==null?"":File1.PostedFile.FileName;
			// From here filePath holds only the extension with its dot, or an empty string when no
			// file was posted, which the check below rejects.
			filePath=System.IO.Path.GetExtension(filePath);
			// The check is case-insensitive, but the saved name keeps the original case:
			// "photo.PNG" passes as ".png" and is saved as the 14 digits plus ".PNG".
			string ext=filePath.ToLower();
			if(ext!=".jpg" && ext!=".jpeg" && ext!=".gif" && ext!=".png" && ext!=".bmp")
			{
				this.Span1.InnerHtml="文件类型不允许！";
				return;
			}
			fileName=fileName+filePath;
			// MapPath resolves "pic" relative to the current page's folder.
			string filePath2=Server.MapPath("pic");
			fileName=filePath2+"\\"+fileName;
			this.Span1.InnerHtml=fileName;
			//save the file
			if(File1.PostedFile != null)
			{
				try
				{
					File1.PostedFile.SaveAs(fileName);
					this.Span1.InnerHtml="文件上传成功！";
				}
				catch(Exception myE)
				{
					// A failed save shows the exception message in place of the success text.
					this.Span1.InnerHtml=myE.Message.ToString();
				}
			}
		}
	}
}
