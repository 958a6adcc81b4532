<%@ Page Language="C#" AutoEventWireup="false" Inherits="shop.checkOut" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>结账</title></head>
<body>
<form id="Form1" method="post" runat="server">
<p><a href="default.aspx">首页</a> | <a href="productHot.aspx">热门商品</a> | <a href="shoppingCart.aspx">购物车</a> | <a href="queryOrder.aspx">我的订单</a> | <a href="userEntry.aspx">登录</a> | <a href="userRegirst.aspx">注册</a></p>
<h2>结账</h2>
<p>收货人：<asp:Label id="lblUserName" runat="server" /></p>
<asp:DataGrid id="grdShopList" runat="server" AutoGenerateColumns="false">
<Columns>
<asp:TemplateColumn HeaderText="编号"><ItemTemplate><asp:Label id="lblProductId" runat="server" Text='<%# Eval("ProductId") %>' /></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="商品"><ItemTemplate><asp:Label id="lblProductName" runat="server" Text='<%# Eval("PName") %>' /></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="会员价"><ItemTemplate><asp:Label id="lblPrice" runat="server" Text='<%# Eval("PMemberPrice") %>' /></ItemTemplate></asp:TemplateColumn>
<asp:TemplateColumn HeaderText="数量"><ItemTemplate><asp:Label id="lblNumber" runat="server" Text='<%# Eval("PNumber") %>' /></ItemTemplate></asp:TemplateColumn>
</Columns>
</asp:DataGrid>
<p>合计：<asp:Label id="Label1" runat="server" /> 元</p>
<p><asp:Label id="lblError" runat="server" ForeColor="Red" /></p>
<input type="hidden" id="hiUserId" runat="server" />
<table>
<tr><td>联系人</td><td><asp:TextBox id="txtLinkMan" runat="server" /><asp:RequiredFieldValidator id="RequiredFieldValidator1" runat="server" ControlToValidate="txtLinkMan" ErrorMessage="请填写联系人" /></td></tr>
<tr><td>Email</td><td><asp:TextBox id="txtEmail" runat="server" /><asp:RequiredFieldValidator id="RequiredFieldValidator2" runat="server" ControlToValidate="txtEmail" ErrorMessage="请填写Email" /></td></tr>
<tr><td>电话</td><td><asp:TextBox id="txtPhone" runat="server" /><asp:RequiredFieldValidator id="RequiredFieldValidator3" runat="server" ControlToValidate="txtPhone" ErrorMessage="请填写电话" /></td></tr>
<tr><td>邮编</td><td><asp:TextBox id="txtPost" runat="server" /><asp:RequiredFieldValidator id="RequiredFieldValidator4" runat="server" ControlToValidate="txtPost" ErrorMessage="请填写邮编" /></td></tr>
<tr><td>地址</td><td><asp:TextBox id="txtAddress" runat="server" Columns="40" /><asp:RequiredFieldValidator id="RequiredFieldValidator5" runat="server" ControlToValidate="txtAddress" ErrorMessage="请填写地址" /></td></tr>
<tr><td>送货时间</td><td><asp:DropDownList id="dropTime" runat="server"><asp:ListItem>任何时间</asp:ListItem><asp:ListItem>工作日</asp:ListItem><asp:ListItem>周末</asp:ListItem></asp:DropDownList></td></tr>
<tr><td>送货方式</td><td><asp:DropDownList id="dropSMode" runat="server"><asp:ListItem>普通快递</asp:ListItem><asp:ListItem>EMS</asp:ListItem><asp:ListItem>上门自取</asp:ListItem></asp:DropDownList></td></tr>
<tr><td>付款方式</td><td><asp:DropDownList id="dropFMode" runat="server"><asp:ListItem>货到付款</asp:ListItem><asp:ListItem>网上支付</asp:ListItem><asp:ListItem>银行汇款</asp:ListItem></asp:DropDownList></td></tr>
<tr><td>缺货时</td><td><asp:RadioButtonList id="radButton" runat="server"><asp:ListItem Selected="True">与我联系</asp:ListItem><asp:ListItem>取消订单</asp:ListItem></asp:RadioButtonList></td></tr>
<tr><td>备注</td><td><asp:TextBox id="txtRemark" runat="server" TextMode="MultiLine" /></td></tr>
</table>
<asp:Button id="btnSure" runat="server" Text="提交订单" />
<asp:Label id="lblError2" runat="server" ForeColor="Red" />
</form>
</body>
</html>
