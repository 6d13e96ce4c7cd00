/*
 * Reads address and port from App.config, starts a WMessageSocket there and a WebSocket two ports
 * up, prints both, then sleeps forever so the process serves until stopped.
 */
using System;
using System.Configuration;
using System.Threading;
using pub.DranelorSocket;

namespace example
{
    // 后端宿主：按 App.config 启动 WMessageSocket(strSocketIP:intSocketPort) 与 WebSocket(端口+2)，运行到进程被停止
    class Program
    {
        static void Main()
        {
            // 配置中的相对路径(Config/BizConfig.xml)以程序目录为准
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string strIP = ConfigurationManager.AppSettings["strSocketIP"];
            // A missing intSocketPort yields 0 here, as Convert.ToInt32 turns null into 0.
            int intPort = Convert.ToInt32(ConfigurationManager.AppSettings["intSocketPort"]);
            new WMessageSocket(strIP, intPort).ServiceStartListen();
            new WebSocket(strIP, intPort + 2).ServiceStartListen();
            Console.WriteLine("WMessageSocket {0}:{1}, WebSocket ws://{0}:{2}/", strIP, intPort, intPort + 2);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
