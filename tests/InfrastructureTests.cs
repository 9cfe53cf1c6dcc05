/*
 * Tests the libraries the agent uses, run inside this test process. Covered are trace-level
 * filtering and trace deletion, fallbacks when reading settings, cache folder cleanup, deleting
 * one process's database, and UiTaskRunner's delayed post. Trace checks read this process's own
 * trace file, found by its pid suffix in the NWBC Traces folder under the temporary user folders.
 * The trace level and the settings file are static and shared, so the tests that change them reset
 * them at the end.
 */
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.trace;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace com.sap.nw.nwbc.processagent.tests
{
    public class InfrastructureTests
    {
        private readonly string _traces = TestFolders.Nwbc("Traces");

        private string TraceText()
        {
            // If the folder or file is missing, the result is an empty string.
            var file = Directory.Exists(_traces) ? Directory.GetFiles(_traces, "*_" + Process.GetCurrentProcess().Id + ".trc").SingleOrDefault() : null;
            return file == null ? "" : File.ReadAllText(file);
        }

        [Fact]
        public void TraceLevelLetsThroughItsLevelAndMoreSevereOnly()
        {
            // Off blocks even errors. Warning blocks Verbose but lets Warn and Error through.
            LogInfrastructure.TraceLevel = TraceLevel.Off;
            Log.Error("off-error");
            LogInfrastructure.TraceLevel = TraceLevel.Warning;
            Log.Verbose("warning-verbose");
            Log.Warn("warning-warn");
            Log.Error("warning-error");

            var text = TraceText();
            Assert.DoesNotContain("off-error", text);
            Assert.DoesNotContain("warning-verbose", text);
            Assert.Contains("warning-warn", text);
            Assert.Contains("warning-error", text);
        }

        [Fact]
        public void DeleteTracesKeepsOwnFileUnlessAskedAndThenStopsUntilStartLogging()
        {
            LogInfrastructure.TraceLevel = TraceLevel.Verbose;
            Directory.CreateDirectory(_traces);
            // This stands for the trace of another process, pid 1.
            var other = Path.Combine(_traces, "NWBC_1.trc");
            File.WriteAllText(other, "x");
            Log.Verbose("own line");

            // Passing false removes other processes' traces but keeps this process's file and its
            // content.
            LogInfrastructure.DeleteTraces(false);
            Assert.False(File.Exists(other));
            Assert.Contains("own line", TraceText());

            // Passing true deletes this process's file too, and logging stays off, so the later
            // line recreates no file.
            LogInfrastructure.DeleteTraces(true);
            Log.Verbose("after delete");
            Assert.Equal("", TraceText());

            // StartLogging resumes writing, which creates the file again.
            Log.StartLogging();
            Log.Verbose("after start");
            Assert.Contains("after start", TraceText());
            // The shared level is left at Off for the tests that follow.
            LogInfrastructure.TraceLevel = TraceLevel.Off;
        }

        [Fact]
        public void SettingsFallBackWhenFileKeyOrMemberIsMissing()
        {
            File.Delete(TestFolders.SettingsFile);
            // Without a settings file, a key reads as null.
            Assert.Null(Settings.INSTANCE.Fetch("LastUsedDatabaseFileLocation"));

            // Spaces around the equals sign are allowed. A key the file lacks reads as null, or as
            // the given default for FetchEnum.
            File.WriteAllLines(TestFolders.SettingsFile, new[] { "LastSelectedTraceLevel = Warning", "Other=Verbose" });
            Assert.Null(Settings.INSTANCE.Fetch("LastUsedDatabaseFileLocation"));
            Assert.Equal(TraceLevel.Warning, Settings.INSTANCE.FetchEnum("LastSelectedTraceLevel", TraceLevel.Off));
            Assert.Equal(TraceLevel.Off, Settings.INSTANCE.FetchEnum("LastUsedDatabaseFileLocation", TraceLevel.Off));

            // A name that is not a TraceLevel member, and the number 9, which no member has, both
            // fall back to the default.
            File.WriteAllText(TestFolders.SettingsFile, "LastSelectedTraceLevel=Loud");
            Assert.Equal(TraceLevel.Off, Settings.INSTANCE.FetchEnum("LastSelectedTraceLevel", TraceLevel.Off));
            File.WriteAllText(TestFolders.SettingsFile, "LastSelectedTraceLevel=9");
            Assert.Equal(TraceLevel.Off, Settings.INSTANCE.FetchEnum("LastSelectedTraceLevel", TraceLevel.Off));
            // The settings file is removed so it does not affect later tests.
            File.Delete(TestFolders.SettingsFile);
        }

        [Fact]
        public void CacheCleanUpEmptiesOnlyItsOwnFolder()
        {
            var local = TestFolders.Nwbc("Cache");
            var edge = TestFolders.Nwbc("EdgeCache");
            Directory.CreateDirectory(Path.Combine(local, "sub"));
            File.WriteAllText(Path.Combine(local, "sub", "page"), "x");
            File.WriteAllText(Path.Combine(local, "entry"), "x");
            Directory.CreateDirectory(edge);
            File.WriteAllText(Path.Combine(edge, "cookies"), "x");

            // The local cleanup removes files and subfolders but keeps the Cache folder itself,
            // and it leaves the edge cache alone.
            CacheManagerFactory.CleanUpLocalCache();
            Assert.True(Directory.Exists(local));
            Assert.Empty(Directory.GetFileSystemEntries(local));
            Assert.True(File.Exists(Path.Combine(edge, "cookies")));

            CacheManagerFactory.CleanUpEdgeCache();
            Assert.Empty(Directory.GetFileSystemEntries(edge));
        }

        [Fact]
        public void ProcessExitedDeletesOnlyThatProcessDatabase()
        {
            var location = Path.Combine(TestFolders.Root, "db");
            Directory.CreateDirectory(location);
            File.WriteAllText(Path.Combine(location, "NWBC_41.db"), "x");
            File.WriteAllText(Path.Combine(location, "NWBC_42.db"), "x");

            // Repeating the call, passing a null location, or naming a folder that does not exist
            // must not throw. Only the file for pid 41 goes.
            SqliteWrapper.ProcessExited(41, location);
            SqliteWrapper.ProcessExited(41, location);
            SqliteWrapper.ProcessExited(41, null);
            SqliteWrapper.ProcessExited(41, Path.Combine(location, "missing"));

            Assert.False(File.Exists(Path.Combine(location, "NWBC_41.db")));
            Assert.True(File.Exists(Path.Combine(location, "NWBC_42.db")));
        }

        [Fact]
        public void BeginRunReturnsAtOnceAndRunsTheTaskAfterTheDelayOnTheGivenContext()
        {
            var ran = new ManualResetEventSlim();
            var context = new CountingContext();
            var watch = Stopwatch.StartNew();
            // BeginRun returns before the task has run. The task runs only after the 500 ms delay,
            // through exactly one Post to the given context.
            new UiTaskRunner(context).BeginRun((state, data) => ran.Set(), 500, "test task");

            Assert.False(ran.IsSet);
            Assert.True(ran.Wait(5000));
            // The lower bound of 450 ms leaves room for the timer firing a little early.
            Assert.InRange(watch.ElapsedMilliseconds, 450, 5000);
            Assert.Equal(1, context.Posts);
        }

        /// <summary>
        /// Counts Posts and then hands each one on to the base context, which queues it on the
        /// thread pool.
        /// </summary>
        private class CountingContext : SynchronizationContext
        {
            public int Posts;

            public override void Post(SendOrPostCallback d, object state)
            {
                Interlocked.Increment(ref Posts);
                base.Post(d, state);
            }
        }
    }
}
