/*
 * Reads a table's column metadata from the SQL Server system catalogs and uses it to turn edited
 * DataTables into batched delete, update and insert statements. getTableColumns caches each
 * metadata table under the connection, table name and extra condition. tbSave first turns its
 * input into a dictionary of tables. For each table it picks a connection (a "db..table" name
 * selects a configured one), drops columns the table lacks, runs pubDao.beforeSaveCheck on each
 * column, and calls prePareSql to split the rows by rowState and by whether they already exist.
 * Statements are grouped by connection and handed together to SqlHelperVoucher.tbSave once every
 * table has passed its checks.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;

namespace pub.Dao
{
    public class DaoGridVocher
    {
        public DataTable getTableColumns(string con, string tableName)
        {
            return getTableColumns(con, tableName, null);
        }
        public DataTable getTableColumns(string con, String tableName, String condition)
        {
            // String concatenation turns a null condition into nothing, so the two-argument
            // overload and a call with an empty condition share one cache entry. A different
            // connection string gets a separate entry.
            String strKey = con + tableName + condition;
            object oTbColumnsInfo = CacheInfo.getCache(strKey);
            if (oTbColumnsInfo == null)
            {
                String sql = this.getTableColumnsSql(tableName, condition);

                IDictionary<String, Object> param = new Dictionary<String, Object>();
                // For "db..table" the SQL already starts with use [db], so only the part after
                // ".." is bound to @tableName; for example, "Sales..Orders" binds "Orders".
                if (tableName.Contains("..")) param.Add("tableName", tableName.Split(new String[] { ".." }, StringSplitOptions.RemoveEmptyEntries)[1]);
                else param.Add("tableName", tableName);

                DataTable dtSearchInfo = SqlHelper.getDataTable(con, sql, param);

                // The returned metadata carries the name as it was passed in, with any database
                // prefix still attached.
                dtSearchInfo.TableName = tableName;

                CacheInfo.setCache(strKey, dtSearchInfo);
                return dtSearchInfo;
            }
            else
            {
                return oTbColumnsInfo as DataTable;
            }
        }

        public string getTableColumnsSql(string tableName)
        {
            return getTableColumnsSql(tableName, null);
        }
        /// <summary>
        /// Builds a query that returns one row per column: colName, maxLength (syscolumns.prec),
        /// bIsNull, isPrimary, isIdentity, dataType and colDefaultValue. tbSave and the save checks
        /// read these values by these names.
        /// </summary>
        private string getTableColumnsSql(String tableName, String condition)
        {
            StringBuilder sql = new StringBuilder();
            if (tableName.Contains(".."))
                sql.Append(" use [").Append(tableName.Substring(0, tableName.IndexOf("..")).Replace("]", "]]")).Append("]");

            sql.Append(" select distinct col.name colName, col.prec maxLength,col.isnullable bIsNull, \n");
            // isPrimary is 1 when the column is a key column of an index whose name matches a
            // primary-key constraint of the table. tbSave needs at least one such row.
            sql.Append("case when exists(SELECT 1 FROM sysobjects where xtype='PK' and parent_obj=col.id and name in ( SELECT name FROM sysindexes WHERE indid in(  SELECT indid FROM sysindexkeys WHERE id = col.id AND colid=col.colid))) then 1 else 0 end isPrimary, \n");
            sql.Append("COLUMNPROPERTY(col.id,col.name,'isIdentity') isIdentity, \n");
            // sysname shares its xtype with nvarchar, so the systypes join gives two rows for an
            // nvarchar column. Reporting both as nvarchar lets distinct merge them into one row.
            sql.Append("case when ty.name='sysname' then 'nvarchar' else ty.name end dataType,es.text colDefaultValue/*,p.value colDescript*/ \n");
            sql.Append(" from  SysObjects tbl \n");
            sql.Append("  left join syscolumns   col on tbl.id = col.id   \n");
            sql.Append(" left join systypes ty on  col.xtype = ty.xtype \n");
            sql.Append("  left join syscomments  es on col.cdefault =es.id \n");
            sql.Append(" where tbl.name = @tableName \n");
            // The condition is appended verbatim after the where clause, so it must begin with its
            // own connective, such as " and ".
            if (condition != null)
                sql.Append(condition);
            return sql.ToString();
        }

        /// <summary>
        /// 保存表格修改数据
        /// </summary>
        /// <param name="dtSaveInfo">将要保存的信息</param>
        public object tbSave(DataTable dtSaveInfo)
        {
            return tbSave(dtSaveInfo, dtSaveInfo.TableName);
        }
        public object tbSave(object dtSaveInfo, string tblVouch)
        {
            // Dispatch goes by runtime type name, so any two-argument generic Dictionary takes the
            // dictionary path. Anything else is treated as a DataTable and keyed by its TableName.
            if (dtSaveInfo.GetType().Name == "Dictionary`2")
                return tbSave(null, tblVouch, dtSaveInfo as IDictionary<String, DataTable>);
            else
            {
                DataTable dtTemp = dtSaveInfo as DataTable;
                IDictionary<String, DataTable> dicSaveInfo = new Dictionary<String, DataTable>();
                dicSaveInfo.Add(dtTemp.TableName, dtTemp);
                return tbSave(null, tblVouch, dicSaveInfo);
            }
        }
        public object tbSave(string cn, string tblVouch, IDictionary<String, DataTable> dicSaveInfo)
        {
            Map mapSql = new Map();
            // A null or empty connection falls back to SqlHelper.ConPoproty.
            cn = String.IsNullOrEmpty(cn) ? SqlHelper.ConPoproty : cn;

            IEnumerator<string> iDicSaveInfo = dicSaveInfo.Keys.GetEnumerator();
            while (iDicSaveInfo.MoveNext())
            {
                string strCon = cn;
                String tblName = iDicSaveInfo.Current;
                DataTable dtSaveInfo = dicSaveInfo[tblName];
                //判断属于哪个库
                if (tblName.Contains(".."))
                {
                    String[] tblNames = tblName.Split(new String[] { ".." }, StringSplitOptions.RemoveEmptyEntries);
                    // The prefix before ".." is looked up among the configured connections. When
                    // it is found, its "con" entry replaces the connection and the prefix is
                    // dropped from the name; otherwise the full name is kept on the default
                    // connection.
                    Object conObj = valueControler.getConnect().get(tblNames[0]);
                    if (conObj != null)
                    {
                        Map connMap = valueControler.ObjectToMap(conObj);
                        strCon = Convert.ToString(connMap.get("con"));

                        tblName = tblNames[1];
                        // tblVouch is rewritten only when it named this exact key, so it stays in
                        // step with the stripped table name.
                        if (tblVouch == iDicSaveInfo.Current) tblVouch = tblNames[1];//只有主表本身带库名时
                    }
                }

                // Returning here stops the whole save: statements collected for earlier tables
                // never run, because execution happens only after the loop.
                if (dtSaveInfo == null || dtSaveInfo.Rows.Count == 0)
                    return setLog.writeMapError(String.Format("{0}表,数据无效", tblName));
                dtSaveInfo.TableName = tblName;

                //获取数据表中所有字段的信息
                DataTable dtTbColumnsInfo = this.getTableColumns(strCon, tblName);
                // Only the first primary-key row is used, so with a multi-column key the delete
                // and update statements match on that one column.
                DataRow[] drPrimaryInfo = dtTbColumnsInfo.Select("isPrimary=1");
                if (drPrimaryInfo.Length == 0)
                    return setLog.writeMapError("表" + dtSaveInfo.TableName + "不存在主键");

                //将从数据表中获取的主键字段取出
                string strPrimary = drPrimaryInfo[0]["colName"].ToString();
                //检查数据是否有效
                for (int k = 0; k < dtSaveInfo.Columns.Count; k++)
                {
                    DataColumn column = dtSaveInfo.Columns[k];
                    // rowState is a marker column read by prePareSql, not a table column, so it is
                    // kept out of the lookup and removal.
                    if (column.ColumnName == "rowState") continue;

                    //获取字段的类型
                    DataRow[] drCol = dtTbColumnsInfo.Select(string.Format(" colName='{0}'", column.ColumnName));
                    if (drCol.Length == 0)
                    {
                        // Columns the table does not know are removed from the caller's DataTable;
                        // k is stepped back because the next column moves into index k.
                        dtSaveInfo.Columns.Remove(column);
                        k--;
                        continue;
                    }

                    object bSuccess = pubDao.beforeSaveCheck(column, drCol[0], dtSaveInfo);
                    // The check returns a Boolean on success and an error Map otherwise; the Map
                    // ends the save.
                    if (bSuccess.GetType().Name != "Boolean") return (Map)bSuccess;
                }
                IDictionary<String, DataTable> dicSql_Datas = prePareSql(strCon, strPrimary, dtSaveInfo, Convert.ToInt32(drPrimaryInfo[0]["isIdentity"]));
                Map mapSqlInfo = null;
                // Tables that resolve to the same connection share one statement map, so their
                // statements run together.
                if (mapSql.containKey(strCon))
                    mapSqlInfo = mapSql.get(strCon) as Map;
                else
                {
                    mapSqlInfo = new Map();
                    mapSql.put(strCon, mapSqlInfo);
                }
                IEnumerator<KeyValuePair<String, DataTable>> iDicSql_Datas = dicSql_Datas.GetEnumerator();
                while (iDicSql_Datas.MoveNext())
                {
                    KeyValuePair<String, DataTable> kvp = iDicSql_Datas.Current;
                    mapSqlInfo.put(kvp.Key, kvp.Value);
                }
            }

            //开启事物批量执行Sql
            Object oResult = SqlHelperVoucher.tbSave("", tblVouch, mapSql);

            // This result is returned whenever the loop finishes; it reports ok and carries
            // whatever the batch execution returned.
            Map mapResult = new Map();
            mapResult.put("result", "ok");
            mapResult.put("msg", "保存成功");
            mapResult.put("data", oResult);

            return mapResult;
        }

        /// <summary>
        /// 根据保存的数据，构造sql参数和使用的sql语句
        /// </summary>
        /// <param name="strPrimary">主键字段</param>
        /// <param name="dtSaveInfo">需要保存的数据</param>
        public IDictionary<String, DataTable> prePareSql(String con, String strPrimary, DataTable dtSaveInfo, int isIdentity)
        {
            IDictionary<String, DataTable> dicSql_Datas = new Dictionary<String, DataTable>();

            String tblName = dtSaveInfo.TableName;
            String updCols = "";
            DataTable dtUpdate = null;

            String delSql = "";
            DataTable dtDelete = null;

            String insertCols = "";
            DataTable dtInsert = null;

            for (int i = 0; i < dtSaveInfo.Rows.Count; i++)
            {
                DataRow dr = dtSaveInfo.Rows[i];

                //只有修改内容时才修改数据
                // 1.判断主键是否存在，存在则不属于新数据
                bool isUpdRow = dtSaveInfo.Columns.Contains("rowState") && Convert.ToString(dr["rowState"]) != "A";
                if (!isUpdRow && dtSaveInfo.Columns.Contains(strPrimary))
                    isUpdRow = pubDao.bExistData(con, tblName, strPrimary, dr[strPrimary]);

                if (isUpdRow)
                {
                    //删除需要删除的数据
                    if (dtSaveInfo.Columns.Contains("rowState"))
                    {
                        // Because "D" is never "A", every row marked "D" reaches this branch and
                        // is deleted by primary key.
                        if (dr["rowState"].ToString() == "D")
                        {
                            if (delSql == "")
                            {
                                delSql = String.Format("delete from {0} where {1}=@{1}", tblName, strPrimary);
                                dtDelete = new DataTable(dtSaveInfo.TableName);
                                dtDelete.Columns.Add(strPrimary);
                                dicSql_Datas.Add(delSql, dtDelete);
                            }

                            DataRow drDelete = dtDelete.NewRow();
                            drDelete[strPrimary] = dr[strPrimary];
                            dtDelete.Rows.Add(drDelete);
                            continue;
                        }
                    }

                    // The update statement and its parameter table are built once, from the first
                    // updated row; later rows only add parameter rows.
                    if (updCols == "")
                    {
                        dtUpdate = new DataTable(tblName);
                        StringBuilder sb = new StringBuilder();
                        for (int k = 0; k < dtSaveInfo.Columns.Count; k++)
                        {
                            DataColumn dc = dtSaveInfo.Columns[k];
                            if (dc.ColumnName == "rowState") continue;
                            dtUpdate.Columns.Add(dc.ColumnName);
                            // The primary key stays in dtUpdate for the where parameter but is
                            // kept out of the set list. For example, columns id, name and qty with
                            // key id give "update  T set  name=@name, qty=@qty where id=@id".
                            if (dc.ColumnName != strPrimary)
                                sb.AppendFormat(" {0}=@{0},", dc.ColumnName);
                        }
                        updCols = sb.ToString().TrimEnd(',').Replace(String.Format("{0}=@{0},", strPrimary), "");

                        dicSql_Datas.Add(String.Format("update  {0} set {1} where {2}=@{2}", tblName, updCols, strPrimary), dtUpdate);
                    }

                    DataRow drUpdate = dtUpdate.NewRow();
                    for (int k = 0; k < dtUpdate.Columns.Count; k++)
                    {
                        string colName = dtUpdate.Columns[k].ColumnName;
                        drUpdate[colName] = dr[colName];
                    }

                    dtUpdate.Rows.Add(drUpdate);
                    continue;
                }

                //新数据
                if (insertCols == "")
                {
                    dtInsert = new DataTable(tblName);
                    StringBuilder sbInsert = new StringBuilder();
                    StringBuilder sbColumns = new StringBuilder();
                    foreach (DataColumn dc in dtSaveInfo.Columns)
                    {
                        // An identity primary key is left out so the database assigns it. For
                        // example, identity id plus name and qty give "insert into T (name,qty)
                        // values(@name,@qty)".
                        if (dc.ColumnName == "rowState" || (isIdentity > 0 && strPrimary == dc.ColumnName)) continue;
                        sbColumns.AppendFormat("{0},", dc.ColumnName);
                        dtInsert.Columns.Add(dc.ColumnName);
                    }
                    insertCols = sbColumns.ToString().TrimEnd(',');

                    // Putting @ before each column name gives parameter names identical to the
                    // columns of dtInsert.
                    string strParams = String.Format("@{0}", insertCols.Replace(",", ",@"));
                    sbInsert.AppendFormat("insert into {0} (", dtSaveInfo.TableName);
                    sbInsert.Append(insertCols).Append(") values(").Append(strParams).Append(")");

                    dicSql_Datas.Add(sbInsert.ToString(), dtInsert);
                }

                DataRow drInsert = dtInsert.NewRow();
                // Copying by dtInsert's columns leaves out rowState and any identity key.
                for (int k = 0; k < dtInsert.Columns.Count; k++)
                {
                    string colName = dtInsert.Columns[k].ColumnName;
                    drInsert[colName] = dr[colName];
                }

                dtInsert.Rows.Add(drInsert);
            }
            return dicSql_Datas;
        }
    }
}
