namespace MyPayPage
{
    public partial class buypage
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.TextBox m_goodsname;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.TextBox m_Money;
        protected global::System.Web.UI.WebControls.TextBox m_Order;
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.TextBox m_KeyString1;
        protected global::System.Web.UI.WebControls.Label Label3;
        protected global::System.Web.UI.WebControls.TextBox m_KeyString2;
        protected global::System.Web.UI.WebControls.RadioButton m_AliPay;
        protected global::System.Web.UI.WebControls.RadioButton m_WXPay;
        protected global::System.Web.UI.WebControls.Button Button1;
    }
}
