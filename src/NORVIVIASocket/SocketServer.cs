/*
 * Accepts TCP connections on two endpoints: a raw socket on the given port and a TcpListener on
 * that port plus 2. Each accepted socket goes to CreateClientSocket, which records it in a
 * hashtable keyed by remote endpoint plus a type digit and starts a background thread running
 * startListen. CreateServer must run before StartListen, because StartListen uses both listeners.
 * StartListen blocks its caller on the raw-socket accept loop while a background thread accepts on
 * the second listener. Each per-client thread loops forever, sleeping and trying the model's
 * monitor, and leaves only on an exception whose message is in a fixed list, removing its
 * hashtable entry.
 */
using pub.DranelorSocket;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace pub.NORVIVIASocket
{
    public class SocketServer
    {
        /// <summary>
        /// The default timeouts are 1000*60*4 = 240000 ms, four minutes. The ip must parse as an
        /// IPv4 address, since the socket is InterNetwork and Bind would fail otherwise.
        /// </summary>
        public void CreateServer(string ip, int intPort,int intSendTimeout=1000*60*4,int intRecieveTimout=1000*60*4)
        {
            this.intRecieveTimout = intRecieveTimout;
            this.intSendTimeout = intSendTimeout;
            try
            {
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(ip), intPort);
                PCServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                PCServer.SendTimeout = intSendTimeout;
                PCServer.ReceiveTimeout = intRecieveTimout;
                PCServer.Bind(endPoint);//绑定端口号和IP
                PCServer.Listen(250); //设定最多250个排队连接请求
                //WebScoket
                IPEndPoint webendPoint = new IPEndPoint(IPAddress.Parse(ip), intPort+2);
                WebServer= new TcpListener(webendPoint);
                WebServer.Start(250);
            }
            catch (Exception e)
            {
                throw e;
            }
           
        }
        private int intRecieveTimout;
        private int intSendTimeout;

        public void StartListen()
        {
            //WebScoket 透传请求
            

            var t = new Thread(() => {
               Socket webClient=null;
                // AcceptSocket blocks until a connection arrives; every socket accepted here is
                // tagged type 1.
                while ((webClient = WebServer.AcceptSocket()) != null)
                {
                    CreateClientSocket(webClient, 1);
                }

            });
            // A background thread does not keep the process alive once foreground threads end.
            t.IsBackground = true;
            t.Name = "WebSocket.Main";
            threads.Add(t);
            t.Start();

            Socket client = null;
            // This loop blocks the calling thread; sockets accepted here are tagged type 0.
            while ((client = PCServer.Accept()) !=null)//通过Accept()方法来产生交互用的Client
            {
                
                    CreateClientSocket(client,0);
                
                
            }

        }
        
        private  void CreateClientSocket(Socket client,int intSocketType)
        {
            // Both accept threads call this method, so the lock keeps their changes to clients and
            // threads from interleaving.
            lock (this)
            {
                string IP = client.RemoteEndPoint.ToString()+intSocketType;
                Msg(IP + "挂起client...");
                // Per-client timeouts are 120000 ms (two minutes), replacing the values set on the
                // server socket; the buffers are 10485760 bytes.
                client.SendTimeout = 1000 * 60 * 2;
                client.ReceiveTimeout = 1000 * 60 * 2;
                client.SendBufferSize = 1024*1024*10;//设置内存10M
                client.ReceiveBufferSize = 1024*1024*10;

                //以IP和类型为KEY;
                //消息发送 ,添加消息
                InfoModel model = new InfoModel();
                model.sSocket = client;
                model.intSocketType = intSocketType;
                model.strIP = IP;
                clients.Add(IP, model);
                // The thread receives the InfoModel as object, and startListen reads it through
                // dynamic binding.
                ParameterizedThreadStart pts = new ParameterizedThreadStart(startListen);
                Thread th = new Thread(pts);
                th.IsBackground = true;
                th.Name = IP;
                threads.Add(th);
                th.Start(model);//启动listen方法 
            }
        }
        
        
        
        /// <summary>
        /// 定义通用socket 监听 发送数据
        /// </summary>
        /// <param name="model"></param>
        private void startListen(dynamic model)
        {
            // A type 1 client first waits up to 60 s for the model's monitor and releases it in
            // finally. On success or timeout it breaks out and falls into the shared loop below.
            if (model.intSocketType == 1)
            {
                while (true)
                {
                    try
                    {
                        if (!Monitor.TryEnter(model, 60000))
                        {
                            setLog.Info("锁定超时", model.intSocketType);
                            break;
                        }
                        break;//取得锁后进入下面的通用监听
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        if (Monitor.IsEntered(model)) Monitor.Exit(model);
                    }

                }
                
                
            }
            
            while (true)
            {
                DateTime dtStart = DateTime.Now;
                string result1 = "";

                // Each pass sleeps 100 ms, then waits up to 20 s for the monitor and logs
                // "DeathLock" if it is not obtained.
                Thread.Sleep(100);


                try
                {
                    {
                        if (Monitor.TryEnter(model, 20000))
                        {
                           

                        }
                        else
                        {
                                setLog.Info("DeathLock", "ExecListener");
                        }

                    }
                   
                }
                catch (Exception ex)
                {
                    
                    this.Msg("ip=" + model.strIP + " result1=" + result1 + " Exception" + ex.Message);
                    // The match is on exact, localized message text. A listed message removes the
                    // client key and ends the thread; any other message is passed to SendMessage
                    // and the loop goes on.
                    switch (ex.Message)
                    {
                        case "GZip 头中的幻数不正确。请确保正在传入 GZip 流。":
                        case "Masked frame from server":
                        case "无法访问已释放的对象。\r\n对象名:“System.Net.Sockets.Socket”。":
                        case "远程主机强迫关闭了一个现有的连接。":
                        case "您的主机中的软件中止了一个已建立的连接。":
                            clients.Remove(model.strIP);
                            threads.Add(Thread.CurrentThread);
                            return;
                        default:
                            SendMessage(model, setLog.writeMapError(ex.Message));
                            break;
                    }

                }
                finally
                {
                    
                    // The exit is guarded because TryEnter may have returned false, leaving the
                    // monitor unheld.
                    if (Monitor.IsEntered(model)) Monitor.Exit(model);
                }
            }
           
        }

        private void Looper()
        {
        }

        
        /// <summary>
        /// 定位错误日志
        /// </summary>
        /// <param name="result"></param>
        void Msg(string result)
        {
            setLog.Info("Msg", result);
        }

        void SendMessage(InfoModel model, object map)
        {


        }


        private void ClearUnableRecource()
        {
        }
        private Socket PCServer = null;
        private TcpListener WebServer = null;
        private List<Thread> threads = new List<Thread>();

        private Thread kill = null;
        /// <summary>
        /// Maps each key built in CreateClientSocket to its InfoModel.
        /// </summary>
        private Hashtable clients = new Hashtable();


    }

}
