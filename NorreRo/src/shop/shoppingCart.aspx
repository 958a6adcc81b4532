<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.shoppingCart" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>购物车</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p><a href="default.aspx">首页</a> | <a href="productHot.aspx">热门商品</a> | <a href="shoppingCart.aspx">购物车</a> | <a href="queryOrder.aspx">我的订单</a> | <a href="userEntry.aspx">登录</a> | <a href="userRegirst.aspx">注册</a></p>
<h2>购物车</h2>
<asp:DataGrid id="myGrid" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:TemplateColumn HeaderText="编号"><ItemTemplate><asp:Label id="lblProductId" runat="server" Text='<%# Eval("ProductId") %>' /></ItemTemplate></asp:TemplateColumn>
<asp:BoundColumn DataField="PName" HeaderText="商品" />
<asp:TemplateColumn HeaderText="会员价"><ItemTemplate><asp:Label id="lblPrice" runat="server" Text='<%# Eval("PMemberPrice") %>' /></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="数量"><ItemTemplate><asp:TextBox id="txtNumber" runat="server" Columns="3" Text='<%# Eval("PNumber") %>' /></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="删除"><ItemTemplate><asp:CheckBox id="chkRemove" runat="server" /></ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<p>合计：<asp:Label id="Label1" runat="server" /> 元</p>
<asp:ImageButton id="imgUpdateCart" runat="server" ImageUrl="~/images/update.svg" AlternateText="更新购物车" />
<asp:ImageButton id="imgBtnClear" runat="server" ImageUrl="~/images/clear.svg" AlternateText="清空购物车" />
<a href="default.aspx">继续购物</a> | <a href="checkOut.aspx">去结账</a>
</form>
</body>
</html>
