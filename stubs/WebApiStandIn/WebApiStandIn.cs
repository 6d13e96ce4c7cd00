// Stand-in for the web servers pub's HttpRequestHelp talks to, which belong to other systems:
// - the file upload service named in DBConfig.xml <fileInfos> (HttpFileUploadRequest, any path, multipart);
// - WeChat's media upload API https://api.weixin.qq.com/cgi-bin/media/upload (HttpWXFileUploadRequest);
// - the encoded request service named by the config's first connectionStrings/appSettings add (Request, tbRequest);
// - the mobile API <sysRequestIp>api/Mobile/getMobileWebPOSTData (GetAjaxData, getVouchAjaxData, tbSaveAjaxData);
// - a plain XML endpoint (Post, content type text/xml);
// and, under /pay/, WeChat Pay's merchant API https://api.mch.weixin.qq.com/pay/ (WxPayStandIn.cs).
// Start in-process with WebApiStandIn.Start(prefix, strPayKey), or run WebApiStandIn.exe [prefix] [payKey].
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using pub;

namespace WebApiStandIn
{
    /// <summary>
    /// Answers each loopback request on a thread-pool thread, picks a handler by path and content
    /// type, and turns any exception into a 400 reply carrying its message. The media upload route
    /// never reads access_token, unlike WeChat, which rejects a call without a valid access_token.
    /// </summary>
    public static class WebApiStandIn
    {
        public const string strDefaultPrefix = "http://127.0.0.1:14350/";
        static readonly object lockStart = new object();
        static HttpListener listener;
        /// <summary>上传文件保存的文件夹</summary>
        public static string strUploadFolder;

