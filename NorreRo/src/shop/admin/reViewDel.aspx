<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.admin.reViewDel" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>删除评论</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p>管理：<a href="orderNo.aspx?lei=no">未处理订单</a> | <a href="orderNo.aspx?lei=yes">已处理订单</a> | <a href="orderNo.aspx?lei=now">今天的订单</a> | <a href="stock.aspx">产品编辑</a> | <a href="stock.aspx?lei=Stock">库存管理</a> | <a href="reViewAdmin.aspx">评论管理</a> | <a href="userList.aspx">会员管理</a> | <a href="../default.aspx">商城首页</a></p>
<asp:Label id="Label1" runat="server" />
</form>
</body>
</html>
