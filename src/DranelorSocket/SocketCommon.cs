/*
 * Keeps a table of connected clients and moves data between them and the server over raw sockets
 * or WebSocket. A single shared instance, created on first access to Instance, holds the clients
 * table, while the static readObj lock guards that creation and Stop. Outgoing maps are serialized
 * to JSON and either wrapped in a WebSocket text frame or sent in a custom layout: an operation
 * byte, a decimal length with a marker, then encoded and compressed bytes. Incoming WebSocket
 * traffic goes through GetSecKeyAccetp and PackHandShakeData for the handshake, then AnalyticData
 * for each frame. Requests are dispatched either by method name, by a uid looked up in a table, or
 * through an XML routing file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Collections;
using System.Xml;
using System.Data;

namespace pub.DranelorSocket
{
    public class SocketCommon
    {
        /// <summary>
        /// Backing field for Instance; once set it is returned without locking.
        /// </summary>
        private static SocketCommon _Instance;
        public static SocketCommon Instance {
            get {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two threads that both saw null from each creating an instance.
                if (_Instance == null) {
                    lock (readObj) {
                        if (_Instance == null) {
                            _Instance = new SocketCommon();
                        }
                        return _Instance;
                    }
                }
                else {
                    return _Instance;
                }
            }
        }
        //********************************API******************************

        internal bool SendMessage(InfoModel model, dynamic map)
        {
            // Sends with operation byte 0.
            return SendMessage(model, map, 0);
        }
        /// <summary>
        /// For socket type 2 the map's JSON becomes one WebSocket text frame. For any other type
        /// the layout is intOper, then the compressed byte count as decimal text plus
        /// "&lt;intDataLen&gt;", then the bytes; for example, 300 compressed bytes give the op
        /// byte, "300&lt;intDataLen&gt;", then 300 bytes.
        /// </summary>
        internal bool SendMessage(InfoModel model, dynamic map, byte intOper)
        {
            try {
                //检测锁（死锁处理）
                if (Monitor.TryEnter(map, 20000) == false) {
                    setLog.Info("dd", "death Log");
                    throw new Exception("死锁");
                }

                // A disconnected socket returns false before anything is built or sent.
                if (model != null && !model.sSocket.Connected) {
                    return false;
                }

                var sendData = new List<byte>();
                if (map != null) {
                    byte[] temp = null;
                    if (model.intSocketType == 2) {      //http|https
                        string strJson = valueControler.GetJsonString(map);
                        temp = Instance.PackData(strJson);
                    }
                    else {
                        sendData.Add(intOper);
                        // The order is JSON, then SecurityEncrypt.Encode, then UTF-8 bytes, then
                        // compression, so a receiver must undo these steps in reverse.
                        temp = valueControler.tbCompressData(encode.GetBytes(SecurityEncrypt.Encode(valueControler.GetJsonString(map))));    //zlib压缩
                        // The length prefix counts compressed bytes, not characters of the JSON.
                        sendData.AddRange(Encoding.UTF8.GetBytes(temp.Length + "<intDataLen>"));
                    }
                    // For type 2 the buffer holds only the frame, with no operation byte or length
                    // marker.
                    sendData.AddRange(temp);
                }
                int inLen = 0;
                if (model.intSocketType == 2) {
                    inLen = model.sSocket.Send(sendData.ToArray());
                }
                else {
                    inLen = model.sSocket.Send(sendData.ToArray());
                }
                // The pause runs while the lock on map is still held, so other senders on the same
                // map also wait for it.
                System.Threading.Thread.Sleep(10);
                return true;
            }
            catch (Exception ex) {
                throw ex;
            }
            finally {
                // Exit runs only if this thread owns the lock, so a failed TryEnter does not cause
                // a release of a lock it never took.
                if (Monitor.IsEntered(map)) Monitor.Exit(map);
            }
        }
        
        internal Map SocketAjaxRequest(Map map)
        {
            // There are two routes. If the map has strMethod, that data method runs directly;
            // otherwise uid selects a row describing which method to invoke. Results that are
            // already a Map are returned as they are, anything else is wrapped as {result:"ok",
            // data}, and exceptions become an error map.
            try {
                String cmethod;
                dynamic dateTable;
                if (map.containKey("strMethod")) {
                    cmethod = map.getWithClearKey("strMethod");
                    dateTable = null;
                    // The paged call is used only when both keys share a prefix. "@rowIndex" with
                    // "@pageRecord" is paged, while "@rowIndex" with "$pageRecord" falls through
                    // to the unpaged call.
                    if ((map.containKey("@rowIndex") && map.containKey("@pageRecord")) || (map.containKey("$rowIndex") && map.containKey("$pageRecord"))) {
                        dateTable = pub.getDataSetByMethod(cmethod, valueControler.ObjectToMap(map.@get("param")));
                    }
                    else {
                        dateTable = pub.getDataTableByMethod(cmethod, valueControler.ObjectToMap(map.@get("param")));
                    }
                    // The type is tested by name. A Map result is treated as final, for example an
                    // error, and is not wrapped.
                    if (dateTable.GetType().Name == "Map") {
                        return valueControler.ObjectToMap(dateTable);
                    }
                    else {
                        dynamic mapResult = new Map();
                        mapResult.put("result", "ok");
                        mapResult.put("data", dateTable);
                        return mapResult;
                    }

                }
                string methodId = map.getWithClearKey("uid");
                dynamic sysmap = new Map();
                sysmap.put("@uid", methodId);
                // If the lookup itself returns a Map, that map is passed back instead of being
                // read as a table.
                dynamic objResult = pub.getDataTableByMethod("getSysInvokeMethod", sysmap);
                if (objResult.GetType().Name == "Map") {
                    return valueControler.ObjectToMap(objResult);
                }
                DataTable dataTable = (DataTable)objResult;
                // Only the first matching row is used; no rows yields the "主键不存在" error map.
                if (dataTable.Rows.Count != 0) {
                    DataRow dataRow = dataTable.Rows[0];
                    // When bFromFile is true the method is loaded from a DLL file. With no
                    // strApplicationCollection and no strDLLPath setting, namespace "A.B" and
                    // class "C" give the file BaseDirectory + "DLL\A.B.dll" and the type "A.B.C".
                    // strDLLPath is concatenated directly, so it needs its own trailing separator.
                    if (Convert.ToBoolean(dataRow["bFromFile"])) {
                        string strApplicationCollection = Convert.ToString(dataRow["strApplicationCollection"]);
                        string strNameSpace = dataRow["strNameSpace"].ToString();
                        if (string.IsNullOrEmpty(strApplicationCollection)) {
                            string strDLLPath = System.Configuration.ConfigurationManager.AppSettings["strDLLPath"];
                            var file = string.Format("{0}{1}.dll", string.IsNullOrEmpty(strDLLPath) ? AppDomain.CurrentDomain.BaseDirectory + "DLL\\" : strDLLPath, strNameSpace);
                            objResult = pub.invokeMethodByFileName(file, strNameSpace + "." + dataRow["strClassName"].ToString(), dataRow["strMethod"].ToString(), map);
                        }
                        else {
                            // A non-empty strApplicationCollection is used as the full file path.
                            objResult = pub.invokeMethodByFileName(strApplicationCollection, strNameSpace + "." + dataRow["strClassName"].ToString(), dataRow["strMethod"].ToString(), map);
                        }
                    }
                    else {
                        // Otherwise the method is called by namespace, class and method name, with
                        // the whole request map as the argument.
                        objResult = pub.ExecMethod(dataRow["strNameSpace"].ToString(), dataRow["strClassName"].ToString(), dataRow["strMethod"].ToString(), map);

                    }
                    // Unlike the strMethod route, a Map result here is returned without
                    // ObjectToMap.
                    if (objResult.GetType().Name == "Map") {
                        return objResult;
                    }
                    else {
                        dynamic mapResult = new Map();
                        mapResult.put("result", "ok");
                        mapResult.put("data", objResult);
                        return mapResult;
                    }
                }
                else {
                    return setLog.writeMapError("主键不存在");
                }

            }
            catch (Exception e1) {
                // The full exception text, including the stack trace, goes into the error map.
                return setLog.writeMapError("访问错误", e1.ToString());
            }
        }
        //发送ThirdPlatforms的请求
        internal Map SocketThirdPlatformsAjaxRequest(Map map)
        {
            // The request is routed through ThirdPlatforms/<strAuthor>/<strSysCode> in an XML
            // file. A JSON request is built from that element's uid and strMethod attributes plus
            // the request map as param, then passed to getHtml5DataByJsonString.
            try {
                System.Configuration.ConfigXmlDocument doc = new System.Configuration.ConfigXmlDocument();
                // With a null resolver, Load does not fetch external resources such as DTDs
                // referenced by the file.
                doc.XmlResolver = null;
                string strCode = Convert.ToString(map.getWithClearKey("strSysCode"));
                // A missing code is rejected before the configuration file is read.
                if (String.IsNullOrEmpty(strCode)) {
                    return setLog.writeMapError("方法无效");
                }
                string path = System.Configuration.ConfigurationManager.AppSettings["KiyConfig"];
                if (String.IsNullOrEmpty(path)) {
                    doc.Load(AppDomain.CurrentDomain.BaseDirectory + "\\Config\\BizConfig.xml");
                }
                else {
                    doc.Load(path);
                }
                // Each indexer returns null when no child element has that name, so an unknown
                // author or code raises NullReferenceException on the next line, which ends in the
                // "请求异常" error map.
                XmlNode oCNode = doc.SelectSingleNode("ThirdPlatforms")[Convert.ToString(map.getWithClearKey("strAuthor"))][strCode];
                XmlAttribute strMethod = oCNode.Attributes["strMethod"];
                XmlAttribute uid = oCNode.Attributes["uid"];
                // For example, uid="7" and strMethod="m" produce
                // {"uid":"7","strMethod":"m","param":{...}}.
                StringBuilder mapS = new StringBuilder("{");
                if (uid != null && !String.IsNullOrEmpty(uid.Value)) {
                    mapS.Append("\"uid\":\"").Append(uid.Value).Append("\"");
                }
                if (strMethod != null && !String.IsNullOrEmpty(strMethod.Value)) {
                    if (mapS.Length > 1) {
                        mapS.Append(",");
                    }
                    mapS.Append("\"strMethod\":\"").Append(strMethod.Value).Append("\"");
                }
                // A length of 1 means only "{" was written, because neither attribute had a value.
                if (mapS.Length == 1) {
                    return setLog.writeMapError("非法操作");
                }
                mapS.Append(",\"param\":").Append(valueControler.GetJsonString(map));
                mapS.Append("}");
                var result = pub.getHtml5DataByJsonString(mapS.ToString());
                // The same rule as SocketAjaxRequest applies: a Map passes through, anything else
                // is wrapped with result "ok".
                if (result.GetType().Name == "Map") {
                    return result;
                }
                dynamic mapResult = new Map();
                mapResult.put("result", "ok");
                mapResult.put("data", result);
                return mapResult;
            }
            catch (Exception err) {
                return setLog.writeMapError("请求异常", err.Message);
            }
            finally {

            }
        }
        internal byte[] PackHandShakeData(string secKeyAccept)
        {
            // Builds the 101 response that completes the WebSocket upgrade. The accept key comes
            // from GetSecKeyAccetp.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("HTTP/1.1 101 Switching Protocols{0}", "\r\n");
            sb.AppendFormat("Upgrade: websocket{0}", "\r\n");
            sb.AppendFormat("Connection: Upgrade{0}", "\r\n");
            // The doubled CRLF ends the last header line and adds the blank line that closes the
            // header block.
            sb.AppendFormat("Sec-WebSocket-Accept: {0}{1}{2}", secKeyAccept, "\r\n", "\r\n");
            return encode.GetBytes(sb.ToString());
        }
        //分析websocket数据包
        internal string AnalyticData(byte[] recBytes, int recByteLength)
        {
            // Decodes one client frame held at the start of recBytes. It returns an empty string
            // when the data is under 2 bytes, not final, unmasked, or shorter than the declared
            // length. The opcode is not read, so any final masked frame is decoded as UTF-8 text.
            try {
                if (recByteLength < 2) { return string.Empty; }

                bool fin = (recBytes[0] & 0x80) == 0x80; // 1bit，1表示最后一帧 
                if (!fin) {
                    return string.Empty;// 超过一帧暂不处理 
                }

                bool mask_flag = (recBytes[1] & 0x80) == 0x80; // 是否包含掩码 
                if (!mask_flag) {
                    return string.Empty;// 不包含掩码的暂不处理
                }

                // Values 0–125 are the real length. A value of 126 means a 16-bit length in bytes
                // 2–3, and 127 means a 64-bit length in bytes 2–9.
                int payload_len = recBytes[1] & 0x7F; // 数据长度

                byte[] masks = new byte[4];
                byte[] payload_data;

                if (payload_len == 126) {
                    // The header is 2 + 2 length + 4 mask = 8 bytes. For example, bytes 2–3 of
                    // 0x01 0x2C mean 300 bytes, so at least 308 must have arrived; the mask sits
                    // at 4–7 and the payload starts at 8.
                    if (recByteLength < 8 || recByteLength < 8 + (recBytes[2] << 8 | recBytes[3])) { return string.Empty; }// 帧未收全暂不处理
                    Array.Copy(recBytes, 4, masks, 0, 4);
                    payload_len = (UInt16)(recBytes[2] << 8 | recBytes[3]);
                    payload_data = new byte[payload_len];
                    Array.Copy(recBytes, 8, payload_data, 0, payload_len);
                }
                else if (payload_len == 127) {
                    if (recByteLength < 14) { return string.Empty; }
                    Array.Copy(recBytes, 10, masks, 0, 4);
                    byte[] uInt64Bytes = new byte[8];
                    // Bytes 2–9 are big-endian. They are stored reversed so BitConverter reads
                    // them correctly on a little-endian machine. This header is 2 + 8 + 4 = 14
                    // bytes.
                    for (int i = 0; i < 8; i++) {
                        uInt64Bytes[i] = recBytes[9 - i];
                    }
                    UInt64 len = BitConverter.ToUInt64(uInt64Bytes, 0);
                    if (len > (UInt64)(recByteLength - 14)) { return string.Empty; }
                    payload_len = (int)len;

                    payload_data = new byte[len];
                    for (UInt64 i = 0; i < len; i++) {
                        payload_data[i] = recBytes[i + 14];
                    }
                }
                else {
                    // The short header is 2 + 4 mask bytes. A 5-byte payload needs 11 bytes
                    // received and occupies bytes 6–10.
                    if (recByteLength < 6 + payload_len) { return string.Empty; }
                    Array.Copy(recBytes, 2, masks, 0, 4);
                    payload_data = new byte[payload_len];
                    Array.Copy(recBytes, 6, payload_data, 0, payload_len);

                }

                // Each byte is XORed with the mask byte at i % 4; for example, payload byte 5 uses
                // masks[1].
                for (var i = 0; i < payload_len; i++) {
                    payload_data[i] = (byte)(payload_data[i] ^ masks[i % 4]);
                }

                return encode.GetString(payload_data);
            }
            catch (Exception ex) {
                throw ex;
            }
        }

        //获得安全密钥
        public string GetSecKeyAccetp(string handShakeText)
        {
            // The non-greedy match stops at the first CRLF after the header name. If the header is
            // absent, m.Value is empty, so resKey stays empty and only the constant is hashed.
            string resKey = string.Empty;
            Regex reg = new Regex(@"Sec\-WebSocket\-Key:(.*?)\r\n");
            Match m = reg.Match(handShakeText);
            if (m.Groups.Count != 0) {
                // The replace keeps only the captured value, and Trim drops the space after the
                // colon.
                resKey = Regex.Replace(m.Value, @"Sec\-WebSocket\-Key:(.*?)\r\n", "$1").Trim();
            }

            //获得SHA1加密后的安全密钥（Sec-WebSocket-Accept)，主要用在服务器端回应客户端的WebSocket请求头中。
            //安全密钥（Sec-WebSocket-Accept)与Sec-WebSocket-Key的换算公式为： 
            //Sec-WebSocket-Key + 258EAFA5-E914-47DA-95CA-C5AB0DC85B11 → 串接字符串SHA-1加密→Base64编码 
            byte[] sha1Hash = System.Security.Cryptography.SHA1.Create().ComputeHash(encode.GetBytes(resKey + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"));
            //返回加密的字符串(Sec-WebSocket-Key)
            return Convert.ToBase64String(sha1Hash);
        }
        //数据打包
        internal byte[] PackData(string message)
        {
            // Content over 65535 bytes is not sent. The client instead gets a frame holding the
            // JSON of an error map; that call passes bytes, so it goes to the byte[] overload.
            byte[] contentBytes = encode.GetBytes(message);
            if (contentBytes.Length > 65535) {
                return PackData(encode.GetBytes(valueControler.GetJsonString(setLog.writeMapError("信息获取失败,内容超长"))));
            }
            return PackData(contentBytes);
        }
        /// <summary>
        /// Builds an unmasked server frame whose first byte 0x81 sets FIN and the text opcode.
        /// Under 126 bytes the length fits in byte 1. From 126 to 65535 it is marker 126 plus a
        /// 16-bit big-endian length, so 300 gives 0x81, 126, 0x01, 0x2C. Longer input leaves
        /// messageDatas null.
        /// </summary>
        internal byte[] PackData(byte[] temp)
        {
            byte[] messageDatas = null;
            if (temp.Length < 126) {
                messageDatas = new byte[temp.Length + 2];
                messageDatas[0] = 0x81;
                messageDatas[1] = (byte)temp.Length;
                Array.Copy(temp, 0, messageDatas, 2, temp.Length);
            }
            else if (temp.Length <= 65535) {
                messageDatas = new byte[temp.Length + 4];
                messageDatas[0] = 0x81;
                messageDatas[1] = 126;
                messageDatas[2] = (byte)((temp.Length >> 8) & 255);
                messageDatas[3] = (byte)(temp.Length & 255);
                Array.Copy(temp, 0, messageDatas, 4, temp.Length);
            }
            return messageDatas;
        }
        //*************创建及操作Socket对象
        internal Socket CreateServiceSocket(string ip, int port)
        {
            // Always takes the plain Socket path.
            return CreateServiceSocket(ip, port, false);
        }
        /// <summary>
        /// bTcp selects a TcpListener started with backlog 500; otherwise an IPv4 stream socket is
        /// bound and listens with backlog 250. The ip must parse as an IP address literal.
        /// </summary>
        internal dynamic CreateServiceSocket(string ip, int port,bool bTcp)
        {
            IPEndPoint ipEndPoint = new IPEndPoint(System.Net.IPAddress.Parse(ip), port);
            if (bTcp) {
                TcpListener serverWelcomeSocket = new TcpListener(ipEndPoint);
                serverWelcomeSocket.Start(500);
                return serverWelcomeSocket;
            }
            Socket serverSocket = new Socket(AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);
            serverSocket.Bind(ipEndPoint);
            serverSocket.Listen(250);
            return serverSocket;

        }
        /// <summary>
        /// Clearing thread1 changes only this method's parameter, not the caller's variable.
        /// </summary>
        public void StopThread(Thread thread1)
        {
            if (thread1 != null && (thread1.ThreadState == ThreadState.Stopped || thread1.IsAlive))
                thread1.Abort();
            thread1 = null;
        }
        /// <summary>
        /// While holding readObj, each client receives a single byte 8 if connected, then after 100
        /// ms it is removed; ten clients take about a second. The listener is closed afterwards.
        /// </summary>
        public void Stop(dynamic serverWelcomeSocket)
        {
            try {
                lock (readObj) {
                    // The keys are copied first because RemoveModel deletes from clients during
                    // the loop.
                    foreach (String key in new ArrayList(clients.Keys)) {
                         Socket socket = ((InfoModel)clients[key]).sSocket;
                        if (socket != null && socket.Connected) {
                            // A failed send is logged, and the client is still removed.
                            try { socket.Send(new byte[] { 8 }); } catch (SocketException ex) { setLog.Info("StopException", ex.ToString()); }
                        }
                        Thread.Sleep(100);
                        RemoveModel(key);
                    }
                    if (serverWelcomeSocket != null) {
                        // Because the parameter is dynamic, the runtime type name decides between
                        // TcpListener.Stop and the Socket shutdown path.
                        if (serverWelcomeSocket.GetType().Name == "TcpListener") {
                            serverWelcomeSocket.Stop();
                        }
                        else {
                            if (serverWelcomeSocket.Connected) {
                                serverWelcomeSocket.Shutdown(SocketShutdown.Both);
                            }
                            serverWelcomeSocket.Close();
                            serverWelcomeSocket.Dispose();    //释放端口
                        }
                        serverWelcomeSocket = null;
                    }
                }
            }
            catch (Exception ex) {
                setLog.Info("StopException", ex.ToString());
                GC.Collect();
            }

        }
        //***********维护客户端列表
        public void PutModel(string ip, InfoModel info)
        {
            // Any existing entry under the same key is removed first, which also runs its
            // GCCollection, so that Add does not throw on a duplicate key.
            if (clients.ContainsKey(ip))
                RemoveModel(ip);
            clients.Add(ip, info);
        }
        public dynamic GetModel(string ip)
        {
            if (clients.ContainsKey(ip))
                return clients[ip];
            else
                return null;
        }
        /// <summary>
        /// The key is checked once without the lock and again after taking it, because another
        /// thread can remove the entry in between. It returns false when the key is missing or the
        /// lock is not obtained within 6 s.
        /// </summary>
        public bool RemoveModel(string ip)
        {
            if (clients.ContainsKey(ip)) {
                try {
                    if (Monitor.TryEnter(clients, 6000) == false) {
                        setLog.Info("DeathLock", "RemoveModel");
                        return false;
                    }
                    if (clients.ContainsKey(ip)) {
                        InfoModel model =(InfoModel) clients[ip];
                        if (model != null) {
                            model.GCCollection(true);
                        }
                        clients.Remove(ip); return true;
                    }
                }
                catch (Exception ex) {
                    throw ex;
                }
                finally {
                    if (Monitor.IsEntered(clients)) Monitor.Exit(clients);
                }

            }
            return false;
        }
        /// <summary>
        /// The keys are copied at call time without taking a lock.
        /// </summary>
        public List<string> getIPList()
        {
            List<string> listIP = new List<String>();
            foreach (String key in clients.Keys) {
                listIP.Add(key);
            }
            return listIP;
        }
        /// <summary>
        /// Clients whose mUserInfo is null are left out.
        /// </summary>
        public List<Map> getUserList()
        {
            List<Map> listUser = new List<Map>();
            foreach (String key in clients.Keys) {
                Map m = ((InfoModel)clients[key]).mUserInfo;
                if (m != null)
                    listUser.Add(m);
            }
            return listUser;
        }
        //变量
        Encoding encode = System.Text.Encoding.UTF8;
        /// <summary>
        /// Static, so it is shared by every instance.
        /// </summary>
        public static Hashtable hsIP = new Hashtable();
        /// <summary>
        /// Maps each client key, the ip argument in PutModel, GetModel and RemoveModel, to its
        /// InfoModel. RemoveModel locks this table itself with Monitor.
        /// </summary>
        public Hashtable clients = new Hashtable();
        /// <summary>
        /// Static lock object that guards singleton creation and the client sweep in Stop.
        /// </summary>
        private static readonly object readObj = new object();

        public SocketCommon()
        {
        }
    }
}
