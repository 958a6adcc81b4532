<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.admin.userDetail" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>会员信息</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p>管理：<a href="orderNo.aspx?lei=no">未处理订单</a> | <a href="orderNo.aspx?lei=yes">已处理订单</a> | <a href="orderNo.aspx?lei=now">今天的订单</a> | <a href="stock.aspx">产品编辑</a> | <a href="stock.aspx?lei=Stock">库存管理</a> | <a href="reViewAdmin.aspx">评论管理</a> | <a href="userList.aspx">会员管理</a> | <a href="../default.aspx">商城首页</a></p>
<h2>会员信息</h2>
<asp:DataList id="DataList1" runat="server">
<ItemTemplate>
编号：<%# Eval("UserId") %>　用户名：<%# Eval("UserName") %><br />
姓名：<%# Eval("Name") %>　性别：<%# Eval("sex") %><br />
电话：<%# Eval("Phone") %>　Email：<%# Eval("Email") %><br />
地址：<%# Eval("Address") %>　邮编：<%# Eval("Post") %><br />
密码问题：<%# Eval("Question") %>　答案：<%# Eval("Answer") %>
</ItemTemplate>
</asp:DataList>
</form>
</body>
</html>
