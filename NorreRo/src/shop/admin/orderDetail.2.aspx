<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.admin.orderDetail" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>订单明细</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p>管理：<a href="orderNo.aspx?lei=no">未处理订单</a> | <a href="orderNo.aspx?lei=yes">已处理订单</a> | <a href="orderNo.aspx?lei=now">今天的订单</a> | <a href="stock.aspx">产品编辑</a> | <a href="stock.aspx?lei=Stock">库存管理</a> | <a href="reViewAdmin.aspx">评论管理</a> | <a href="userList.aspx">会员管理</a> | <a href="../default.aspx">商城首页</a></p>
<h2>订单 <asp:Label id="Label1" runat="server" /> 的明细</h2>
<asp:DataGrid id="DataGrid1" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:BoundColumn DataField="ProductId" HeaderText="商品编号" />
<asp:BoundColumn DataField="ProductName" HeaderText="商品" />
<asp:TemplateColumn HeaderText="单价"><ItemTemplate><asp:Label id="lblPrice" runat="server" Text='<%# Eval("UnitCost") %>' /></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="数量"><ItemTemplate><asp:Label id="lblNumber" runat="server" Text='<%# Eval("Quantity") %>' /></ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<p>合计：<asp:Label id="Label2" runat="server" /> 元</p>
</form>
</body>
</html>
