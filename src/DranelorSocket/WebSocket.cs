/*
 * Accepts TCP clients on the configured IP and port and runs a WebSocket-style session for each
 * one on its own background thread. Each session first waits for a handshake request and answers
 * it. It then polls the socket once a second, decodes each incoming frame, passes it to
 * SocketCommon.Instance.SocketAjaxRequest and sends back the result. Threads that finish add
 * themselves to a shared list guarded by readObj, and a cleaner thread empties that list and stops
 * each thread through SocketCommon.Instance.StopThread.
 */
using pub;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Threading;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

namespace pub.DranelorSocket
{
    public class WebSocket
    {
        /// <summary>
        /// Guards the threads list; the cleaner takes it with Monitor.TryEnter, and every other
        /// path takes it with lock.
        /// </summary>
        private readonly object readObj = new object();
        Encoding encode = Encoding.UTF8;
        /// <summary>
        /// Threads that have finished their work and wait for the cleaner to stop them: both the
        /// accept thread and each client handler add themselves here on exit.
        /// </summary>
        private List<Thread> threads = new List<Thread>();
        Thread mainThread = null;
        Thread cleanThread = null;
        readonly int intType = 2;
        /// <summary>
        /// The cleaner sets this after each pass and again when it exits; ServiceStartListen waits
        /// on it for up to one second so an old cleaner can finish.
        /// </summary>
        AutoResetEvent ato = new AutoResetEvent(false);
        bool bCleanRun = true;
        TcpListener serverWelcomeSocket = null;
        string ip_ = null;
        int port_ = 0;
        public WebSocket(string ip_, int port_)
        {
            this.ip_ = ip_;
            this.port_ = port_;
        }
        /// <summary>
        /// 服务启动监听
        /// </summary>
        public void ServiceStartListen()
        {
            // Both checks throw before anything is stopped or created; a port of 0 counts as
            // unset.
            if (string.IsNullOrEmpty(ip_))
            {
                throw new System.Exception("IP 未设置");
            }
            if (port_ == 0)
            {
                throw new System.Exception("port 未设置");
            }
            try
            {
                // Stops the previous cleaner loop, listener and cleaner thread, then waits briefly
                // before binding again, so calling this twice rebinds the same endpoint.
                bCleanRun = false;
                SocketCommon.Instance.Stop(serverWelcomeSocket);
                SocketCommon.Instance.StopThread(cleanThread);
                ato.WaitOne(1000);
                serverWelcomeSocket = SocketCommon.Instance.CreateServiceSocket(ip_, port_, true);
                bCleanRun = true;
                cleanThread = null;
                mainThread = new Thread(() =>
                {
                    Socket sSocket = null;
                    try
                    {
                        Msg("开始监听");
                        // AcceptSocket blocks until a client connects. The loop ends only when it
                        // throws, for example once the listener is stopped; that exception is
                        // swallowed.
                        while ((sSocket = serverWelcomeSocket.AcceptSocket()) != null)
                        {
                            string strIP = sSocket.RemoteEndPoint.ToString() + intType;
                            Msg(strIP + "挂起client...");
                            // Every client gets 120-second send and receive timeouts and 10 MB
                            // buffers.
                            sSocket.SendTimeout = 120 * 1000;
                            sSocket.ReceiveTimeout = 120 * 1000;
                            sSocket.SendBufferSize = 10 * 1024 * 1024;
                            sSocket.ReceiveBufferSize = 10 * 1024 * 1024;
                            InfoModel model = new InfoModel();
                            model.sSocket = sSocket;
                            model.intSocketType = intType;
                            model.strIP = strIP;
                            // The model is registered under its key before its handler thread
                            // starts.
                            SocketCommon.Instance.PutModel(strIP, model); //保存client进hash

                            ParameterizedThreadStart pts = new ParameterizedThreadStart(ExecListener);
                            Thread myThread = new Thread(pts);
                            myThread.IsBackground = true;
                            myThread.Start(model);
                        }
                    }
                    catch (Exception we)
                    {
                    }
                    // Once accepting stops, the accept thread queues itself for the cleaner.
                    lock (readObj) threads.Add(Thread.CurrentThread);
                });
                mainThread.IsBackground = true;
                mainThread.Name = "MessageMain";
                mainThread.Start();
                cleanThread = new Thread(() =>
                {
                    while (bCleanRun)
                    {
                        try
                        {
                            // If the lock is not free within 10 seconds, this pass is skipped, but
                            // the finally block still signals ato.
                            if (Monitor.TryEnter(readObj, 10 * 1000))
                            {
                                if (threads.Count == 0)
                                {
                                    Thread.Sleep(1000);
                                    continue;
                                }
                                else
                                {
                                    // Pauses for up to one second while holding the lock, then
                                    // drains the list.
                                    ato.WaitOne(1000);
                                    // Removing at index i and then decrementing i keeps i at 0, so
                                    // the list is emptied from the front.
                                    for (int i = 0; i < threads.Count; i++)
                                    {
                                        Thread thread = threads[i];
                                        threads.Remove(threads[i]);
                                        SocketCommon.Instance.StopThread(thread);
                                        thread = null;
                                        i--;
                                    }
                                }
                            }
                        }
                        catch (Exception e1)
                        {
                            setLog.Info("killThreadException", e1.ToString());
                        }
                        finally
                        {
                            // Releases the lock only if this pass obtained it, which covers both
                            // the TryEnter timeout and the empty-list continue.
                            if (Monitor.IsEntered(readObj)) Monitor.Exit(readObj);
                            ato.Set();
                        }
                    }
                    // Reached after a restart clears bCleanRun; signals ato so the waiting
                    // ServiceStartListen can go on.
                    bCleanRun = true;
                    ato.Set();
                });
                cleanThread.IsBackground = true;
                cleanThread.Start();
            }
            catch (Exception ew)
            {
                setLog.Info("WebSocket", ew.ToString());
                GC.Collect();
            }
        }

