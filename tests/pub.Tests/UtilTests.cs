/*
 * Unit tests for pub's helper classes. They cover Map (kept in key order, readable by key or
 * position) and valueControler conversions between DataTable, JSON, XML, objects and maps, plus
 * its checks on numbers and strings. They also cover CacheInfo expiry, SecurityEncrypt encoding,
 * hashing and signing, and setLog files and result maps. Finally they check that execBackground
 * runs a delegate on a worker thread and reports its result or error through FinishEvent. Every
 * test builds its own data, except that the log and key files are written to the program folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using pub;
using Xunit;

namespace pub.Tests
{
    /// <summary>
    /// Target type for the conversion tests. intAge is nullable, so a missing value can stay null.
    /// </summary>
    public class UtilModel
    {
        public string strName { get; set; }
        public int? intAge { get; set; }
    }

    public class UtilTests
    {
        [Fact]
        public void Map_keeps_sorted_keys_and_replaces_values()
        {
            // Keys are kept in sorted order whatever order they were added in.
            Map m = new Map();
            m.put("b", 2);
            m.put("a", "x");
            m.put("b", 3);
            Assert.Equal(3, (int)m.get("b"));
            // The int overload reads by position in sorted order. The keys are a, b, so position 1
            // is b and gives 3.
            Assert.Equal(3, m.get(1));
            // A position past the end gives null instead of throwing.
            Assert.Null(m.get(5));
            Assert.Null(m.get("none"));
            Assert.True(m.containKey("a"));
            IEnumerator<string> keys = m.getKeys();
            keys.MoveNext();
            Assert.Equal("a", keys.Current);
            // getWithClearKey returns the value and removes the key in one call.
            Assert.Equal("x", (string)m.getWithClearKey("a"));
            Assert.False(m.containKey("a"));
            m.reMoveKey("b");
            Assert.Empty(m);
            Map other = new Map { { "c", 1 } };
            m.putAll(other);
            // putAll replaces keys that already exist (c from 1 to 2) and adds new ones (d).
            m.putAll(new Map { { "c", 2 }, { "d", 4 } });
            Assert.Equal(2, (int)m.get("c"));
            Assert.Equal(4, (int)m.get("d"));

            // Map_Old is checked for the same replace and clear behaviour, without the order
            // checks.
            Map_Old old = new Map_Old();
            old.put("k", 1);
            old.put("k", 2);
            Assert.Equal(2, old.get("k"));
            Assert.Equal(2, old.getWithClearKey("k"));
            Assert.Null(old.get("k"));
        }

        [Fact]
        public void valueControler_converts_between_tables_maps_and_json()
        {
            DataTable dt = new DataTable("t");
            dt.Columns.Add("id", typeof(int));
            dt.Columns.Add("strName");
            dt.Rows.Add(1, "a");
            dt.Rows.Add(2, "b");

            // Each row of a DataTable becomes a map under its row index as a string, so row 1 is
            // under "1".
            Map rows = valueControler.ObjectToMap(dt);
            Assert.Equal("b", ((Map)rows.get("1")).get("strName"));
            Assert.Equal(2, valueControler.ObjectToMap(dt.Rows[1]).get("id"));
            Map fromJson = valueControler.ObjectToMap("{\"a\":1,\"m\":{\"b\":\"c\"}}");
            // JSON integers come back as long, so the test expects 1L and not 1.
            Assert.Equal(1L, fromJson.get("a"));
            // Writing the map back gives the same JSON text, so key order and nesting are kept.
            Assert.Equal("{\"a\":1,\"m\":{\"b\":\"c\"}}", valueControler.GetJsonString(fromJson));
            Assert.Equal("o", valueControler.ObjectToMap(new { s = "o" }).get("s"));
            Assert.Null(valueControler.ObjectToMap(null));
            // A list cannot become a single map, and ObjectToMap throws.
            Assert.Throws<Exception>(() => valueControler.ObjectToMap(new List<Map>()));

            List<Map> list = valueControler.objectToListMap(dt);
            Assert.Equal("a", list[0].get("strName"));
            DataTable back = valueControler.objectToDataTable(list);
            Assert.Equal(2, back.Rows.Count);
            Assert.Equal("b", back.Rows[1]["strName"]);
            Assert.Single(valueControler.objectToDataTable(new Map { { "x", 1 } }).Rows);
            // A DataTable passed in comes back as the same instance, not a copy.
            Assert.Same(dt, valueControler.objectToDataTable(dt));
            Assert.Equal(2, valueControler.objectToJArray("[1,2]").Count);
            Assert.Equal("y", (string)valueControler.objectToDynamic(new Map { { "x", "y" } }).x);
            Assert.Equal("v", valueControler.ObjectToSortedMap("{\"k\":\"v\"}").get("k"));
            // A map and a JSON string both fill a typed object; the result is read as UtilModel
            // here.
            Assert.Equal("q", valueControler.objectToObject(new Map { { "strName", "q" } }, typeof(UtilModel)).strName);
            Assert.Equal(6, ((UtilModel)valueControler.objectToObject("{\"intAge\":6}", typeof(UtilModel))).intAge);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<r a=\"1\"><c>t</c></r>");
            Map xm = valueControler.XmlNodeToMap(doc.DocumentElement);
            Assert.Equal("1", xm.get("a"));
            // Attributes come out as plain values, and child text sits under "#text" then
            // "InnerText".
            Assert.Equal("t", xm.get("c").get("#text").get("InnerText"));

            // The key "STRNAME" still fills strName, and the long 5 is converted to the nullable
            // int intAge.
            UtilModel model = valueControler.MapConvertToModel<UtilModel>(new Map { { "STRNAME", "n" }, { "intAge", 5L } });
            Assert.Equal("n", model.strName);
            Assert.Equal(5, model.intAge);

            byte[] data = Encoding.UTF8.GetBytes("压缩压缩压缩压缩压缩");
            // Compressing and then decompressing gives back the original bytes.
            Assert.Equal(data, valueControler.tbDecompressData(valueControler.tbCompressData(data)));
        }

        [Fact]
        public void valueControler_checks_values()
        {
            Assert.True(valueControler.isNum("123"));
            // isNum accepts digits only, so "1.5" fails while bDouble accepts it.
            Assert.False(valueControler.isNum("1.5"));
            Assert.True(valueControler.bDouble("-1.5"));
            Assert.False(valueControler.bDouble(""));
            Assert.Equal(-1.5, valueControler.getFloat("-1.5"));
            // Text that cannot be parsed gives 0 instead of throwing.
            Assert.Equal(0, valueControler.getFloat("x"));
            Assert.True(valueControler.bEMail("a.b@c.com"));
            Assert.False(valueControler.bEMail("a@"));
            // The text "undefined" counts as empty, but "0" does not.
            Assert.True(valueControler.isNullorEmpty("undefined"));
            Assert.False(valueControler.isNullorEmpty("0"));
            Assert.False(valueControler.StringRegex(null));
            Assert.False(valueControler.StringRegex("abc"));

            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[3000]);
            Map size = valueControler.getFileSize(file);
            Assert.Equal("ok", size.get("result"));
            Assert.Equal("KB", size.get("unit"));
            // 3000 bytes is 3000 / 1024 = 2.9297 KB, rounded to two places as 2.93.
            Assert.Equal(2.93, size.get("len"));
            File.Delete(file);
            // Once the file is deleted the result is "err" instead of an exception.
            Assert.Equal("err", valueControler.getFileSize(file).get("result"));
            Assert.ThrowsAny<Exception>(() => valueControler.ObjectToMap("{bad json"));
        }

        [Fact]
        public void CacheInfo_sets_expires_and_clears()
        {
            CacheInfo.setCache("utilA", "1");
            CacheInfo.setCache("utilA", "2");
            Assert.Equal("2", CacheInfo.getCache("utilA"));
            // An expiry already in the past means the value is never returned.
            CacheInfo.setCache("utilB", "b", DateTime.Now.AddMilliseconds(-1));
            Assert.Null(CacheInfo.getCache("utilB"));
            CacheInfo.clearCache("utilA");
            Assert.Null(CacheInfo.getCache("utilA"));
        }

        [Fact]
        public void SecurityEncrypt_round_trips_and_signs()
        {
            // A fixed encoding of one Chinese character, then decoded back.
            Assert.Equal("5Lit", SecurityEncrypt.StringEncode("中"));
            Assert.Equal("中", SecurityEncrypt.StringDecode("5Lit"));
            Assert.Equal("明文 text", SecurityEncrypt.Decrypt(SecurityEncrypt.Encode("明文 text")));
            Assert.Equal("any", SecurityEncrypt.DecodeAny(SecurityEncrypt.EncodeAny("any")));
            // Text that was never encoded gives null from Decrypt instead of throwing.
            Assert.Null(SecurityEncrypt.Decrypt("not encoded"));
            Assert.Equal("e10adc3949ba59abbe56e057f20f883e", SecurityEncrypt.Md5Encode("123456"));
            // The string overload and the stream overload give the same lowercase hex MD5 for the
            // same UTF-8 bytes.
            Assert.Equal("e10adc3949ba59abbe56e057f20f883e", SecurityEncrypt.MD5Encrypt(new MemoryStream(Encoding.UTF8.GetBytes("123456"))));

            // With the default key, signing also leaves a public key file in the program folder,
            // as the next assert checks.
            string sign = SecurityEncrypt.SignData("订单1");
            Assert.True(File.Exists(AppDomain.CurrentDomain.BaseDirectory + "NORVIVIAPublicKey.pem"));
            Assert.True(SecurityEncrypt.VerifyData("订单1", sign));
            Assert.False(SecurityEncrypt.VerifyData("订单2", sign));
        }

        [Fact]
        public void setLog_writes_log_file_and_result_maps()
        {
            setLog.Info("utilTest", "一行日志");
            string strLog = AppDomain.CurrentDomain.BaseDirectory + "log\\utilTest" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            // The log is named after the category plus today's date as yyyyMMdd and is read as
            // GBK.
            Assert.Contains("一行日志", File.ReadAllText(strLog, Encoding.GetEncoding("GBK")));

            Map err = setLog.writeMapError("错误", "sys");
            Assert.Equal("err", err.get("result"));
            Assert.Equal("错误", err.get("errMsg"));
            Assert.Equal("sys", err.get("sysError"));
            Assert.Equal("ok", setLog.writeMapSuccess(1).get("result"));
            // The socket helpers return UTF-8 JSON bytes that decode back to a map.
            Map socket = valueControler.ObjectToMap(Encoding.UTF8.GetString(setLog.writeSocketError("坏")));
            Assert.Equal("坏", socket.get("errMsg"));
            Assert.Equal("好", valueControler.ObjectToMap(Encoding.UTF8.GetString(setLog.writeSocketSuccess("好"))).get("msg"));
        }

        [Fact]
        public void execBackground_runs_on_a_worker_and_reports()
        {
            execBackground exec = new execBackground();
            ManualResetEvent started = new ManualResetEvent(false), release = new ManualResetEvent(false), done = new ManualResetEvent(false);
            object result = null;
            int intThread = Thread.CurrentThread.ManagedThreadId, intWorker = 0;
            // The worker blocks on release, which holds bBusy true long enough to check it. It
            // then returns double its input, so 21 gives 42.
            exec.Execute += o => { intWorker = Thread.CurrentThread.ManagedThreadId; started.Set(); release.WaitOne(5000); return (int)o * 2; };
            exec.FinishEvent += o => { result = o; done.Set(); };
            exec.execDo(21);
            Assert.True(started.WaitOne(5000));
            // bBusy is true while Execute is still running.
            Assert.True(exec.bBusy);
            release.Set();
            Assert.True(done.WaitOne(5000));
            // FinishEvent gets what Execute returned, and the worker thread differs from the test
            // thread.
            Assert.Equal(42, result);
            Assert.NotEqual(intThread, intWorker);
        }

        [Fact]
        public void execBackground_reports_a_failed_worker()
        {
            execBackground exec = new execBackground();
            ManualResetEvent done = new ManualResetEvent(false);
            object result = null;
            // The exception is not thrown back to the caller; it comes through FinishEvent as an
            // error map.
            exec.Execute += o => { throw new InvalidOperationException("坏了"); };
            exec.FinishEvent += o => { result = o; done.Set(); };
            exec.execDo(1);
            Assert.True(done.WaitOne(5000));
            // The exception's message becomes errMsg.
            Assert.Equal("坏了", ((Map)result).get("errMsg"));
        }

        [Fact]
        public void valueControler_reads_numbers_lists_and_repeated_xml()
        {
            // getFloat accepts exponent form ("1e3" is 1000) and trims spaces around the number.
            Assert.Equal(1000, valueControler.getFloat("1e3"));
            Assert.Equal(5, valueControler.getFloat(" 5 "));
            // Lists of strings and of ints become JSON arrays.
            Assert.Equal("{\"a\":[\"x\",\"y\"],\"n\":[1,2]}", valueControler.GetJsonString(new Map { { "a", new List<string> { "x", "y" } }, { "n", new List<int> { 1, 2 } } }));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<r><c>1</c><c>2</c><c>3</c><d>4</d></r>");
            // Repeated child elements with the same name are gathered into a list of maps in
            // document order; the single <d> is not part of it.
            List<Map> cs = valueControler.XmlNodeToMap(doc.DocumentElement).get("c");
            Assert.Equal(new[] { "1", "2", "3" }, cs.ConvertAll(c => (string)c.get("#text").get("InnerText")));
        }

        [Fact]
        public void SignData_with_a_new_private_key_keeps_the_default_public_key()
        {
            SecurityEncrypt.SignData("订单1");
            string strPublic = AppDomain.CurrentDomain.BaseDirectory + "NORVIVIAPublicKey.pem", strOld = File.ReadAllText(strPublic);
            string strPrivate = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "Private.pem");
            // Passing a private key path signs with that key and writes the matching public key
            // next to it as path + ".pub".
            string sign2 = SecurityEncrypt.SignData("订单2", strPrivate);
            // The default public key file is unchanged, so signatures made with the default key
            // still verify.
            Assert.Equal(strOld, File.ReadAllText(strPublic));
            Assert.True(SecurityEncrypt.VerifyData("订单2", strPrivate + ".pub", sign2));
            File.Delete(strPrivate);
            File.Delete(strPrivate + ".pub");
        }
    }
}
