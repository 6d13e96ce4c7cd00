/*
 * A TCP client that sends one framed request at a time and reads framed replies, and can also poll
 * the socket for messages the server sends on its own. Each frame is an operation byte, the body
 * length as decimal text, the <intDataLen> marker, then a compressed, encoded JSON body.
 * SendMessage runs the request on a worker thread and waits on an AutoResetEvent. AutoListen runs
 * a background loop that passes unsolicited messages to AutoSocketCallBackEvent. Both read through
 * loopListener under lock(this), and the bReady and bSend flags decide which of them may read, so
 * the listener does not take a request's reply.
 */
namespace pub.NORVIVIASocket
{
    using global::pub.DranelorSocket;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;

    public class MSocketClient
    {
        /// <summary>
        /// Raised by the auto-listen thread with the message it read, or with null when the loop
        /// ended because bReady was set.
        /// </summary>
        public event AutoSocketCallBack AutoSocketCallBackEvent;

        private IPEndPoint enp = null;

        /// <summary>
        /// Holds the socket and the receive state that loopListener carries between calls: leftover
        /// bytes, the read status byte and the expected body length.
        /// </summary>
        private InfoModel model = new InfoModel();

        private string ip_;
        private int port_;

        /// <summary>
        /// Set by the send worker when it has a result or has failed; each CreateConnect disposes
        /// the old event and makes a new one.
        /// </summary>
        private AutoResetEvent ato = null;
        private Thread autoListenThread = null;
        private Thread msgThread = null;
        private bool bAutoConnect = true;
        private int intSendTimeOut;
        private int intRecieveTimeOut;
        /// <summary>
        /// True while a SendMessage is in flight; a second call gets a busy error map instead of
        /// waiting.
        /// </summary>
        private bool bSend = false;
        /// <summary>
        /// Tells the auto-listen loop to stop reading, so the reply to a pending request is left
        /// for the send worker.
        /// </summary>
        private bool bReady = false;
        /// <summary>
        /// Counts null results and is not reset on success, so the sixth null since the last reset
        /// returns the disconnect message and resets the count.
        /// </summary>
        private int intRequestError = 0;

        public void CreateConnect()
        {
            Thread.Sleep(1000);

            // Releases the previous connection and disposes the old event, so the new event has to
            // be created after this call.
            GCCollection();

            ato = new AutoResetEvent(false);
            // Both buffers are 2 MB (2048 * 1024 bytes); the timeouts come from the constructor.
            model.sSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                SendTimeout = intSendTimeOut,
                ReceiveTimeout = intRecieveTimeOut,
                ReceiveBufferSize = 2048 * 1024,
                SendBufferSize = 2048 * 1024
            };
            // A failed Connect throws, and when SendMessage reconnects, the exception reaches
            // SendMessage's caller.
            model.sSocket.Connect(enp);

            model.strIP = ip_;

            Msg("开始监听" + model.sSocket.LocalEndPoint.ToString());
            Thread.Sleep(2000);
        }

        public object SendMessage<T>(dynamic map,int intOper = 0, int intRequestTimeout = 0)
        {
            // A zero timeout falls back to the send timeout, which is 12000 ms by default.
            if (intRequestTimeout == 0) intRequestTimeout = intSendTimeOut;

            if (model.sSocket == null || !model.sSocket.Connected)
            {
                if (bAutoConnect)
                {
                    CreateConnect();
                }
                else return setLog.writeMapError("服务端已掉线");
            }