        /// <summary>
        /// Takes the InfoModel as dynamic and locks on it during each step. Phase one performs the
        /// handshake; phase two is the request loop. Every exit removes the model and queues the
        /// current thread for the cleaner.
        /// </summary>
        private void ExecListener(dynamic model)
        {
            DateTime lastDt = DateTime.Now;
            string result1 = "";
            try
            {
                // If the lock is not obtained within 180 seconds, this only logs, and execution
                // continues into the request loop without a handshake.
                if (!Monitor.TryEnter(model, 180 * 1000))
                {
                    setLog.Info("DeathLock", "ExecListener");
                }
                else
                {
                    while (true)
                    {
                        Socket _sSocket = model.sSocket;
                        // The handshake must arrive within 10 minutes of the thread starting. The
                        // loop polls Available without pausing.
                        if ((DateTime.Now - lastDt).TotalMinutes >= 10)
                        {
                            setLog.Info("Exception", "链接超时ExecListener");
                            SocketCommon.Instance.RemoveModel(model.strIP);
                            lock (readObj) threads.Add(Thread.CurrentThread);
                            return;
                        }
                        if (_sSocket.Available > 0)
                        {
                            // Reads all bytes buffered so far and decodes them as UTF-8.
                            byte[] buffs = new byte[_sSocket.Available];
                            _sSocket.Receive(buffs);
                            List<byte> Listbuff = buffs.ToList();
                            string strReceive = encode.GetString(Listbuff.ToArray());

                            // Any request without a Sec-WebSocket-Key header ends the session; the
                            // finally block still releases the model lock.
                            if (!strReceive.Contains("Sec-WebSocket-Key"))
                            {
                                SocketCommon.Instance.RemoveModel(model.strIP);
                                lock (readObj) threads.Add(Thread.CurrentThread);
                                return;
                            }
                            // The handshake reply is sent before the path is checked.
                            _sSocket.Send(SocketCommon.Instance.PackHandShakeData(SocketCommon.Instance.GetSecKeyAccetp(strReceive)));

                            // "GET /chat HTTP/1.1" yields "chat", while "GET / HTTP/1.1" yields an
                            // empty path and ends the session. With no "GET /" at all, index 1
                            // throws and the catch below ends the session.
                            string strPath = strReceive.Split(new string[] { "GET /" }, StringSplitOptions.None)[1].Split(new string[] { " HTTP/1.1" }, StringSplitOptions.None)[0];
                            if (string.IsNullOrEmpty(strPath))
                            {
                                SocketCommon.Instance.RemoveModel(model.strIP);
                                lock (readObj) threads.Add(Thread.CurrentThread);
                                return;
                            }
                            // The path is not used after this check; break leaves the handshake
                            // loop.
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Msg("Connect Exception ip=" + model.strIP + " result1=" + result1 + " Exception" + e.Message);
                SocketCommon.Instance.RemoveModel(model.strIP);
                lock (readObj) threads.Add(Thread.CurrentThread);
                return;
            }
            finally
            {
                if (Monitor.IsEntered(model)) Monitor.Exit(model);
            }
            // Each iteration holds the model lock while it sleeps one second and then polls the
            // socket.
            while (true)
            {
                try
                {
                    if (!Monitor.TryEnter(model, 180 * 1000))
                    {
                        setLog.Info("DeathLock", "ExecListener");
                    }
                    else
                    {
                        Thread.Sleep(1 * 1000);
                        Socket _sSocket = model.sSocket;

                        // Socket.Connected reflects the last operation. Breaking here skips to the
                        // final RemoveModel below.
                        if (!_sSocket.Connected)
                        {
                            SocketCommon.Instance.RemoveModel(model.strIP);
                            lock (readObj) if (!threads.Contains(Thread.CurrentThread)) threads.Add(Thread.CurrentThread);
                            break;
                        }

                        if (_sSocket.Connected)
                        {
                            if (_sSocket.Available == 0)
                            {
                                // After 10 idle minutes it resets lastDt and sends a type-4 status
                                // message, but keeps the connection. With the last data at 12:00,
                                // messages go out at 12:10, 12:20 and so on.
                                if ((DateTime.Now - lastDt).TotalMinutes >= 10)
                                {
                                    lastDt = DateTime.Now;
                                    SocketCommon.Instance.SendMessage(model, setLog.writeMapSuccess(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "离线状态" + model.strIP), 4);
                                }
                                continue;
                            }
                            else
                            {
                                lastDt = DateTime.Now;
                                byte[] Receive_ReadBuffer = new byte[_sSocket.Available];
                                _sSocket.Receive(Receive_ReadBuffer);

                                // Decodes the frame from the received bytes.
                                string strReceive = SocketCommon.Instance.AnalyticData(Receive_ReadBuffer, Receive_ReadBuffer.Length);

                                // A message that yields no map, or an empty map, gets an error
                                // JSON reply, and the loop keeps running.
                                Map map = valueControler.ObjectToMap(strReceive);
                                if (map == null || map.Count == 0)
                                {
                                    SocketCommon.Instance.SendMessage(model, "{\"result\":\"err\",\"errMsg\":\"无效信息\",\"sysMsg\":\"无效信息\"}");
                                    continue;
                                }

                                // The raw text is parsed again for the request call.
                                Map mapResult = SocketCommon.Instance.SocketAjaxRequest(valueControler.ObjectToMap(strReceive));

                                // Echoes strMethod from the request. If the request has no
                                // strMethod but the result has a non-null "param", the value is
                                // read from the request's "param" parsed as a map.
                                if (map.containKey("strMethod"))
                                {
                                    mapResult.put("strMethod", map.get("strMethod"));
                                }
                                else if (mapResult.containKey("param") && mapResult.get("param") != null)
                                {
                                    mapResult.put("strMethod", valueControler.ObjectToMap(map.get("param")).get("strMethod"));
                                }
                                // Copies the request uid into the reply so the client can match
                                // replies to requests.
                                mapResult.put("uid", map.get("uid"));

                                Msg(valueControler.GetJsonString(mapResult));
                                SocketCommon.Instance.SendMessage(model, mapResult);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Msg("ip=" + model.strIP + " result1=" + result1 + " Exception" + e.Message);
                    try
                    {
                        // Matches exact localized exception messages: a disposed socket, a
                        // connection closed by the remote host, and a connection aborted locally.
                        // These three end the session; any other error is sent back to the client
                        // and the loop continues.
                        switch (e.Message)
                        {
                            case "无法访问已释放的对象。\r\n对象名:“System.Net.Sockets.Socket”。":
                            case "远程主机强迫关闭了一个现有的连接。":
                            case "您的主机中的软件中止了一个已建立的连接。":
                                SocketCommon.Instance.RemoveModel(model.strIP);
                                lock (readObj) threads.Add(Thread.CurrentThread);
                                return;
                            default:
                                SocketCommon.Instance.SendMessage(model, setLog.writeMapError(e.Message));
                                break;
                        }
                    }
                    catch (Exception e1)
                    {
                        Msg("MsgExceptionListener=" + e1.ToString());
                    }
                }
                finally
                {
                    if (Monitor.IsEntered(model)) Monitor.Exit(model);
                }
            }
            // Reached only through the disconnect break above.
            SocketCommon.Instance.RemoveModel(model.strIP);
        }

        /// <summary>
        /// Only the listener is stopped here; the cleaner thread and the client threads are left
        /// running.
        /// </summary>
        public void Stop()
        {
            SocketCommon.Instance.Stop(serverWelcomeSocket);
        }
        /// <summary>
        /// Logs every session message under the "WebMsg" tag.
        /// </summary>
        private void Msg(string result)
        {
            setLog.Info("WebMsg", result);
        }
    }
}
