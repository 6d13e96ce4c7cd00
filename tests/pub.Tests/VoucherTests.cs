/*
 * Tests the pub.Dao save classes (DaoUid, DaoVocher, DaoGridVocher and MapDao) against the SQL
 * Server named by the default connection. Each test creates its own d2_ tables with SqlServer.Exec
 * and builds input with table or with Maps. It then calls a tbSave variant and reads the database
 * back through rows, which flattens each row into a pipe-joined string so that a whole result set
 * compares as one string array. Several tests make a save fail on purpose and then check that the
 * rows written earlier are unchanged. Two static settings are shared across tests:
 * SqlHelperVoucher.returnInsertID, which one test sets and then clears, and the connection map
 * from valueControler.getConnect, which gains a "d2other" entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using pub.Dao;
using Xunit;

namespace pub.Tests
{
    public class VoucherTests
    {
        /// <summary>
        /// The "con" string of the "default" entry in the connection map. Because the property is
        /// expression-bodied, it is read again on every use. It is the connection that rows falls
        /// back to, and the test on column records derives its second connection string from it.
        /// </summary>
        static string con => ((Map)valueControler.getConnect().get("default")).get("con").ToString();

        /// <summary>
        /// Runs sql on connection c, or on con when c is null. Each row becomes its values joined
        /// with "|" through Convert.ToString, so a DBNull shows as an empty field: a row a, A, null
        /// reads "a|A|". The rows keep the order the query gives, which is why multi-row checks use
        /// order by.
        /// </summary>
        static string[] rows(string sql, string c = null)
        {
            SqlServer.Start();
            var dt = SqlHelper.getDataTable(c ?? con, sql, null);
            return dt.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(Convert.ToString))).ToArray();
        }

        /// <summary>
        /// Builds an untyped DataTable from column names and positional row values. Tests that pass
        /// only a DataTable rely on its name to pick the target: DaoUid looks it up as a SysTables
        /// uid, while DaoVocher and DaoGridVocher use it as the table name.
        /// </summary>
        static DataTable table(string name, string[] cols, params object[][] values)
        {
            var dt = new DataTable(name);
            foreach (string c in cols) dt.Columns.Add(c);
            foreach (object[] v in values) dt.Rows.Add(v);
            return dt;
        }

        [Fact]
        public void DaoUid_tbSave_table_named_by_uid()
        {
            // The SysTables row maps this uid to d2_uid, so a DataTable named by the uid is saved
            // into d2_uid.
            string uid = "D2000000-0000-0000-0000-000000000010";
            SqlServer.Exec("create table d2_uid (id int identity(1,1) primary key, strName nvarchar(10) not null, strMemo nvarchar(20) null)"
                + " insert into SysTables (uid, tblName, strCon) values ('" + uid + "', 'd2_uid', '')");
            var dao = new DaoUid();
            // The column "other" does not exist in d2_uid, and the readback shows only strName and
            // strMemo stored. The result Map carries "ok" in result and the new identity in data.
            Map r = (Map)dao.tbSave(table(uid, new[] { "strName", "strMemo", "other" }, new object[] { "a", "m", 1 }));
            Assert.Equal("ok", r.get("result"));
            int id = Convert.ToInt32(r.get("data"));
            Assert.Equal(new[] { id + "|a|m" }, rows("select id, strName, strMemo from d2_uid"));
            // A SysTblColumn row is written for every column of d2_uid, the identity id included,
            // not only for the columns that were sent.
            Assert.Equal(new[] { "id", "strMemo", "strName" }, rows("select strColName from SysTblColumn where uidSysTables = '" + uid + "' order by strColName"));

            // an existing key is updated; DaoUid's own checks: not-null, too long
            Assert.Equal("ok", ((Map)dao.tbSave(table(uid, new[] { "id", "strName" }, new object[] { id, "b" }))).get("result"));
            // Only id and strName were sent, so strMemo keeps "m": an update touches only the
            // columns it is given.
            Assert.Equal(new[] { id + "|b|m" }, rows("select id, strName, strMemo from d2_uid"));
            // strName is declared not null, so an empty string is refused before any write.
            Assert.Contains("不能为空", ((Map)dao.tbSave(table(uid, new[] { "strName" }, new object[] { "" }))).get("errMsg"));
            // 11 characters against nvarchar(10) is refused with the too-long message rather than
            // a database error.
            Assert.Contains("字段值过长", ((Map)dao.tbSave(table(uid, new[] { "strName" }, new object[] { "12345678901" }))).get("errMsg"));
            // Neither refused save left a row behind.
            Assert.Single(rows("select id from d2_uid"));
        }

        [Fact]
        public void DaoVocher_master_and_details_in_one_transaction()
        {
            // Detail 99 belongs to another master (idVouch 99). It must survive every replacement
            // of this master's details.
            SqlServer.Exec("create table d2_vouch (id int identity(1,1) primary key, strCode nvarchar(10) not null, strMemo nvarchar(20) null)"
                + " create table d2_vouchs (id int primary key, idVouch int not null, strItem nvarchar(10) not null)"
                + " insert into d2_vouchs (id, idVouch, strItem) values (99, 99, 'other')");
            var dao = new DaoVocher();
            // The master row is created first through the single-table overload, and its id feeds
            // the save lambda.
            int id = Convert.ToInt32(dao.tbSave(table("d2_vouch", new[] { "strCode" }, new object[] { "V1" })).get("data"));
            // Sends the master and its details in one DataSet, master first. idVouch names the
            // detail column that links to the master, and tblVouch names the master table.
            Func<string, object[][], Map> save = (memo, details) =>
            {
                var ds = new DataSet();
                ds.Tables.Add(table("d2_vouch", new[] { "id", "strCode", "strMemo" }, new object[] { id, "V1", memo }));
                ds.Tables.Add(table("d2_vouchs", new[] { "id", "idVouch", "strItem" }, details));
                return dao.tbSave(new Map { { "idVouch", "idVouch" }, { "tblVouch", "d2_vouch" }, { "data", ds } });
            };
            Assert.Equal("ok", save("m", new[] { new object[] { 1, id, "a" }, new object[] { 2, id, "b" } }).get("result"));
            // This save holds only detail 3, and afterwards details 1 and 2 are gone while 99
            // remains. The master's details are deleted and reinserted, keyed by idVouch.
            Assert.Equal("ok", save("m", new[] { new object[] { 3, id, "c" } }).get("result"));
            Assert.Equal(new[] { id + "|V1|m" }, rows("select id, strCode, strMemo from d2_vouch"));
            Assert.Equal(new[] { "3|c", "99|other" }, rows("select id, strItem from d2_vouchs order by id"));

            // a failing detail (same key twice) rolls back the master update and the deleted details
            Assert.ThrowsAny<SqlException>(() => save("x", new[] { new object[] { 4, id, "d" }, new object[] { 4, id, "e" } }));
            Assert.Equal(new[] { id + "|V1|m" }, rows("select id, strCode, strMemo from d2_vouch"));
            Assert.Equal(new[] { "3|c", "99|other" }, rows("select id, strItem from d2_vouchs order by id"));

            // deleteInsert: rows matching the key's columns replaced
            Assert.Equal("ok", dao.deleteInsert(null, new Map { { "idVouch", id } }, table("d2_vouchs", new[] { "id", "idVouch", "strItem" }, new object[] { 5, id, "f" })).get("result"));
            Assert.Equal(new[] { "5|f", "99|other" }, rows("select id, strItem from d2_vouchs order by id"));

            // a table given by name in the map
            Assert.Equal("ok", dao.tbSave(new Map { { "tblName", "d2_vouch" }, { "data", new List<Map> { new Map { { "strCode", "V2" } } } } }).get("result"));
            Assert.Equal(new[] { "V1", "V2" }, rows("select strCode from d2_vouch order by strCode"));

            // returnInsertID: details without idVouch get the master's new id
            SqlHelperVoucher.returnInsertID = true;
            var ds2 = new DataSet();
            ds2.Tables.Add(table("d2_vouch", new[] { "strCode" }, new object[] { "V3" }));
            // The detail's idVouch is left empty. After the save it reads back as the master's new
            // id.
            ds2.Tables.Add(table("d2_vouchs", new[] { "id", "idVouch", "strItem" }, new object[] { 6, "", "g" }));
            object id3 = dao.tbSave(new Map { { "idVouch", "idVouch" }, { "tblVouch", "d2_vouch" }, { "data", ds2 } }).get("data");
            // getInsertMapID keeps the last new id per table name, and here it equals what tbSave
            // returned.
            Assert.Equal(Convert.ToString(id3), Convert.ToString(SqlHelperVoucher.getInsertMapID.get("d2_vouch")));
            Assert.Equal(new[] { id3 + "|g" }, rows("select idVouch, strItem from d2_vouchs where id = 6"));
            SqlHelperVoucher.returnInsertID = false;
        }

        [Fact]
        public void DaoVocher_db_table_saves_in_that_connection()
        {
            // a DBConfig id of its own database: a second SQL Server on 1434
            var other = new SqlServerStandIn.TdsServer(1434, System.IO.Path.GetTempFileName());
            other.Start();
            string otherCon = "Data Source=127.0.0.1,1434;Initial Catalog=other;User ID=sa;Password=pub";
            SqlServer.Exec("create table d2_db (id int primary key, strName nvarchar(10) not null)");
            // Registers the connection id d2other in the cached connection map. This is what lets
            // the name "d2other..d2_db" resolve to otherCon.
            valueControler.getConnect().put("d2other", new Map { { "id", "d2other" }, { "con", otherCon } });
            // d2_db exists in both databases with the same schema, so the empty result on the
            // default connection proves the rows went only to otherCon.
            SqlHelper.tbUnusalSave(otherCon, "create table d2_db (id int primary key, strName nvarchar(10) not null)", null);
            var dao = new DaoVocher();
            // The explicit name "d2other..d2_db" overrides the DataTable name "x". The part before
            // ".." is read as the connection id.
            Assert.Equal("ok", dao.tbSave("d2other..d2_db", table("x", new[] { "id", "strName" }, new object[] { 1, "a" })).get("result"));
            // The same routing applies when the name is a dictionary key and the DataTable is
            // unnamed.
            Assert.Equal("ok", dao.tbSave(null, null, null, new Dictionary<string, DataTable> { { "d2other..d2_db", table("", new[] { "id", "strName" }, new object[] { 2, "b" }) } }).get("result"));
            Assert.Equal(new[] { "1|a", "2|b" }, rows("select id, strName from d2_db order by id", otherCon));
            Assert.Empty(rows("select id from d2_db"));
            other.Stop();
        }

        [Fact]
        public void DaoGridVocher_tbSave_rows_by_rowState()
        {
            // Seeds rows a and b, so the identities are 1 and 2.
            SqlServer.Exec("create table d2_grid (id int identity(1,1) primary key, strName nvarchar(10) not null)"
                + " insert into d2_grid (strName) values ('a') insert into d2_grid (strName) values ('b')");
            // rowState decides what happens to each row, as the readback shows: M updates row 1 to
            // a2, D deletes row 2, and A inserts c. The A row's DBNull id is left for the identity
            // to fill.
            var dt = table("d2_grid", new[] { "id", "strName", "rowState" },
                new object[] { 1, "a2", "M" }, new object[] { 2, "b", "D" }, new object[] { DBNull.Value, "c", "A" });
            Map r = (Map)new DaoGridVocher().tbSave(dt);
            Assert.Equal("ok", r.get("result"));
            // data is the identity of the row that was added.
            Assert.Equal(new[] { "1|a2", r.get("data") + "|c" }, rows("select id, strName from d2_grid order by id"));
        }

        [Fact]
        public void MapDao_tbSave_insert_or_update_by_key()
        {
            // d2_map is keyed by a caller-given strCode, and d2_mapi by an identity column.
            SqlServer.Exec("create table d2_map (strCode nvarchar(10) primary key, strName nvarchar(20) not null, strMemo nvarchar(20) null)"
                + " create table d2_mapi (id int identity(1,1) primary key, strName nvarchar(20) not null)");
            var dao = new MapDao();
            // The Map's keys are table names. A value may be a List of Maps or a single Map, and
            // the unknown key "other" is dropped, as the d2_mapi readback shows.
            dao.tbSave(new Map { { "d2_map", new List<Map> { new Map { { "strCode", "a" }, { "strName", "A" } }, new Map { { "strCode", "b" }, { "strName", "B" }, { "strMemo", "m" } } } },
                { "d2_mapi", new Map { { "strName", "x" }, { "other", 1 } } } });
            Assert.Equal(new[] { "a|A|", "b|B|m" }, rows("select strCode, strName, strMemo from d2_map order by strCode"));
            Assert.Equal(new[] { "1|x" }, rows("select id, strName from d2_mapi"));

            // Keys a and b already exist and are updated, while c is new and is inserted. b keeps
            // its strMemo "m" because the new Map leaves it out.
            dao.tbSave("default", new Map { { "d2_map", new List<Map> { new Map { { "strCode", "a" }, { "strName", "A2" } },
                new Map { { "strCode", "c" }, { "strName", "C" } }, new Map { { "strCode", "b" }, { "strName", "B2" } } } } });
            Assert.Equal(new[] { "a|A2|", "b|B2|m", "c|C|" }, rows("select strCode, strName, strMemo from d2_map order by strCode"));

            // Wraps one table and row in the connection id, then data, then table-name shape that
            // tbSaveDTC takes.
            Func<string, Map, Map> dtc = (tbl, m) => (Map)dao.tbSaveDTC(new Map { { "default", new Map { { "data", new Map { { tbl, m } } } } } });
            Assert.Contains("不能为空", (string)dao.tbSave(new Map { { "d2_map", new Map { { "strCode", "d" }, { "strName", "" } } } }).get("errMsg"));
            // data counts what was saved: 1 for this one row, and 2 for the two one-row sets in
            // the later test.
            Assert.Equal(1, dtc("d2_map", new Map { { "strCode", "c" }, { "strName", "C3" } }).get("data"));
            // 21 characters against nvarchar(20) is refused with a message that names the limit of
            // 20.
            Assert.Contains("最大长度为20", dtc("d2_map", new Map { { "strCode", "d" }, { "strName", new string('n', 21) } }).get("errMsg"));
            // An explicit value for the identity id is refused.
            Assert.Contains("自增长", dtc("d2_mapi", new Map { { "id", 5 }, { "strName", "y" } }).get("errMsg"));
            // None of the refused saves added a row: d2_map still holds a, b and c (c now C3), and
            // d2_mapi holds one row.
            Assert.Equal(3, rows("select strCode from d2_map").Length);
            Assert.Single(rows("select id from d2_mapi"));
        }

        [Fact]
        public void tables_saved_by_the_names_given()
        {
            // d2_namedd is seeded with two rows, so its new row gets id 3 while the "b" row in
            // d2_named gets id 2. The check on data can therefore tell the master's id apart from
            // the detail's.
            SqlServer.Exec("create table d2_named (id int identity(1,1) primary key, strName nvarchar(10) not null)"
                + " create table d2_namedd (id int identity(1,1) primary key, strName nvarchar(10) not null)"
                + " insert into d2_namedd (strName) values ('x') insert into d2_namedd (strName) values ('x')");
            // The given name d2_named overrides the DataTable name "x".
            Assert.Equal("ok", new DaoVocher().tbSave("d2_named", table("x", new[] { "strName" }, new object[] { "a" })).get("result"));
            // The second argument names d2_named as the master. The detail is addressed by the
            // prefixed name pub..d2_namedd.
            var r = (Map)new DaoGridVocher().tbSave(null, "d2_named", new Dictionary<string, DataTable> {
                { "d2_named", table("", new[] { "strName" }, new object[] { "b" }) }, { "pub..d2_namedd", table("", new[] { "strName" }, new object[] { "y" }) } });
            Assert.Equal(rows("select id from d2_named where strName = 'b'"), new[] { Convert.ToString(r.get("data")) });// 主表的新编号
        }

        [Fact]
        public void DaoUid_column_records_one_per_column_without_credentials()
        {
            string uid = "D2000000-0000-0000-0000-000000000035";
            // The same server with other credentials and an Application Name. It is stored in
            // SysTables as the table's strCon.
            string c = con.Replace("User ID=sa;Password=pub", "Application Name=d2desc;User ID=d2user;Password=d2secret");
            SqlServer.Exec("create table d2_desc (id int identity(1,1) primary key, strName nvarchar(10) null)"
                + " insert into SysTables (uid, tblName, strCon) values ('" + uid + "', 'd2_desc', '" + c + "')");
            using (var sc = new SqlConnection(c))// the descriptions of this connection's session
            {
                sc.Open();
                // Writes descriptions for columns 1 and 2 of d2_desc, which the readback below
                // pairs with id and strName.
                new SqlCommand("insert into sys.extended_properties values ('d2_desc', 1, 'MS_Description', 'key')"
                    + " insert into sys.extended_properties values ('d2_desc', 2, 'MS_Description', 'name')", sc).ExecuteNonQuery();
            }
            Assert.Equal("ok", ((Map)new DaoUid().tbSave(table(uid, new[] { "strName" }, new object[] { "a" }))).get("result"));
            // One SysTblColumn row per column, each carrying the description read over that
            // table's own connection.
            Assert.Equal(new[] { "id|key", "strName|name" }, rows("select strColName, colDescript from SysTblColumn where uidSysTables = '" + uid + "' order by strColName"));
            // No SysTblColumn uid contains the user name or the password taken from strCon.
            Assert.Empty(rows("select uid from SysTblColumn where uid like '%d2user%' or uid like '%d2secret%'"));
        }

        [Fact]
        public void DaoVocher_numbers_by_SysVouchRule()
        {
            // A numbering rule for d2_code: prefix PO, written into strCode.
            SqlServer.Exec("create table d2_code (id int identity(1,1) primary key, strCode nvarchar(20) null, strName nvarchar(10) null)"
                + " insert into SysVouchRule (uid, strEntity, strProject, strRule, strCodeName, intOrderBy) values ('" + Guid.NewGuid() + "', 'd2_code', 'mySelf', 'PO', 'strCode', 1)");
            var dao = new DaoVocher();
            for (int i = 0; i < 2; i++)// the second save finds the rule in the cache
                Assert.Equal("ok", dao.tbSave(table("d2_code", new[] { "strCode", "strName" }, new object[] { "", "a" }, new object[] { "", "b" })).get("result"));
            // Each row with an empty strCode gets PO plus the next number in row order, so the
            // first save gives PO1 and PO2 and the second gives PO3 and PO4.
            Assert.Equal(new[] { "PO1|a", "PO2|b", "PO3|a", "PO4|b" }, rows("select strCode, strName from d2_code order by id"));
            // SysVouchNumber keeps the last number used for the prefix.
            Assert.Equal(new[] { "PO|4" }, rows("select strRule, intMaxId from SysVouchNumber where strEntity = 'd2_code'"));
        }

        [Fact]
        public void MapDao_tbSaveDTC_sets_of_one_connection_and_a_failing_row()
        {
            SqlServer.Exec("create table d2_dtc1 (id int primary key, strName nvarchar(10) not null) create table d2_dtc2 (id int primary key, strName nvarchar(10) not null)");
            var dao = new MapDao();
            // Builds one data set: {data: {table: row or rows}}.
            Func<string, object, Map> set = (tbl, data) => new Map { { "data", new Map { { tbl, data } } } };
            // two data sets that both fall back to the default connection
            Assert.Equal(2, (int)dao.tbSaveDTC(new Map { { "a", set("d2_dtc1", new Map { { "id", 1 }, { "strName", "a" } }) },
                { "b", set("d2_dtc2", new Map { { "id", 1 }, { "strName", "b" } }) } }).get("data"));
            Assert.Equal(new[] { "1|a" }, rows("select id, strName from d2_dtc1"));
            Assert.Equal(new[] { "1|b" }, rows("select id, strName from d2_dtc2"));
            // the same new key twice: the database's error, nothing saved
            Assert.ThrowsAny<SqlException>(() => dao.tbSaveDTC(new Map { { "default", set("d2_dtc1", new List<Map> {
                new Map { { "id", 2 }, { "strName", "x" } }, new Map { { "id", 2 }, { "strName", "y" } } }) } }));
            Assert.Equal(new[] { "1|a" }, rows("select id, strName from d2_dtc1"));
        }

        [Fact]
        public void DaoGridVocher_not_null_column_without_value()
        {
            SqlServer.Exec("create table d2_gridn (id int identity(1,1) primary key, strName nvarchar(10) not null)");
            // A row marked A whose not-null strName is DBNull is refused, and the message names
            // the column in brackets.
            Map r = (Map)new DaoGridVocher().tbSave(table("d2_gridn", new[] { "strName", "rowState" }, new object[] { DBNull.Value, "A" }));
            Assert.Contains("[strName]不能为空", (string)r.get("errMsg"));
        }
    }
}
