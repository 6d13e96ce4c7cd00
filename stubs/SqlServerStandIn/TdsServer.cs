// Stand-in for Microsoft SQL Server (README, "SQL Server stand-in"): answers the part of TDS 7.4 that
// System.Data.SqlClient uses, on 127.0.0.1 only, and runs every request against a SQLite file through TSqlSession.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        internal static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly int port;
        readonly string dbFile;
        readonly List<TcpClient> clients = new List<TcpClient>();
        TcpListener listener;
        long lastTransaction;

        public TdsServer(int port, string dbFile)
        {
            this.port = port;
            this.dbFile = Path.GetFullPath(dbFile);
        }

        /// <summary>mono SqlServerStandIn.exe [port=1433] [database file=pub.db] [script.sql ...]</summary>
        public static void Main(string[] args)
        {
            var server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : "pub.db");
            for (int i = 2; i < args.Length; i++) server.RunScript(args[i]);
            server.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, database {1}", server.port, server.dbFile);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Runs a T-SQL script file (batches separated by GO lines) through the same translator.</summary>
        public void RunScript(string file)
        {
            using (var session = new TSqlSession(dbFile))
                foreach (string batch in Regex.Split(File.ReadAllText(file), @"^\s*go\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    session.Run(batch, null, new List<TSqlResult>());
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        lock (clients) clients.Add(client);
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (listener != null) listener.Stop();
            lock (clients) foreach (TcpClient client in clients.ToArray()) client.Close();
        }

        void Serve(TcpClient client)
        {
            TSqlSession session = null;
            byte[] descriptor = new byte[8];
            try
            {
                Stream stream = client.GetStream();
                while (true)
                {
                    byte type, status;
                    byte[] msg = ReadMessage(stream, out type, out status);
                    if (msg == null) break;
                    var w = new TdsWriter();
                    // A reset connection only rolls back an open transaction here; SQL Server also
                    // resets the session itself, dropping its temporary tables and restoring its
                    // SET options and database.
                    if (session != null && (status & 0x08) != 0) session.Rollback();// RESETCONNECTION
                    try
                    {
                        switch (type)
                        {
                            case 0x12: PreLogin(w); break;
                            case 0x10:
                                session = new TSqlSession(dbFile);
                                Login(w, msg);
                                break;
                            case 0x01:
                                int start = BitConverter.ToInt32(msg, 0);
                                Execute(w, session, Encoding.Unicode.GetString(msg, start, msg.Length - start), null, false);
                                break;
                            case 0x03: Rpc(w, session, msg); break;
                            case 0x0E: TransactionRequest(w, session, msg, descriptor); break;
                            // An attention is acknowledged at once: a request here runs to its end
                            // before the next message is read, so nothing is cancelled midway as
                            // in SQL Server.
                            case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
                            default: throw new NotSupportedException("TDS message type " + type);
                        }
                    }
                    catch (Exception e)
                    {
                        w = new TdsWriter();
                        w.Error(e.Message, 50000);
                        w.Done(0xFD, 0x02, 0, 0);
                    }
                    Send(stream, w.ToArray());
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                if (session != null) session.Dispose();
                lock (clients) clients.Remove(client);
                client.Close();
            }
        }

        static byte[] ReadMessage(Stream s, out byte type, out byte status)
        {
            var msg = new MemoryStream();
            type = status = 0;
            byte[] head = new byte[8];
            for (bool first = true; ; first = false)
            {
                if (!ReadFull(s, head, 8)) return null;
                if (first) { type = head[0]; status = head[1]; }
                int len = (head[2] << 8 | head[3]) - 8;
                byte[] body = new byte[len];
                if (!ReadFull(s, body, len)) return null;
                msg.Write(body, 0, len);
                if ((head[1] & 0x01) != 0) return msg.ToArray();
            }
        }

        static bool ReadFull(Stream s, byte[] buf, int len)
        {
            for (int n = 0, r; n < len; n += r)
                if ((r = s.Read(buf, n, len - n)) <= 0) return false;
            return true;
        }

        /// <summary>Replies as message type 4 in packets of at most 4096 bytes (the size agreed at login).</summary>
        static void Send(Stream s, byte[] data)
        {
            byte id = 1;
            int off = 0;
            do
            {
                int n = Math.Min(4096 - 8, data.Length - off);
                bool last = off + n == data.Length;
                byte[] packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[5] = 0x33;
                packet[6] = id++;
                Buffer.BlockCopy(data, off, packet, 8, n);
                s.Write(packet, 0, packet.Length);
                off += n;
            } while (off < data.Length);
            s.Flush();
        }

        /// <summary>
        /// Encryption is answered as not supported, so a client that requires encryption cannot
        /// connect here, unlike with SQL Server, which can encrypt the connection.
        /// </summary>
        static void PreLogin(TdsWriter w)
        {
            // option, offset, length: VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT, THREADID, MARS
            byte[][] opts = { new byte[] { 13, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int off = opts.Length * 5 + 1;
            for (int i = 0; i < opts.Length; i++)
            {
                w.B((byte)i); w.B((byte)(off >> 8)); w.B((byte)off); w.B(0); w.B((byte)opts[i].Length);
                off += opts[i].Length;
            }
            w.B(0xFF);
            foreach (byte[] o in opts) w.Bytes(o);
        }

        /// <summary>
        /// Only the database name is read from the login; user name and password are never checked,
        /// so every login succeeds where SQL Server would authenticate it, and each database name
        /// leads to the same file.
        /// </summary>
        static void Login(TdsWriter w, byte[] msg)
        {
            string database = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), BitConverter.ToUInt16(msg, 70) * 2);
            w.EnvChange(1, Varchar(database), Varchar("master"));
            w.EnvChange(7, Varbyte(collation), new byte[] { 0 });
            var ack = new TdsWriter();
            ack.B(1); ack.Bytes(new byte[] { 0x74, 0, 0, 4 }); ack.BVarchar("Microsoft SQL Server"); ack.Bytes(new byte[] { 13, 0, 0x07, 0xD0 });
            byte[] body = ack.ToArray();
            w.B(0xAD); w.U16(body.Length); w.Bytes(body);
            w.EnvChange(4, Varchar("4096"), Varchar("4096"));
            w.Done(0xFD, 0, 0, 0);
        }

        static byte[] Varchar(string s) { var w = new TdsWriter(); w.BVarchar(s); return w.ToArray(); }
        static byte[] Varbyte(byte[] b) { var w = new TdsWriter(); w.B((byte)b.Length); w.Bytes(b); return w.ToArray(); }

        /// <summary>Transaction manager request: 5 begin, 7 commit, 8 rollback (SqlTransaction and a System.Transactions
        /// transaction that one connection enlists in). Promotion to a distributed transaction is not supported.</summary>
        void TransactionRequest(TdsWriter w, TSqlSession session, byte[] msg, byte[] descriptor)
        {
            // Only the request type is read: the isolation level and name that come with a begin
            // are ignored, so every transaction is SQLite's begin immediate whatever level the
            // client asked for.
            int p = BitConverter.ToInt32(msg, 0);
            int request = BitConverter.ToUInt16(msg, p);
            if (request == 5)
            {
                session.Begin();
                BitConverter.GetBytes(Interlocked.Increment(ref lastTransaction)).CopyTo(descriptor, 0);
                w.EnvChange(8, Varbyte(descriptor), new byte[] { 0 });
            }
            else if (request == 7 || request == 8)
            {
                if (request == 7) session.Commit(); else session.Rollback();
                w.EnvChange((byte)(request == 7 ? 9 : 10), new byte[] { 0 }, Varbyte(descriptor));
            }
            else throw new NotSupportedException("the SQL Server stand-in has no distributed transactions (request " + request + ")");
            w.Done(0xFD, 0, 0, 0);
        }

        /// <summary>RPC: sp_executesql (proc id 10) with the statement, the declarations, then one typed value per parameter.</summary>
        static void Rpc(TdsWriter w, TSqlSession session, byte[] msg)
        {
            var r = new TdsReader(msg, BitConverter.ToInt32(msg, 0));
            int nameLen = r.U16();
            string proc = nameLen == 0xFFFF ? "#" + r.U16() : r.Chars(nameLen);
            if (proc != "#10" && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("the SQL Server stand-in runs only sp_executesql, not " + proc);
            r.U16();
            var prms = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            string sql = null;
            for (int i = 0; r.More; i++)
            {
                string name = r.Chars(r.B());
                // Each parameter's status byte is skipped and no parameter value is written back,
                // so OUTPUT parameters get no value back, where SQL Server returns each one after
                // the call.
                r.B();
                object value = r.Value();
                if (i == 0) sql = (string)value;
                else if (i > 1) prms[name] = value;
            }
            Execute(w, session, sql, prms, true);
        }

        static void Execute(TdsWriter w, TSqlSession session, string sql, Dictionary<string, object> prms, bool rpc)
        {
            var results = new List<TSqlResult>();
            Exception error = null;
            // Run stops at the first failing statement and later statements of the batch never
            // run, while SQL Server goes on after statement errors such as a constraint violation.
            try { session.Run(sql, prms, results); }
            catch (Exception e) { error = e; }
            byte done = (byte)(rpc ? 0xFF : 0xFD);
            foreach (TSqlResult res in results)
            {
                if (res.Names != null)
                {
                    var cols = new TdsColumn[res.Names.Length];
                    for (int i = 0; i < cols.Length; i++) cols[i] = new TdsColumn(res.Names[i], res.Types[i], res.Rows, i);
                    w.B(0x81); w.U16(cols.Length);
                    foreach (TdsColumn c in cols) c.WriteInfo(w);
                    foreach (object[] row in res.Rows)
                    {
                        w.B(0xD1);
                        for (int i = 0; i < cols.Length; i++) cols[i].WriteValue(w, row[i]);
                    }
                    w.Done(done, 0x11, 0xC1, res.Rows.Count);
                }
                else w.Done(done, (ushort)(res.Cmd == 0 ? 0x01 : 0x11), res.Cmd, res.Count);
            }
            if (error != null)
            {
                w.Error(error.Message.Split('\n').Last(l => l.Trim() != "").Trim(), TSqlSession.ErrorNumber(error));
                w.Done(done, 0x03, 0, 0);
            }
            if (rpc)
            {
                w.B(0x79); w.I32(0);
                w.Done(0xFE, (ushort)(error != null ? 0x02 : 0), 0xE0, 0);
            }
            else w.Done(0xFD, (ushort)(error != null ? 0x02 : 0), 0, 0);
        }
    }

    /// <summary>A result column: its TDS type taken from the declared SQLite column type, else from its values.</summary>
    class TdsColumn
    {
        readonly string name;
        readonly char kind;// b bit, i int, f float, d decimal, t datetime, g guid, s nvarchar, x varbinary
        readonly int size;
        readonly bool max;

        public TdsColumn(string name, string decl, List<object[]> rows, int index)
        {
            this.name = name;
            string t = Regex.Replace(decl ?? "", @"\s*\(.*", "").Trim().ToLowerInvariant();
            Match args = Regex.Match(decl ?? "", @"\(\s*(\d+)\s*(?:,\s*(\d+))?\s*\)");
            switch (t)
            {
                case "bit": kind = 'b'; break;
                case "tinyint": kind = 'i'; size = 1; break;
                case "smallint": kind = 'i'; size = 2; break;
                case "int": case "integer": kind = 'i'; size = 4; break;
                case "bigint": kind = 'i'; size = 8; break;
                // real goes out as an 8-byte float, where SQL Server sends real in 4 bytes.
                case "float": case "real": case "double": kind = 'f'; break;
                case "decimal": case "numeric": kind = 'd'; size = args.Groups[2].Success ? int.Parse(args.Groups[2].Value) : 0; break;
                // money and smallmoney go out as decimal with scale 4, not as the money types SQL
                // Server sends.
                case "money": case "smallmoney": kind = 'd'; size = 4; break;
                // date and datetime2 are sent as datetime, in its 1/300-second steps, where SQL
                // Server sends them as their own types with their own precision.
                case "datetime": case "smalldatetime": case "date": case "datetime2": kind = 't'; break;
                case "uniqueidentifier": kind = 'g'; break;
                case "varbinary": case "binary": case "image": case "blob": kind = 'x'; break;
                case "": break;
                default: kind = 's'; break;
            }
            if (kind == 0)// no declared type (an expression): from the values SQLite gives, integer, real, text or blob
            {
                foreach (object[] row in rows)
                {
                    object v = row[index];
                    if (v is DBNull) continue;
                    char k = v is long ? 'i' : v is double ? 'f' : v is byte[] ? 'x' : 's';
                    if (k == 'i') size = Math.Max(size, (long)v >= int.MinValue && (long)v <= int.MaxValue ? 4 : 8);
                    if (kind == 0 || kind == k || (kind == 'i' && k == 'f')) kind = k;
                    else if (!(kind == 'f' && k == 'i')) { kind = 's'; break; }
                }
                if (kind == 0) kind = 's';
            }
            if (kind == 's' || kind == 'x')
                foreach (object[] row in rows)
                    if (Bytes(row[index]) is byte[] b && b.Length > 8000) max = true;
        }

        byte[] Bytes(object v)
        {
            if (v == null || v is DBNull) return null;
            if (kind == 'x') return v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v));
            return Encoding.Unicode.GetBytes(v is byte[] ? Encoding.UTF8.GetString((byte[])v) : Text(v));
        }

        static string Text(object v)
        {
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff");
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public void WriteInfo(TdsWriter w)
        {
            // Every column is marked nullable, even a NOT NULL one that SQL Server would mark as
            // such.
            w.I32(0); w.U16(1);// user type, nullable
            switch (kind)
            {
                case 'b': w.B(0x68); w.B(1); break;
                case 'i': w.B(0x26); w.B((byte)size); break;
                case 'f': w.B(0x6D); w.B(8); break;
                // Precision is always 38 whatever was declared; only the scale follows the
                // declaration.
                case 'd': w.B(0x6A); w.B(17); w.B(38); w.B((byte)size); break;
                case 't': w.B(0x6F); w.B(8); break;
                case 'g': w.B(0x24); w.B(16); break;
                // char and varchar columns also go out as nvarchar, and (max) is chosen only by a
                // value longer than 8000 bytes, not by the declaration, unlike SQL Server's column
                // metadata.
                case 's': w.B(0xE7); w.U16(max ? 0xFFFF : 8000); w.Bytes(TdsServer.collation); break;
                default: w.B(0xA5); w.U16(max ? 0xFFFF : 8000); break;
            }
            w.BVarchar(name);
        }

        public void WriteValue(TdsWriter w, object v)
        {
            bool isNull = v == null || v is DBNull;
            switch (kind)
            {
                case 'b':
                    if (isNull) w.B(0);
                    else { w.B(1); w.B((byte)(v is string ? (((string)v).Trim().ToLower() is "true" or "1" ? 1 : 0) : Convert.ToDouble(v) != 0 ? 1 : 0)); }
                    break;
                case 'i':
                    if (isNull) { w.B(0); break; }
                    long n = Convert.ToInt64(v);
                    w.B((byte)size);
                    w.Bytes(BitConverter.GetBytes(n), size);
                    break;
                case 'f':
                    if (isNull) w.B(0); else { w.B(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); }
                    break;
                case 'd':
                    if (isNull) { w.B(0); break; }
                    decimal d = decimal.Truncate(Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), size, MidpointRounding.AwayFromZero) * (decimal)Math.Pow(10, size));
                    int[] bits = decimal.GetBits(d);
                    w.B(13); w.B((byte)(d < 0 ? 0 : 1)); w.I32(bits[0]); w.I32(bits[1]); w.I32(bits[2]);
                    break;
                case 't':
                    if (isNull) { w.B(0); break; }
                    DateTime t = v is DateTime ? (DateTime)v : DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    long ticks = (long)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3);
                    w.B(8); w.I32((t.Date - new DateTime(1900, 1, 1)).Days); w.I32((int)ticks);
                    break;
                case 'g':
                    if (isNull) w.B(0); else { w.B(16); w.Bytes((v is Guid ? (Guid)v : v is byte[] ? new Guid((byte[])v) : new Guid(Convert.ToString(v))).ToByteArray()); }
                    break;
                default:
                    byte[] b = Bytes(v);
                    if (!max) { w.U16(b == null ? 0xFFFF : b.Length); if (b != null) w.Bytes(b); }
                    else if (b == null) w.Bytes(BitConverter.GetBytes(ulong.MaxValue));
                    else
                    {
                        w.Bytes(BitConverter.GetBytes((long)b.Length));
                        if (b.Length > 0) { w.I32(b.Length); w.Bytes(b); }
                        w.I32(0);
                    }
                    break;
            }
        }
    }

    class TdsWriter
    {
        readonly MemoryStream ms = new MemoryStream();
        public void B(byte b) { ms.WriteByte(b); }
        public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
        public void Bytes(byte[] b, int n) { ms.Write(b, 0, n); }
        public void U16(int v) { B((byte)v); B((byte)(v >> 8)); }
        public void I32(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void BVarchar(string s) { B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public byte[] ToArray() { return ms.ToArray(); }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            B(0xE3); U16(1 + newValue.Length + oldValue.Length); B(type); Bytes(newValue); Bytes(oldValue);
        }

        public void Done(byte token, ushort status, ushort cmd, long count)
        {
            B(token); U16(status); U16(cmd); Bytes(BitConverter.GetBytes(count));
        }

        public void Error(string message, int number)
        {
            var e = new TdsWriter();
            e.I32(number); e.B(1); e.B(16);
            e.U16(message.Length); e.Bytes(Encoding.Unicode.GetBytes(message));
            e.BVarchar("SqlServerStandIn"); e.BVarchar(""); e.I32(1);
            byte[] body = e.ToArray();
            B(0xAA); U16(body.Length); Bytes(body);
        }
    }

    class TdsReader
    {
        readonly byte[] buf;
        int p;
        public TdsReader(byte[] buf, int p) { this.buf = buf; this.p = p; }
        public bool More { get { return p < buf.Length; } }
        public byte B() { return buf[p++]; }
        public int U16() { p += 2; return BitConverter.ToUInt16(buf, p - 2); }
        public int I32() { p += 4; return BitConverter.ToInt32(buf, p - 4); }
        public byte[] Take(int n) { var b = new byte[n]; Buffer.BlockCopy(buf, p, b, 0, n); p += n; return b; }
        public string Chars(int n) { return Encoding.Unicode.GetString(Take(n * 2)); }

        byte[] Plp()
        {
            p += 8;
            if (BitConverter.ToInt64(buf, p - 8) == -1) return null;
            var ms = new MemoryStream();
            for (int n; (n = I32()) > 0; ) ms.Write(Take(n), 0, n);
            return ms.ToArray();
        }

        /// <summary>A parameter's TYPE_INFO and value, as SqlClient sends the types it infers from .NET values.</summary>
        public object Value()
        {
            byte type = B();
            switch (type)
            {
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    {
                        int maxLen = U16();
                        if (type != 0xA5 && type != 0xAD) p += 5;// collation
                        byte[] b;
                        if (maxLen == 0xFFFF) b = Plp();
                        else { int n = U16(); b = n == 0xFFFF ? null : Take(n); }
                        if (b == null) return null;
                        if (type == 0xA5 || type == 0xAD) return b;
                        return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.UTF8).GetString(b);
                    }
                case 0x6A: case 0x6C:
                    {
                        B(); B(); byte scale = B();
                        int n = B();
                        if (n == 0) return null;
                        bool positive = B() == 1;
                        int[] m = new int[4];
                        for (int i = 0; i < (n - 1) / 4; i++) m[i] = I32();
                        return new decimal(m[0], m[1], m[2], !positive, scale);
                    }
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    {
                        B();
                        int n = B();
                        if (n == 0) return null;
                        byte[] b = Take(n);
                        switch (type)
                        {
                            case 0x26: return n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b, 0) : n == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                            case 0x68: return b[0] != 0;
                            case 0x6D: return n == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                            case 0x6E: return (n == 4 ? BitConverter.ToInt32(b, 0) : ((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m;
                            case 0x6F:
                                if (n == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                            default: return new Guid(b);
                        }
                    }
                default: throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            }
        }
    }
}
