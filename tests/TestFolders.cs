using System;
using System.IO;
using Xunit;

// The tests share the process's user folders and the trace level, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.sap.nw.nwbc.processagent.tests
{
    /// <summary>
    /// Points the user folders (Mono takes them from XDG_DATA_HOME and XDG_CONFIG_HOME) of this
    /// process, and of the agents it starts, at a temporary folder.
    /// </summary>
    internal static class TestFolders
    {
        public static readonly string Root = Create();

        public static string Nwbc(string folder) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NWBC", folder);

        public static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NWBC", "settings.txt");

        private static string Create()
        {
            var root = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            return root;
        }
    }
}
