namespace MyPayPage
{
    public partial class nodifyPage
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
