/*
 * Runs as one shared service instance that keeps track of client processes by PID, relays
 * notifications between them through their duplex callback channels, and ends its own process once
 * the last client has exited. Most incoming calls first acknowledge themselves to the caller with
 * CommandReceived, then act on shared state. That state is the process repository, the map from
 * PID to the OperationContext captured at registration, and the list of file kinds to delete on
 * shutdown. A client must call RegisterProcess before the others, because acknowledgements and
 * broadcasts look the caller up in that map. Only UrlHandlerConnected and DispatchExtStartup reply
 * on the current call's channel directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.processagent.contract;
using com.sap.nw.nwbc.processagent.utils;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.processagent
{
    /// <summary>
    /// With InstanceContextMode.Single, one AgentService object serves every connected client, so
    /// the fields below are shared by all client processes. IncludeExceptionDetailInFaults sends
    /// exception details back to callers in SOAP faults.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
        IncludeExceptionDetailInFaults = true)]
    public class AgentService : IAgentService
    {
        public Action<string, TraceLevel> TraceAction;

        /// <summary>
        /// Holds the registered client processes, their shell windows, their connections and the
        /// active process. Its ProcExited event drives cleanup and shutdown.
        /// </summary>
        private readonly ClientProcRepository _procRepository;
        /// <summary>
        /// DataSource kinds whose local files are deleted after the last client process has exited.
        /// ClearFilesOnExit adds each kind at most once.
        /// </summary>
        private readonly List<DataSource> _clearFilesOnExit;
        /// <summary>
        /// PID to the OperationContext captured during that client's RegisterProcess call.
        /// GetClientChannel reads callback channels from it, and OnProcExited removes the entry.
        /// </summary>
        private readonly Dictionary<int, OperationContext> _listOfClientChannels;

        public AgentService()
        {
            _procRepository = new ClientProcRepository();
            // Subscribing here means every exit reported by the repository reaches OnProcExited,
            // which is where the service decides whether to shut down.
            _procRepository.ProcExited += OnProcExited;

            _clearFilesOnExit = new List<DataSource>();
            _listOfClientChannels = new Dictionary<int, OperationContext>();
        }

        /// <summary>
        /// The context is stored only when the repository accepts the PID. The acknowledgement is
        /// sent after storing, since GetClientChannel finds the caller through the dictionary. Any
        /// exception is only traced, so the caller gets no error back.
        /// </summary>
        public void RegisterProcess(int procId)
        {
            try
            {
                WriteTrace($"[CLIENT PID:{procId}] <<<<<<<<<<<<<<<<<<<< RegisterProcess received <<<<<<<<<<<<<<<<<<<<");

                if (_procRepository.Add(procId))
                {
                    WriteTrace("New NWBC process with PID " + procId + " registered successfully");

                    // OperationContext.Current belongs to this incoming call. Keeping it is what
                    // lets later calls, coming from other clients, reach this client's callback
                    // channel.
                    _listOfClientChannels.Add(procId, OperationContext.Current);

                    // To inform the BC process that the call was handled
                    GetClientChannel(procId)?.CommandReceived(procId, "RegisterProcess");

                    WriteTrace($"An open communication object associated to the process with PID {procId} is added to the client list and can now be used to call back to this client");
                }
                else
                {
                    WriteTrace("Failed to register NWBC process with PID " + procId, TraceLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                WriteTrace("Exception occured in RegisterProcess => " + ex.Message);
            }
        }

        /// <summary>
        /// Acknowledges the call, changes the global trace level only when it differs from the
        /// current one, and then starts logging.
        /// </summary>
        public void SetTraceLevel(int procId, TraceLevel traceLevel)
        {
            try
            {
                // To inform the BC process that the call was handled
                GetClientChannel(procId)?.CommandReceived(procId, "SetTraceLevel");

                WriteTrace($"[CLIENT PID:{procId}] <<<<<<<<<<<<<<<<<<<< SetTraceLevel received <<<<<<<<<<<<<<<<<<<<");

                if (LogInfrastructure.TraceLevel != traceLevel)
                {
                    LogInfrastructure.TraceLevel = traceLevel;
                    WriteTrace($"TraceLevel changed to: {traceLevel}");
                }

                // Called on every request, whether or not the level changed.
                Log.StartLogging();
            }
            catch (Exception ex)
            {
                WriteTrace("Exception occured in SetTraceLevel => " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the window handle to the caller's entry in the repository. When AddWindow returns
        /// false, nothing beyond the acknowledgement is traced.
        /// </summary>
        public void RegisterShellWnd(int procId, IntPtr wndHandle)
        {
            try
            {
                // To inform the BC process that the call was handled
                GetClientChannel(procId)?.CommandReceived(procId, "RegisterShellWnd");

                WriteTrace($"[CLIENT PID:{procId}] <<<<<<<<<<<<<<<<<<<< RegisterShellWnd received <<<<<<<<<<<<<<<<<<<<");

                if (_procRepository.AddWindow(procId, wndHandle))
                {
                    WriteTrace("New ShellWnd with handle " + wndHandle + " registered successfully for process with PID " + procId);
                }
            }
            catch (Exception ex)
            {
                WriteTrace("Exception occured in RegisterShellWnd => " + ex.Message);
            }
        }

        public void UnregisterShellWnd(int procId, IntPtr wndHandle)
        {
            try
            {
                // To inform the BC process that the call was handled
                GetClientChannel(procId)?.CommandReceived(procId, "UnregisterShellWnd");

                WriteTrace($"[CLIENT PID:{procId}] <<<<<<<<<<<<<<<<<<<< UnregisterShellWnd received <<<<<<<<<<<<<<<<<<<<");

                if (_procRepository.RemoveWindow(procId, wndHandle))
                {
                    WriteTrace("ShellWnd with handle " + wndHandle + " removed successfully for process with PID " + procId);
                }
            }
            catch (Exception ex)
            {
                WriteTrace("Exception occured in UnregisterShellWnd => " + ex.Message);
            }
        }

        /// <summary>
        /// Repeated activations of the process that is already active only send the
        /// acknowledgement. A switch to another PID records it as active and asks that client to
        /// refresh its jump list.
        /// </summary>
        public void ShellWndActivated(int procId, IntPtr wndHandle)
        {
            try
            {
                // To inform the BC process that the call was handled
                GetClientChannel(procId)?.CommandReceived(procId, "ShellWndActivated");

                WriteTrace($"[CLIENT PID:{procId}] <<<<<<<<<<<<<<<<<<<< ShellWndActivated received <<<<<<<<<<<<<<<<<<<<");

                if (_procRepository.ActiveProcess != procId)
                {
                    WriteTrace("Nwbc process with ID " + procId + " activated");
                    _procRepository.ActiveProcess = procId;

                    WriteTrace("Need to inform new activated process window to change the taskbar/jumplist content");
                    // Only the newly active process gets the refresh request; the other clients
                    // are not notified.
                    GetClientChannel(procId)?.RefreshJumpList(procId);
                }
            }
            catch (Exception ex)
            {
                WriteTrace("Exception occured in ShellWndActivated => " + ex.Message);
            }
        }

        /// <summary>
        /// A null connectionData is still passed to the repository; it only changes which trace
        /// line is written.
        /// </summary>
        public void UpdateConnection(int procId, ConnectionData connectionData)
        {
            try
            {
                // To inform the BC process that the call was handled
                GetClientChannel(procId)?.CommandReceived(procId, "UpdateConnection");

                WriteTrace($"[CLIENT PID:{procId}] <<<<<<<<<<<<<<<<<<<< UpdateConnection received <<<<<<<<<<<<<<<<<<<<");

                // False means the repository found nothing to update for this PID.
                if (_procRepository.UpdateConnection(procId, connectionData))
                {
                    if (connectionData != null)
                    {
                        WriteTrace($"Connection with UUID [{connectionData.ServiceId}] and " +
                                   $"Name [{connectionData.ConnectionName}] updated successfully " +
                                   $"for process with PID {procId}");

                    }
                    else
                    {
                        WriteTrace($"Connection updated successfully for process with PID {procId}");
                    }
                }
                else
                {
                    WriteTrace("Connection not found");
                }
            }
            catch (Exception ex)
            {
                WriteTrace("Exception occured in UpdateConnection => " + ex.Message);
            }
        }

        /// <summary>
        /// Broadcasts SyncData to registered clients. For example, with clients 100, 200 and 300
        /// and a caller of 200: with toSender false, 100 and 300 are called; with toSender true,
        /// all three are called.
        /// </summary>
        public void SyncDataNeeded(int procId, string serviceId, DataSource dataSource, bool toSender)
        {
            try
            {
                // To inform the BC process that the call was handled
                GetClientChannel(procId)?.CommandReceived(procId, "SyncDataNeeded");

                WriteTrace("[CLIENT PID:" + procId + "] <<<<<<<<<<<<<<<<<<<< SyncDataNeeded received <<<<<<<<<<<<<<<<<<<<");
                WriteTrace($"SyncDataNeeded(serviceId={serviceId}, dataSource={dataSource}, toSender={toSender})");

                // A DataSource equal to the enum's zero value sends nothing. The literal 0
                // converts implicitly to the enum type.
                if (dataSource != 0)
                {
                    // Loop through all the existing registered processes and send the SyncData callback call
                    foreach (var client in _listOfClientChannels.Keys)
                    {
                        // Clients whose channel is not Opened are skipped by GetClientChannel; a
                        // client that still looks open but fails is passed over.
                        if ((client != procId) || toSender)
                        {
                            WriteTrace($"[SERVICE] >>>>>>>>>>>>>>>>>>>> Send SyncData to BC process with ID {client} >>>>>>>>>>>>>>>>>>>>");
                            // Each client gets its own try, so one failing callback doesn't stop
                            // the remaining clients from being notified.
                            try
                            {
                                GetClientChannel(client)?.SyncData(client, serviceId, dataSource);
                            }
                            catch (Exception ex)
                            {
                                WriteTrace($"Exception occured in SyncData of BC process with ID {client} => " + ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteTrace("Exception occured in PersistedDataChanged => " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a changed configuration property to every registered client except the sender.
        /// The original procId is passed on, so receivers can tell which process made the change.
        /// </summary>
        public void ConfigPropertyChanged(int procId, int propertyId, string value)
        {
            try
            {
                // To inform the BC process that the call was handled
                GetClientChannel(procId)?.CommandReceived(procId, "ConfigPropertyChanged");

                WriteTrace("[CLIENT PID:" + procId + "] <<<<<<<<<<<<<<<<<<<< ConfigPropertyChanged received <<<<<<<<<<<<<<<<<<<<");
                // The cast to CfgEnums only makes the property readable in the trace.
                WriteTrace($"ConfigPropertyChanged(propertyId={(CfgEnums)propertyId}, newValue={value})");

                // Loop through all the existing registered processes and send the ConfigPropertyChanged callback call
                foreach (var client in _listOfClientChannels.Keys)
                {
                    if (client != procId)
                    {
                        WriteTrace($"[SERVICE] >>>>>>>>>>>>>>>>>>>> Send ConfigPropertyChanged to BC process with ID {client} >>>>>>>>>>>>>>>>>>>>");
                        try
                        {
                            GetClientChannel(client)?.ConfigPropertyChanged(procId, propertyId, value);
                        }
                        catch (Exception ex)
                        {
                            WriteTrace($"Exception occured in ConfigPropertyChanged of BC process with ID {client} => " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteTrace("Exception occured in ConfigPropertyChanged => " + ex.Message);
            }
        }

        /// <summary>
        /// Only records the request; the deletion itself happens in OnProcExited once no client
        /// process remains.
        /// </summary>
        public void ClearFilesOnExit(int procId, DataSource dataSource)
        {
            try
            {
                // To inform the BC process that the call was handled
                GetClientChannel(procId)?.CommandReceived(procId, "ClearFilesOnExit");

                WriteTrace($"[CLIENT PID:{procId}] <<<<<<<<<<<<<<<<<<<< ClearFilesOnExit received <<<<<<<<<<<<<<<<<<<<");
                WriteTrace($"Process Agent is marked to clear the local files of type {dataSource} after all BC processes are closed.");

                // Keeping each kind once means its cleanup in OnProcExited runs only once, however
                // often clients ask.
                if (!_clearFilesOnExit.Contains(dataSource))
                {
                    _clearFilesOnExit.Add(dataSource);
                }
            }
            catch (Exception ex)
            {
                WriteTrace("Exception occured in ClearFilesOnExit => " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the current call's callback channel instead of the registration map, so a caller
        /// that never registered still gets its acknowledgement. Apart from that, the method only
        /// traces.
        /// </summary>
        public void UrlHandlerConnected(int procId)
        {
            try
            {
                var channel = OperationContext.Current.GetCallbackChannel<IClientCallback>();
                if (channel != null)
                {
                    // To inform the BC process that the call was handled
                    channel.CommandReceived(procId, "UrlHandlerConnected");

                    WriteTrace("[CLIENT PID:" + procId + "] <<<<<<<<<<<<<<<<<<<< UrlHandlerConnected received <<<<<<<<<<<<<<<<<<<<");
                }
            }
            catch (Exception ex)
            {
                WriteTrace("Exception occured in NwbcProcessCount => " + ex.Message);
            }
        }

        /// <summary>
        /// Asks registered clients one by one, including the caller itself, to run the startup
        /// command, and returns true at the first client that reports success. For example, if
        /// client 10 returns false and client 20 returns true, the result is true and later clients
        /// are not asked. The result is false when there are no clients, none succeeds, or the
        /// outer code throws.
        /// </summary>
        public bool DispatchExtStartup(int procId, string startupCmd, StartupType type)
        {
            try
            {
                // Taken from the current call, so the acknowledgement does not depend on whether
                // the caller has registered.
                var channel = OperationContext.Current.GetCallbackChannel<IClientCallback>();
                if (channel != null)
                {
                    // To inform the BC process that the call was handled
                    channel.CommandReceived(procId, "DispatchExtStartup");

                    WriteTrace($"[CLIENT PID:{procId}] <<<<<<<<<<<<<<<<<<<< DispatchExtStartup received <<<<<<<<<<<<<<<<<<<<");

                    // Loop through all the existing registered processes and send the TryExecStartupCmd callback call
                    foreach (var client in _listOfClientChannels.Keys)
                    {
                        WriteTrace($"[SERVICE] >>>>>>>>>>>>>>>>>>>> Send TryExecStartupCmd to BC process with ID {client} >>>>>>>>>>>>>>>>>>>>");

                        var clientChannel = GetClientChannel(client);
                        if (clientChannel != null)
                        {
                            // This is a blocking callback, so each client is asked one after
                            // another and a slow client delays the answer. A client that fails to
                            // answer is passed over.
                            var success = false;
                            try
                            {
                                // success stays false when the callback throws, so that client
                                // counts as not handling the command and the loop moves on.
                                success = clientChannel.TryExecStartupCmd(procId, startupCmd, type);
                            }
                            catch (Exception ex)
                            {
                                WriteTrace($"[SERVICE] Exception occured in TryExecStartupCmd of NWBC process with ID {client} => " + ex.Message);
                            }
                            if (success)
                            {
                                WriteTrace($"[SERVICE] The external startupCmd was successfully handled by NWBC process with ID {client}. We can return true to the caller process and finish this call.");
                                WriteTrace($"[CLIENT PID:{procId}] <<<<<<<<<<<<<<<<<<<< Result value of DispatchExtStartup to process with ID {procId}: handled = true <<<<<<<<<<<<<<<<<<<<");
                                return true;
                            }
                            WriteTrace($"[SERVICE] The external startupCmd could not be handled by NWBC process with ID {client}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteTrace("[SERVICE] Exception occured in NwbcProcessCount => " + ex.Message);
            }

            // We notify the caller process, that the external URL was not handled by any NWBC process
            WriteTrace("[SERVICE] The external startupCmd was not handled by any NWBC process. We return false to the caller process and finish this call.");
            WriteTrace($"[CLIENT PID:{procId}] <<<<<<<<<<<<<<<<<<<< Result value of DispatchExtStartup to process with ID {procId}: handled = false <<<<<<<<<<<<<<<<<<<<");
            return false;
        }

        /// <summary>
        /// Runs for each process exit reported by the repository. It drops the client's channel,
        /// lets SqliteWrapper clean up the database file for that PID, and, if no client remains,
        /// schedules the delayed cleanup and self-termination.
        /// </summary>
        private void OnProcExited(int procId)
        {
            // Cleaning up of OperationContext Dictionary
            if (_listOfClientChannels.ContainsKey(procId))
            {
                // After removal, GetClientChannel returns null for this PID, so later broadcasts
                // skip it.
                _listOfClientChannels.Remove(procId);
                WriteTrace($"The callback object associated to the process with ID {procId} is finally removed from the callback list");
            }

            // The last database location is stored in the settings.
            string lastUsedDataBaseLocation = Settings.INSTANCE.Fetch("LastUsedDatabaseFileLocation");

            // Cleaning up database file
            SqliteWrapper.ProcessExited(procId, lastUsedDataBaseLocation);

            // The first check: while other clients remain, no shutdown is scheduled at all.
            if (_procRepository.ProcessCount == 0)
            {
                // The task is queued on ProcAgentUi.Thread with a 5000 value and a message
                // announcing closure in 5 seconds. The checks inside run again when the task
                // executes, because a client may have registered in the meantime.
                ProcAgentUi.Thread.BeginRun(delegate (TaskState state, object[] data)
                {
                    // First let's make sure the caller doesn't want to clear any files, unless a
                    // new client registered in the meantime and still uses them.
                    if (_procRepository.ProcessCount == 0 && _clearFilesOnExit != null && _clearFilesOnExit.Count > 0)
                    {
                        // Clear the trace and cache files recurring to the caller request
                        foreach (var entry in _clearFilesOnExit)
                        {
                            // Only these three kinds have a cleanup action; any other DataSource
                            // in the list is ignored.
                            switch (entry)
                            {
                                case DataSource.TraceFile:
                                    {
                                        WriteTrace("The last NWBC process was destroyed and we try to finally clear the trace files.");

                                        LogInfrastructure.DeleteTraces(true);
                                        break;
                                    }
                                case DataSource.LocalCache:
                                    {
                                        WriteTrace("The last NWBC process was destroyed and we try to finally clear the local Business Client cache files.");

                                        CacheManagerFactory.CleanUpLocalCache();
                                        break;
                                    }
                                case DataSource.EdgeCache:
                                    {
                                        WriteTrace("The last NWBC process was destroyed and we try to finally clear the Edge cache files.");

                                        CacheManagerFactory.CleanUpEdgeCache();
                                        break;
                                    }
                            }
                        }
                    }

                    // When the delay is over, check again if there is a new client registered in the meantime. If not we can close the agent service process. 
                    if (_procRepository.ProcessCount == 0)
                    {
                        // Kill terminates the process at once, so the file cleanup above must
                        // finish first. Nothing else runs after this.
                        WriteTrace("Point of no return => ProcessAgent process will automatically be killed.");

                        // Kill the ProcessAgent process to terminate it!
                        Process.GetCurrentProcess().Kill();
                    }
                    else
                    {
                        WriteTrace("Skip closing process agent, because a new process was added in the meantime");
                    }
                }
                , 5000, "The last SAP BC process was destroyed. Process Agent will be closed in 5 sec.");
            }
        }

        /// <summary>
        /// Returns null for a PID that is not in the map, or whose stored channel is not in the
        /// Opened state; the second case is traced. Callers use ?. on the result, so
        /// acknowledgements and broadcasts simply skip such clients.
        /// </summary>
        private IClientCallback GetClientChannel(int procId)
        {
            if (_listOfClientChannels.ContainsKey(procId))
            {
                var commState = _listOfClientChannels[procId].Channel.State;
                if (commState == CommunicationState.Opened)
                {
                    return _listOfClientChannels[procId].GetCallbackChannel<IClientCallback>();
                }
                WriteTrace($"Communication state of operation context for client with process ID {procId} is wrong: {commState}");
            }
            return null;
        }
        /// <summary>
        /// All tracing goes through LogProvider.Instance, at Verbose unless a level is given.
        /// </summary>
        private static void WriteTrace(string trace, TraceLevel level = TraceLevel.Verbose)
        {
            LogProvider.Instance.WriteToLog(trace, level);
        }
    }
}
