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
        static string con => ((Map)valueControler.getConnect().get("default")).get("con").ToString();

        static string[] rows(string sql)
        {
            SqlServer.Start();
            var dt = SqlHelper.getDataTable(con, sql, null);
            return dt.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(Convert.ToString))).ToArray();
        }

        static DataTable table(string name, string[] cols, params object[][] values)
        {
            var dt = new DataTable(name);
            foreach (string c in cols) dt.Columns.Add(c);
            foreach (object[] v in values) dt.Rows.Add(v);
            return dt;
        }

        [Fact]
        public void D10_DaoUid_tbSave_table_named_by_uid()
        {
            string uid = "D2000000-0000-0000-0000-000000000010";
            SqlServer.Exec("create table d2_uid (id int identity(1,1) primary key, strName nvarchar(10) not null, strMemo nvarchar(20) null)"
                + " insert into SysTables (uid, tblName, strCon) values ('" + uid + "', 'd2_uid', '')");
            var dao = new DaoUid();
            Map r = (Map)dao.tbSave(table(uid, new[] { "strName", "strMemo", "other" }, new object[] { "a", "m", 1 }));
            Assert.Equal("ok", r.get("result"));
            int id = Convert.ToInt32(r.get("data"));
            Assert.Equal(new[] { id + "|a|m" }, rows("select id, strName, strMemo from d2_uid"));
            Assert.Equal(new[] { "id", "strMemo", "strName" }, rows("select strColName from SysTblColumn where uidSysTables = '" + uid + "' order by strColName"));
        }
    }
}
