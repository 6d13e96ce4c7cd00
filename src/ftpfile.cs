using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;

namespace pub
{
    public class ftpFileController
    {
        /// <summary>
        /// 远程服务器的URL地址
        /// </summary>
        private String strUrl;

        /// <summary>
        /// Raised at the end of ftpUploadFile with the same map that is returned, on success and on
        /// failure, but not when the local file is missing.
        /// </summary>
        public event ftpUploadDelegateCallBack ftpUploadEventCallBack;
        /// <summary>
        /// 登录用户名
        /// </summary>
        private String strUserName;

        /// <summary>
        /// 登录密码
        /// </summary>
        private String strPassword;

        /// <summary>
        /// 服务器IP地址
        /// </summary>
        private String strHostName;
        /// <summary>
        /// FTP连接对象
        /// </summary>
        private FtpWebRequest rep;
        /// <summary>
        /// 是否长连接
        /// </summary>
        public bool bKeepAlive = false;

        /// <summary>
        /// 是否被动模式
        /// </summary>
        public bool UsePassive = true; 

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strHostName">服务器IP地址</param>
        /// <param name="strUserName">登录用户名</param>
        /// <param name="strPassword">登录密码</param>
        public ftpFileController(string strHostName, string strUserName, string strPassword)
        {
            // Stores the connection settings only; no connection is made until a request is
            // created.
            this.strHostName = strHostName;
            this.strPassword = strPassword;
            this.strUserName = strUserName;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strHostName">服务器IP地址</param>
        /// <param name="strUserName">登录用户名</param>
        /// <param name="strPassword">登录密码</param>
        /// <param name="bKeepAlive">长连接至少2分钟</param>
        public ftpFileController(string strHostName, string strUserName, string strPassword, bool bKeepAlive)
        {
            this.strHostName = strHostName;
            this.strPassword = strPassword;
            this.strUserName = strUserName;
            this.bKeepAlive = bKeepAlive;
        }

        /// <summary>
        /// FTP上传文件
        /// </summary>
        /// <param name="strLocalPath">本地文件的路径</param>
        /// <param name="serverFolder">服务器路径</param>
        public Map ftpUploadFile(string localFilePath)
        {
            // A null folder uploads into the server's root directory.
            return ftpUploadFile(localFilePath, null);
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="localFilePath"></param>
        /// <param name="serverFolder"></param>
        /// <returns></returns>
        public Map ftpUploadFile(string localFilePath, string serverFolder)
        {   
           Map dd=new Map(); 
            string strUri = "FTP://" + strHostName + "/";
            if (!valueControler.isNullorEmpty(serverFolder))
                strUri = strUri + serverFolder.TrimEnd('/') + "/";

            // A missing local file returns early, before any request is built and without raising
            // ftpUploadEventCallBack.
            if (!System.IO.File.Exists(localFilePath))
            {
                dd.put("errMsg","文件不存在");
                dd.put("result", "failed");

                return dd;
            }
            FileInfo objFileInfo = new FileInfo(localFilePath);

            //获取文件名 
            string strFileName = objFileInfo.Name;
            // The remote name is the local file name without its directory, so C:\data\a.txt is
            // stored as a.txt.
            strUri =  strUri + strFileName;

            dd.put("strFileName", strFileName);
            dd.put("localFilePath", localFilePath);
            dd.put("serverFolder", serverFolder);
            dd.put("strHostName", strHostName);
            dd.put("strUserName", strUserName);
             
            // Declared outside the try so that finally can release whatever was created before a
            // failure.
            FtpWebRequest req = null;
            FtpWebResponse resp = null;
            FileStream objFileStream = null;
            try
            {
                req = CreateRequest(strUri);
                req.Method = "STOR";
                req.UsePassive = UsePassive;

                req.UseBinary = true;
                objFileStream = objFileInfo.Open(FileMode.Open, FileAccess.Read);
                req.ContentLength = objFileStream.Length;

                using (Stream reqStream = req.GetRequestStream())
                {
                    // The file is copied in chunks of up to 1,560,576 bytes; only dataLen bytes of
                    // each read are written, so the last partial chunk is sent at its real size.
                    byte[] buff = new byte[1560576];

                    int contentLen = 0;
                    int dataLen = 0;
                    while ((dataLen = objFileStream.Read(buff, 0, buff.Length)) > 0)
                    {
                        contentLen += buff.Length;
                        reqStream.Write(buff, 0, dataLen);
                    }
                }
                objFileStream.Flush();
                // Getting the response after the request stream is closed completes the transfer,
                // and any server error surfaces as an exception that the catch turns into a failed
                // result.
                resp = (FtpWebResponse)req.GetResponse();
                dd.put("result", "ok");
            }
            catch (Exception ex)
            {
                dd.put("errMsg",ex.ToString());
                dd.put("result","failed");
            }
            finally {
                // Cleanup runs on success and on failure, releasing the file handle, then the
                // response, then the request.
                if (objFileStream != null)
                {
                    objFileStream.Close();
                    objFileStream.Dispose();
                }
                if (resp != null)
                {
                    resp.Close();
                    resp = null;
                }

                if (req != null)
                {
                    req.Abort();
                    req = null;
                } 

            }

            if(ftpUploadEventCallBack!=null)
               ftpUploadEventCallBack(dd);  

            return dd;
           
        }


        /// <summary>
        /// 从 中下载文件
        /// </summary>
        /// <param name="strLocalPath">本地路径</param>
        /// <param name="strServerPath">远程服务器路径</param>
        /// <param name="strServerFileName">远程服务器文件名</param>
        public Map ftpDownLoadFile(string strLocalPath, string strServerPath, string strServerFileName)
        {
            // The file name is appended directly to strLocalPath, so the local path must already
            // end with a directory separator.
            string localFile = strLocalPath + strServerFileName;
            #region 如果文件存在，那么先删除之
            if (System.IO.File.Exists(localFile))
            {
                // An existing local copy is deleted before the download unless setLog.bOccupy
                // reports it in use; in that case the method returns that error map without
                // contacting the server.
                if (setLog.bOccupy(localFile))
                {
                    return setLog.writeMapError("本地已存在文件，并且正在被其他程序占用.请先关闭程序后重试");
                }
                else
                {
                    System.IO.File.Delete(localFile);
                }
            }
            #endregion  

            string strUri = "FTP://" + strHostName + "/";
            if (!valueControler.isNullorEmpty(strServerPath))
                strUri = strUri +strServerPath+"/";
            if (!valueControler.isNullorEmpty(strServerFileName))
                strUri =  strUri+strServerFileName;

            FtpWebRequest req = null;
            FtpWebResponse resp = null;
            Map dd=new Map();
            try
            {
                req = CreateRequest(strUri);
                req.Method = "RETR";
                req.UseBinary = true;
                req.UsePassive = UsePassive;
                resp = (FtpWebResponse)req.GetResponse();
                // The body is written to disk whenever the status code is anything other than
                // FileActionOK; a FileActionOK status gives a failed result with no file written.
                if (resp.StatusCode != FtpStatusCode.FileActionOK)
                {
                    using (Stream ftpStream = resp.GetResponseStream())
                    {
                        byte[] buff = new byte[1024 * 120];

                        // FileMode.Create creates the local file or truncates an existing one.
                        using (FileStream fs = new FileStream(localFile, FileMode.Create))
                        {
                            int readCount;
                            while ((readCount = ftpStream.Read(buff, 0, buff.Length)) > 0)
                            {
                                fs.Write(buff, 0, readCount);
                            }
                            fs.Flush();
                            fs.Close(); 
                            ftpStream.Close();
                        } 
                        dd.put("result","ok");
                        dd.put("strLocalPath",strLocalPath);
                        dd.put("strServerPath",strServerPath);
                        dd.put("strServerFileName",strServerFileName);
                    } 
                }
                else
                {
                    dd.put("result","failed");
                    dd.put("errMsg","下载失败");
                }
                resp.Close();
            }
            catch (Exception e)
            {
                // Any failure, including an FTP error status thrown by GetResponse, becomes the
                // map built by setLog.writeMapError.
                dd=setLog.writeMapError(e.ToString());
            }
            finally
            {
                if (req != null)
                    req.Abort();

                if(resp!=null)
                        resp.Close();
                resp = null;
                req = null;
            }
            return dd;
        }

        /// <summary>
        /// 删除FTP文件
        /// </summary>
        /// <param name="strServerPath">服务器路径</param>
        /// <param name="strServerFileName">需删除文件名字</param>
        public Map ftpDeleteFile(string strServerPath, string strServerFileName)
        {
            // Wraps the single name in a list so that both overloads share one request loop.
            List<string> lstFile = new List<string>();
            lstFile.Add(strServerFileName);
            return ftpDeleteFile(strServerPath, lstFile);
        }
        public Map ftpDeleteFile(string strServerPath, List<string> lstServerFileName)
        {
             
            Map dd = new Map();
            FtpWebRequest req = null;
            FtpWebResponse resp = null;
            try
            {
               
                string strUri = "FTP://" + strHostName + "/";
                
                if (!valueControler.isNullorEmpty(strServerPath))
                    strUri = strUri + strServerPath.TrimEnd('/') + "/";


                // Each name gets its own DELE request, and each file's outcome is stored in the
                // map under the file name itself, next to the "result" key.
                foreach(var strFileName in lstServerFileName) { 

                    string newUri = strUri + strFileName ;
                    req = CreateRequest(newUri);
                    req.Method = "DELE";
                    req.KeepAlive = true;
                    // A server refusal throws here and ends the loop: names already handled keep
                    // their entries, later names are never tried, and the whole call is reported
                    // as failed.
                    resp = (FtpWebResponse)req.GetResponse();
                    if (resp.StatusCode == FtpStatusCode.FileActionOK)
                        dd.put(strFileName, "删除成功");
                    else
                        dd.put(strFileName, "删除失败");
                    resp.Close();
                    resp = null;
                }
                dd.put("result","ok");

            }
            catch (Exception ex) {
                dd.put("result", "failed"); 
                dd.put("errMsg", ex.ToString()); 
            }
            finally {
             if(req!=null)
                 req.Abort();
            if (resp != null)
                resp.Close();
             resp = null;
             req = null;
           
            }
            return dd;

        }


        /// <summary>
        /// 搜索FTP文件列表
        /// </summary>
        /// <param name="targetDir">目标路径</param>
        /// <param name="searchPatten">搜索规则</param>
        public Map ftpFindServerFile(string targetDir, string searchPatten)
        {
            Map dd = new Map();
            // A non-empty searchPatten is appended as the last URI segment, and LIST is sent for
            // that full path.
            string uri = "FTP://" + strHostName + "/";

            if (!valueControler.isNullorEmpty(targetDir))
                uri = uri + targetDir.TrimEnd('/') + "/";

            if (!valueControler.isNullorEmpty(searchPatten))
                uri =uri + searchPatten;

            dd.put("targetDir", targetDir);
            dd.put("searchPatten", searchPatten);
            FtpWebRequest req = null;
            FtpWebResponse resp = null;

            try
            {
                req = CreateRequest(uri);
                req.Method = "LIST";
                req.KeepAlive = true; 
                // Passive mode is set to true here whatever the UsePassive field holds.
                req.UsePassive = true; 

                resp = (FtpWebResponse)req.GetResponse(); 
                var streamReader = new StreamReader(resp.GetResponseStream(), Encoding.Default);
                string str = streamReader.ReadToEnd();
                streamReader.Close();
                streamReader.Dispose();
               
                if(!string.IsNullOrEmpty(str))
                {
                    // Line endings are normalised before the split, so "a\r\nb\r\n" becomes
                    // "a\rb\r", then "a\rb" after the trim, and splits into ["a", "b"]; a lone
                    // "\n" is turned into "\r" only after the trim, so a trailing one leaves an
                    // empty last entry.
                    str = str.Replace("\r\n", "\r").TrimEnd('\r');
                    str = str.Replace("\n", "\r");   
                    List<string> lstResult = new List<string>();   
                    lstResult.AddRange(str.Split('\r'));
                    if(lstResult.Count>0)
                       dd.put("data", lstResult);
                    else
                       dd.put("data", null); 
                }
                else
                    dd.put("data", null);
                
                dd.put("result","ok");
            }
            catch (Exception ex)
            {
                dd.put("result","failed");
                dd.put("errMsg",ex.ToString());
            }
            finally { 
                if(req!=null)
                  req.Abort();
                req = null;
            }


            return dd;
        }

        /// <summary>
        /// 重命名FTP文件名称
        /// </summary>
        /// <param name="strOldFileName">原文件名</param>
        /// <param name="strNewFileName">新文件名</param>
        /// <param name="strTargetFolder">目标文件夹名</param>
        public Map ftpReFileName(string strOldFileName, string strNewFileName, string strTargetFolder)
        {
            FtpWebRequest req = null;
            Map dd=new Map();
            try
            {
                string strUri = "FTP://" + strHostName + "/";
                if (!valueControler.isNullorEmpty(strTargetFolder))
                    strUri = strUri +strTargetFolder+"/";
                strUri= strUri+strOldFileName;

                 // Passing the stored credentials back in leaves them as they are, because
                 // CreateRequest only replaces them with non-empty values.
                 req = CreateRequest(strUri,strUserName,strPassword);
                 req.Method ="RENAME";
                 req.RenameTo = strNewFileName;
                 FtpWebResponse resp = (FtpWebResponse)req.GetResponse();
                 resp.Close();
 
                dd.put("result","success");
                dd.put("strOldFileName",strOldFileName); 
                dd.put("strNewFileName",strNewFileName);
                dd.put("strTargetFolder",strTargetFolder);
                dd.put("result","ok");
            }
            catch (Exception ex)
            {
                dd.put("result","failed");
                dd.put("errMsg",ex.ToString());
                 
            }
            finally
            {
                if (req != null)
                    req.Abort();
                req = null;
            }

            return dd;
        }
        /// <summary>
        /// FTP请求对象
        /// </summary>
        /// <param name="strUrl">请求的URL地址</param>
        public FtpWebRequest CreateRequest(string strUrl)
        {
            return CreateRequest(strUrl, null, null);
        }


 

        public FtpWebRequest CreateRequest(string strUrl, string strUserName, string strPassword)
        {

            // Non-empty arguments overwrite the instance's credentials, so they apply to this
            // request and to every later request from this object; null or empty arguments keep
            // the current ones.
            if (!valueControler.isNullorEmpty(strUserName))
                this.strUserName = strUserName;
            if (!valueControler.isNullorEmpty(strPassword))
                this.strPassword = strPassword;
 
            FtpWebRequest req = (FtpWebRequest)WebRequest.Create(strUrl);
            req.Credentials = new NetworkCredential(this.strUserName, this.strPassword);
            req.KeepAlive = bKeepAlive;
            // Timeout is in milliseconds, so each request waits at most 15 seconds for a response.
            req.Timeout = 15000;
            return req;
        }

        /// <summary>
        /// 获取FTP对象返回的结果
        /// </summary>
        /// <param name="ftp">FTP请求对象</param>
        /// <returns>失败时返回null</returns>
        public string GetStringResponse(FtpWebRequest ftp)
        {
            // Returns the whole response body as text, or null if anything throws; the caller's
            // request is aborted afterwards only when a response was received.
            String result = "";
            FtpWebResponse response = null;
            try
            {
                response = (FtpWebResponse)ftp.GetResponse();
                using (Stream datastream = response.GetResponseStream())
                {
                    using (StreamReader sr = new StreamReader(datastream, Encoding.Default))
                    {
                        result = sr.ReadToEnd();
                        sr.Close();
                    }
                    datastream.Close();
                }

                response.Close();
            }
            catch (Exception) {
                result = null;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                    ftp.Abort();
                    ftp = null;
                }
            }

            return result;
        }


        /// <summary>
        /// 创建一个文件夹
        /// </summary>
        /// <param name="folder"></param>
        public Map CreateDirectory(string folder)
        {
            System.Collections.IEnumerator subdir = folder.TrimEnd('/').Split('/').GetEnumerator(); 
            string uri = "FTP://" + strHostName + "/";
            string strLast = uri + folder.TrimEnd('/');

            FtpWebRequest req = null;
            Map dd = new Map(); 
            try
            {
                
                while (subdir.MoveNext())
                {
                    uri += subdir.Current.ToString();
                    req = CreateRequest(uri, strUserName, strPassword);
                    req.Method = "MKD";
                    try
                    {
                        // An ActionNotTakenFileUnavailable error is ignored at every level except
                        // the last, so existing parent folders are passed over; at the last level,
                        // or for any other error, the exception reaches the outer catch and the
                        // method returns setLog.writeMapError's map.
                        FtpWebResponse resp = (FtpWebResponse)req.GetResponse();
                        resp.Close();
                    }
                    catch (WebException ex) when (uri != strLast && ex.Response is FtpWebResponse && ((FtpWebResponse)ex.Response).StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable) { } //上级文件夹已存在
                    // "ok" is recorded after each level, but an exception at any level replaces
                    // the whole result with the error map.
                    dd.put("result","ok");
                    uri += "/";
                 
                }
            }
            catch (Exception ex)
            {
                return setLog.writeMapError(ex.ToString());  
            }
             
            return dd;
            

        }
    }
}
