using System.Collections.Generic;
using System.Data;

namespace pub.Dao
{
    /// <summary>
    /// 保存前拼装SQLDataTable调用委托
    /// </summary>
    /// <param name="dicSqlTextAndValue"></param>
    /// <returns></returns>
    public delegate object beforeSaveDelgate(IDictionary<string, DataTable[]> dicSqlTextAndValue);
}
