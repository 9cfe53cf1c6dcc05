namespace com.sap.nw.nwbc.remoting.implementation
{
    /// <summary>
    /// A kind of data that the clients keep on disk.
    /// </summary>
    public enum DataSource
    {
        None = 0,
        TraceFile,
        LocalCache,
        EdgeCache
    }
}
