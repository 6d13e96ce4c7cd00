/*
 * Builds, signs and sends WeChat Pay merchant API requests (unified order, order query, close
 * order, bill download) and turns their XML replies into Map results. The constructor reads the
 * signing key, API root and an optional starting data map from config. Each API method refills the
 * shared data field, adds appid, mch_id and a nonce, sets sign from MakeSign, serializes data with
 * ToXml and posts it through HttpRequestHelp.Request. FromXml then replaces the contents of data
 * with the reply fields and checks their signature by running MakeSign over that same field, so
 * data holds the request before sending and the response afterwards. Most failures come back as
 * maps from setLog.writeMapError, though ToXml, CheckSign and XML parsing can throw.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace pub.Pay
{
    public class WxPayCommon
    {
        /// <summary>
        /// Secret appended as "&amp;key=..." to every string that MakeSign hashes.
        /// </summary>
        private string strKey_ = null;
        private Map config = null;
        /// <summary>
        /// Working field set shared by ToXml, ToUrl, MakeSign and CheckSign: it holds the outgoing
        /// request, and after FromXml it holds the parsed reply.
        /// </summary>
        private Map data = null;
        private string strApiRoot_ = null; //API根地址，config的apiRoot，默认微信支付

        public WxPayCommon(Map config)
        {
            this.config = config;
            this.strKey_ = config.get("key");
            // Falls back to an empty map when config has no "data", so AddOrder() without
            // arguments then fails its out_trade_no check instead of throwing.
            this.data = config.getWithClearKey("data") ?? new Map();
            this.strApiRoot_ = config.get("apiRoot") ?? "https://api.mch.weixin.qq.com/";

        }
        public string ToXml()
        {
            // An empty field set throws here, not with an error map.
            if (data.Count == 0) throw new Exception("WxPayData数据为空!");
            StringBuilder xml = new StringBuilder("<xml>");
            IEnumerator<string> keys = data.getKeys();
            while (keys.MoveNext())
            {
                string k = keys.Current;
                dynamic v = data.get(k);
                xml.Append("<").Append(k).Append(">");
                if (v == null) throw new Exception("WxPayData内部含有值为null的字段!");
                // Numbers are written bare and strings are wrapped in CDATA; a value of any other
                // type gets an empty element.
                if (v.GetType() == typeof(int) || v.GetType() == typeof(long) || v.GetType() == typeof(double) || v.GetType() == typeof(decimal))
                {
                    xml.Append(v);
                }
                else if (v.GetType() == typeof(string))
                    xml.Append("<![CDATA[").Append(v).Append("]]>");
                xml.Append("</").Append(k).Append(">");


            }

            xml.Append("</xml>");
            return xml.ToString();
        }

        public Map FromXml(string xml)
        {
            // Returns an error map for an empty reply, without touching data.
            if (String.IsNullOrEmpty(xml)) return setLog.writeMapError("将空的xml串转换为WxPayData不合法!");
            // A JSON reply is returned as it is, with no signature check and with data left
            // unchanged.
            if (xml.StartsWith("{")) return valueControler.ObjectToMap(xml); //通信失败时Request回json错误
            data.Clear();
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver set, the parser does not fetch external resources that the reply
            // refers to.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xml);
            // The reply's first child node is taken as the root, and each of its child nodes
            // becomes one key holding its inner text.
            XmlNode xmlNode = xmlDoc.FirstChild;//获取到根节点<xml>
            XmlNodeList nodes = xmlNode.ChildNodes;
            foreach (XmlNode xn in nodes)
            {
                XmlElement xe = (XmlElement)xn;
                data.put(xe.Name, xe.InnerText);//获取xml的键值对到WxPayData内部的数据中
            }
            // A reply whose return_code is not SUCCESS becomes an error map that carries the
            // parsed fields as JSON, and its signature is not checked.
            if (data.get("return_code") != "SUCCESS") return setLog.writeMapError("系统出错", valueControler.GetJsonString(data));

            //校验签名
            if (!CheckSign()) return setLog.writeMapError("标签验证失败");

            // On success the returned map is the data field itself, so callers that keep it and
            // later change data affect the same object.
            return data;
        }

        /**
        * @生成签名，详见签名生成算法
        * @return 签名, sign字段不参加签名
        */
        public string ToUrl()
        {
            StringBuilder buff = new StringBuilder();
            IEnumerator<string> keys = data.getKeys();
            while (keys.MoveNext())
            {
                string k = keys.Current;
                dynamic v = data.get(k);
                if (v == null) throw new Exception("WxPayData内部含有值为null的字段!");
                // Skips the sign field and any value whose text is empty. For {appid=A, body=B,
                // sign=S, attach=""} this gives "appid=A&body=B", with pairs in the order getKeys
                // yields them.
                if (k != "sign" && v.ToString() != "")
                {
                    buff.Append(k).Append("=").Append(v).Append("&");
                }
            }
            return buff.ToString().TrimEnd('&');
        }

        /// <summary>
        /// For the ToUrl example, this hashes "appid=A&amp;body=B&amp;key=&lt;key&gt;" as UTF-8
        /// with MD5.
        /// </summary>
        public string MakeSign()
        {
            //转url格式
            string str = ToUrl();
            //在string后加入API KEY
            str = string.Format("{0}&key={1}", str, strKey_);
            MD5 md5 = MD5.Create();
            //UTF8编码
            byte[] bs = md5.ComputeHash(Encoding.UTF8.GetBytes(str));
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bs)
            {
                sb.Append(b.ToString("x2"));
            }
            // Each of the 16 hash bytes becomes two lowercase hex digits, and the 32 digits are
            // then upper-cased.
            return sb.ToString().ToUpper();
        }

        /// <summary>
        /// 检测签名是否合法
        /// </summary>
        /// <returns></returns>
        public bool CheckSign()
        {
            // A missing or empty sign throws instead of returning false, so FromXml's false branch
            // only handles a mismatch.
            if (!data.containKey("sign"))
            {
                throw new Exception("WxPayData签名存在但不合法!");
            }

            if (data.get("sign") == null || data.get("sign").ToString() == "")
            {
                throw new Exception("WxPayData签名存在但不合法!");

            }

            //获取接收到的签名
            string return_sign = data.get("sign");

            //在本地计算新的签名
            string cal_sign = MakeSign();

            // Compares with case-sensitive ordinal equality, so a reply signature in lowercase hex
            // does not match.
            if (cal_sign == return_sign)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// When dt is given, its entries are copied into a fresh map. Otherwise the data taken from
        /// config in the constructor is used.
        /// </summary>
        public Map AddOrder(Map dt = null)
        {
            string url = strApiRoot_ + "pay/unifiedorder"; //微信统一下单API路径
            if (dt != null)
            {
                data = new Map();
                data.putAll(dt);
            }
            if (!data.containKey("out_trade_no"))
                return setLog.writeMapError("缺少统一支付接口必填参数out_trade_no！");
            //要求商品的描述信息必填
            else if (!data.containKey("body"))
                return setLog.writeMapError("缺少统一支付接口必填参数body！");
            //要求订单总金额
            else if (!data.containKey("total_fee"))
                return setLog.writeMapError("缺少统一支付接口必填参数total_fee！");
            //要求填写交易类型
            else if (!data.containKey("trade_type"))
                return setLog.writeMapError("缺少统一支付接口必填参数trade_type！");
            // JSAPI needs openid and NATIVE needs product_id. Other trade types only need the four
            // fields checked above.
            if (data.get("trade_type").ToString() == "JSAPI" && !data.containKey("openid"))
                return setLog.writeMapError("统一支付接口中，缺少必填参数openid！trade_type为JSAPI时，openid为必填参数！");
            if (data.get("trade_type").ToString() == "NATIVE" && !data.containKey("product_id"))
                return setLog.writeMapError("统一支付接口中，缺少必填参数product_id！trade_type为JSAPI时，product_id为必填参数！");

            // appid and mch_id always come from config, overwriting any that the caller passed in
            // dt.
            data.put("appid", config.get("appid"));
            data.put("mch_id", config.get("mchid"));   //商户号
            if (!data.containKey("spbill_create_ip")) data.put("spbill_create_ip", config.get("ip"));                 //终端ip
            // Guid digits without dashes give a 32-character hex nonce, so each request produces a
            // different signature.
            data.put("nonce_str", Guid.NewGuid().ToString().Replace("-", ""));    //随机字符串

            // sign is set last, so it covers every field above, and ToUrl leaves out any older
            // sign value.
            data.put("sign", MakeSign());

            string xml = ToXml();



            string response = HttpRequestHelp.Request(url, xml, false, "POST", "application/x-www-form-urlencoded");//调用HTTP通信接口以提交数据到API

            // FromXml overwrites data with the reply, so map and data are the same object on
            // success.
            Map map = FromXml(response);
            if (map.containKey("errMsg")) return map;
            // The reply must have return_msg "OK" and result_code "SUCCESS", on top of the
            // return_code check done in FromXml.
            if (map.get("return_msg") != "OK" || map.get("result_code") != "SUCCESS")
                return setLog.writeMapError("二维码获取失败", valueControler.GetJsonString(map));

            // For any trade type other than NATIVE, a signed JSON payload built from the reply's
            // appid and prepay_id is stored under paySign.
            if (map.get("trade_type") != "NATIVE")
            {
                map.put("paySign", GetJsApiParameters(map.get("appid"), map.get("prepay_id"), config.get("key").ToString()));

            }

            return map;
        }
        /// <summary>
        /// 微信查询订单
        /// </summary>
        /// <param name="out_trade_no">商户订单号</param>
        /// <param name="trade_no">微信订单号</param>
        /// <returns></returns>
        public Map QueryOrder(string out_trade_no = null, string trade_no = null)
        {
            // At least one identifier is needed. When both are given, both are sent.
            if (out_trade_no == null && trade_no == null)
                return setLog.writeMapError("参数不能同时为空");

            string url = strApiRoot_ + "pay/orderquery"; //微信统一查询API的路径
            data = new Map();
            data.put("appid", config.get("appid"));
            data.put("mch_id", config.get("mchid"));   //商户号    
            if (!String.IsNullOrEmpty(trade_no)) data.put("transaction_id", trade_no);
            if (!String.IsNullOrEmpty(out_trade_no)) data.put("out_trade_no", out_trade_no);


            data.put("nonce_str", Guid.NewGuid().ToString().Replace("-", ""));
            data.put("sign", MakeSign());

            {

                // data is replaced by the parsed reply, or by the error map that FromXml returns.
                data = RequestToMap(url);
                if (data.get("return_msg") == "OK")
                {
                    if (data.get("result_code") == "SUCCESS" && data.get("return_code") == "SUCCESS")
                    {
                        string ch_status = data.get("trade_state");

                        // Only trade_state SUCCESS counts as paid. Any other state yields an error
                        // whose message includes trade_state_desc.
                        if (ch_status == "SUCCESS")
                        {
                            Map rst = setLog.writeMapSuccess("交易已付款");
                            rst.put("data", data);
                            rst.put("bPay", true);
                            rst.put("out_trade_no", out_trade_no);
                            return rst;
                        }
                        else
                        {
                            return setLog.writeMapError(string.Format("交易{0}", data.get("trade_state_desc")), valueControler.GetJsonString(data));
                        }


                    }



                    return setLog.writeMapError("交易查询失败", valueControler.GetJsonString(data));
                }
                else
                {
                    return setLog.writeMapError("交易查询失败", valueControler.GetJsonString(data));
                }
            }




        }
        /// <summary>
        /// 微信支付关闭订单
        /// </summary>
        /// <param name="out_trade_no">商户订单号</param>
        /// <returns></returns>
        public Map tbClosePayOrder(string out_trade_no)
        {

            if (string.IsNullOrEmpty(out_trade_no))
                return setLog.writeMapError(string.Format("{0}商户订单号不合法", out_trade_no));


            string url = strApiRoot_ + "pay/closeorder"; //微信关闭订单的API路径
            data = new Map();
            data.put("appid", config.get("appid"));
            data.put("mch_id", config.get("mchid"));
            data.put("nonce_str", Guid.NewGuid().ToString().Replace("-", ""));
            data.put("out_trade_no", out_trade_no);
            data.put("sign", MakeSign());

            {
                data = RequestToMap(url);
                // A close counts as successful only when return_msg, result_code and return_code
                // all match.
                if (data.get("return_msg") == "OK" && data.get("result_code") == "SUCCESS" && data.get("return_code") == "SUCCESS")
                {
                    Map rst = setLog.writeMapSuccess("交易已付关闭");
                    rst.put("data", data);
                    rst.put("bClose", true);
                    rst.put("out_trade_no", out_trade_no);
                    return rst;

                }
                else
                {
                    return setLog.writeMapError("交易查询失败", valueControler.GetJsonString(data));
                }
            }




        }


        public Map DownloadBill(object bill_date, string bill_type = "ALL")
        {

            string url = strApiRoot_ + "pay/downloadbill";//微信下载对账单API路径
            string cur_bill_date = null;
            // A string date has its dashes removed, so "yyyy-MM-dd" becomes "yyyyMMdd". Any other
            // value goes through Convert.ToDateTime and is formatted the same way.
            if (bill_date.GetType() == typeof(string))
            {
                cur_bill_date = Convert.ToString(bill_date).Replace("-", "");
            }
            else
            {
                cur_bill_date = Convert.ToDateTime(bill_date).ToString("yyyyMMdd");
            }


            data = new Map();
            data.put("appid", config.get("appid"));
            data.put("mch_id", config.get("mchid"));
            data.put("nonce_str", Guid.NewGuid().ToString().Replace("-", ""));
            data.put("bill_date", cur_bill_date);
            data.put("bill_type", bill_type);
            data.put("sign", MakeSign());
            string xml = ToXml();





            //调用HTTP通信接口提交数据
            string response = HttpRequestHelp.Request(url, xml, false, "POST", "application/x-www-form-urlencoded");

            // A successful download is raw bill text, so a reply that starts like XML or JSON is
            // treated as a failure and returned inside the error map.
            if (response.StartsWith("<xml>") || response.StartsWith("{")) return setLog.writeMapError("对账单下载失败", response); //无账单等出错时回xml，通信失败时回json

            // The bill text itself is passed as the success message.
            return setLog.writeMapSuccess(response);


        }

        /// <summary>
        /// Sends the current data as XML and parses the reply through FromXml, including its
        /// signature check.
        /// </summary>
        Map RequestToMap(string url)
        {
            string xml = ToXml();

            string response = HttpRequestHelp.Request(url, xml, false, "POST", "application/x-www-form-urlencoded");//调用HTTP通信接口以提交数据到API
            return FromXml(response);
        }
        string GetJsApiParameters(string appid, string prepay_id, string key)
        {
            Map jpara = new Map();
            // Whole seconds since the Unix epoch in UTC; 90 seconds past the epoch gives "90".
            string timeStamp = Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
            jpara.put("appId", appid);
            jpara.put("timeStamp", timeStamp);

            jpara.put("nonceStr", Guid.NewGuid().ToString("N"));
            jpara.put("package", "prepay_id=" + prepay_id);
            jpara.put("signType", "MD5");
            IEnumerator<string> keylist = jpara.getKeys();
            StringBuilder sbsign = new StringBuilder();
            while (keylist.MoveNext())
            {
                string name = keylist.Current;
                string val = jpara.get(name);
                sbsign.Append(name).Append("=").Append(val).Append("&");
            }
            // Every field is signed, including signType, in the order getKeys yields them, and the
            // key is appended last.
            sbsign.Append("key=").Append(key);



            MD5 md5 = MD5.Create();
            //UTF8编码
            byte[] bs = md5.ComputeHash(Encoding.UTF8.GetBytes(sbsign.ToString()));
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bs)
            {
                sb.Append(b.ToString("x2"));
            }
            string sign = sb.ToString().ToUpper();

            jpara.put("paySign", sign);


            // Returns the five signed fields plus paySign as one JSON string.
            return valueControler.GetJsonString(jpara);
        }
    }
}
