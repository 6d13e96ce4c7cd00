namespace pub
{
    /// <summary>
    ///  自定义委托 运行客户端调用
    /// </summary>
    public delegate void CusDeleget();

}
