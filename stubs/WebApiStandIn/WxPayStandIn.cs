// Stand-in for WeChat Pay's merchant API https://api.mch.weixin.qq.com/pay/ (unifiedorder, orderquery, closeorder,
// downloadbill), served by WebApiStandIn under /pay/. It checks every request's MD5 sign with the merchant key it
// is started with and answers signed XML. An order stays unpaid (NOTPAY) until the test itself calls markPaid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace WebApiStandIn
{
    /// <summary>
    /// Keeps orders in one in-memory dictionary that markPaid and answer share under its lock. Only
    /// the MD5 sign is checked and sign_type is ignored, unlike WeChat Pay, which also accepts
    /// HMAC-SHA256. An order reaches SUCCESS only through markPaid, where WeChat Pay does so when
    /// the payer pays.
    /// </summary>
    public static class WxPayStandIn
    {
        /// <summary>商户密钥（签名用）</summary>
        public static string strKey;
        static readonly Dictionary<string, Dictionary<string, string>> orders = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>测试自己标记订单已支付；订单不存在或已关闭时返回 false</summary>
        public static bool markPaid(string out_trade_no)
        {
            lock (orders)
            {
                Dictionary<string, string> order;
                if (!orders.TryGetValue(out_trade_no, out order) || order["trade_state"] == "CLOSED") return false;
                order["trade_state"] = "SUCCESS";
                order["transaction_id"] = "42" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
                order["time_end"] = DateTime.Now.ToString("yyyyMMddHHmmss");
                return true;
            }
        }

        /// <summary>微信签名：参数按 ASCII 排序，去掉 sign 与空值，拼上 key 后 MD5 大写</summary>
        public static string makeSign(IDictionary<string, string> data, string key)
        {
            string str = string.Join("&", data.Where(kv => kv.Key != "sign" && kv.Value != "").OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value)) + "&key=" + key;
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(str)).Select(b => b.ToString("X2")));
        }

        internal static string answer(string strMethod, string xml)
        {
            Dictionary<string, string> req = new Dictionary<string, string>();
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            try { doc.LoadXml(xml); }
            catch (XmlException) { return fail("XML格式错误"); }
            foreach (XmlNode n in doc.DocumentElement.ChildNodes) if (n is XmlElement) req[n.Name] = n.InnerText;
            foreach (string k in new[] { "appid", "mch_id", "nonce_str", "sign" })
                if (!req.ContainsKey(k) || req[k] == "") return fail("缺少参数" + k);
            if (strKey == null || makeSign(req, strKey) != req["sign"]) return fail("签名错误");

            Dictionary<string, string> re = new Dictionary<string, string> { ["appid"] = req["appid"], ["mch_id"] = req["mch_id"] };
            lock (orders)
            {
                Dictionary<string, string> order = null;
                string no = req.ContainsKey("out_trade_no") ? req["out_trade_no"] : null;
                if (no != null) orders.TryGetValue(no, out order);
                else if (req.ContainsKey("transaction_id"))
                    order = orders.Values.FirstOrDefault(o => o.ContainsKey("transaction_id") && o["transaction_id"] == req["transaction_id"]);
                switch (strMethod)
                {
                    case "unifiedorder":
                        foreach (string k in new[] { "body", "out_trade_no", "total_fee", "spbill_create_ip", "trade_type" })
                            if (!req.ContainsKey(k) || req[k] == "") return fail("缺少参数" + k);
                        if (req["trade_type"] == "JSAPI" && !req.ContainsKey("openid")) return fail("trade_type=JSAPI时（即JSAPI支付），此参数必传：openid");
                        if (req["trade_type"] == "NATIVE" && !req.ContainsKey("product_id")) return fail("trade_type=NATIVE时，此参数必传：product_id");
                        if (order != null && order["trade_state"] != "NOTPAY") return result(re, order["trade_state"] == "SUCCESS" ? "ORDERPAID" : "ORDERCLOSED", "该订单状态不允许下单");
                        // A repeated out_trade_no returns the stored prepay_id even when body or
                        // total_fee differ, unlike WeChat Pay, which rejects a resubmitted order
                        // whose parameters changed.
                        if (order == null)
                        {
                            order = new Dictionary<string, string>
                            {
                                ["out_trade_no"] = no, ["body"] = req["body"], ["total_fee"] = req["total_fee"], ["trade_type"] = req["trade_type"],
                                ["trade_state"] = "NOTPAY", ["prepay_id"] = "wx" + Guid.NewGuid().ToString("N")
                            };
                            orders[no] = order;
                        }
                        re["trade_type"] = order["trade_type"];
                        re["prepay_id"] = order["prepay_id"];
                        if (order["trade_type"] == "NATIVE") re["code_url"] = "weixin://wxpay/bizpayurl?pr=" + order["prepay_id"].Substring(2, 7);
                        return result(re, null, null);
                    case "orderquery":
                        if (order == null) return result(re, "ORDERNOTEXIST", "此交易订单号不存在");
                        foreach (string k in new[] { "out_trade_no", "total_fee", "trade_type", "trade_state", "transaction_id", "time_end" })
                            if (order.ContainsKey(k)) re[k] = order[k];
                        // Only NOTPAY, SUCCESS and CLOSED occur here, while WeChat Pay also
                        // reports states such as REFUND, USERPAYING, PAYERROR and REVOKED.
                        re["trade_state_desc"] = order["trade_state"] == "SUCCESS" ? "支付成功" : order["trade_state"] == "CLOSED" ? "订单已关闭" : "订单未支付";
                        return result(re, null, null);
                    case "closeorder":
                        if (order == null) return result(re, "ORDERNOTEXIST", "订单不存在");
                        if (order["trade_state"] == "SUCCESS") return result(re, "ORDERPAID", "订单已支付，不能发起关单");
                        order["trade_state"] = "CLOSED";
                        return result(re, null, null);
                    case "downloadbill":
                        return bill(req);
                    default:
                        return fail("接口不存在");
                }
            }
        }

        /// <summary>对账单：与微信一致，有账单时回文本（每个值前加 `），无账单时回 XML</summary>
        static string bill(Dictionary<string, string> req)
        {
            if (!req.ContainsKey("bill_date") || req["bill_date"].Length != 8) return fail("bill_date格式错误");
            string type = req.ContainsKey("bill_type") ? req["bill_type"] : "ALL";
            if (type == "REFUND") return fail("No Bill Exist"); // 本替身不做退款
            List<Dictionary<string, string>> paid = orders.Values
                .Where(o => o["trade_state"] == "SUCCESS" && o["time_end"].StartsWith(req["bill_date"])).OrderBy(o => o["time_end"]).ToList();
            if (paid.Count == 0) return fail("No Bill Exist");
            StringBuilder sb = new StringBuilder("交易时间,公众账号ID,商户号,微信订单号,商户订单号,交易类型,交易状态,货币种类,订单金额,商品名称\r\n");
            long total = 0;
            foreach (Dictionary<string, string> o in paid)
            {
                total += long.Parse(o["total_fee"]);
                DateTime t = DateTime.ParseExact(o["time_end"], "yyyyMMddHHmmss", null);
                sb.AppendFormat("`{0:yyyy-MM-dd HH:mm:ss},`{1},`{2},`{3},`{4},`{5},`SUCCESS,`CNY,`{6:0.00},`{7}\r\n",
                    t, req["appid"], req["mch_id"], o["transaction_id"], o["out_trade_no"], o["trade_type"], long.Parse(o["total_fee"]) / 100m, o["body"]);
            }
            sb.AppendFormat("总交易单数,订单总金额\r\n`{0},`{1:0.00}\r\n", paid.Count, total / 100m);
            return sb.ToString();
        }

        /// <summary>通信成功的签名回复；errCode 非空时业务结果为 FAIL</summary>
        static string result(Dictionary<string, string> re, string errCode, string errDes)
        {
            re["return_code"] = "SUCCESS";
            re["return_msg"] = "OK";
            re["nonce_str"] = Guid.NewGuid().ToString("N");
            re["result_code"] = errCode == null ? "SUCCESS" : "FAIL";
            if (errCode != null) { re["err_code"] = errCode; re["err_code_des"] = errDes; }
            re["sign"] = makeSign(re, strKey);
            return toXml(re);
        }

        /// <summary>通信失败（签名错、缺参数）：与微信一致，不签名</summary>
        static string fail(string msg)
        {
            return toXml(new Dictionary<string, string> { ["return_code"] = "FAIL", ["return_msg"] = msg });
        }

        static string toXml(Dictionary<string, string> data)
        {
            return "<xml>" + string.Concat(data.Select(kv => string.Format("<{0}><![CDATA[{1}]]></{0}>", kv.Key, kv.Value))) + "</xml>";
        }
    }
}
