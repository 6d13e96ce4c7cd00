namespace pub
{
    /// <summary>
    ///  执行完毕的参数 委托
    /// </summary>
    /// <param name="obj"></param>
    public delegate void execBackgroundCompelement(object obj);

}
