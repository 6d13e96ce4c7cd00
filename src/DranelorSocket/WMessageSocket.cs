/*
 * Accepts TCP clients on a configured IP and port and serves each one on its own background
 * thread, keyed in the shared SocketCommon registry by remote endpoint plus type.
 * ServiceStartListen must run after the constructor has set ip_ and port_; it first tears down any
 * earlier listener and cleaner, then starts an accept thread and a cleaner thread. Each client
 * thread runs ExecListener, which polls the socket, reads a leading status byte and dispatches on
 * it. Plain data requests are buffered until the announced length is reached and then go to
 * DealWithServiceMessage, which decompresses, decrypts, routes and replies. Threads that end
 * through listed errors, and the accept thread when its loop ends, are queued in threads under
 * readObj, and the cleaner stops them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace pub.DranelorSocket
{
    //socket消息需要转发客户端
    public class WMessageSocket
    {
        // 设定IP：ip_ 和端口号：port_
        private string ip_ = null;
        /// <summary>
        /// Zero counts as unset, and ServiceStartListen refuses to start with it.
        /// </summary>
        private int port_ = 0;

        /// <summary>
        /// Only stores the endpoint; no socket exists until ServiceStartListen is called.
        /// </summary>
        public WMessageSocket(string ip_, int port_)
        {
            this.ip_ = ip_;
            this.port_ = port_;
        }


        /// <summary>
        /// Guards the threads list, which the accept thread, the client threads and the cleaner all
        /// touch.
        /// </summary>
        private readonly object readObj = new object();

        /// <summary>
        /// UTF-8 decodes every received buffer, both for header and handshake checks and for the
        /// decrypted payload.
        /// </summary>
        private System.Text.Encoding encode = System.Text.Encoding.UTF8;

        /// <summary>
        /// Queue of finished threads that the cleaner thread stops and removes.
        /// </summary>
        private List<Thread> threads = new List<Thread>();

        /// <summary>
        /// Runs the blocking Accept loop.
        /// </summary>
        private Thread mainThread = null;
        //池缓存
        private Thread cleanThread = null;

        //消息
        private readonly int intType = 0;

        //控制缓冲池发送速度
        private AutoResetEvent ato = new AutoResetEvent(false);
        /// <summary>
        /// Keeps the cleaner loop running; clearing it ends the cleaner, which sets it back to true
        /// and signals ato as it exits.
        /// </summary>
        private bool bCleanRun = true;

        //A客户端到服务端的链接
        private Socket serverWelcomeSocket = null;


        //开启一个线程，开启贪婪匹配监听线程，监听web客户端的链接
        //需要用户自己去设置端口和主机，还有具体的功能实现
        public void ServiceStartListen()
        {
            // Both checks run before anything is torn down, so a bad configuration leaves a
            // running listener untouched.
            if (string.IsNullOrEmpty(ip_))
                throw new Exception("IP 未设置");
            // Only zero is rejected here; other port values go straight to socket creation.
            if (port_ == 0)
                throw new Exception("port 未设置");
            // 完成Service的初始化socket服务
            try
            {
                // Restart order: stop the cleaner loop, close the old listening socket so its
                // Accept loop ends, stop the cleaner thread, then wait for the cleaner's signal.
                bCleanRun = false;
                SocketCommon.Instance.Stop(serverWelcomeSocket);
                SocketCommon.Instance.StopThread(cleanThread);
                // Waits at most one second for the cleaner to signal ato; on timeout the result is
                // ignored and startup continues.
                ato.WaitOne(1000);
                //开启一个socket作为监听socket
                serverWelcomeSocket = SocketCommon.Instance.CreateServiceSocket(ip_, port_);
                // Re-armed before the new cleaner starts so its loop does not exit at once.
                bCleanRun = true;
                //消息监听线程
                cleanThread = null;

                // Accept loop: each accepted socket is tuned, registered and handed to a new
                // ExecListener thread.
                mainThread = new Thread(() =>
                {

                    //保证监听socket能合理的出现
                    Socket clientSocket = null;
                    try
                    {
                        // Logged once per start, before the first Accept call.
                        Msg("开始监听");
                        //监听消息
                        while ((clientSocket = serverWelcomeSocket.Accept()) != null)
                        {
                            // intType is always 0, so the key is the endpoint text with "0"
                            // appended; a reconnect from the same endpoint yields the same key.
                            string strIP = clientSocket.RemoteEndPoint.ToString() + intType;
                            // Drops any stale entry under the same key before the new model is
                            // registered.
                            SocketCommon.Instance.RemoveModel(strIP);
                            Msg(strIP + "挂起client...");
                            // 120 s send and receive timeouts; the buffers below are 1024*10*1024
                            // = 10,485,760 bytes.
                            clientSocket.SendTimeout = 1000 * 120;
                            clientSocket.ReceiveTimeout = 1000 * 120;
                            clientSocket.SendBufferSize = 1024 * 10 * 1024;
                            clientSocket.ReceiveBufferSize = 1024 * 10 * 1024;
                            //将此句柄放入列表统计
                            InfoModel model = new InfoModel();
                            model.sSocket = clientSocket;
                            model.intSocketType = intType;
                            model.strIP = strIP;
                            //需要将此类型对象转发
                            SocketCommon.Instance.PutModel(strIP, model);
                            // Each client gets its own background thread, with its InfoModel
                            // passed as the thread argument.
                            ParameterizedThreadStart listenParameterizedThreadStart = new ParameterizedThreadStart(ExecListener);
                            Thread threadListener = new Thread(listenParameterizedThreadStart);
                            // 启动线程
                            threadListener.IsBackground = true;
                            // Started after registration, so the model is already findable by key
                            // when its thread begins.
                            threadListener.Start(model);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    //结束监听线程
                    lock (readObj) threads.Add(Thread.CurrentThread);
                });
                // 后台线程
                mainThread.IsBackground = true;
                // 线程的名字
                mainThread.Name = "MessageMain";
                // Starts the accept thread before the cleaner, so the cleaner begins with an empty
                // queue.
                mainThread.Start();
                //超时断开清理过期的连接
                cleanThread = new Thread(() =>
                {
                    // Runs until bCleanRun is cleared by a later ServiceStartListen.
                    while (bCleanRun)
                    {
                        try
                        {
                            // Waits up to 10 s for the list lock; if it is not acquired the loop
                            // simply tries again.
                            if (Monitor.TryEnter(readObj, 10000))
                            {
                                // With nothing queued, it waits one second before polling again.
                                if (threads.Count == 0)
                                    Thread.Sleep(1000);
                                else
                                {
                                    // Removing index i and then decrementing keeps the index at 0,
                                    // so each pass takes the head and the whole list is drained in
                                    // one sweep.
                                    for (int i = 0; i < threads.Count; i++)
                                    {
                                        Thread thread = threads[i];
                                        threads.Remove(threads[i]);
                                        // Stops a thread that queued itself after finishing its
                                        // work.
                                        SocketCommon.Instance.StopThread(thread);
                                        thread = null;
                                        i--;
                                    }//for
                                }
                            }//if
                        }
                        catch (Exception ex)
                        {
                            // Failures are logged and the loop keeps running.
                            setLog.Info("killThreadException", ex.ToString());
                        }
                        finally
                        {
                            //释放
                            if (Monitor.IsEntered(readObj)) Monitor.Exit(readObj);
                        }
                    }
                    // Resets the flag and signals ato so a pending restart's WaitOne returns
                    // early.
                    bCleanRun = true;
                    //控制器通知可以开始下一轮检测
                    ato.Set();
                });
                // Background, so it does not keep the process alive.
                cleanThread.IsBackground = true;
                cleanThread.Start();
            }
            catch (Exception)
            {
                // Any startup failure is swallowed; the caller gets no exception and the listener
                // may not be running.
                GC.Collect();
            }
        }

        //正在保持链接的线程
        private void ExecListener(object model)
        {
            //10分钟一次心跳
            DateTime lastDt = DateTime.Now;
            // Leaves only by break, on disconnect or handshake, or by return on the listed fatal
            // errors.
            while (true)
            {
                string strIPM = "";
                try
                {
                    //休息减缓cup占用率--这是一个很耗时的链接监听
                    Thread.Sleep(100);
                    // Locks on the client's model for up to 600000 ms (10 min); on timeout it logs
                    // and retries on the next pass.
                    if (!Monitor.TryEnter(model, 600000))
                    {
                        //死锁
                        setLog.Info("DeathLock", "ExecListener");
                    }
                    else
                    {
                        //获取list缓存
                        Socket serMsgSocket = (model as InfoModel).sSocket;
                        //对方链接状态
                        if (serMsgSocket == null || serMsgSocket.Connected == false)
                        {
                            // A null or disconnected socket unregisters the client and ends this
                            // thread.
                            SocketCommon.Instance.RemoveModel((model as InfoModel).strIP);
                            break;
                        }
                        else if (serMsgSocket.Connected)
                        {
                            // No buffered bytes means the client is idle; only the heartbeat check
                            // runs.
                            if (serMsgSocket.Available == 0)
                            {
                                //10分钟一次心跳包
                                if ((DateTime.Now - lastDt).TotalMinutes >= 10)
                                {
                                    //心跳包
                                    lastDt = DateTime.Now;
                                    // Heartbeat sent with type 4 after 10 idle minutes; lastDt is
                                    // reset both here and on every receipt.
                                    SocketCommon.Instance.SendMessage((model as InfoModel),
                                        setLog.writeMapSuccess("PC离线状态" + (model as InfoModel).strIP), 4);
                                }
                            }
                            else
                            {//抓包
                                // Any incoming data counts as activity and postpones the
                                // heartbeat.
                                lastDt = DateTime.Now;
                                //为客户端显性化
                                byte[] client_receive = new byte[serMsgSocket.Available];
                                // Reads exactly what is buffered now; a message split across reads
                                // is pieced together by the accumulation further down.
                                int recv = serMsgSocket.Receive(client_receive);
                                //转换字符串 转换成字节数组
                                List<byte> rDatas = client_receive.ToList<byte>();
                                // The decoded text is used for handshake and header detection, and
                                // the raw bytes for payload.
                                string strResult = encode.GetString(rDatas.ToArray());
                                //ws生成请求字符串生成握手请求
                                if (strResult.Contains("Sec-WebSocket-Key"))
                                {
                                    //发送一个50x的错误代码
                                    serMsgSocket.Send(SocketCommon.Instance.PackHandShakeData(SocketCommon.Instance.GetSecKeyAccetp(strResult)));
                                    // Browser WebSocket clients get a handshake reply followed by
                                    // one error frame, then are dropped.
                                    serMsgSocket.Send(SocketCommon.Instance.PackData("\"result\",\"sysMsg\":\"内部抛出错误\",\"errMsg\":\"系统拒绝链接\""));

                                    // Unregisters the browser client before this thread ends.
                                    SocketCommon.Instance.RemoveModel((model as InfoModel).strIP);
                                    break;
                                }

                                //新指令开始：空闲状态或者收到新的数据头
                                if ((model as InfoModel).intReadStatus == -1 || strResult.Contains("<intDataLen>"))
                                {
                                    // The first byte is the status code: it is removed from both
                                    // the text and the byte list and stored as intReadStatus, so a
                                    // buffer starting with byte 2 selects binding.
                                    strResult = strResult.Remove(0, 1);
                                    (model as InfoModel).ArrayRecieveData.Clear();
                                    (model as InfoModel).intReadStatus = -1;
                                    (model as InfoModel).intReadStatus = rDatas[0];
                                    // Keeps the received count in step with the byte just removed.
                                    recv--;
                                    //清理掉最前面的一个
                                    rDatas.RemoveAt(0);
                                }

                                // -1 means idle; every completed request sets it back to -1 so the
                                // next buffer starts with a fresh status byte.
                                int intReadStatus = (model as InfoModel).intReadStatus;
                                // Reply map filled by whichever case runs.
                                Map mapData = new Map();
                                switch (intReadStatus)
                                {
                                    // Status 4 is accepted and ignored.
                                    case 4:
                                        break;
                                    // Status 3 returns the full user list, but only to a client
                                    // that has already bound through status 2.
                                    case 3:
                                        //请求全量用户：只给已绑定(op 2)的客户端
                                        if ((model as InfoModel).mUserInfo == null)
                                            mapData = setLog.writeMapError("未绑定用户");
                                        else
                                            mapData.put("data", valueControler.GetJsonString(SocketCommon.Instance.getUserList()));
                                        (model as InfoModel).ArrayRecieveData.Clear();
                                        (model as InfoModel).intReadStatus = -1;
                                        // Sent after the state is reset to idle, so the next
                                        // buffer starts a new request.
                                        SocketCommon.Instance.SendMessage((model as InfoModel), mapData);
                                        break;
                                    // Status 1 has two uses: while a file stream is open it
                                    // receives file bytes, otherwise it returns the IP list.
                                    case 1:
                                        if ((model as InfoModel).fStream != null)
                                        {//接收文件：写入收到的字节，回传进度(3)，收满 intFileSize 后关闭文件并应答
                                            // Writes no more than what is still owed; with
                                            // intDataLen 1000, 900 already received and a 300-byte
                                            // chunk, 100 bytes are written and the rest are
                                            // dropped.
                                            int intWrite = (int)Math.Min(rDatas.Count, (model as InfoModel).intDataLen - (model as InfoModel).intSumDataLen);
                                            (model as InfoModel).fStream.Write(rDatas.ToArray(), 0, intWrite);
                                            (model as InfoModel).intSumDataLen += intWrite;
                                            // Progress is reported with type 3 after every chunk.
                                            mapData.put("intSumDataLen", (model as InfoModel).intSumDataLen);
                                            mapData.put("intFileSize", (model as InfoModel).intDataLen);
                                            SocketCommon.Instance.SendMessage((model as InfoModel), mapData, 3);
                                            // Until the announced size is reached, the stream
                                            // stays open for the next chunk.
                                            if ((model as InfoModel).intSumDataLen < (model as InfoModel).intDataLen)
                                                break;
                                            // Name and length are read from the stream before
                                            // GCCollection releases the transfer state.
                                            Map mapFile = setLog.writeMapSuccess(new Map { { "strFileName", (model as InfoModel).fStream.Name }, { "intFileSize", (model as InfoModel).fStream.Length } });
                                            (model as InfoModel).GCCollection();
                                            // A short pause so the final progress message and the
                                            // completion reply arrive separately.
                                            Thread.Sleep(100);//进度与应答分开到达
                                            SocketCommon.Instance.SendMessage((model as InfoModel), mapFile);
                                            break;
                                        }
                                        //请求全量IP
                                        List<string> listIP = SocketCommon.Instance.getIPList();
                                        // The IP list from the registry is returned as JSON text.
                                        mapData.put("data", valueControler.GetJsonString(listIP));
                                        (model as InfoModel).ArrayRecieveData.Clear();
                                        (model as InfoModel).intReadStatus = -1;
                                        // The state was reset to idle before this reply is sent.
                                        SocketCommon.Instance.SendMessage((model as InfoModel), mapData);
                                        break;
                                    // Covers status 2 and every other status not handled above.
                                    default:
                                        //确认发送头--并且处于读取状态
                                        if (strResult.Contains("<intDataLen>"))
                                        {
                                            (model as InfoModel).intDataLen = Convert.ToInt32(strResult.Split(new string[] { "<intDataLen>" }, StringSplitOptions.RemoveEmptyEntries)[0]);
                                            // With a header such as "1234<intDataLen>", the
                                            // announced length is 1234, and 4 digits plus
                                            // intWithLen bytes are stripped before the payload.
                                            rDatas.RemoveRange(0, (model as InfoModel).intDataLen.ToString().Length + (model as InfoModel).intWithLen);
                                        }

                                        switch (intReadStatus)
                                        {
                                            // Binding expects the whole payload in a single read:
                                            // decompress, decrypt, parse, then store the client's
                                            // IP and token on the model.
                                            case 2://绑定信息
                                                (model as InfoModel).mUserInfo = valueControler.ObjectToMap(SecurityEncrypt.Decrypt(encode.GetString(valueControler.tbDecompressData(rDatas.ToArray()))));
                                                (model as InfoModel).mUserInfo.put("strIP", (model as InfoModel).strIP);
                                                (model as InfoModel).strToken = (model as InfoModel).mUserInfo.get("strToken");
                                                (model as InfoModel).GCCollection();
                                                //绑定事件
                                                SocketCommon.Instance.SendMessage((model as InfoModel), setLog.writeMapSuccess("绑定成功"));
                                                // The binding success reply goes back to the same
                                                // client.
                                                break;
                                            // Any other status is a data request whose chunks are
                                            // appended until the announced length is reached.
                                            default://读取流程统一控制

                                                //累计长度
                                                (model as InfoModel).intSumDataLen += rDatas.Count;
                                                (model as InfoModel).ArrayRecieveData.AddRange(rDatas.ToArray());
                                                // Called after every chunk; it acts only once the
                                                // length is complete.
                                                DealWithServiceMessage((model as InfoModel));
                                                break;
                                        }
                                        // Ends the outer switch for every status that reaches this
                                        // branch.
                                        break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ep)
                {
                    // Logs the client key and error text before the error is handled.
                    Msg("ip=" + (model as InfoModel).strIP + " result1=" + strIPM + " Exception" + ep.Message);
                    try
                    {
                        // Matches the exception message text exactly; any other text falls to
                        // default, where it is reported to the client and the loop continues.
                        switch (ep.Message)
                        {
                            case "GZip 头中的幻数不正确。请确保正在传入 GZip 流。":
                            case "Masked frame from server":
                            case "无法访问已释放的对象。\r\n对象名:“System.Net.Sockets.Socket”。":
                            case "远程主机强迫关闭了一个现有的连接。":
                            case "您的主机中的软件中止了一个已建立的连接。":
                                //需要断开的异常处理
                                SocketCommon.Instance.RemoveModel((model as InfoModel).strIP);
                                // Queues this thread for the cleaner and leaves without replying.
                                lock (readObj) threads.Add(Thread.CurrentThread);
                                return;
                            default:
                                // Non-fatal errors are sent back to the client as an error map.
                                SocketCommon.Instance.SendMessage((model as InfoModel), setLog.writeMapError(ep.Message));
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while reporting the error is only logged.
                        Msg("ExceptionListener=" + ex.ToString());
                    }
                }
                finally
                {
                    // Releases the lock only if it is held, since TryEnter may have timed out.
                    if (Monitor.IsEntered(model)) Monitor.Exit(model);
                }
            }
        }

        /// <summary>
        /// Completes a buffered request once every announced byte has arrived.
        /// </summary>
        private void DealWithServiceMessage(InfoModel model)
        {
            // Runs only when the accumulated count equals the announced length exactly; otherwise
            // it waits for more chunks.
            if (model.intSumDataLen == model.intDataLen)
            {
                //拿到最后一次请求数据--根据会话生成唯一的key
                byte[] DCRecieveData = valueControler.tbDecompressData(model.ArrayRecieveData.ToArray());
                //转换
                model.strRecieveData = SecurityEncrypt.Decrypt(encode.GetString(DCRecieveData));
                // The decrypted request text is logged in full.
                Msg(model.strRecieveData);
                // The decrypted text is parsed into a map so its keys select the handler.
                var map = valueControler.ObjectToMap(model.strRecieveData);
                // The reply goes to the sender unless strOtherClientIP names another registered
                // client.
                var strIP = model.strIP;
                if (map.containKey("strOtherClientIP"))
                    strIP = map.getWithClearKey("strOtherClientIP");
                // Handler order: strSysCode first, then strMethod or uid, otherwise the text is
                // echoed back as data.
                Map mapReturnData = null;
                if (map.containKey("strSysCode"))
                    mapReturnData = SocketCommon.Instance.SocketThirdPlatformsAjaxRequest(map);
                else
                    if (map.containKey("strMethod") || map.containKey("uid"))
                    mapReturnData = SocketCommon.Instance.SocketAjaxRequest(map);
                else
                {
                    //都不包含认为只是转发字符串消息
                    mapReturnData = new Map();
                    // Echo fallback: the decrypted text is returned unchanged as data.
                    mapReturnData.put("data", model.strRecieveData);
                }


                //下一个事务--注意事务可能会在同意socket会话中接受到
                if (!map.containKey("setSKStatus"))
                    model.GCCollection();
                else
                    //连续事务情况下需要清除上一步事务全部内容
                {
                    // setSKStatus puts the session straight into a new status, so the following
                    // chunks skip the header and are counted from zero.
                    model.GCCollection();
                    model.ArrayRecieveData.Clear();
                    model.intSumDataLen = 0;
                    model.intReadStatus = Convert.ToInt32(map.get("setSKStatus"));
                    if (model.intReadStatus == 1)
                    {//文件：之后的字节写入 strNewPath + strNewFileName，须在服务端 socketFolder 文件夹内(未设置时为当前目录)
                        // The base folder is the full path of the socketFolder setting with a
                        // trailing separator; appending "." resolves a missing setting to the
                        // current directory.
                        string strFolder = System.IO.Path.GetFullPath(System.Configuration.ConfigurationManager.AppSettings["socketFolder"] + ".").TrimEnd('/', '\\') + System.IO.Path.DirectorySeparatorChar;
                        // Both the directory and the file path must sit under the base folder; the
                        // trailing separator keeps a sibling such as "data2" from passing as
                        // "data".
                        if (!(System.IO.Path.GetFullPath(map.get("strNewPath") + ".") + System.IO.Path.DirectorySeparatorChar).StartsWith(strFolder) || !System.IO.Path.GetFullPath(map.get("strNewPath") + map.get("strNewFileName")).StartsWith(strFolder))
                            throw new Exception("保存路径不在socketFolder内");
                        // Creates the target directory, including any missing parents, before the
                        // file is opened.
                        System.IO.Directory.CreateDirectory(map.get("strNewPath"));
                        // FileMode.Create replaces an existing file of the same name.
                        model.fStream = new System.IO.FileStream(map.get("strNewPath") + map.get("strNewFileName"), System.IO.FileMode.Create);
                        // intDataLen now holds the file size that the status 1 branch counts
                        // against.
                        model.intDataLen = Convert.ToInt64(map.get("intFileSize"));
                    }
                }

                //判断此对象是否是当前ip链接的model
                if (strIP != model.strIP)
                {
                    //转发类型的Ajax需要发送到指定用户
                    var modelOther = SocketCommon.Instance.GetModel(strIP);
                    // Forwards the result to the other client; the sender gets a type 9 success
                    // notice instead.
                    bool bSend = SocketCommon.Instance.SendMessage(modelOther, mapReturnData);
                    SocketCommon.Instance.SendMessage(model, setLog.writeMapSuccess("success"), 9);//给自己返回发送完毕状态
                }
                else
                {
                    // The reply goes back to the client that made the request.
                    SocketCommon.Instance.SendMessage(model, mapReturnData);
                }
            }
        }

        /// <summary>
        /// Closes only the listening socket; client threads and the cleaner keep running.
        /// </summary>
        public void Stop()
        {
            SocketCommon.Instance.Stop(serverWelcomeSocket);
        }

        /// <summary>
        /// Every message goes to the log under the "Msg" category.
        /// </summary>
        private void Msg(string result)
        {
            setLog.Info("Msg", result);
        }
    }
}
