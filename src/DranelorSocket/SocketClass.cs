/*
 * Exposes one process-wide connection to a socket server and wraps its request calls. The first
 * read of Singleton.Instance builds the object under a lock. The private constructor creates the
 * static client from the strSocketIP and intSocketPort app settings, turns on auto-connect and
 * connects. SendMessage stamps the caller's map with an author key and a system code, sends it
 * through that client and shapes the reply by the requested type.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Configuration;
namespace pub.DranelorSocket
{
    public class SingletonSocket

    {
        private static SingletonSocket SingletonSocket_;
        private SingletonSocket()
        {
            client = new SocketClient(ConfigurationManager.AppSettings["strSocketIP"], Convert.ToInt32(ConfigurationManager.AppSettings["intSocketPort"]));
            client.bAutoConnect = true;
            client.CreateConnect();
        }

        public static class Singleton
        {
            public static SingletonSocket Instance
            {
                get
                {
                    if (SingletonSocket_ == null)
                    {
                        // With an infinite timeout this waits for the lock rather than giving up,
                        // and the repeated null check inside stops a thread that waited from
                        // building a second instance.
                        if (Monitor.TryEnter(readObj, Timeout.Infinite))//等先到的线程建好连接
                        {
                            try
                            {
                                if (SingletonSocket_ == null) SingletonSocket_ = new SingletonSocket();
                            }
                            finally
                            {
                                Monitor.Exit(readObj);
                            }
                        }
                    }
                    return SingletonSocket_;
                }
            }
        }
        //流程控制
        public object SendMessage<T>(string strMehod, Map par)
        {
            // Uses KIY as the author key when the caller gives none.
            return SendMessage<T>("KIY", strMehod, par);
        }
        public object SendMessage<T>(string strThirdPlatKey, string strMehod, Map par)
        {
            return SendMessage<T>(strThirdPlatKey, strMehod, par, null);
        }
        public object SendMessage<T>(string strThirdPlatKey, string strMehod, Map par, Func<object, object> callBack)
        {
            // The caller's map is changed in place, since strAuthor and strSysCode are written
            // into it before sending.
            if (par == null) par = new Map();
            par.put("strAuthor", strThirdPlatKey);
            par.put("strSysCode", strMehod);

            Type returnType = typeof(T);
            // Without a callback, an identity function passes the reply data through unchanged.
            if (callBack == null) { callBack = (data) => { return data; }; }
            var objResult = client.SendMessage(par, callBack);
            // After the result key is removed, a reply with one remaining entry is unwrapped to
            // that value, as text for string or converted to T otherwise. With any other count,
            // string gets the whole map as JSON and any other T gets the map itself.
            objResult.reMoveKey("result");
            if (objResult.Count == 1)
            {
                switch (returnType.Name)
                {
                    case "String": return objResult.get(0).ToString();
                    default: return valueControler.objectToObject(objResult.get(0), returnType);
                }
            }
            else
            {
                switch (returnType.Name)
                {
                    case "String": return (valueControler.GetJsonString(objResult));
                    default: return objResult;
                }
            }

        }

        //具体实现
        static SocketClient client = null;
        static readonly object readObj = new object();

        public void GCCollection()
        {
            client.GCCollection();
        }
        public object BindUserInfo(Map userInfo)
        {
            return client.BindUserInfo(userInfo);
        }
        
    }
}
