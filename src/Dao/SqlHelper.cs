/*
 * Runs SQL Server reads and writes through ADO.NET for callers that pass a connection string, or
 * null or empty to fall back to the shared static _con, together with SQL text and parameters.
 * Read helpers open a connection per call, bind parameters through the getSqlParams overloads and
 * fill a DataTable or DataSet. Write helpers run their statements inside one SqlTransaction per
 * call, or in tbSaveDTC inside one CommittableTransaction spanning several connections. The static
 * fields are shared by every caller in the process: constructing a SqlHelper overwrites _con and
 * syscon, and tbSave can gather identity values into the shared mapID while returnInsertID is
 * true.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Transactions;
using System.Text;
using System.Linq;

namespace pub.Dao
{
    public class SqlHelper
    {
        /// <summary>
        /// Fallback connection string for every method given a null or empty con; deleteControl and
        /// ExcuteNonQuery read it directly and never take a connection argument.
        /// </summary>
        static string _con = null;
        /// <summary>
        /// Set alongside _con in the constructor and exposed through getSyscon; no other member of
        /// this class reads it.
        /// </summary>
        static String syscon = null;
        public SqlHelper()
        {
            // Each instantiation replaces the static connection string for all callers, not just
            // this instance.
            _con = ((Map)valueControler.getConnect().get("default")).get("con").ToString();
            syscon = _con;
        }
        public static string ConPoproty {
            get {
                // While _con is empty the getter reads the default entry again on each call
                // without storing it, so methods that read _con directly still see null until the
                // constructor or setter has run.
                if (string.IsNullOrEmpty(_con))
                {
                    return ((Map)valueControler.getConnect().get("default")).get("con").ToString();
                }
                else
                {
                    return _con;
                }
                
             }
            set {
                _con = value;
            }
        }
        public static string getSyscon
        {
            get
            {
                return syscon;
            }
            set
            {
                syscon = value;
            }
        }
        static bool _returnInsertID = false;
        /// <summary>
        /// Identity values collected by tbSave, keyed by table name; shared by all callers while
        /// returnInsertID is true.
        /// </summary>
        static Map mapID = null;
        public static Map getInsertMapID
        {
            get {
                return mapID;
            }
            set {
                mapID = value;
            }
        }

        public static bool returnInsertID
        {
            get {
                return _returnInsertID;
            }
            set
            {
                // Setting the flag to true always starts a new empty map, so IDs gathered before
                // are dropped; false discards the map.
                if (value)
                    mapID = new Map();
                else
                    mapID = null;
                _returnInsertID = value;
            }
        }
        public static DataTable getDataTable(string con,string sql,IDictionary<string,object> sqlParams)
        {
            try
            {
                // The "datatable" text makes getObject take its DataTable branch.
                return (DataTable)getObject(con, "datatable", sql, sqlParams);
            }
            catch(Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Shared engine for getDataTable and getDataSet: opens its own connection, binds
        /// parameters, fills through a SqlDataAdapter and returns a DataTable or DataSet depending
        /// on type.
        /// </summary>
        protected static object getObject(string con,string type,string sql,IDictionary<string,object> sqlParams)
        {
            try
            {
                if (string.IsNullOrEmpty(con))
                {
                    con = _con;
                }
                using (SqlConnection sqlCon = new SqlConnection(con))
                {
                    sqlCon.Open();
                    using (SqlCommand cmd = sqlCon.CreateCommand())
                    {
                        if (sqlParams != null)
                        {
                            SqlParameter[] parameters = getSqlParams(sqlParams);
                            cmd.Parameters.AddRange(parameters);
                        }
                        cmd.CommandText = sql;
                        // Command timeout is 600 seconds, far above the ADO.NET default of 30.
                        cmd.CommandTimeout = 600;
                        SqlDataAdapter ad = new SqlDataAdapter(cmd);
                        // Test is on the lower-cased text: "datatable" contains "table" and yields
                        // a DataTable, while "dataSet" becomes "dataset", which does not, and
                        // yields a DataSet.
                        if (type.ToLower().Contains("table"))
                        {
                            DataTable dt = new DataTable();
                            ad.Fill(dt);
                            // Detaches the parameters from the command before both are disposed.
                            cmd.Parameters.Clear();
                            return dt;
                        }
                        else
                        {
                            DataSet dats = new DataSet();
                            ad.Fill(dats);
                            cmd.Parameters.Clear();
                            return dats;
                        }
                    }
                }
            }
            catch(Exception exp)
            {
                // Logs the SQL, the parameters rendered by valueControler.GetJsonString and the
                // exception, then rethrows to the caller.
                setLog.Info("SqlHelper", "sql=" + sql + "\r\n value=" + (sqlParams == null ? "" : valueControler.GetJsonString(sqlParams)) + " \r\n Exception=" + exp.ToString());
                throw exp;
            }
            
        }
        public static DataSet getDataSet(string con,string sql,IDictionary<string,object> sqlParams)
        {
            try
            {
                
                // "dataSet" lowers to "dataset", which lacks "table", so getObject returns a
                // DataSet that can hold several result sets.
                return (DataSet)getObject(con, "dataSet",sql,sqlParams);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        public static bool bExistData(string sql,IDictionary<string,object> dic)
        {
            // Same check against the shared connection string.
            return bExistData(_con, sql, dic);
        }
        /// <summary>
        /// Returns true when ExecuteScalar yields a value that is neither null nor DBNull; an empty
        /// result gives null and a NULL cell gives DBNull, both false. Only nullness is tested, so
        /// a query returning 0 still gives true.
        /// </summary>
        public static bool bExistData(string con,string sql,IDictionary<string,object> dic)
        {
            try
            {
                if (string.IsNullOrEmpty(con))
                    con = _con;
                using(SqlConnection sqlCon = new SqlConnection(con))
                {
                    sqlCon.Open();
                    using (SqlCommand sqlcmd = sqlCon.CreateCommand())
                    {
                        sqlcmd.CommandText = sql;
                        if (dic != null)
                        {
                            SqlParameter[] sqlParamArray = getSqlParams(dic);
                            sqlcmd.Parameters.AddRange(sqlParamArray);
                        }
                        object obj = sqlcmd.ExecuteScalar();
                        if (object.Equals(obj, null) || object.Equals(obj, DBNull.Value))
                            return false;
                        return true;
                    }

                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        internal static SqlParameter[] getSqlParams(IDictionary<string,object> sqlParams)
        {
            
            try
            {
                // One parameter per dictionary entry, in enumeration order.
                SqlParameter[] SqlParams = new SqlParameter[sqlParams.Count];
                int i = 0;
                foreach (KeyValuePair<string, object> dic in sqlParams)
                {
                    // Key normalisation: "id" becomes "@id", "$id" becomes "@id", and every "$" is
                    // rewritten, so "a$b" becomes "@a@b".
                    string key = dic.Key.Replace("$", "@");
                    if (!(key.StartsWith("@")))
                        key = "@" + key;
                    System.String strValue = Convert.ToString(dic.Value);
                    // A value whose string form is exactly "undefined" is bound as an empty
                    // string; every other value is bound unchanged.
                    if(strValue == "undefined")
                        SqlParams[i] = new SqlParameter(key,"");
                    else
                        SqlParams[i] = new SqlParameter(key, dic.Value);
                    i++;
                }
                return SqlParams;
            }
            catch(Exception exp)
            {
                throw exp;
            }
        }
        /// <summary>
        /// Map overload: only prefixes "@" when missing; unlike the dictionary overload it does not
        /// rewrite "$" and does not treat "undefined" specially. The array is sized by m.Count,
        /// which must match the keys yielded by getKeys.
        /// </summary>
        internal static SqlParameter[] getSqlParams(Map m)
        {
            SqlParameter[] sqlParams = new SqlParameter[m.Count];
            IEnumerator<string> enu = m.getKeys();
            int i = 0;
            while (enu.MoveNext())
            {
                string key = "";
                if (enu.Current.StartsWith("@"))
                {
                    key = enu.Current;
                    
                }
                else
                {
                    key = "@" + enu.Current;
                }
                sqlParams[i] = new SqlParameter(key, m.get(enu.Current));
                
                i += 1;
            }
            return sqlParams;
        }

        protected static Map getSqlParams(DataTable[] dtArray,Map mapID)
        {
            Map map = new Map();
            try
            {
                DataTable masterTable = dtArray[0];
                DataTable slaveTable = null;
                int iSlot = 0;//追加字段数量
                IEnumerator masterRow = masterTable.Rows.GetEnumerator();
                IEnumerator masterColumn = masterTable.Columns.GetEnumerator();
                IEnumerator slaveColumn = null;
                // The slave table is optional; when it is absent or null, iSlot stays 0 and only
                // master columns are bound.
                if (dtArray.Length > 1 && dtArray[1] != null)
                {
                    slaveTable = dtArray[1];
                    iSlot = slaveTable.Columns.Count;
                    slaveColumn = slaveTable.Columns.GetEnumerator();
                }
                int i = 0;
                while (masterRow.MoveNext())
                {
                    DataRow row = (DataRow)masterRow.Current;
                    int j = 0;
                    SqlParameter[] sqlParams = new SqlParameter[masterTable.Columns.Count + iSlot];
                    while (masterColumn.MoveNext())
                    {
                        DataColumn column = (DataColumn)masterColumn.Current;
                        // For any column whose name contains "uidVouch" and whose cell is empty,
                        // mapID.get(0) is written back into the row itself, so the caller's
                        // DataTable changes. A DBNull cell converts to "" and is caught by the
                        // second test.
                        if (column.ColumnName.Contains("uidVouch") && mapID != null && (row[column.ColumnName] == null || Convert.ToString(row[column.ColumnName]) == ""))
                        {
                            row[column.ColumnName] = mapID.get(0);
                        }
                        sqlParams[j] = new SqlParameter("@" + column.ColumnName, row[column.ColumnName]);
                        j += 1;
                    }
                    // The same column enumerator is reused for every row; without Reset, the
                    // second and later rows would get no master parameters.
                    masterColumn.Reset();
                    if (iSlot > 0)
                    {
                        // Indexed by master position, so the slave table needs at least as many
                        // rows as the master.
                        DataRow slaveRow = slaveTable.Rows[i];
                        
                        while (slaveColumn.MoveNext())
                        {
                            DataColumn column = (DataColumn)slaveColumn.Current;
                            sqlParams[j] =new SqlParameter("@" + column.ColumnName, slaveRow[(column.ColumnName)]);
                            j += 1;
                        }
                        slaveColumn.Reset();
                    }
                    map.put(i.ToString(), sqlParams);
                    i += 1;
                }
                return map;
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        public static string tbSave(IDictionary<string,DataTable[]> dicSqlTextAndValue)
        {
            return tbSave(_con, dicSqlTextAndValue);
        }
        /// <summary>
        /// Runs each dictionary key as SQL once per row of its first DataTable, all inside one
        /// transaction that is committed only after every entry succeeds. Tables with a uidVouch
        /// column first delete the existing rows for that uidVouch and then run the statement per
        /// row. Other tables either capture an identity per insert or add up affected rows. The
        /// result is mapID.get(0) as text when any ID was captured, otherwise the total
        /// affected-row count.
        /// </summary>
        public static string tbSave(string con,IDictionary<string, DataTable[]> dicSqlTextAndValue)
        {

            int iTemp = 0;
            string strID = null;
            Map mapID = _returnInsertID ? SqlHelper.mapID : null;//未要求累计ID时只返回本次保存的ID或影响行数,不与同时进行的保存共用
             if(string.IsNullOrEmpty(con))
                con = _con;
            using (SqlConnection sqlCon = new SqlConnection(con))
            {
                sqlCon.Open();
                using (SqlCommand sqlcmd = sqlCon.CreateCommand())
                {
                    SqlTransaction sqlTran = null;
                    
                    sqlTran = sqlCon.BeginTransaction();
           

                    sqlcmd.Transaction = sqlTran;
                    try
                    {


                        foreach (KeyValuePair<string, DataTable[]> dics in dicSqlTextAndValue)
                        {
                            DataTable[] dats = dics.Value;
                            // An entry with no tables or an empty first table is skipped entirely,
                            // including the delete.
                            if (dats.Length == 0 || dats[0].Rows.Count == 0)
                            {
                                continue;
                            }
                            // The delete key comes only from the first row, and this check runs
                            // before getSqlParams can fill empty uidVouch cells from mapID, so a
                            // filled-in value does not trigger a delete.
                            if (dats[0].Columns.Contains("uidVouch") && dats[0].Rows[0]["uidVouch"] != null && dats[0].Rows[0]["uidVouch"].ToString() != "")
                            {
                                // The table name comes from DataTable.TableName and is placed into
                                // the text as is; only the uidVouch value is a parameter.
                                sqlcmd.CommandText = string.Format("delete from {0} where uidVouch=@uidVouch", dats[0].TableName);
                                sqlcmd.CommandTimeout = 300;
                                sqlcmd.Parameters.Clear();
                                sqlcmd.Parameters.Add(new SqlParameter("@uidVouch", dats[0].Rows[0]["uidVouch"].ToString()));
                                sqlcmd.ExecuteNonQuery();
                                
                            }
                            sqlcmd.Parameters.Clear();
                            sqlcmd.CommandText = dics.Key;
                            // Passes the possibly shared mapID, so IDs captured by earlier inserts
                            // in this or a prior call can fill empty uidVouch cells.
                            Map map = getSqlParams(dats,mapID);
                            IEnumerator<string> enuKey = map.getKeys();

                            if (dats[0].Columns.Contains("uidVouch"))
                            {
                                // A table whose only column is uidVouch gets just the delete;
                                // continue skips the per-row statement.
                                if (dats[0].Columns.Count <= 1)
                                    continue;

                                while (enuKey.MoveNext())
                                {
                                    SqlParameter[] parameters = (SqlParameter[])map.get(enuKey.Current);
                                    
                                    sqlcmd.Parameters.AddRange(parameters);
                                    
                                    iTemp += sqlcmd.ExecuteNonQuery();
                                    sqlcmd.Parameters.Clear();
                                }
                                strID = dats[0].Rows[0]["uidVouch"].ToString();

                            }
                            else
                            {
                                while (enuKey.MoveNext())
                                {
                                    
                                    SqlParameter[] parameters = (SqlParameter[])map.get(enuKey.Current);
                                    sqlcmd.Parameters.AddRange(parameters);
                                    // Insert detection is a case-insensitive substring test on the
                                    // SQL text.
                                    if (dics.Key.ToLower().Contains("insert"))
                                    {
                                        String tableName=dats[0].TableName;
                                        // CommandText is rebuilt from dics.Key on every row, so
                                        // the SELECT is never appended twice. The identity comes
                                        // back in a column named after the table, e.g. TableName
                                        // "Orders" gives column "Orders", and the value is 1 when
                                        // no identity was generated.
                                        sqlcmd.CommandText = dics.Key + " \n SELECT  ISNULL(SCOPE_IDENTITY(),1)   " + tableName;
                                        SqlDataAdapter ad = new SqlDataAdapter(sqlcmd);
                                        DataTable dt = new DataTable();
                                        ad.Fill(dt);
                                        if (mapID == null)
                                            mapID = new Map();
                                        // A later insert into the same table overwrites the
                                        // earlier ID. Rows run through Fill add nothing to iTemp.
                                        mapID.put(tableName, dt.Rows[0][tableName]);
                                    }
                                    else
                                        iTemp += sqlcmd.ExecuteNonQuery();
                                    sqlcmd.Parameters.Clear();
                                }
                            }

                        }
                        sqlTran.Commit();
                    }
                    catch (Exception exp)
                    {
                        // The transaction ends uncommitted when the using blocks dispose the
                        // command and connection; the error and the full input are logged before
                        // rethrowing.
                        setLog.Info("tbSaveError", string.Format("\r\n DataTime={0},Error={1}",
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), exp.ToString()));
                        setLog.Info("tbSave", string.Format("\r\n DataTime={0},Param={1}"
                            ,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),valueControler.GetJsonString(dicSqlTextAndValue)));
                        throw exp;

                    }
                    finally
                    {
                        
                    }
                }
            }
            // With returnInsertID on, mapID is the shared map, so the result can reflect IDs from
            // earlier calls. Without any ID, e.g. three updated rows, the result is "3".
            return mapID != null && mapID.Count > 0 ? Convert.ToString( mapID.get(0)) : Convert.ToString( iTemp);
        }

        /// <summary>
        /// Runs each key as SQL with its Map as parameters in one transaction on _con and rolls
        /// back on any failure. A null or empty Map runs the statement with no parameters. The
        /// result is the sum of ExecuteNonQuery values, which include -1 for statements that report
        /// no row count.
        /// </summary>
        public static int deleteControl(IDictionary<string,Map> dic)
        {
            int result = 0;
            using (SqlConnection sqlCon = new SqlConnection(_con))
            {
                sqlCon.Open();
                using (SqlCommand cmd = sqlCon.CreateCommand())
                {
                    SqlTransaction sqlTran = null;
                    IEnumerator<KeyValuePair<string,Map>> enu = dic.GetEnumerator();
                    try
                    {
                        sqlTran = sqlCon.BeginTransaction();
                        cmd.Transaction = sqlTran;
                        while (enu.MoveNext())
                        {
                            KeyValuePair<string, Map> pair = enu.Current;
                            cmd.CommandText = pair.Key;
                            if(pair.Value!=null && pair.Value.Count>0)
                            {
                                SqlParameter[] sqlParams = getSqlParams(pair.Value);
                                cmd.Parameters.AddRange(sqlParams);
                            }
                            result += cmd.ExecuteNonQuery();
                            cmd.Parameters.Clear();

                        }
                        sqlTran.Commit();
                    }
                    catch (Exception exp)
                    {
                        // sqlTran is still null if BeginTransaction itself threw.
                        if (sqlTran != null)
                            sqlTran.Rollback();
                        throw exp;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// 删除等操作
        /// </summary>
        /// <returns>影响行数</returns>
        public static int tbUnusalSave(string con,string sql,Map map)
        {
            int iTemp = 0;
             if(string.IsNullOrEmpty(con))
                con = _con;
             using (SqlConnection sqlCon = new SqlConnection(con))
            {
                try
                {
                    sqlCon.Open();
                    using(SqlCommand cmd = sqlCon.CreateCommand())
                    {
                        SqlTransaction sqlTran =   sqlCon.BeginTransaction();
                        // Allows up to 1800 seconds, longer than any other command here.
                        cmd.CommandTimeout =1800;
                        cmd.Transaction = sqlTran;
                        try
                        {
                            cmd.CommandText = sql;
                            if (map != null && map.Count > 0)
                                cmd.Parameters.AddRange(getSqlParams(map));
                            iTemp = cmd.ExecuteNonQuery();
                            sqlTran.Commit();
                        }
                        catch(Exception exp)
                        {
                            throw exp;
                        }
                    }
                }
                catch(Exception exp)
                {
                    throw exp;
                }
            }
            return iTemp;
            
        }
        /// <summary>
        /// Runs each statement with its own parameter dictionary in one transaction on _con and
        /// returns the summed affected rows. Unlike getSqlParams, keys are used verbatim as
        /// parameter names, so callers must include the "@" themselves.
        /// </summary>
        public static int ExcuteNonQuery(Dictionary<string, Dictionary<string, object>> strSqlAndParam)
        {
            int result = 0;
            SqlTransaction sqlTran = null;
            using (SqlConnection sqlCon = new SqlConnection())
            {
                sqlCon.ConnectionString = _con;
                sqlCon.Open();

                sqlTran = sqlCon.BeginTransaction();
                using (SqlCommand cmd = sqlCon.CreateCommand())
                {
                    cmd.Transaction = sqlTran;
                    try
                    {

                        foreach (KeyValuePair<string, Dictionary<string, object>> pair in strSqlAndParam)
                        {
                            cmd.CommandText = pair.Key;
                            Dictionary<string, object> dicParams = pair.Value;
                            List<SqlParameter> sqlParamList = new List<SqlParameter>();
                            foreach (KeyValuePair<string, object> param in dicParams)
                            {
                                sqlParamList.Add(new SqlParameter(param.Key, param.Value));
                            }

                            IEnumerator<SqlParameter> enuParam = sqlParamList.GetEnumerator();
                            // Parameters from the previous statement are removed before the next
                            // set is added.
                            cmd.Parameters.Clear();
                            while (enuParam.MoveNext())
                            {
                                cmd.Parameters.Add(enuParam.Current);
                            }
                            result += cmd.ExecuteNonQuery();
                        }
                        sqlTran.Commit();
                    }
                    catch (Exception exp)
                    {
                        // Rolls back every statement already run in this call before rethrowing.
                        sqlTran.Rollback();
                        throw exp;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// One batch returns two result sets: the SysQueryMethod rows named by method, and its
        /// active SysSqlFliter rows (bNoUsed = 0) joined on uidVouch. The DataSet is cached under
        /// "SysSql.&lt;method&gt;", and later calls return the cached object without querying while
        /// CacheInfo still holds it.
        /// </summary>
        internal static object getSysDataSet(string method)
        {
            StringBuilder strSql = new StringBuilder();
            strSql.Append("select");
            strSql.Append(" * from SysQueryMethod with(nolock) ");
            strSql.Append("where strName= \n");
            strSql.Append(" @strName \n");
            strSql.Append("select  f.* from ");
            strSql.Append("SysSqlFliter f with(nolock)  ");
            strSql.Append("inner join  SysQueryMethod  s with(nolock)  on s.uid=f.uidVouch ");
            strSql.Append("where s.strName=@strName and bNoUsed=0 ");
            IDictionary<string, object> map = new Dictionary<string, object>();
            map.Add("@strName", method);
            string cacheName = string.Format("SysSql.{0}",method);
            object objDs = CacheInfo.getCache(cacheName);
            if (objDs != null)
                return objDs;
            else
            {
                // A null connection makes getObject fall back to _con.
                DataSet ds = getDataSet(null, strSql.ToString(), map);
                // A DataSet with no tables is returned but not cached, so the next call queries
                // again.
                if (ds.Tables.Count > 0)
                    CacheInfo.setCache(cacheName, ds);
                return ds;
            }
        }
        /// <summary>
        /// param maps connection strings to groups of statements. Each group is turned into a Map
        /// of SQL text to either one Map of parameters, run once, or a List&lt;Map&gt;, run once
        /// per element. Every connection is enlisted in the same CommittableTransaction, so all
        /// statements commit or roll back together. The result is the summed affected-row count.
        /// </summary>
        public static Object tbSaveDTC(Map param)
        {
            CommittableTransaction tx = null;
            int result = 0;
            List<SqlConnection> cons = new List<SqlConnection>();//连接在事务提交或回滚后才关闭(Mono)
            try
            {
                tx = new CommittableTransaction();
                IEnumerator<string> enuConn = param.getKeys();
                while (enuConn.MoveNext())
                {
                    string con = enuConn.Current;
                    SqlConnection sqlCon = new SqlConnection(con); cons.Add(sqlCon);
                    {
                        sqlCon.Open();
                        // Enlisting more than one connection in one System.Transactions
                        // transaction can promote it to a distributed transaction.
                        sqlCon.EnlistTransaction(tx);
                        Map sqlAndParams = valueControler.ObjectToMap(param.get(con));
                        IEnumerator<string> enu = sqlAndParams.getKeys();
                        while (enu.MoveNext())
                        {
                            string sql = enu.Current;
                            object paramArray = sqlAndParams.get(sql);
                            using (SqlCommand cmd = sqlCon.CreateCommand())
                            {
                                cmd.CommandText = sql;
                                // The type is chosen by class name; any value not named "Map" is
                                // cast to List<Map>, and an InvalidCastException there rolls back
                                // everything.
                                if (paramArray.GetType().Name == "Map")
                                {
                                    cmd.Parameters.AddRange(getSqlParams((Map)paramArray));
                                    result += cmd.ExecuteNonQuery();
                                    cmd.Parameters.Clear();
                                }
                                else
                                {
                                    IEnumerator<Map> enumerator = ((List<Map>)paramArray).GetEnumerator();
                                    while (enumerator.MoveNext())
                                    {
                                        cmd.Parameters.AddRange(getSqlParams(enumerator.Current));
                                        result += cmd.ExecuteNonQuery();
                                        cmd.Parameters.Clear();
                                    }
                                }
                            }
                        }
                    }
                }
                // Commits across all connections only after every statement on every connection
                // has run.
                tx.Commit();
            }
            catch (Exception exp)
            {
                tx.Rollback();
                throw exp;
            }
            finally
            {
                if (tx != null)
                {
                    tx.Dispose();
                    tx = null;
                }
                // Connections are disposed only here, after the transaction has been committed or
                // rolled back and disposed.
                foreach (SqlConnection c in cons) c.Dispose();
            }
            return result;
        }
        public static Object DTCTransaction(Map map)
        {
            return null;
        }
        public static Object ThreadTransaction(string con, Map map)
        {
            
            return null;
        }
    }
}
