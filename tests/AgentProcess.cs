using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.processagent.contract;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.stubs.loopback;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace com.sap.nw.nwbc.processagent.tests
{
    /// <summary>
    /// The built agent, run as its own process the way stubs/start-agent runs it: with the run-here
    /// config beside it, on a copy of the Mono runtime named NwbcProcessAgent.
    /// </summary>
    public sealed class AgentProcess : IDisposable
    {
        public readonly Process Process;
        public readonly string DatabaseFolder = Path.Combine(TestFolders.Root, "db");

        public AgentProcess()
        {
            Directory.CreateDirectory(DatabaseFolder);
            File.WriteAllLines(TestFolders.SettingsFile, new[] { "LastSelectedTraceLevel=Verbose", "LastUsedDatabaseFileLocation=" + DatabaseFolder });
            var info = new ProcessStartInfo(RuntimeCopy("/usr/bin/mono-sgen", "NwbcProcessAgent"), "NwbcProcessAgent.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            Process = Process.Start(info);
            // Mono's net.pipe listener prints lines while it is open: read and drop them.
            Process.OutputDataReceived += (sender, line) => { };
            Process.BeginOutputReadLine();
            if (!Eventually(() => Trace.Contains("[HOST] Communication channel to service endpoint successfully opened"), 30000))
            {
                throw new InvalidOperationException("The agent did not open its service:\n" + Trace);
            }
        }

        public string TraceFile => Path.Combine(TestFolders.Nwbc("Traces"), "NwbcProcessAgent_" + Process.Id + ".trc");

        public string Trace
        {
            get
            {
                try
                {
                    return File.ReadAllText(TraceFile);
                }
                catch (IOException)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// A copy of a binary under another name, so that other processes see it by that name.
        /// </summary>
        public static string RuntimeCopy(string binary, string name)
        {
            var copy = Path.Combine(TestFolders.Root, name);
            if (!File.Exists(copy))
            {
                File.Copy(binary, copy);
            }
            return copy;
        }

        public static bool Eventually(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            Process.WaitForExit();
        }
    }

    /// <summary>
    /// A client process as the agent sees it: a process named NWBC (a copy of sleep) and a duplex
    /// channel to the loopback endpoint that calls in its name and records the callbacks.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public sealed class TestClient : IClientCallback, IDisposable
    {
        public readonly IAgentService Agent;
        public readonly int Pid;
        public string AcceptedCmd;
        public string FailingCmd;
        private readonly Process _nwbc;
        private readonly List<string> _callbacks = new List<string>();

        public TestClient(bool register = true)
        {
            _nwbc = Process.Start(AgentProcess.RuntimeCopy("/bin/sleep", "NWBC"), "600");
            Pid = _nwbc.Id;
            Agent = Loopback.Connect<IAgentService>(this);
            if (register)
            {
                Agent.RegisterProcess(Pid);
                if (!Got("CommandReceived " + Pid + " RegisterProcess"))
                {
                    throw new InvalidOperationException("Not registered: " + Pid);
                }
            }
        }

        public string[] Callbacks
        {
            get
            {
                lock (_callbacks)
                {
                    return _callbacks.ToArray();
                }
            }
        }

        public bool Got(string callback) => AgentProcess.Eventually(() => Callbacks.Contains(callback));

        /// <summary>
        /// Callbacks to one client arrive in order, so once the answer to this call is in, every
        /// callback of the calls before it is in too.
        /// </summary>
        public void Settle()
        {
            var count = Callbacks.Count(c => c.EndsWith(" UrlHandlerConnected"));
            Agent.UrlHandlerConnected(Pid);
            AgentProcess.Eventually(() => Callbacks.Count(c => c.EndsWith(" UrlHandlerConnected")) > count);
        }

        public void Exit()
        {
            _nwbc.Kill();
            _nwbc.WaitForExit();
        }

        public void Dispose()
        {
            ((ICommunicationObject)Agent).Abort();
            if (!_nwbc.HasExited)
            {
                Exit();
            }
        }

        private void Add(string callback)
        {
            lock (_callbacks)
            {
                _callbacks.Add(callback);
            }
        }

        public void CommandReceived(int procId, string cmdName) => Add($"CommandReceived {procId} {cmdName}");
        public void RefreshJumpList(int procId) => Add($"RefreshJumpList {procId}");
        public void SyncData(int procId, string serviceId, DataSource dataSource) => Add($"SyncData {procId} {serviceId} {dataSource}");
        public void ConfigPropertyChanged(int procId, int propertyId, string sNewValue) => Add($"ConfigPropertyChanged {procId} {propertyId} {sNewValue}");

        public bool TryExecStartupCmd(int procId, string startupCmd, StartupType type)
        {
            Add($"TryExecStartupCmd {procId} {startupCmd} {type}");
            if (startupCmd == FailingCmd)
            {
                // Its channel fails while it is asked, as when the client process ends.
                ((ICommunicationObject)Agent).Abort();
            }
            return startupCmd == AcceptedCmd;
        }
    }
}
