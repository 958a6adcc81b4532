<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.admin.login" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>管理员登录</title></head>
<body>
<form id="Form1" method="post" runat="server">
<h2>管理员登录</h2>
用户名：<asp:TextBox id="txtName" runat="server" /><br />
密　码：<asp:TextBox id="txtPassWord" runat="server" TextMode="Password" /><br />
<asp:Button id="Button1" runat="server" Text="登录" />
<asp:Label id="Label1" runat="server" ForeColor="Red" />
</form>
</body>
</html>
