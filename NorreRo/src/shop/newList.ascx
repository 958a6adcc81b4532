<%@ Control Language="C#" AutoEventWireup="false" Inherits="shop.newList" %>
<div id="DIV1" runat="server"></div>
