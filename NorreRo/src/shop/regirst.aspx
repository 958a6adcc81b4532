<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.regirst" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>用户注册</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p><a href="default.aspx">首页</a> | <a href="productHot.aspx">热门商品</a> | <a href="shoppingCart.aspx">购物车</a> | <a href="queryOrder.aspx">我的订单</a> | <a href="userEntry.aspx">登录</a> | <a href="userRegirst.aspx">注册</a></p>
<h2>用户注册</h2>
<table>
<tr><td>用户名</td><td><asp:TextBox id="txtMName" runat="server" /><asp:RequiredFieldValidator id="RequiredFieldValidator1" runat="server" ControlToValidate="txtMName" ErrorMessage="*" /> <asp:Label id="Label3" runat="server" ForeColor="Red" /></td></tr>
<tr><td>密码</td><td><asp:TextBox id="txtPassA" runat="server" TextMode="Password" /><asp:RequiredFieldValidator id="RequiredFieldValidator2" runat="server" ControlToValidate="txtPassA" ErrorMessage="*" /></td></tr>
<tr><td>确认密码</td><td><asp:TextBox id="txtPassB" runat="server" TextMode="Password" /><asp:RequiredFieldValidator id="RequiredFieldValidator3" runat="server" ControlToValidate="txtPassB" ErrorMessage="*" /><asp:CompareValidator id="CompareValidator1" runat="server" ControlToValidate="txtPassB" ControlToCompare="txtPassA" ErrorMessage="两次密码不一致" /></td></tr>
<tr><td>密码问题</td><td><asp:TextBox id="txtQues" runat="server" /><asp:RequiredFieldValidator id="RequiredFieldValidator8" runat="server" ControlToValidate="txtQues" ErrorMessage="*" /></td></tr>
<tr><td>答案</td><td><asp:TextBox id="txtAns" runat="server" /><asp:RequiredFieldValidator id="RequiredFieldValidator9" runat="server" ControlToValidate="txtAns" ErrorMessage="*" /></td></tr>
<tr><td>姓名</td><td><asp:TextBox id="txtName" runat="server" /><asp:RequiredFieldValidator id="RequiredFieldValidator4" runat="server" ControlToValidate="txtName" ErrorMessage="*" /></td></tr>
<tr><td>性别</td><td><asp:RadioButtonList id="radSex" runat="server" RepeatDirection="Horizontal"><asp:ListItem Selected="True">男</asp:ListItem><asp:ListItem>女</asp:ListItem></asp:RadioButtonList></td></tr>
<tr><td>出生日期</td><td><select id="Select1" runat="server"><option>1980</option><option>1990</option><option>2000</option></select>年 <select id="Select2" runat="server"><option>1</option><option>6</option><option>12</option></select>月 <select id="Select3" runat="server"><option>1</option><option>15</option><option>28</option></select>日</td></tr>
<tr><td>电话</td><td><asp:TextBox id="txtPhone" runat="server" /><asp:RequiredFieldValidator id="RequiredFieldValidator5" runat="server" ControlToValidate="txtPhone" ErrorMessage="*" /><asp:RegularExpressionValidator id="RegularExpressionValidator3" runat="server" ControlToValidate="txtPhone" ValidationExpression="[\d\-]+" ErrorMessage="电话格式不正确" /></td></tr>
<tr><td>Email</td><td><asp:TextBox id="txtEmail" runat="server" /><asp:RequiredFieldValidator id="RequiredFieldValidator6" runat="server" ControlToValidate="txtEmail" ErrorMessage="*" /><asp:RegularExpressionValidator id="RegularExpressionValidator1" runat="server" ControlToValidate="txtEmail" ValidationExpression="\S+@\S+\.\S+" ErrorMessage="Email格式不正确" /></td></tr>
<tr><td>地址</td><td><asp:TextBox id="txtAddress" runat="server" Columns="40" /><asp:RequiredFieldValidator id="RequiredFieldValidator7" runat="server" ControlToValidate="txtAddress" ErrorMessage="*" /></td></tr>
<tr><td>邮编</td><td><asp:TextBox id="txtPost" runat="server" /><asp:RegularExpressionValidator id="RegularExpressionValidator2" runat="server" ControlToValidate="txtPost" ValidationExpression="\d{6}" ErrorMessage="邮编为6位数字" /></td></tr>
<tr><td>QQ</td><td><asp:TextBox id="TextBox1" runat="server" /></td></tr>
<tr><td>职业</td><td><select id="Select6" runat="server"><option>学生</option><option>职员</option><option>其他</option></select></td></tr>
<tr><td>从何得知本站</td><td><select id="Select5" runat="server"><option value="0">请选择</option><option value="1">朋友介绍</option><option value="2">网络广告</option><option value="3">其他</option></select><asp:Label id="Label2" runat="server" Visible="false" ForeColor="Red">请选择从何得知本站</asp:Label></td></tr>
</table>
<asp:ImageButton id="btnSubmit" runat="server" ImageUrl="~/images/submit.svg" AlternateText="提交注册" />
<asp:Label id="Label1" runat="server" ForeColor="Red" />
</form>
</body>
</html>
