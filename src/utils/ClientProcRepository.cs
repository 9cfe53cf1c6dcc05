/*
 * Keeps the per-process state the agent needs for each registered client: its Process object, its
 * shell window handles, whether it is the active one, and its current connection. Add checks the
 * process by name and subscribes to its Exited event. The other mutators act only on IDs already
 * present and return false otherwise. When a client exits, the handler removes it, raises
 * ProcExited and disposes the Process. Changes to membership and connection state are written to
 * the trace, with a one-string overview of all entries after registration, removal, connect and
 * disconnect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.uiutil.api;

namespace com.sap.nw.nwbc.processagent.utils
{
    /// <summary>
    /// Tracks registered client processes by process ID, with their shell windows, active flag and
    /// current connection. The dictionary is not locked: it is used on the agent thread, which
    /// runs the service calls, and the Exited handler hands its work to that thread.
    /// </summary>
    public class ClientProcRepository
    {
        /// <summary>
        /// Keyed by process ID; each value's ProcessId equals its key.
        /// </summary>
        private readonly Dictionary<int, ProcData> _processDictionary;

        /// <summary>
        /// Raised with the process ID after an exited client has already been removed from the
        /// dictionary.
        /// </summary>
        public Action<int> ProcExited;
        public Action<string, TraceLevel> TraceAction;

        public ClientProcRepository()
        {
            _processDictionary = new Dictionary<int, ProcData>();
        }

        /// <summary>
        /// Registers a client and makes it the active one. Returns false for a negative ID, an ID
        /// already present, a process whose name is not NWBC, or any exception. For example,
        /// GetProcessById throws when no process has that ID, which ends in the catch and returns
        /// false.
        /// </summary>
        public bool Add(int procId)
        {
            using (new Footprint())
            {
                try
                {
                    if (!_processDictionary.ContainsKey(procId) && procId >= 0)
                    {
                        var procData = new ProcData
                        {
                            ProcessId = procId,
                            ActiveConnection = null,
                            ShellWindows = new List<IntPtr>(),
                            NwbcProcess = Process.GetProcessById(procId)
                        };

                        // Only processes named NWBC may register. A rejected Process object is
                        // disposed here because it is never stored.
                        if (procData.NwbcProcess.ProcessName != AgentUtil.NwbcProcessName)
                        {
                            LogProvider.WriteTrace(
                                string.Format(
                                    "New process with ID = {0} and name = {1} is not allowed to be registered. We block this process.",
                                    procId, procData.NwbcProcess.ProcessName), TraceLevel.Warning);
                            procData.NwbcProcess.Dispose();
                            return false;
                        }

                        // Exited is raised only when EnableRaisingEvents is true. Without this
                        // line, exits would go unnoticed and their entries would stay in the
                        // dictionary.
                        procData.NwbcProcess.EnableRaisingEvents = true;
                        procData.NwbcProcess.Exited += OnNwbcProcessExited;
                        _processDictionary.Add(procId, procData);
                        LogProvider.WriteTrace(
                            string.Format(
                                "New process with ID = {0} and name = {1} successfully registered in Process Agent. Current process count = {2}",
                                procId, procData.NwbcProcess.ProcessName, _processDictionary.Count));
                        // Each successful registration moves the active flag to the newest process
                        // and clears it on the others.
                        this.ActiveProcess = procId;
                        TraceProcOverview();
                        return true;
                    }

                    LogProvider.WriteTrace("NWBC process with ID = " + procId + " alread registered in Process Agent");
                }
                catch (Exception e)
                {
                    LogProvider.WriteTrace("Failed to catch and add new Nwbc process in process agent: " + e.Message,
                        TraceLevel.Error);
                }

                return false;
            }
        }

        /// <summary>
        /// Unhooks the Exited handler before dropping the entry, so a later exit of that process no
        /// longer reaches this repository. If the removed entry was active, no other entry becomes
        /// active, so ActiveProcess returns 0 until it is set again.
        /// </summary>
        public bool Remove(int procId)
        {
            using (new Footprint())
            {
                if (_processDictionary.ContainsKey(procId) && procId >= 0)
                {
                    _processDictionary[procId].NwbcProcess.Exited -= OnNwbcProcessExited;
                    _processDictionary.Remove(procId);
                    LogProvider.WriteTrace("NWBC process with ID = " + procId + " unregistered from Process Agent. Current process count = " + _processDictionary.Count);
                    TraceProcOverview();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Appends the handle without a duplicate check. Adding the same handle twice stores it
        /// twice, and RemoveWindow then removes one copy per call.
        /// </summary>
        public bool AddWindow(int procId, IntPtr wndHandle)
        {
            using (new Footprint())
            {
                if (_processDictionary.ContainsKey(procId) && procId >= 0)
                {
                    _processDictionary[procId].ShellWindows.Add(wndHandle);
                    LogProvider.WriteTrace("New NWBC shell window with handle = " + wndHandle + " added to existing process Id " + procId + ". Current window count = " + _processDictionary[procId].ShellWindows.Count);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns true whenever the process is registered, even if the handle was not in its list.
        /// Returns false only for unknown or negative IDs.
        /// </summary>
        public bool RemoveWindow(int procId, IntPtr wndHandle)
        {
            using (new Footprint())
            {
                if (_processDictionary.ContainsKey(procId) && procId >= 0)
                {
                    var procData = _processDictionary[procId];
                    if (procData != null && procData.ShellWindows.Contains(wndHandle))
                    {
                        procData.ShellWindows.Remove(wndHandle);
                        LogProvider.WriteTrace("NWBC shell window with handle = " + wndHandle + " removed from existing process Id " + procId + ". Current window count = " + _processDictionary[procId].ShellWindows.Count);
                    }
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Stores the new connection for a registered process, where null means disconnected. A
        /// first connection logs the full data, a later one logs only the fields that differ, and
        /// null logs a logoff. The overview is traced only on connect and disconnect, not when
        /// fields change.
        /// </summary>
        public bool UpdateConnection(int procId, ConnectionData connectionData)
        {
            using (new Footprint())
            {
                if (_processDictionary.ContainsKey(procId) && procId >= 0)
                {
                    var previousConnection = _processDictionary[procId].ActiveConnection;
                    bool traceOverview = false;
                    if (connectionData != null)
                    {
                        // Example: with no previous connection, data for system X logs the connect
                        // block and then the overview. With a previous connection to X and new
                        // data for Y that is otherwise equal, only the SystemId change line is
                        // written.
                        if (previousConnection == null)
                        {
                            LogProvider.WriteTrace($"NWBC with process ID {procId} successfully connected to system {connectionData.SystemId}.");
                            LogProvider.WriteTrace("\n--------------------------");
                            LogProvider.WriteTrace("Connection Data:");
                            LogProvider.WriteTrace(connectionData.ToString());
                            LogProvider.WriteTrace("--------------------------");
                            traceOverview = true;
                        }
                        else
                        {
                            if (previousConnection.ServiceId != connectionData.ServiceId)
                            {
                                LogProvider.WriteTrace("ServiceId changed: Old(" + previousConnection.ServiceId + ") ====> New(" + connectionData.ServiceId + ")");
                            }
                            if (previousConnection.SystemId != connectionData.SystemId)
                            {
                                LogProvider.WriteTrace("SystemId changed: Old(" + previousConnection.SystemId + ") ====> New(" + connectionData.SystemId + ")");
                            }
                            if (previousConnection.ConnectionName != connectionData.ConnectionName)
                            {
                                LogProvider.WriteTrace("ConnectionName changed: Old(" + previousConnection.ConnectionName + ") ====> New(" + connectionData.ConnectionName + ")");
                            }
                            if (previousConnection.Client != connectionData.Client)
                            {
                                LogProvider.WriteTrace("Client changed: Old(" + previousConnection.Client + ") ====> New(" + connectionData.Client + ")");
                            }
                            if (previousConnection.Type != connectionData.Type)
                            {
                                LogProvider.WriteTrace($"ConnectionType changed: Old({previousConnection.Type}) ====> New({connectionData.Type})");
                            }
                            if (previousConnection.Url != connectionData.Url)
                            {
                                LogProvider.WriteTrace("Url changed: Old(" + previousConnection.Url + ") ====> New(" + connectionData.Url + ")");
                            }
                            if (previousConnection.User != connectionData.User)
                            {
                                LogProvider.WriteTrace("User changed: Old(" + previousConnection.User + ") ====> New(" + connectionData.User + ")");
                            }
                            if (previousConnection.Language != connectionData.Language)
                            {
                                LogProvider.WriteTrace("Language changed: Old(" + previousConnection.Language + ") ====> New(" + connectionData.Language + ")");
                            }
                        }
                    }
                    else
                    {
                        // A disconnect with no previous connection still logs, using "unknown" for
                        // both the system and the connection name.
                        var systemId = previousConnection != null ? previousConnection.SystemId : "unknown";
                        var connectionName = previousConnection != null ? previousConnection.ConnectionName : "unknown";
                        LogProvider.WriteTrace($"NWBC with process ID {procId} logged off from system {systemId} and disconnected from connection {connectionName}.");
                        traceOverview = true;
                    }

                    // Assigned only after the comparison above, which needs the old value.
                    _processDictionary[procId].ActiveConnection = connectionData;
                    if (traceOverview)
                        TraceProcOverview();
                    return true;
                }

                return false;
            }
        }
        /// <summary>
        /// Return the ID of the current active NWBC process
        /// </summary>
        public int ActiveProcess
        {
            // Returns the ProcessId of the first entry flagged active, or 0 when no entry is
            // flagged.
            get
            {
                foreach (var process in _processDictionary.Values)
                {
                    if (process.IsActive)
                    {
                        return process.ProcessId;
                    }
                }
                return 0;
            }
            set
            {
                // Sets the flag on the matching entry and clears it on all others. For entries 10
                // and 20, setting 20 leaves only 20 active, and setting an unregistered ID such as
                // 30 clears both.
                foreach (var process in _processDictionary.Values)
                {
                    process.IsActive = process.ProcessId == value;
                }
                LogProvider.WriteTrace(string.Format("New active process set in procHandler => {0}", value));
            }
        }

        public int ProcessCount => _processDictionary.Count;

        /// <summary>
        /// Raised on a thread-pool thread when the process ends, and run on the agent thread. It
        /// removes the entry first, so ProcExited subscribers see the smaller count.
        /// </summary>
        private void OnNwbcProcessExited(object sender, EventArgs e)
        {
            // The sender is the Process object stored in Add, since the handler is attached only
            // there.
            var proc = (Process)sender;
            // Removal runs before ProcExited, and Dispose comes last because each earlier step
            // reads proc.Id.
            ProcAgentUi.Thread.BeginRun(delegate (TaskState state, object[] data)
            {
                LogProvider.WriteTrace("Nwbc process with ID " + proc.Id + " has exited");
                this.Remove(proc.Id);
                ProcExited?.Invoke(proc.Id);
                proc.Dispose();
            }, 0, "A registered NWBC process has exited; the agent thread removes it.");
        }

        /// <summary>
        /// Builds one string with a header, one line per registered process and a footer, then
        /// writes it as a single trace entry. For example, process 42 connected to connection A
        /// with two windows gives "PID=42; ActiveConnection=A; Type=" followed by its type and ";
        /// Open windows=2;". An unconnected entry shows "not connected" and "-".
        /// </summary>
        private void TraceProcOverview()
        {
            string overview = "\n\n############################# OVERVIEW #############################";
            foreach (ProcData proc in _processDictionary.Values)
            {
                var connectionName = proc.ActiveConnection != null ? proc.ActiveConnection.ConnectionName : "not connected";
                var connectionType = proc.ActiveConnection != null ? proc.ActiveConnection.Type.ToString() : "-";
                overview += string.Format("\nPID={0}; ActiveConnection={1}; Type={2}; Open windows={3};", proc.ProcessId, connectionName, connectionType, proc.ShellWindows.Count);
            }
            overview += "\n#####################################################################\n\n";

            LogProvider.WriteTrace(overview);
        }
    }

    /// <summary>
    /// Plain field container for one connection. UpdateConnection compares its fields one by one,
    /// and ToString lists them one per line.
    /// </summary>
    public class ConnectionData
    {
        public string ServiceId;
        public string SystemId;
        public string ConnectionName;
        public ConnectionType Type;
        public string Url;
        public string User;
        public string Client;
        public string Language;

        /// <summary>
        /// Writes all eight fields as "name = value" lines. A null string field shows nothing after
        /// the equals sign.
        /// </summary>
        public string ToString()
        {
            var s = "ServiceId = " + this.ServiceId + "\n";
            s += "SystemId = " + this.SystemId + "\n";
            s += "Name = " + this.ConnectionName + "\n";
            s += "Type = " + this.Type.ToString() + "\n";
            s += "Url = " + this.Url + "\n";
            s += "User = " + this.User + "\n";
            s += "Client = " + this.Client + "\n";
            s += "Language = " + this.Language + "\n";
            return s;
        }
    }

    /// <summary>
    /// One entry per registered process. ShellWindows starts empty in Add, and IsActive is managed
    /// through ActiveProcess.
    /// </summary>
    public class ProcData
    {
        public int ProcessId;
        public List<IntPtr> ShellWindows;
        public Process NwbcProcess;
        public bool IsActive;
        public ConnectionData ActiveConnection;
    }
}
