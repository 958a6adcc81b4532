<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.admin.productEdit" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>编辑产品</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p>管理：<a href="orderNo.aspx?lei=no">未处理订单</a> | <a href="orderNo.aspx?lei=yes">已处理订单</a> | <a href="orderNo.aspx?lei=now">今天的订单</a> | <a href="stock.aspx">产品编辑</a> | <a href="stock.aspx?lei=Stock">库存管理</a> | <a href="reViewAdmin.aspx">评论管理</a> | <a href="userList.aspx">会员管理</a> | <a href="../default.aspx">商城首页</a></p>
<h2>编辑产品</h2>
<asp:DataList id="DataList1" runat="server">
<ItemTemplate>
<table>
<tr><td>名称</td><td><asp:TextBox id="txtPName" runat="server" Text='<%# Eval("PName") %>' /></td></tr>
<tr><td>介绍</td><td><asp:TextBox id="txtContent" runat="server" TextMode="MultiLine" Text='<%# Eval("PDetail") %>' /></td></tr>
<tr><td>说明一</td><td><asp:TextBox id="txt1" runat="server" Text='<%# Eval("Detail1") %>' /></td></tr>
<tr><td>说明二</td><td><asp:TextBox id="txt2" runat="server" Text='<%# Eval("Detail2") %>' /></td></tr>
<tr><td>说明三</td><td><asp:TextBox id="txt3" runat="server" Text='<%# Eval("Detail3") %>' /></td></tr>
<tr><td>说明四</td><td><asp:TextBox id="txt4" runat="server" Text='<%# Eval("Detail4") %>' /></td></tr>
<tr><td>市场价</td><td><asp:TextBox id="txtPrice" runat="server" Text='<%# Eval("PPrice") %>' /></td></tr>
<tr><td>会员价</td><td><asp:TextBox id="txtMemberPrice" runat="server" Text='<%# Eval("PMemberPrice") %>' /></td></tr>
<tr><td>库存</td><td><asp:TextBox id="txtStock" runat="server" Text='<%# Eval("PStock") %>' /></td></tr>
</table>
</ItemTemplate>
</asp:DataList>
<asp:Button id="Button1" runat="server" Text="保存" />
<asp:Label id="Label1" runat="server" Visible="false" ForeColor="Green">修改成功！</asp:Label>
</form>
</body>
</html>