        static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : strDefaultPrefix, args.Length > 1 ? args[1] : null);
            Console.WriteLine("WebApiStandIn on {0}, uploads in {1}; Enter stops it.", args.Length > 0 ? args[0] : strDefaultPrefix, strUploadFolder);
            Console.ReadLine();
            Stop();
        }

        /// <summary>启动（一个进程只启动一次）；prefix 须为 http://127.0.0.1:端口/，strPayKey 为微信支付商户密钥</summary>
        public static void Start(string prefix = strDefaultPrefix, string strPayKey = null)
        {
            lock (lockStart)
            {
                if (listener != null) return;
                if (!prefix.StartsWith("http://127.0.0.1:")) throw new ArgumentException("binds 127.0.0.1 only", "prefix");
                strUploadFolder = Path.Combine(Path.GetTempPath(), "WebApiStandIn-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(strUploadFolder);
                WxPayStandIn.strKey = strPayKey;
                for (int i = 0; ; i++)
                {
                    HttpListener l = new HttpListener();
                    l.Prefixes.Add(prefix);
                    try { l.Start(); listener = l; break; }
                    catch (Exception) when (i < 120) { l.Close(); Thread.Sleep(500); } // 端口被另一个测试运行占用：等待
                }
                new Thread(() => loop(listener)) { IsBackground = true }.Start();
            }
        }

        public static void Stop()
        {
            lock (lockStart)
            {
                if (listener == null) return;
                listener.Close();
                listener = null;
            }
        }

        static void loop(HttpListener l)
        {
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => handle(ctx));
            }
        }

        static void handle(HttpListenerContext ctx)
        {
            string reply;
            string strType = "application/json; charset=utf-8";
            try
            {
                byte[] body;
                using (MemoryStream ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
                string path = ctx.Request.Url.AbsolutePath;
                string strContentType = ctx.Request.ContentType ?? "";
                string text = Encoding.UTF8.GetString(body);
                if (path.StartsWith("/pay/"))
                {
                    strType = "text/plain; charset=utf-8";
                    reply = WxPayStandIn.answer(path.Substring(5), text);
                }
                else if (path == "/api/Mobile/getMobileWebPOSTData")
                    reply = SecurityEncrypt.StringDecode((string)JObject.Parse(text)["data"]);
                else if (strContentType.StartsWith("multipart/form-data"))
                    reply = path == "/cgi-bin/media/upload" ? wxMediaUpload(ctx.Request, body, strContentType) : fileUpload(body, strContentType);
                else if (strContentType.StartsWith("text/xml"))
                {
                    strType = "text/xml; charset=utf-8";
                    reply = text;
                }
                else
                {
                    string got = SecurityEncrypt.Decrypt(text);
                    if (got == null) throw new InvalidDataException("body is not SecurityEncrypt-encoded");
                    JObject re = new JObject { ["result"] = "ok", ["path"] = path, ["received"] = JToken.Parse(got) };
                    reply = SecurityEncrypt.Encode(re.ToString(Newtonsoft.Json.Formatting.None));
                }
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 400;
                reply = ex.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            ctx.Response.ContentType = strType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>文件上传：保存文件，返回文件名与大小；json 部分解码后原样带回。请求的 json 部分加密时回复也加密</summary>
        static string fileUpload(byte[] body, string strContentType)
        {
            JObject re = new JObject { ["result"] = "ok" };
            bool bEncode = true;
            foreach (Part part in parseMultipart(body, strContentType))
            {
                if (part.strFileName != null)
                {
                    re["strFileName"] = save(part);
                    re["intSize"] = part.content.Length;
                }
                else if (part.strName == "json")
                {
                    string value = Encoding.UTF8.GetString(part.content);
                    string decoded = SecurityEncrypt.Decrypt(value);
                    bEncode = decoded != null;
                    re["json"] = JToken.Parse(decoded ?? value);
                }
            }
            if (re["strFileName"] == null) throw new InvalidDataException("no file part");
            string json = re.ToString(Newtonsoft.Json.Formatting.None);
            return bEncode ? SecurityEncrypt.Encode(json) : json;
        }

        /// <summary>微信新增临时素材：保存 media 文件，返回 type、media_id、created_at</summary>
        static string wxMediaUpload(HttpListenerRequest request, byte[] body, string strContentType)
        {
            foreach (Part part in parseMultipart(body, strContentType))
            {
                if (part.strName != "media" || part.strFileName == null) continue;
                string strMediaId = Guid.NewGuid().ToString("N");
                File.WriteAllBytes(Path.Combine(strUploadFolder, strMediaId + "_" + Path.GetFileName(part.strFileName)), part.content);
                // A missing type query parameter gives "file" here, unlike WeChat, whose media
                // upload requires the type parameter.
                return new JObject
                {
                    ["type"] = request.QueryString["type"] ?? "file",
                    ["media_id"] = strMediaId,
                    ["created_at"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds
                }.ToString(Newtonsoft.Json.Formatting.None);
            }
            return "{\"errcode\":41005,\"errmsg\":\"media data missing\"}";
        }

        static string save(Part part)
        {
            string name = Path.GetFileName(part.strFileName);
            File.WriteAllBytes(Path.Combine(strUploadFolder, name), part.content);
            return name;
        }

        class Part { public string strName, strFileName; public byte[] content; }

        static List<Part> parseMultipart(byte[] body, string strContentType)
        {
            string boundary = "--" + strContentType.Substring(strContentType.IndexOf("boundary=") + 9).Trim('"');
            string s = Encoding.GetEncoding(28591).GetString(body); // 一字节一字符，下标即字节位置
            List<Part> parts = new List<Part>();
            int i = s.IndexOf(boundary);
            while (i >= 0 && string.CompareOrdinal(s, i + boundary.Length, "--", 0, 2) != 0)
            {
                int start = s.IndexOf("\r\n", i) + 2;
                int headerEnd = s.IndexOf("\r\n\r\n", start);
                int next = s.IndexOf("\r\n" + boundary, headerEnd);
                if (headerEnd < 0 || next < 0) throw new InvalidDataException("bad multipart body");
                string headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                Part part = new Part { content = new byte[next - headerEnd - 4] };
                Array.Copy(body, headerEnd + 4, part.content, 0, part.content.Length);
                Match m = Regex.Match(headers, "(?<![A-Za-z])name=\"([^\"]*)\"");
                if (m.Success) part.strName = m.Groups[1].Value;
                m = Regex.Match(headers, "filename=\"([^\"]*)\"");
                if (m.Success) part.strFileName = m.Groups[1].Value;
                parts.Add(part);
                i = next + 2;
            }
            return parts;
        }
    }
}
