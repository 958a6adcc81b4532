<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.productHot" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>热门商品</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p><a href="default.aspx">首页</a> | <a href="productHot.aspx">热门商品</a> | <a href="shoppingCart.aspx">购物车</a> | <a href="queryOrder.aspx">我的订单</a> | <a href="userEntry.aspx">登录</a> | <a href="userRegirst.aspx">注册</a></p>
<h2>热门商品</h2>
<asp:DataGrid id="DataGrid1" runat="server">
<Columns><asp:HyperLinkColumn Text="详情" DataNavigateUrlField="ProductId" DataNavigateUrlFormatString="productDetail.aspx?ProductId={0}" /></Columns>
</asp:DataGrid>
</form>
</body>
</html>
