/*
 * Builds the AgentHost window inside this process with different argument lists. The tests check
 * when the window is shown, and that log lines and a failure to open the service host appear in
 * the text of its first control. xUnit makes a new instance for each test and disposes it
 * afterwards, which clears the log subscription the host left behind.
 */
using com.sap.nw.nwbc.processagent.utils;
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace com.sap.nw.nwbc.processagent.tests
{
    public class AgentStartTests : IDisposable
    {
        /// <summary>
        /// These are the same arguments the /proc check in the service tests expects
        /// StartProcess(true) to pass.
        /// </summary>
        private static readonly string[] ShownArgs = { "NwbcProcessAgent.exe", "ShowProcessAgentHostWindow", "true" };

        /// <summary>
        /// Only the exact lowercase value true shows the window. "True" or a missing flag leaves it
        /// hidden, fully transparent and minimized.
        /// </summary>
        [Theory]
        [InlineData(true, "NwbcProcessAgent.exe", "ShowProcessAgentHostWindow", "true")]
        [InlineData(false, "NwbcProcessAgent.exe", "ShowProcessAgentHostWindow", "True")]
        [InlineData(false, "NwbcProcessAgent.exe")]
        public void WindowIsShownOnlyForTheFlagThatStartProcessPasses(bool shown, params string[] args)
        {
            using (var host = new AgentHost(args))
            {
                Assert.Equal(shown, host.Visible);
                Assert.Equal(shown ? 1.0 : 0.0, host.Opacity);
                Assert.Equal(shown ? FormWindowState.Normal : FormWindowState.Minimized, host.WindowState);
            }
        }

        [Fact]
        public void EveryLogProviderLineShowsInTheWindowWithItsTime()
        {
            using (var host = new AgentHost(ShownArgs))
            {
                // Both lines appear, the info line from the instance method and the verbose line
                // from the static one. Each line is stamped with a time in hh:mm:ss.fff form and
                // ends with a newline.
                LogProvider.Instance.WriteToLog("an info line", TraceLevel.Info);
                LogProvider.WriteTrace("a verbose line");

                var text = host.Controls[0].Text;
                Assert.Matches(@"<\d\d:\d\d:\d\d\.\d{3}> an info line\n<\d\d:\d\d:\d\d\.\d{3}> a verbose line\n$", text);
                // The host's own startup lines come before the two test lines.
                Assert.Contains("[HOST] Open channel ...", text);
            }
        }

        [Fact]
        public void ServiceHostFailureIsWrittenIntoTheWindow()
        {
            var address = ServiceUtil.ServiceBaseAddress;
            try
            {
                // An unusable base address makes opening the service host fail. The pid is
                // appended after the trailing space.
                ServiceUtil.ServiceBaseAddress = "no address ";
                using (var host = new AgentHost(ShownArgs))
                {
                    // The failure's message follows the last log line, with no time before it.
                    Assert.Matches(@"base address: no address \d+\n[^<\n][^\n]*$", host.Controls[0].Text);
                    // Because the host failed, the channel was never opened.
                    Assert.DoesNotContain("Open channel", host.Controls[0].Text);
                }
            }
            finally
            {
                // The base address is static, so it is put back for the tests that follow.
                ServiceUtil.ServiceBaseAddress = address;
            }
        }

        /// <summary>
        /// xUnit calls this after each test in the class.
        /// </summary>
        public void Dispose()
        {
            // The windows of these tests are gone; their log subscriptions go too.
            LogProvider.Instance.NotifyLogChanged = null;
        }
    }
}
