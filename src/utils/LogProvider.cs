using System;
using Log = com.sap.nw.nwbc.util.trace.Log;
using TraceLevel = System.Diagnostics.TraceLevel;

namespace com.sap.nw.nwbc.processagent.utils
{
    /// <summary>
    /// Lazy singleton. Two threads hitting the first access at the same time can each create an
    /// instance, and a NotifyLogChanged subscription on the discarded one would be lost.
    /// </summary>
    public class LogProvider
    {
        private static volatile LogProvider _instance;

        public Action<string> NotifyLogChanged;

        public static LogProvider Instance => _instance ?? (_instance = new LogProvider());

        private LogProvider() { }

        public static void WriteTrace(string text, TraceLevel level = TraceLevel.Verbose)
        {
            Instance.WriteToLog(text, level);
        }

        /// <summary>
        /// Writes Verbose, Warning and Error to the trace log. Info and Off are not written there
        /// but are still passed to NotifyLogChanged.
        /// </summary>
        public void WriteToLog(string text, TraceLevel level = TraceLevel.Verbose)
        {
            if (level == TraceLevel.Verbose)
            {
                Log.Verbose(text);
            }
            if (level == TraceLevel.Warning)
            {
                Log.Warn(text);
            }
            if (level == TraceLevel.Error)
            {
                Log.Error(text);
            }
            if (NotifyLogChanged != null)
            {
                NotifyLogChanged(text);
            }
        }
    }
}
