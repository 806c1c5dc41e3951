namespace AldaVio.ODA
{
    /// <summary>
    /// 事件
    /// </summary>
    public delegate void WCODAMessageDelegate(object sender, WCODAMessageArgs e);
}
