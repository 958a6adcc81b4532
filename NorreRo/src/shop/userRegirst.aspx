<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.userRegirst" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>新用户注册</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p><a href="default.aspx">首页</a> | <a href="productHot.aspx">热门商品</a> | <a href="shoppingCart.aspx">购物车</a> | <a href="queryOrder.aspx">我的订单</a> | <a href="userEntry.aspx">登录</a> | <a href="userRegirst.aspx">注册</a></p>
<h2>新用户注册</h2>
想用的用户名：<asp:TextBox id="txtName1" runat="server" />
<asp:RequiredFieldValidator id="RequiredFieldValidator1" runat="server" ControlToValidate="txtName1" ErrorMessage="请输入用户名" />
<asp:RegularExpressionValidator id="RegularExpressionValidator1" runat="server" ControlToValidate="txtName1" ValidationExpression="\w{2,20}" ErrorMessage="用户名为2到20个字母、数字或汉字" />
<asp:ImageButton id="ImageButton2" runat="server" ImageUrl="~/images/check.svg" AlternateText="检查用户名" />
<asp:Label id="Label1" runat="server" ForeColor="Red" />
</form>
</body>
</html>
