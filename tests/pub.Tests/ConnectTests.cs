/*
 * Checks connection configuration reading and filtered table reads. The first test reads the
 * default connection map and then a temporary config file with one plain and one encoded
 * connection under another section. It checks decoding and the default flag. The second test
 * creates a table and checks that Dao.getDataTable keeps only rows matching the given column
 * values, ignores keys that are not columns, and reports a missing table as an error Map.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace pub.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void getConnect_default_ids_and_decode()
        {
            Map connects = valueControler.getConnect();// 其他测试线程可能同时首次读取
            Map def = (Map)connects.get("default");
            Assert.Equal("Data Source=127.0.0.1,1433;Initial Catalog=pub;User ID=sa;Password=pub", def.get("con"));
            // Assert.Same needs reference identity, so "default" and "pub" hold one Map object,
            // not two copies.
            Assert.Same(def, connects.get("pub"));

            // a file of its own under another key: getConnect caches what it read per key
            string other = "Data Source=127.0.0.1,1433;Initial Catalog=other;User ID=sa;Password=pub";
            string file = Path.GetTempFileName();
            // The section element name is the first argument to getConnect. decode="true" makes
            // the reader decode the text written by SecurityEncrypt.Encode, and default="true"
            // also files that entry under "default".
            File.WriteAllText(file, "<config><connectsOther><add id=\"plain\" connection=\"Data Source=x\" />"
                + "<add id=\"coded\" connection=\"" + SecurityEncrypt.Encode(other) + "\" decode=\"true\" default=\"true\" /></connectsOther></config>");
            Map m = valueControler.getConnect("connectsOther", file);
            // An entry without decode keeps its connection text exactly as written.
            Assert.Equal("Data Source=x", ((Map)m.get("plain")).get("con"));
            Assert.Equal(other, ((Map)m.get("coded")).get("con"));
            Assert.Same(m.get("coded"), m.get("default"));
        }

        [Fact]
        public void getDataTable_rows_by_column_value()
        {
            SqlServer.Exec("create table ConnTestItem (id int identity(1,1) primary key, strName nvarchar(50) not null, strKind nvarchar(20) null)"
                + " insert into ConnTestItem (strName, strKind) values ('a', 'x') insert into ConnTestItem (strName, strKind) values ('b', 'y')"
                + " insert into ConnTestItem (strName, strKind) values ('c', 'x')");
            var dao = new global::pub.Dao.Dao();
            // Only strKind = 'x' filters rows (a and c). The key "notAColumn" is dropped rather
            // than causing an error.
            Map r = dao.getDataTable("ConnTestItem", new Dictionary<string, object> { { "strKind", "x" }, { "notAColumn", 1 } });
            Assert.Equal("ok", r.get("result"));
            var dt = (DataTable)r.get("msg");
            // Row order is not fixed by the query, so names are sorted before comparing.
            Assert.Equal(new[] { "a", "c" }, dt.Rows.Cast<DataRow>().Select(x => (string)x["strName"]).OrderBy(x => x));
            // All three table columns come back, compared in sorted order.
            Assert.Equal(new[] { "id", "strKind", "strName" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName).OrderBy(c => c));

            // A table that does not exist gives result "err" rather than an exception.
            Assert.Equal("err", dao.getDataTable("ConnTestMissing", new Dictionary<string, object> { { "id", 1 } }).get("result"));
        }
    }
}
