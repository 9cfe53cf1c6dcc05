using System;
using System.Diagnostics;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Writes trace lines into this process's trace file, as far as LogInfrastructure.TraceLevel
    /// lets their level through.
    /// </summary>
    public static class Log
    {
        public static void Verbose(string text)
        {
            LogInfrastructure.Write(TraceLevel.Verbose, text);
        }

        public static void Warn(string text)
        {
            LogInfrastructure.Write(TraceLevel.Warning, text);
        }

        public static void Error(string text)
        {
            LogInfrastructure.Write(TraceLevel.Error, text);
        }

        public static void LogException(Exception ex, string context)
        {
            Error(context + " => " + ex);
        }

        /// <summary>
        /// Writes into the trace file again after DeleteTraces(true) stopped it, and marks the
        /// start with the current trace level.
        /// </summary>
        public static void StartLogging()
        {
            LogInfrastructure.Start();
        }
    }

    /// <summary>
    /// Log for one ambit (area) of the program; its lines carry the ambit's name.
    /// </summary>
    public static class Log<TAmbit>
    {
        public static void Verbose(string text)
        {
            Log.Verbose("[" + typeof(TAmbit).Name + "] " + text);
        }
    }
}