            if (bSend)
            {
                return setLog.writeMapError("系统正忙...请稍后");
            }
            else
            {
                bSend = true;
                lock (this) bReady = true;//等自动监听正在进行的读取结束，之后的应答不再被它取走

                Map res = null;

                msgThread = new Thread(delegate ()
                {
                    List<byte> allBuffer = new List<byte>();
                    // Example frame: a 1500-byte body is sent as the byte intOper, then the text
                    // "1500<intDataLen>", then the 1500 body bytes.
                    allBuffer.Add((byte)intOper);

                    Msg(valueControler.GetJsonString(map));

                    // The body is JSON, encoded by SecurityEncrypt, turned into UTF-8 bytes, then
                    // compressed; loopListener undoes these steps in reverse order.
                    byte[] mBytes = valueControler.tbCompressData(Encoding.UTF8.GetBytes(SecurityEncrypt.Encode(valueControler.GetJsonString(map))));
                    allBuffer.AddRange(Encoding.UTF8.GetBytes(mBytes.Length + "<intDataLen>"));
                    allBuffer.AddRange(mBytes);

                    Msg("准备执行");
                    try
                    {
                        model.sSocket.Send(allBuffer.ToArray());

                        Msg("等待请求");

                        DateTime tmSend = DateTime.Now;

                        // Polls until a reply arrives or intRecieveTimeOut has passed since the
                        // send. Each poll gives loopListener intRequestTimeout minus 3000 ms (9000
                        // ms with the defaults) to finish a message it has started.
                        while (res == null && (tmSend.AddMilliseconds(intRecieveTimeOut) - DateTime.Now).TotalSeconds > 0 ) {
                            res = loopListener(intRequestTimeout - 3000);
                        }

                        // Wakes SendMessage as soon as there is a result, instead of letting it
                        // wait out the full timeout.
                        ato.Set();
                    }
                    catch (Exception ex)
                    {
                        res = setLog.writeMapError(ex.Message, ex.ToString());

                        Msg("等待请求出现异常" + ex.ToString());

                        ato.Set();

                        model.GCCollection(true);//只释放连接，等待中的调用方还要用 ato
                    }
                });
                msgThread.IsBackground = true;
                msgThread.Start();
                          
                // Waits up to intRequestTimeout, then once more up to intRecieveTimeOut if the
                // worker is still alive, so with the defaults a stuck request blocks for up to 24
                // seconds.
                ato.WaitOne(intRequestTimeout);

                if (msgThread.IsAlive)
                    ato.WaitOne(intRecieveTimeOut);

                msgThread.Abort();
                msgThread = null;

                bSend = false;

                if (res == null)
                {
                    intRequestError++;

                    if (intRequestError > 5)
                    {
                        intRequestError = 0;
                        return setLog.writeMapError("链接断开，请重新执行");
                    }
                    else
                        return setLog.writeMapError("访问超时.207");
                }
                else
                {
                    // Lets background reading resume; the auto-listen loop exits while bReady is
                    // set, so AutoListen is called again.
                    bReady = false;

                    AutoListen();

                    return res;
                }
            }
        }

        /// <summary>
        /// A previous listener thread in any state other than Stopped makes this return without
        /// creating another.
        /// </summary>
        public void AutoListen()
        {
            if (autoListenThread != null)
            {
                if (autoListenThread.ThreadState == ThreadState.Stopped)
                {
                    autoListenThread.Abort();
                    autoListenThread = null;
                }
                else
                {
                    return;
                }
            }
            autoListenThread = new Thread(delegate ()
            {
                if (!bReady)
                {
                    Map res = null;

                    while (!bReady && res == null)
                    {
                        try
                        {
                            if (model.sSocket != null && model.sSocket.Connected)
                            {
                                // bReady is checked again inside the lock because SendMessage sets
                                // it under the same lock, so no new read starts once a request has
                                // claimed the socket.
                                lock (this) if (!bReady) res = loopListener(intRecieveTimeOut - 3000);

                                // There is a 2-second pause between polls, so an unsolicited
                                // message can wait that long before it is read.
                                Thread.Sleep(2000);
                            }
                            else Thread.Sleep(2000);//连接已释放：等重新连接，不空转
                        }
                        catch (Exception ex)
                        {
                            // An exception is logged and the loop keeps polling.
                            setLog.Info("AutoListenException", ex.ToString());
                        }
                    }

                    // res is null here when the loop ended because bReady was set.
                    if (AutoSocketCallBackEvent != null)
                        AutoSocketCallBackEvent(res);
                }
            });

            if (!bReady && !bSend)
            {
                autoListenThread.IsBackground = true;
                autoListenThread.Start();
            }
        }

