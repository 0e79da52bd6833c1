namespace MyPayPage
{
    public partial class returnpage
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
