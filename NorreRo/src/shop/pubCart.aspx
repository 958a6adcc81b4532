<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.pubCart" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>放入购物车</title></head>
<body>
<form id="Form1" method="post" runat="server">
<asp:Label id="Label1" runat="server" />
</form>
</body>
</html>
