namespace pub
{
    /// <summary>
    ///  执行所需要的 参数委托
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public delegate object execBackgroundWorkerDelegate(object obj);

}
