/*
 * Handles the gateway's payment notification. It requires six form fields plus the posted key. It
 * then rebuilds the signature with the same MakeKey rules as buypage and the shared appkey, and
 * accepts the message only if the two digests are equal. Every outcome, whether a missing field, a
 * bad signature or a valid notice, is appended as a line to a daily log file. WriteLog holds a
 * static lock so concurrent requests in the process never write one file at the same time. No
 * order state is changed here; only the log records the result.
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
using System.IO;
using System.Web.Configuration;

namespace MyPayPage
{
    public partial class nodifyPage : System.Web.UI.Page
    {
        //AppId共8个字符
        public static string appid = System.Configuration.ConfigurationManager.AppSettings["appid"].ToString();
        //密钥
        public static string appkey = System.Configuration.ConfigurationManager.AppSettings["appkey"].ToString();
        /// <summary>
        /// Shared by every instance of the page, so the lock spans all concurrent requests in the
        /// process.
        /// </summary>
        public static object m_LOGOBJ = new object();
        private void WriteLog(string sMsg)
        {
            lock (m_LOGOBJ)
            {
                try
                {
                    // One timestamp serves both the message and the file name, so an entry near
                    // midnight lands in the file of its own date.
                    DateTime mNowDateTime = DateTime.Now;
                    sMsg = mNowDateTime.ToLongDateString() + " " + mNowDateTime.ToLongTimeString() + " " + sMsg + "\r\n\r\n";

                    // Month and day are not zero-padded in the file name. The Log folder must
                    // already exist; otherwise FileStream throws and the catch drops the message
                    // without notice.
                    string FilePath = Server.MapPath("~/") + "Log\\API_" + mNowDateTime.Year.ToString() + "-" + mNowDateTime.Month.ToString() + "-" + mNowDateTime.Day.ToString() + ".txt";

                    if (File.Exists(FilePath))
                    {
                        // Opening the existing file and seeking to its end appends the message
                        // instead of overwriting earlier entries.
                        FileStream mFileStream = new FileStream(FilePath, FileMode.Open);
                        mFileStream.Seek(0, SeekOrigin.End);

                        StreamWriter mStreamWriter = new StreamWriter(mFileStream);
                        mStreamWriter.Write(sMsg);
                        mStreamWriter.Flush();
                        mStreamWriter.Close();
                        mFileStream.Close();
                    }
                    else
                    {
                        FileStream mFileStream = new FileStream(FilePath, FileMode.Create);
                        StreamWriter mStreamWriter = new StreamWriter(mFileStream);
                        mStreamWriter.Write(sMsg);
                        mStreamWriter.Flush();
                        mStreamWriter.Close();
                        mFileStream.Close();
                    }
                }
                catch (Exception)
                {
                    //日志记录出现异常时不报错
                }
            }
        }
        /// <summary>
        /// Each field is checked only for absence; an empty value passes, and KeyIsOK then leaves
        /// it out of the signature.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            string msg = "";
            Hashtable m_HH = new Hashtable();
            //---开始获取业务请求提交的参数，主要用于业务逻辑处理---
            //接收平台订单
            if (Request.Form["pay_payrecords_nodeuuid"] == null)
            {
                msg = "缺少平台订单id";
                WriteLog(msg);
                return;
            }
            var pay_payrecords_nodeuuid = Request.Form["pay_payrecords_nodeuuid"];
            m_HH["pay_payrecords_nodeuuid"] = pay_payrecords_nodeuuid;
            //接收请求订单
            if (Request.Form["orderid"] == null)
            {
                msg = "缺少订单id";
                WriteLog(msg);
                return;
            }
            var orderid = Request.Form["orderid"];
            m_HH["orderid"] = orderid;
            //接收请求支付方式，支付宝为alipay，微信为weixinpay
            if (Request.Form["paytype"] == null)
            {
                msg = "缺少支付类型";
                WriteLog(msg);
                return;
            }
            var paytype = Request.Form["paytype"];
            m_HH["paytype"] = paytype;
            if (Request.Form["realmoney"] == null)
            {
                msg = "缺少真实金额";
                WriteLog(msg);
                return;
            }
            //真实值
            var realmoney = Request.Form["realmoney"];
            m_HH["realmoney"] = realmoney;
            // keystring1 and keystring2 must be posted even when buypage sent neither; an empty
            // field satisfies the check.
            if (Request.Form["keystring1"] == null)
            {
                msg = "缺少keystring1";
                WriteLog(msg);
                return;
            }
            var keystring1 = Request.Form["keystring1"];
            m_HH["keystring1"] = keystring1;
            if (Request.Form["keystring2"] == null)
            {
                msg = "缺少keystring2";
                WriteLog(msg);
                return;
            }
            var keystring2 = Request.Form["keystring2"];
            m_HH["keystring2"] = keystring2;
            if (Request.Form["key"] == null)
            {
                msg = "缺少加密key";
                WriteLog(msg);
                return;
            }
            var paykey = Request.Form["key"];
            // The signed set here is pay_payrecords_nodeuuid, orderid, paytype, realmoney and both
            // keystrings plus appkey; appid, goodsname and money are not part of it.
            string key = MakeKey(appkey, m_HH);

            // Plain string equality is case-sensitive, so the posted key must be lowercase hex to
            // match md5's output.
            if (paykey != key)
            {
                msg = "数据校验失败";
                WriteLog(msg);
                return;
            }
            msg = "收到通知消息:" + "pay_payrecords_nodeuuid=" + pay_payrecords_nodeuuid + 
                ",orderid=" + orderid + ",paytype=" + paytype + ",realmoney=" + realmoney +
                ",keystring1=" + keystring1 + ",keystring2=" + keystring2 + ",key=" + paykey;
            // Reached only after the signature matches, so a logged line of this form marks a
            // verified notification.
            WriteLog(msg);
        }

        /// <summary>
        /// MD5加密
        /// </summary>
        /// <param name="str">待加密字符串</param>
        /// <param name="code">加密类型</param>
        /// <returns></returns>
        private static string md5(string str, int code)
        {
            if (code == 16) //16位MD5加密（取32位加密的9~25字符）
            {
                return FormsAuthentication.HashPasswordForStoringInConfigFile(str, "MD5").ToLower().Substring(8, 16);
            }
            else//32位加密
            {
                return FormsAuthentication.HashPasswordForStoringInConfigFile(str, "MD5").ToLower();
            }
        }

        /// <summary>
        /// Same rule as in buypage: an empty value counts as absent, and a null value would throw.
        /// </summary>
        public static bool KeyIsOK(Hashtable m_HH, string key)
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

            // appid, goodsname, money, returnurl, nodifyurl and qrcodevalue are never filled by
            // Page_Load, so here they always fall through.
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
                dic["keystring2"] = m_HH["keystring2"].ToString();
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
            // The appkey must be the same value buypage uses, or no notification will verify.
            dic["appkey"] = appkey;

            string temp = "";
            foreach (KeyValuePair<string, string> pair in dic)//按Key顺序依次拼接Value
            {
                temp += pair.Value;
            }
            // Gives 32 lowercase hex characters, the form compared with the posted key.
            return md5(temp, 32);
        }
    }
}
