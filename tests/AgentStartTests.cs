using System.Windows.Forms;
using Xunit;

namespace com.sap.nw.nwbc.processagent.tests
{
    public class AgentStartTests
    {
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
    }
}
