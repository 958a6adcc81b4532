<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.productDetail" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>商品详情</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p><a href="default.aspx">首页</a> | <a href="productHot.aspx">热门商品</a> | <a href="shoppingCart.aspx">购物车</a> | <a href="queryOrder.aspx">我的订单</a> | <a href="userEntry.aspx">登录</a> | <a href="userRegirst.aspx">注册</a></p>
<asp:Repeater id="Repeater1" runat="server">
<ItemTemplate>
<h2><%# Eval("PName") %></h2>
<p>分类：<%# Eval("BClassNmae") %> 市场价：<%# Eval("PPrice") %> 会员价：<%# Eval("PMemberPrice") %> 库存：<%# Eval("PStock") %></p>
<p><asp:Label id="lblClickText" runat="server">点击次数：</asp:Label><%# strClick = Eval("PClick").ToString() %></p>
<p><%# Eval("PDetail") %></p>
<ul><li><%# Eval("Detail1") %></li><li><%# Eval("Detail2") %></li><li><%# Eval("Detail3") %></li><li><%# Eval("Detail4") %></li></ul>
<p><a href='pubCart.aspx?ProductId=<%# Eval("ProductId") %>'>放入购物车</a></p>
</ItemTemplate>
</asp:Repeater>
<asp:Label id="lblClick" runat="server" />
<h3>评论</h3>
<asp:Repeater id="Repeater2" runat="server">
<ItemTemplate><p><b><%# Eval("GuestName") %></b> (<%# Eval("time") %>)：<%# Eval("GuestContent") %></p></ItemTemplate>
</asp:Repeater>
<h3>发表评论</h3>
姓名：<asp:TextBox id="txtName" runat="server" /><asp:RequiredFieldValidator id="RequiredFieldValidator1" runat="server" ControlToValidate="txtName" ErrorMessage="请填写姓名" /><br />
内容：<asp:TextBox id="txtContent" runat="server" TextMode="MultiLine" /><asp:RequiredFieldValidator id="RequiredFieldValidator2" runat="server" ControlToValidate="txtContent" ErrorMessage="请填写内容" /><br />
<asp:Button id="btnReView" runat="server" Text="发表" />
<asp:Label id="Test" runat="server" />
<p><asp:HyperLink id="HyperLink1" runat="server" NavigateUrl="shoppingCart.aspx">查看购物车</asp:HyperLink></p>
</form>
</body>
</html>
