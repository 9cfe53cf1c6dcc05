namespace com.sap.nw.nwbc.util.trace.ambit
{
    /// <summary>
    /// The ambits (areas) that Log&lt;TAmbit&gt; names in its lines.
    /// </summary>
    public static class Ambits
    {
        public class ProcessAgent
        {
        }
    }
}
