<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="buypage.aspx.cs" Inherits="MyPayPage.buypage" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>购买</title>
</head>
<body>
    <form id="form1" runat="server">
        <div>
            商品名称: <asp:TextBox ID="m_goodsname" runat="server"></asp:TextBox><br />
            <asp:Label ID="Label1" runat="server" Text="金额:"></asp:Label> <asp:TextBox ID="m_Money" runat="server"></asp:TextBox><br />
            订单号: <asp:TextBox ID="m_Order" runat="server"></asp:TextBox><br />
            <asp:Label ID="Label2" runat="server" Text="keystring1:"></asp:Label> <asp:TextBox ID="m_KeyString1" runat="server"></asp:TextBox><br />
            <asp:Label ID="Label3" runat="server" Text="keystring2:"></asp:Label> <asp:TextBox ID="m_KeyString2" runat="server"></asp:TextBox><br />
            <asp:RadioButton ID="m_AliPay" runat="server" GroupName="paytype" Text="支付宝" Checked="true" />
            <asp:RadioButton ID="m_WXPay" runat="server" GroupName="paytype" Text="微信" /><br />
            <asp:Button ID="Button1" runat="server" Text="提交订单" OnClick="Button1_Click" />
        </div>
    </form>
</body>
</html>
