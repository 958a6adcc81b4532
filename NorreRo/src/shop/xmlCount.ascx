<%@ Control Language="C#" AutoEventWireup="false" Inherits="shop.xmlCount" %>
<asp:Label id="Label1" runat="server" />
