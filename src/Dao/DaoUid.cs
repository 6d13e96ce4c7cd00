/*
 * Saves edited DataTables whose keys are uids. Each uid is resolved through getTableInfo to a
 * connection string and a table name, and the column metadata then comes from
 * pubDao.getTableColumns. Unknown columns are dropped, each remaining column is checked by the
 * local beforeSaveCheck, and prePareSql turns the rows into delete, update and insert statements
 * with parameter tables. The checks enforce non-null and length rules and clear empty
 * uniqueidentifier and date values. Statements are grouped by connection and run through
 * SqlHelperVoucher.tbSave only after every table has passed.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;

namespace pub.Dao
{
    public class DaoUid
    {
        /// <summary>
        /// 保存表格修改数据
        /// </summary>
        public object tbSave(DataTable dtSaveInfo)
        {
            // The DataTable's name serves both as the uid to resolve and as tblVouch.
            return tbSave(dtSaveInfo.TableName, dtSaveInfo);
        }
        public object tbSave(string tblVouch, object dtSaveInfo)
        {
            // Dispatch goes by runtime type name; any two-argument generic Dictionary takes the
            // dictionary path, and everything else is read as a DataTable keyed by its TableName.
            if (dtSaveInfo.GetType().Name == "Dictionary`2")
                return tbSave(tblVouch, dtSaveInfo as IDictionary<String, DataTable>);
            else
            {
                DataTable dtTemp = dtSaveInfo as DataTable;
                IDictionary<String, DataTable> dicSaveInfo = new Dictionary<String, DataTable>();
                dicSaveInfo.Add(dtTemp.TableName, dtTemp);
                return tbSave(tblVouch, dicSaveInfo);
            }
        }
        public object tbSave(string tblVouch, IDictionary<String, DataTable> dicSaveInfo)
        {
            Map mapSql = new Map();

            IEnumerator<string> iDicSaveInfo = dicSaveInfo.Keys.GetEnumerator();
            while (iDicSaveInfo.MoveNext())
            {
                //uid
                string tblUid = iDicSaveInfo.Current;
                //tbname
                Map mapTable = getTableInfo(tblUid);
                string strCon = mapTable.get("strCon").ToString();
                string tblName = mapTable.get("tblName").ToString();

                DataTable dtSaveInfo = dicSaveInfo[tblUid];

                // tblVouch is translated from uid to table name only when it named this key.
                if (tblVouch == tblUid)
                    tblVouch = tblName;

                // An empty table aborts the whole save before anything runs, since execution
                // happens after the loop.
                if (dtSaveInfo == null || dtSaveInfo.Rows.Count == 0)
                    return setLog.writeMapError(String.Format("{0}表,数据无效", tblName));
                dtSaveInfo.TableName = tblName;

                //获取数据表中所有字段的信息
                DataTable dtTbColumnsInfo = pubDao.getTableColumns(strCon, tblName, null, tblUid);

                DataRow[] drPrimaryInfo = dtTbColumnsInfo.Select("isPrimary=1");
                if (drPrimaryInfo.Length == 0)
                    return setLog.writeMapError("表" + dtSaveInfo.TableName + "不存在主键");

                //将从数据表中获取的主键字段取出
                string strPrimary = drPrimaryInfo[0]["colName"].ToString();
                //检查数据是否有效
                for (int k = 0; k < dtSaveInfo.Columns.Count; k++)
                {
                    DataColumn column = dtSaveInfo.Columns[k];
                    if (column.ColumnName == "rowState") continue;

                    //获取字段的类型
                    DataRow[] drCol = dtTbColumnsInfo.Select(string.Format(" colName='{0}'", column.ColumnName));
                    if (drCol.Length == 0)
                    {
                        // Columns the table lacks are removed from the caller's DataTable; k is
                        // stepped back because the next column shifts into index k.
                        dtSaveInfo.Columns.Remove(column);
                        k--;
                        continue;
                    }

                    object bSuccess = this.beforeSaveCheck(column, drCol[0], dtSaveInfo);
                    // A non-Boolean result is the error Map from the check and ends the save.
                    if (bSuccess.GetType().Name != "Boolean") return (Map)bSuccess;
                }
                IDictionary<String, DataTable> dicSql_Datas = prePareSql(strCon, strPrimary, dtSaveInfo, Convert.ToInt32(drPrimaryInfo[0]["isIdentity"]));
                Map mapSqlInfo = null;
                // Tables on the same connection share one statement map, so they run together.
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

            Map mapResult = new Map();
            mapResult.put("result", "ok");
            mapResult.put("msg", "保存成功");
            mapResult.put("data", oResult);
            return mapResult;
        }

        #region tb 基本part
        /// <summary>
        /// Resolves a uid to its table description, caching the first row returned by the
        /// "getTableByUid" method under "tblName" plus the uid.
        /// </summary>
        private Map getTableInfo(String uid)
        {
            String strKey = String.Format("tblName{0}", uid);

            object cache = CacheInfo.getCache(strKey);
            if (cache != null) return valueControler.ObjectToMap(cache);
            else
            {
                Map param = new Map();
                param.put("@uid", uid);

                Dao dao = new Dao();
                Map map = valueControler.objectToListMap(dao.getDataTableByMethod(param, "getTableByUid"))[0];
                CacheInfo.setCache(strKey, map);

                return map;
            }
        }
        #endregion

        #region 保存表格数据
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
                bool isUpdRow = false;
                if (dtSaveInfo.Columns.Contains(strPrimary))
                    isUpdRow = pubDao.bExistData(con, tblName, strPrimary, dr[strPrimary]);

                if (isUpdRow)
                {
                    //删除需要删除的数据
                    if (dtSaveInfo.Columns.Contains("rowState"))
                    {
                        // Deletion needs both an existing key and rowState "D". All such rows
                        // share one delete statement keyed by the primary key.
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

                    // The update statement is built once, from the first updated row. For example,
                    // columns id and name with key id give "update  T set  name=@name where
                    // id=@id".
                    if (updCols == "")
                    {
                        dtUpdate = new DataTable(tblName);
                        StringBuilder sb = new StringBuilder();
                        for (int k = 0; k < dtSaveInfo.Columns.Count; k++)
                        {
                            DataColumn dc = dtSaveInfo.Columns[k];
                            if (dc.ColumnName == "rowState") continue;
                            dtUpdate.Columns.Add(dc.ColumnName);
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
                if (dtSaveInfo.Columns.Contains("rowState") && dr["rowState"].ToString() == "D") continue;//要删除的行库中不存在时不插入
                if (insertCols == "")
                {
                    dtInsert = new DataTable(tblName);
                    StringBuilder sbInsert = new StringBuilder();
                    StringBuilder sbColumns = new StringBuilder();
                    foreach (DataColumn dc in dtSaveInfo.Columns)
                    {
                        // An identity primary key is omitted so the database assigns it. For
                        // example, identity id, name and qty give "insert into T (name,qty)
                        // values(@name,@qty)".
                        if (dc.ColumnName == "rowState" || (isIdentity > 0 && strPrimary == dc.ColumnName)) continue;
                        sbColumns.AppendFormat("{0},", dc.ColumnName);
                        dtInsert.Columns.Add(dc.ColumnName);
                    }
                    insertCols = sbColumns.ToString().TrimEnd(',');

                    string strParams = String.Format("@{0}", insertCols.Replace(",", ",@"));
                    sbInsert.AppendFormat("insert into {0} (", dtSaveInfo.TableName);
                    sbInsert.Append(insertCols).Append(") values(").Append(strParams).Append(")");

                    dicSql_Datas.Add(sbInsert.ToString(), dtInsert);
                }

                // Values are copied by dtInsert's columns, so rowState and any identity key are
                // not passed.
                DataRow drInsert = dtInsert.NewRow();
                for (int k = 0; k < dtInsert.Columns.Count; k++)
                {
                    string colName = dtInsert.Columns[k].ColumnName;
                    drInsert[colName] = dr[colName];
                }

                dtInsert.Rows.Add(drInsert);
            }
            return dicSql_Datas;
        }
        /// <summary>
        /// Checks one column across all rows against its metadata row. It returns true, or the
        /// error Map for the first failing row; row numbers in the messages start at 1.
        /// </summary>
        public object beforeSaveCheck(DataColumn colName, DataRow col, DataTable dtSaveInfo)
        {
            // Commits pending changes on all rows, so their RowState reads Unchanged afterwards;
            // tbSave calls this once per column.
            dtSaveInfo.AcceptChanges();

            String strTblName = dtSaveInfo.TableName;

            //字段信息
            bool bIsNull = Convert.ToBoolean(col["bIsNull"]);
            string strdataType = col["dataType"].ToString();

            for (int i = 0; i < dtSaveInfo.Rows.Count; i++)
            {
                DataRow dr = dtSaveInfo.Rows[i];
                String strValue = Convert.ToString(dr[colName.ColumnName]);

                //不允许为空时，值不能为空
                if (!bIsNull)
                {
                    // Identity columns may be empty because the database fills them; any other
                    // non-nullable column with a null or empty value fails.
                    if (Convert.ToInt32(col["isIdentity"]) != 1 && String.IsNullOrEmpty(strValue))
                        return setLog.writeMapError(String.Concat("操作失败，" + "原因：数据存在空值" + ";表：[", strTblName, " ]第(", (i + 1), " )行,字段[", colName.ColumnName, "]不能为空"));
                }

                //其他类型数据长度
                if (strdataType != "text" && strdataType != "ntext" && strdataType != "bit")
                {
                    int maxLength = 0;
                    if (strdataType == "uniqueidentifier")
                    {
                        //当数据库为不可为空时，但页面初始值为''
                        if (Convert.ToString(dr[colName.ColumnName]) == "")
                            dr[colName.ColumnName] = null;

                        // 36 is the length of a GUID in its hyphenated text form. Empty strings
                        // are cleared just above so that an unset value is stored as null.
                        maxLength = 36;
                    }
                    else
                    {
                        // Empty date and datetime values are cleared rather than passed on as
                        // empty strings.
                        if ((strdataType == "datetime" || strdataType == "date") && string.IsNullOrEmpty(Convert.ToString(dr[colName.ColumnName])))
                            dr[colName.ColumnName] = null;

                        maxLength = Convert.ToInt32(col["maxLength"]);
                        // A maxLength of -1 turns the check off, and Boolean values are skipped.
                        // For example, "hello world!" (12 characters) in a column of length 10
                        // fails and the message names that row.
                        if (dr[colName.ColumnName] != null && dr[colName.ColumnName].GetType().Name != "Boolean"
                            && dr[colName.ColumnName].ToString().Length > maxLength && maxLength != -1)
                            return setLog.writeMapError(String.Concat("操作失败" + ",原因:" + "字段值过长" + ";表：[", strTblName, " ]第(", (i + 1), " )行,字段[", colName.ColumnName, "]，字段长度最大为", maxLength));
                    }
                }
            }
            return true;
        }
        #endregion
    }
}
