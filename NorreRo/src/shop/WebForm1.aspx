<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.WebForm1" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>商品列表（测试）</title></head>
<body>
<form id="Form1" method="post" runat="server">
<asp:Panel id="Panel1" runat="server">
<asp:DataGrid id="MyList" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:BoundColumn DataField="ProductId" HeaderText="编号" />
<asp:BoundColumn DataField="PName" HeaderText="名称" />
<asp:TemplateColumn HeaderText="输入"><ItemTemplate><asp:TextBox id="TextBox1" runat="server" Columns="8" /></ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<asp:Button id="Button1" runat="server" Text="合并文字" />
<asp:Label id="Label1" runat="server" />
</asp:Panel>
</form>
</body>
</html>
