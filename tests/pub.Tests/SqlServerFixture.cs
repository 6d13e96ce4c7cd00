// Tests' SQL Server: the stand-in (stubs/SqlServerStandIn) started once in this process on 127.0.0.1:1433, with a
// fresh SQLite file in a temp folder and the shipped schema script (Sql/pubSchema.sql).
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace pub.Tests
{
    public static class SqlServer
    {
        static readonly object gate = new object();
        static SqlServerStandIn.TdsServer server;

        public static void Start()
        {
            lock (gate)
            {
                if (server != null) return;
                // Each process gets a new SQLite file, so rows from earlier runs never show up.
                string dir = Path.Combine(Path.GetTempPath(), "pubSql" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                var s = new SqlServerStandIn.TdsServer(1433, Path.Combine(dir, "pub.db"));
                // The schema is loaded before the listener starts, so no client sees an empty
                // database.
                s.RunScript(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sql", "pubSchema.sql"));
                for (int i = 0; ; i++)// another test run may hold the port for a while
                {
                    try { s.Start(); break; }
                    catch (SocketException) when (i < 120) { Thread.Sleep(1000); }
                }
                // server is set only after Start succeeds. A failed start leaves it null, and the
                // next call tries again.
                server = s;
            }
        }

        /// <summary>Runs T-SQL on DBConfig.xml's default connection; returns the rows affected.</summary>
        public static int Exec(string tsql)
        {
            Start();
            // This is the same "default" connection the library under test uses, so rows inserted
            // here are visible to it.
            string con = ((Map)valueControler.getConnect().get("default")).get("con").ToString();
            using (var c = new SqlConnection(con))
            {
                c.Open();
                using (var cmd = new SqlCommand(tsql, c)) return cmd.ExecuteNonQuery();
            }
        }
    }
}
