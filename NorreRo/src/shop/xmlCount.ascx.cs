/*
 * Counts views in xmlCount.xml in the page's folder: on each load it reads the first child of the
 * root's Count element, adds one, saves the file, and shows the new number in Label1.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;

namespace shop
{
	public abstract class xmlCount : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.Label Label1;
		private static readonly object countLock = new object();

		private void Page_Load(object sender, System.EventArgs e)
		{
			// The static lock serializes the read, increment and save across requests in this
			// process, so two loads cannot read the same count and lose an increment.
			lock (countLock)
			{
			string xmlFile = Server.MapPath("xmlCount.xml");
			XmlDocument doc= new XmlDocument();
			// With no resolver, external DTDs and entities named in the file are not fetched.
			doc.XmlResolver = null;
			doc.Load(xmlFile);
		
			XmlNode root = doc.DocumentElement;
			XmlNode el = root.SelectSingleNode("Count");
			string countText = el.ChildNodes.Item(0).InnerText;
			// The text must be a whole number; 41 is saved back as 42.
			string cou = (int.Parse(countText)+1).ToString();
			el.ChildNodes.Item(0).InnerText = cou;

			string secondValue = el.ChildNodes.Item(1).InnerText;
			doc.Save(xmlFile);
			Label1.Text = cou;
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
