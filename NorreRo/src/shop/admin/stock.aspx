<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.admin.stock" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>产品管理</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p>管理：<a href="orderNo.aspx?lei=no">未处理订单</a> | <a href="orderNo.aspx?lei=yes">已处理订单</a> | <a href="orderNo.aspx?lei=now">今天的订单</a> | <a href="stock.aspx">产品编辑</a> | <a href="stock.aspx?lei=Stock">库存管理</a> | <a href="reViewAdmin.aspx">评论管理</a> | <a href="userList.aspx">会员管理</a> | <a href="../default.aspx">商城首页</a></p>
<h2><asp:Label id="Label1" runat="server" /></h2>
<asp:TextBox id="lei" runat="server" Visible="false" />
<asp:DropDownList id="DropDownList1" runat="server"><asp:ListItem Value="0">按编号</asp:ListItem><asp:ListItem Value="1">按名称</asp:ListItem></asp:DropDownList>
<asp:TextBox id="txtSearch" runat="server" />
<asp:Button id="btnSearch" runat="server" Text="查找" />
<asp:Label id="Label3" runat="server" ForeColor="Red" />
<asp:DataGrid id="DataGrid1" runat="server">
<Columns>
<asp:HyperLinkColumn Text="编辑" DataNavigateUrlField="ProductId" DataNavigateUrlFormatString="productEdit.aspx?ProductId={0}" />
<asp:HyperLinkColumn Text="删除" DataNavigateUrlField="ProductId" DataNavigateUrlFormatString="productDel.aspx?ProductId={0}" />
</Columns>
</asp:DataGrid>
<p>第 <asp:Label id="pageNow" runat="server" Text="1" /> 页 / 共 <asp:Label id="pTotal" runat="server" /> 页
<asp:LinkButton id="toFirst" runat="server">首页</asp:LinkButton>
<asp:LinkButton id="prePage" runat="server">上一页</asp:LinkButton>
<asp:LinkButton id="nextPage" runat="server">下一页</asp:LinkButton>
<asp:LinkButton id="toEnd" runat="server">尾页</asp:LinkButton>
<asp:Label id="Label2" runat="server" ForeColor="Red" /></p>
</form>
</body>
</html>
