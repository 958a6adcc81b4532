<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.userEntry" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>用户登录</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p><a href="default.aspx">首页</a> | <a href="productHot.aspx">热门商品</a> | <a href="shoppingCart.aspx">购物车</a> | <a href="queryOrder.aspx">我的订单</a> | <a href="userEntry.aspx">登录</a> | <a href="userRegirst.aspx">注册</a></p>
<asp:Panel id="Panel1" runat="server">
<h2>用户登录</h2>
用户名：<asp:TextBox id="txtName" runat="server" /><br />
密　码：<asp:TextBox id="txtPassWord" runat="server" TextMode="Password" /><br />
<asp:ImageButton id="ImageButton1" runat="server" ImageUrl="~/images/login.svg" AlternateText="登录" />
<asp:Label id="Label1" runat="server" ForeColor="Red" />
</asp:Panel>
<h2>新用户注册</h2>
想用的用户名：<asp:TextBox id="txtName1" runat="server" />
<asp:ImageButton id="ImageButton2" runat="server" ImageUrl="~/images/check.svg" AlternateText="检查用户名" />
<asp:Label id="Label2" runat="server" ForeColor="Red" />
</form>
</body>
</html>
