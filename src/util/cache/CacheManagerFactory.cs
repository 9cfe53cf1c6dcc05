using com.sap.nw.nwbc.util.trace;
using System;
using System.IO;

namespace com.sap.nw.nwbc.util.cache
{
    /// <summary>
    /// The client's cache folders: the local cache in &lt;LocalApplicationData&gt;/NWBC/Cache and
    /// the Edge (browser control) cache in &lt;LocalApplicationData&gt;/NWBC/EdgeCache.
    /// </summary>
    public static class CacheManagerFactory
    {
        public static void CleanUpLocalCache()
        {
            Empty("Cache");
        }

        public static void CleanUpEdgeCache()
        {
            Empty("EdgeCache");
        }

        /// <summary>
        /// Deletes what the folder holds and keeps the folder; an entry still in use stays.
        /// </summary>
        private static void Empty(string name)
        {
            var folder = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NWBC", name));
            if (!folder.Exists)
            {
                return;
            }
            foreach (var entry in folder.GetFileSystemInfos())
            {
                try
                {
                    (entry as DirectoryInfo)?.Delete(true);
                    (entry as FileInfo)?.Delete();
                }
                catch (IOException ex)
                {
                    Log.Warn($"Could not delete {entry.FullName}: {ex.Message}");
                }
            }
            Log.Verbose("Cache folder emptied: " + folder.FullName);
        }
    }
}
