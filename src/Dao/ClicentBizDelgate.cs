using System.Collections.Generic;
using System.Data;

namespace pub.Dao
{
    /// <summary>
    /// 客户端调用sava 时需要捷换执行的业务逻辑，委托
    /// </summary>
    /// <param name="dicSaveInfo"></param>
    /// <param name="dicCondition"></param>
    public delegate object ClicentBizDelgate(IDictionary<string, DataTable> dicSaveInfo, IDictionary<string, DataTable> dicCondition);

}
