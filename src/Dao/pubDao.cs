/*
 * Reads column metadata for a SQL Server table from the legacy catalog views, caches it, and can
 * also save it as rows of SysTblColumn. It then uses that metadata to check rows of a DataTable
 * before they are saved, and builds parameterized existence queries. Every getTableColumns
 * overload and getSysTblColumns ends in the four-argument version, which takes its SQL from
 * getTableColumnsSql and runs it through SqlHelper. Each beforeSaveCheck overload takes one
 * metadata row with the columns bIsNull, isIdentity, dataType and maxLength that this query
 * returns. Each returns either boolean true or the error map from setLog.writeMapError, which is
 * why the return type is object.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Caching;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace pub.Dao
{
    class pubDao
    {
        /// <summary>
        /// Gives the same result as getTableColumns(con, tableName): no extra condition and no save
        /// to SysTblColumn.
        /// </summary>
        internal static DataTable getSysTblColumns(string con, string tableName)
        {
            return getTableColumns(con, tableName, null);
        }

        internal static DataTable getTableColumns(string tableName)
        { return getTableColumns(null, tableName); }

        /// <summary>
        /// 得到表的列的信息
        /// </summary>
        /// <param name="tableName">The name of the table.</param>
        /// <returns></returns>
        internal static DataTable getTableColumns(string con, string tableName)
        { return getTableColumns(con, tableName, null); }

        /// <summary>
        /// 获取表的列的信息
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="condition">额外条件</param>
        /// <returns></returns>
        internal static DataTable getTableColumns(string con, string tableName, string condition)
        {
            // A null uidSysTables means the result is only cached and never written to
            // SysTblColumn.
            return getTableColumns(con, tableName, condition,null);
        }

        /// <summary>
        /// 获取表的列的信息，指定 uidSysTables 时同时保存到 SysTblColumn
        /// </summary>
        /// <param name="con"></param>
        /// <param name="tableName"></param>
        /// <param name="condition"></param>
        /// <param name="uidSysTables"></param>
        /// <returns></returns>
        internal static DataTable getTableColumns(string con, string tableName, string condition,string uidSysTables)
        {
            // Null parts format as empty, so a null condition and an empty condition share a cache
            // entry, and both produce the same SQL.
            string key = string.Format("{0}{1}{2}", con, tableName, condition);
            // On a hit the cached object is cast back with as, so an entry under this key that is
            // not a DataTable comes back as null.
            object cacheObj = CacheInfo.getCache(key);
            if (cacheObj == null)
            {
                // The table name is sent as the @tableName parameter, but condition is pasted into
                // the SQL text as it is.
                string strSql = getTableColumnsSql(tableName, condition);

                IDictionary<string, object> dic = new Dictionary<string, object>();
                dic.Add("tableName", tableName);
                DataTable dt = SqlHelper.getDataTable(con, strSql, dic);

                // With uidSysTables, the result is cached only when the save reports no errMsg, so
                // a failed save is tried again on the next call.
                if (string.IsNullOrEmpty(uidSysTables))
                    CacheInfo.setCache(key, dt);
                else
                {
                    // Builds a uid prefix with the credential pairs removed. For example, "Data
                    // Source=srv;Initial Catalog=db;User ID=u;Password=p;" with table "T" loses
                    // "User ID=u;" and "Password=p;" to the regex, and the literal replaces then
                    // give "srv;db;T". The regex ignores case, but the three Replace calls do not.
                    string uid = string.Format("{0}{1}", Regex.Replace(Convert.ToString(con), "(User ID|UID|Password|PWD)=[^;]*;?", "", RegexOptions.IgnoreCase), tableName).Replace("Data Source=", "").Replace("Initial Catalog=", "").Replace("Persist Security Info=True;", "");//不含用户名、密码
                    List<Map> ddl = dt.objectToListMap();
                    ddl.ForEach(delegate(Map tmp) {
                        // Each column gets the uid prefix plus its colName, so column Name gives
                        // "srv;db;TName". strColName and strType copy colName and dataType, and
                        // uidSysTables links the row to its table.
                        tmp.put("uid", string.Format("{0}{1}", uid, tmp.get("colName")));
                        tmp.put("strColName", tmp.get("colName"));
                        tmp.put("strType", tmp.get("dataType"));
                        tmp.put("uidSysTables", uidSysTables);
                    });
                    // The maps become a DataTable and are saved through pub.tbSaveGridVouch.
                    // Failure is detected only by an errMsg key in the returned map.
                    Map map = pub.tbSaveGridVouch("SysTblColumn", ddl.objectToDataTable()).ObjectToMap();
                    if (!map.containKey("errMsg"))
                        CacheInfo.setCache(key, dt);
                }

                dt.TableName = tableName;
                return dt;
            }
            else return (cacheObj as DataTable);
        }

        internal static string getTableColumnsSql(string tableName)
        {
            return getTableColumnsSql(tableName, null);
        }
        private static string getTableColumnsSql(string tableName, string condition)
        {
            // maxLength comes from col.prec and can be -1, which the save checks treat as
            // unlimited. bIsNull is col.isnullable as an integer, and distinct removes identical
            // rows that the joins produce.
            StringBuilder SQL = new StringBuilder(" select distinct col.name colName, col.prec maxLength,col.isnullable bIsNull, \n");
            // isPrimary is 1 when the column belongs to an index whose name matches a PK
            // constraint object of the same table.
            SQL.Append("case when exists(SELECT 1 FROM sysobjects where xtype='PK' and parent_obj=col.id and name in ( SELECT name FROM sysindexes WHERE indid in(  SELECT indid FROM sysindexkeys WHERE id = col.id AND colid=col.colid))) then 1 else 0 end isPrimary, \n");
            SQL.Append("COLUMNPROPERTY(col.id,col.name,'isIdentity') isIdentity, \n");
            // sysname is reported as nvarchar. The default's text comes from syscomments and the
            // description from the column's extended property.
            SQL.Append("case when ty.name='sysname' then 'nvarchar' else ty.name end dataType,es.text colDefaultValue,p.value colDescript  \n");
            SQL.Append(" from  SysObjects tbl \n");
            SQL.Append("  left join syscolumns   col on tbl.id = col.id   \n");
            SQL.Append(" left join systypes ty on  col.xtype = ty.xtype  and col.xusertype=ty.xusertype \n");
            SQL.Append("  left join syscomments  es on col.cdefault =es.id \n");
            SQL.Append("  left join sys.extended_properties p on p.major_id = col.id and p.minor_id = col.colid \n");
            SQL.Append(" where tbl.name = @tableName \n");
            // condition is appended straight after the where clause, so it has to begin with its
            // own connector, such as " and ...".
            if (condition != null)
                SQL.Append(condition);
            return SQL.ToString();
        }

        /// <summary>
        /// 保存之前检查
        /// </summary>
        /// <param name="col">表的列的信息</param>
        /// <param name="dtSaveInfo">需要检查的保存信息</param>
        /// <returns></returns>
        public static object beforeSaveCheck(DataColumn colName, DataRow col, DataTable dtSaveInfo)
        {
            // AcceptChanges drops rows marked Deleted, so they are not checked. The values this
            // loop clears are then recorded as new modifications.
            dtSaveInfo.AcceptChanges();
            string tablename = dtSaveInfo.TableName;
            // Any non-zero value counts as nullable here, while the other overload accepts only 1.
            bool bIsNull = Convert.ToBoolean(col["bIsNull"]);
            string dataType = col["dataType"].ToString();
            for (int i = 0; i < dtSaveInfo.Rows.Count; i++)
            {
                DataRow drsave = dtSaveInfo.Rows[i];
                string strValue = Convert.IsDBNull(drsave[colName.ColumnName]) ? null : Convert.ToString(drsave[colName.ColumnName]);
                if (!bIsNull)
                {
                    // Identity columns may be left empty, because the database fills them.
                    if (Convert.ToInt32(col["isIdentity"]) != 1 && strValue == null)
                    {
                        return setLog.writeMapError("操作失败，原因：数据存在空值;表：[" + tablename + " ]第(" + (i + 1) + " )行,字段[" + colName.ColumnName + "]不能为空");
                    }
                }
                // text, ntext and bit columns skip the length check.
                if (dataType != "text" && dataType != "ntext" && dataType != "bit")
                {
                    int maxLength = 0;
                    // This branch only turns an empty string into null. In this overload the value
                    // of 36 is never compared against.
                    if (dataType == "uniqueidentifier")
                    {
                        if (Convert.ToString(drsave[colName.ColumnName]) == "")
                            drsave[colName.ColumnName] = null;
                        maxLength = 36;
                    }
                    else
                    {
                        // An empty date or datetime becomes null instead of reaching the length
                        // check.
                        if ((dataType == "datetime"|| dataType == "date") && string.IsNullOrEmpty(Convert.ToString(drsave[colName.ColumnName])))
                            drsave[colName.ColumnName] = null;
                        maxLength = Convert.ToInt32(col["maxLength"]);
                        // DBNull turns into an empty string, so it never exceeds the limit. For
                        // example, with nvarchar(10), a 12-character value in the third row fails
                        // and reports row 3 with a maximum of 10.
                        if (drsave[colName.ColumnName] != null && drsave[colName.ColumnName].GetType().Name != "Boolean" && drsave[colName.ColumnName].ToString().Length > maxLength && maxLength != -1)
                        {
                            return setLog.writeMapError("操作失败,原因:字段值过长;表：[" + tablename + " ]第(" + (i + 1) + " )行,字段[" + colName.ColumnName + "]，字段长度最大为" + maxLength);
                        }
                    }


                }
            }
            return true;
        }

        /// <summary>
        /// 增、删、改 之前检查
        /// </summary>
        /// <param name="cmd">操作参数 ：insert、update、delete</param>
        /// <param name="col">表的列的信息</param>
        /// <param name="dtSaveInfo">需要检查的保存信息</param>
        /// <returns></returns>
        public static object beforeSaveCheck(string cmd, DataColumn colName, DataRow col, DataTable dtSaveInfo)
        {
            // Differs from the other overload: it uses cmd to reject values in identity columns on
            // insert, it compares uniqueidentifier values against 36, and it does not clear empty
            // dates.
            dtSaveInfo.AcceptChanges();
            string tablename = dtSaveInfo.TableName;
            bool bIsNull = Convert.ToInt32(col["bIsNull"]) == 1 ? true : false;
            string dataType = col["dataType"].ToString();

            for (int i = 0; i < dtSaveInfo.Rows.Count; i++)
            {
                DataRow drsave = dtSaveInfo.Rows[i];
                if (!bIsNull && (drsave[colName.ColumnName] == null || drsave[colName.ColumnName] == DBNull.Value))
                {
                    // Both branches return the same error. Whatever cmd is, a missing value in a
                    // non-nullable, non-identity column fails, while a missing identity value
                    // passes with no further checks.
                    if (cmd != "insert" && !((Convert.ToInt32(col["isIdentity"])) == 1))
                    {
                        return setLog.writeMapError("操作失败，原因：数据存在空值;表：[" + tablename + " ]第(" + (i + 1) + " )行,字段[" + colName.ColumnName + "]不能为空");
                    }
                    else if (cmd == "insert" && !((Convert.ToInt32(col["isIdentity"])) == 1))
                    {
                        return setLog.writeMapError("操作失败，原因：数据存在空值;表：[" + tablename + " ]第(" + (i + 1) + " )行,字段[" + colName.ColumnName + "]不能为空");
                    }
                }
                else
                {
                    // On insert, a value supplied for a non-nullable identity column is rejected.
                    if (!bIsNull && cmd == "insert")
                    {
                        if ((Convert.ToInt32(col["isIdentity"])) == 1)
                        {
                            return setLog.writeMapError("操作失败，原因：字段为自增长在新增数据时不能填充值;表：[" + tablename + " ]第(" + (i + 1) + " )行,字段[" + colName.ColumnName + "],字段属性为自增长.");
                        }
                    }

                    if (dataType != "text" && dataType != "ntext" && dataType != "bit")
                    {
                        int maxLength = 0;
                        if (dataType == "uniqueidentifier")
                        {
                            if (Convert.ToString(drsave[colName.ColumnName]) == "")
                                drsave[colName.ColumnName] = null;
                            maxLength = 36;
                        }
                        else maxLength = Convert.ToInt32(col["maxLength"]);

                        if (drsave[colName.ColumnName] != null && drsave[colName.ColumnName].GetType().Name != "Boolean" && drsave[colName.ColumnName].ToString().Length > maxLength && maxLength != -1)
                        {
                            return setLog.writeMapError("操作失败,原因:字段值过长;表：[" + tablename + " ]第(" + (i + 1) + " )行,字段[" + colName.ColumnName + "]，字段长度最大为" + maxLength);
                        }

                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 是否存在主键的值
        /// </summary>
        /// <param name="tblName">表名</param>
        /// <param name="strPrimary">主键</param>
        /// <param name="objPrimary">主键值</param>
        /// <returns></returns>
        internal static bool bExistData(string con,string tblName, string strPrimary, object objPrimary)
        {
            IDictionary<string, object> dic = new Dictionary<string, object>();
            // The table and column names are bracketed by quoteName, and the key value goes
            // through the @p0 parameter.
            string strSql = string.Format("select top 1 1 from {0} where {1}=@p0 ", quoteName(tblName), quoteName(strPrimary));
            dic.Add("p0", objPrimary);
            return SqlHelper.bExistData(con, strSql, dic);
        }
        /// <summary>
        /// 是否存在该字段的值
        /// </summary>
        /// <param name="tblName">表名</param>
        /// <param name="dic">字典</param>
        /// <returns></returns>
        internal static bool bExistData(string con, string tblName, IDictionary<string, object> dic)
        {
            // dic needs at least one entry, because "where" is always written and each entry adds
            // one equality joined by and.
            StringBuilder SQL = new StringBuilder("select top 1 1 from ");
            SQL.Append(quoteName(tblName)).Append(" where ");
            IDictionary<string, object> args = new Dictionary<string, object>();
            bool first = true;
            int index = 0;
            foreach (string item in dic.Keys)
            {
                if (!first)
                    SQL.Append(" and ");
                // Parameters are numbered in the order the keys are enumerated. For example, {a:1,
                // b:2} on table T gives "select top 1 1 from [T] where [a]=@p0 and [b]=@p1".
                string paramName = "p" + index;
                SQL.AppendFormat("{0}=@{1}", quoteName(item), paramName);
                args.Add(paramName, dic[item]);
                index++;
                first = false;
            }
            return SqlHelper.bExistData(con, SQL.ToString(), args);
        }

        private static string quoteName(string name)
        {
            // Splits on every dot, including dots inside brackets. Empty parts stay empty, so
            // "db..T" becomes "[db]..[T]".
            string[] parts = name.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                if (part.Length == 0)
                    continue;
                if (part.Length >= 2 && part.StartsWith("[") && part.EndsWith("]"))
                    part = part.Substring(1, part.Length - 2).Replace("]]", "]");
                parts[i] = "[" + part.Replace("]", "]]") + "]";
            }
            return string.Join(".", parts);
        }
    }
}
