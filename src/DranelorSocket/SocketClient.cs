/*
 * Keeps one TCP connection to a server and exchanges framed messages over it. Each frame is a
 * one-byte operation code, the payload length as decimal text followed by the marker
 * "<intDataLen>", and a payload made from JSON that is encoded and then compressed. CreateConnect
 * opens the socket and starts a background listener thread that rebuilds frames, decodes them and
 * either appends the reply to the shared message list and signals the AutoResetEvent, or passes it
 * to the progress callback. SendMessage puts its request map into that list, sends the frame and
 * waits on the event, so a connection must exist (or bAutoConnect must be set) before requests are
 * made. SendFile first sends the file description as a request, then the raw file bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Configuration;

namespace pub.DranelorSocket
{
    public class SocketClient
    {
        /// <summary>
        /// Signalled by the listener thread when a reply is ready, and waited on by the sending
        /// thread. GCCollection disposes it and sets it to null, and CreateConnect creates it
        /// again.
        /// </summary>
        private AutoResetEvent ato = null;
        private InfoModel model = new InfoModel();//连接信息统一存储对象
        private string ip_ = null;
        private dynamic fileParam;
        /// <summary>
        /// Set by SendFile and invoked by the listener for frames with read status 3.
        /// </summary>
        private Func<object, object> ProcessCallBack;
        private Func<object, object> tbCallBack;
        private int port_ = 0;
        private IPEndPoint enp = null;
        private Thread tRecieve = null;

        /// <summary>
        /// Request and reply handshake shared by the caller and the listener, guarded by locking
        /// the list itself. The caller adds its request map at index 0 and the listener appends the
        /// reply after it, so the number of entries tells SendMessage what happened.
        /// </summary>
        private List<Map> message = new List<Map>();
        /// <summary>
        /// Raised when a request gets no reply and lowered when one does. At 10 or more,
        /// SendMessage releases all connection resources.
        /// </summary>
        private int intError = 0;//接收返回结果报异常的次数

        public SocketClient(string ip_,Int32 port_)
        {
            this.ip_ = ip_;
            this.port_ = port_;//设置远程端口 
        }

        /// <summary>
        /// 是否自动连接，默认未false
        /// </summary>
        public bool bAutoConnect { set; get; }

        /// <summary>
        /// 创建Socket连接
        /// </summary>
        public void CreateConnect()
        {
            // IPAddress.Parse throws on text that is not a valid address, before any existing
            // state is released.
            enp = new IPEndPoint(IPAddress.Parse(ip_), port_);
            //封装IP端口 
          
            GCCollection();//释放资源 
            
            // Must come after GCCollection, because that call disposes the event and sets it to
            // null.
            if (ato == null)
                ato = new AutoResetEvent(false);
            //连接对象 
            model.sSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                SendTimeout = 60000,
                ReceiveTimeout = 120000,
                ReceiveBufferSize = 2 * 1024 * 1024,//接收缓存,集中某个时间段大数据接收,可能会导致服务器响应时间过长,所以加大缓存,
                SendBufferSize = 2 * 1024 * 1024,//发送缓存,同上
            };
            // Blocks until connected and throws if the server cannot be reached, so no listener
            // thread is started for a failed connect.
            model.sSocket.Connect(enp);
            model.strIP = ip_;
            //指定接收线程
            Msg("开始监听" + model.sSocket.LocalEndPoint.ToString());

            // Stops the previous receive thread before a new one is created, so that repeated
            // connects do not leave two listeners reading the same model.
            SocketCommon.Instance.StopThread(tRecieve);
            //将线程定义为后台线程,如果不写这句.加入子线程正在循环,那么主线程关闭以后,其子线程依然继续运行,如果写成,那么不管子线程是否运行完毕,都会和主线程一起结束 
            
            tRecieve = new Thread(delegate()//通过监听线程的Abort()方法可能会导致Socket挂起 
            {
                try
                {
                    SocketListener();//监听数据 
                }
                catch (Exception e_)
                {
                    Msg(e_.Message);
                    GCCollection();//连接出现异常可能是客户端掉线，释放资源 
                    // An exception that ends the listener is recorded as an error map in the
                    // shared list, so a waiting SendMessage can pick it up.
                    lock (message) message.Add(setLog.writeMapError(e_.Message, e_.ToString()));
                }
                finally
                {
                }
            });
            
            // As a background thread it does not keep the process alive after the foreground
            // threads end.
            tRecieve.IsBackground = true;
            tRecieve.Start();
            // Registers again with the user info stored by an earlier BindUserInfo call. If
            // nothing is stored yet, that call only returns an error map.
            BindUserInfo(model.mUserInfo);
        } 

        /// <summary>
        /// Static, so the listener threads of every SocketClient instance in the process take turns
        /// on this one lock.
        /// </summary>
        private static readonly object SynObject = new object();
        /// <summary>
        /// 本条消息的字节收入 ArrayRecieveData，同一次多收的下一条消息留在 tbRest；整包收完时返回 true
        /// </summary>
        private bool addToMessage(List<byte> tbData, List<byte> tbRest)
        {
            // The bytes beyond what the current frame still needs belong to the next frame. For
            // example, with intDataLen 1500, intSumDataLen 1000 and 700 incoming bytes, 500 are
            // kept here and the last 200 go to tbRest.
            tbRest.AddRange(tbData.Skip((int)(model.intDataLen - model.intSumDataLen)));
            tbData = tbData.Take((int)(model.intDataLen - model.intSumDataLen)).ToList();
            model.intSumDataLen += tbData.Count;
            model.ArrayRecieveData.AddRange(tbData.ToArray());
            // True only when the accumulated count has reached exactly the announced length.
            return model.intSumDataLen == model.intDataLen;
        }

        /// <summary>
        /// 监听消息 
        /// </summary>
        private void SocketListener()
        {
            // Time of the last activity. It drives both the heartbeat interval and bStop's
            // one-hour cleanup.
            DateTime dt = DateTime.Now;
            // Holds bytes of a following frame that arrived in the same read. They are put back in
            // front of the next read.
            List<byte> tbRest = new List<byte>();//同一次收到的下一条消息
            while (true)
            {
                Thread.Sleep(10);
                //线程调度,避免出现非可控的情况
                try
                {
                    // If the lock cannot be taken within 60 seconds, the wait is logged and the
                    // event is set to release a waiting sender, then the loop retries.
                    if (!Monitor.TryEnter(SynObject, 60000))
                    {
                        setLog.Info("DeathLock",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "SocketListener");
                        ato.Set();
                        continue;
                    }

                    //判断socket
                    if (bStop(dt))
                    {
                        break;//客户端掉线的话,关闭监听线程,释放socket资源
                    }
                    //判断服务端是否已断开连接
                    if (!model.sSocket.Connected)
                    {
                        continue;//服务端掉线，下次循环时关闭监听线程
                    }

                    // Idles while the socket has nothing to read and no buffered next frame header
                    // is waiting in tbRest.
                    if (model.sSocket.Available == 0 && !Encoding.UTF8.GetString(tbRest.ToArray()).Contains("<intDataLen>"))
                    {
                        // Sends a heartbeat with operation 4 after 10 minutes without any received
                        // data.
                        if ((DateTime.Now - dt).TotalMinutes >= 10)
                        {
                            dt = DateTime.Now;
                            SocketCommon.Instance.SendMessage(model, setLog.writeMapSuccess("离线状态"), 4);//心跳
                        }
                        continue;

                    }

                    dt = DateTime.Now;
                    // While a frame is incomplete, reads at most the missing bytes. For example,
                    // with 1500 announced, 1000 held and 800 available, it reads 500. Otherwise it
                    // reads everything available.
                    byte[] tb = new byte[model.intDataLen > model.intSumDataLen ? Math.Min(model.sSocket.Available, model.intDataLen - model.intSumDataLen) : model.sSocket.Available];//包未收完时只收到包尾
                    // A zero-length buffer happens when only tbRest holds data, and then Receive
                    // is skipped.
                    int intLen = tb.Length == 0 ? 0 : model.sSocket.Receive(tb);//接收服务端发送的数据 
                    // A read of exactly one byte with value 8 is treated as the server closing the
                    // connection, which releases resources and ends the listener.
                    if (intLen == 1 && tb[0] == 8)
                    {
                        GCCollection();
                        Msg(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ",服务器主动关闭");
                        return;//服务端主动关闭
                    }
                    // Buffered leftover bytes go first so that a frame split across reads stays in
                    // order.
                    List<byte> tbData = tbRest.Concat(tb).ToList();//transfer to list
                    tbRest.Clear();
                    string strTest = Encoding.UTF8.GetString(tbData.ToArray());

                    // The first byte of a new frame is its read status. It is removed from both
                    // the byte list and the test string, so the length text comes first.
                    if (model.intReadStatus == -1) //代表第一次收到消息
                    {
                        Msg("开始接收" + model.strIP);//进入等待消息状态
                        model.GCCollection();
                        strTest = strTest.Remove(0, 1);//移除第一个字节
                        model.intReadStatus = tbData[0];
                        intLen--;
                        tbData.RemoveAt(0);
                    }
                    else if (strTest.Contains("<intDataLen>"))//消息拆条
                    {
                        // A buffered or newly received frame header starts a new frame even when a
                        // status is already set.
                        Msg("开始接收" + model.strIP);
                        model.GCCollection();
                        //移除头字节
                        strTest = strTest.Remove(0, 1);
                        model.intReadStatus = tbData[0];
                        intLen--;
                        tbData.RemoveAt(0);
                    }

                    switch (model.intReadStatus)
                    {
                        case 0://字符串,发送Map
                            if (strTest.Contains("<intDataLen>"))
                            {
                                // The length is the decimal text before the first marker. The
                                // header bytes are then removed: the digit count plus
                                // model.intWithLen. For example, for "1500<intDataLen>" that is 4
                                // plus intWithLen.
                                model.intDataLen = Convert.ToInt32(strTest.Split(new string[] { "<intDataLen>" }, StringSplitOptions.RemoveEmptyEntries)[0]);
                                tbData.RemoveRange(0, model.intDataLen.ToString().Length + model.intWithLen);
                            }
                            // Only a complete frame is decompressed, decrypted and turned into a
                            // Map. A partial frame just accumulates.
                            if (addToMessage(tbData, tbRest))//收完整包
                            {
                                byte[] tbUnzip = valueControler.tbDecompressData(model.ArrayRecieveData.ToArray());
                                //解压 

                                model.strRecieveData = SecurityEncrypt.Decrypt(Encoding.UTF8.GetString(tbUnzip));
                                Msg("strRecieveData =" + model.strRecieveData);

                                //将Json字符串还原成Map
                                Map maps = valueControler.ObjectToMap(model.strRecieveData);

                                model.GCCollection();
                                // Appended after the caller's request, which gives SendMessage its
                                // two-entry case.
                                lock (message) message.Add(maps);
                                ato.Set();
                                // Short pause after signalling so the woken sender can read the
                                // list before this thread goes on.
                                Thread.Sleep(100);
                            }
                            break;
                        case 3://文件标识, 发送json
                        case 9:
                            if (strTest.Contains("<intDataLen>"))
                            {
                                model.intDataLen = Convert.ToInt32(strTest.Split(new string[] { "<intDataLen>" }, StringSplitOptions.RemoveEmptyEntries)[0]);
                                tbData.RemoveRange(0, model.intDataLen.ToString().Length + model.intWithLen);
                            }
                            // Read statuses 3 and 9 share the same header and accumulation steps.
                            // They differ only in where the decoded map goes.
                            if (!addToMessage(tbData, tbRest))
                                break;//分段到达：收完整包再解压
                            string strJson = SecurityEncrypt.Decrypt(Encoding.UTF8.GetString(valueControler.tbDecompressData(model.ArrayRecieveData.ToArray())));
                            Msg(strJson);
                            // Status 9 is treated like a normal reply and wakes the sender, which
                            // is how SendFile receives the result after the raw file bytes.
                            if (model.intReadStatus == 9)//转发完毕：服务端的应答
                            {
                                lock (message) message.Add(valueControler.ObjectToMap(strJson));
                                ato.Set();
                            }
                            else
                            {
                                // Status 3 is not added to the list. It only reaches the progress
                                // callback, if one was set.
                                ProcessCallBack?.Invoke(valueControler.ObjectToMap(strJson));
                            }
                            model.GCCollection();
                            break;
                        case 4://通讯发生异常,发送Map 
                            if (strTest.Contains("<intDataLen>"))
                            {
                                model.intDataLen = Convert.ToInt32(strTest.Split(new string[] { "<intDataLen>" }, StringSplitOptions.RemoveEmptyEntries)[0]);
                                tbData.RemoveRange(0, model.intDataLen.ToString().Length + model.intWithLen);
                            }
                            if (!addToMessage(tbData, tbRest))
                                break;//分段到达：收完整包再解压
                            strJson = SecurityEncrypt.Decrypt(Encoding.UTF8.GetString(valueControler.tbDecompressData(model.ArrayRecieveData.ToArray())));
                            Msg(strJson);
                            model.GCCollection();
                            // Status 4 frames are decoded and logged, and their content is not
                            // stored. The signal lets a waiting sender go on and find no reply.
                            ato.Set();
                            break;
                        default:
                            Msg("intSocketType="+model.intSocketType + ",intReadStatus=" + model.intReadStatus + "异常" + strTest);
                            break;
                    }   
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    if (Monitor.IsEntered(SynObject)) Monitor.Exit(SynObject);
                }
            }
            // Runs when bStop ends the loop. It releases a sender that is still waiting on the
            // event.
            ato?.Set();//socket非正常状态下 释放主线程(清理时已释放过则为null)
        }


        /// <summary>
        /// 向服务端发送请求,阻塞线程,最大接收次数not_null
        /// </summary>
        /// <param name="map">传入的map，可以null</param>
        /// <param name="intOper">动作类型</param>
        /// <param name="tbCallBack">返回值回调</param>
        /// <returns>返回Map</returns>
        public Map SendMessage(Map map, byte intOper, Func<object, object> tbCallBack)
        {
            DateTime dtBegin = DateTime.Now;
            Map mRst = null;
            try
            {
                // Without a connected socket, the request either reconnects (bAutoConnect) or
                // returns an error map immediately.
                if (model.sSocket == null || !model.sSocket.Connected)
                {
                    lock (message) message.Clear();
                    if (bAutoConnect)
                    {
                        CreateConnect();
                    }
                    else 
                        return setLog.writeMapError("服务端已掉线");
                }

                // More than one entry means another exchange is in progress, so the request is
                // refused.
                if (message.Count > 1)
                    return setLog.writeMapError("系统正忙。。。。");

                if (map == null)
                    map = new Map();

                // The request map itself is the marker. A reply is detected by checking whether
                // index 0 is still this same object.
                lock (message) message.Add(map);

                List<byte> arrayCollector = new List<byte>();
                // The frame starts with the operation byte. Callers use 0 for plain requests and 2
                // for BindUserInfo.
                arrayCollector.Add(intOper);//发送状态

                Msg(valueControler.GetJsonString(map));
                // The payload is JSON, encoded and then compressed. Its compressed length goes
                // into the header that follows.
                byte[] tbs = valueControler.tbCompressData(Encoding.UTF8.GetBytes(SecurityEncrypt.Encode(valueControler.GetJsonString(map))));
                //发送的字节组成一个list,先发节长度,再发Map,然后执行发送操作

                arrayCollector.AddRange(Encoding.UTF8.GetBytes(tbs.Length + "<intDataLen>"));
                // For example, a 1500-byte payload is sent as the operation byte, the text
                // "1500<intDataLen>", and then the 1500 bytes.
                arrayCollector.AddRange(tbs);



                Msg("准备执行");
                model.sSocket.Send(arrayCollector.ToArray());

                Msg("等待请求");
                // Waits up to 50 seconds for the listener's signal. If the list still holds only
                // this request, it waits once more, up to 60 seconds.
                ato.WaitOne(1000*50);//等待服务端的响应,配合监听线程使用
                if (message.Count == 1 && message[0] == map)
                {
                    Msg("再等30秒");
                    ato.WaitOne(1000 * 60);
                }


                Msg("返回结果,耗时=" + (DateTime.Now - dtBegin).TotalSeconds);

                // The number of entries tells the outcome. With 0, the list was cleared by a
                // release of resources. With 1, it holds only the request or only a listener
                // entry. With 2, the reply follows the request.
                lock (message) switch (message.Count)
                {
                    case 0:
                        mRst = setLog.writeMapError("数据异常");
                        break;
                    // If index 0 is still the request, no reply came. After 10 such cases in a
                    // row, net of successes, all connection resources are released.
                    case 1://按道理是得到了结果
                        intError++;
                        Msg("异常数据,Map=" + valueControler.GetJsonString(map));
                        if (message[0] == map)
                        {
                            if (intError >= 10)
                            {
                                GCCollection();
                            }
                            mRst = setLog.writeMapError("系统繁忙,请稍后...");
                        }
                        else
                        {
                            if (intError > 0)
                                intError--;
                            mRst = message[0];
                        }
                        break;
                    // With two entries, the reply is whichever entry is not the request.
                    case 2:
                        if (intError > 0)
                            intError--;
                        if (message[0] == map)//代表有超时时间
                            mRst = message[1];
                        else
                            mRst = message[0];//代表无超时时间
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Msg(e.ToString());
                // Compares the exception text with three localized connection-error messages
                // (aborted, forcibly closed, timed out). For these it releases resources, so the
                // next call can reconnect.
                switch (e.Message)
                {
                    case "您的主机中的软件中止了一个已建立的连接。":
                        GCCollection();
                        break;
                    case "远程主机强迫关闭了一个现有的连接。":
                        GCCollection();
                        break;
                    case "由于连接方在一段时间后没有正确答复或连接的主机没有反应，连接尝试失败。":
                        GCCollection();
                        break;
                    default:
                        break;
                }
                mRst = setLog.writeMapError(e.Message, e.ToString());
            }
            finally
            {
                // The list is always emptied, so each call starts with no leftover request or
                // reply.
                lock (message) message.Clear();
            }
            return mRst; 
        }

        /// <summary>
        /// 客户端接到通知,等待服务器发来消息
        /// </summary>
        public Map BindUserInfo(Map userInfo)
        {
            Map mRst = null;
            // A null or empty user map is rejected without sending anything.
            if (userInfo == null || userInfo.Count == 0)
            {
                mRst = setLog.writeMapError("用户信息不存在");
            }
            else
            {
                //邀请服务端作为监听成员,SN=Guid+IP地址 
                string strGUID = Guid.NewGuid().ToString("N");

                model.mUserInfo = userInfo;
                model.strToken = strGUID + model.strIP.Replace(".", "").Replace(":","");
                userInfo.put("strToken", model.strToken);
                // Registers the user with operation 2 and waits for the reply like any other
                // request.
                mRst = SendMessage(userInfo, 2, null);
            }

            return mRst;

        }



        /// <summary>
        /// 发送文件时,检测是否有其他程序发送....避免文件发送堵塞,发送前先执行BindUserInfo
        /// 主要服务于当前客户端向服务器发送请求
        /// 发送过程是最简单的1>0>1
        /// </summary>
        /// <param name="fileInfo">文件信息</param>
        /// <returns>返回Map</returns>
        /// <param name="param">参数，用于提供给回调函数</param>
        /// <param name="tbProccessCallBack">回调函数，回传线程数据</param>
        public Map SendFile(Map fileInfo,dynamic param, Func<Object, Object> tbProccessCallBack,
            Func<Object, Object> tbCallBack)
        {
            // Refuses to start while any exchange still has entries in the shared list.
            if (message.Count > 0)
                return setLog.writeMapError("其他程序正在访问，请稍后");

      
            byte[] tb = (byte[])valueControler.tbCompressData(Encoding.UTF8.GetBytes(SecurityEncrypt.Encode(valueControler.GetJsonString(param))));
            List<byte> arrayCollector = new List<byte>();//发送字节数据的集合
            arrayCollector.Add(1);//发送状态
            arrayCollector.AddRange(Encoding.UTF8.GetBytes(tb.Length + "<intDataLen>"));
            
            arrayCollector.AddRange(tb);

            fileParam = fileInfo; //传入发送文件所需要的基本信息
            ProcessCallBack = tbProccessCallBack; 
            // The file description goes out first as an operation 0 request. Any reply carrying
            // errMsg stops the transfer before the file is read.
            Map mapConnection = SendMessage(fileInfo,tbCallBack);
            if (mapConnection.containKey("errMsg"))
            {
                return mapConnection;//如果存在失败的情况,结束发送
            }
            else
            {
                //开始发送文件 
                Msg("startFile");

                Map mOut = null;
                try
                {
                    dynamic intFileSize = fileParam.get("intFileSize");
                    string strFileFullPath = fileParam.get("strFileFullPath");
                    // The limit comes from the maxSocketSize app setting. It is converted to a
                    // readable unit only for the error text.
                    long lMaxSize = Convert.ToInt64(ConfigurationManager.AppSettings["maxSocketSize"]);
                    if (intFileSize > lMaxSize)
                    {
                        string strUnit = "字节";
                        // Divides by 1024 and steps the unit until the value is 1024 or less. For
                        // example, 52428800 becomes 51200 KB and then 50 MB.
                        while (lMaxSize > 1024)
                        {
                            switch (strUnit)
                            {
                                case "字节":
                                    strUnit = "KB";
                                    break;
                                case "KB":
                                    strUnit = "MB";
                                    break;
                                case "MB":
                                    strUnit = "GB";
                                    break;
                                default: break;
                            }
                            lMaxSize = lMaxSize / 1024;
                        }

                        lock (message) message.Clear();
                        return setLog.writeMapError("文件不能超过" + lMaxSize + strUnit);
                    }

                    // The whole file is collected in memory before it is sent in one Send call.
                    List<byte> tbFile = new List<byte>();
                    using (FileStream fs = new FileStream(strFileFullPath, FileMode.Open, FileAccess.Read))
                    {
                        //单文件 
                        long lTotalByteLength = fs.Length;
                        // Reads in 20 MB chunks. The last chunk is shorter: a 45 MB file reads 20,
                        // 20 and then 5 MB.
                        int intBufferSize = 1024 * 1024 * 20;//每次读取20M
                        for (long i = 0; i < lTotalByteLength; i += intBufferSize)
                        {
                            byte[] tbTemp = null;
                            int intPartLength = intBufferSize;
                            if (i + intBufferSize > lTotalByteLength)
                            {
                                intPartLength = (int)(lTotalByteLength - i);
                            }

                            tbTemp = new byte[intPartLength];
                            fs.Read(tbTemp, 0, tbTemp.Length);
                            tbFile.AddRange(tbTemp);
                        }
                        
                        if (model.sSocket.Connected)
                        {
                            // The raw file bytes are sent without a frame header. The reply comes
                            // back through the listener as a status 9 frame.
                            model.sSocket.Send(tbFile.ToArray());//发送文件
                            // Waits up to 12 seconds. The list was emptied by SendMessage, so any
                            // entries now come from the listener after the file was sent. With two
                            // entries the second is the result, and with more the last one is
                            // used.
                            ato.WaitOne(1000*12);
                        }
                        else 
                            return setLog.writeMapError("客户端已掉线");
                        
                        //其他的Message都不对,因为接收文件成功之后,还需要客户端返回所需的数据,即2条数据
                        lock (message) switch (message.Count)
                        {
                            case 0:
                                mOut = setLog.writeMapError("数据异常");
                                break;
                            case 1://接收文件成功或者错误信息
                                mOut = message[0];
                                break;
                            case 2://即第二条数据才是所需的结果
                                mOut = message[1];
                                break;
                            default://防止下一次取数还错误
                                mOut = message[message.Count - 1];
                                break;
                        }
                        return mOut;
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    lock (message) message.Clear();//确保每次都清空
                }
            }
        }

        /// <summary>
        /// Uses the configured default folder and the original file name, with no callbacks.
        /// </summary>
        public void SendFile(string strFileFullPath,dynamic param)
        {
            SendFile(strFileFullPath, null, null, param, null, null);
        }

        /// <summary>
        /// Same defaults, but reports progress frames to the given callback.
        /// </summary>
        public void SendFile(string strFileFullPath, Object param, Func<Object, Object> tbProcessCallBack)
        {
            SendFile(strFileFullPath, null, null, param, tbProcessCallBack, null);
        }

        /// <summary>
        /// 发送文件统一接口,strNewPath格式必须"D:\\"
        /// </summary>
        /// <param name="strFileFullPath">本地文件信息</param>
        /// <param name="strNewPath">服务端保存文件夹</param>
        /// <param name="strNewFileName">服务端保存文件名</param>
        /// <param name="param">参数，用于提那供给回调函数</param>
        /// <param name="tbProccessCallBack">回调函数，回传线程数据</param>
        /// <param name="tbCallBack">返回值回调</param>
        public void SendFile(string strFileFullPath, string strNewPath, string strNewFileName, dynamic param, Func<Object, Object> tbProccessCallBack,
            Func<Object, Object> tbCallBack)
        {
            // A missing file throws before anything is sent.
            FileInfo fi = new FileInfo(strFileFullPath);//文件信息类，隶属于System.IO 
            if (!fi.Exists)//文件不存在 
                throw new Exception("文件不存在");

            Map mapParam = new Map();
            mapParam.put("strFileFullPath", strFileFullPath);
            mapParam.put("setSKStatus", 1);
            mapParam.put("strExtends", fi.Extension);//后缀名 
            // The default target folder is the socketFolder app setting plus a folder named after
            // today's date.
            if (strNewPath == null)
                strNewPath = ConfigurationManager.AppSettings["socketFolder"] + DateTime.Now.ToString("yyyy-MM-dd") + "\\";//默认文件保存路径
            if (strNewFileName == null)
                strNewFileName = fi.Name;

            mapParam.put("strNewPath", strNewPath);//服务端保存路径
            mapParam.put("strFileName", fi.Name);//老名字
            mapParam.put("strNewFileName", strNewFileName);//新名字
            // SendFile(Map) later reads intFileSize and strFileFullPath from this map, for the
            // size check and for reading the file.
            mapParam.put("intFileSize", fi.Length);//文件大小
            //发送表参数
            Map mRst = SendFile(mapParam, param, tbProccessCallBack, tbCallBack);//发送文件 
            // The result is handed to the callback as well as being produced by the transfer,
            // because this overload returns nothing.
            tbCallBack?.Invoke(mRst);//结果交给返回值回调
        }

        
        

        /// <summary>
        /// 取消监听
        /// </summary>
        /// <param name="dt"></param>
        /// <returns>异常返回true,中断循环,关闭socket,正常返回false</returns>
        private bool bStop(DateTime dt)
        {
            // Returns true only when the socket is missing or disconnected, and the listener loop
            // then ends. Exceptions are logged and give false, so the loop keeps running.
            try
            {
                if (model.sSocket == null)
                {
                    lock (message) message.Clear();
                    return true;
                }
                if (!model.sSocket.Connected)
                {
                    GCCollection();
                    return true;
                }

                double dTotalHours = (DateTime.Now - dt).TotalHours;
                // Entries older than one hour without any received data are dropped, which frees a
                // sender that was refused as busy.
                if (dTotalHours > 1.00 && message.Count > 0)//1小时还没得到处理
                {
                    lock (message) message.Clear();
                }
            }
            catch (Exception e)
            {
                setLog.Info("StopException", e.ToString());
                System.GC.Collect();
                setLog.writeMapError(e.Message, e.ToString());
            }
            return false;

        }

        //释放资源
        public void GCCollection()
        {
            // Empties the shared list, resets the model's connection state, then sets, closes and
            // nulls the event. Exceptions are only logged.
            try
            {
                lock (message) message.Clear();//下次重置 
                if (model != null)
                {
                    model.GCCollection(true);
                    if (ato != null)
                    {
                        // Setting the event before disposing it wakes a SendMessage or SendFile
                        // that is still waiting, and that caller then finds an empty list.
                        ato.Set();//先放开等待中的调用方
                        ato.Close();
                        ato.Dispose();
                        ato = null;
                    }
                }
            }
            catch (Exception e)
            {
                System.GC.Collect();
                setLog.Info("GCCollection", e.ToString());
            }
            finally
            { 
            }
        }


        /// <summary>
        /// Plain request with operation byte 0.
        /// </summary>
        public Map SendMessage(Map map, Func<Object, Object> tbCallBack)
        {
            return SendMessage(map, 0, tbCallBack);
        }


        /// <summary>
        /// Every log line from this client is written under the "ClientMsg" category.
        /// </summary>
        private void Msg(string msg)
        {
            setLog.Info("ClientMsg", msg);
        }
   }
}
