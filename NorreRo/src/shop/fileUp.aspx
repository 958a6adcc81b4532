<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.fileUp" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>上传图片</title></head>
<body>
<form id="Form1" method="post" runat="server" enctype="multipart/form-data">
<h2>上传图片</h2>
<input id="File1" type="file" runat="server" />
<input id="Button1" type="submit" value="上传" runat="server" />
<span id="Span1" runat="server"></span>
</form>
</body>
</html>
