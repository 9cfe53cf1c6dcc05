/*
 * Defines the duplex named-pipe contract between client processes and the agent. Clients call
 * IAgentService and pass their own process ID with every operation, and the agent answers through
 * IClientCallback on the same session. IClientListener declares the same five callbacks without
 * the process ID argument.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using com.sap.nw.nwbc.processagent.utils;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.remoting.implementation;

namespace com.sap.nw.nwbc.processagent.contract
{
    /// <summary>
    /// SessionMode.Required gives each client channel its own session, which the callback contract
    /// needs so the agent can call that client back later.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IClientCallback))]
    public interface IAgentService
    {
        /// <summary>
        /// Every service operation is two-way, so the caller waits until the agent has handled the
        /// call, even when nothing is returned.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void RegisterProcess(int procId);

        [OperationContract(IsOneWay = false)]
        void SetTraceLevel(int procId, TraceLevel traceLevel);

        [OperationContract(IsOneWay = false)]
        void RegisterShellWnd(int procId, IntPtr wndHandle);

        [OperationContract(IsOneWay = false)]
        void UnregisterShellWnd(int procId, IntPtr wndHandle);

        [OperationContract(IsOneWay = false)]
        void ShellWndActivated(int procId, IntPtr wndHandle);

        [OperationContract(IsOneWay = false)]
        void UpdateConnection(int procId, ConnectionData connectionData);

        [OperationContract(IsOneWay = false)]
        void SyncDataNeeded(int procId, string serviceId, DataSource dataSource, bool toSender);

        [OperationContract(IsOneWay = false)]
        void ConfigPropertyChanged(int procId, int propertyId, string value);

        [OperationContract(IsOneWay = false)]
        void ClearFilesOnExit(int procId, DataSource dataSource);

        [OperationContract(IsOneWay = false)]
        void UrlHandlerConnected(int procId);

        /// <summary>
        /// Returns a bool to the caller, which requires a two-way operation.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool DispatchExtStartup(int procId, string startupCmd, StartupType type);
    }

    [ServiceContract]
    public interface IClientCallback
    {
        /// <summary>
        /// Notifications to the client are one-way, so the agent sends them without waiting for the
        /// client to finish handling them.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CommandReceived(int procId, string cmdName);

        [OperationContract(IsOneWay = true)]
        void RefreshJumpList(int procId);

        [OperationContract(IsOneWay = true)]
        void SyncData(int procId, string serviceId, DataSource dataSource);

        /// <summary>
        /// Name gives this callback a wire name that differs from the service operation
        /// ConfigPropertyChanged, which has the same method name.
        /// </summary>
        [OperationContract(IsOneWay = true, Name = "ConfigPropertyChangedCallback")]
        void ConfigPropertyChanged(int procId, int propertyId, string sNewValue);

        /// <summary>
        /// The only two-way callback, because the agent needs the bool result back.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool TryExecStartupCmd(int procId, string startupCmd, StartupType type);
    }

    public interface IClientListener
    {
        void CommandReceived(string cmdName);
        void RefreshJumpList();
        void SyncData(string serviceId, DataSource dataSource);
        void ConfigPropertyChanged(int propertyId, string sNewValue);
        bool TryExecStartupCmd(string startupCmd, StartupType type);
    }
}
