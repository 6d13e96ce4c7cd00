/*
 * Sends HTTP requests to backend endpoints and returns the replies as strings or Map objects.
 * Chains of overloads lead to a few workers: HttpFileUploadRequest and HttpWXFileUploadRequest
 * stream a local file as multipart/form-data, Request posts a body that may be encoded with
 * SecurityEncrypt and decodes the reply, and Post sends XML with an optional client certificate.
 * tbRequest and the getVouchAjaxData, GetAjaxData and tbSaveAjaxData methods build a Map,
 * serialize it with valueControler.GetJsonString and pass it to Request. Endpoint addresses come
 * from app settings, from the first add element of the config file, or from a "fileInfos"
 * connection table. Most failures are caught and returned as the error Map from
 * setLog.writeMapError or its JSON, while Post rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using System.Net;
using System.Xml;
using System.Configuration;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace pub
{
    public class HttpRequestHelp
    {
        #region HttpFileUploadRequest 上传本地文件，exe
        /// <summary>
        /// A null URL makes the full overload use the "default" entry of the fileInfos table.
        /// </summary>
        public static Map HttpFileUploadRequest(string strFilePath)
        {
            return HttpFileUploadRequest(null, strFilePath);
        }

        public static Map HttpFileUploadRequest(string strUrl, string strFilePath)
        {
            return HttpFileUploadRequest(strUrl, strFilePath, null);
        }

        /// <summary>
        /// Joins folder and file name with a forward slash, e.g. "C:\in" and "a.txt" give
        /// "C:\in/a.txt".
        /// </summary>
        public static Map HttpFileUploadRequest(string strUrl, string strLocalPath, string strFileName, Map map)
        {
            return HttpFileUploadRequest(strUrl, string.Format("{0}/{1}", strLocalPath, strFileName), map);
        }

        /// <summary>
        /// encode defaults to true, so both the JSON form field and the reply go through
        /// SecurityEncrypt.
        /// </summary>
        public static Map HttpFileUploadRequest(string strUrl, string strFilePath, Map map)
        {
            return HttpFileUploadRequest(strUrl, strFilePath, map, true);
        }
        #endregion
        /// <summary>
        /// Same multipart upload as HttpFileUploadRequest, but strUrl is used as given, the part is
        /// always named "media", no JSON field follows the file, and the reply is parsed without
        /// decryption.
        /// </summary>
        public static Map HttpWXFileUploadRequest(string strUrl, string strFilePath)
        {
            GC.Collect();
            Map re_map = new Map();
            HttpWebRequest request = null;
            HttpWebResponse reponse = null;
            FileStream upload = null;
            Stream postData = null;

            try
            {
                if (string.IsNullOrEmpty(strFilePath))
                {
                    // This returns before any stream is opened, so the finally block has nothing
                    // to release.
                    return setLog.writeMapError("关键字:本地文件路径不能为空");
                }
                FileInfo files = new FileInfo(strFilePath);
                upload = new FileStream(strFilePath, FileMode.Open, FileAccess.Read);
                request = WebRequest.Create(strUrl) as HttpWebRequest;
                // The boundary is the current tick count in hex behind fifteen dashes, e.g. ticks
                // 255 give "---------------ff"; each part starts with "--" plus the boundary, and
                // the last line adds a trailing "--".
                var boundary = "---------------" + DateTime.Now.Ticks.ToString("x");
                byte[] boundarybytes = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "\r\n");
                request.Method = "POST";
                request.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);
                string formdataTemplate = string.Format("Content-Disposition: form-data; name=\"media\"; filename=\"{1}\"\r\n" +
                    "Content-Type: application/octet-stream\r\n\r\n", files.Name, files.Name);

                byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formdataTemplate);
                postData = request.GetRequestStream();
                postData.Write(boundarybytes, 0, boundarybytes.Length);
                postData.Write(formitembytes, 0, formitembytes.Length);
                // The file is copied in 10240-byte chunks, so it is never held whole in memory;
                // Read returns 0 only at end of file.
                byte[] buffer = new byte[1024 * 10];

                int size;
                while ((size = upload.Read(buffer, 0, buffer.Length)) != 0)
                {
                    postData.Write(buffer, 0, size);
                }

                // The CRLF ends the file bytes, so the closing boundary starts on its own line as
                // multipart requires.
                string noFilepostdataTemplate = "\r\n"; //文件内容结束，只发media一个字段


                byte[] noFilepostdataTemplatebyte = System.Text.Encoding.UTF8.GetBytes(noFilepostdataTemplate);

                postData.Write(noFilepostdataTemplatebyte, 0, noFilepostdataTemplatebyte.Length);
                byte[] closebytes = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");

                postData.Write(closebytes, 0, closebytes.Length);
                // GetResponse throws WebException for an error status, and the catch below turns
                // that into an error map.
                reponse = request.GetResponse() as HttpWebResponse;

                using (StreamReader reader = new StreamReader(reponse.GetResponseStream(), System.Text.Encoding.GetEncoding("utf-8")))
                {
                    string result = reader.ReadToEnd();
                    re_map = valueControler.ObjectToMap(result);
                }
            }
            catch (ThreadAbortException) { Thread.ResetAbort(); }
            catch (Exception ex)
            {
                re_map = setLog.writeMapError("内部错误:" + ex.Message);
            }
            finally
            {
                // Releases the file, then the request stream and response, and aborts the request
                // so its connection is not held; each inner step runs only when the object that
                // encloses it was created.
                if (upload != null) { upload.Close(); upload.Dispose(); upload = null; if (request != null) { if (postData != null) { postData.Close(); postData.Dispose(); postData = null; if (reponse != null) { reponse.Close(); reponse = null; } } request.Abort(); request = null; } }
            }
            return re_map;
        }

        public static Map HttpFileUploadRequest(string strUrl, string strFilePath, Map map, bool encode)
        {
            GC.Collect();
            Map re_map = new Map();
            HttpWebRequest request = null;
            HttpWebResponse reponse = null;
            FileStream upload = null;
            Stream postData = null;
            string strServerUrl = null;
            if (!string.IsNullOrEmpty(strUrl))
            {
                // Contains, not StartsWith, so the scheme may appear anywhere in the string.
                if (strUrl.Contains("http://") || strUrl.Contains("https://"))
                {
                    strServerUrl = strUrl;
                }
                else
                {
                    Map map_info = valueControler.getConnect("fileInfos", ConfigurationManager.AppSettings["strSysDBPath"]);

                    if (!map_info.containKey(strUrl))
                    {
                        return setLog.writeMapError("请求失败，请求地址非正确地址");
                    }
                    strServerUrl = ((Map)map_info.get(strUrl)).get("con").ToString();
                }
            }
            else
            {
                Map map_info = valueControler.getConnect("fileInfos", ConfigurationManager.AppSettings["strSysDBPath"]);

                strServerUrl = ((Map)map_info.get("default")).get("con").ToString();
            }

            try
            {
                if (string.IsNullOrEmpty(strFilePath))
                {
                    return setLog.writeMapError("关键字:本地文件路径不能为空");
                }
                FileInfo files = new FileInfo(strFilePath);

                upload = new FileStream(strFilePath, FileMode.Open, FileAccess.Read);
                request = WebRequest.Create(strServerUrl) as HttpWebRequest;

                var boundary = "---------------" + DateTime.Now.Ticks.ToString("x");
                byte[] boundarybytes = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "\r\n");
                request.Method = "POST";
                request.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);

                // The form field name and the filename are both the bare file name, e.g. "a.txt"
                // gives name="a.txt"; filename="a.txt".
                string formdataTemplate = string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n", files.Name, files.Name);

                byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formdataTemplate);

                postData = request.GetRequestStream();

                postData.Write(boundarybytes, 0, boundarybytes.Length);
                postData.Write(formitembytes, 0, formitembytes.Length);

                byte[] buffer = new byte[1024 * 10];

                int size;
                while ((size = upload.Read(buffer, 0, buffer.Length)) != 0)
                {
                    postData.Write(buffer, 0, size);
                }

                // A null map gives an empty string, and an empty string is never encoded.
                string param = map == null ? "" : valueControler.GetJsonString(map);

                // A second part follows the file: named "json" and holding the serialized map,
                // encoded when encode is true; with a null map the part is still written, with an
                // empty name and an empty value. Example: map {"a":1} and encode false give a part
                // whose body is {"a":1}.
                string noFilepostdataTemplate = string.Format("\r\n--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n",
                    boundary, map == null ? "":"json", encode && param != "" ? SecurityEncrypt.Encode(param) : param);

                byte[] noFilepostdataTemplatebyte = System.Text.Encoding.UTF8.GetBytes(noFilepostdataTemplate);

                postData.Write(noFilepostdataTemplatebyte, 0, noFilepostdataTemplatebyte.Length);

                byte[] closebytes = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");

                postData.Write(closebytes, 0, closebytes.Length);
                reponse = request.GetResponse() as HttpWebResponse;

                using (StreamReader reader = new StreamReader(reponse.GetResponseStream(), System.Text.Encoding.GetEncoding("utf-8")))
                {
                    string result = reader.ReadToEnd();
                    // The reply is decrypted only when the request was encoded, so the server must
                    // answer in the same SecurityEncrypt format.
                    if (encode)
                    {
                        result = SecurityEncrypt.Decrypt(result);
                    }
                    re_map = valueControler.ObjectToMap(result);

                }

            }
            catch (ThreadAbortException) { Thread.ResetAbort(); }
            catch (Exception ex)
            {
                re_map = setLog.writeMapError("内部错误:" + ex.Message);
            }
            finally
            {
                if (upload != null) { upload.Close(); upload.Dispose(); upload = null; if (request != null) { if (postData != null) { postData.Close(); postData.Dispose(); postData = null; if (reponse != null) { reponse.Close(); reponse = null; } } request.Abort(); request = null; } }
            }


            return re_map;
        }

        /// <summary>
        /// These overloads pass null namespace and class and bAppend false to the full tbRequest.
        /// </summary>
        public static string tbRequest(string strMethod)
        {
            return tbRequest(strMethod, null);
        }

        public static string tbRequest(string strMethod, object param)
        {
            return tbRequest(null, null, strMethod, param);
        }

        #region tbRequest 请求对象方法 post 加密
        public static string tbRequest(string nameSpace, string className, string strMethod, object param)
        {
            return tbRequest(nameSpace, className, strMethod, param, false);
        }
        /// <summary>
        /// 请求对象方法
        /// </summary>
        public static string tbRequest(string nameSpace, string className, string strMethod, object param, bool bAppend)
        {
            // Builds the request envelope: nameSpace and className only when non-empty, strMethod
            // required, param optional. With bAppend the param is wrapped one level deeper, e.g.
            // param "x" becomes {"param":{"param":"x"}}.
            Map json = new Map();
            if (!string.IsNullOrEmpty(nameSpace))
            {
                json.put("nameSpace", nameSpace);
            }
            if (!string.IsNullOrEmpty(className))
            {
                json.put("className", className);
            }

            if (string.IsNullOrEmpty(strMethod))
            {
                // A missing method name returns error JSON and sends nothing.
                return valueControler.GetJsonString(setLog.writeMapError("方法名不存在"));
            }
            else
            {
                json.put("strMethod", strMethod);

                if (param != null)
                {
                    if (bAppend)
                    {
                        Map param_append = new Map();
                        param_append.put("param", param);
                        json.put("param", param_append);
                    }
                    else
                    {
                        json.put("param", param);
                    }

                }
                string strJsonrequest = valueControler.GetJsonString(json);

                // Request(json) looks up the endpoint in the config file and encodes the body.
                return Request(strJsonrequest);
            }
        }
        #endregion
        #region Request
        /// <summary>
        /// Reads the application's config file as raw XML and takes the first add element under
        /// connectionStrings, else under configuration/appSettings, else under a root-level
        /// appSettings. XmlResolver is null, so external resources such as DTDs are not fetched
        /// during Load.
        /// </summary>
        public static string Request(string json)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            string configPath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            doc.Load(configPath);

            XmlNode nodeConnStr = doc.SelectSingleNode("configuration/connectionStrings/add");

            if (nodeConnStr == null)
            {
                if (nodeConnStr == null)
                {
                    nodeConnStr = doc.SelectSingleNode("configuration/appSettings/add");

                    if (nodeConnStr == null)
                        nodeConnStr = doc.SelectSingleNode("appSettings/add");
                }
            }

            if (nodeConnStr == null)
                return valueControler.GetJsonString(setLog.writeMapError("请求地址未配置"));

            return Request((nodeConnStr.Attributes["connectionString"] ?? nodeConnStr.Attributes["value"]).Value, json);

        }

        /// <summary>
        /// Body encoding defaults to on.
        /// </summary>
        public static string Request(string url, string json)
        {

            return Request(url, json, true);
        }

        public static string Request(string url, string json, bool bEncode)
        {
            // The body is the raw string, encoded or not, not key=value pairs, even though the
            // content type says form-urlencoded.
            return Request(url, json, bEncode, "POST", "application/x-www-form-urlencoded");

        }

        public static string Request(string url, string json, bool bEncode, string strMethod, string ContentType = "application/x-www-form-urlencoded")
        {
            GC.Collect();
            HttpWebRequest request = null;
            HttpWebResponse respone = null;
            Stream stream = null;
            string result = null;
            try
            {

                request = WebRequest.Create(url) as HttpWebRequest;
                request.ContentType = ContentType;

                request.Method = strMethod;
                // Without a body the request stream is never opened and ContentLength is set to 0
                // explicitly.
                if (!string.IsNullOrEmpty(json))
                {
                    stream = request.GetRequestStream();

                    // The string is encoded before being converted to UTF-8 bytes, so the server
                    // receives the SecurityEncrypt text.
                    string strParam = bEncode ? SecurityEncrypt.Encode(json) : json;

                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(strParam);

                    stream.Write(buffer, 0, buffer.Length);
                }
                else
                    request.ContentLength = 0;
                respone = request.GetResponse() as HttpWebResponse;
                using (Stream respones = respone.GetResponseStream())
                {
                    using (StreamReader sr = new StreamReader(respones))
                    {
                        result = sr.ReadToEnd();
                        // Every double quote is removed before decrypting, so a reply sent as a
                        // JSON string literal such as "abc" decrypts as abc.
                        if (bEncode) result = SecurityEncrypt.Decrypt(result.Replace("\"", ""));
                    }
                }



            }
            catch (ThreadAbortException) { Thread.ResetAbort(); }
            catch (Exception ex)
            {
                // Errors come back as JSON text of the error map, not as exceptions, so callers
                // must inspect the returned string.
                result = valueControler.GetJsonString(setLog.writeMapError("内部错误:" + ex.Message));

            }
            finally
            {
                // The response and stream are closed and the request aborted whether or not the
                // call succeeded.
                if (respone != null) respone.Close();

                if (stream != null) stream.Close();

                if (request != null) request.Abort();

            }
            return result;
        }
        #endregion

        public static string getVouchAjaxData(string strMethod, Map param)
        {
            return getVouchAjaxData(strMethod, null, param);
        }

        public static string getVouchAjaxData(string strMethod, string uid, Map param)
        {
            return getVouchAjaxData(strMethod, uid, param, null);
        }

        /// <summary>
        /// An empty uid is replaced by a fixed GUID string. strMethod is written into the caller's
        /// own param map, and a null param with a method name throws NullReferenceException. The
        /// payload sent is {uid, param}.
        /// </summary>
        public static string getVouchAjaxData(string strMethod, string uid, Map param, string strSysMac)
        {
            Map dd = new Map();
            if (!string.IsNullOrEmpty(uid))
                dd.put("uid", uid);
            else
                dd.put("uid", "00000000-0000-0000-0000-000000000000");

            if (!string.IsNullOrEmpty(strMethod))
                param.put("strMethod", strMethod);
            dd.put("param", param);
            return GetAjaxData(dd, strSysMac);
        }



        #region Map String Ajax System
        /// <summary>
        ///  请求方式 post。
        ///  Map data 为参数，自动填充key，加密传输数据
        /// </summary>
        public static string GetAjaxData(Map data, string strSysMac = null)
        {
            // The endpoint base comes from the sysRequestIp setting and the key from the appToken
            // setting.
            string requestIp = ConfigurationManager.AppSettings["sysRequestIp"];
            return GetAjaxData(requestIp, ConfigurationManager.AppSettings["appToken"], data, strSysMac);
        }

        public static string GetAjaxData(string requestIp, string key, Map par, string strSysMac = null)
        {
            // A null or empty map returns fixed error JSON with no request. Otherwise strSysMac
            // and key are added to the caller's map, which is therefore changed, before it is
            // serialized.
            if (par == null || par.Count == 0) return "{\"result\":\"err\",\"errMsg\":\"参数不能为空\"}";
            else
            {
                if (!string.IsNullOrEmpty(strSysMac))
                    par.put("strSysMac", strSysMac);
                par.put("key", key);
                StringBuilder sbData = new StringBuilder();
                // The JSON is encoded with StringEncode and wrapped as {"data":"..."}. Request is
                // called with bEncode false because the payload is already encoded, so the reply
                // is returned as received.
                sbData.Append("{\"data\":\"").Append(SecurityEncrypt.StringEncode(valueControler.GetJsonString(par))).Append("\"}");

                return HttpRequestHelp.Request(requestIp + "api/Mobile/getMobileWebPOSTData", sbData.ToString(),false);
            }

        }

        /// <summary>
        /// An empty table name is rejected; otherwise the table, its name and the marker tbSave are
        /// sent through GetAjaxData.
        /// </summary>
        public static string tbSaveAjaxData(string tblName, DataTable dt, string strSysMac = null)
        {
            if (string.IsNullOrEmpty(tblName))
                return "{\"result\":\"err\",\"errMsg\":\"保存路径不正确\"}";

            Map par = new Map();
            par.put("dt", dt);
            par.put("tblName", tblName);
            par.put("tbSave", "tbSave");

            return GetAjaxData(par, strSysMac);
        }

        /// <summary>
        /// Sends several tables keyed by name in one call, with the same tbSave marker and no check
        /// on dic.
        /// </summary>
        public static string tbSaveAjaxData(IDictionary<string, DataTable> dic, string strSysMac = null)
        {
            Map par = new Map();
            par.put("dic", dic);
            par.put("tbSave", "tbSave");
            return GetAjaxData(par, strSysMac);
        }
        #endregion 

        #region HttpPostData post方式提交数据
        /// <summary>
        /// Posts XML as UTF-8 with Content-Length set in advance; timeout is in seconds, e.g. 30
        /// becomes 30000 ms. This is the only instance method here.
        /// </summary>
        public string Post(string xml, string url, bool isUseCert, int timeout)
        {
            GC.Collect();
            string result = "";
            HttpWebRequest request = null;

            HttpWebResponse response = null;
            Stream reqStream = null;
            try
            {
                // ServicePointManager settings apply to the whole process, so this limit also
                // affects every later request.
                ServicePointManager.DefaultConnectionLimit = 200;//DefaultConnectionLimit的值，该值指定到 Internet 资源的最大并发连接数

                if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    // The callback is also process-wide and replaces any previous one; it accepts
                    // a server certificate only when there are no SSL policy errors.
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                    {
                        return errors == SslPolicyErrors.None;
                    });
                }
                request = (HttpWebRequest)WebRequest.Create(url);

                request.Method = "POST";
                request.Timeout = timeout * 1000;
                request.ContentType = "text/xml";

                byte[] data = System.Text.Encoding.UTF8.GetBytes(xml);
                request.ContentLength = data.Length;

                if (isUseCert)
                {					

                    // The certificate file is found by adding the sslcert_path setting to the
                    // application base directory, and it is opened with the sslcert_password
                    // setting.
                    string path = AppDomain.CurrentDomain.BaseDirectory + ConfigurationManager.AppSettings["sslcert_path"];
                    X509Certificate2 cert = new X509Certificate2(path, ConfigurationManager.AppSettings["sslcert_password"]);
                    request.ClientCertificates.Add(cert);
                   
                }

                reqStream = request.GetRequestStream();
                reqStream.Write(data, 0, data.Length);
                reqStream.Close();

                response = (HttpWebResponse)request.GetResponse();

                StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                
                result = sr.ReadToEnd().Trim();

                sr.Close();

            }
            catch (ThreadAbortException) { Thread.ResetAbort(); }
            catch (Exception ex)
            {
                // Unlike the other methods, this one rethrows, and the new message holds the whole
                // text of the original exception, including its stack trace.
                throw new Exception(ex.ToString());
            }
            finally
            {
                
                // The request stream was already closed in the try, so only the response and the
                // request remain to release.
                if(response != null){
                    response.Close();
                }
                if (request != null)
                {
                    request.Abort();
                }
            }

            //返回结果
            return result;
        }
        #endregion
    }
}
