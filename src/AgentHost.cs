/*
 * Self-hosts the agent's WCF service in a window that stays hidden unless the launch arguments ask
 * to show it. In that case the window shows timestamped trace lines. The constructor sets the
 * trace level, picks the window's visibility and subscribes to log changes. It then builds one
 * AgentService and opens a ServiceHost for it at an address unique to this process. The controls
 * must exist before any of that runs, because log text and host errors are written into logBox.
 * Disposing the form aborts the host.
 */
using com.sap.nw.nwbc.processagent.contract;
using com.sap.nw.nwbc.processagent.utils;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Windows.Forms;
using static com.sap.nw.nwbc.util.trace.Log;

namespace com.sap.nw.nwbc.processagent
{
    /// <summary>
    /// Agent Host window, only for debugging purposes, can be hidden in normal execution mode.
    /// </summary>
    public class AgentHost : Form
    {
        private readonly AgentService _agentService;
        private ServiceHost _host;
        private System.ComponentModel.IContainer components;
        private RichTextBox logBox;
        #region Constructor ...

        public AgentHost(string[] args)
        {
            // Must run first: logBox is created here, and both LogChanged and the catch in
            // CreateServiceHost write into it.
            InitializeComponent();
            // New settings are available with relaunching ...
            LogInfrastructure.TraceLevel = Settings.INSTANCE.FetchEnum("LastSelectedTraceLevel", TraceLevel.Off);

            using(new Footprint())
            {
                CheckWindowState(args);

                // enable log output mapping to agent window
                LogProvider.Instance.NotifyLogChanged += LogChanged;

                // The ServiceHost constructor that takes an object uses this one instance for
                // every call, so the service object lives as long as the form.
                _agentService = new AgentService();
                CreateServiceHost();
            }
        }
        #endregion

        #region Create Service Host ...

        /// <summary>
        /// Agent service is self host, can only be accessed by other client process, but can not be accessed by any other external process.
        /// </summary>
        /// 
        /// Appending process id number to the service end point address (base address) to achieve unique.
        private void CreateServiceHost()
        {
            using (new Footprint())
            {
                // The process id makes the endpoint unique per agent process, e.g. id 4242 gives
                // ServiceBaseAddress + "4242".
                string processAgentId = Process.GetCurrentProcess().Id.ToString();
            
                LogProvider.Instance.WriteToLog("[HOST] Create new service host", TraceLevel.Verbose);

                try
                {
                    var serviceEndpointBaseAddress = ServiceUtil.ServiceBaseAddress + processAgentId;
                    LogProvider.Instance.WriteToLog($"[HOST] Add new service endpoint on base address: {serviceEndpointBaseAddress}", TraceLevel.Verbose);

                    _host = new ServiceHost(_agentService);
                    _host.AddServiceEndpoint(typeof(IAgentService), ServiceUtil.AgentBinding(), serviceEndpointBaseAddress);

                    _host.Opened += (sender, args) =>
                    {
                        LogProvider.Instance.WriteToLog("[HOST] Communication channel to service endpoint successfully opened ...", TraceLevel.Verbose);
                    };

                    _host.Closed += (sender, args) =>
                    {
                        LogProvider.Instance.WriteToLog("[HOST] Communication channel to service endpoint is closed ...", TraceLevel.Verbose);
                    };

                    _host.Faulted += (sender, args) =>
                    {
                        LogProvider.Instance.WriteToLog("[HOST] Communication channel to service endpoint is closed ...", TraceLevel.Verbose);
                    };

                    LogProvider.Instance.WriteToLog("[HOST] Open channel ... ", TraceLevel.Verbose);
                    // Open is synchronous, so a failure here goes to the catch below. _host stays
                    // assigned in that case, and Dispose aborts it.
                    _host.Open();     
                }
                catch (Exception ex)
                {
                    // Runs on the constructor's thread, so no Invoke is needed, unlike
                    // WriteToOutputWnd.
                    logBox.AppendText(ex.Message);
                    LogException(ex, "[HOST] Service Host creation failed");
                }
            }
        }
        #endregion

        /// <summary>
        /// Initialized delegate to notify log output text changed. ( only used in debug mode )
        /// </summary>
        /// 
        private void LogChanged(string text)
        {
            WriteToOutputWnd(text);
        }

        /// <summary>
        /// Write colored trace on the output window.
        /// </summary>
        private void WriteToOutputWnd(string trace)
        {
            // Produces lines like "<HH:mm:ss.fff> trace". When marshalled, the recursive call
            // rebuilds the stamp on the UI thread.
            string text = "<" + DateTime.Now.ToString("HH:mm:ss.fff") + "> " + trace + "\n";

            // Log events may arrive from service threads. Invoke blocks the caller until the UI
            // thread has appended the line.
            if (logBox.InvokeRequired)
            {
                logBox.Invoke(new Action(() => { WriteToOutputWnd(trace); }));
                return;
            }

            logBox.AppendText(text);
            // AppendText leaves the caret at the end, so this keeps the newest line in view.
            logBox.ScrollToCaret();
        }

        /// <summary>
        /// When the host window is set open, the process agent will run in debugging mode.
        /// </summary>
        /// <param name="args"></param>
        private void CheckWindowState(string[] args)
        {
            // args[0] is ignored and the match is case-sensitive. Only exactly three arguments
            // ending in "ShowProcessAgentHostWindow", "true" show the window. Anything else,
            // including "True", hides it.
            if (args.Length == 3 && args[1].Equals("ShowProcessAgentHostWindow") && args[2].Equals("true"))
            {
                LogProvider.Instance.WriteToLog("Host window is shown and visible.", TraceLevel.Verbose);
                WindowState = FormWindowState.Normal;
                Opacity = 1.0;
                Show();
            }
            else
            {
                LogProvider.Instance.WriteToLog("Host window is hidden and transparent.", TraceLevel.Verbose);
                Opacity = 0.0;
                Hide();
            }
        }


        #region WINDOWS FORM DESIGNER  generated code ... 

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                // _host is null if the ServiceHost constructor threw. Abort tears the channel down
                // at once instead of waiting as Close would.
                _host?.Abort();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AgentHost));
            this.logBox = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // logBox
            // 
            this.logBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logBox.Location = new System.Drawing.Point(0, 0);
            this.logBox.Name = "logBox";
            this.logBox.Size = new System.Drawing.Size(917, 923);
            this.logBox.TabIndex = 0;
            this.logBox.Text = "";
            // 
            // AgentHost
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(11F, 24F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(917, 923);
            this.Controls.Add(this.logBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(6);
            this.Name = "AgentHost";
            this.ShowInTaskbar = false;
            this.Text = "SAP BC ProcessAgent Host Window";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.ResumeLayout(false);

        }
        #endregion

    }
}
