/*
 * Builds a signed payment request. On first load the page shows a fresh order number. On button
 * click it collects the form fields and sets return and notify addresses on this site's root.
 * MakeKey then signs the fields, and the page writes a hidden form that the browser posts to the
 * payment gateway at once. MakeKey sorts the non-empty fields by name, joins their values, adds
 * the configured appkey and takes a lowercase MD5 hex digest; nodifyPage repeats these steps to
 * check the gateway's reply. The static appid and appkey are read from appSettings once per type
 * and shared by all requests; a missing setting makes that read throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Security.Cryptography;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace MyPayPage
{
    public partial class buypage : System.Web.UI.Page
    {
        //AppId共8个字符
        public static string appid = System.Configuration.ConfigurationManager.AppSettings["appid"].ToString();
        //密钥
        public static string appkey = System.Configuration.ConfigurationManager.AppSettings["appkey"].ToString();
        /// <summary>
        /// Runs on every request to the page, including the postback from Button1, so the order
        /// number shown to the buyer stays the one that gets submitted.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            //只在首次加载时生成订单号,若页面有表单提交则不重新生成
            if (!IsPostBack)
            {
                // The "N" format gives 32 hex digits with no hyphens, which fits the 32-character
                // order id limit.
                m_Order.Text = Guid.NewGuid().ToString("N");
            }
        }

        /// <summary>
        /// MD5加密
        /// </summary>
        /// <param name="str">待加密字符串</param>
        /// <param name="code">加密类型</param>
        /// <returns></returns>
        private static string md5(string str, int code)
        {
            // Any code other than 16 returns the full digest, so the 32 passed by MakeKey and any
            // other value behave the same.
            if (code == 16) //16位MD5加密（取32位加密的9~25字符）
            {
                // Substring(8, 16) keeps 16 characters starting at zero-based index 8 of the
                // 32-character lowercase hex digest.
                return FormsAuthentication.HashPasswordForStoringInConfigFile(str, "MD5").ToLower().Substring(8, 16);
            }
            else//32位加密
            {
                return FormsAuthentication.HashPasswordForStoringInConfigFile(str, "MD5").ToLower();
            }
        }

        /// <summary>
        /// Treats a missing key and an empty value the same, so an empty field never enters the
        /// signature; a key present with a null value would throw on ToString.
        /// </summary>
        public static bool KeyIsOK(Hashtable m_HH,string key)
        {
            if (m_HH.ContainsKey(key))
            {
                if (string.IsNullOrEmpty(m_HH[key].ToString()))
                {
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 生成签名Key
        /// </summary>
        /// <param name="appkey"></param>
        /// <param name="m_HH"></param>
        /// <returns></returns>
        private static string MakeKey(string appkey, Hashtable m_HH)
        {
            //---开始获取业务请求提交的参数，主要用于各种状态下的校验---
            SortedDictionary<string, string> dic = new SortedDictionary<string, string>();//自动按Key字母排序

            // Only these named fields are signed; any other entry in m_HH is ignored.
            if (KeyIsOK(m_HH, "appid"))
            {
                dic["appid"] = m_HH["appid"].ToString();
            }
            if (KeyIsOK(m_HH, "goodsname"))
            {
                dic["goodsname"] = m_HH["goodsname"].ToString();
            }
            if (KeyIsOK(m_HH, "money"))
            {
                dic["money"] = m_HH["money"].ToString();
            }
            if (KeyIsOK(m_HH, "realmoney"))
            {
                dic["realmoney"] = m_HH["realmoney"].ToString();
            }
            if (KeyIsOK(m_HH, "paytype"))
            {
                dic["paytype"] = m_HH["paytype"].ToString();
            }
            if (KeyIsOK(m_HH, "orderid"))
            {
                dic["orderid"] = m_HH["orderid"].ToString();
            }
            if (KeyIsOK(m_HH, "keystring1"))
            {
                dic["keystring1"] = m_HH["keystring1"].ToString();
            }
            if (KeyIsOK(m_HH, "keystring2"))
            {
                dic["keystring2"] =m_HH["keystring2"].ToString();
            }
            if (KeyIsOK(m_HH, "returnurl"))
            {
                dic["returnurl"] = m_HH["returnurl"].ToString();
            }
            if (KeyIsOK(m_HH, "nodifyurl"))
            {
                dic["nodifyurl"] = m_HH["nodifyurl"].ToString();
            }
            if (KeyIsOK(m_HH, "qrcodevalue"))
            {
                dic["qrcodevalue"] = m_HH["qrcodevalue"].ToString();
            }
            if (KeyIsOK(m_HH, "pay_payrecords_nodeuuid"))
            {
                dic["pay_payrecords_nodeuuid"] = m_HH["pay_payrecords_nodeuuid"].ToString();
            }
            // The secret is added under its own name, so its value sorts between appid and
            // goodsname.
            dic["appkey"] = appkey;

            string temp = "";
            // Only values are joined, with no separators, so the key names decide the order alone;
            // for a click with both keystrings the order is appid, appkey, goodsname, keystring1,
            // keystring2, money, nodifyurl, orderid, paytype, returnurl.
            foreach (KeyValuePair<string, string> pair in dic)//按Key顺序依次拼接Value
            {
                temp += pair.Value;
            }
            return md5(temp, 32);
        }

        /// <summary>
        /// The signature and the posted form must carry the same values; an optional field left out
        /// of one must also be left out of the other.
        /// </summary>
        protected void Button1_Click(object sender, EventArgs e)
        {
            //这是您订单上的商品名称(购物车模式则为商品1、商品2...结尾+组数量1、商品2组数量6,中间用、分开,最后可以读取返回数据中的各个商品)
            string goodsname = m_goodsname.Text.Trim();
            //这是商品交易价格(支付完成后的回调参数金额则为真实支付金额money=0.01),对应平台商金额基数中的【额外附加金额】【微信1分钟收款】【支付宝个人账户转账1分钟收款】【支付宝当面付1分钟收款】
            string money = m_Money.Text.Trim();
            //这是您（调用接口方）网站生成的订单号（更新订单用，唯一标识，最长32个字符，建议使用32位uuid）
            string orderid = m_Order.Text.Trim();
            //keystring1用于存放透传信息 1.0.0+版本可使用，标记存放任意关联字符串，在使用多次时保证单次调用的唯一性，比如订单号，最长100字符。2.1.0+后直接存储传入的字符串数据（原来版本qrcodevalue和keystring1支持1000个中文，与支付调用无关）
            string keystring1 = m_KeyString1.Text.Trim();
            //keystring2可供存放备注信息 1.0.0+版本可使用，标记存放任意字符串，多场景使用，最长100字符，2.1.0+后直接存储传入的字符串数据
            string keystring2 = m_KeyString2.Text;
            //支付方式alipay和weixinpay
            string paytype = "alipay";
            // Any state other than m_AliPay checked, including neither button checked, yields
            // weixinpay.
            if (m_AliPay.Checked)
            {
                paytype = "alipay";
            }
            else
            {
                paytype = "weixinpay";
            } 

            // keystring2 was not trimmed, so leading or trailing spaces are signed and posted as
            // typed.
            Hashtable m_HH = new Hashtable();
            m_HH["appid"] = appid;
            m_HH["goodsname"] = goodsname;
            m_HH["money"] = money;
            m_HH["paytype"] = paytype;
            m_HH["orderid"] = orderid;
            if (!string.IsNullOrEmpty(keystring1)) m_HH["keystring1"] = keystring1;//非必要字段，存在时直接添加
            if (!string.IsNullOrEmpty(keystring2)) m_HH["keystring2"] = keystring2;//非必要字段，存在时直接添加

            //对结尾的'/'位置进行识别，用于拼接跳转地址
            string url = Request.Url.AbsoluteUri;
            int index = url.IndexOf('/', 10);
            url = url.Substring(0, index);
            //这是您订单完成时支付/储值成功的返回页面，返回地址带返回参数
            m_HH["returnurl"] = url + "/returnpage.aspx";
            //这是您订单完成支付/储值成功时平台的通知回调页面，支付平台根据该地址发起通知回调
            m_HH["nodifyurl"] = url+ "/nodifyPage.aspx";

            string returnurl= m_HH["returnurl"].ToString();
            string nodifyurl = m_HH["nodifyurl"].ToString();

            // The signed field set matches the hidden inputs below: appid, goodsname, money,
            // paytype, orderid, both URLs and the optional keystrings.
            string key = MakeKey(appkey, m_HH);

            //构建表单提交方式
            string formstr = "<form action=\"http://pay.example/PersonPayAPI/PaySubmit.aspx\" method=\"post\" style=\"display:none\" id=\"m_Form\">";
            // The @name placeholders are filled by the Replace calls below after the whole form is
            // built.
            formstr += "<input type=\"hidden\" name=\"appid\" value=\"@appid\"/>";
            formstr += "<input type=\"hidden\" name=\"goodsname\" value=\"@goodsname\"/>";
            formstr += "<input type=\"hidden\" name=\"money\" value=\"@money\"/>";
            formstr += "<input type=\"hidden\" name=\"paytype\" value=\"@paytype\"/>";
            formstr += "<input type=\"hidden\" name=\"orderid\" value=\"@orderid\"/>";
            formstr += "<input type=\"hidden\" name=\"returnurl\" value=\"@returnurl\"/>";
            formstr += "<input type=\"hidden\" name=\"nodifyurl\" value=\"@nodifyurl\"/>";
            if (!string.IsNullOrEmpty(keystring1))
            {
                formstr += "<input type=\"hidden\" name=\"keystring1\" value=\"@keystring1\"/>";
            }
            if (!string.IsNullOrEmpty(keystring2))
            {
                formstr += "<input type=\"hidden\" name=\"keystring2\" value=\"@keystring2\"/>";
            }
            formstr += "<input type=\"hidden\" name=\"key\" value=\"@key\"/>";
            //自动提交表单
            formstr += "<script type=\"text/javascript\">";
            formstr += "document.getElementById('m_Form').submit();";
            formstr += "</script>";

            // Order matters: "@key" is a prefix of "@keystring1" and "@keystring2", so those two
            // must be replaced before "@key".
            formstr = formstr.Replace("@appid", appid);
            // After attribute encoding, '@' becomes "&#64;" so a value containing text like
            // "@money" is not rewritten by a later Replace; the browser decodes it back when
            // posting.
            formstr = formstr.Replace("@goodsname", HttpUtility.HtmlAttributeEncode(goodsname).Replace("@", "&#64;"));
            formstr = formstr.Replace("@money", HttpUtility.HtmlAttributeEncode(money).Replace("@", "&#64;"));
            formstr = formstr.Replace("@paytype", paytype);
            formstr = formstr.Replace("@orderid", HttpUtility.HtmlAttributeEncode(orderid).Replace("@", "&#64;"));
            formstr = formstr.Replace("@returnurl", HttpUtility.HtmlAttributeEncode(returnurl).Replace("@", "&#64;"));
            formstr = formstr.Replace("@nodifyurl", HttpUtility.HtmlAttributeEncode(nodifyurl).Replace("@", "&#64;"));
            // When keystring1 is empty its input was never added, so this Replace finds nothing.
            formstr = formstr.Replace("@keystring1", HttpUtility.HtmlAttributeEncode(keystring1).Replace("@", "&#64;"));
            formstr = formstr.Replace("@keystring2", HttpUtility.HtmlAttributeEncode(keystring2).Replace("@", "&#64;"));
            // The key is a lowercase hex digest, so it needs no encoding.
            formstr = formstr.Replace("@key", key);

            //发送处理
            Response.Write(formstr);
            // Ending the response keeps the normal page markup from following the form, so the
            // browser gets only the form and its submitting script.
            Response.End();
        }
    }
}
