/*
 * Finds and starts process-agent executables for the current terminal-server session. Lookups by
 * name keep only processes whose SessionId matches the caller's session, so agents run by other
 * users on the same machine are ignored. A lookup returns -1 when nothing matches. StartProcess
 * launches the agent and returns its process ID, or -1 on failure.
 */
using System;
using System.Diagnostics;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.processagent.utils
{
    public class AgentUtil
    {
        public const string ProcessName = "NwbcProcessAgent";
        public const string NwbcProcessName = "NWBC";

        /// <summary>
        /// Returns the ID of the first agent process in the caller's session, or -1 if there is
        /// none. If the caller is itself named NwbcProcessAgent, it is among the matches too.
        /// </summary>
        public static int CheckIfAProcessIsRunning()
        {
            Process[] processes = Process.GetProcessesByName(ProcessName);
            Log.Verbose("Found " + processes.Length + " running instances of NwbcProcessAgent");

            if (processes.Length >= 1)
            {
                int mySessionId = Process.GetCurrentProcess().SessionId;
                Log.Verbose("Current process is running on terminal server session: " + mySessionId);
                foreach (var proc in processes)
                {
                    if (proc.SessionId == mySessionId)
                    {
                        int pid = proc.Id;
                        Log<util.trace.ambit.Ambits.ProcessAgent>.Verbose(string.Format("Found {0} with process ID {1} which runs on the same terminal server session {2}", ProcessName, pid, mySessionId));
                        return pid;
                    }
                }
            }

            return -1;
        }

        public static int GetCurrentProcessId()
        {
            return Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// Applies the same session filter to any process name. For example, with two matching
        /// processes in sessions 1 and 2 and the caller in session 2, the ID of the second is
        /// returned.
        /// </summary>
        public static int GetProcessId(string processname)
        {
            Process[] processes = Process.GetProcessesByName(processname);
            if (processes.Length >= 1)
            {
                int mySessionId = Process.GetCurrentProcess().SessionId;
                foreach (var p in processes)
                {
                    // Make sure the process is running on the same terminal server session
                    if (p.SessionId == mySessionId)
                    {
                        Log.Verbose("Process ID of " + processname + " which is running on the same session (" + mySessionId + ") is: " + p.Id);
                        return p.Id;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Launches the agent with no window and without the shell. Passing true adds the quoted
        /// argument pair that asks the agent to show its host window. Any exception, such as a
        /// missing executable, is logged and gives -1. The returned ID, or -1, is also recorded on
        /// the footprint.
        /// </summary>
        public static int StartProcess(bool showHostWnd)
        {
            using (var footprint = new Footprint(null, "exe = ", ProcessName + ".exe"))
            {
                try
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(ProcessName + ".exe");
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;
                    if (showHostWnd)
                    {
                        Log<util.trace.ambit.Ambits.ProcessAgent>.Verbose(string.Format("Start {0}.exe with additional program arguments to show the host window.", ProcessName));
                        startInfo.Arguments = "\"ShowProcessAgentHostWindow\" \"true\"";
                    }

                    Process newProcess = Process.Start(startInfo);
                    footprint.SetResult(newProcess.Id);
                    return newProcess.Id;
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Try to start " + ProcessName + ".exe");
                    footprint.SetResult(-1);
                    return -1;
                }
            }
        }
    }
}
