using System.Collections.Generic;
using System.Data;

namespace pub.Dao
{
    /// <summary>
    /// 需要捷换执行的业务逻辑 客户端保存执行委托
    /// </summary>
    /// <param name="dicSaveInfo"></param>
    public delegate void ClicentSaveDelgate(IDictionary<string, DataTable> dicSaveInfo, IDictionary<string, DataTable> dicCondition);


}
