<%-- Stand-in for the pay platform's PaySubmit.aspx (outside code, not the real platform): checks the order's appid
     and key, shows it unpaid, and on Pay posts the signed notification to nodifyurl and sends the buyer to returnurl. --%>
<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.Net" %>
<%@ Import Namespace="System.Security.Cryptography" %>
<script runat="server">
    static readonly string[] orderFields = { "appid", "goodsname", "money", "paytype", "orderid", "returnurl", "nodifyurl", "keystring1", "keystring2" };
    string error;

    // 非空字段按字段名排序, appkey按其名字排在其中, 依次拼接值后取小写MD5
    static string Sign(NameValueCollection fields)
    {
        var sorted = new SortedDictionary<string, string>();
        foreach (string name in fields)
            if (!string.IsNullOrEmpty(fields[name])) sorted[name] = fields[name];
        sorted["appkey"] = ConfigurationManager.AppSettings["appkey"];
        var hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(string.Concat(sorted.Values)));
        return BitConverter.ToString(hash).Replace("-", "").ToLower();
    }

    void Page_Load(object sender, EventArgs e)
    {
        var order = new NameValueCollection();
        foreach (string name in orderFields) order[name] = Request.Form[name];
        if (order["appid"] != ConfigurationManager.AppSettings["appid"]) { error = "appid不存在"; return; }
        if (Request.Form["key"] != Sign(order)) { error = "数据校验失败"; return; }
        if (Request.Form["pay"] == null) return;
        var notice = new NameValueCollection {
            { "pay_payrecords_nodeuuid", Guid.NewGuid().ToString("N") }, { "orderid", order["orderid"] }, { "paytype", order["paytype"] },
            { "realmoney", order["money"] }, { "keystring1", order["keystring1"] ?? "" }, { "keystring2", order["keystring2"] ?? "" } };
        notice["key"] = Sign(notice);
        using (var client = new WebClient()) client.UploadValues(order["nodifyurl"], notice);
        Response.Redirect(order["returnurl"] + "?orderid=" + HttpUtility.UrlEncode(order["orderid"]));
    }
</script>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>支付平台</title></head>
<body>
<% if (error != null) { %>
    <p><%: error %></p>
<% } else { %>
    <form method="post">
        <p>商品: <%: Request.Form["goodsname"] %></p>
        <p>金额: <%: Request.Form["money"] %></p>
        <p>支付方式: <%: Request.Form["paytype"] %></p>
        <p>状态: 未支付</p>
        <% foreach (string name in orderFields) if (Request.Form[name] != null) { %>
        <input type="hidden" name="<%: name %>" value="<%: Request.Form[name] %>" />
        <% } %>
        <input type="hidden" name="key" value="<%: Request.Form["key"] %>" />
        <input type="submit" name="pay" value="Pay" />
    </form>
<% } %>
</body>
</html>
