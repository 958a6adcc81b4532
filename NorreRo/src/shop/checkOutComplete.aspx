<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.checkOutComplete" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>订单已提交</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p><a href="default.aspx">首页</a> | <a href="productHot.aspx">热门商品</a> | <a href="shoppingCart.aspx">购物车</a> | <a href="queryOrder.aspx">我的订单</a> | <a href="userEntry.aspx">登录</a> | <a href="userRegirst.aspx">注册</a></p>
<h2>订单已提交</h2>
<p>您的订单号：<asp:Label id="lblOrderId" runat="server" /></p>
<asp:Panel id="Panel1" runat="server" Visible="false"><p>请通过网上支付付款。</p></asp:Panel>
<asp:Panel id="Panel2" runat="server" Visible="false"><p>我们将尽快为您发货。</p></asp:Panel>
<p><a href="queryOrder.aspx">查看我的订单</a></p>
</form>
</body>
</html>
