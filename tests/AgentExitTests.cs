/*
 * Checks what the agent does when its clients end, using a real agent process and registered test
 * clients whose NWBC processes the test kills. The first test checks three things: the exited
 * client's database goes at once, the cleanup asked for through ClearFilesOnExit waits for the
 * shutdown delay, and the agent then ends. The second checks that a client registering inside that
 * delay keeps the agent running. The agent reacts on its own schedule, so the results are polled
 * with AgentProcess.Eventually or waited for with timeouts.
 */
using com.sap.nw.nwbc.remoting.implementation;
using System.IO;
using Xunit;

namespace com.sap.nw.nwbc.processagent.tests
{
    public class AgentExitTests
    {
        [Fact]
        public void LastClientExitDeletesItsDatabaseAndAfterTheDelayClearsWhatWasAskedAndEndsTheAgent()
        {
            using (var agent = new AgentProcess())
            using (var client = new TestClient())
            {
                var cache = TestFolders.Nwbc("Cache");
                var edgeCache = TestFolders.Nwbc("EdgeCache");
                Directory.CreateDirectory(cache);
                Directory.CreateDirectory(edgeCache);
                File.WriteAllText(Path.Combine(cache, "page"), "x");
                File.WriteAllText(Path.Combine(edgeCache, "cookie"), "x");
                // The database is named after the client's pid. The one for pid 1 belongs to
                // another process and must survive the client's exit.
                var database = Path.Combine(agent.DatabaseFolder, $"NWBC_{client.Pid}.db");
                var otherDatabase = Path.Combine(agent.DatabaseFolder, "NWBC_1.db");
                File.WriteAllText(database, "x");
                File.WriteAllText(otherDatabase, "x");
                // Trace files and the local cache are asked for, and the local cache twice, so a
                // duplicate request must not stop the cleanup. The edge cache is never asked for,
                // so its cookie must stay.
                client.Agent.ClearFilesOnExit(client.Pid, DataSource.TraceFile);
                client.Agent.ClearFilesOnExit(client.Pid, DataSource.LocalCache);
                client.Agent.ClearFilesOnExit(client.Pid, DataSource.LocalCache);

                client.Exit();
                // The database of the exited process is removed without waiting for the agent to
                // close, within 3 s.
                Assert.True(AgentProcess.Eventually(() => !File.Exists(database), 3000));
                Assert.True(File.Exists(otherDatabase));
                Assert.Contains($"The callback object associated to the process with ID {client.Pid} is finally removed", agent.Trace);
                // Three seconds after the exit the agent still runs, and the cache is still full.
                // This shows the requested cleanup is held back until the delayed shutdown.
                Assert.False(agent.Process.WaitForExit(3000));
                Assert.True(File.Exists(Path.Combine(cache, "page")));

                // Once the agent has exited, the local cache folder stays but is empty, the edge
                // cache is untouched, and the agent's own trace file is gone.
                Assert.True(agent.Process.WaitForExit(10000));
                Assert.Empty(Directory.GetFileSystemEntries(cache));
                Assert.True(File.Exists(Path.Combine(edgeCache, "cookie")));
                Assert.False(File.Exists(agent.TraceFile));
            }
        }

        [Fact]
        public void ClientRegisteringWithinTheDelayKeepsTheAgentRunning()
        {
            using (var agent = new AgentProcess())
            using (var first = new TestClient())
            {
                first.Exit();
                // The countdown line confirms the last client's exit started the delayed shutdown
                // before the next client arrives.
                Assert.True(AgentProcess.Eventually(() => agent.Trace.Contains("Process Agent will be closed in 5 sec.")));
                // The TestClient constructor registers and waits for the agent's RegisterProcess
                // callback, so the registration falls inside the delay.
                using (new TestClient())
                {
                    Assert.True(AgentProcess.Eventually(() => agent.Trace.Contains("Skip closing process agent, because a new process was added in the meantime")));
                    Assert.False(agent.Process.HasExited);
                }
            }
        }
    }
}
