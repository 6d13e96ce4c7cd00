/*
 * Runs the pub socket stack end to end against real ports taken from configuration. One
 * WMessageSocket on intSocketPort and one WebSocket on intSocketPort+2 are shared by every test
 * that calls Start. Other listeners use +1 (a server that gets stopped), +4/+6 (an external
 * example host) and free ports (fake servers). Requests by uid rely on SysInvokeMethod rows
 * inserted through the SQL Server fixture, which the server resolves to
 * SocketInvokeTarget.getName. pack and fakeServer write hand-built reply bytes so the tests can
 * check how clients reassemble split or merged packets.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using pub;
using pub.DranelorSocket;
using pub.NORVIVIASocket;
using Xunit;

namespace pub.Tests
{
    // SysInvokeMethod 行按 uid 指向的类方法
    public class SocketInvokeTarget
    {
        /// <summary>
        /// The invoke tests expect this exact format: strName "甲" comes back as "name:甲".
        /// </summary>
        public string getName(Map map) { return "name:" + map.get("strName"); }
    }

    /// <summary>
    /// Start keeps the server in static fields, so users bound and clients connected in one test
    /// are still there in later tests.
    /// </summary>
    public class SocketTests
    {
        /// <summary>
        /// Both settings are read once when the class is first used; a missing or non-numeric
        /// intSocketPort makes Convert.ToInt32 throw while the type initializes.
        /// </summary>
        static readonly string strIP = ConfigurationManager.AppSettings["strSocketIP"];
        static readonly int intPort = Convert.ToInt32(ConfigurationManager.AppSettings["intSocketPort"]);
        /// <summary>
        /// Stays null until the first Start; the null check in Start is what keeps it to one
        /// instance per process.
        /// </summary>
        static WMessageSocket server;
        /// <summary>
        /// Serializes Start, because xUnit may run tests from different classes at the same time.
        /// </summary>
        static readonly object lockStart = new object();

        // WMessageSocket 与 WebSocket(端口+2) 每进程只启动一次；端口被别的进程占用时等它释放
        static void Start()
        {
            lock (lockStart)
            {
                if (server != null) return;
                // Waits at most 120 one-second rounds for both ports to come free, then starts the
                // servers anyway, so a port that stays busy shows up as a failure to listen.
                for (int i = 0; i < 120 && (bBusy(intPort) || bBusy(intPort + 2)); i++) Thread.Sleep(1000);
                // Listening begins before the WebSocket server is created, so a client can connect
                // to intPort as soon as Start returns.
                server = new WMessageSocket(strIP, intPort);
                server.ServiceStartListen();
                // Written with global:: so the name cannot be confused with System.Net.WebSockets.
                // Only the WMessageSocket is kept in a field; this listener is never stopped.
                new global::pub.DranelorSocket.WebSocket(strIP, intPort + 2).ServiceStartListen();
            }
        }

        static bool bBusy(int port)
        {
            // Probes the port by binding and releasing it at once. A SocketException means another
            // listener holds it. The check has to bind the exact address, because the servers bind
            // strIP and not any address.
            try { var l = new TcpListener(IPAddress.Parse(strIP), port); l.Start(); l.Stop(); return false; }
            catch (SocketException) { return true; }
        }

        static SocketClient newClient(int port)
        {
            var c = new SocketClient(strIP, port);
            // Connects straight away, so every client these tests use is already open.
            c.CreateConnect();
            return c;
        }

        static List<Map> listData(Map m)
        {
            // The server puts rows under "data"; the tests turn them into a list of maps so they
            // can call Single and get on them.
            return valueControler.objectToListMap(m.get("data"));
        }

        // SysInvokeMethod 中的一行：bFromFile 时从 strApplicationCollection(为空时 strDLLPath + 命名空间.dll)加载
        static string invokeRow(int bFromFile, string strFile)
        {
            string uid = Guid.NewGuid().ToString();
            // The values are pasted into the SQL text. A null strFile becomes the literal null,
            // and any other path is wrapped in single quotes. Exec starts the SQL Server fixture
            // first if it is not running yet.
            SqlServer.Exec(string.Format("insert into SysInvokeMethod (uid, bFromFile, strApplicationCollection, strNameSpace, strClassName, strMethod) "
                + "values ('{0}', {1}, {2}, 'pub.Tests', 'SocketInvokeTarget', 'getName')", uid, bFromFile, strFile == null ? "null" : "'" + strFile + "'"));
            return uid;
        }

        [Fact]
        public void Requests_by_strMethod_and_uid()
        {
            string uid = invokeRow(0, null);
            // Row loaded from an explicit file, here the path of the test assembly itself.
            string uidFile = invokeRow(1, typeof(SocketInvokeTarget).Assembly.Location);
            // File row with no path, so the server falls back to strDLLPath plus the namespace
            // name with .dll, as the comment on invokeRow says.
            string uidDllPath = invokeRow(1, null);
            Start();
            var c = newClient(intPort);
            Map r = c.SendMessage(new Map { { "strMethod", "getSysInvokeMethod" }, { "param", new Map { { "@uid", uid } } } }, null);
            Assert.Equal("ok", r.get("result"));
            Assert.Equal("SocketInvokeTarget", listData(r).Single().get("strClassName"));
            // A strMethod that matches nothing returns an errMsg instead of throwing.
            Assert.Equal("找不到对应方法", c.SendMessage(new Map { { "strMethod", "noSuchSockMethod" } }, null).get("errMsg"));
            // A message with "uid" and no strMethod invokes the matching row; the other keys reach
            // getName as its map.
            Assert.Equal("name:甲", c.SendMessage(new Map { { "uid", uid }, { "strName", "甲" } }, null).get("data"));
            Assert.Equal("name:乙", c.SendMessage(new Map { { "uid", uidFile }, { "strName", "乙" } }, null).get("data"));
            Assert.Equal("name:丙", c.SendMessage(new Map { { "uid", uidDllPath }, { "strName", "丙" } }, null).get("data"));
            // A random uid has no row, which gives the missing-key error.
            Assert.Equal("主键不存在", c.SendMessage(new Map { { "uid", Guid.NewGuid().ToString() } }, null).get("errMsg"));
        }

        [Fact]
        public void Example_host_answers_on_its_configured_ports()
        {
            // 后端宿主 example.exe 照常由 mono 启动，它的配置只把端口改到 intSocketPort+4/+6，与本进程的服务端错开
            string uid = invokeRow(0, null);
            string uidDll = invokeRow(1, null);
            // The host's config file is changed in place in the build output. Other runs that use
            // this folder will see the new port.
            string exe = AppDomain.CurrentDomain.BaseDirectory + "/example.exe";
            // The capture group keeps the key text up to the opening quote of the value, and ${1}
            // puts it back in front of the new number. For intPort 9000 the value becomes 9004.
            File.WriteAllText(exe + ".config", System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(exe + ".config"), "(\"intSocketPort\" value=\")\\d+", "${1}" + (intPort + 4)));
            // strDLLPath(DLL/)：程序目录下 DLL 文件夹里的 命名空间.dll
            Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/DLL");
            // The copy is named after the namespace pub.Tests, so the uidDll row (bFromFile 1, no
            // path) finds it in DLL/.
            File.Copy(typeof(SocketInvokeTarget).Assembly.Location, AppDomain.CurrentDomain.BaseDirectory + "/DLL/pub.Tests.dll", true);
            // Standard output is redirected so the test can read the host's start-up line.
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // Blocks until the host writes its first line, and expects that line to name the
                // WebSocket port (intPort+6). This is also what shows the host is ready.
                Assert.Contains(":" + (intPort + 6), p.StandardOutput.ReadLine());
                var c = newClient(intPort + 4);
                Assert.Equal("getName", listData(c.SendMessage(new Map { { "strMethod", "getSysInvokeMethod" }, { "param", new Map { { "@uid", uid } } } }, null)).Single().get("strMethod"));
                Assert.Equal("name:丁", c.SendMessage(new Map { { "uid", uidDll }, { "strName", "丁" } }, null).get("data"));
                var ws = new ClientWebSocket();
                // Wait(10000) does not throw on timeout, so a connect that hangs is caught by the
                // State check that follows.
                ws.ConnectAsync(new Uri("ws://" + strIP + ":" + (intPort + 6) + "/ws"), CancellationToken.None).Wait(10000);
                Assert.Equal(WebSocketState.Open, ws.State);
            }
            finally { p.Kill(); }
        }

        [Fact]
        public void SingletonSocket_strSysCode_through_BizConfig()
        {
            string uid = invokeRow(0, null);
            Start();
            // SingletonSocket takes its address from its own configuration, which the test name
            // ties to BizConfig. The rows come back as a DataTable because DataTable is the type
            // argument.
            var dt = (DataTable)SingletonSocket.Singleton.Instance.SendMessage<DataTable>("getSysInvokeMethod", new Map { { "@uid", uid } });
            Assert.Equal("getName", dt.Rows.Cast<DataRow>().Single()["strMethod"]);
            // An unknown system code comes back as an errMsg map, not as an exception.
            Assert.Equal("请求异常", ((Map)SingletonSocket.Singleton.Instance.SendMessage<Map>("noSuchSysCode", null)).get("errMsg"));
        }

        [Fact]
        public void SocketClient_echo_ipList_bind_userList()
        {
            Start();
            var c = newClient(intPort);
            var r = c.SendMessage(new Map { { "strMsg", "你好" } }, null);
            Assert.Equal("你好", valueControler.ObjectToMap(r.get("data")).get("strMsg"));
            // The second argument 1 asks for the connected client list, which comes back as a JSON
            // string of "ip:port" entries.
            var ips = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>((string)c.SendMessage(new Map(), 1, null).get("data"));
            Assert.NotEmpty(ips);
            Assert.All(ips, ip => Assert.StartsWith(strIP + ":", ip));
            // Operation 3 lists bound users and answers with an error while this connection has no
            // user bound.
            Assert.Equal("未绑定用户", c.SendMessage(new Map(), 3, null).get("errMsg"));
            r = c.BindUserInfo(new Map { { "strUser", "sockUser1" } });
            Assert.Equal("绑定成功", r.get("msg"));
            // Single with a predicate is used because users bound by other tests stay on the
            // shared server.
            Map user = listData(c.SendMessage(new Map(), 3, null)).Single(m => (string)m.get("strUser") == "sockUser1");
            Assert.Contains((string)user.get("strIP"), ips);
            Assert.False(string.IsNullOrEmpty((string)user.get("strToken")));
            // 绑定之后普通消息照常回显
            Assert.Equal("b", valueControler.ObjectToMap(c.SendMessage(new Map { { "a", "b" } }, null).get("data")).get("a"));
        }

        [Fact]
        public void MSocketClient_heartbeat_bind_forward_AutoListen()
        {
            Start();
            // Creating the client connects it; MSocketClient_coalesced_reply_busy_close passes
            // false and calls CreateConnect itself.
            var mc = new MSocketClient(strIP, intPort, true, 4000, 3000);
            Map got = null;
            var ev = new ManualResetEvent(false);
            mc.AutoSocketCallBackEvent += d => { got = (Map)d; ev.Set(); };
            // 心跳(4)服务端不回应，连接照常可用(请求等待长于接收循环，避免负载下中止线程)
            Map r = (Map)mc.SendMessage<Map>(new Map { { "strMsg", "heart" } }, 4, 6000);
            // The 6000 passed here is longer than the 3000 in the constructor, and the existing
            // comment ties that to avoiding an aborted thread. The call ends with this timeout
            // message because no reply comes.
            Assert.Equal("访问超时.207", r.get("errMsg"));
            r = (Map)mc.SendMessage<Map>(new Map { { "strUser", "sockUser2" } }, 2);
            Assert.Equal("绑定成功", r.get("msg"));
            // 其他客户端按用户列表里的 strIP 转发，MSocketClient 由 AutoListen 收到
            var c = newClient(intPort);
            c.BindUserInfo(new Map { { "strUser", "sockUser3" } });
            // The strIP stored for sockUser2 is the address that a forwarded message is sent to.
            Map user = listData(c.SendMessage(new Map(), 3, null)).Single(m => (string)m.get("strUser") == "sockUser2");
            // 发送方收到服务端的 success 应答
            Assert.Equal("success", c.SendMessage(new Map { { "strOtherClientIP", user.get("strIP") }, { "strMsg", "转发" } }, null).get("msg"));
            // The push arrives on a background listener, so the test waits on the event and does
            // not read got straight away.
            Assert.True(ev.WaitOne(10000));
            Assert.Equal("转发", valueControler.ObjectToMap(got.get("data")).get("strMsg"));
        }

        [Fact]
        public void SocketClient_SendFile()
        {
            Start();
            var c = newClient(intPort);
            // Each run gets its own folder inside socketFolder, so the server's rule about save
            // paths is met and runs do not clash.
            string strDir = Directory.CreateDirectory(ConfigurationManager.AppSettings["socketFolder"] + "sockRecv" + Guid.NewGuid().ToString("N")).FullName + "/";
            string strFile = strDir + "sockSendFile.txt";
            File.WriteAllText(strFile, "file content");
            var listProgress = new List<Map>();
            Func<object, object> cb = d => { listProgress.Add((Map)d); return d; };
            // 文件信息先发，服务端应答后再发文件内容，写入 strNewPath + strNewFileName，回传进度(3)，收满后应答文件名与大小
            Map r = c.SendFile(new Map { { "strFileFullPath", strFile }, { "intFileSize", 12L }, { "setSKStatus", 1 }, { "strNewPath", strDir }, { "strNewFileName", "a.txt" } }, new Map(), cb, null);
            // Only the final reply is returned; progress replies go to cb.
            Assert.Equal("ok", r.get("result"));
            Assert.Equal(strDir + "a.txt", valueControler.ObjectToMap(r.get("msg")).get("strFileName"));
            Assert.Equal(12L, Convert.ToInt64(valueControler.ObjectToMap(r.get("msg")).get("intFileSize")));
            Assert.Equal("file content", File.ReadAllText(strDir + "a.txt"));
            // The text "file content" is 12 bytes, so the last progress report should show the
            // total, 12.
            Assert.Equal(12L, Convert.ToInt64(listProgress.Last().get("intSumDataLen")));
            // 1L << 40 bytes (1 TiB) is claimed as the size, and the server refuses it before any
            // content is sent.
            r = c.SendFile(new Map { { "strFileFullPath", strFile }, { "intFileSize", 1L << 40 } }, new Map(), null, null);
            Assert.StartsWith("文件不能超过", (string)r.get("errMsg"));
            // 六参数重载；三参数、两参数重载存到 socketFolder + 日期 + "\\" + 原文件名
            byte[] tbFile = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(strFile, tbFile);
            listProgress.Clear();
            Map rFile = null;
            // This overload returns nothing; its final reply reaches the last delegate, which
            // stores it in rFile.
            c.SendFile(strFile, strDir + "b/", "b.bin", new Map(), cb, d => rFile = (Map)d);
            Assert.Equal(tbFile, File.ReadAllBytes(strDir + "b/b.bin"));
            Assert.Equal("ok", rFile.get("result"));
            Assert.Equal(300000L, Convert.ToInt64(listProgress.Last().get("intSumDataLen")));
            // Builds the default target with a backslash, the same path the comment above gives
            // for the server's saves.
            string strDefault = ConfigurationManager.AppSettings["socketFolder"] + DateTime.Now.ToString("yyyy-MM-dd") + "\\sockSendFile.txt";
            File.Delete(strDefault);
            c.SendFile(strFile, new Map(), cb);
            Assert.Equal(tbFile, File.ReadAllBytes(strDefault));
            File.Delete(strDefault);
            c.SendFile(strFile, new Map());
            Assert.Equal(tbFile, File.ReadAllBytes(strDefault));
            // Both short overloads check that the local file exists and throw before anything is
            // sent.
            Assert.Equal("文件不存在", Assert.Throws<Exception>(() => c.SendFile(strFile + ".none", new Map(), d => d)).Message);
            Assert.Equal("文件不存在", Assert.Throws<Exception>(() => c.SendFile(strFile + ".none", new Map())).Message);
            // 服务端只存到 socketFolder(未设置时为当前目录)之内
            string strOut = Path.Combine(Path.GetTempPath(), "sockRecv" + Guid.NewGuid().ToString("N")) + "/";
            // strOut is in the temp folder, outside socketFolder, so the server refuses it.
            r = c.SendFile(new Map { { "strFileFullPath", strFile }, { "intFileSize", 300000L }, { "setSKStatus", 1 }, { "strNewPath", strOut }, { "strNewFileName", "a.txt" } }, new Map(), null, null);
            Assert.Equal("保存路径不在socketFolder内", r.get("errMsg"));
            Assert.False(File.Exists(strOut + "a.txt"));
            // The connection still echoes after the refused upload, so a failed transfer leaves it
            // usable.
            Assert.Equal("b", valueControler.ObjectToMap(c.SendMessage(new Map { { "a", "b" } }, null).get("data")).get("a"));
        }

        [Fact]
        public void Stop_closes_clients()
        {
            // 独立端口(intSocketPort+1)上的服务，停掉不影响其它用例的服务端
            var s = new WMessageSocket(strIP, intPort + 1);
            // Listens on intPort+1 so that stopping this server leaves the shared one running.
            s.ServiceStartListen();
            var c = newClient(intPort + 1);
            Assert.True(c.SendMessage(new Map { { "a", "b" } }, null).containKey("data"));
            // 已被对方重置的连接：发关闭字节出错也照常关掉其余连接与监听
            var reset = new TcpClient(strIP, intPort + 1);
            // The pause lets the server accept the raw connection before it is reset.
            Thread.Sleep(500);
            // Linger on with a zero timeout makes Close send a reset instead of a normal shutdown.
            reset.LingerState = new LingerOption(true, 0);
            reset.Close();
            Thread.Sleep(300);
            // Stop must get past the reset connection and still close c and the listener, as the
            // two asserts below check.
            s.Stop();
            Thread.Sleep(1000);
            // The old client reports the server as gone instead of throwing.
            Assert.Equal("服务端已掉线", c.SendMessage(new Map { { "a", "b" } }, null).get("errMsg"));
            // Nothing listens on the port any more, so a new connect is refused.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(strIP, intPort + 1));
        }

        static string wsSend(ClientWebSocket ws, string str)
        {
            // Waits up to 5 seconds for the text frame to be sent, then reads one reply.
            ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(str)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
            var buf = new byte[65536];
            // A read that gets no reply is cancelled after 10 seconds and t.Wait throws, so a
            // silent server fails the test instead of hanging it.
            var t = ws.ReceiveAsync(new ArraySegment<byte>(buf), new CancellationTokenSource(10000).Token);
            t.Wait();
            // Decodes only the bytes received in a single ReceiveAsync; a reply longer than the
            // buffer or split into several frames would come back cut short.
            return Encoding.UTF8.GetString(buf, 0, t.Result.Count);
        }

        static ClientWebSocket wsConnect(string strPath)
        {
            Start();
            var ws = new ClientWebSocket();
            // Connects to the shared WebSocket server on intPort+2 with the given request path.
            ws.ConnectAsync(new Uri("ws://" + strIP + ":" + (intPort + 2) + strPath), CancellationToken.None).Wait(10000);
            return ws;
        }

        [Fact]
        public void WebSocket_handshake_frames()
        {
            // GetSecKeyAccetp takes the raw handshake text and derives the accept value from the
            // Sec-WebSocket-Key header. The test compares it with a fixed expected string.
            Assert.Equal("s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", SocketCommon.Instance.GetSecKeyAccetp("GET /ws HTTP/1.1\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n"));
            using (var ws = wsConnect("/ws"))
            {
                Assert.Equal(WebSocketState.Open, ws.State);
                // An empty JSON object is valid JSON but has no usable content, so the server
                // answers with an error.
                Assert.Equal("无效信息", valueControler.ObjectToMap(wsSend(ws, "{}")).get("errMsg"));
                // 超过125字节的帧(16位长度)
                Assert.Equal("err", valueControler.ObjectToMap(wsSend(ws, new string('x', 300))).get("result"));
                // JSON 请求经 SocketAjaxRequest 应答，带回 strMethod
                string uid = invokeRow(0, null);
                // The same getSysInvokeMethod request as over the TCP socket, sent as a text
                // frame.
                Map r = valueControler.ObjectToMap(wsSend(ws, "{\"strMethod\":\"getSysInvokeMethod\",\"param\":{\"@uid\":\"" + uid + "\"}}"));
                Assert.Equal("getSysInvokeMethod", r.get("strMethod"));
                Assert.Equal("getName", listData(r).Single().get("strMethod"));
            }
            // 请求路径为空的连接被丢弃
            using (var ws = wsConnect("/"))
            {
                // The server drops a connection whose path is "/", so this read fails or is
                // cancelled instead of returning data.
                var t = ws.ReceiveAsync(new ArraySegment<byte>(new byte[100]), new CancellationTokenSource(10000).Token);
                // Only checks that waiting on the read threw; the kind of exception does not
                // matter.
                Assert.True(Assert.ThrowsAny<Exception>(() => t.Wait()) != null);
            }
        }

        [Fact]
        public void WebSocket_frame_not_fully_received()
        {
            // 300 字节的帧只收到前 108 字节
            byte[] frame = new byte[] { 0x81, 0x80 | 126, 1, 44, 1, 2, 3, 4 }.Concat(new byte[100]).ToArray();
            // AnalyticData is private, so it is reached by reflection. The frame is 0x81 (final
            // text frame), 0x80|126 (masked, 16-bit length), 1,44 (1*256+44 = 300), four mask
            // bytes and then 100 payload bytes, 108 bytes in all.
            var analytic = typeof(SocketCommon).GetMethod("AnalyticData", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // A frame that says 300 bytes but carries 100 gives an empty string, not an exception
            // or part of the text.
            Assert.Equal("", analytic.Invoke(SocketCommon.Instance, new object[] { frame, frame.Length }));
        }

        [Fact]
        public void RemoveModel_lock_timeout_returns_false()
        {
            var m = new InfoModel { strIP = "lockTest" };
            SocketCommon.Instance.PutModel(m.strIP, m);
            var held = new ManualResetEvent(false);
            // This thread holds the clients lock for 8 seconds, which is longer than RemoveModel
            // is willing to wait.
            var t = new Thread(() => { lock (SocketCommon.Instance.clients) { held.Set(); Thread.Sleep(8000); } });
            t.Start();
            held.WaitOne();
            // RemoveModel gives up and returns false while the lock is held.
            Assert.False(SocketCommon.Instance.RemoveModel(m.strIP));
            t.Join();
            // Once the lock is released the model is still there, and removing it succeeds.
            Assert.True(SocketCommon.Instance.RemoveModel(m.strIP));
        }

        [Fact]
        public void InfoModel_GetObjectData_writes_fields()
        {
            var info = new System.Runtime.Serialization.SerializationInfo(typeof(InfoModel), new System.Runtime.Serialization.FormatterConverter());
            // GetObjectData is called directly, with no formatter, to check which fields it
            // writes.
            new InfoModel { strIP = "127.0.0.1:1", intReadStatus = 2 }.GetObjectData(info, new System.Runtime.Serialization.StreamingContext());
            Assert.Equal("127.0.0.1:1", info.GetString("strIP"));
            Assert.Equal(2, info.GetInt32("intReadStatus"));
        }

        [Fact]
        public void SocketServer_accepts_web_clients()
        {
            // Binding port 0 and stopping again yields a port that was free a moment ago. Another
            // process could still take it before CreateServer binds it.
            var l = new TcpListener(IPAddress.Parse(strIP), 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var s = new SocketServer();
            s.CreateServer(strIP, port);
            new Thread(() => s.StartListen()) { IsBackground = true }.Start();
            // The web-client connection goes to port+2, so SocketServer listens there as well as
            // on port.
            var w = new TcpClient(strIP, port + 2);
            // clients is a private Hashtable, so reflection is the only way to see what the server
            // stored.
            var clients = (System.Collections.Hashtable)typeof(SocketServer).GetField("clients", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(s);
            // Polls for up to 5 seconds (50 × 100 ms) because the server accepts on its own
            // thread.
            for (int i = 0; i < 50 && clients.Count == 0; i++) Thread.Sleep(100);
            // The server keys the entry by the client's endpoint text with "1" appended.
            Assert.True(clients.ContainsKey(w.Client.LocalEndPoint.ToString() + "1"));
        }

        // 与服务端同样的报文：操作字节 + 长度<intDataLen> + 压缩的加密 JSON
        static byte[] pack(byte intOper, string strMsg)
        {
            // The map {"msg": strMsg} is serialized to JSON, passed through
            // SecurityEncrypt.Encode, then compressed.
            byte[] tb = valueControler.tbCompressData(Encoding.UTF8.GetBytes(SecurityEncrypt.Encode(valueControler.GetJsonString(new Map { { "msg", strMsg } }))));
            // The length prefix is the decimal byte count of the compressed body, written as text,
            // followed by the literal marker.
            return new[] { intOper }.Concat(Encoding.UTF8.GetBytes(tb.Length + "<intDataLen>")).Concat(tb).ToArray();
        }

        // 临时端口上的假服务端：每收到一个请求，把对应的各段字节分次写出(每段前停 1 秒)
        static int fakeServer(params byte[][][] tbReplies)
        {
            var l = new TcpListener(IPAddress.Parse(strIP), 0);
            l.Start();
            // Accepts one connection only. For each reply set it reads one request (up to 64 KB at
            // a time) and then writes its parts with a pause before each one, so separate parts
            // reach the client as separate reads.
            new Thread(() => { var s = l.AcceptSocket(); foreach (var parts in tbReplies) { s.Receive(new byte[65536]); foreach (var tb in parts) { Thread.Sleep(1000); s.Send(tb); } } }) { IsBackground = true }.Start();
            // Returns the port right away; the listener is already started, so a client can
            // connect before the thread calls AcceptSocket.
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        [Fact]
        public void SocketClient_split_and_coalesced_replies()
        {
            byte[] tb9 = pack(9, "一");
            // The first reply is split after its 20th byte. The second reply is two packets sent
            // at once: "二" answers the request and "三" is left over.
            var c = newClient(fakeServer(new[] { tb9.Take(20).ToArray(), tb9.Skip(20).ToArray() }, new[] { pack(0, "二").Concat(pack(0, "三")).ToArray() }));
            // 分两次到达的应答(9)收齐再解
            Assert.Equal("一", c.SendMessage(new Map(), null).get("msg"));
            // 应答与下一条消息一起到达
            Assert.Equal("二", c.SendMessage(new Map(), null).get("msg"));
        }

        [Fact]
        public void MSocketClient_coalesced_reply_busy_close()
        {
            // The second reply is the single byte 8, which the tests below treat as the server
            // closing the connection.
            var mc = new MSocketClient(strIP, fakeServer(new[] { pack(0, "一").Concat(pack(0, "二")).ToArray() }, new[] { new byte[] { 8 } }), false, 4000, 4000);
            Map got = null;
            var ev = new ManualResetEvent(false);
            mc.AutoSocketCallBackEvent += d => { got = (Map)d; ev.Set(); };
            mc.CreateConnect();
            // 应答与推送一起到达：应答返回，推送交给 AutoListen
            Assert.Equal("一", ((Map)mc.SendMessage<Map>(new Map())).get("msg"));
            Assert.True(ev.WaitOne(5000));
            Assert.Equal("二", got.get("msg"));
            // 等待应答时再发请求：系统正忙；服务端发关闭字节：等待中的请求得到"服务器主动关闭"
            Map r = null;
            // Runs on a second thread so that a request is still waiting when the main thread
            // sends another one.
            var t = new Thread(() => r = (Map)mc.SendMessage<Map>(new Map()));
            t.Start();
            // The pause lets the background request start waiting before the second call is made.
            Thread.Sleep(300);
            // A client that is still waiting for a reply turns down a new request at once.
            Assert.Equal("系统正忙...请稍后", ((Map)mc.SendMessage<Map>(new Map())).get("errMsg"));
            t.Join();
            // The close byte arrives as the fake server's reply to the waiting request, and the
            // waiting call returns this error.
            Assert.Equal("服务器主动关闭", r.get("errMsg"));
        }
    }
}
