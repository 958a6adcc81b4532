<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop._default" %>
<%@ Register TagPrefix="uc" TagName="productList" Src="productList.ascx" %>
<%@ Register TagPrefix="uc" TagName="newList" Src="newList.ascx" %>
<%@ Register TagPrefix="uc" TagName="xmlCount" Src="xmlCount.ascx" %>
<%@ Register TagPrefix="uc" TagName="cuXiao" Src="Controls/cuXiao.ascx" %>
<%@ Register TagPrefix="uc" TagName="hotProduct" Src="Controls/hotProduct.ascx" %>
<%@ Register TagPrefix="uc" TagName="newProduct" Src="Controls/newProduct.ascx" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>网上商城</title></head>
<body>
<form id="Form1" method="post" runat="server">
<h1>网上商城</h1>
<p><a href="default.aspx">首页</a> | <a href="productHot.aspx">热门商品</a> | <a href="shoppingCart.aspx">购物车</a> | <a href="queryOrder.aspx">我的订单</a> | <a href="userEntry.aspx">登录</a> | <a href="userRegirst.aspx">注册</a></p>
<table border="0" cellpadding="6"><tr><td valign="top" width="260">
<asp:Panel id="Panel1" runat="server">
<h3>会员登录</h3>
<asp:Label id="Label2" runat="server" /><br />
<asp:HyperLink id="Label3" runat="server" NavigateUrl="queryOrder.aspx">查看我的订单</asp:HyperLink><br />
用户名：<asp:TextBox id="txtUserName" runat="server" Columns="12" /><br />
密　码：<asp:TextBox id="txtPassWord" runat="server" TextMode="Password" Columns="12" /><br />
<asp:ImageButton id="imgBtnLoing" runat="server" ImageUrl="~/images/login.svg" AlternateText="登录" />
<asp:HyperLink id="HyperLink1" runat="server" NavigateUrl="userRegirst.aspx">注册新用户</asp:HyperLink><br />
<asp:Label id="Label1" runat="server" Visible="false" ForeColor="Red">用户名或密码错误，请重试！</asp:Label>
</asp:Panel>
<h3>商品搜索</h3>
分类：<asp:DropDownList id="dropProductClass" runat="server" /><br />
名称：<asp:TextBox id="txtName" runat="server" Columns="12" /><br />
价格：<asp:TextBox id="txtStartPrice" runat="server" Columns="4" /> 至 <asp:TextBox id="txtEndPrice" runat="server" Columns="4" /><br />
<asp:ImageButton id="imgBtnSearch" runat="server" ImageUrl="~/images/search.svg" AlternateText="搜索" />
<h3>新闻</h3>
<uc:newList id="newList1" runat="server" />
<h3>促销</h3>
<uc:cuXiao id="cuXiao1" runat="server" />
<p>访问次数：<uc:xmlCount id="xmlCount1" runat="server" /></p>
</td><td valign="top">
<h3>商品分类</h3>
<uc:productList id="productList1" runat="server" />
<h3>新品上架</h3>
<uc:newProduct id="newProduct1" runat="server" />
<h3>热卖商品</h3>
<uc:hotProduct id="hotProduct1" runat="server" />
</td></tr></table>
</form>
</body>
</html>
