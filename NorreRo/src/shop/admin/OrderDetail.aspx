<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.admin.Order_Detail" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>订单信息</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p>管理：<a href="orderNo.aspx?lei=no">未处理订单</a> | <a href="orderNo.aspx?lei=yes">已处理订单</a> | <a href="orderNo.aspx?lei=now">今天的订单</a> | <a href="stock.aspx">产品编辑</a> | <a href="stock.aspx?lei=Stock">库存管理</a> | <a href="reViewAdmin.aspx">评论管理</a> | <a href="userList.aspx">会员管理</a> | <a href="../default.aspx">商城首页</a></p>
<h2>订单信息</h2>
<asp:DataList id="DataList1" runat="server">
<ItemTemplate>
订单号：<%# Eval("OrderId") %>　会员编号：<%# Eval("UserId") %>　日期：<%# Eval("OrderDate") %>　状态：<%# Eval("Result") %><br />
联系人：<%# Eval("LinkMan") %>　Email：<%# Eval("Email") %>　电话：<%# Eval("Phone") %><br />
地址：<%# Eval("Address") %>　邮编：<%# Eval("PostalCode") %><br />
送货时间：<%# Eval("SongHuoQixian") %>　送货方式：<%# Eval("SongHuoFangShi") %>　缺货时：<%# Eval("YiWaiChuLi") %><br />
备注：<%# Eval("ReMark") %><br />
<a href='orderDetail.2.aspx?OrderId=<%# Eval("OrderId") %>'>订单明细</a> | <a href='OrderOk.aspx?OrderId=<%# Eval("OrderId") %>'>标记为已处理</a>
</ItemTemplate>
</asp:DataList>
</form>
</body>
</html>
