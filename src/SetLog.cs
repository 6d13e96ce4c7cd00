/*
 * Writes timestamped lines to one log file per server name per day, builds result maps for socket
 * replies, and checks whether a file can be opened through Win32 calls. Info serializes its writes
 * on info_lock and picks the file name from LogFileName at each call. The writeMap methods put
 * "result" set to "ok" or "err" into a Map, and the writeSocket methods turn that map into UTF-8
 * JSON bytes through valueControler.GetJsonString.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;
using pub;
using System.IO;

namespace pub
{
    public class setLog
    {

        /// <summary>
        /// Public, so any code that locks on this object also blocks Info. It only orders writes
        /// within one process.
        /// </summary>
        public static object info_lock = new object();
        public static void Info(String server, string info)
        {
            lock (info_lock)
            {
                string strLogPath = System.AppDomain.CurrentDomain.BaseDirectory + "log\\";
                if (!System.IO.Directory.Exists(strLogPath))
                {
                    System.IO.Directory.CreateDirectory(strLogPath);
                }

                // Example: server "api" writes to log\ followed by "api", the eight-digit yyyyMMdd
                // date and ".log".
                strLogPath = strLogPath + server + LogFileName;
                // Each line is the local time with four fractional-second digits, " :", the text
                // and CRLF, written in GBK.
                System.IO.File.AppendAllText(strLogPath, String.Format("{0} :{1}\r\n", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ffff"), info), Encoding.GetEncoding("GBK"));
            }
        }

        /// <summary>
        /// Combined in bOccupy as 0x42: open for reading and writing without denying sharing to
        /// others.
        /// </summary>
        private const int OF_READWRITE = 2;
        private const int OF_SHARE_DENY_NONE = 0x40;
        [DllImport( "kernel32.dll")]
        private static extern IntPtr _lopen( string lpPathName, int iReadWrite );
        [DllImport( "kernel32.dll")]
        private static extern bool CloseHandle( IntPtr hObject );

        [DllImport("shell32.dll")]
        public static extern IntPtr ShellExecute(
       IntPtr hwnd,
       string lpOperation,
       string lpFile,
       string lpParameters,
       string lpDirectory,
       ShowCommands nShowCmd
       );
         
        /// <summary>
        /// Mirrors the Win32 SW_ show constants; several names share a value, e.g. SW_NORMAL and
        /// SW_SHOWNORMAL are 1, and SW_MAX and SW_FORCEMINIMIZE are 11.
        /// </summary>
        public enum ShowCommands : int
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11,
            SW_MAX = 11
        }




        //结束EXE文件是否被进程占用
        static readonly IntPtr HFILE_ERROR = new IntPtr( -1 );


        /// <summary>
        /// The one-argument form sends the same text as both errMsg and sysError.
        /// </summary>
        public static byte[] writeSocketError( string str )
        {
            return writeSocketError( str, str );
        }
        public static byte[] writeSocketError( string str, string sysError)
        {
            return Encoding.UTF8.GetBytes( valueControler.GetJsonString( writeMapError( str, sysError ) ) );
        }

        public static byte[] writeSocketSuccess( string str )
        {
            return writeSocketSuccess( str, str );
        }

        /// <summary>
        /// The reply carries only str under "msg", inside an "ok" result.
        /// </summary>
        public static byte[] writeSocketSuccess( string str, string sysError)
        {
            return Encoding.UTF8.GetBytes( valueControler.GetJsonString( writeMapSuccess( str ) ) );
        }

        public static Map writeMapError( string str )
        {
            return writeMapError( str, str );
        }
        /// <summary>
        /// Produces "result" = "err", plus "sysError" for system detail and "errMsg" for the
        /// message.
        /// </summary>
        public static Map writeMapError( string str, string sysError)
        {
            Map map = new Map();
            map.put( "result", "err" );
            map.put( "sysError", sysError );
            map.put( "errMsg", str );
            return map;
        }

        /// <summary>
        /// obj is stored unchanged under "msg" and is serialized later by whoever converts the map.
        /// </summary>
        public static Map writeMapSuccess( object obj )
        {
            Map map = new Map();
            map.put( "result", "ok" );
            map.put( "msg", obj );
            return map;
        }



        /// <summary>
        /// c# 判断文件是否被占用
        /// </summary>
        /// <param name="filePath">文件的路径</param>
        /// <returns>true 文件被占用   </returns>
        public static bool bOccupy( string filePath )
        {
            //文件被占用
            bool isRes = false;
            // _lopen returns HFILE_ERROR when the open fails. Any failure, including a missing
            // path or denied access, therefore reports true.
            IntPtr vHandle = _lopen( filePath, OF_READWRITE| OF_SHARE_DENY_NONE );
            if (vHandle == HFILE_ERROR)
            {
                isRes = true;
            }
            CloseHandle( vHandle );
            return isRes;
        }


        /// <summary>
        /// Evaluated on every Info call, so logging moves to a new file after local midnight.
        /// </summary>
        private static string LogFileName
        {
            get { return DateTime.Now.ToString( "yyyyMMdd" ) + ".log"; }
        }
    }
}
