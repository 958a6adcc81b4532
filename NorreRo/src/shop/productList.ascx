<%@ Control Language="C#" AutoEventWireup="false" Inherits="shop.__productList" %>
<div id="DIV1" runat="server"></div>