        /// <summary>
        /// Reads at most one framed message and returns it as a map, as an error map, or as null
        /// when nothing is waiting; state for a partly read frame stays in model between calls.
        /// </summary>
        private dynamic loopListener(int intRequestTimeout)
        {
            lock (this)
            {
                DateTime tmStart = DateTime.Now;

                Thread.Sleep(10);
                int availableByteCount = model.sSocket.Available;
                // Returns null when the socket is empty and the bytes left from the last read hold
                // no header.
                if (availableByteCount == 0 && !Encoding.UTF8.GetString(model.ArrayRecieveData.ToArray()).Contains("<intDataLen>")) return null;

                DateTime tmReceive = DateTime.Now;
                byte[] availableBytes = new byte[availableByteCount];
                int iBytesRec = availableByteCount == 0 ? 0 : model.sSocket.Receive(availableBytes);

                // A lone 0x08 byte is the server's close signal: the connection is released and an
                // error map with bStop set to true is returned.
                if (iBytesRec == 1 && availableBytes[0] == 0x08)
                {
                    model.GCCollection(true);//只释放连接，等待中的调用方还要用 ato

                    Msg(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ",服务器主动关闭");

                    dynamic mapStop = setLog.writeMapError("服务器主动关闭");
                    mapStop.put("bStop", true);
                    return mapStop;
                }

                List<byte> allBuffer = model.ArrayRecieveData.Concat(availableBytes).ToList();//上次多收的下一条消息在前
                model.ArrayRecieveData.Clear();

                string strReceived = Encoding.UTF8.GetString(allBuffer.ToArray());

                // The check comes down to this: no message is in progress, or a new header is
                // present. The first byte is then the status byte, and it is removed from both the
                // string and the buffer.
                if ((model.intReadStatus == -1) || (model.intReadStatus != -1 && strReceived.Contains("<intDataLen>")))
                {
                    Msg("开始接收" + model.strIP);

                    model.GCCollection();

                    strReceived = strReceived.Remove(0, 1);

                    model.intReadStatus = System.Convert.ToInt32(allBuffer[0]);
                    allBuffer.RemoveAt(0);
                }

                if (strReceived.Contains("<intDataLen>"))
                {
                    model.intDataLen = System.Convert.ToInt32(strReceived.Split(new string[] { "<intDataLen>" }, StringSplitOptions.RemoveEmptyEntries)[0]);

                    // The header is the digit count plus model.intWithLen bytes; for intDataLen
                    // 1500 that is 4 + intWithLen. A header longer than the bytes received so far
                    // returns an error map.
                    int intHeadLen = model.intDataLen.ToString().Length + model.intWithLen;
                    if (model.intDataLen < 0 || intHeadLen < 0 || intHeadLen > allBuffer.Count)
                        return setLog.writeMapError("数据长度无效");

                    //去除开头200+分隔符
                    allBuffer.RemoveRange(0, intHeadLen);
                }

                // The timeout counts from the start of this call, not from the last byte received.
                while (allBuffer.Count < model.intDataLen)
                {
                    if (model.intDataLen < 0 || allBuffer.Count > model.intDataLen)
                        return setLog.writeMapError("数据长度无效");

                    availableByteCount = model.sSocket.Available;
                    if ((DateTime.Now - tmStart.AddMilliseconds(intRequestTimeout)).TotalSeconds > 0)
                        return setLog.writeMapError("请求超时");

                    if (availableByteCount > 0)
                    {
                        availableBytes = new byte[availableByteCount];
                        int intRec = model.sSocket.Receive(availableBytes);
                        allBuffer.AddRange(availableBytes.Take(intRec));
                    }
                    Thread.Sleep(10);
                }
                //同一次收到的下一条消息留到下次读取
                model.ArrayRecieveData.AddRange(allBuffer.Skip((int)model.intDataLen));
                // With intDataLen 1500 and 1600 bytes buffered, 100 bytes go to ArrayRecieveData
                // and exactly 1500 are left to decompress.
                allBuffer.RemoveRange((int)model.intDataLen, allBuffer.Count - (int)model.intDataLen);

                string tbResponse = SecurityEncrypt.Decrypt(Encoding.UTF8.GetString(valueControler.tbDecompressData(allBuffer.ToArray())));

                Msg("strRecieveData =" + tbResponse);

                dynamic map = valueControler.ObjectToMap(tbResponse);
                // intWaitTime is the number of seconds from the first receive in this call to the
                // parsed result.
                map.put("intWaitTime", (DateTime.Now - tmReceive).TotalSeconds);

                return map;
            }
        }


        private void Msg(string msg)
        {
            setLog.Info("ClientMsg", msg);
        }

        /// <summary>
        /// CreateConnect calls this before each connect.
        /// </summary>
        public void GCCollection()
        {
            if(model!=null)  model.GCCollection(true);

            if (ato != null)
            {
                ato.Close();
                ato.Dispose();
                ato = null;
            }
        }

        public MSocketClient(string ip_, int port_, bool bAutoConnect = true, int intSendTimeOut = 12000, int intRecieveTimeOut = 12000)
        {
            this.ip_ = ip_;
            this.port_ = port_;
            this.bAutoConnect = bAutoConnect;
            this.intSendTimeOut = intSendTimeOut;
            this.intRecieveTimeOut = intRecieveTimeOut;

            // IPAddress.Parse throws on a malformed address; no connection is made until
            // CreateConnect.
            enp = new IPEndPoint(IPAddress.Parse(this.ip_), this.port_);
        }
    }
}
