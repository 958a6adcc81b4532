<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.admin.userList" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>会员管理</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p>管理：<a href="orderNo.aspx?lei=no">未处理订单</a> | <a href="orderNo.aspx?lei=yes">已处理订单</a> | <a href="orderNo.aspx?lei=now">今天的订单</a> | <a href="stock.aspx">产品编辑</a> | <a href="stock.aspx?lei=Stock">库存管理</a> | <a href="reViewAdmin.aspx">评论管理</a> | <a href="userList.aspx">会员管理</a> | <a href="../default.aspx">商城首页</a></p>
<h2>会员管理</h2>
<asp:DataList id="DataList1" runat="server">
<ItemTemplate><a href='userDetail.aspx?userId=<%# Eval("UserId") %>'><%# Eval("UserName") %></a>　<%# Eval("Name") %>　<%# Eval("Email") %></ItemTemplate>
</asp:DataList>
<p>第 <asp:Label id="pageNow" runat="server" Text="1" /> 页 / 共 <asp:Label id="pTotal" runat="server" /> 页
<asp:LinkButton id="toFirst" runat="server">首页</asp:LinkButton>
<asp:LinkButton id="prePage" runat="server">上一页</asp:LinkButton>
<asp:LinkButton id="nextPage" runat="server">下一页</asp:LinkButton>
<asp:LinkButton id="toEnd" runat="server">尾页</asp:LinkButton>
<asp:Label id="Label2" runat="server" ForeColor="Red" /></p>
</form>
</body>
</html>
