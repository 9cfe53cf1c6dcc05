// Stand-in for the client program (NWBC), a host program that is not rebuilt here. It connects to the
// agent's loopback endpoint (stubs/NwbcProcessAgent.exe.config), prints each callback on one line, and
// calls one agent operation, with its own process id, for each command line that it reads.
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.processagent.contract;
using com.sap.nw.nwbc.processagent.utils;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.stubs.loopback;
using System;
using System.Diagnostics;
using System.ServiceModel;

namespace com.sap.nw.nwbc.stubs
{
    /// <summary>
    /// Callbacks may come in while a call of its own waits: the two-way TryExecStartupCmd during DispatchExtStartup.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class Program : IClientCallback
    {
        private const string Usage = "usage: register | trace LEVEL | wnd+ HANDLE | wnd- HANDLE | activate HANDLE"
            + " | connect SERVICEID SYSTEMID NAME TYPE URL USER CLIENT LANGUAGE | logoff | sync SERVICEID DATASOURCE TOSENDER"
            + " | config PROPERTYID VALUE | clear DATASOURCE | urlhandler | dispatch STARTUPCMD STARTUPTYPE | accept STARTUPCMD"
            + " | find | start [show] | quit";

        private string _acceptedCmd;

        public static void Main()
        {
            var client = new Program();
            var agent = Loopback.Connect<IAgentService>(client);
            var procId = AgentUtil.GetCurrentProcessId();
            Console.WriteLine($"NWBC stand-in, process id {procId}");

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    client.Run(agent, procId, line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException || ex is OverflowException)
                {
                    Console.WriteLine(Usage);
                }
                catch (Exception ex) when (ex is CommunicationException || ex is TimeoutException)
                {
                    Console.WriteLine("agent call failed: " + ex.Message);
                }
            }
        }

        private void Run(IAgentService agent, int procId, string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "register": agent.RegisterProcess(procId); break;
                case "trace": agent.SetTraceLevel(procId, Member<TraceLevel>(args[1])); break;
                case "wnd+": agent.RegisterShellWnd(procId, new IntPtr(long.Parse(args[1]))); break;
                case "wnd-": agent.UnregisterShellWnd(procId, new IntPtr(long.Parse(args[1]))); break;
                case "activate": agent.ShellWndActivated(procId, new IntPtr(long.Parse(args[1]))); break;
                case "connect":
                    agent.UpdateConnection(procId, new ConnectionData
                    {
                        ServiceId = args[1], SystemId = args[2], ConnectionName = args[3], Type = Member<ConnectionType>(args[4]),
                        Url = args[5], User = args[6], Client = args[7], Language = args[8]
                    });
                    break;
                case "logoff": agent.UpdateConnection(procId, null); break;
                case "sync": agent.SyncDataNeeded(procId, args[1], Member<DataSource>(args[2]), bool.Parse(args[3])); break;
                case "config": agent.ConfigPropertyChanged(procId, int.Parse(args[1]), args[2]); break;
                case "clear": agent.ClearFilesOnExit(procId, Member<DataSource>(args[1])); break;
                case "urlhandler": agent.UrlHandlerConnected(procId); break;
                case "dispatch": Console.WriteLine("handled = " + agent.DispatchExtStartup(procId, args[1], Member<StartupType>(args[2]))); break;
                case "accept": _acceptedCmd = args[1]; break;
                case "find":
                    Console.WriteLine($"agent = {AgentUtil.CheckIfAProcessIsRunning()}, {AgentUtil.NwbcProcessName} = {AgentUtil.GetProcessId(AgentUtil.NwbcProcessName)}");
                    break;
                case "start": Console.WriteLine("started = " + AgentUtil.StartProcess(args.Length > 1 && args[1] == "show")); break;
                default: throw new FormatException();
            }
        }

        /// <summary>
        /// The wire takes named members only, so a number that names none is a bad line.
        /// </summary>
        private static T Member<T>(string text)
        {
            var value = Enum.Parse(typeof(T), text, true);
            if (!Enum.IsDefined(typeof(T), value))
            {
                throw new FormatException();
            }
            return (T)value;
        }

        public void CommandReceived(int procId, string cmdName)
        {
            Console.WriteLine($"CommandReceived {procId} {cmdName}");
        }

        public void RefreshJumpList(int procId)
        {
            Console.WriteLine($"RefreshJumpList {procId}");
        }

        public void SyncData(int procId, string serviceId, DataSource dataSource)
        {
            Console.WriteLine($"SyncData {procId} {serviceId} {dataSource}");
        }

        public void ConfigPropertyChanged(int procId, int propertyId, string sNewValue)
        {
            Console.WriteLine($"ConfigPropertyChanged {procId} {propertyId} {sNewValue}");
        }

        public bool TryExecStartupCmd(int procId, string startupCmd, StartupType type)
        {
            var accepted = startupCmd == _acceptedCmd;
            Console.WriteLine($"TryExecStartupCmd {procId} {startupCmd} {type} => {accepted}");
            return accepted;
        }
    }
}
