using System;

namespace pub.Dao
{
    /// <summary>
    /// 回调委托
    /// </summary>
    /// <param name="obj"></param>
    public delegate void callBackDelgate(Object obj);

}
