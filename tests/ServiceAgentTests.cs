using System.Runtime.InteropServices;
using System.Text;
using BRIVERIA.Galteno;
using Xunit;

namespace Galteno.Tests
{
    // Through Core and GaltenoAgent with the native stand-in (libGaltenoServiceAgent.so) loaded.
    [Collection("Core")]
    public class ServiceAgentTests
    {
        // The stand-in's record of the last request (cmd 0 and -1 when none came since the last take).
        [DllImport("libGaltenoServiceAgent.so", CallingConvention = CallingConvention.Cdecl)]
        private static extern int TakeLastAgentRequest(out int cmd, byte[] buf, int cap);

        private static (int cmd, byte[] data) TakeRequest()
        {
            var buf = new byte[1024];
            int len = TakeLastAgentRequest(out int cmd, buf, buf.Length);
            System.Array.Resize(ref buf, System.Math.Max(len, 0));
            return (cmd, len < 0 ? null : buf);
        }

        [Fact]
        public void GetZasInfoReadsVersionAndPathFromTheAgent()
        {
            Core.Instance.GetZasInfo(out string ver, out string path);

            Assert.Equal("1.2.3.4", ver);
            Assert.Equal("C:\\Program Files\\BRIVERIA\\ZAS", path);
        }

        [Fact]
        public void SetFilePermissionForAgentSendsTheNullTerminatedUtf16Path()
        {
            // Clears any request left by an earlier test, so the next take sees only this call's.
            TakeRequest();

            Assert.True(GaltenoAgent.Instance.SetFilePermissionForAgent("C:\\Users\\Zoë\\a.txt"));

            var (cmd, data) = TakeRequest();
            Assert.Equal(14, cmd);
            // Encoding.Unicode is UTF-16 little-endian, so the trailing "\0" adds two zero bytes
            // after the path.
            Assert.Equal(Encoding.Unicode.GetBytes("C:\\Users\\Zoë\\a.txt\0"), data);
        }

        [Theory]
        [InlineData("{\"ui_connected_state\":true}", true)]
        [InlineData("{}", false)]
        public void UiStateFromRecoverySettingsDecidesWhetherTheAgentIsAsked(string settings, bool connected)
        {
            try
            {
                Core.Instance.ReadRecoverySettingJson(settings);
                Assert.Equal(connected, RecoveryManager.Instance._ui_connected_state);
                TakeRequest();

                Core.Instance.NotifyBriveriaNearUiState();
                var (cmd, data) = TakeRequest();
                Assert.Equal(connected ? (int)ServiceRpcCmd.RPC_CMD_NOTIFY_BRIVERIA_NEAR_UI_STATE : 0, cmd);
                Assert.Equal(connected ? new byte[] { 1 } : null, data);

                // Asked, the agent answers the byte 1; not asked, the UI counts as connected.
                Assert.True(Core.Instance.GetCallGetUiConnectedState(out bool value));
                Assert.True(value);
                Assert.Equal(connected ? (int)ServiceRpcCmd.RPC_CMD_GET_UI_CONNECTED_STATE : 0, TakeRequest().cmd);

                Assert.True(Core.Instance.SetRecoveryDataToService("data"));
                Assert.Equal(connected ? (int)ServiceRpcCmd.RPC_CMD_SET_RECOVERY_DATA_TO_SERVICE : 0, TakeRequest().cmd);
            }
            finally
            {
                // Runs even on failure, so the UI state doesn't carry over to other tests sharing
                // Core.
                Core.Instance.ReadRecoverySettingJson("{}");
            }
        }

        [Fact]
        public void IsDesktopInputReceivedReadsTheAgentsJson()
        {
            Assert.True(Core.Instance.IsDesktopInputReceived());
        }

        [Fact]
        public void WowDisableWithNoSupportedAdapterCallsNoTool()
        {
            // This machine's adapters are none of Intel/Qualcomm/Realtek Wi-Fi or Realtek Ethernet.
            var network = NetworkEventManger.Instance;
            Assert.False(network.SupportIntelWoW || network.SupportQualcommWoW || network.SupportRtkEthWoW || network.SupportRtkWIFIWoW);
            TakeRequest();

            Assert.True(Core.Instance.WowDisable());
            // Command 0 means the agent got no request at all.
            Assert.Equal(0, TakeRequest().cmd);
        }
    }
}
