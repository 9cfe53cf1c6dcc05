/*
 * Routes trace text to the shared Log according to its level, then passes the same text to any
 * NotifyLogChanged subscriber, all through one static instance.
 */
using System;
using Log = com.sap.nw.nwbc.util.trace.Log;
using TraceLevel = System.Diagnostics.TraceLevel;

namespace com.sap.nw.nwbc.processagent.utils
{
    /// <summary>
    /// Singleton, created with the class, so every thread gets the same instance and no
    /// NotifyLogChanged subscription is lost.
    /// </summary>
    public class LogProvider
    {
        private static readonly LogProvider _instance = new LogProvider();

        public Action<string> NotifyLogChanged;

        public static LogProvider Instance => _instance;

        private LogProvider() { }

        public static void WriteTrace(string text, TraceLevel level = TraceLevel.Verbose)
        {
            Instance.WriteToLog(text, level);
        }

        public void WriteToLog(string text, TraceLevel level = TraceLevel.Verbose)
        {
            // Only Verbose, Warning and Error are written to Log. Text with Info or Off is not
            // written there, but it still goes to NotifyLogChanged below.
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
            // Subscribers receive every text whatever its level, after the Log call.
            if (NotifyLogChanged != null)
            {
                NotifyLogChanged(text);
            }
        }
    }
}
