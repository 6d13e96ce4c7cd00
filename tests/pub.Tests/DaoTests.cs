/*
 * Integration tests for Dao and SqlHelper against SQL Server. Each test creates its own d1_*
 * tables through SqlServer.Exec and registers named queries as rows in SysQueryMethod, with their
 * filters in SysSqlFliter. It then calls the Dao by method name and checks the Map results
 * (result, msg, data, errMsg) or the DataTable and DataSet returned. The small helpers M, D, T and
 * R build parameter maps, dictionaries and string-typed DataTables so each case fits on a line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;
using PDao = pub.Dao.Dao;
using SqlHelper = pub.Dao.SqlHelper;

namespace pub.Tests
{
    // Dao / SqlHelper over the SQL Server stand-in; tables d1_*, methods d1_* in SysQueryMethod
    public class DaoTests
    {
        /// <summary>
        /// Runs the setup batch, then returns a fresh Dao.
        /// </summary>
        static PDao New(string tsql) { SqlServer.Exec(tsql); return new PDao(); }

        /// <summary>
        /// Takes alternating key/value pairs. Keys must be strings, and an odd count fails on kv[i
        /// + 1].
        /// </summary>
        static Map M(params object[] kv)
        {
            var m = new Map();
            for (int i = 0; i < kv.Length; i += 2) m.put((string)kv[i], kv[i + 1]);
            return m;
        }

        /// <summary>
        /// Copies the Map into a plain Dictionary for overloads that take IDictionary.
        /// </summary>
        static Dictionary<string, object> D(params object[] kv) => new Dictionary<string, object>(M(kv));

        /// <summary>
        /// Values are sorted so the asserts do not depend on row order. DBNull becomes "" through
        /// Convert.ToString.
        /// </summary>
        static string[] Col(object dt, string col = "strName") =>
            ((DataTable)dt).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[col])).OrderBy(x => x).ToArray();

        /// <summary>
        /// Columns.Add(name) makes every column a string column. The table name is the save target
        /// unless a name is passed separately.
        /// </summary>
        static DataTable T(string name, string cols, params object[][] rows)
        {
            var dt = new DataTable(name);
            foreach (var c in cols.Split(',')) dt.Columns.Add(c);
            foreach (var r in rows) dt.Rows.Add(r);
            return dt;
        }

        static object[] R(params object[] v) => v;

        // a configured method; each filter "strColumn|strRule|strFliterParam|bIsNotNull|strValue"
        static void Method(string name, string method, string from, string set, params string[] filters)
        {
            string u = Guid.NewGuid().ToString();
            // A null from is stored as SQL null, for methods whose strMethod is a complete
            // statement.
            string sql = $"insert into SysQueryMethod (uid, strName, strMethod, strFrom) values ('{u}', '{name}', '{method}', {(from == null ? "null" : "'" + from + "'")})";
            if (set != null) sql += $" update SysQueryMethod set {set} where uid = '{u}'";
            foreach (var p in filters.Select(f => f.Split('|')))
                sql += $" insert into SysSqlFliter (uid, uidVouch, strColumn, strRule, strFliterParam, bIsNotNull, strValue)"
                    + $" values ('{Guid.NewGuid()}', '{u}', '{p[0]}', '{p[1]}', '{p[2]}', {p[3]}, '{p[4].Replace("'", "''")}')";
            SqlServer.Exec(sql);
        }

        static string Err(object r) => (string)((Map)r).get("errMsg");

        [Fact]
        public void exeReader()
        {
            var dao = New("create table d1_read (id int primary key, strName nvarchar(5)) insert into d1_read values (1, 'a') insert into d1_read values (2, 'b')");
            // The key "id" has no @ yet binds to @id. Only the row with id 2 passes id > 1, so
            // only "b" comes back.
            Map r = dao.exeReader("select strName from d1_read where id > @id", M("id", 1));
            Assert.Equal("ok", r.get("result"));
            Assert.Equal(new[] { "b" }, Col(r.get("msg")));
            Map e = dao.exeReader("select nope from d1_read");// 无参数的错误查询: SQL 的错误信息
            Assert.Equal("err", e.get("result"));
            Assert.Contains("nope", (string)e.get("sysError"));
        }

        [Fact]
        public void getDataTableByMethod_filters()
        {
            // Rows as name/kind/qty: ab x 1, ba x 2, cab y 3, dd x 4, ee z 2, xy x 3. The fixed
            // filters alone (qty < 4, kind in x, y) keep ab, ba, cab and xy.
            var dao = New("create table d1_item (id int identity(1,1) primary key, strName nvarchar(10) not null, strKind nvarchar(5) null, intQty int null)"
                + string.Concat(new[] { "'ab','x',1", "'ba','x',2", "'cab','y',3", "'dd','x',4", "'ee','z',2", "'xy','x',3" }
                    .Select(v => $" insert into d1_item (strName, strKind, intQty) values ({v})")));
            // strCon stores this Dao's own connection on the method. @kind is required (bIsNotNull
            // 1), and the other filters are optional. like, like% and %like test contains,
            // starts-with and ends-with.
            Method("d1_q", "select strName", "from d1_item", $"strCon = '{dao.conProperty}'", "strKind|=|@kind|1|", "strName|like|@n|0|",
                "strName|like%|@n1|0|", "strName|%like|@n2|0|", "strName|in|@names|0|", "intQty|<|fix|0|4", "strKind|in|fix|0|'x','y'");
            // Leaving out the required @kind gives an error message that names the parameter.
            Assert.Equal("关键参数@kind必填", Err(dao.getDataTableByMethod(M("@n", "a"), "d1_q")));
            // $ names, undefined dropped, fix filters; the method's strCon beats the caller's
            string bad = "Data Source=127.0.0.1,1;Initial Catalog=pub;User ID=sa;Password=pub";
            // kind x removes cab from the four rows left by the fixed filters, which leaves ab, ba
            // and xy.
            Assert.Equal(new[] { "ab", "ba", "xy" }, Col(dao.getDataTableByMethod(M("$kind", "x", "@n", "undefined"), bad, "d1_q")));
            // Contains "a" matches ab and ba.
            Assert.Equal(new[] { "ab", "ba" }, Col(dao.getDataTableByMethod(M("@kind", "x", "@n", "a"), "d1_q")));
            // Starts with "a" matches ab only; ends with "a" (next line) matches ba only.
            Assert.Equal(new[] { "ab" }, Col(dao.getDataTableByMethod(M("@kind", "x", "@n1", "a"), "d1_q")));
            Assert.Equal(new[] { "ba" }, Col(dao.getDataTableByMethod(M("@kind", "x", "@n2", "a"), "d1_q")));
            // Quoted and unquoted list items are both accepted. dd is in the list but the fixed
            // qty < 4 filter removes it.
            Assert.Equal(new[] { "ab", "xy" }, Col(dao.getDataTableByMethod(M("@kind", "x", "@names", "ab,'xy',dd"), "d1_q")));
        }

        [Fact]
        public void getDataSetByMethod_paging_total_and_bGetInfo()
        {
            var dao = New("create table d1_page (id int identity(1,1) primary key, strName nvarchar(10) not null, strKind nvarchar(5) null)"
                + string.Concat(new[] { "'a','x'", "'b','y'", "'c','x'", "'d','x'", "'e','x'" }.Select(v => $" insert into d1_page (strName, strKind) values ({v})")));
            // The fixed kind filter leaves a, c, d and e, numbered 1 to 4 by id.
            Method("d1_page", "select row_number() over(order by id) rowNum, strName", "from d1_page", "bPage = 1", "strKind|=|fix|0|'x'");
            var ds = (DataSet)dao.getDataSetByMethod("d1_page");// first page of 15
            Assert.Equal(new[] { "a", "c", "d", "e" }, Col(ds.Tables[0]));
            // With two records per page, this request returns d and e, the third and fourth of the
            // four filtered rows.
            ds = (DataSet)dao.getDataSetByMethod(M("$rowIndex", 2, "$pageRecord", 2), "d1_page");
            Assert.Equal(new[] { "d", "e" }, Col(ds.Tables[0]));
            // The second table holds the total filtered count (4), not the size of the page.
            Assert.Equal(4, Convert.ToInt32(ds.Tables[1].Rows[0][0]));
            Method("d1_info", "select 1", null, "bGetInfo = 1");
            // With bGetInfo set, the call returns a row describing the method itself, whose
            // strName is the method name, instead of the result of select 1.
            Assert.Equal("d1_info", ((DataTable)dao.getDataTableByMethod("d1_info")).Rows[0]["strName"]);
        }

        [Fact]
        public void tbSaveByMethod_and_tbUnusalSave_rows_affected()
        {
            var dao = New("create table d1_upd (id int primary key, strKind nvarchar(5), intQty int)"
                + " insert into d1_upd values (1, 'x', 1) insert into d1_upd values (2, 'x', 1) insert into d1_upd values (3, 'y', 1)");
            // The required @kind filter narrows the update to the two rows with kind x, and
            // tbSaveByMethod returns that count as an int.
            Method("d1_upd", "update d1_upd set intQty = intQty + 10", null, null, "strKind|=|@kind|1|");
            Assert.Equal(2, dao.tbSaveByMethod("d1_upd", M("@kind", "x")));
            Method("d1_uns", "delete from d1_upd where strKind = @kind", null, null);
            // The statement uses @kind while the key is "kind". data carries the rows affected (1)
            // next to the success message.
            Map r = (Map)dao.tbUnusalSave("d1_uns", M("kind", "y"));
            Assert.Equal("保存成功", r.get("msg"));
            Assert.Equal(1, r.get("data"));
            // A second run deletes nothing and gets a different message, not an error.
            Assert.Equal("无记录影响", ((Map)dao.tbUnusalSave("d1_uns", M("kind", "y"))).get("msg"));
            // The two remaining x rows went from 1 to 11; the y row was deleted.
            Assert.Equal(new[] { "11", "11" }, Col(SqlHelper.getDataTable(null, "select intQty from d1_upd", null), "intQty"));
        }

        [Fact]
        public void tbSave_insert_identity_update_by_key_uidVouch()
        {
            var dao = New("create table d1_save (id int identity(1,1) primary key, strName nvarchar(5) not null, strKind nvarchar(5) null)"
                + " create table d1_detail (id int identity(1,1) primary key, uidVouch nvarchar(36) not null, strName nvarchar(5) null)");
            // data comes back as a string; after inserting two rows it is the identity of the last
            // one.
            Map r = dao.tbSave(T("d1_save", "strName,strKind", R("a", "x"), R("b", "x")));
            Assert.Equal("ok", r.get("result"));
            Assert.Equal("2", r.get("data"));// the new identity
            // The DataTable's own name "x" is ignored. Because the key column id is present, the
            // row is updated rather than inserted.
            r = dao.tbSave(T("x", "id,strName", R("1", "c")), "pub..d1_save");// DBConfig id .. table
            Assert.Equal("1", r.get("data"));// rows affected
            // Row 1 was renamed to c, and row 2 still holds b.
            Assert.Equal(new[] { "b", "c" }, Col(dao.getDataTable("d1_save").get("msg")));
            dao.deleteControl("d1_save", "id", 2);
            Assert.Equal("3", dao.tbSave(T("d1_save", "strName", R("d"))).get("data"));// a deleted identity is not given again
            // a uidVouch table: the voucher's rows are replaced
            string u = Guid.NewGuid().ToString();
            Assert.Equal("2", dao.tbSave(T("d1_detail", "uidVouch,strName", R(u, "a"), R(u, "b"))).get("data"));
            dao.tbSave(T("d1_detail", "uidVouch,strName", R(u, "c")));
            Assert.Equal(new[] { "c" }, Col(dao.getDataTable("d1_detail").get("msg")));
            // A row holding only uidVouch clears that voucher's rows and inserts nothing, so the
            // table ends up empty.
            dao.tbSave(T("d1_detail", "uidVouch", R(u)));
            Assert.Empty(Col(dao.getDataTable("d1_detail").get("msg")));
        }

        [Fact]
        public void tbSave_checks_conditions_and_errors()
        {
            // code is a non-identity nvarchar(5) key. d1_nokey has no primary key at all.
            var dao = New("create table d1_code (code nvarchar(5) primary key, strName nvarchar(5) not null, strKind nvarchar(5) null)"
                + " insert into d1_code values ('k1', 'a', 'x') create table d1_nokey (a int)");
            // An empty string counts as missing for the not-null strName.
            Assert.Contains("[strName]不能为空", Err(dao.tbSave(T("d1_code", "code,strName", R("k2", "")))));
            // "toolong" has seven characters, more than nvarchar(5) allows, so it is rejected with
            // a length error.
            Assert.Contains("字段值过长", Err(dao.tbSave(T("d1_code", "code,strName", R("k2", "toolong")))));
            Assert.Equal("表d1_code 数据不能为空", Err(dao.tbSave(T("d1_code", "code"))));
            Assert.Equal("d1_none不存在", Err(dao.tbSave(T("d1_none", "a", R("1")))));
            Assert.Equal("表d1_nokey 不存在主键", Err(dao.tbSave(T("d1_nokey", "a", R("1")))));
            Assert.Equal("ok", dao.tbSave(T("d1_code", "code,strName,nope", R("k2", "b", "1"))).get("result"));// insert; unknown column dropped
            // dtCondition: update where every condition column matches
            Assert.Equal("0", dao.tbSave(T("d1_code", "code,strKind", R("k1", "z")), T("c", "code,strName", R("k1", "b"))).get("data"));
            Assert.Equal("1", dao.tbSave(T("d1_code", "code,strKind", R("k1", "z")), T("c", "code,strName", R("k1", "a"))).get("data"));
            // No row has code k9, so the save fails with an error naming the table and the key
            // value.
            Assert.Equal("更新失败,表:d1_code 不存在:k9", Err(dao.tbSave(T("d1_code", "code,strKind", R("k9", "z")), T("c", "code", R("k9")))));
            // Sorted by code descending, k2 comes first. It has a null strKind, which concatenates
            // as "", giving "b|". k1 now shows a|z.
            Assert.Equal(new[] { "b|", "a|z" }, ((DataTable)dao.getDataTable("d1_code").get("msg")).Rows.Cast<DataRow>()
                .OrderByDescending(x => x["code"]).Select(x => x["strName"] + "|" + x["strKind"]));
        }

        [Fact]
        public void deleteControl()
        {
            var dao = New("create table d1_del (id int primary key, strName nvarchar(5), strKind nvarchar(5)) create table d1_del2 (id int primary key)"
                + " insert into d1_del values (1, 'a', 'x') insert into d1_del values (2, 'b', 'y') insert into d1_del values (3, 'c', 'y') insert into d1_del2 values (1)");
            // The success message includes the count of rows deleted.
            Assert.Equal("操作成功，1行受影响", dao.deleteControl("d1_del", "id", 1).get("msg"));
            // Deleting a row that no longer exists returns a message in msg, not an error.
            Assert.Equal("数据不存在", dao.deleteControl("d1_del", "id", 1).get("msg"));
            // Each table's conditions must all match: only row 2 of d1_del has both kind y and
            // name b, and d1_del2 loses id 1, so 2 rows in total.
            var dic = new Dictionary<string, Map> { { "d1_del", M("strKind", "y", "strName", "b") }, { "d1_del2", M("id", 1) } };
            Assert.Equal("操作成功，2行受影响", dao.deleteControl(dic).get("msg"));
            Assert.Equal("表名:[d1_del],字段名:{nope}不存在", Err(dao.deleteControl("d1_del", "nope", 1)));
            Assert.Equal("表名[d1_none]不存在", Err(dao.deleteControl("d1_none", "id", 1)));
            // Only c remains: a went by id, and b by the combined condition.
            Assert.Equal(new[] { "c" }, Col(dao.getDataTable("d1_del").get("msg")));
        }

        [Fact]
        public void bExistData()
        {
            var dao = New("create table d1_ex (id int primary key, strName nvarchar(5)) insert into d1_ex values (1, 'a')");
            // This overload takes the table name from the "tblName" entry and treats every other
            // entry as a column filter. The result is a boxed bool.
            Assert.Equal(true, PDao.bExistData(D("tblName", "d1_ex", "strName", "a")));
            // id 1 exists but its name is a, not b, so the filters taken together find nothing.
            Assert.Equal(false, PDao.bExistData(dao.conProperty, "d1_ex", D("id", 1, "strName", "b")));
            // Without tblName, an error Map comes back instead of a bool.
            Assert.Equal("表名不存在", Err(PDao.bExistData(D("id", 1))));
        }

        [Fact]
        public void SqlHelper_statics()
        {
            var dao = New("create table d1_tx (id int primary key, strName nvarchar(5) not null)");
            string ins = "insert into d1_tx values (@id, @n)";
            // Builds parameter dictionaries keyed with @. The second statement below ignores the
            // ones it does not use.
            Func<int, string, Dictionary<string, object>> P = (id, n) => new Dictionary<string, object> { { "@id", id }, { "@n", n } };
            // Each statement's rows affected are added up: 1 + 1 = 2.
            Assert.Equal(2, SqlHelper.ExcuteNonQuery(new Dictionary<string, Dictionary<string, object>> { { ins, P(1, "a") }, { "insert into d1_tx values (2, 'b')", P(0, "") } }));
            // a failing statement rolls the others back
            Assert.Throws<SqlException>(() => SqlHelper.ExcuteNonQuery(new Dictionary<string, Dictionary<string, object>> {
                { "insert into d1_tx values (3, 'c')", P(0, "") }, { ins, P(1, "dup") } }));
            // The outer key is the connection and the inner map goes from SQL to its parameters. A
            // List<Map> runs the statement once per item, so 2 inserts plus 1 update give 3. Keys
            // here have no @.
            var dtc = M(dao.conProperty, M(ins, new List<Map> { M("id", 4, "n", "d"), M("id", 5, "n", "e") }, "update d1_tx set strName = @n where id = @id", M("id", 1, "n", "z")));
            Assert.Equal(3, SqlHelper.tbSaveDTC(dtc));
            // The duplicate id 1 fails. The count at tbUnusalSave below shows that id 6 was not
            // kept either.
            Assert.Throws<SqlException>(() => SqlHelper.tbSaveDTC(M(dao.conProperty, M(ins, new List<Map> { M("id", 6, "n", "f"), M("id", 1, "n", "dup") }))));
            // Rows are now 1, 2, 4 and 5, with 3 and 6 absent, so id > 3 updates exactly two rows.
            Assert.Equal(2, SqlHelper.tbUnusalSave(null, "update d1_tx set strName = @n where id > @id", M("n", "q", "id", 3)));
            Assert.Equal(1, SqlHelper.deleteControl(new Dictionary<string, Map> { { "delete from d1_tx where id = @id", M("id", 5) } }));
            Assert.True(SqlHelper.bExistData("select 1 from d1_tx where id = @id", D("id", 4)));
            Assert.False(SqlHelper.bExistData(dao.conProperty, "select 1 from d1_tx where id = @id", D("id", 5)));
            // One batch with two selects yields two tables. After deleting 5, rows 1 (z), 2 (b)
            // and 4 (q) remain, so names with id > 1 are b and q, and the count is 3.
            var ds = SqlHelper.getDataSet(null, "select strName from d1_tx where id > @id select count(1) n from d1_tx", D("@id", 1));
            Assert.Equal(new[] { "b", "q" }, Col(ds.Tables[0]));
            Assert.Equal(3, Convert.ToInt32(ds.Tables[1].Rows[0][0]));
        }

        [Fact]
        public void deleteControl_checks_each_value_by_its_column()
        {
            // code is nvarchar(3) and not null; strName is nullable.
            var dao = New("create table d1_chk (id int primary key, strName nvarchar(5) null, code nvarchar(3) not null) insert into d1_chk values (1, 'abcd', 'abc')");
            // Each value is checked against its own column before any delete runs; "toolong"
            // exceeds code's maximum of 3.
            Assert.Equal("表名:[d1_chk],字段名:{code}字段最大长度为{3}", Err(dao.deleteControl("d1_chk", "code", "toolong")));
            // An empty value is rejected only for a not-null column.
            Assert.Equal("表名:[d1_chk],字段名:{code}值不能为空", Err(dao.deleteControl("d1_chk", "code", "")));
            // For the nullable strName, the empty value is allowed and simply matches no row.
            Assert.Equal("数据不存在", dao.deleteControl("d1_chk", "strName", "").get("msg"));
            Assert.Equal("操作成功，1行受影响", dao.deleteControl("d1_chk", "strName", "abcd").get("msg"));
        }

        [Fact]
        public void methods_called_without_parameters()
        {
            var dao = New("create table d1_opt (id int primary key, strName nvarchar(5)) insert into d1_opt values (1, 'a')");
            Method("d1_opt", "select strName", "from d1_opt", null, "strName|like|@n|0|");
            // With no parameter map, the optional like filter is dropped, so every row comes back.
            Assert.Equal(new[] { "a" }, Col(dao.getDataTableByMethod("d1_opt")));// 只有可选参数
            Method("d1_opt_upd", "update d1_opt set id = id + 1", null, null);
            // A null parameter map still runs the statement.
            Assert.Equal("保存成功", ((Map)dao.tbUnusalSave("d1_opt_upd", null)).get("msg"));
        }

        [Fact]
        public void tbSave_by_name_given_with_condition()
        {
            var dao = New("create table d1_named (code nvarchar(5) primary key, strName nvarchar(5) null) insert into d1_named values ('k1', 'a')");
            // The name passed first is used as the target, since both tables are unnamed. The
            // condition on code k1 updates its single row.
            Assert.Equal("1", dao.tbSave("d1_named", T("", "code,strName", R("k1", "b")), T("", "code", R("k1"))).get("data"));
            // code is a non-identity key, so a row without it cannot be saved, and the error names
            // the column.
            Assert.Equal("操作失败,表:d1_named 字段:code 主键或外键值丢失", Err(dao.tbSave(T("d1_named", "strName", R("c")))));
        }

        [Fact]
        public void Dao_query_threads_started_at_once()
        {
            int n = 0;
            // Counts only unhandled exceptions whose text contains the Dao thread method name.
            UnhandledExceptionEventHandler h = (o, e) => { if (e.ExceptionObject.ToString().Contains("pub.Dao.Dao.Thread")) n++; };
            AppDomain.CurrentDomain.UnhandledException += h;
            var dao = new PDao();
            // Fifty empty parameter dictionaries, keyed k0 to k49, are shared by every thread.
            var dc = Enumerable.Range(0, 50).ToDictionary(i => "k" + i, i => (IDictionary<string, object>)new Dictionary<string, object>());
            // Four query threads on one Dao and one dictionary are started back to back.
            for (int i = 0; i < 4; i++) dao.StartQueryThread(dc);
            // Only exceptions raised within this half-second wait are counted.
            System.Threading.Thread.Sleep(500);
            AppDomain.CurrentDomain.UnhandledException -= h;
            Assert.Equal(0, n);// 工作线程上没有未处理的异常
        }

        [Fact]
        public void tbSave_max_column_and_concurrent_inserts()
        {
            var dao = New("create table d1_max (id int identity(1,1) primary key, strText nvarchar(max) null)");
            // The 5000-character value is over the 4000 limit of a sized nvarchar, so the length
            // check must accept a max column.
            Assert.Equal("ok", dao.tbSave(T("d1_max", "strText", R(new string('t', 5000)))).get("result"));
            // MapDao takes a map from table name to a column/value map. Success means no errMsg
            // entry.
            Assert.Null(new global::pub.Dao.MapDao().tbSave(new Map { { "d1_max", new Map { { "strText", new string('m', 5000) } } } }).get("errMsg"));
            // saves at once: each gets its own new id
            var ids = Enumerable.Range(0, 16).AsParallel().WithDegreeOfParallelism(4)
                .Select(i => new { i, id = new PDao().tbSave(T("d1_max", "strText", R("p" + i))).get("data") }).ToList();
            foreach (var x in ids)
                Assert.Equal(new[] { "p" + x.i }, Col(SqlHelper.getDataTable(null, "select strText from d1_max where id = " + x.id, null), "strText"));
        }

        [Fact]
        public void getTableColumns_by_condition()
        {
            New("create table d1_cols (id int primary key, strName nvarchar(5), strKind nvarchar(5))");
            // The private static overload is found by its exact three string parameters:
            // connection, table and extra condition.
            var get = typeof(PDao).Assembly.GetType("pub.Dao.pubDao").GetMethod("getTableColumns", System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Static, null, new[] { typeof(string), typeof(string), typeof(string) }, null);
            // A null connection is passed. The condition is appended as SQL text, so it starts
            // with " and " and refers to the alias col.
            Func<string, object> cols = cond => get.Invoke(null, new object[] { null, "d1_cols", cond });
            // One row per column of the table, three in all.
            Assert.Equal(3, ((DataTable)cols(null)).Rows.Count);
            Assert.Equal(new[] { "strKind" }, Col(cols(" and col.name = 'strKind'"), "colName"));
            var grid = new global::pub.Dao.DaoGridVocher();
            // The public instance method on DaoGridVocher gives the same rows and the same colName
            // filtering.
            Assert.Equal(3, grid.getTableColumns(null, "d1_cols", null).Rows.Count);
            Assert.Equal(new[] { "strName" }, Col(grid.getTableColumns(null, "d1_cols", " and col.name = 'strName'"), "colName"));
        }
    }
}
