<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.productSearch" %>
<%@ Register TagPrefix="uc" TagName="productSearch" Src="Controls/productSearch.ascx" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>搜索结果</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p><a href="default.aspx">首页</a> | <a href="productHot.aspx">热门商品</a> | <a href="shoppingCart.aspx">购物车</a> | <a href="queryOrder.aspx">我的订单</a> | <a href="userEntry.aspx">登录</a> | <a href="userRegirst.aspx">注册</a></p>
<uc:productSearch id="productSearch1" runat="server" />
<h2>搜索结果</h2>
<asp:Label id="Label2" runat="server" /><br />
<asp:Label id="Label1" runat="server" ForeColor="Red" />
<asp:DataList id="DataList1" runat="server" RepeatColumns="3" RepeatDirection="Horizontal" CellPadding="6">
<ItemTemplate><a href='productDetail.aspx?ProductId=<%# Eval("ProductId") %>'><%# Eval("PName") %></a><br />市场价：<%# Eval("PPrice") %> 会员价：<%# Eval("PMemberPrice") %><br />库存：<%# Eval("PStock") %> <a href='pubCart.aspx?ProductId=<%# Eval("ProductId") %>'>放入购物车</a></ItemTemplate>
</asp:DataList>
</form>
</body>
</html>
