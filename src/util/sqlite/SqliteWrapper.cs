using com.sap.nw.nwbc.util.trace;
using System.IO;

namespace com.sap.nw.nwbc.util.sqlite
{
    /// <summary>
    /// The clients' database files: each client process has its own, NWBC_&lt;pid&gt;.db, in the
    /// folder that the setting LastUsedDatabaseFileLocation names.
    /// </summary>
    public static class SqliteWrapper
    {
        /// <summary>
        /// Deletes the database file of the exited process. An empty location or a missing file is
        /// no error.
        /// </summary>
        public static void ProcessExited(int procId, string location)
        {
            if (string.IsNullOrEmpty(location))
            {
                return;
            }
            var file = Path.Combine(location, "NWBC_" + procId + ".db");
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                    Log.Verbose("Database file of exited process deleted: " + file);
                }
            }
            catch (IOException ex)
            {
                Log.Warn($"Could not delete {file}: {ex.Message}");
            }
        }
    }
}
