<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.productClass" %>
<%@ Register TagPrefix="uc" TagName="productSearch" Src="Controls/productSearch.ascx" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>分类商品</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p><a href="default.aspx">首页</a> | <a href="productHot.aspx">热门商品</a> | <a href="shoppingCart.aspx">购物车</a> | <a href="queryOrder.aspx">我的订单</a> | <a href="userEntry.aspx">登录</a> | <a href="userRegirst.aspx">注册</a></p>
<uc:productSearch id="productSearch1" runat="server" />
<h2><asp:Label id="Label1" runat="server">分类商品</asp:Label></h2>
<asp:Label id="Label2" runat="server" ForeColor="Red" />
<asp:Repeater id="Repeater1" runat="server">
<HeaderTemplate><table border="1" cellpadding="4"><tr><th>商品</th><th>市场价</th><th>会员价</th><th>库存</th><th></th></tr></HeaderTemplate>
<ItemTemplate><tr><td><a href='productDetail.aspx?ProductId=<%# Eval("ProductId") %>'><%# Eval("PName") %></a></td><td><%# Eval("PPrice") %></td><td><%# Eval("PMemberPrice") %></td><td><%# Eval("PStock") %></td><td><a href='pubCart.aspx?ProductId=<%# Eval("ProductId") %>'>放入购物车</a></td></tr></ItemTemplate>
<FooterTemplate></table></FooterTemplate>
</asp:Repeater>
<p>第 <asp:Label id="pageNow" runat="server" Text="1" /> 页 / 共 <asp:Label id="pTotal" runat="server" /> 页
<asp:LinkButton id="toFirst" runat="server">首页</asp:LinkButton>
<asp:LinkButton id="prePage" runat="server">上一页</asp:LinkButton>
<asp:LinkButton id="nextPage" runat="server">下一页</asp:LinkButton>
<asp:LinkButton id="toEnd" runat="server">尾页</asp:LinkButton></p>
<asp:HyperLink id="HyperLink1" runat="server" NavigateUrl="default.aspx">返回首页</asp:HyperLink>
</form>
</body>
</html>
