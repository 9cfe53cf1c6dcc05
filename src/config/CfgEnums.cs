namespace com.sap.nw.nwbc.config
{
    /// <summary>
    /// The ids of the client's configuration properties.
    /// </summary>
    public enum CfgEnums
    {
        LastSelectedTraceLevel,
        LastUsedDatabaseFileLocation
    }
}
