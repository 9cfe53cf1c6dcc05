namespace com.sap.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// What an external startup command is.
    /// </summary>
    public enum StartupType
    {
        Url
    }

    /// <summary>
    /// What a client's connection is made to: a system, by its id, or a URL.
    /// </summary>
    public enum ConnectionType
    {
        System,
        Url
    }
}
