<%@ Control Language="C#" AutoEventWireup="false" Inherits="shop.Controls.productSearch" %>
分类：<asp:DropDownList id="dropProductClass" runat="server" />
名称：<asp:TextBox id="txtName" runat="server" Columns="12" />
价格：<asp:TextBox id="txtStartPrice" runat="server" Columns="4" /> 至 <asp:TextBox id="txtEndPrice" runat="server" Columns="4" />
<asp:ImageButton id="imgBtnSearch" runat="server" ImageUrl="~/images/search.svg" AlternateText="搜索" />
