<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.newsDetail" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>新闻</title></head>
<body>
<form id="Form1" method="post" runat="server">
<asp:Repeater id="Repeater1" runat="server">
<ItemTemplate>
<h2><%# Eval("NewsTitle") %></h2>
<p><%# Eval("NewsTime") %></p>
<p><%# Eval("NewsContent") %></p>
</ItemTemplate>
</asp:Repeater>
</form>
</body>
</html>
