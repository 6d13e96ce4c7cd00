/*
 * Runs parameterised SQL Server commands built from Map objects. A command is either a single
 * existence check or a batch of statements run under one transaction. Map keys become "@"-prefixed
 * parameters through getSqlParams, which bExistData and tbSave both use. An empty connection
 * string falls back to the "default" connection string stored in the static _con field. When
 * returnInsertID is on, tbSave runs insert statements so that they also return the new identity,
 * and records it in mapID under the table key.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;

namespace pub.Dao
{
    /// <summary>
    /// 数据连接
    /// </summary>
    class MapSqlHelper
    {
        #region 私有 函数
        /// <summary>
        /// Only this constructor assigns the static _con, so bExistData's fallback holds null until
        /// an instance has been created.
        /// </summary>
        private MapSqlHelper()
        {
            Map map = valueControler.getConnect();
            _con = ((Map)map.get("default")).get("con").ToString();
        }
        #endregion

        #region 公共 函数

        /// <summary>
        /// 添加一笔数据后，是否返回当前的ID值
        /// </summary>
        public static bool returnInsertID
        {
            set
            {
                // Turning the flag on starts a fresh empty ID map, and turning it off drops the
                // collected IDs.
                if (value) mapID = new Map();
                else mapID = null;

                _returnInsertID = value;
            }

            get
            {
                return _returnInsertID;
            }
        }

        public Map inserID() { return null; }

        internal static bool bExistData(String con, String sql, string key, object value)
        {
            // Wraps one key/value pair into a Map so that it goes through the same parameter path
            // as the multi-parameter overload.
            Map map = new Map();
            map.put(key, value);
            return bExistData(con, sql, map);
        }


        /// <summary>
        /// 判断查询是否返回数据
        /// </summary>
        /// <param name="con">连接数据库字符串</param>
        /// <param name="sql">执行命令</param>
        /// <param name="map">参数</param>
        /// <returns>存在数据返回true</returns>
        internal static bool bExistData(String con, String sql, Map map)
        {
            // Both null and "" fall back to the default connection string.
            if (string.IsNullOrEmpty(con))
                con = _con;

            using (SqlConnection sqlcon = new SqlConnection(con))
            {
                sqlcon.Open();
                using (SqlCommand cmd = sqlcon.CreateCommand())
                {
                    cmd.CommandText = sql;
                    if (map != null && map.Count > 0)
                    {
                        SqlParameter[] param = getSqlParams(map);
                        cmd.Parameters.AddRange(param);
                    }
                    // ExecuteScalar gives the first column of the first row, so "no rows" (null)
                    // and "a NULL value" (DBNull) both count as no data.
                    object obj = cmd.ExecuteScalar();
                    if (object.Equals(obj, null) || object.Equals(obj, DBNull.Value))
                        return false;
                    else return true;
                }
            }
        }

        /// <summary>
        /// 将map转换为参数
        /// </summary>
        internal static SqlParameter[] getSqlParams(Map map)
        {
            // The array is sized from Count, so getKeys must yield exactly Count keys or indexing
            // fails.
            SqlParameter[] parms = new SqlParameter[map.Count];

            System.Collections.Generic.IEnumerator<string> iter = map.getKeys();

            int idx = 0;
            while (iter.MoveNext())
            {
                string key = iter.Current;
                // A key such as "id" becomes "@id", while "@id" is kept as is. Any key containing
                // "@" anywhere is left untouched.
                parms[idx] = new SqlParameter(!key.Contains("@") ? String.Format("@{0}", key) : key, map.get(key));
                idx++;
            }
            return parms;
        }


        /// <summary>
        /// 在一个事务中按连接执行各条SQL语句
        /// </summary>
        /// <param name="param">连接字符串为键的SQL语句及参数</param>
        /// <returns>int</returns>
        internal static int tbSave(Map param)
        {
            // intCons counts down once per connection string, so that the commit happens only
            // after the last connection has run its statements.
            int ret = 0, intCons = param.Count;
            CommittableTransaction trans = null;
            System.Collections.Generic.IEnumerator<string> keys = param.getKeys();
            try
            {
                trans = new CommittableTransaction();//出错时由 catch 回滚并释放
                {
                    while (keys.MoveNext())
                    {
                        string tbCon = keys.Current;
                        using (SqlConnection con = new SqlConnection(tbCon))
                        {
                            con.Open();
                            // Every connection joins the same transaction, so the statements on
                            // all connections commit or roll back together.
                            con.EnlistTransaction(trans);
                            try {
                            // Expected shape: connection string → Map of table key → Map of SQL
                            // text → List of SqlParameter arrays, with one execution per array.
                            Map tbSqls = valueControler.ObjectToMap(param.get(tbCon));
                            System.Collections.Generic.IEnumerator<string> tbKeys = tbSqls.getKeys();
                            using (SqlCommand cmd = con.CreateCommand())
                            {
                                while (tbKeys.MoveNext())
                                {
                                    string tbName = tbKeys.Current;
                                    Map sqlAndParams = valueControler.ObjectToMap(tbSqls.get(tbName));
                                    System.Collections.Generic.IEnumerator<string> sqlKeys = sqlAndParams.getKeys();
                                    while (sqlKeys.MoveNext())
                                    {
                                        string sql = sqlKeys.Current;
                                        foreach (SqlParameter[] param_arr in (System.Collections.Generic.List<SqlParameter[]>)sqlAndParams.get(sql)) {
                                        cmd.Parameters.AddRange(param_arr);
                                        // The check is a substring match on lowercased text, so
                                        // any statement containing "insert" takes this path.
                                        if (returnInsertID && sql.ToLower().Contains("insert"))
                                        {
                                            // The identity column is aliased with the table key so
                                            // that it can be read back by that name. It becomes 1
                                            // when no identity was generated.
                                            cmd.CommandText = sql + " \n SELECT  ISNULL(SCOPE_IDENTITY(),1)   " + tbName;
                                            SqlDataAdapter da = new SqlDataAdapter(cmd);
                                            DataTable tb = new DataTable();
                                            da.Fill(tb);
                                            if (mapID == null) mapID = new Map();
                                            mapID.put(tbName, valueControler.ObjectToMap(tb.Rows[0][tbName]));
                                            // An insert adds 1 to ret regardless of rows affected.
                                            // Other statements add their reported row count, so an
                                            // update touching 3 rows adds 3.
                                            ret += 1;
                                        }
                                        else
                                        {
                                            cmd.CommandText = sql;
                                            ret += cmd.ExecuteNonQuery();
                                        }
                                        // The command is reused for the next parameter array, so
                                        // the old parameters must be removed first.
                                        cmd.Parameters.Clear();
                                        }
                                    }
                                }
                            }
                            // Commit happens while the last connection is still open.
                            if (--intCons == 0) trans.Commit();//连接关闭前提交、回滚 (Mono)
                            } catch { trans.Rollback(); throw; }
                        }

                    }
                }

            }
            catch (Exception ee)
            {
                // The exception and the full input are logged as JSON before rolling back, and the
                // exception is then rethrown.
                setLog.Info("tbSaveError", string.Format("\r\n DataTime={0},Error={1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), ee.ToString()));
                setLog.Info("tbSave", string.Format("\r\n DataTime={0},Param={1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), valueControler.GetJsonString(param)));
                if (trans != null)
                {
                    trans.Rollback();
                    trans.Dispose();
                }
                throw ee;
            }

            // Reached only on success, after the commit inside the loop.
            trans.Dispose();
            return ret;
        }
        #endregion

        #region  私有变量
        static string _con = null;

        static bool _returnInsertID = false;
        //以键值对方式返回添加记录的记录ID
        static Map mapID = null;
        #endregion
    }
}
