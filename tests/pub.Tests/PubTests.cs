/*
 * Covers pub's reflection helpers and its method-driven queries. PubTarget gives ExecMethod an
 * overload to bind by name and then by type, a method that throws, and nullable properties for
 * setAttribute to convert into. The second test inserts a SysInvokeMethod row and reads it back
 * through the configured getSysInvokeMethod method by way of both pub entry points.
 */
using System;
using System.Data;
using pub;
using Xunit;

namespace pub.Tests
{
    /// <summary>
    /// Needs a public parameterless constructor because createInstance builds it with Activator.
    /// </summary>
    public class PubTarget
    {
        public string join(string strA, int intB) { return strA + intB; }
        public object fail(Map map) { throw new InvalidOperationException("boom"); }
        public DateTime? dtDate { get; set; }
        public int? intCount { get; set; }
    }

    public class PubTests
    {
        [Fact]
        public void ExecMethod_binds_by_name_then_type_and_returns_error_maps()
        {
            object t = pub.createInstance("", "pub.Tests.PubTarget");
            Assert.Equal("a1", pub.ExecMethod(t, "join", new Map { { "intB", 1 }, { "x", "a" } }));
            // 1.5 is a double, so neither key can fill the int parameter, and the result is the
            // not-found error, not a conversion.
            Map none = (Map)pub.ExecMethod(t, "join", new Map { { "intB", 1.5 }, { "x", "a" } });
            Assert.Equal("找不到方法join", none.get("errMsg"));
            // The exception thrown inside fail is unwrapped, so its message appears in sysError.
            Map thrown = (Map)pub.ExecMethod(t, "fail", new Map { { "map", new Map() } });
            Assert.Equal("方法执行错误", thrown.get("errMsg"));
            Assert.Contains("boom", (string)thrown.get("sysError"));
            // 可空属性按其基础类型转换
            pub.setAttribute(t, "dtDate", "2024-05-06");
            pub.setAttribute(t, "intCount", "7");
            Assert.Equal(new object[] { new DateTime(2024, 5, 6), 7 }, new object[] { ((PubTarget)t).dtDate, ((PubTarget)t).intCount });
        }

        [Fact]
        public void getDataSetByMethod_and_table_through_pub()
        {
            SqlServer.Exec("insert into SysInvokeMethod (uid, bFromFile, strNameSpace, strClassName, strMethod) values ('pubTestsUid', 0, 'n', 'c', 'm')");
            Map param = new Map { { "@uid", "pubTestsUid" } };
            // The configured method is filtered by @uid, so the first row is the one just
            // inserted.
            DataSet ds = (DataSet)pub.getDataSetByMethod("getSysInvokeMethod", param);
            Assert.Equal("m", ds.Tables[0].Rows[0]["strMethod"]);
            Assert.Equal("c", ((DataTable)pub.getDataTableByMethod("getSysInvokeMethod", new Map { { "@uid", "pubTestsUid" } })).Rows[0]["strClassName"]);
        }
    }
}
