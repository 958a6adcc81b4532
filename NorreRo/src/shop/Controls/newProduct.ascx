<%@ Control Language="C#" AutoEventWireup="false" Inherits="shop.Controls.newProduct" %>
<asp:DataList id="DataList1" runat="server" RepeatColumns="3" RepeatDirection="Horizontal" CellPadding="6">
<ItemTemplate><a href='productDetail.aspx?ProductId=<%# Eval("ProductId") %>'><%# Eval("PName") %></a><br />市场价：<%# Eval("PPrice") %> 会员价：<%# Eval("PMemberPrice") %><br /><a href='pubCart.aspx?ProductId=<%# Eval("ProductId") %>'>放入购物车</a></ItemTemplate>
</asp:DataList>
