/*
 * Builds SQL text from table metadata, stored query definitions and caller-supplied maps or
 * DataTables, runs it through the static SqlHelper, and wraps most results in a Map whose "result"
 * is "ok" and whose "msg" carries the data. Connection strings live in SqlHelper statics, and each
 * constructor call resets them, so every instance shares them. Reads go through getDataTable,
 * which whitelists columns and filter keys against pubDao.getTableColumns metadata, or through
 * getDataByMethod, which loads a definition via SqlHelper.getSysDataSet and adds filters and
 * paging. Writes go through tbSave: it validates each table with beforeSaveCheck, picks insert or
 * update by a primary-key lookup, builds the statement with prePareSql and runs the batch with
 * SqlHelper.tbSave. Subscribed events can take over parts of that save path, and many methods log
 * exceptions through setLog and return an error Map instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Data;

namespace pub.Dao
{
    /// <summary>
    /// Instances hold the worker-thread table and the event subscribers; all connection state is
    /// delegated to SqlHelper's statics.
    /// </summary>
    public class Dao
    {
        /// <summary>
        /// Reads the "con" entry of the "default" connection and writes it into both SqlHelper
        /// statics, so creating any Dao overwrites a connection set earlier through conProperty on
        /// another instance.
        /// </summary>
        public Dao()
        {
            string connect = ((Map)valueControler.getConnect().get("default")).get("con").ToString();
            SqlHelper.ConPoproty = connect;
            SqlHelper.getSyscon = connect;
        }

        /// <summary>
        /// Proxies SqlHelper's static connection string; getDataByMethod falls back to it when
        /// neither the definition nor the caller names a connection.
        /// </summary>
        public string conProperty
        {
            get
            {return SqlHelper.ConPoproty;
            }
            set {
                SqlHelper.ConPoproty = value;
            }
        }
        /// <summary>
        /// Read-only view of the system connection that getMethodInfo uses to read the
        /// SysQueryMethod table.
        /// </summary>
        public String getSyscon
        {
            get
            {
                return SqlHelper.getSyscon;
            }
        }
        /// <summary>
        /// Passes straight through to a SqlHelper static, so the flag is shared by all instances
        /// rather than held per object.
        /// </summary>
        public Boolean returnInsertID
        {
            get
            {
                return SqlHelper.returnInsertID;
            }
            set
            {
                SqlHelper.returnInsertID = value;
            }
        }
       /// <summary>
       /// Also backed by a SqlHelper static, so setting it on one instance is seen by every other.
       /// </summary>
       public Map getInsertMapID
        {
            get
            {
                return SqlHelper.getInsertMapID;
            }
            set
            {
                SqlHelper.getInsertMapID = value;
            }
        }
        /// <summary>
        /// Raised by ThreadConnection with the per-key dictionary it was started with.
        /// </summary>
        public event callBackDelgate callBackEvent;
        /// <summary>
        /// When subscribed, tbSave hands it the raw tables and conditions and returns null without
        /// validating or saving anything itself.
        /// </summary>
        public event ClicentSaveDelgate ClicentSaveEvent;//客户端构建语句的
        /// <summary>
        /// Receives the built statement dictionary in tbSave; returning a Map aborts the save, and
        /// any other return value must be the replacement dictionary.
        /// </summary>
        public event beforeSaveDelgate beforeSaveEvent;
        /// <summary>
        /// When subscribed, it replaces the whole built-in validation and statement-building step
        /// of tbSave and must return either an error Map or the statement dictionary.
        /// </summary>
        public event ClicentBizDelgate ClicentBizEvent;//客户端构建Map的
        /// <summary>
        /// Maps a name to the last thread started under it; ThreadStartPrepare, ThreadStart and
        /// ThreadConnection all touch it only inside lock(this).
        /// </summary>
        private  IDictionary<String, Thread> dic = new Dictionary<string, Thread>();
        /// <summary>
        /// Starts a dispatcher thread named "query" that fans the dictionary out to one worker per
        /// key.
        /// </summary>
        public void StartQueryThread(IDictionary<String,IDictionary<String,Object>> dc)
        {
            ThreadStartPrepare("query",dc);
        }
        /// <summary>
        /// The thread is registered under type only when that name is free; if it is already
        /// present, the earlier entry is kept and this thread runs without being tracked.
        /// </summary>
        public void ThreadStartPrepare(String type,IDictionary<String,IDictionary<String,Object>> dc)
        {
            Thread thread = new Thread(new ParameterizedThreadStart(ThreadStart));
            thread.Name = type;
            lock (this) if(!dic.ContainsKey(type))dic.Add(type,thread);//dic 与工作线程共用，同一把锁
            thread.Start(dc);
        }
        /// <summary>
        /// Runs on the dispatcher thread: each key of dc gets a ThreadConnection worker named after
        /// the key and started with dc[key]. The whole loop holds lock(this), so workers started
        /// here block at their own lock until the loop ends.
        /// </summary>
        public void ThreadStart(Object obj)
        {
            IDictionary<String,IDictionary<String,Object>> dc = (IDictionary<String,IDictionary<String,Object>>)obj;
            IEnumerator<String> enums = dc.Keys.GetEnumerator();
            lock (this)
            while (enums.MoveNext())
            {
                String key = enums.Current;
                if (this.dic.ContainsKey(key))
                {
                    Thread thread = this.dic[key];
                    // A worker whose registered thread is in any state other than Stopped is left
                    // running, and that key's data is not dispatched on this call.
                    if (thread.ThreadState == ThreadState.Stopped)
                    {
                        thread.Abort();
                        thread.Join();
                        Thread newThread = new Thread(ThreadConnection);
                        newThread.Name = key;
                        this.dic[key] = newThread;
                        newThread.Start(dc[key]);
                    }
                }
                else
                {
                    Thread thread = new Thread(ThreadConnection);
                    thread.Name = key;
                    dic.Add(key, thread);
                    thread.Start(dc[key]);
                }
            }

        }
        /// <summary>
        /// Raises callBackEvent only on threads not named "mainThread", and only when the
        /// "SysQueryMethod" worker is AbortRequested while the "SysSqlFliter" worker is Stopped. A
        /// missing key or an unsubscribed event throws inside the try and ends up in the log.
        /// </summary>
        public void ThreadConnection(object obj)//线程内部执行方法的锁保护体制，线程内部不同方法同时执行很可能导致互锁问题
        {
            try
            {
                IDictionary<String, Object> dc = (IDictionary<String, Object>)obj;
                lock (this)
                {
                    if (Thread.CurrentThread.Name != "mainThread")
                    {
                        if (dic["SysQueryMethod"].ThreadState == ThreadState.AbortRequested & dic["SysSqlFliter"].ThreadState == ThreadState.Stopped)
                        {
                            this.callBackEvent(obj);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                setLog.Info("DaoException", "ThreadConnection=" + ex);//工作线程上不再抛出，否则结束进程
            }
        }

        /// <summary>
        /// 根据指定字典中的键值以及给定的表名获取数据表
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public Map getDataTable(IDictionary<String, Object> dic)
        {
            // The "tblName" key stays in dic and is passed on as a filter candidate; it only
            // becomes a condition if the table has a column of that name.
            String tbName = dic["tblName"].ToString();
            return this.getDataTable(tbName,dic);
        }


        /// <summary>
        /// Chains to the full overload with no columns, no filters and a null connection, so every
        /// column is selected with no where clause.
        /// </summary>
        public Map getDataTable(String tbName)
        {
            return getDataTable(tbName,null);
        }
        public Map getDataTable(String tblName, IDictionary<String, Object> dic)
        {
            return getDataTable(tblName, null,dic);
        }

        /// <summary>
        /// Passes a null connection, leaving the choice to pubDao and SqlHelper.
        /// </summary>
        public Map getDataTable(String tblName, List<String> columns,IDictionary<string, Object> dic)
        {
            return getDataTable(null, tblName, columns, dic);
        }


        public Map getDataTable(string con, string tblName, List<String> columns, IDictionary<string, Object> dic)
        {
            try
            {
                System.Text.StringBuilder sql = new System.Text.StringBuilder();
                var columnList = pubDao.getTableColumns(con, tblName);
                if (columns != null && columns.Count > 0)//如果语句中带有列名称时
                {
                    foreach (string col in columns)
                    {
                        if (this.bExistColumn(col,columnList))
                        {
                            // The first piece that is added opens the statement with "select \n",
                            // and each later piece is prefixed with " ,".
                            if (sql.ToString() != "") sql.Append(" ,"); else sql.Append("select \n");
                            sql.Append(col);
                        }
                    }
                }
                else
                {
                    // With no requested columns, every column is taken in the order the metadata
                    // rows come back.
                    foreach (System.Data.DataRow row in columnList.Rows)
                    {
                        if (sql.ToString() != "") sql.Append(" ,"); else sql.Append("select \n");
                        sql.Append(row["colName"].ToString());
                    }
                }
                sql.Append(" from " + tblName);
                System.Data.DataTable dt = null;
                if (dic != null)
                {
                    System.Text.StringBuilder condition = new System.Text.StringBuilder();
                    IEnumerator<String> etator = dic.Keys.GetEnumerator();
                    IDictionary<String, Object> param = new Dictionary<String, Object>();
                     while (etator.MoveNext())
                    {
                        // The test does not depend on the row, so a matching key is added on the
                        // first pass and break stops the scan; a non-matching key walks every row
                        // and adds nothing.
                        foreach (System.Data.DataRow row in columnList.Rows)
                        {
                            if (bExistColumn(etator.Current.ToLower(),columnList))
                            {
                                if (condition.ToString() != "") condition.Append(" and "); else condition.Append(" where \n");
                                // The key keeps its caller casing in both the SQL text and the
                                // parameter name.
                                condition.AppendFormat("{0}=@{0}", etator.Current);
                                param.Add(etator.Current, dic[etator.Current]);
                                break;
                            }
                        }
                    }
                    // If no key matched, condition is empty and the query runs unfiltered with an
                    // empty parameter dictionary.
                    dt = SqlHelper.getDataTable(con,sql.ToString() + " " + condition.ToString(),param);
                }
                else dt = SqlHelper.getDataTable(con,sql.ToString(), null);
                Map map = new Map();
                map.put("result", "ok");
                map.put("msg", dt);
                return map;
            }
            catch (Exception ex)
            {
                // Failures are logged and turned into an error Map, so callers must check "result"
                // rather than catch.
                setLog.Info("DaoException", "getDataTable=" + ex);
                return setLog.writeMapError("服务异常",ex.Message);
            }
        }
        public Map exeReader(string sql)
        {
            return exeReader(null, sql, null);
        }
        public Map exeReader(string con, string sql)
        {
            return exeReader(con, sql, null);
        }
        public Map exeReader(string sql, Object obj)
        {
            return exeReader(null, sql, obj);
        }
        /// <summary>
        /// obj is used for parameters only when its runtime type name is exactly "Map"; any other
        /// object is ignored and the SQL runs without parameters.
        /// </summary>
        public Map exeReader(string con, string sql, Object obj)
        {
            try
            {
                IDictionary<string, Object> param = null;
                if (obj != null && obj.GetType().Name == "Map") param = ((Map)obj).getMap();
                Map map = new Map();
                map.put("result", "ok");
                DataTable dt = SqlHelper.getDataTable(con,sql.ToString(), param);
                map.put("msg", dt);
                return map;
            }
            catch (Exception ex)
            {
                setLog.Info("DaoException", "exeReader=" + ex);
                return setLog.writeMapError("服务异常", ex.Message);
            }
        }

        /// <summary>
        /// Linear, case-insensitive lookup on the "colName" field of a metadata table; this is the
        /// column whitelist used by reads, saves and deletes.
        /// </summary>
        public Boolean bExistColumn(String colName,System.Data.DataTable dt)
        {
            foreach(System.Data.DataRow row in dt.Rows)if(row["colName"].ToString().ToLower()==colName.ToLower())return true;
            return false;
        }

        
        /// <summary>
        /// 根据对应的方法和参数值执行数据表方法
        /// </summary>
        /// <param name="method"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public  Object getDataTableByMethod(String method)
        {
            // Runs the named stored definition with no parameters and the default connection
            // resolution.
            return getDataTableByMethod(null, method);
        }
        public  Object getDataTableByMethod( Map param, String method)
        {
            return getDataTableByMethod( param, null, method);
        }
        /// <summary>
        /// Reaches getDataByMethod with type "datatable", which contains "table" and so selects
        /// SqlHelper.getDataTable.
        /// </summary>
        public Object getDataTableByMethod(Map param,String con,String method) {
            return getDataByMethod("datatable", con, method,param);
        }


        /// <summary>
        /// 根据对应的方法和参数值执行数据集方法
        /// </summary>
        /// <param name="method"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public  Object getDataSetByMethod(String method)
        {
            return getDataSetByMethod(null, method);
        }
        public  Object getDataSetByMethod( Map param, String method)
        {
            return getDataSetByMethod( param, null, method);
        }

        /// <summary>
        /// Type "dataset" lacks "table", so getDataByMethod runs it through SqlHelper.getDataSet.
        /// </summary>
        public Object getDataSetByMethod(Map param,String con, String method)
        {
          return getDataByMethod("dataset", con, method, param);
        }
        /// <summary>
        /// 根据对应的方法和参数值执行保存方法
        /// </summary>
        /// <param name="method"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public Object tbSaveByMethod(String method)
        {
            return tbSaveByMethod(method, null);
        }
        /// <summary>
        /// Here the method name comes before the Map, which is the reverse of the read overloads.
        /// </summary>
        public Object tbSaveByMethod(String method, Map param)
        {
            return tbSaveByMethod(null, method, param);
        }

        /// <summary>
        /// Type "nonQuery" forces SqlHelper.tbUnusalSave whatever the definition's bNonQuery says.
        /// </summary>
        public Object tbSaveByMethod(String con, String method, Map param)
        {
            return getDataByMethod("nonQuery",con,method,param);
        }

        /// <summary>
        /// Table 0, row 0 of the stored definition supplies strMethod, strFrom, strGroupby, strCon
        /// and the flags; table 1 supplies one filter per row. The result is strMethod + strFrom +
        /// filters + groupby, optionally wrapped for paging. It returns a raw DataTable, DataSet or
        /// non-query result, or an error Map, so callers have to test the type.
        /// </summary>
        public Object getDataByMethod(String type, string con, String method, Map param)
        {
            if (method == null) return setLog.writeMapError("方法不能为空");
            Object objct = SqlHelper.getSysDataSet(method);
            // getSysDataSet reports its own failures as a Map, which is passed back unchanged.
            if (objct.GetType().Name == "Map") return objct;
            var ds = (DataSet)objct;
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count==0)return setLog.writeMapError("找不到对应方法");
            var row = ds.Tables[0].Rows[0];
            // A definition flagged bGetInfo returns its own header table without running any SQL.
            if (row["bGetInfo"] != null && row["bGetInfo"].ToString() == "True")
            {
                return ds.Tables[0];
            }
            else
            {
                // Connection precedence is the definition's strCon, then the caller's con, then
                // conProperty.
                String conn = Convert.ToString(row["strCon"]);
                if (!string.IsNullOrEmpty(conn))
                    con = conn;
                else { if (con == null) con = this.conProperty; }
                // strFrom is joined to strMethod here and also kept separately so the paging count
                // query can reuse it.
                String strMethod = String.Format("{0} {1}", row["strMethod"].ToString(), row["strFrom"].ToString());
                String groupby = row["strGroupby"].ToString();
                String strFrom = Convert.ToString(row["strFrom"]);
                System.Text.StringBuilder sbFliter = new System.Text.StringBuilder();
                System.Collections.IEnumerator iEnum = ds.Tables[1].Rows.GetEnumerator();
                while (iEnum.MoveNext())//遍历向方法中传入对应参数信息
                {
                    DataRow drFliters = (DataRow)iEnum.Current;
                    String strColumn = drFliters["strColumn"] == null ? "" : drFliters["strColumn"].ToString();
                    String strValue = drFliters["strValue"] == null ? "" : drFliters["strValue"].ToString();
                    var strRule = drFliters["strRule"].ToString().ToLower();
                    var strFliterParam = drFliters["strFliterParam"].ToString();
                    // "fix" filters ignore param and copy the stored column, rule and value into
                    // the SQL; a rule containing "in" wraps the value in parentheses. Example:
                    // state / in / 1,2 gives " state in (1,2)  and ".
                    if (strFliterParam.ToLower() == "fix")
                    {
                        if (strRule.Contains("in"))
                        {
                            sbFliter.AppendFormat(" {0} {1} ({2}) ", strColumn, strRule, strValue);
                        }
                        else
                        {
                            sbFliter.AppendFormat(" {0} ", strColumn).Append(strRule).Append(strValue);
                        }
                        sbFliter.Append(" and ");
                        continue;
                    }
                    var bIsNotNull = Convert.ToBoolean(drFliters["bIsNotNull"]);
                    // A required filter passes if its parameter is present as "@name" or as
                    // "$name"; otherwise the call returns an error naming the parameter.
                    if (bIsNotNull && (param == null || (!param.containKey(strFliterParam) && !param.containKey(strFliterParam.Replace("@", "$"))))) return setLog.writeMapError(String.Format("关键参数{0}必填", strFliterParam));//如果关键参数比存
                    // An optional filter whose parameter is absent produces no SQL at all.
                    if (param != null && (param.containKey(strFliterParam)||param.containKey(strFliterParam.Replace("@","$"))))
                    {
                        // A client value of "undefined" under the "@" name drops both the
                        // parameter and the filter.
                        if (param.containKey(strFliterParam) && Convert.ToString(param.@get(strFliterParam)) == "undefined") 
                        {
                            param.reMoveKey(strFliterParam);
                        }
                        else
                        {
                            // A "$name" value is moved to "@name", overwriting any "@" value; if
                            // it is "undefined", it is removed and the filter is skipped.
                            if (param.containKey(strFliterParam.Replace("@", "$")))
                            {
                                var objValue = param.@get(strFliterParam.Replace("@", "$"));
                                param.reMoveKey(strFliterParam.Replace("@", "$"));
                                if (Convert.ToString(objValue) == "undefined") {continue;}
                                param.put(strFliterParam, objValue);
                            }
                            // An empty strColumn means strValue is the whole condition text.
                            if (strColumn == "") sbFliter.AppendFormat(" {0} ", strValue);
                            else
                            {
                                sbFliter.AppendFormat(" {0} ", strColumn);//条件的左边
                                // The value stays bound as a parameter: "like" matches anywhere,
                                // "like%" matches a prefix and "%like" matches a suffix, e.g. "
                                // name  like '%'+@n+'%'".
                                if (strRule.ToLower() == "like") sbFliter.AppendFormat(" like '%'+{0}+'%'", strFliterParam);
                                else if (strRule.ToLower() == "like%") sbFliter.AppendFormat(" like {0}+'%'", strFliterParam);
                                else if (strRule.ToLower() == "%like") sbFliter.AppendFormat(" like '%'+{0}", strFliterParam);
                                else if (strRule.ToLower().Contains("in"))
                                {
                                    if (!param.containKey(strFliterParam)) return setLog.writeMapError("过滤参数{" + strFliterParam + "}缺失");
                                    strValue = param.@get(strFliterParam).ToString();
                                    // Example: @ids = "1, '2'" binds @ids_in0="1" and @ids_in1="2"
                                    // and appends " in (@ids_in0,@ids_in1) "; the original @ids
                                    // entry stays in param.
                                    String[] inValues = strValue.Split(',');
                                    StringBuilder inParams = new StringBuilder();
                                    for (int k = 0; k < inValues.Length; k++)
                                    {
                                        String inName = strFliterParam + "_in" + k;
                                        if (k > 0) inParams.Append(",");
                                        inParams.Append(inName);
                                        param.put(inName, inValues[k].Trim().Trim('\''));
                                    }
                                    sbFliter.AppendFormat(" {0} ({1}) ", strRule, inParams.ToString());//每个值作为参数传入
                                }
                                else//如果不是模糊匹配等运算符，就将右边变量原值拼入语句
                                    sbFliter.AppendFormat(" {0} {1}", strRule, strFliterParam);
                            }
                            sbFliter.Append(" and ");
                        }
                    }
                }
                String strFilters = "";
                if (sbFliter.ToString() != "")
                {
                    // bAppend means the definition's own text already has a where clause, so the
                    // filters are joined to it with " and ".
                    if (!Convert.ToBoolean(row["bAppend"]))
                    {
                        strFilters += " where ";
                    }
                    else
                    {
                        strFilters += " and ";
                    }
                    // Removing the last four characters drops "and " from the final separator and
                    // leaves its leading space.
                    strFilters += sbFliter.ToString().Remove(sbFliter.ToString().Length - 4, 4);
                }
                // Paging uses a 1-based page number and a page size, accepted as "$" or "@" keys;
                // "@" wins when both exist, "undefined" values are discarded, and the defaults are
                // page 1 with 15 rows.
                if (Convert.ToBoolean(row["bPage"]))
                {
                    if (param == null) param = new Map();//未传参数时按默认行索引、页记录数分页
                    if (param.containKey("$rowIndex") && param.containKey("@rowIndex")) param.reMoveKey("$rowIndex");//如果存在对应的参数名
                    if (param.containKey("$pageRecord") && param.containKey("@pageRecord")) param.reMoveKey("$pageRecord");
                    if (param.containKey("$rowIndex") && Convert.ToString(param.@get("$rowIndex")) == "undefined") param.reMoveKey("$rowIndex");
                    if (param.containKey("@rowIndex") && Convert.ToString(param.@get("@rowIndex")) == "undefined") param.reMoveKey("@rowIndex");
                    if (param.containKey("$pageRecord") && Convert.ToString(param.@get("$pageRecord")) == "undefined") param.reMoveKey("$pageRecord");
                    if (param.containKey("@pageRecord") && Convert.ToString(param.@get("@pageRecord")) == "undefined") param.reMoveKey("@pageRecord");
                    Int32 rowIndex;
                    Int32 pageRecord = 15;
                    if (param.containKey("$rowIndex"))//判断参数中是否存在该方法的指定参数行索引
                    {
                        // getWithClearKey returns the "$" value and removes that key, so only the
                        // "@" form reaches the SQL parameters.
                        rowIndex = Convert.ToInt32(param.getWithClearKey("$rowIndex"));//取值并从当前map中移除
                        param.put("@rowIndex", rowIndex);//参数必带@语法
                    }
                    else
                    {
                        if (!param.containKey("@rowIndex")) param.put("@rowIndex", 1);
                        rowIndex = Convert.ToInt32(param.@get("@rowIndex"));
                    }
                    if (param.containKey("$pageRecord"))
                    {
                        pageRecord = Convert.ToInt32(param.getWithClearKey("$pageRecord"));
                        param.put("@pageRecord", pageRecord);//参数必带@语法
                    }
                    else
                    {
                        if (!param.containKey("@pageRecord")) param.put("@pageRecord", 15);
                        pageRecord = Convert.ToInt32(param.@get("@pageRecord"));
                    }//如果没有指定参数按默认执行语句参数执行，dataTable默认第一个参数是行索引，第二个参数是页记录数
                    // The count query is appended to the page query in the same batch, and its
                    // column is intByPageIndex in all three forms; the inline markers tell the
                    // branches apart.
                    String total = null;
                    if (String.IsNullOrEmpty(strFrom))
                    {
                        int index = strMethod.ToLower().LastIndexOf("from");
                        // With no strFrom, the count reuses everything from the last "from" in
                        // strMethod onward; the search is on the lower-cased text but the
                        // substring keeps the original casing.
                        total = String.Format("  select count(1) intByPageIndex/*intEmptyByPageIndex*/ {0} \n {1}  \n", strMethod.Substring(index, strMethod.Length - index), strFilters);
                    }
                    else
                    {
                        if (groupby.ToLower().Contains("group"))//如果为汇总表可能会得到查询记录会大于真实的记录
                        {
                            // For grouped queries, counting rows of a grouped subquery gives the
                            // number of groups rather than the number of source rows.
                            total = String.Format(" select count(intCount) intByPageIndex/*intGroupByBPageIndex */ from ( select count(1) intCount  {0} \n {1} \n {2} ) t ", strFrom, strFilters, groupby);
                        }
                        else
                        {
                            total = String.Format("  select count(1) intByPageIndex/*intFromByPageIndex*/ {0} \n {1} \n", strFrom, strFilters);
                        }
                    }
                    var rowNumIndex = strMethod.ToLower().IndexOf("row_number()");
                    // The definition must produce rowNum through row_number(); top
                    // rowIndex*pageRecord (3*15 = 45 for page 3) is inserted just before it, and a
                    // match at position 0 is not changed.
                    if (rowNumIndex > 0) strMethod = strMethod.Insert(rowNumIndex, String.Format("  top {0}   ", rowIndex * pageRecord));
                    // Example: @rowIndex 3 and @pageRecord 15 keep rowNum 31 to 45.
                    strMethod = String.Format(" select * from ( {0}  {1} {2}) t where t.rowNum>=(@rowIndex-1)*convert(int,@pageRecord)+1 and t.rowNum<=@rowIndex*convert(int,@pageRecord) \n", strMethod, strFilters, groupby);
                    strMethod += total;//增加返回总行数统计语句
                }
                else//非分页方法
                {
                    // Without paging, the filters and the group-by text go straight after
                    // strMethod.
                    strMethod = strMethod + strFilters + " " + groupby;
                }
                // Parameters are bound only when param has entries; a null or empty Map sends
                // null.
                if (param != null && param.Count > 0)
                {
                    if (Convert.ToBoolean(row["bNonQuery"]) || type =="nonQuery")
                    {
                        objct = SqlHelper.tbUnusalSave(con, strMethod, param);
                    }
                    else
                    {
                        // Only type "datatable" contains "table"; "dataset" and any other type go
                        // through getDataSet.
                        if (type.Contains("table")) objct = SqlHelper.getDataTable(con, strMethod, param.getMap());
                        else objct = SqlHelper.getDataSet(con, strMethod, param.getMap());
                    }
                }
                else
                {
                    if (Convert.ToBoolean(row["bNonQuery"]) || type == "nonQuery")
                    {
                        objct = SqlHelper.tbUnusalSave(con, strMethod, null);
                    }
                    else
                    {
                        if (type.Contains("table")) objct = SqlHelper.getDataTable(con, strMethod, null);
                        else objct = SqlHelper.getDataSet(con, strMethod, null);
                    }
                }
                return objct;
            }
        }


        /// <summary>
        /// A Guid (type name "guid") is looked up by uid and anything else by strName; the query
        /// always runs on the system connection against SysQueryMethod, through the
        /// column-whitelisted getDataTable.
        /// </summary>
        public Map getMethodInfo(Object method)
        {
            System.Collections.Generic.IDictionary<string, Object> dicCondition = new System.Collections.Generic.Dictionary<string, Object>();
            String name =method.GetType().Name.ToLower();
            if (name != "guid") dicCondition.Add("strName", method);
            else dicCondition.Add("uid", method);
            return this.getDataTable( this.getSyscon, "SysQueryMethod",null, dicCondition);
        }

        public static Object bExistData(IDictionary<String, Object>dic)
        {
            // tblName is removed from the caller's dictionary itself, so the remaining entries
            // become the equality filters.
            if (!dic.ContainsKey("tblName"))return setLog.writeMapError("表名不存在");
            String tblName = dic["tblName"].ToString();
            dic.Remove("tblName");
            return bExistData(tblName,dic);
        }
        
        public static object bExistData(String tblName, IDictionary<String, Object> dic)
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder("select top 1 1 from ");
            sql.Append(tblName).Append("  where ");
            IEnumerator<String> enums = dic.Keys.GetEnumerator();
            String separator = "";
            while (enums.MoveNext())
            {
                sql.AppendFormat("{0}{1}=@{1}", separator, enums.Current);
                separator = " and ";
            }
            return SqlHelper.bExistData(null, sql.ToString(), dic);
        }
        /// <summary>
        /// Same statement as the two-argument form, but run on the given connection instead of
        /// null.
        /// </summary>
        public static object bExistData(String con, String tblName, IDictionary<String, Object> dic)
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder("select top 1 1 from ");
            sql.Append(tblName).Append(" where ");
            System.Collections.Generic.IEnumerator<String> enums = dic.Keys.GetEnumerator();
            String separator = "";
            while (enums.MoveNext())
            {
                sql.AppendFormat("{0}{1}=@{1}", separator, enums.Current);
                separator = " and ";
            }
            return SqlHelper.bExistData(con, sql.ToString(), dic);
        }

        public Map tbSave(System.Data.DataTable dtSaveInfo)
        {
            // Uses the table's own TableName as the target name.
            return tbSave(dtSaveInfo, dtSaveInfo.TableName);
        }
        public Map tbSave(System.Data.DataTable dtSaveInfo,System.Data.DataTable dtCondition)
        {
            return tbSave(dtSaveInfo.TableName, dtSaveInfo, dtCondition);
        }
        public Map tbSave(System.Data.DataTable dtSaveInfo,String tblName)
        {
            // "alias..table" picks a named connection: "other..tbOrder" reads the "con" of
            // connection entry "other" and saves into tbOrder.
            if (tblName.Contains(".."))
            {
                String[] str = tblName.Split(new string[] { ".." },StringSplitOptions.RemoveEmptyEntries);
                Map map = valueControler.ObjectToMap(valueControler.getConnect().get(str[0]));
                return tbSave(dtSaveInfo, map.get("con").ToString(), str[1]);
            }
            else
            {
                return tbSave(dtSaveInfo,null, tblName);
            }
        }
        public Map tbSave(System.Data.DataTable dtSaveInfo,String con,String tblName)
        {
            System.Collections.Generic.IDictionary<string, DataTable> dic = new System.Collections.Generic.Dictionary<string, DataTable>();
            // The DataTable is renamed to the target, which changes the caller's object.
            dtSaveInfo.TableName = tblName;
            dic.Add(tblName,dtSaveInfo);
            return tbSave(dic,con);
        }
        public Map tbSave(String tblName, System.Data.DataTable dtSaveInfo, System.Data.DataTable dtCondition)
        {
            // Data and condition are keyed under the same name so tbSave can pair them by table.
            System.Collections.Generic.IDictionary<string, DataTable> dic = new System.Collections.Generic.Dictionary<string, DataTable>();
            dic.Add(tblName,dtSaveInfo);
            System.Collections.Generic.IDictionary<string, DataTable> dicCondition = null;
            if (dtCondition != null)
            {
                dicCondition = new System.Collections.Generic.Dictionary<string, DataTable>();
                dicCondition.Add(tblName, dtCondition);
            }
            return tbSave(dic, dicCondition);
        }
        public Map tbSave(System.Collections.Generic.IDictionary<String,DataTable> dicSaveInfo)
        {
            // Passes an empty string, not null, as the connection.
            return tbSave(dicSaveInfo, "");
        }
        public Map tbSave(System.Collections.Generic.IDictionary<String,DataTable> dicSaveInfo, String con)
        {
            return tbSave(con,dicSaveInfo,null);
        }
        public Map tbSave(System.Collections.Generic.IDictionary<string, DataTable> dicSaveInfo,System.Collections.Generic.IDictionary<string, DataTable> dicCondition)
        {
            return tbSave(null, dicSaveInfo, dicCondition);
        }
        /// <summary>
        /// Returns null when ClicentSaveEvent handles the save. Otherwise each table becomes an
        /// entry from its SQL text to [data, condition], that dictionary can be replaced by
        /// ClicentBizEvent or beforeSaveEvent, and SqlHelper.tbSave runs it all. Validation stops
        /// at the first failing table and returns its error Map before anything is saved.
        /// </summary>
        public Map tbSave(String con,System.Collections.Generic.IDictionary<string, DataTable> dicSaveInfo, System.Collections.Generic.IDictionary<string, DataTable> dicCondition)
        {
            if (ClicentSaveEvent != null)//必需在客户端构建好语句了在进入判断
            {
                ClicentSaveEvent(dicSaveInfo,dicCondition);
                return null;
            }//不用break，两种方式不能混合
            IDictionary<String, DataTable[]> dic = new System.Collections.Generic.Dictionary<string, DataTable[]>();
            if (ClicentBizEvent == null)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, DataTable> pair in dicSaveInfo)
                {
                    String cmd = "update";
                    System.Data.DataTable dtSaveInfo = pair.Value;
                    if (String.IsNullOrEmpty(dtSaveInfo.TableName)) dtSaveInfo.TableName = pair.Key;
                    // An empty table is rejected before its name is checked against the schema.
                    if (dtSaveInfo.Rows.Count == 0) return setLog.writeMapError("表" + dtSaveInfo.TableName + " 数据不能为空");
                    if (dtSaveInfo.Columns.Contains("uidVouch") && dtSaveInfo.Columns.Count ==1)
                    {
                        // A table whose only column is uidVouch skips all schema checks and goes
                        // in under the key ""; a second such table makes Dictionary.Add throw
                        // outside the try, so the exception reaches the caller.
                        dic.Add("", new DataTable[] { dtSaveInfo});
                        continue;
                     }
                    DataTable dtCondition = null;
                    String tblName = pair.Key;
                     dtSaveInfo.TableName = tblName;
                      if (String.IsNullOrEmpty(tblName)) return setLog.writeMapError("表名不能为空");
                     DataTable tblColumns = pubDao.getTableColumns(con, tblName);//获取表的列字段的信息
                     if (tblColumns.Rows.Count == 0)
                     {
                         return setLog.writeMapError(tblName + "不存在");
                     }
                     DataRow[] dpks = tblColumns.Select("isPrimary=1");
                     // A table with no primary key is refused, because the insert-or-update
                     // decision depends on it.
                     if (dpks.Length == 0) return setLog.writeMapError("表" + dtSaveInfo.TableName + " 不存在主键");
                     
                     // Unknown columns are removed from the caller's DataTable, and j-- keeps the
                     // index on the column that shifted into place. cmd is still "update" at this
                     // point, so the checks apply update rules.
                     for (int j = 0; j < dtSaveInfo.Columns.Count; j++)
                     {
                         var column = dtSaveInfo.Columns[j];
                         DataRow row = null;
                            if (!bExistColumn(column.ColumnName, tblColumns))
                            {
                                dtSaveInfo.Columns.Remove(column);
                                j--;
                                continue;
                            }
                         // The metadata row is found with a DataTable.Select filter that quotes
                         // the column name.
                         row = tblColumns.Select(" colName='" + column.ColumnName + "'")[0];
                         Object objChk = beforeSaveCheck(cmd, column, row,dtSaveInfo);
                         if (objChk.GetType().Name != "Boolean") return (Map)objChk;
                    }
                    // With caller-supplied conditions the command stays "update", and the
                    // condition columns are pruned and checked like the data columns.
                    if (dicCondition != null && dicCondition.ContainsKey(tblName))//如果传来的是更新，进行更新过滤
                    {
                        dtCondition = dicCondition[tblName];
                        for (int j = 0; j < dtCondition.Columns.Count; j++)
                        {
                            var column = dtCondition.Columns[j];
                            DataRow row = null;
                            if (!bExistColumn(column.ColumnName, tblColumns))
                            {
                                dtCondition.Columns.Remove(column);
                                j--;
                                continue;
                            }
                            row = tblColumns.Select(" colName='" + column.ColumnName + "'")[0];
                            Object objChk = beforeSaveCheck(cmd, column, row,dtCondition);
                            if (objChk.GetType().Name != "Boolean") return (Map)objChk;//检查Conditon的行
                        }
                    }
                    else
                    {
                        if (!dtSaveInfo.Columns.Contains("uidVouch"))
                        {
                            System.Collections.Generic.IDictionary<String, Object> dicPks = new System.Collections.Generic.Dictionary<String, Object>();
                            // Only the first primary-key column and the first row's value decide
                            // the command, and every row then follows it. Example: rows with keys
                            // 7 and 8 where 7 exists become an update whose condition table holds
                            // 7 and 8.
                            String pk = dpks[0]["colName"].ToString();
                            if (dtSaveInfo.Columns.Contains(pk))
                            {
                                dicPks.Add(pk, dtSaveInfo.Rows[0][pk]);
                                Object objRb = SqlHelper.bExistData(con, String.Format("select top 1 1 from {0}  where {1}=@{1}", tblName, pk), dicPks);//查询是否已经存在记录
                                if (objRb.GetType().Name != "Boolean") return (Map)objRb;
                                if (Convert.ToBoolean(objRb))
                                {
                                    cmd = "update";
                                    dtCondition = new DataTable();
                                    dtCondition.Columns.Add(pk);
                                    dtCondition.Rows.Add(dtSaveInfo.Rows[0][pk]);
                                    dtCondition.TableName = tblName;
                                    for (int j = 1; j < dtSaveInfo.Rows.Count; j++) dtCondition.Rows.Add(dtSaveInfo.Rows[j][pk]);
                                }
                                else cmd = "insert";
                            }
                            else cmd = "insert";
                        }
                    }
                    if (!dtSaveInfo.Columns.Contains("uidVouch"))
                    {
                        // Except when inserting into an identity key, the first row must carry a
                        // non-empty key, and it must be absent for an insert and present for an
                        // update. DBNull prints as "", so it fails the emptiness test.
                        if (!(Convert.ToInt32(dpks[0]["isIdentity"]) == 1 && cmd == "insert"))
                        {
                            var pk = dpks[0]["colName"].ToString();
                            if (dtSaveInfo.Columns.Contains(pk) && dtSaveInfo.Rows[0][pk] != null && dtSaveInfo.Rows[0][pk].ToString() != "")//在update或没有自增长字段下
                            {
                                Dictionary<string, Object> dicPks = new System.Collections.Generic.Dictionary<String, Object>();
                                dicPks.Add(pk, dtSaveInfo.Rows[0][pk]);
                                Object objRb = bExistData(con, tblName, dicPks);
                                if (objRb.GetType().Name != "Boolean") return (Map)objRb;
                                if (cmd == "insert" && System.Convert.ToBoolean(objRb)) return setLog.writeMapError("插入记录失败,表:" + tblName + " 已存在记录:" + dicPks[pk]);
                                else if (cmd == "update" && !System.Convert.ToBoolean(objRb)) return setLog.writeMapError("更新失败,表:" + tblName + " 不存在:" + dicPks[pk]);
                            }
                            else return setLog.writeMapError("操作失败,表:" + tblName + " 字段:" + pk + " 主键或外键值丢失");
                        }
                    }
                    // prePareSql may drop columns from dtSaveInfo and rename dtCondition, so both
                    // tables are stored only after that call.
                    var strSql = prePareSql(cmd, dtSaveInfo, dtCondition);
                    dic.Add(strSql, new System.Data.DataTable[] { dtSaveInfo, dtCondition });
                }
                if (beforeSaveEvent != null)
                {
                    Object obj = this.beforeSaveEvent(dic);
                    // A Map from the subscriber aborts the save; any other value is cast to the
                    // statement dictionary.
                    if (obj.GetType().Name == "Map") return (Map)obj;
                    else dic = (IDictionary<string, DataTable[]>)obj;
                }
            }
            else
            {
                // The built-in checks are skipped here, and the subscriber's return value follows
                // the same Map-or-dictionary contract.
                Object objPreSave = ClicentBizEvent(dicSaveInfo,dicCondition);
                if (objPreSave.GetType().Name == "Map") return (Map)objPreSave;
                else dic = (System.Collections.Generic.IDictionary<string, DataTable[]>)objPreSave;
            }
            try
            {
                 // SqlHelper's return value is passed back under "data"; exceptions become an
                 // error Map.
                 var result= SqlHelper.tbSave(con,dic);
                Map map = new Map();
                map.put("result","ok");
                map.put("msg", "保存成功");
                map.put("data", result);
                return map;
            }
            catch (Exception ex)
            {
                setLog.Info("DaoException", "tbSave=" + ex);
                return setLog.writeMapError("操作失败", ex.Message);
            }
        }

        public String prePareSql(String cmd,DataTable dtSaveInfo,DataTable dtCondition)
        {
            System.Text.StringBuilder sbSql = new System.Text.StringBuilder();
            if (cmd == "insert" || (dtSaveInfo.Columns.Contains("uidVouch")&&cmd=="update"))
            {
                System.Text.StringBuilder sbColumns = new System.Text.StringBuilder();
                foreach (System.Data.DataColumn column in dtSaveInfo.Columns)
                {
                    if (sbColumns.ToString() != "") sbColumns.Append(",");
                    sbColumns.AppendFormat(column.ColumnName);
                }
                String param = sbColumns.ToString().Replace(",", ",@");
                param = "@" + param;
                sbSql.AppendFormat("insert into {0} (", dtSaveInfo.TableName);
                sbSql.Append(sbColumns.ToString()).Append(") values(").Append(param).Append(")");
            }
            else
            {
                // Data columns that also appear in the condition are removed from the caller's
                // table so that each parameter name is bound once. Example: data id,name,qty with
                // condition id gives " update T set  name=@name, qty=@qty where  id=@id".
                for (int j = 0; j < dtSaveInfo.Columns.Count; j++)
                {
                    var column = dtSaveInfo.Columns[j];
                    if (dtCondition != null && dtCondition.Columns.Contains(column.ColumnName))
                    {
                        dtSaveInfo.Columns.RemoveAt(j);//如果Condition中存在此列则从行中移除，避免重复参数key
                        j--;
                    }
                    else
                    {
                        if (sbSql.ToString() != "") sbSql.Append(",");
                        else sbSql.AppendFormat(" update {0} set ", dtSaveInfo.TableName);
                        sbSql.AppendFormat(" {0}=@{0}", column.ColumnName);
                    }
                }
                if (dtCondition != null)
                {
                    sbSql.Append(" where ");
                    System.Text.StringBuilder sbWhere = new System.Text.StringBuilder();
                    foreach (System.Data.DataColumn column in dtCondition.Columns)
                    {
                        if (sbWhere.ToString() != "") sbWhere.Append(" and ");
                        sbWhere.AppendFormat(" {0}=@{0}", column.ColumnName);
                    }
                    sbSql.Append(sbWhere);
                    dtCondition.TableName = "tbCondition";//用条件补全行名，避免报错
                }
            }
            return sbSql.ToString();
        }
        public Object beforeSaveCheck(String cmd, DataColumn colName, DataRow col, DataTable dtSaveInfo)
        {
            // AcceptChanges commits pending row states on the whole table before the rows are
            // read.
            dtSaveInfo.AcceptChanges();
            String tblName = dtSaveInfo.TableName;
            // The metadata row drives the checks: bIsNull, isIdentity, dataType and maxLength.
            Boolean isNull = Convert.ToInt32(col["bIsNull"]) == 1 ? true : false;
            String dataType = col["dataType"].ToString();
            for (int j = 0; j < dtSaveInfo.Rows.Count; j++)
            {
                DataRow row = dtSaveInfo.Rows[j];
                if (!isNull && (row[colName.ColumnName]==null||row[colName.ColumnName].ToString() == ""))//字段不为空的处理
                {
                    // Both branches return the same error, so an empty value fails for every
                    // non-identity, non-nullable column whatever the command; an empty identity
                    // column passes.
                    if (cmd != "insert" && Convert.ToInt32(col["isIdentity"]) != 1)
                        return setLog.writeMapError("操作失败，原因：数据存在空值;表：[" + tblName + " ]第(" + (j + 1) + " )行,字段[" + colName.ColumnName + "]不能为空");
                    else if (cmd =="insert"&&Convert.ToInt32(col["isIdentity"]) !=1)
                        return setLog.writeMapError("操作失败，原因：数据存在空值;表：[" + tblName + " ]第(" + (j + 1) + " )行,字段[" + colName.ColumnName + "]不能为空");
                }
                else
                {
                    // A non-nullable identity column that carries a value is rejected on insert.
                    if (!isNull && cmd == "insert" && Convert.ToInt32(col["isIdentity"]) == 1)
                        return setLog.writeMapError("操作失败，原因：字段为自增长在新增数据时不能填充值;表：[" + tblName + " ]第(" + (j + 1) + " )行,字段[" + colName.ColumnName + "],字段属性为自增长.");
                    if (dataType != "text" && dataType != "ntext" && dataType != "bit")
                    {
                        Int32 maxLenth = 0;
                        // uniqueidentifier is measured as 36 characters; other types use the
                        // metadata maxLength, where -1 skips the test and Booleans are never
                        // measured.
                        if (dataType == "uniqueidentifier") maxLenth = 36;
                        else maxLenth = Convert.ToInt32(col["maxLength"]);//验证最大长度值
                        // Length is the value's ToString length. Example: maxLength 10 and "hello
                        // world" (11 characters) fails on row 1.
                        if (row[colName.ColumnName]!=null&&
                          row[colName.ColumnName].GetType().Name != "Boolean"
                          && row[colName.ColumnName].ToString().Length > maxLenth
                          &&!(maxLenth==-1))
                          return setLog.writeMapError("操作失败,原因:字段值过长;表：[" + tblName + " ]第(" + (j + 1) + " )行,字段[" + colName.ColumnName + "]，字段长度最大为" + maxLenth);
                    }
                }
            }
            // Callers test for the runtime type name "Boolean"; any other return value is the
            // error Map.
            return true;
        }
        /// <summary>
        /// Same null rule as beforeSaveCheck, but only "text" is exempt from the length test, and
        /// maxLength gets no -1 exemption here.
        /// </summary>
        public Object checkColumnLegal(string colName, object value, DataRow col)//check列的合法性，colName仅用于提示语句
        {
            Boolean isNull = Convert.ToInt32(col["bIsNull"]) == 1 ? true : false;
            if (!isNull && (value == null || value.ToString() == "")) return setLog.writeMapError("表名:[" + col.Table.TableName + "],字段名:{" + colName + "}值不能为空");
            String dataType = col["dataType"].ToString();
            if (dataType != "text")
            {
                    Int32 maxLenth = 0;
                    if (dataType == "uniqueidentifier") maxLenth = 36;
                    else maxLenth = Convert.ToInt32(col["maxLength"]);
                    if (value!=null&&value.ToString().Length > maxLenth) return setLog.writeMapError("表名:[" + col.Table.TableName + "],字段名:{" + colName + "}字段最大长度为{" + maxLenth + "}");
            }
            return true;
        }
        /// <summary>
        /// Every key must be a real column, and each is checked only against its own metadata row.
        /// The catch uses the delete-failure text, matching its use by deleteControl.
        /// </summary>
        public Object checkColumnLegal(Map map, DataTable dtColumns)
        {
            try
            {
                IEnumerator<String> etator = map.getKeys();
                while (etator.MoveNext())
                {
                    var column = etator.Current;
                    if (!bExistColumn(column, dtColumns)) return setLog.writeMapError("表名:[" + dtColumns.TableName + "],字段名:{" + column + "}不存在");
                    foreach (System.Data.DataRow col in dtColumns.Rows)
                    {
                        if (col["colName"].ToString().ToLower() != column.ToLower()) continue;//只按本列的规则检查
                        var objChk = this.checkColumnLegal(column, map.get(column), col);
                        if (objChk.GetType().Name != "Boolean") return objChk;
                    }
                }
            }
            catch (Exception ex)
            {
                setLog.Info("DaoException", "checkColumnLegal=" + ex);
                return setLog.writeMapError("删除操作失败", ex.Message);
            }
            return true;
        }
        public Map deleteControl(string tblName, string key, Object value)
        {
            Map map = new Map();
            map.put(key, value);
            return this.deleteControl(tblName, map);
        }
        public Map deleteControl(string tblName, Map map)
        {
            System.Collections.Generic.IDictionary<string, Map> dic = new System.Collections.Generic.Dictionary<string, Map>();
            dic.Add(tblName, map);
            return this.deleteControl(dic);
        }
        public Map deleteControl(IDictionary<string, Map> dic)
        {
            try
            {
                System.Collections.Generic.IEnumerator<KeyValuePair<String,Map>> etators = dic.GetEnumerator();
                System.Collections.Generic.IDictionary<String, Map> dicDel = new System.Collections.Generic.Dictionary<String, Map>();
                while (etators.MoveNext())
                {
                    KeyValuePair<String,Map> pair = etators.Current;
                    Map map = pair.Value;//获取每一个表对应的列
                    // The one-argument metadata call passes no connection, so deletes resolve the
                    // connection differently from reads that take a con.
                    DataTable tblColumns = pubDao.getTableColumns(pair.Key);//获取表架构
                    if (tblColumns.Rows.Count == 0) return setLog.writeMapError("表名[" + pair.Key + "]不存在");
                    Object objDelCheck = this.checkColumnLegal(map, tblColumns);
                    if (objDelCheck.GetType().Name != "Boolean") return (Map)objDelCheck;
                    System.Collections.Generic.IEnumerator<String> enums = map.getKeys();
                    System.Text.StringBuilder sbWhere = new System.Text.StringBuilder();
                    while (enums.MoveNext())
                    {
                        String column = enums.Current;
                        if (!bExistColumn(column, tblColumns)) return setLog.writeMapError("表名:[" + pair.Key + "],字段名:{" + column + "}不存在");
                        if (sbWhere.ToString() != "") sbWhere.Append(" and ");
                        else sbWhere.Append(" where ");
                        sbWhere.AppendFormat(" {0}=@{0} ", column);
                    }
                    String strCmd = String.Format(" delete from {0} {1} ", pair.Key , sbWhere.ToString());
                    // Identical statement text is refused before anything runs, since it keys the
                    // batch.
                    if (dicDel.ContainsKey(strCmd)) return setLog.writeMapError("删除语句信息重复，请查看");
                    dicDel.Add(strCmd, map);
                }
                int rowsAffected = SqlHelper.deleteControl(dicDel);
                Map result = new Map();
                result.put("result","ok");
                // Zero affected rows still reports "ok", with a not-found message.
                if (rowsAffected>0) result.put("msg", String.Format("操作成功，{0}行受影响", rowsAffected));
                else result.put("msg","数据不存在");
                return result;
            }
            catch (Exception ex)
            {
                setLog.Info("DaoException", "deleteControl=" + ex);
                return setLog.writeMapError("删除失败",ex.ToString());
            }
        }
        public object tbUnusalSave(String strMethod, Map map)
        {
            return tbUnusalSave(null, strMethod, map);
        }
        /// <summary>
        /// Runs the definition's strMethod text as stored, with no filters or paging, bound to the
        /// map's entries. The status keys are then written into the caller's own map, so the
        /// returned Map holds the parameters plus "result", "msg" and, when rows changed, "data".
        /// </summary>
        public object tbUnusalSave(String con,String strMethod, Map map)
        {
            try
            {
                Map result = getMethodInfo(strMethod);
                // An error from getMethodInfo is passed back unchanged.
                if (result.get("result").ToString() == "err")
                {
                    return result;
                }
                else
                {
                    DataTable dt = (DataTable)result.get("msg");
                    if (dt == null || dt.Rows.Count == 0) return setLog.writeMapError("找不到对应方法");
                    int rows = SqlHelper.tbUnusalSave(con,dt.Rows[0]["strMethod"].ToString(), map);
                    if (map == null) map = new Map();//未传参数时结果另建
                    map.put("result", "ok");
                    if (rows == 0) map.put("msg","无记录影响");
                    else
                    {
                        map.put("msg","保存成功");map.put("data",rows);
                    }
                    return map;
                }
            }
            catch (Exception ex)
            {
                setLog.Info("DaoException", "tbUnusalSave=" + ex);
                return setLog.writeMapError("操作异常", ex.ToString());
            }
        }
        private Map tbUpdate(Map map)
        {
            return null;
        }
    }
}
