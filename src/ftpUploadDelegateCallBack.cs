namespace pub
{
    /// <summary>
    ///  FTP上传完回调委托
    /// </summary>
    /// <param name="map"></param>
    public delegate void ftpUploadDelegateCallBack(Map map);

}
