<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.admin.orderNo" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>订单管理</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p>管理：<a href="orderNo.aspx?lei=no">未处理订单</a> | <a href="orderNo.aspx?lei=yes">已处理订单</a> | <a href="orderNo.aspx?lei=now">今天的订单</a> | <a href="stock.aspx">产品编辑</a> | <a href="stock.aspx?lei=Stock">库存管理</a> | <a href="reViewAdmin.aspx">评论管理</a> | <a href="userList.aspx">会员管理</a> | <a href="../default.aspx">商城首页</a></p>
<h2><asp:Label id="Label1" runat="server" /></h2>
<asp:TextBox id="lei" runat="server" Visible="false" />
订单号：<asp:TextBox id="txtOrderId" runat="server" />
<asp:DropDownList id="DropDownList1" runat="server"><asp:ListItem>未处理</asp:ListItem><asp:ListItem>已处理</asp:ListItem></asp:DropDownList>
<asp:Button id="Button1" runat="server" Text="查找" />
<asp:Label id="Label4" runat="server" ForeColor="Red" />
<asp:DataGrid id="DataGrid1" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:BoundColumn DataField="OrderId" HeaderText="订单号" />
<asp:BoundColumn DataField="UserId" HeaderText="会员编号" />
<asp:BoundColumn DataField="LinkMan" HeaderText="联系人" />
<asp:BoundColumn DataField="OrderDate" HeaderText="日期" />
<asp:BoundColumn DataField="Result" HeaderText="状态" />
<asp:HyperLinkColumn Text="订单信息" DataNavigateUrlField="OrderId" DataNavigateUrlFormatString="OrderDetail.aspx?OrderId={0}" />
<asp:HyperLinkColumn Text="订单明细" DataNavigateUrlField="OrderId" DataNavigateUrlFormatString="orderDetail.2.aspx?OrderId={0}" />
<asp:HyperLinkColumn Text="标记为已处理" DataNavigateUrlField="OrderId" DataNavigateUrlFormatString="OrderOk.aspx?OrderId={0}" />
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
