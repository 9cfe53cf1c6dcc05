/*
 * Exercises the agent's service contract over loopback channels against one agent process shared
 * by all the tests. The SharedAgent fixture keeps a registered keeper client alive, so the agent
 * never starts its exit delay between tests. Each test makes its own TestClient instances,
 * registered or not, and checks either the agent's trace file or the callbacks each client
 * recorded. Settle is called before asserting that a callback is absent, because callbacks to one
 * client arrive in order. Because the trace is shared, assertions look for text carrying the
 * test's own pids, or they count matching lines before and after a call.
 */
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.processagent.utils;
using com.sap.nw.nwbc.remoting.implementation;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace com.sap.nw.nwbc.processagent.tests
{
    /// <summary>
    /// One agent for all these tests, kept alive by a client that stays registered.
    /// </summary>
    public sealed class SharedAgent : IDisposable
    {
        /// <summary>
        /// Field initializers run in order: the agent is started first, and then the keeper
        /// registers with it.
        /// </summary>
        public readonly AgentProcess Agent = new AgentProcess();
        private readonly TestClient _keeper = new TestClient();

        public void Dispose()
        {
            // The keeper's channel is aborted and its process killed before the agent itself is
            // killed.
            _keeper.Dispose();
            Agent.Dispose();
        }
    }

    public class AgentServiceTests : IClassFixture<SharedAgent>
    {
        private readonly AgentProcess _agent;

        public AgentServiceTests(SharedAgent shared)
        {
            _agent = shared.Agent;
        }

        /// <summary>
        /// The agent writes its trace on its own thread of work, so a line may lag the call. This
        /// polls the trace file for up to 5 s.
        /// </summary>
        private bool Traced(string line) => AgentProcess.Eventually(() => _agent.Trace.Contains(line), 5000);

        [Fact]
        public void AgentOpensItsServiceOnThePipeAddressOfItsPidAndTracesAtTheLevelOfItsSettings()
        {
            // The pipe address is the shared base address followed by the agent's pid.
            Assert.Contains("[HOST] Add new service endpoint on base address: " + ServiceUtil.ServiceBaseAddress + _agent.Process.Id, _agent.Trace);
            Assert.Contains("[HOST] Communication channel to service endpoint successfully opened ...", _agent.Trace);
        }

        [Fact]
        public void RegisterProcessAdmitsAnNwbcProcessAndRefusesForeignUnknownNegativeAndDuplicatePids()
        {
            using (var client = new TestClient())
            {
                // No polling is needed here, because the constructor already waited for the
                // RegisterProcess callback.
                Assert.Contains("New NWBC process with PID " + client.Pid + " registered successfully", _agent.Trace);
                var foreign = Process.GetCurrentProcess().Id;
                // The four refused pids are this test process (running, but not an NWBC process),
                // int.MaxValue (no such process), a negative pid, and the client's own pid
                // registered a second time.
                foreach (var pid in new[] { foreign, int.MaxValue, -5, client.Pid })
                {
                    client.Agent.RegisterProcess(pid);
                    Assert.True(Traced("Failed to register NWBC process with PID " + pid), "accepted " + pid);
                }
                // The foreign pid is looked up and traced with its name before it is refused.
                Assert.Contains("New process with ID = " + foreign + " and name = ", _agent.Trace);
                client.Settle();
                // Refused registrations send no RegisterProcess callback, so only the first one
                // shows up.
                Assert.Single(client.Callbacks, c => c.EndsWith(" RegisterProcess"));
            }
        }

        [Fact]
        public void SetTraceLevelChangesWhatTheAgentWritesFromThenOn()
        {
            using (var client = new TestClient())
            {
                // While the level is Warning, the success line for registering window 31 is not
                // written. After the switch back to Verbose, only lines logged from then on
                // appear.
                client.Agent.SetTraceLevel(client.Pid, TraceLevel.Warning);
                client.Agent.RegisterShellWnd(client.Pid, new IntPtr(31));
                client.Agent.SetTraceLevel(client.Pid, TraceLevel.Verbose);
                Assert.True(client.Got("CommandReceived " + client.Pid + " SetTraceLevel"));
                Assert.True(Traced("TraceLevel changed to: Verbose"));
                Assert.Contains("Logging started with trace level Verbose", _agent.Trace);
                Assert.DoesNotContain("handle 31 registered", _agent.Trace);
            }
        }

        [Fact]
        public void ShellWindowsAreKeptForRegisteredProcessesOnly()
        {
            using (var client = new TestClient())
            using (var stranger = new TestClient(register: false))
            {
                // Windows 11 and 12 are added and 12 is removed, which leaves a count of 1.
                client.Agent.RegisterShellWnd(client.Pid, new IntPtr(11));
                client.Agent.RegisterShellWnd(client.Pid, new IntPtr(12));
                client.Agent.UnregisterShellWnd(client.Pid, new IntPtr(12));
                // The stranger never registered, so its window calls leave no trace at all.
                stranger.Agent.RegisterShellWnd(stranger.Pid, new IntPtr(13));
                stranger.Agent.UnregisterShellWnd(stranger.Pid, new IntPtr(13));

                Assert.Contains("New ShellWnd with handle 12 registered successfully for process with PID " + client.Pid, _agent.Trace);
                Assert.Contains("ShellWnd with handle 12 removed successfully for process with PID " + client.Pid, _agent.Trace);
                Assert.Contains("removed from existing process Id " + client.Pid + ". Current window count = 1", _agent.Trace);
                Assert.DoesNotContain("handle 13", _agent.Trace);
                stranger.Settle();
                // The only callback the stranger gets is the one its own Settle call caused.
                Assert.All(stranger.Callbacks, c => Assert.EndsWith(" UrlHandlerConnected", c));
            }
        }

        [Fact]
        public void ActivatingAnotherProcessRefreshesItsJumpListOnce()
        {
            using (var first = new TestClient())
            using (var newest = new TestClient())
            {
                // The newest client is activated first. Then the first client is activated twice
                // with the same window: only the first activation of it sends a jump-list refresh,
                // and the newest client gets none.
                newest.Agent.ShellWndActivated(newest.Pid, new IntPtr(1));
                first.Agent.ShellWndActivated(first.Pid, new IntPtr(2));
                first.Agent.ShellWndActivated(first.Pid, new IntPtr(2));
                first.Settle();
                newest.Settle();

                Assert.Single(first.Callbacks, "RefreshJumpList " + first.Pid);
                Assert.DoesNotContain("RefreshJumpList " + newest.Pid, newest.Callbacks);
            }
        }

        [Fact]
        public void UpdateConnectionTracesConnectChangedFieldsAndLogoffAndRefusesAnUnknownPid()
        {
            using (var client = new TestClient())
            using (var stranger = new TestClient(register: false))
            {
                var connection = new ConnectionData { ServiceId = "svc", SystemId = "S1", ConnectionName = "n1", Type = ConnectionType.System, User = "u" };
                client.Agent.UpdateConnection(client.Pid, connection);
                Assert.Contains($"NWBC with process ID {client.Pid} successfully connected to system S1.", _agent.Trace);

                connection.SystemId = "S2";
                connection.ConnectionName = "n2";
                connection.Type = ConnectionType.Url;
                client.Agent.UpdateConnection(client.Pid, connection);
                Assert.Contains("ConnectionName changed: Old(n1) ====> New(n2)", _agent.Trace);
                Assert.Contains("ConnectionType changed: Old(System) ====> New(Url)", _agent.Trace);
                // The user is the same in both updates, so no change is traced for it.
                Assert.DoesNotContain("User changed", _agent.Trace);

                // A null connection counts as logging off, and the trace names the last system and
                // connection.
                client.Agent.UpdateConnection(client.Pid, null);
                Assert.Contains($"NWBC with process ID {client.Pid} logged off from system S2 and disconnected from connection n2.", _agent.Trace);

                // The shared trace may already hold this line from earlier tests, so the test
                // counts lines and expects exactly one more.
                var before = _agent.Trace.Split('\n').Count(l => l.Contains("Connection not found"));
                stranger.Agent.UpdateConnection(stranger.Pid, connection);
                Assert.Equal(before + 1, _agent.Trace.Split('\n').Count(l => l.Contains("Connection not found")));
            }
        }

        [Fact]
        public void SyncDataGoesToTheOthersToTheSenderOnlyWhenAskedAndNowhereForNoDataSource()
        {
            using (var sender = new TestClient())
            using (var other = new TestClient())
            {
                // The last argument decides whether the sender gets its own data back. Item a has
                // it false, so only the other client gets a. Item b has it true, so both get b.
                // Item c has DataSource.None and goes to no one. Each callback carries the
                // receiving client's pid, not the sender's.
                sender.Agent.SyncDataNeeded(sender.Pid, "a", DataSource.LocalCache, false);
                sender.Agent.SyncDataNeeded(sender.Pid, "b", DataSource.EdgeCache, true);
                sender.Agent.SyncDataNeeded(sender.Pid, "c", DataSource.None, true);
                sender.Settle();
                other.Settle();

                Assert.Equal(new[] { $"SyncData {sender.Pid} b EdgeCache" }, sender.Callbacks.Where(c => c.StartsWith("SyncData")));
                Assert.Equal(new[] { $"SyncData {other.Pid} a LocalCache", $"SyncData {other.Pid} b EdgeCache" }, other.Callbacks.Where(c => c.StartsWith("SyncData")));
            }
        }

        [Fact]
        public void ConfigChangeIsRelayedToTheOthersButNotBackToTheSender()
        {
            using (var sender = new TestClient())
            using (var other = new TestClient())
            {
                // The relayed callback carries the sender's pid and the original property id and
                // value.
                sender.Agent.ConfigPropertyChanged(sender.Pid, 1, "/data");
                Assert.True(other.Got($"ConfigPropertyChanged {sender.Pid} 1 /data"));
                sender.Settle();
                Assert.DoesNotContain(sender.Callbacks, c => c.StartsWith("ConfigPropertyChanged"));
            }
        }

        [Fact]
        public void UrlHandlerIsAnsweredOnItsOwnChannelUnregistered()
        {
            using (var handler = new TestClient(register: false))
            {
                // Even an unregistered caller is answered on the channel it called on.
                handler.Agent.UrlHandlerConnected(handler.Pid);
                Assert.True(handler.Got($"CommandReceived {handler.Pid} UrlHandlerConnected"));
            }
        }

        [Fact]
        public void ExternalStartupIsOfferedInTurnUntilOneClientAccepts()
        {
            // The agent's order of its clients is not that of their registration: of two clients
            // that accept, only the one asked first is asked.
            using (var declining = new TestClient())
            using (var accepting = new TestClient { AcceptedCmd = "open-b" })
            using (var alsoAccepting = new TestClient { AcceptedCmd = "open-b" })
            using (var caller = new TestClient(register: false))
            {
                // The offer carries the caller's pid and the startup type.
                var offer = $"TryExecStartupCmd {caller.Pid} open-b Url";
                Assert.True(caller.Agent.DispatchExtStartup(caller.Pid, "open-b", StartupType.Url));
                // The two accepting clients together were offered the command exactly once.
                Assert.Single(accepting.Callbacks.Concat(alsoAccepting.Callbacks), offer);

                // With no client accepting, the call returns false. The requesting client, which
                // is registered, is offered its own command as well.
                Assert.False(declining.Agent.DispatchExtStartup(declining.Pid, "open-c", StartupType.Url));
                Assert.All(new[] { declining, accepting, alsoAccepting }, client => Assert.Contains($"TryExecStartupCmd {declining.Pid} open-c Url", client.Callbacks));
            }

            // A client that fails to answer is passed over: whichever of the two is asked first,
            // the other is asked too.
            using (var failing = new TestClient { FailingCmd = "open-d" })
            using (var alsoFailing = new TestClient { FailingCmd = "open-d" })
            using (var caller = new TestClient(register: false))
            {
                // Each failing client aborts its channel and returns false, so no one accepts.
                // Both must still have been asked.
                Assert.False(caller.Agent.DispatchExtStartup(caller.Pid, "open-d", StartupType.Url));
                Assert.All(new[] { failing, alsoFailing }, client => Assert.Contains($"TryExecStartupCmd {caller.Pid} open-d Url", client.Callbacks));
            }
        }

        [Fact]
        public void AgentUtilFindsTheAgentAndProcessesOfThisSessionAndStartsTheAgent()
        {
            // The running agent's pid is found; the shared fixture keeps it running.
            Assert.Equal(_agent.Process.Id, AgentUtil.CheckIfAProcessIsRunning());
            Assert.Equal(Process.GetCurrentProcess().Id, AgentUtil.GetCurrentProcessId());
            // The returned pid must belong to one of the running NWBC processes, the sleep copies
            // behind the test clients.
            Assert.Contains(AgentUtil.GetProcessId(AgentUtil.NwbcProcessName), Process.GetProcessesByName("NWBC").Select(p => p.Id));
            Assert.Equal(-1, AgentUtil.GetProcessId("no-such-process"));

            // The working directory is process-wide, and the agent is started from it. It is
            // changed here and restored in finally, so later tests are not affected.
            var folder = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // Mono starts an assembly as a program only when its file may be executed.
                Process.Start("chmod", "+x NwbcProcessAgent.exe").WaitForExit();
                var pid = AgentUtil.StartProcess(true);
                using (var started = Process.GetProcessById(pid))
                {
                    // /proc cmdline separates arguments with NUL bytes. Passing true to
                    // StartProcess must add the show-window flag and the value true.
                    Assert.True(AgentProcess.Eventually(() => File.ReadAllText($"/proc/{pid}/cmdline").EndsWith("NwbcProcessAgent.exe\0ShowProcessAgentHostWindow\0true\0")));
                    // The extra agent is killed so it does not outlive the test.
                    started.Kill();
                }
                Environment.CurrentDirectory = TestFolders.Root;
                // The folder holds no agent assembly, so starting from it fails and returns -1.
                Assert.Equal(-1, AgentUtil.StartProcess(false));
            }
            finally
            {
                Environment.CurrentDirectory = folder;
            }
        }
    }
}
