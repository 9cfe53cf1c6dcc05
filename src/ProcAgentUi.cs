using com.sap.nw.nwbc.uiutil.api;
using System;
using System.Windows.Forms;

namespace com.sap.nw.nwbc.processagent
{
    /// <summary>
    /// The start of the process agent: creates the agent window, which hosts the service, and runs
    /// its message loop until the agent ends itself.
    /// </summary>
    public static class ProcAgentUi
    {
        /// <summary>
        /// Runs delayed tasks on the UI thread of the agent window.
        /// </summary>
        public static UiTaskRunner Thread { get; private set; }

        [STAThread]
        public static void Main()
        {
            // Set before the service opens, so that an exit of a client always finds the runner.
            Thread = new UiTaskRunner(new WindowsFormsSynchronizationContext());
            Application.Run(new AgentHost(Environment.GetCommandLineArgs()));
        }
    }
}
