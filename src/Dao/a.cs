namespace pub.Dao
{
    /// <summary>
    /// MapDao 更新行的主键标记：主键列名与其值（getSqlInfo 通过 ObjectToMap 读回 primary 与 obj）
    /// </summary>
    public class a<T1, T2>
    {
        public T1 primary { get; set; }
        public T2 obj { get; set; }

        public a(T1 primary, T2 obj)
        {
            this.primary = primary;
            this.obj = obj;
        }
    }
}
