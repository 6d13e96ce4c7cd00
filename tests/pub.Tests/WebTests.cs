/*
 * Tests HttpRequestHelp, WxPayCommon and ftpFileController over real network calls. The
 * constructors of WebTests and WxPayTests start the local Web API server at strRoot with
 * strPayKey; xUnit creates a new class instance for each test, so this runs before every test
 * method. FtpTests instead launches a pyftpdlib process on a free loopback port and stops it at
 * the end. Replies come back as a Map checked through keys such as result and errMsg, or as a JSON
 * string parsed with JObject. tempFile is shared by WebTests and FtpTests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using pub;
using pub.Pay;
using Xunit;
using StandIn = WebApiStandIn.WebApiStandIn;

namespace pub.Tests
{
    /// <summary>HttpRequestHelp against the Web API stand-in on 127.0.0.1:14350</summary>
    public class WebTests
    {
        /// <summary>
        /// The merchant key that both WxPayCommon and the local pay server sign with. The md5
        /// checks recompute signs from it.
        /// </summary>
        internal const string strPayKey = "pubTestMerchantKey0123456789abcd";
        internal const string strRoot = "http://127.0.0.1:14350/";

        public WebTests() { StandIn.Start(strRoot, strPayKey); }

        /// <summary>
        /// Writes text to a file with the given name inside a fresh folder under the temp path.
        /// Names with spaces or non-ASCII characters can be used, and repeating a name never
        /// collides.
        /// </summary>
        internal static string tempFile(string name, string text)
        {
            string dir = Path.Combine(Path.GetTempPath(), "webtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), text);
            return Path.Combine(dir, name);
        }

        [Fact]
        public void HttpFileUploadRequest_url_id_default_json()
        {
            // The name has a space and Chinese characters, to check that the multipart file name
            // round-trips.
            string f = tempFile("h1 上传.txt", "hello 上传");
            Map json = new Map(); json.put("strMethod", "saveFile");
            // The reply echoes the stored file name, the size in bytes and the json part.
            Map re = HttpRequestHelp.HttpFileUploadRequest(strRoot + "upload", f, json);
            Assert.Equal("ok", re.get("result"));
            Assert.Equal("h1 上传.txt", re.get("strFileName"));
            // The size is compared with the UTF-8 byte length, not the character count. It arrives
            // as a long from JSON, hence the double cast.
            Assert.Equal(File.ReadAllBytes(f).Length, (int)(long)re.get("intSize"));
            Assert.Equal("saveFile", (string)re.get("json")["strMethod"]);
            Assert.Equal("hello 上传", File.ReadAllText(Path.Combine(StandIn.strUploadFolder, "h1 上传.txt")));
            // fileInfos id from DBConfig.xml, twice (the id stays in the cached config), and the default entry
            Assert.Equal("ok", HttpRequestHelp.HttpFileUploadRequest("upload", f, json).get("result"));
            Assert.Equal("ok", HttpRequestHelp.HttpFileUploadRequest("upload", f, json).get("result"));
            // The single-argument form uses the default upload entry.
            Assert.Equal("h1 上传.txt", HttpRequestHelp.HttpFileUploadRequest(f).get("strFileName"));
            // not encoded: json part and reply in plain text
            Assert.Equal("saveFile", (string)HttpRequestHelp.HttpFileUploadRequest(strRoot + "upload", f, json, false).get("json")["strMethod"]);
            // An id that is neither a URL nor a configured entry gives this error.
            Assert.Equal("请求失败，请求地址非正确地址", HttpRequestHelp.HttpFileUploadRequest("noSuchId", f).get("errMsg"));
            // An empty local path is refused before any request is made.
            Assert.Equal("关键字:本地文件路径不能为空", HttpRequestHelp.HttpFileUploadRequest(strRoot + "upload", "").get("errMsg"));
        }

        [Fact]
        public void HttpWXFileUploadRequest()
        {
            string f = tempFile("h2.jpg", "jpeg bytes");
            // The WeChat media upload URL form. The reply holds type and media_id, and the server
            // stores the file as media_id_filename.
            Map re = HttpRequestHelp.HttpWXFileUploadRequest(strRoot + "cgi-bin/media/upload?access_token=T&type=image", f);
            Assert.Equal("image", re.get("type"));
            string strMediaId = re.get("media_id");
            Assert.Equal("jpeg bytes", File.ReadAllText(Path.Combine(StandIn.strUploadFolder, strMediaId + "_h2.jpg")));
            // A null path gives the same refusal as an empty one.
            Assert.Equal("关键字:本地文件路径不能为空", HttpRequestHelp.HttpWXFileUploadRequest(strRoot, null).get("errMsg"));
        }

        [Fact]
        public void tbRequest_encoded_post_to_configured_target()
        {
            // tbRequest posts to the configured target. The server answers with the path it
            // received and the decoded body.
            Map param = new Map(); param.put("id", 7);
            JObject re = JObject.Parse(HttpRequestHelp.tbRequest("getList", param));
            Assert.Equal("/api/Request", (string)re["path"]);
            Assert.Equal("getList", (string)re["received"]["strMethod"]);
            Assert.Equal(7, (int)re["received"]["param"]["id"]);
            // The five-argument form adds namespace and class. The asserts show param nested one
            // level deeper, under param.param.
            re = JObject.Parse(HttpRequestHelp.tbRequest("ns", "cls", "getOne", param, true));
            Assert.Equal("cls", (string)re["received"]["className"]);
            Assert.Equal(7, (int)re["received"]["param"]["param"]["id"]);
            // A null method name is answered locally with an error string, not an exception.
            Assert.Contains("方法名不存在", HttpRequestHelp.tbRequest(null));
            // Posting "{}" to the request path gives an error string back.
            Assert.Contains("内部错误", HttpRequestHelp.Request("http://127.0.0.1:14350/api/Request", "{}", false));
        }

        [Fact]
        public void GetAjaxData_getVouchAjaxData_tbSaveAjaxData()
        {
            Map par = new Map(); par.put("a", "1");
            // The reply carries par's keys together with the configured token under key and the
            // mac under strSysMac.
            JObject re = JObject.Parse(HttpRequestHelp.GetAjaxData(par, "mac1"));
            Assert.Equal("pubTestToken", (string)re["key"]);
            Assert.Equal("mac1", (string)re["strSysMac"]);
            Assert.Equal("1", (string)re["a"]);
            // The method name ends up under param.strMethod.
            re = JObject.Parse(HttpRequestHelp.getVouchAjaxData("getVouch", new Map()));
            Assert.Equal("00000000-0000-0000-0000-000000000000", (string)re["uid"]);
            Assert.Equal("getVouch", (string)re["param"]["strMethod"]);
            DataTable dt = new DataTable(); dt.Columns.Add("name"); dt.Rows.Add("x");
            // The DataTable is serialized as a row array under dt, next to tblName.
            re = JObject.Parse(HttpRequestHelp.tbSaveAjaxData("tblA", dt));
            Assert.Equal("tblA", (string)re["tblName"]);
            Assert.Equal("x", (string)re["dt"][0]["name"]);
            // An empty table name is refused.
            Assert.Contains("保存路径不正确", HttpRequestHelp.tbSaveAjaxData("", dt));
            // An empty parameter Map is refused.
            Assert.Contains("参数不能为空", HttpRequestHelp.GetAjaxData(new Map()));
        }

        [Fact]
        public void Post_xml_with_and_without_cert()
        {
            string xml = "<xml><a><![CDATA[中]]></a></xml>";
            // The xml path echoes the request body. The number is passed through as Post's last
            // argument.
            Assert.Equal(xml, new HttpRequestHelp().Post(xml, strRoot + "xml", false, 10));
            // client certificate from AppSettings sslcert_path, opened with sslcert_password
            Assert.Equal(xml, new HttpRequestHelp().Post(xml, strRoot + "xml", true, 10));
        }
    }

    /// <summary>WxPayCommon against the WeChat Pay stand-in</summary>
    public class WxPayTests
    {
        public WxPayTests() { StandIn.Start(WebTests.strRoot, WebTests.strPayKey); }

        /// <summary>
        /// Pay settings pointing at the local server. The key can be overridden to test refused
        /// signs.
        /// </summary>
        static Map config(string key = WebTests.strPayKey)
        {
            Map c = new Map();
            c.put("key", key); c.put("appid", "wx00000000test"); c.put("mchid", "1900000109");
            c.put("ip", "127.0.0.1"); c.put("apiRoot", WebTests.strRoot);
            return c;
        }

        /// <summary>
        /// A valid unified order for strType with a unique out_trade_no: T plus 20 hex characters.
        /// JSAPI adds openid and NATIVE adds product_id, the fields that AddOrder requires for
        /// those types.
        /// </summary>
        static Map order(string strType = "JSAPI", string no = null)
        {
            Map d = new Map();
            d.put("out_trade_no", no ?? "T" + Guid.NewGuid().ToString("N").Substring(0, 20)); d.put("body", "测试商品");
            d.put("total_fee", 101); d.put("trade_type", strType); d.put("notify_url", "http://127.0.0.1/notify");
            if (strType == "JSAPI") d.put("openid", "oUpF8uMuAJO_M2pxb1Q9zNjWeS6o");
            if (strType == "NATIVE") d.put("product_id", "p1");
            return d;
        }

        /// <summary>
        /// Uppercase hex MD5 of the UTF-8 bytes, the form MakeSign returns.
        /// </summary>
        static string md5(string s)
        {
            using (MD5 m = MD5.Create()) return string.Concat(m.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("X2")));
        }

        [Fact]
        public void ToXml_MakeSign_FromXml_checks_sign()
        {
            // attach is empty on purpose: the expected sign string leaves it out, while ToXml
            // still writes it.
            Map d = new Map(); d.put("return_code", "SUCCESS"); d.put("total_fee", 1); d.put("attach", "");
            Map c = config(); c.put("data", d);
            WxPayCommon w = new WxPayCommon(c);
            // Fields are joined in key order as k=v with &, then the merchant key is appended:
            // return_code=SUCCESS&total_fee=1&key=....
            Assert.Equal(md5("return_code=SUCCESS&total_fee=1&key=" + WebTests.strPayKey), w.MakeSign());
            d.put("sign", w.MakeSign());
            string xml = w.ToXml();
            // Tags are in key order. Strings are wrapped in CDATA, and the number is written bare.
            Assert.Equal("<xml><attach><![CDATA[]]></attach><return_code><![CDATA[SUCCESS]]></return_code><sign><![CDATA[" + d.get("sign") + "]]></sign><total_fee>1</total_fee></xml>", xml);
            // FromXml checks the sign with the config key and returns the fields as a Map.
            Assert.Equal("1", new WxPayCommon(config()).FromXml(xml).get("total_fee"));
            // Changing a signed value makes the sign check fail.
            Assert.Equal("标签验证失败", new WxPayCommon(config()).FromXml(xml.Replace("<total_fee>1<", "<total_fee>2<")).get("errMsg"));
            // A FAIL return_code yields the system error message.
            Assert.Equal("系统出错", new WxPayCommon(config()).FromXml(xml.Replace("SUCCESS", "FAIL")).get("errMsg"));
        }

        [Fact]
        public void AddOrder_required_fields()
        {
            // Each case removes one field from a JSAPI order and expects this exact message.
            var cases = new[] {
                new[] { "out_trade_no", "缺少统一支付接口必填参数out_trade_no！" }, new[] { "body", "缺少统一支付接口必填参数body！" },
                new[] { "total_fee", "缺少统一支付接口必填参数total_fee！" }, new[] { "trade_type", "缺少统一支付接口必填参数trade_type！" },
                new[] { "openid", "统一支付接口中，缺少必填参数openid！trade_type为JSAPI时，openid为必填参数！" } };
            foreach (var k in cases)
            {
                Map d = order(); d.reMoveKey(k[0]);
                Assert.Equal(k[1], new WxPayCommon(config()).AddOrder(d).get("errMsg"));
            }
            // A NATIVE order without product_id. StartsWith is used because the message continues
            // past this prefix.
            Map n = order("NATIVE"); n.reMoveKey("product_id");
            Assert.StartsWith("统一支付接口中，缺少必填参数product_id！", (string)new WxPayCommon(config()).AddOrder(n).get("errMsg"));
        }

        [Fact]
        public void AddOrder_JSAPI_paySign_and_NATIVE()
        {
            // A JSAPI order returns prepay_id plus paySign, a JSON string of the parameters for
            // the client payment call.
            Map re = new WxPayCommon(config()).AddOrder(order());
            Assert.Equal("SUCCESS", re.get("result_code"));
            string strPrepayId = re.get("prepay_id");
            Assert.StartsWith("wx", strPrepayId);
            JObject js = JObject.Parse(re.get("paySign"));
            Assert.Equal("prepay_id=" + strPrepayId, (string)js["package"]);
            // paySign is MD5 over appId, nonceStr, package, signType and timeStamp, in that key
            // order, with the key appended.
            Assert.Equal(md5(string.Format("appId=wx00000000test&nonceStr={0}&package=prepay_id={1}&signType=MD5&timeStamp={2}&key={3}",
                js["nonceStr"], strPrepayId, js["timeStamp"], WebTests.strPayKey)), (string)js["paySign"]);
            // A NATIVE order returns a code_url and no paySign.
            re = new WxPayCommon(config()).AddOrder(order("NATIVE"));
            Assert.StartsWith("weixin://wxpay/bizpayurl", (string)re.get("code_url"));
            Assert.False(re.containKey("paySign"));
            // order data as requests arrive (JSON): total_fee is a long
            Map json = valueControler.ObjectToMap(valueControler.GetJsonString(order("NATIVE")));
            Assert.IsType<long>(json.get("total_fee"));
            Assert.Equal("SUCCESS", new WxPayCommon(config()).AddOrder(json).get("result_code"));
        }

        [Fact]
        public void QueryOrder_unpaid_then_paid_close_and_bill()
        {
            Map d = order();
            string no = d.get("out_trade_no");
            Assert.Equal("SUCCESS", new WxPayCommon(config()).AddOrder(d).get("result_code"));
            WxPayCommon w = new WxPayCommon(config());
            // A new, unpaid order is reported as an err with the unpaid message.
            Map re = w.QueryOrder(no);
            Assert.Equal("err", re.get("result"));
            Assert.Equal("交易订单未支付", re.get("errMsg"));
            // Marks the order as paid on the local pay server.
            Assert.True(WebApiStandIn.WxPayStandIn.markPaid(no));
            re = w.QueryOrder(no);
            Assert.True((bool)re.get("bPay"));
            Assert.Equal("SUCCESS", re.get("data").get("trade_state"));
            // With neither order number given, the query is refused.
            Assert.Equal("参数不能同时为空", w.QueryOrder().get("errMsg"));
            // a wrong merchant key: the pay service refuses the sign
            Assert.Equal("err", new WxPayCommon(config("wrongKey")).QueryOrder(no).get("result"));
            // paid orders cannot be closed, unpaid ones can
            Assert.Equal("交易查询失败", w.tbClosePayOrder(no).get("errMsg"));
            Map d2 = order();
            string no2 = d2.get("out_trade_no");
            new WxPayCommon(config()).AddOrder(d2);
            // no2 was never paid, so it can be closed.
            Assert.True((bool)w.tbClosePayOrder(no2).get("bClose"));
            Assert.Equal("交易订单已关闭", w.QueryOrder(no2).get("errMsg"));
            // An empty order number is rejected by the pay server as invalid.
            Assert.Contains("商户订单号不合法", (string)w.tbClosePayOrder("").get("errMsg"));
            // the day's bill lists the paid order
            string bill = w.DownloadBill(DateTime.Now).get("msg");
            // Bill fields are prefixed with a backtick, so the paid order appears as `no followed
            // by a comma.
            Assert.Contains("`" + no + ",", bill);
            Assert.DoesNotContain(no2, bill);
        }

        [Fact]
        public void pay_service_unreachable_is_an_error()
        {
            // Nothing listens on port 1. AddOrder reports an errMsg with the internal-error
            // prefix, and DownloadBill reports err.
            Map c = config(); c.put("apiRoot", "http://127.0.0.1:1/");
            Assert.StartsWith("内部错误", (string)new WxPayCommon(c).AddOrder(order()).get("errMsg"));
            Assert.Equal("err", new WxPayCommon(c).DownloadBill(DateTime.Now).get("result"));
        }
    }

    /// <summary>ftpFileController against Debian's python3-pyftpdlib</summary>
    public class FtpTests
    {
        [Fact]
        public void upload_list_rename_download_delete_mkdir()
        {
            string root = Path.Combine(Path.GetTempPath(), "ftproot-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // Binding port 0 lets the system pick a free port. The listener is stopped at once so
            // that the FTP server can take that port.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start(); int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            // Uses /usr/bin/python3 when it exists and otherwise whatever python3 is on the path.
            // The -w flag allows writes, -d sets the root folder, and -u and -P set the login.
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3",
                // passive data connections only (PORT/EPRT refused), as through a firewall or address translation
                $"-c \"from pyftpdlib import handlers, __main__ as m; [handlers.FTPHandler.proto_cmds.pop(c) for c in ('PORT', 'EPRT')]; m.main()\" -i 127.0.0.1 -p {port} -w -d \"{root}\" -u pub -P pubpass") { UseShellExecute = false, RedirectStandardError = true });
            // Draining stderr asynchronously keeps the child process from blocking on a full pipe.
            p.ErrorDataReceived += (s, e) => { };
            p.BeginErrorReadLine();
            try
            {
                // Waits until the port accepts a connection: up to 100 retries 100 ms apart, about
                // 10 seconds. On the next failure the filter is false, so the exception ends the
                // test.
                for (int i = 0; ; i++)
                {
                    try { new System.Net.Sockets.TcpClient("127.0.0.1", port).Close(); break; }
                    catch (Exception) when (i < 100) { System.Threading.Thread.Sleep(100); }
                }
                // Host:port, user and password, matching the server's command line.
                ftpFileController ftp = new ftpFileController("127.0.0.1:" + port, "pub", "pubpass");
                Map cb = null;
                // The callback receives the upload's result Map. Assert.Same below shows it is the
                // same instance that ftpUploadFile returns.
                ftp.ftpUploadEventCallBack += m => cb = m;
                Assert.Equal("ok", ftp.CreateDirectory("docs/2024").get("result"));
                Assert.True(Directory.Exists(Path.Combine(root, "docs", "2024")));
                // A multi-level path is created in a single call.
                Assert.Equal("ok", ftp.CreateDirectory("docs/2025/a").get("result"));
                Assert.True(Directory.Exists(Path.Combine(root, "docs", "2025", "a")));

                string f = WebTests.tempFile("f1.txt", "ftp 内容");
                Map re = ftp.ftpUploadFile(f, "docs/2024");
                Assert.Equal("ok", re.get("result"));
                Assert.Same(re, cb);
                Assert.Equal("ftp 内容", File.ReadAllText(Path.Combine(root, "docs", "2024", "f1.txt")));

                // The listing returns lines that end with a space and the file name.
                List<string> lst = ftp.ftpFindServerFile("docs/2024", null).get("data");
                Assert.Contains(lst, s => s.EndsWith(" f1.txt"));

                // Arguments are the old name, the new name and the remote folder.
                Assert.Equal("ok", ftp.ftpReFileName("f1.txt", "f2.txt", "docs/2024").get("result"));
                Assert.True(File.Exists(Path.Combine(root, "docs", "2024", "f2.txt")));

                // A local folder path with a trailing slash, to which the file name is appended.
                string local = Path.GetDirectoryName(f) + "/";
                Assert.Equal("ok", ftp.ftpDownLoadFile(local, "docs/2024", "f2.txt").get("result"));
                Assert.Equal("ftp 内容", File.ReadAllText(local + "f2.txt"));

                // The delete result is keyed by file name, with the outcome message as the value.
                Assert.Equal("删除成功", ftp.ftpDeleteFile("docs/2024", "f2.txt").get("f2.txt"));
                Assert.False(File.Exists(Path.Combine(root, "docs", "2024", "f2.txt")));

                // cb is reset so that the next check can show that a failed upload never fires the
                // callback.
                cb = null;
                re = ftp.ftpUploadFile(f + ".missing");
                Assert.Equal("文件不存在", re.get("errMsg"));
                Assert.Equal("failed", re.get("result"));
                Assert.Null(cb);
            }
            finally { p.Kill(); p.WaitForExit(); }
        }
    }
}
