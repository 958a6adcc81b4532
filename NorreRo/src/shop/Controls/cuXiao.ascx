<%@ Control Language="C#" AutoEventWireup="false" Inherits="shop.Controls.cuXiao" %>
<div id="DIV1" runat="server"></div>
