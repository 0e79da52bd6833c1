/*
 * Shows the buyer a confirmation naming the HTML-encoded orderid query value; it checks no
 * signature or payment status.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace MyPayPage
{
    public partial class returnpage : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            //简单的例子而已
            Response.Write("订单:"+ HttpUtility.HtmlEncode(Request.QueryString["orderid"]) + "已经支付成功");
        }
    }
}
