using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// The trace files: one a process, named &lt;program&gt;_&lt;pid&gt;.trc, in
    /// &lt;LocalApplicationData&gt;/NWBC/Traces.
    /// </summary>
    public static class LogInfrastructure
    {
        private static readonly object FileLock = new object();
        private static readonly string TraceFileName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName)
                                                       + "_" + Process.GetCurrentProcess().Id + ".trc";
        private static bool _stopped;

        /// <summary>
        /// Off writes nothing, Error only errors, Warning also warnings, Verbose every line.
        /// </summary>
        public static TraceLevel TraceLevel { get; set; } = TraceLevel.Off;

        public static string TraceFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NWBC", "Traces");

        internal static void Write(TraceLevel level, string text)
        {
            if (_stopped || level == TraceLevel.Off || level > TraceLevel)
            {
                return;
            }
            lock (FileLock)
            {
                try
                {
                    Directory.CreateDirectory(TraceFolder);
                    File.AppendAllText(Path.Combine(TraceFolder, TraceFileName),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-7} [{Thread.CurrentThread.ManagedThreadId}] {text}{Environment.NewLine}");
                }
                catch (IOException)
                {
                    // A trace line that can't be written is lost; the caller goes on.
                }
            }
        }

        internal static void Start()
        {
            _stopped = false;
            Write(TraceLevel, $"Logging started with trace level {TraceLevel}");
        }

        /// <summary>
        /// Deletes the trace files of all processes but those still in use. With includeOwn this
        /// process's file goes too and this process writes no more lines until StartLogging.
        /// </summary>
        public static void DeleteTraces(bool includeOwn)
        {
            lock (FileLock)
            {
                _stopped |= includeOwn;
                if (!Directory.Exists(TraceFolder))
                {
                    return;
                }
                foreach (var file in Directory.GetFiles(TraceFolder, "*.trc"))
                {
                    if (includeOwn || Path.GetFileName(file) != TraceFileName)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (IOException)
                        {
                            // Still written by a running process.
                        }
                    }
                }
            }
        }
    }
}
