<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.queryOrder" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>我的订单</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p><a href="default.aspx">首页</a> | <a href="productHot.aspx">热门商品</a> | <a href="shoppingCart.aspx">购物车</a> | <a href="queryOrder.aspx">我的订单</a> | <a href="userEntry.aspx">登录</a> | <a href="userRegirst.aspx">注册</a></p>
<h2>我的订单</h2>
订单号：<asp:TextBox id="TextBox1" runat="server" /><asp:Button id="Button1" runat="server" Text="查询" />
<asp:RegularExpressionValidator id="RegularExpressionValidator1" runat="server" ControlToValidate="TextBox1" ValidationExpression="\d+" ErrorMessage="订单号是数字" />
<asp:DataList id="DataList1" runat="server" RepeatDirection="Horizontal">
<ItemTemplate><a href='queryOrder.aspx?OrderId=<%# Eval("OrderId") %>'>订单 <%# Eval("OrderId") %></a>（<%# Eval("result") %>）</ItemTemplate>
</asp:DataList>
<asp:DataGrid id="DataGrid1" runat="server" />
<p>合计：<asp:Label id="Label1" runat="server" /> 元　状态：<asp:Label id="Label2" runat="server" /></p>
<asp:Label id="Label3" runat="server" ForeColor="Red" />
</form>
</body>
</html>
