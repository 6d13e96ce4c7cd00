/*
 * Saves table rows, supplied per table name as a Map, a List of Map or a DataTable, by deciding
 * for each row whether to insert or update it and building parameterized SQL for the result.
 * tbSave wraps the data and an optional condition under a connection name. tbSaveDTC resolves each
 * name to a connection string. getDataAndOper checks rows against the table's column metadata and
 * splits them into insert and update lists. getSqlInfo turns those lists into SQL text keyed to
 * parameter arrays, and every batch goes to MapSqlHelper.tbSave in one call; validation failures
 * come back as the error Map from setLog instead of an exception.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System;
using System.Linq;

namespace pub.Dao
{
    public class MapDao
    {
        /// <summary>
        /// Connection configuration loaded once by the constructor. tbSaveDTC looks entries up by
        /// connection name, and each entry must hold a "con" value and may hold a "decode" flag.
        /// </summary>
        private Map connects = null;
        public MapDao() {
            connects = valueControler.getConnect();
        }

        /// <summary>
        /// Uses the "default" connection with no condition; the same as tbSave(null, null, map).
        /// </summary>
        public Map tbSave(Map map)
        {
            return tbSave(null, map);
        }

        /// <summary>
        /// Saves on the named connection with no condition, so rows are routed to insert or update
        /// only by whether their primary key already exists.
        /// </summary>
        public Map tbSave(string con, Map map)
        {
            return tbSave(con,null,map);
        }

        /// <summary>
        /// 数据集保存
        /// 简化接口
        /// </summary>
        /// <param name="con"></param>
        /// <param name="map"></param>
        /// <param name="condition"></param>
        /// <returns></returns>
        public Map tbSave(string con, Map condition, Map map)
        {
            Map param = null;
            try
            {
                // Builds { con: { data: map, condition: condition } }, the shape tbSaveDTC reads
                // for each connection name.
                param = new Map();
                Map mapDataSet = new Map();
                mapDataSet.put("data", map);
                mapDataSet.put("condition", condition);
                if (con == null) con = "default";
                param.put(con, mapDataSet);

                dynamic dyResult = tbSaveDTC(param);
                // An error Map is returned as is; on success the caller gets back its own input
                // map, not the result holding the row count.
                if (dyResult.get("result").ToString() == "err") return dyResult;
            }
            catch (Exception ex)
            {
                throw ex;
            }
             return map;
        }

        /// <summary>
        /// For each table name in map, returns tbName -&gt; { update, insert } plus "condition" and
        /// "mutil" when a usable condition exists. Processing stops at the first failed check and
        /// returns that error Map, which tbSaveDTC detects by its "errMsg" key.
        /// </summary>
        internal Map getDataAndOper(string con,Map map,Map condition)
        {
            Dao dao = new Dao();
            var ie = map.getKeys();
            Map mapOper = new Map();
            while (ie.MoveNext())
            {
                string tbName = ie.Current;
                List<Map> lm = new List<Map>();
                dynamic dyData = map.get(tbName);
                // The runtime type name picks the path: "Map" is one row, "List`1" is a list of
                // rows, and "DataTable" is used directly further down. Any other type leaves lm
                // empty.
                string dataType = dyData.GetType().Name;
                if (dataType == "Map")
                {
                    lm.Add(valueControler.ObjectToMap(dyData));
                }
                else if (dataType == "List`1")
                {
                    lm = valueControler.objectToListMap(dyData);
                }

                DataTable dtColumns = pubDao.getTableColumns(tbName);
                dtColumns.TableName = tbName;
                // This one enumerator over the metadata rows is reused by every column scan below,
                // so it is reset after each scan to start again from the first row.
                var ieCols = dtColumns.Rows.GetEnumerator();
                // Only the first row flagged isPrimary is used, so with a composite key only that
                // one column decides between insert and update.
                DataRow[] drr = dtColumns.Select("isPrimary=1");
                if (drr.Length == 0) return setLog.writeMapError(string.Format("表{0} 不存在主键", tbName));
                string primary = drr[0]["colName"].ToString();
                Map tbValue=new Map();
                if(condition!=null&&condition.containKey(tbName))
                {
                    Map conditionMap = new Map();
                    Map tbCondition =valueControler.ObjectToMap(condition.get(tbName));
                    if(tbCondition.Count!=0)
                    {
                        var ieCond=tbCondition.getKeys();
                        // A condition key is kept only when it matches a table column
                        // case-insensitively, and it keeps the caller's spelling; keys matching no
                        // column are dropped.
                        while(ieCond.MoveNext())
                        {
                            bool bFound = false;
                            while (ieCols.MoveNext())
                            {
                                string colName = ((DataRow)ieCols.Current)["colName"].ToString();
                                if (colName.ToLower() == ieCond.Current.ToLower())
                                {
                                    bFound = true;
                                    break;
                                }
                            }
                            if (bFound)
                            {
                                 conditionMap.put(ieCond.Current, tbCondition.get(ieCond.Current));
                            }
                            ieCols.Reset();
                        }
                        if (conditionMap.Count > 0)
                        {
                            tbValue.put("condition", conditionMap);
                            // "mutil" lets rows that lack the primary key column still go through
                            // the existence check below instead of being inserted outright.
                            tbValue.put("mutil", true);
                        }
                    }
                }

                DataTable tbData =null;
                if (dataType == "DataTable") tbData =(DataTable) dyData;
                else tbData = valueControler.objectToDataTable(lm);
                // Drops data columns unknown to the table. The i-- stops the next column from
                // being skipped: with [id, foo, name] and foo unknown, foo goes at i=1, i drops to
                // 0, and the loop moves on to name at index 1.
                for (int i = 0; i < tbData.Columns.Count;i++ )
                {
                    //判断是否存在对应的列
                    bool bFound = false;
                    string colName = tbData.Columns[i].ToString();
                    while (ieCols.MoveNext())
                    {
                        string valColName = ((DataRow)ieCols.Current)["colName"].ToString();
                        if (valColName.ToLower() == colName.ToLower()) bFound = true;
                    }
                    ieCols.Reset();
                    if (!bFound)
                    {
                        tbData.Columns.Remove(colName);
                        i--;
                    }
                }
                lm = valueControler.objectToListMap(tbData);
                var ieRows = lm.GetEnumerator();
                List<Map> upd = new List<Map>(), ins = new List<Map>();
                while (ieRows.MoveNext())
                {
                    Map val=ieRows.Current;
                    var ieFields=val.getKeys();
                    object primaryVal=null;
                    while(ieFields.MoveNext())
                    {
                        string fieldName = ieFields.Current;
                        dynamic fvVal = val.get(fieldName);
                        // drs[0] relies on the filter above, which left only fields that match a
                        // metadata row.
                        DataRow[] drs = dtColumns.Select(string.Format(" colName='{0}'", fieldName));
                        DataRow dr = drs[0];
                        int isIdentity = Convert.ToInt32(dr["isIdentity"]);
                        object PDefaultVal = dr["colDefaultValue"];
                        bool isNotNull = Convert.ToInt32(dr["bIsNull"])==0;
                        dynamic mVal = val.get(fieldName);
                        // A column whose bIsNull is 0 rejects both null and an empty string, and
                        // the first such failure ends the whole save.
                        if(isNotNull&&(mVal==null||mVal.ToString()==""))
                        {
                            return setLog.writeMapError(string.Format("表名:[{0}],字段名:{1}值不能为空", tbName, fieldName));
                        }

                        string dataTypeStr = dr["dataType"].ToString();
                        // The length check is skipped for text columns. A uniqueidentifier is
                        // capped at 36 characters, and a maxLength of -1 turns the check off. For
                        // example, a value of 11 characters in a column with maxLength 10 fails.
                        if (dataTypeStr != "text")
                        {
                            int maxLength = 0;
                            if (dataTypeStr == "uniqueidentifier") maxLength = 36;
                            else
                                maxLength = Convert.ToInt32(dr["maxLength"]);
                            if (fvVal!=null&&fvVal.ToString().Length > maxLength&&maxLength!=-1) return setLog.writeMapError(string.Format("表名:[{0}],字段名:{1}字段最大长度为{2}", tbName, fieldName, maxLength));
                        }

                        if (primary == fieldName)
                        {
                            // The key value must be non-empty. On an identity column, supplying a
                            // value is also an error unless a condition applies, so identity rows
                            // to insert must leave the key column out.
                            if (!(fvVal!=null && fvVal.ToString()!="") ||(fvVal!=null&&isIdentity!=0&&!tbValue.containKey("condition"))) return setLog.writeMapError(string.Format("{0}为自增长字段", primary));
                            else
                                primaryVal=mVal;
                        }
                    }

                    // With no primary key column and no condition, the row is inserted without
                    // querying the database.
                    if(!tbData.Columns.Contains(primary)&&!tbValue.containKey("mutil"))
                    {
                        ins.Add(val);
                        continue;
                    }
                    // Otherwise one query per row checks whether the key exists. When it does, the
                    // row is tagged with "@" holding the key name and value, which getSqlInfo uses
                    // to build the WHERE clause.
                    bool bIsExist = MapSqlHelper.bExistData(con,string.Format(" select top 1 1 from {0} where {1}=@{1}", tbName, primary), primary, primaryVal);
                    if (bIsExist)
                    {
                        val.put("@", new { primary, obj = primaryVal });
                        upd.Add(val);
                    }
                    else
                    {
                        ins.Add(val);
                    }
                }
                // Both lists are stored even when empty; getSqlInfo skips empty ones.
                tbValue.put("update", upd);
                tbValue.put("insert", ins);
                 ieCols.Reset();
                mapOper.put(tbName, tbValue);
            }

            return mapOper;
        }

        /// <summary>
        /// 分布式事务保存数据
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public dynamic tbSaveDTC(Map param=null)
        {
            // A null parameter or an empty connection configuration returns an error before any
            // work is done.
            if(param==null) return  setLog.writeMapError("没有任何数据需要处理");
            if (connects == null || connects.Count==0) return setLog.writeMapError("连接丢失");
            var ie = param.getKeys();
            Map tbsPara = new Map();
            while (ie.MoveNext())
            {
                string conName = ie.Current;

                dynamic dyConnect = connects.get(conName);
                // An unknown name, or one whose entry converts to an empty string, falls back to
                // the "default" connection.
                if (string.IsNullOrEmpty(Convert.ToString(dyConnect))) dyConnect = connects.get("default");

                string connectConfig = Convert.ToString(valueControler.ObjectToMap(dyConnect).get("con"));
                Map mConnect = valueControler.ObjectToMap(dyConnect);
                string connect = "";

                // When "decode" is true, the "con" value is decrypted with SecurityEncrypt.Decrypt
                // before use; otherwise it is used as stored.
                bool bisDecode = mConnect.containKey("decode") ? Convert.ToBoolean(mConnect.get("decode")) : false;
                if (bisDecode)
                {
                    connect = Convert.ToString(SecurityEncrypt.Decrypt(mConnect.get("con").ToString()));
                }
                else
                {
                    connect = mConnect.get("con").ToString();
                }

                dynamic val = param.get(conName);
                // Each connection name's value must be a Map with a "data" key. The condition is
                // passed on only when it is present and not null.
                if (val == null || val.GetType().Name != "Map")
                {
                    return setLog.writeMapError(string.Format("{0}数据集请用Map类型进行装载", conName));
                }
                Map tb = valueControler.ObjectToMap(param.get(conName));
                if (!tb.containKey("data"))
                {
                    return setLog.writeMapError("关键字data丢失");
                }

                Map tbOper = this.getDataAndOper(connect, valueControler.ObjectToMap(tb.get("data")), tb.containKey("condition") ? (!(tb.get("condition") == null)?valueControler.ObjectToMap(tb.get("condition")):null ):null);
                // Errors are returned before MapSqlHelper.tbSave runs, so a failure in any dataset
                // means no SQL is sent for any connection.
                if (tbOper.containKey("errMsg")) return tbOper;

                dynamic res = getSqlInfo(tbOper);

                // Names that resolve to the same connection string share one entry, so their
                // tables go out as one batch for that connection.
                if (tbsPara.containKey(connect)) ((Map)tbsPara.get(connect)).putAll(res);//同一连接的数据集合并
                else tbsPara.put(connect, res);
            }

           // One call executes the batches for all connections, and the row count it returns is
           // put under "data".
           int intRows= MapSqlHelper.tbSave(tbsPara);
           Map mapResult = setLog.writeMapSuccess("保存成功");
           mapResult.put("data", intRows);
           return mapResult;
        }
        /// <summary>
        /// 获取组合的sql及参数
        /// SqlParameter[] OP
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        internal dynamic getSqlInfo(Map param)
        {
            var ie = param.getKeys();
            Map tbs = new Map();
            while (ie.MoveNext())
            {
                Map sqlAndParams = new Map();
                string tbName = ie.Current;
                Map infoM = valueControler.ObjectToMap(param.get(tbName));
                List<Map> insLs = valueControler.objectToListMap(infoM.get("insert"));
                List<Map> updLs = valueControler.objectToListMap(infoM.get("update"));
                if (insLs.Count > 0)
                {
                    StringBuilder parasIns = new StringBuilder();
                    IEnumerator<Map> insER = insLs.GetEnumerator();
                    List<SqlParameter[]> pa = new List<SqlParameter[]>();
                    while (insER.MoveNext())
                    {
                        Map tbValue = insER.Current;
                        var ieFields = tbValue.getKeys();
                        SqlParameter[] ps = MapSqlHelper.getSqlParams(tbValue);
                        // The column list is taken from the first row's keys only, so all rows
                        // share that statement. For example, fields id,name give "id,name," which
                        // is trimmed and becomes " insert into T(id,name) values(@id,@name)".
                        if (parasIns.Length == 0)
                        {
                            while (ieFields.MoveNext())
                            {
                                string tbField = ieFields.Current;
                                parasIns.AppendFormat("{0},", tbField);
                            }
                        }
                        pa.Add(ps);
                    }
                    parasIns.Remove(parasIns.Length - 1, 1);
                    string sql = string.Format(" insert into {0}({1}) values(@{2})", tbName, parasIns.ToString(), parasIns.ToString().Replace(",", ",@"));
                    sqlAndParams.put(sql, pa);
                }

                if (updLs.Count > 0)
                {
                    Map whereMap=null;
                    if (infoM.containKey("condition"))
                    {
                        whereMap = valueControler.ObjectToMap(infoM.get("condition"));
                    }
                    IEnumerator<Map> updER = updLs.GetEnumerator();
                    List<SqlParameter[]> pi = new List<SqlParameter[]>();
                    List<SqlParameter[]> pu = new List<SqlParameter[]>();
                    string sqlPrimary = null;
                    string sqlWhere = null;
                    string upSql = string.Format(" update {0} set ",tbName);
                    while (updER.MoveNext())
                    {
                       Map tbValue = updER.Current;
                        StringBuilder colValue = new StringBuilder();
                        if (tbValue.containKey("@"))
                        {
                            // The "@" entry added in getDataAndOper supplies the primary key name
                            // for the WHERE clause.
                            Map m=valueControler.ObjectToMap(tbValue.getWithClearKey("@"));
                            SqlParameter[] ps = MapSqlHelper.getSqlParams(tbValue);
                            pi.Add(ps);
                            // The UPDATE text is built once, from the first tagged row; later rows
                            // only add their parameter arrays. Its SET list includes the key
                            // column too, e.g. " update T set id=@id,name=@name where id=@id ".
                            if (sqlPrimary != null) continue;
                            var ieFields = tbValue.getKeys();
                            string primary = Convert.ToString(m.get("primary"));
                            dynamic pmVal = m.get("obj");
                            while (ieFields.MoveNext())
                            {
                                string tbField = ieFields.Current;
                                colValue.Append(tbField);
                                colValue.AppendFormat("=@" + tbField + ",");
                            }
                            sqlPrimary = string.Format(" {0} {1} where {2}=@{3} ", upSql, colValue.ToString().TrimEnd(new char[] { ',' }), primary, primary);
                        }
                        else
                        {
                            // Rows without "@" get the condition values merged in, so their
                            // parameter arrays carry those values as well.
                            tbValue.putAll(whereMap);
                           SqlParameter[] ps= MapSqlHelper.getSqlParams(tbValue);
                            pu.Add(ps);
                            if (sqlWhere != null) continue;
                            var ieFields = tbValue.getKeys();
                            while (ieFields.MoveNext())
                            {
                                string tbField = ieFields.Current;
                                colValue.Append(tbField);
                                colValue.AppendFormat("=@" + tbField + ",");
                            }
                            sqlWhere = string.Format(" {0} {1}  where {2} ", upSql, colValue.ToString().TrimEnd(new char[]{','}));
                        }
                        
                    }
                    // Each UPDATE form is added only when at least one row used it, and each
                    // table's entries are stored under its name.
                    if(sqlPrimary!=null) sqlAndParams.put(sqlPrimary, pi);
                    if (sqlWhere != null) sqlAndParams.put(sqlWhere, pu);
                }
                tbs.put(tbName, sqlAndParams);

            }

            return tbs;
        }
    }
}
