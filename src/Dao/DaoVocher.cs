/*
 * Turns DataTables, and maps, lists, strings and DataSets converted to them, into parameterised
 * insert, update or delete SQL grouped by connection, then hands the batch to
 * SqlHelperVoucher.tbSave. Every tbSave overload reshapes its input into a name-to-table
 * dictionary and ends in the four-argument tbSave. That overload resolves each name to a
 * connection, reads the database column list, drops columns the database lacks, runs
 * pubDao.beforeSaveCheck on the rest, picks insert or update, and asks prePareSql for the
 * statement. deleteInsert validates the same way but pairs an insert with a delete keyed on chosen
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace pub.Dao
{
    /// <summary>
    /// Has no fields, so each call builds its own maps and depends only on its arguments and the
    /// database.
    /// </summary>
    public   class DaoVocher
    {
        // <summary>
        /// 将一张表进行叶前保存，保存前会根据表的结构进行数据验证，
        /// 表名要与数据库一致，会自动以表名保存到对应的表中
        /// </summary>
        /// <param name="dtSaveInfo">需要保存的表</param>
        /// <returns>出错行返回 Map("类名称"=>"方法","msg"=>提示信息,"excep"=>"True","column"=>"出问题的列")
        /// 正确返回  Map("msg"=>"true")
        /// </returns>
        public dynamic tbSave(DataTable dtSaveInfo)
        {
            // The table's own TableName becomes the target name, so it may also use the
            // "db..table" form handled by the string overload.
            return tbSave(dtSaveInfo.TableName, dtSaveInfo);
        }

        /// <summary>
        ///  >>批量保存,可以将DataSet中的所有表保存起来,表名与数据中一致
        /// </summary>
        /// <param name="dicSaveInfo">Map结构，对应数据表名</param>
        /// <returns>出错行返回 Map("类名称"=>"方法","msg"=>提示信息,"excep"=>"True","column"=>"出问题的列")
        /// 正确返回  Map("msg"=>"true") 
        /// </returns>
        public dynamic tbSave(IDictionary<string, DataTable> dicSaveInfo)
        {
            // With three arguments this binds to the (idVouch, tblVouch, object) overload, which
            // recognises only a runtime Dictionary<,> by type name and forwards it with empty
            // idVouch and tblVouch.
            return this.tbSave("", "", dicSaveInfo);
        }

        /// <summary>
        /// 将一张表保存到数据库tblName，tblName可以是当前数据下的当前表，也可以是其他数据下的其他表
        /// </summary>
        /// <param name="tblName"></param>
        /// <param name="dtSaveInfo"></param>
        /// <returns>出错行返回 Map("类名称"=>"方法","msg"=>提示信息,"excep"=>"True","column"=>"出问题的列")
        /// 正确返回  Map("msg"=>"true")
        /// </returns>
        public dynamic tbSave(string tblName, DataTable dtSaveInfo)
        {
            // A name like "db..table" selects another connection: the part before ".." is looked
            // up in valueControler.getConnect(), and that entry's "con" value is used as the
            // connection string.
            if (tblName.Contains(".."))
            {
                String[] tblNames = tblName.Split(new String[] { ".." }, StringSplitOptions.RemoveEmptyEntries);
                Map connMap = valueControler.ObjectToMap(valueControler.getConnect().get(tblNames[0]));

                // The bare table name goes in as tblVouch and idVouch is null, which the core
                // overload turns into an empty string.
                return this.tbSave(connMap.get("con").ToString(), null, tblNames[1], new Dictionary<string, DataTable> { { tblNames[1], dtSaveInfo } });
            }
            else
            {                 
                // Binds to the three-argument overload with idVouch null and tblName as tblVouch,
                // so the table is keyed by tblName, or by its own TableName when tblName is empty.
                return this.tbSave(null, tblName, dtSaveInfo);
            }
        }

        /// <summary>
        /// map＝》{idVouch:"主表外键"｜tblVouch":"主表名"，data:一个表}
        /// 或 {idVouch:"主表外键"，"tblVouch":"主表名"，data:DataSet}
        /// </summary>
        /// <param name="map"></param>
        /// <returns></returns>
        public dynamic tbSave(Map map)
        {
            // idVouch and tblVouch are optional, stay null when their keys are absent, and are
            // read only on the default branch.
            string idVouch = null;
            string tblVouch = null;
            dynamic result = null;
            if (map.containKey("idVouch"))
            {
                idVouch = map.get("idVouch").ToString();
            }

            if (map.containKey("tblVouch"))
            {
                tblVouch = map.get("tblVouch").ToString();
            }

            object data = map.get("data");

            // Dispatch uses the runtime type's simple name, so subclasses of these types fall to
            // the default branch; a null data entry throws here.
            switch (data.GetType().Name)
            {
                case "DataTable":
                    {
                        if (map.containKey("tblName"))
                        {
                            result = this.tbSave(map.get("tblName").ToString(), data as DataTable);
                        }
                        else
                        {                             
                            result = this.tbSave(data as DataTable);
                        }
                    }
                    break;
                case "Map":
                case "List`1":
                case "String":
                    {
                        if (!map.containKey("tblName"))
                        {
                            // This break leaves the switch, so the error map is returned and
                            // nothing is saved.
                            result = setLog.writeMapError("表名丢失");

                            break;
                        }
                        // Maps, lists and strings are converted by
                        // valueControler.objectToDataTable and saved under tblName with no
                        // idVouch.
                        result = this.tbSave(null, map.get("tblName").ToString(), valueControler.objectToDataTable(data));
                    }
                    break;
                default:
                    {  
                        // A DataSet becomes a dictionary keyed by each table's TableName; any
                        // other value is cast to IDictionary<string, DataTable>, giving null if it
                        // is not one.
                        result = this.tbSave(null, idVouch, tblVouch, data is DataSet ? ((DataSet)data).Tables.Cast<DataTable>().ToDictionary(t => t.TableName) : data as IDictionary<string, DataTable>);
                    }
                    break;
            }

            return result;
        }


        

        public dynamic tbSave(string idVouch, string tblVouch, object dtSaveInfo)
        {

            // Only a concrete Dictionary<,> matches this type-name test; it goes straight to the
            // core overload with no connection.
            if (dtSaveInfo.GetType().Name == "Dictionary`2") return this.tbSave(null, idVouch, tblVouch, dtSaveInfo as IDictionary<string, DataTable>);

            DataTable dtTbSave = dtSaveInfo as DataTable;
            IDictionary<string, DataTable> dicSaveInfo = new Dictionary<string, DataTable>();
            // A single table is keyed by tblVouch, or by its own TableName when tblVouch is null
            // or empty.
            dicSaveInfo.Add(string.IsNullOrEmpty(tblVouch) ? dtTbSave.TableName : tblVouch, dtTbSave);

            return this.tbSave(null, idVouch, tblVouch, dicSaveInfo);


        }

        /// <summary>
        /// idVouch 保存单据时的外键,如果保存单据明细，需要指定一个删除已有明细的条件（tblName[0]=>数据库连接,tblName[1]=>表名
        /// </summary>
        /// <param name="idVouch"></param>
        /// <param name="dtSaveInfo"></param>
        /// <returns> 出错行返回 Map("类名称"=>"方法","msg"=>提示信息,"excep"=>"True","column"=>"出问题的列")
        /// 正确返回  Map("msg"=>"true") 
        /// </returns>
        public dynamic tbSave(string cn, string idVouch, string tblVouch, IDictionary<string, DataTable> dicSaveInfo)
        {
            // The empty string is what the Contains checks below and SqlHelperVoucher.tbSave
            // receive when no foreign key is given.
            if (idVouch == null) idVouch = "";
            Map mapVouch = new Map();
            // Tables without a "db..table" prefix use this connection, which defaults to
            // SqlHelper.ConPoproty.
            cn = string.IsNullOrEmpty(cn) ? SqlHelper.ConPoproty : cn;

            foreach (string tblName in dicSaveInfo.Keys)
            {
                string realCon = cn;
                string realTblName = tblName;
                if (realTblName.Contains(".."))
                {
                    String[] tblNames = realTblName.Split(new String[] { ".." }, StringSplitOptions.RemoveEmptyEntries);
                    Map connMap = valueControler.ObjectToMap(valueControler.getConnect().get(tblNames[0]));

                    realCon = Convert.ToString(connMap.get("con"));
                    realTblName = tblNames[1];
                }


                DataTable dt = dicSaveInfo[tblName];
                // prePareSql writes TableName into the SQL, so the bare name must be set here; the
                // caller's table is renamed in place.
                dt.TableName = realTblName;
                string strCommand = "update";
                // An empty table aborts the whole call, and because nothing is sent until after
                // the loop, tables checked earlier are not saved either.
                if ((dt == null || dt.Rows.Count == 0)) return setLog.writeMapError(String.Format("{0}表,数据无效", realTblName));
                if (dt.Columns.Contains(idVouch) && dt.Rows.Count == 0) { }
                else
                {

                    //1获取主键及表结构
                    DataTable dtColumns = pubDao.getTableColumns(realCon, realTblName);
                    // Only the first isPrimary row is used, so a composite key is handled as its
                    // first column.
                    DataRow[] dr = dtColumns.Select("isPrimary=1");
                    if (dr.Length == 0) return setLog.writeMapError(String.Format("表{0}不存在主键", dt.TableName));
                    string strPrimaryKey = dr[0]["colName"].ToString();
                    //判断传过来的表是否包含主键，（针对多表同事保存或传过来的表中没有主键的情况）
                    if (!dt.Columns.Contains(idVouch))
                    {
                        // When the table has the idVouch column this block is skipped, strCommand
                        // stays "update", and prePareSql emits an insert anyway. Without the
                        // primary key column the rows can only be inserted.
                        if (!dt.Columns.Contains(strPrimaryKey)) strCommand = "insert";
                        else
                        {
                            // Only the first row's key value is checked in the database, and that
                            // result sets the command for every row, so a batch whose first key
                            // exists is all updated.
                            if (pubDao.bExistData(realCon, realTblName, strPrimaryKey, dt.Rows[0][strPrimaryKey]))
                                strCommand = "update";
                            else strCommand = "insert";
                        }

                    }



                    //验证数据有效性
                    for (int j = 0; j < dt.Columns.Count; j++)
                    {
                        DataColumn c = dt.Columns[j];
                        DataRow[] dtRows = dtColumns.Select(string.Format(" colName='{0}'", c.ColumnName));
                        //判断数据列库中是否存在
                        if (dtRows.Length == 0)
                        {
                            // Columns that the database table lacks are removed from the caller's
                            // table, and j steps back because the next column shifts into index j.
                            dt.Columns.Remove(c);
                            j--;
                        }
                        else
                        {
                            //调用验证，确定数据是否合乎规则
                            object tbCheckResult = pubDao.beforeSaveCheck(strCommand, c, dtRows[0], dt);
                            // beforeSaveCheck returns a Boolean when the column passes; anything
                            // else is treated as the error Map and returned at once, leaving the
                            // batch unsent.
                            if (tbCheckResult.GetType().Name != "Boolean")
                                return (Map)tbCheckResult;
                        }
                    }


                    string sql = this.prePareSql(strCommand, idVouch, strPrimaryKey, dt);

                    Map mapsql = null;
                    // Statements are grouped per connection string, and each inner Map pairs an
                    // SQL text with the table whose rows supply its parameters.
                    if (mapVouch.containKey(realCon)) mapsql = mapVouch.get(realCon) as Map;
                    else
                    {
                        mapsql = new Map();
                        mapVouch.put(realCon, mapsql);
                    }
                    mapsql.put(sql, dt);


                }



            }

            //保存
            dynamic resultTb = SqlHelperVoucher.tbSave(idVouch, tblVouch, mapVouch);
            // result and msg are set on every path that reaches here; whatever
            // SqlHelperVoucher.tbSave returned is passed through under data.
            Map mapResult = new Map();
            mapResult.put("result", "ok");
            mapResult.put("msg", "保存成功");
            mapResult.put("data", resultTb);
            return mapResult;
        }


        public string prePareSql(string cmd, string idVouch, string strPrimary, DataTable dtSaveInfo)
        {
            //1.获取数据提交方针（insert 还是update)
            StringBuilder sb = new StringBuilder();
            //2，根据情况生成sql

            if (cmd == "insert" || dtSaveInfo.Columns.Contains(idVouch))
            {
                //处理一下，生成插入命令所需要的数据，及带有参数的sql
                StringBuilder sbColumns = new StringBuilder();
                foreach (DataColumn c in dtSaveInfo.Columns) sbColumns.AppendFormat("{0},", c.ColumnName);
                string strColumn = sbColumns.ToString().TrimEnd(',');
                // Example: columns id and name on table T give "insert into T (id,name)
                // values(@id,@name)".
                string strParams = String.Format("@{0}", strColumn.Replace(",", ",@"));

                sb.AppendFormat("insert into {0} (", dtSaveInfo.TableName);
                sb.Append(strColumn).Append(") values(").Append(strParams).Append(")");
                return sb.ToString();




            }
            else
            {
                sb.AppendFormat(" update {0} set ", dtSaveInfo.TableName);
                for (int i = 0; i < dtSaveInfo.Columns.Count; i++)
                {
                    DataColumn c = dtSaveInfo.Columns[i];
                    sb.AppendFormat(" {0}=@{0},", c.ColumnName);
                }
                // Example: columns id and name with key id give " update T set  id=@id,
                // name=@name"; the Replace cuts "id=@id," and the return adds " where id=@id". If
                // the key is the last column its comma is already trimmed, so it stays in the SET
                // list, assigned its own parameter.
                string sql = sb.ToString().TrimEnd(',').Replace(String.Format("{0}=@{0},", strPrimary), "");

                return String.Format("{0} where {1}=@{1}", sql, strPrimary);
            }



        }

        /// <summary>
        /// 先删除，再插入，slectColumn 需要有库名或表名
        /// </summary>
        /// <returns></returns>
        public dynamic deleteInsert(string con, Map key, DataTable dtSaveInfo)
        {
            // An empty con falls back to SqlHelper.ConPoproty, as in the core tbSave.
            con = string.IsNullOrEmpty(con) ? SqlHelper.ConPoproty : con;
            // The schema lookup uses TableName as given, with no "db..table" handling, so the name
            // must already be valid on con.
            DataTable dtColumns = pubDao.getTableColumns(con, dtSaveInfo.TableName);
            //验证数据有效性
            for (int i = 0; i < dtSaveInfo.Columns.Count; i++)
            {
                DataColumn c = dtSaveInfo.Columns[i];
                DataRow[] dtRows = dtColumns.Select(string.Format(" colName='{0}'", c.ColumnName));
                //判断数据列库中是否存在
                if (dtRows.Length == 0)
                {
                    // Unknown columns are removed in place and i steps back, as in the core
                    // tbSave.
                    dtSaveInfo.Columns.Remove(c);
                    i--;
                }
                else
                {
                    //调用验证，确定数据是否合乎规则
                    object tbCheckResult = pubDao.beforeSaveCheck("insert", c, dtRows[0], dtSaveInfo);
                    // Every column is checked as an insert, whatever rows already exist.
                    if (tbCheckResult.GetType().Name != "Boolean")
                        return (Map)tbCheckResult;
                }
            }


            //1.生产插入sql
            string strSqlInsert = this.prePareSql("insert", "", "", dtSaveInfo);
            Map mapCon = new Map();
            Map mapSql = new Map();
            //2.生成删除sql
            IEnumerator<string> mapIt = key.getKeys();
            StringBuilder sbdelete = new StringBuilder(String.Format("delete from {0} where ", dtSaveInfo.TableName));

            Map mapColValues = new Map();
            //获取参数
            while (mapIt.MoveNext())
            {
                string strColumn = mapIt.Current;
                sbdelete.AppendFormat("{0}=@{0},", strColumn);
                // Values come from the first row of dtSaveInfo, so an empty table or a key column
                // removed above throws here.
                mapColValues.put(strColumn, dtSaveInfo.Rows[0][strColumn]);

            }
            // Example: key columns idVouch and line give "delete from T where idVouch=@idVouch and
            // line=@line", with the collected values converted into its parameter table.
            mapSql.put(sbdelete.ToString().TrimEnd(',').Replace(",", " and "), valueControler.objectToDataTable(mapColValues));
            // The delete entry is added before the insert entry, both under the one connection.
            mapSql.put(strSqlInsert, dtSaveInfo);
            mapCon.put(con, mapSql);
            // No foreign key or header table name is passed, unlike the core tbSave.
            dynamic resultTb = SqlHelperVoucher.tbSave("", "", mapCon);
            Map mapResult = new Map();
            mapResult.put("result", "ok");
            mapResult.put("msg", "保存成功");
            mapResult.put("data", resultTb);
            return mapResult;
        }
    }


}
