#!/usr/bin/env bash
# Builds and starts the site on loopback (serve.sh), tries each job with curl, then stops what it started.
set -u
cd "$(dirname "$0")/.."
site=http://127.0.0.1:8080
appid=TEST0001 appkey=test-merchant-key-0123456789
passed=0 failed=0
check() {
    if eval "$2"; then passed=$((passed + 1)); echo "ok   $1"; else failed=$((failed + 1)); echo "FAIL $1"; fi
}
has() { grep -qF -- "$2" <<<"$1"; }
md5() { printf '%s' "$1" | md5sum | cut -c1-32; }
# value of a hidden or text input, as the page renders it
field() { sed -n "s/.*name=\"$2\"[^>]*value=\"\([^\"]*\)\".*/\1/p; s/.*value=\"\([^\"]*\)\" name=\"$2\".*/\1/p" <<<"$1" | head -n 1; }

mkdir -p run
setsid ./serve.sh >run/serve.log 2>&1 &
server=$!
trap 'kill -- -$server 2>/dev/null; wait $server 2>/dev/null' EXIT
for _ in $(seq 60); do curl -sf -o /dev/null $site/returnpage.aspx && break; sleep 1; done
curl -sf -o /dev/null $site/returnpage.aspx || { cat run/serve.log; echo "0 passed, 1 failed"; exit 1; }

# 1. order form: a new 32-hex order id on each first load
page=$(curl -s $site/buypage.aspx)
id=$(field "$page" m_Order)
check "order form has a 32-hex order id" '[[ $id =~ ^[0-9a-f]{32}$ ]]'
check "each new load gets a new order id" '[ "$(field "$(curl -s $site/buypage.aspx)" m_Order)" != "$id" ]'

# 2. submit: the postback writes the signed, self-submitting form
goods='Tea "Oolong" & Co'
# posts the order form back as a browser would: submit PAGE GOODSNAME MONEY [FIELDS...]
submit() {
    curl -s $site/buypage.aspx --data-urlencode "__VIEWSTATE=$(field "$1" __VIEWSTATE)" \
        --data-urlencode "__EVENTVALIDATION=$(field "$1" __EVENTVALIDATION)" --data-urlencode "m_goodsname=$2" \
        -d m_Money=$3 -d m_Order=$(field "$1" m_Order) -d Button1=go "${@:4}"
}
form=$(submit "$page" "$goods" 0.01 -d m_KeyString1= -d m_KeyString2=note -d paytype=m_WXPay)
check "form posts to the pay platform" 'has "$form" "action=\"http://pay.example/PersonPayAPI/PaySubmit.aspx\""'
check "form carries the order, kept over the postback" '[ "$(field "$form" appid)/$(field "$form" money)/$(field "$form" orderid)" = "$appid/0.01/$id" ]'
check "WeChat radio gives paytype weixinpay" '[ "$(field "$form" paytype)" = weixinpay ]'
check "goodsname is attribute-encoded" 'has "$form" "value=\"Tea &quot;Oolong&quot; &amp; Co\""'
check "return and notify urls use the site's host" '[ "$(field "$form" returnurl) $(field "$form" nodifyurl)" = "$site/returnpage.aspx $site/nodifyPage.aspx" ]'
check "empty keystring1 left out, keystring2 sent" '! has "$form" keystring1 && [ "$(field "$form" keystring2)" = note ]'
check "key is the MD5 of the values in field-name order" \
    '[ "$(field "$form" key)" = "$(md5 "$appid$appkey${goods}note0.01$site/nodifyPage.aspx${id}weixinpay$site/returnpage.aspx")" ]'

# 3. notification: each post leaves one line in today's log
log=src/Log/API_$(date +%Y-%-m-%-d).txt
notify() {
    local before=$(cat "$log" 2>/dev/null | wc -c)
    curl -s -o /dev/null $site/nodifyPage.aspx "$@"
    logged=$(tail -c +$((before + 1)) "$log" 2>/dev/null)
}
order=$(md5 "$RANDOM$$")
sent="-d pay_payrecords_nodeuuid=N1 -d orderid=$order -d paytype=alipay -d realmoney=0.02 -d keystring1=k1"
signed=$(md5 "${appkey}k1${order}N1alipay0.02")
notify $sent -d keystring2= -d key=$signed
check "signed notification is logged" 'has "$logged" "收到通知消息:pay_payrecords_nodeuuid=N1,orderid=$order,"'
notify $sent -d key=$signed
check "missing field is named" 'has "$logged" "缺少keystring2"'
notify $sent -d keystring2= -d key=$(md5 wrong)
check "wrong key fails the check" 'has "$logged" "数据校验失败"'

# 4. return page
check "return page shows the order, HTML-encoded" 'has "$(curl -s "$site/returnpage.aspx?orderid=A%26B")" "订单:A&amp;B已经支付成功"'

# 5. the whole purchase through the pay platform's stand-in (stubs/pay), as a browser mapped to it
page=$(curl -s $site/buypage.aspx)
form=$(submit "$page" Tea 1.50 -d paytype=m_AliPay)
order=$(field "$form" orderid) posted=()
for name in appid goodsname money paytype orderid returnurl nodifyurl key; do posted+=(-d "$name=$(field "$form" $name)"); done
platform() { curl -s --connect-to pay.example:80:127.0.0.1:8081 http://pay.example/PersonPayAPI/PaySubmit.aspx "${posted[@]}" "$@"; }
shown=$(platform)
check "platform shows the order unpaid, nothing logged yet" 'has "$shown" "未支付" && has "$shown" Tea && ! grep -qF "$order" "$log"'
landed=$(platform -d pay=Pay -L)
check "Pay notifies the site" 'grep -q "收到通知消息:.*orderid=$order,paytype=alipay,realmoney=1.50," "$log"'
check "Pay sends the buyer to the return page" 'has "$landed" "订单:${order}已经支付成功"'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
