/*
 * Saves batches of parameterised SQL statements, each paired with a DataTable of row values,
 * inside one distributed transaction that spans every connection string in the batch. tbSave walks
 * an outer Map of connection string to an inner Map of SQL text to data, and runs each statement
 * once per row with parameters from getSqlParams. It commits after the last connection's
 * statements succeed. Tables holding the voucher key column are first deleted for that key and
 * rewritten, and inserts into entities with a SysVouchRule entry get generated codes from the
 * SysVouchNumber counter. Connection and insert-ID state is static and shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;


namespace pub.Dao
{
    /// <summary>
    /// SQLHelper 的摘要说明
    /// 实现 ADO.NET 中的常见 数据处理方法，提高开发效率
    /// </summary>
    public class SqlHelperVoucher
    {
        /// <summary>
        /// 连接字符串
        /// </summary>
        private static string _con = null;

        /// <summary>
        /// 系统数据连接方式2
        /// </summary>
        private static string syscon = null;

        /// <summary>
        /// Reads the "con" entry of the "default" connection map and writes it into both static
        /// strings, so creating any instance changes the connection used by every later static
        /// call.
        /// </summary>
        public SqlHelperVoucher()
        {
            _con = ((Map)valueControler.getConnect().get("default")).get("con").ToString();
            syscon = _con;
        }

        /// <summary>
        /// 连接字符窜
        /// </summary>
        public static string ConPoproty
        {
            // When no connection has been set, this falls back to SqlHelper.ConPoproty, so an
            // empty outer key in tbSave still gets a connection.
            get { return string.IsNullOrEmpty(_con) ? SqlHelper.ConPoproty : _con; }
            set { _con = value; }
        }

        /// <summary>
        /// 获取系统数据连接字符串 方式2
        /// </summary>
        public static string getSyscon
        {
            get { return syscon; }
            set { syscon = value; }
        }

        /// <summary>
        /// Shared static flag; when it is set, identities returned by master inserts are recorded
        /// in mapID.
        /// </summary>
        private static Boolean _returnInsertID = false;

        /// <summary>
        /// Keyed by tblVouch and holding the last identity captured for that table; tbSave reads it
        /// to fill empty voucher keys in later rows.
        /// </summary>
        private static Map mapID = null;

        public static Map getInsertMapID
        {
            get { return mapID; }
            set { mapID = value; }
        }

        /// <summary>
        ///  返回下插入的ID列名与ID值映射 
        /// </summary>
        public static Boolean returnInsertID
        {
            get { return _returnInsertID; }
            set
            {
                // Setting true always starts a fresh map, dropping any earlier IDs; setting false
                // discards the map, so captured IDs are no longer recorded or reused.
                if (value) mapID = new Map();
                else mapID = null;
                _returnInsertID = value;
            }
        }


        #region 执行一条计算查询结果语句，返回查询结果（object）。

        /// <summary>
        /// 循环保存 
        /// </summary>
        /// <param name="msql"></param>
        /// <returns></returns>
        public static object tbSave(Map msql)
        {
            // Both control keys are optional and default to empty strings; the remaining entries
            // are handed on as the connection-keyed batch.
            string idVouch = "";
            if (msql.containKey("idVouch"))
            {
                idVouch = msql.getWithClearKey("idVouch").ToString();
            }

            string tblVouch = "";
            if (msql.containKey("tblVouch"))
            {
                tblVouch = msql.getWithClearKey("tblVouch").ToString();
            }

            return tbSave(idVouch, tblVouch, msql);
        }

        /// <summary>
        /// 循环保存 
        /// </summary>
        /// <param name="idVouch"></param>
        /// <param name="tblVouch">数据表名 控制编号生成规则，如果导入数据表名与当前实体类不符合则不能用此参数</param>
        /// <param name="msql"></param>
        /// <returns></returns>
        internal static object tbSave(string idVouch, string tblVouch, Map msql)
        {

            // intCons starts at the number of connection entries and is counted down so the commit
            // happens on the last one.
            int intRows = 0, intCons = msql.Count;
            object obj = null;
            CommittableTransaction trans = null;
            try
            {
                // One CommittableTransaction is shared by every connection opened below, so work
                // on several databases commits or rolls back together.
                trans = new CommittableTransaction();//创建事务实例
                IEnumerator<string> ienums = msql.getKeys();
                while (ienums.MoveNext())
                {
                    string consql = ienums.Current;
                    Map map = msql.get(consql) as Map;
                    // An empty key means the default connection string rather than a named one.
                    if (string.IsNullOrEmpty(consql)) consql = ConPoproty;
                    using (SqlConnection sqlCon = new SqlConnection(consql))
                    {
                        sqlCon.Open();
                        // The connection must be opened before it is enlisted; each enlisted
                        // connection joins the shared transaction.
                        sqlCon.EnlistTransaction(trans);//将连接到事务上
                        try {

                        IEnumerator<string> ienu = map.getKeys();
                        while (ienu.MoveNext())
                        {
                            string sql = ienu.Current;

                            using (SqlCommand sqlComm = sqlCon.CreateCommand())
                            {
                                sqlComm.CommandText = sql;
                                // Each inner entry pairs SQL text (the key) with data that is
                                // converted to a DataTable; parameter names come from its column
                                // names.
                                DataTable dt = valueControler.objectToDataTable(map.get(sql));

                                // A table containing the voucher key column is treated as a
                                // rewrite: rows with that key are deleted first, then the
                                // statement re-inserts every row.
                                if (dt.Columns.Contains(idVouch))
                                {
                                    sqlComm.CommandText = string.Format("delete from {0} where {1}=@{1}", dt.TableName, idVouch);

                                    sqlComm.Parameters.Clear();
                                    // Only the first row's key value is used for the delete, so
                                    // all rows in the table are expected to share one voucher key.
                                    sqlComm.Parameters.Add(new SqlParameter(string.Format("@{0}", idVouch), dt.Rows[0][idVouch]));

                                    //触发器如校验数据修改时则会出错

                                    sqlComm.ExecuteNonQuery();
                                }



                                sqlComm.Parameters.Clear();
                                sqlComm.CommandText = sql;

                                // One hour timeout for each row statement, since long batches run
                                // on this command.
                                sqlComm.CommandTimeout = 3600;

                                if (dt.Columns.Contains(idVouch))
                                {
                                    Map prams = getSqlParams(dt, idVouch, tblVouch, mapID);
                                    IEnumerator<string> inumer = prams.getKeys();
                                    // A table with only the key column just performs the delete
                                    // above and inserts nothing.
                                    if (dt.Columns.Count > 1)
                                    {
                                        while (inumer.MoveNext())
                                        {
                                            SqlParameter[] sqlParams = (SqlParameter[])prams.get(inumer.Current);
                                            sqlComm.Parameters.AddRange(sqlParams);
                                            intRows += sqlComm.ExecuteNonQuery();
                                            sqlComm.Parameters.Clear();
                                        }
                                    }
                                }
                                else
                                {
                                    //单据编号规则

                                    DataTable dtCodeRule = null;

                                    bool bCodeRule = false;

                                    // Code rules only apply to statements that begin with
                                    // lower-case "insert into".
                                    if (sql.StartsWith("insert into"))
                                    {
                                        // Rules are cached per table name; a cached entry always
                                        // turns code generation on without querying again.
                                        string cacheKey = string.Format("SysVouchRuleTbl{0}", dt.TableName);
                                        if (CacheInfo.getCache(cacheKey) != null)
                                        {
                                            dtCodeRule = CacheInfo.getCache(cacheKey) as DataTable;
                                            bCodeRule = true;
                                        }
                                        else
                                        {
                                            // 查询表 SysVouchRule 是否设置了 单据编号规则 若没设置则不设置 
                                            dtCodeRule = SqlHelper.getDataTable(consql, string.Format(" if not object_id('SysVouchRule') is null " +
                                " select  strProject ,strRule ,intRuleLength ,strCodeName from SysVouchRule where strEntity='{0}' order by intOrderBy", dt.TableName.Replace("'", "''")), null);

                                            if (dtCodeRule != null && dtCodeRule.Rows.Count > 0)
                                            {
                                                // The rule is used and cached only when the first
                                                // rule row names a code column present in the data;
                                                // otherwise the insert proceeds without generated
                                                // codes and is queried again next time.
                                                if (dtCodeRule.Rows.Count >= 1 && dt.Columns.Contains(Convert.ToString(dtCodeRule.Rows[0]["strCodeName"])))
                                                {
                                                    // 有单据编号规则且数据含编号列,标记这个实体自动设置单据编号并缓存规则
                                                    bCodeRule = true;

                                                    CacheInfo.setCache(cacheKey, dtCodeRule);
                                                }
                                            }
                                        }
                                    }



                                    if (!bCodeRule)
                                    {
                                        Map prams = getSqlParams(dt, idVouch, tblVouch, mapID);
                                        IEnumerator<string> inumer = prams.getKeys();

                                        while (inumer.MoveNext())
                                        {
                                            SqlParameter[] sqlParams = (SqlParameter[])prams.get(inumer.Current);
                                            sqlComm.Parameters.AddRange(sqlParams);
                                            string tabName = dt.TableName;
                                            // The identity is captured only when this table is the
                                            // one named by tblVouch and exactly one row is being
                                            // inserted.
                                            if (sql.ToLower().Contains("insert") && tblVouch == tabName && dt.Rows.Count == 1)
                                            {
                                                var tname = tabName.Replace("..", "");
                                                // Appends a SELECT that returns the new identity
                                                // aliased as the table name without "..", e.g.
                                                // "db..Orders" yields column "dbOrders"; ISNULL
                                                // gives 1 when no identity was generated.
                                                sqlComm.CommandText = string.Format("{0} \n SELECT  ISNULL(SCOPE_IDENTITY(),1)  {1}", sql, tname);
                                                var da = new SqlDataAdapter(sqlComm);
                                                DataTable dtID = new DataTable();
                                                da.Fill(dtID);
                                                obj = dtID.Rows[0][tname];
                                                // Recording the identity lets later tables in the
                                                // same batch fill their empty voucher key from it,
                                                // so master tables must come before detail tables in
                                                // key order.
                                                if (mapID != null) mapID.put(tblVouch, obj);


                                                intRows++;
                                            }
                                            else
                                            {

                                                intRows += sqlComm.ExecuteNonQuery();
                                            }

                                            sqlComm.Parameters.Clear();
                                        }


                                    }
                                    else
                                    {//////////////////////////////////////子表自动编号填充/////////////////////////////

                                        var ienumRows = dt.Rows.GetEnumerator();
                                        var ienumCols = dt.Columns.GetEnumerator();
                                        StringBuilder columnValue = new StringBuilder();
                                        // Counter query for the next sequence number; the strRule
                                        // value is finished once the prefix parts are appended
                                        // below.
                                        StringBuilder strSQLMAX = new StringBuilder(" select isnull(max(intMaxId),0)+1 from SysVouchNumber ");
                                        strSQLMAX.AppendFormat(" where strEntity='{0}' and strRule='", dt.TableName.Replace("'", "''"));

                                        string CodeName = "strCode";
                                        // The code column defaults to strCode and is taken from
                                        // the first rule row that names one.
                                        var Prow = dtCodeRule.Select(" isnull(strCodeName,'')<>'' ");//对单却编码行列的定义，根据定义得到编码列指出
                                        if (Prow.Length >= 1)
                                        {
                                            CodeName = Prow[0]["strCodeName"].ToString();
                                        }
                                        // Rule rows are processed in intOrderBy order and
                                        // concatenated into one prefix: curDate formats the
                                        // current time with strRule as a format string, mySelf and
                                        // identifier use strRule literally, and any other kind
                                        // adds nothing.
                                        for (int i = 0; i < dtCodeRule.Rows.Count; i++)
                                        {
                                            string veProject = Convert.ToString(dtCodeRule.Rows[i]["strProject"]);//项目种类
                                            // Single quotes are stripped because the prefix is
                                            // placed inside quoted SQL literals.
                                            string veRule = Convert.ToString(dtCodeRule.Rows[i]["strRule"]).Replace("'", "");//前缀
                                            string veLength = Convert.ToString(dtCodeRule.Rows[i]["intRuleLength"]);//长度

                                            string vename = "";//临时变量
                                            switch (veProject)
                                            {
                                                case "curDate":
                                                    vename = DateTime.Now.ToString(veRule);
                                                    break;
                                                case "mySelf":
                                                    vename = veRule;
                                                    break;
                                                case "identifier":
                                                    vename = veRule;
                                                    break;
                                                default:
                                                    break;
                                            }



                                            strSQLMAX.Append(vename);
                                            columnValue.Append(vename);
                                        }

                                        strSQLMAX.Append("' ");
                                        // Each row reserves its own number from the counter before
                                        // being inserted.
                                        while (ienumRows.MoveNext())
                                        {
                                            DataRow drRow = (DataRow)ienumRows.Current;
                                            {
                                                ienumCols.Reset();
                                                // Reading inside the same transaction sees numbers
                                                // already taken by earlier rows, so rows in one
                                                // batch get consecutive values.
                                                sqlComm.CommandText = strSQLMAX.ToString();//在本事务中取,读到本次已更新的流水号

                                                string strMaxId = Convert.ToString(sqlComm.ExecuteScalar());
                                                // A result of 1 means no counter row exists yet for
                                                // this entity and prefix, so one is inserted;
                                                // otherwise the existing row is updated.
                                                if (strMaxId == "1")
                                                    sqlComm.CommandText = string.Format("insert into SysVouchNumber (intMaxId ,strEntity,strRule ) values({0},'{1}','{2}') ", strMaxId, dt.TableName.Replace("'", "''"), columnValue);
                                                else
                                                    sqlComm.CommandText = string.Format("update SysVouchNumber set intMaxId={0} where strEntity='{1}' and strRule='{2}' ", strMaxId, dt.TableName.Replace("'", "''"), columnValue);

                                                columnValue.Append(strMaxId);

                                                sqlComm.ExecuteNonQuery();
                                                sqlComm.CommandText = sql;
                                                // Example: rule parts "PO" and "-A" give prefix
                                                // "PO-A"; with intMaxId 7 the query returns 8 and
                                                // the row's code becomes "PO-A8".
                                                drRow[CodeName] = columnValue.ToString().Trim();
                                                // Truncating back by the number's length restores
                                                // the bare prefix for the next row.
                                                columnValue.Length -= strMaxId.Length;//下一行仍以规则前缀开始

                                                int j = 0;
                                                SqlParameter[] sqlParams = new SqlParameter[dt.Columns.Count];
                                                while (ienumCols.MoveNext())
                                                {
                                                    DataColumn dbc = (DataColumn)ienumCols.Current;

                                                    // Convert.ToString of DBNull is an empty string, so
                                                    // a null key in the row is filled from the identity
                                                    // recorded for tblVouch when one is available.
                                                    if (dbc.ColumnName == idVouch && (drRow[dbc.ColumnName] == null || Convert.ToString(drRow[dbc.ColumnName]) == ""))
                                                    {
                                                        if (!string.IsNullOrEmpty(tblVouch) && mapID != null)
                                                            drRow[dbc.ColumnName] = mapID.get(tblVouch);
                                                    }
                                                    sqlParams[j] = new SqlParameter("@" + dbc.ColumnName, drRow[dbc.ColumnName]);

                                                    j++;
                                                }

                                                sqlComm.Parameters.AddRange(sqlParams);
                                                string tabName = dt.TableName;
                                                // Unlike the non-rule path, the identity is captured
                                                // for every inserted row, so obj ends up holding the
                                                // last row's identity.
                                                if (sql.ToLower().Contains("insert") && tblVouch == tabName)
                                                {
                                                    var tname = tabName.Replace("..", "");
                                                    sqlComm.CommandText = string.Format("{0} \n SELECT  ISNULL(SCOPE_IDENTITY(),1)  {1}", sql, tname);
                                                    var da = new SqlDataAdapter(sqlComm);
                                                    DataTable dtID = new DataTable();
                                                    da.Fill(dtID);
                                                    obj = dtID.Rows[0][tname];
                                                    if (mapID != null) mapID.put(tblVouch, obj);


                                                    intRows++;
                                                }
                                                else
                                                {
                                                    try
                                                    {
                                                        intRows += sqlComm.ExecuteNonQuery();
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        throw ex;
                                                    }
                                                }

                                                sqlComm.Parameters.Clear();



                                            }
                                        }
                                    }
                                }

                            }


                        }
                        // The commit is made while the last connection is still open; earlier
                        // connections stay enlisted until then.
                        if (--intCons == 0) trans.Commit();//连接关闭前提交、回滚 (Mono)
                        } catch { trans.Rollback(); throw; }
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure rolls back the whole transaction across all connections before the
                // exception is rethrown.
                if (trans != null) trans.Rollback();
                System.GC.Collect();
                throw e;
            }

            // The transaction is disposed only on success; the exception path leaves through the
            // throw before reaching this.
            if (trans != null)
            {
                trans.Dispose();
                trans = null;
            }

            // Returns the captured identity when one was taken, otherwise the total of affected
            // rows, counting 1 for each identity-returning insert.
            return obj == null ? intRows : obj;
        }


        /// <summary>
        /// 获取参数
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        protected static Map getSqlParams(DataTable dt, string idVouch, string tblVouch, Map mapID)
        {
            // Result maps "0", "1", ... in row order to that row's parameter array, one parameter
            // per column named "@" plus the column name.
            Map mapreturn = new Map();
            try
            {
                int i = 0;
                var ienumRows = dt.Rows.GetEnumerator();
                var ienumCols = dt.Columns.GetEnumerator();

                while (ienumRows.MoveNext())
                {
                    DataRow drRow = (DataRow)ienumRows.Current;
                    int j = 0;
                    SqlParameter[] sqlParams = new SqlParameter[dt.Columns.Count];
                    while (ienumCols.MoveNext())
                    {
                        DataColumn dbc = (DataColumn)ienumCols.Current;

                        // Fills an empty voucher key directly in the DataTable row, so the
                        // caller's data is changed as well as the parameter.
                        if (dbc.ColumnName == idVouch && (drRow[dbc.ColumnName] == null || Convert.ToString(drRow[dbc.ColumnName]) == ""))
                        {
                            if (!string.IsNullOrEmpty(tblVouch) && mapID != null)
                                drRow[dbc.ColumnName] = mapID.get(tblVouch);
                        }
                        sqlParams[j] = new SqlParameter("@" + dbc.ColumnName, drRow[dbc.ColumnName]);

                        j++;
                    }
                    // The column enumerator is shared across rows and must be reset, otherwise
                    // every row after the first would get an array of null parameters.
                    ienumCols.Reset();
                    mapreturn.put(i.ToString(), sqlParams);
                    i++;
                }

                return mapreturn;

            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        #endregion

        public static object DTCTransaction(Map map)
        {
            return null;
        }

        public static object ThreadTransaction(string con, Map map)
        {
            return null;
        }
    }


}
