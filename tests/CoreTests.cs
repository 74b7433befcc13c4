using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;

namespace Galteno.Tests
{
    [Collection("Core")]
    public class CoreTests
    {
        /// <summary>
        /// The dbgsetting file that the Core constructor reads is placed in this folder.
        /// </summary>
        private static string DataFolder => KnownFolders.GetPath(KnownFolder.ProgramData) + "\\BRIVERIA\\BRIVERIA System Control Interface\\LinktoMyBRIVERIA";

        [Fact]
        public async Task RelayedRequestReachesItsHandlerAndComesBack()
        {
            using (var client = new HttpClient())
            {
                var answer = await client.PostAsync(new Uri(CloudStandIn.Url, "relay/Rdp"), new ByteArrayContent(new byte[0]));
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                Assert.Equal("Test InProcHandler [RdpProxyHandler]", await answer.Content.ReadAsStringAsync());

                // No handler is registered for this first URL segment, so ProcessAsync answers 404
                // without creating one.
                var unknown = await client.PostAsync(new Uri(CloudStandIn.Url, "relay/NoSuchTarget"), new ByteArrayContent(new byte[0]));
                Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            }
        }

        [Fact]
        public void RegisterCommandFailsWhenTheCloudCannotBeReached()
        {
            // FreePort gives a port with no listener, so registration cannot reach a server.
            // RegisterCommand reports that as nonzero.
            Core.Instance.UpdateServerUrl($"http://127.0.0.1:{CloudStandIn.FreePort()}/");
            Assert.NotEqual(0, Core.Instance.RegisterCommand(CloudStandIn.ProviderCusid, "provider@localhost", "ticket", "Galteno", "Galteno.Tests"));
            Assert.False(Core.Instance.connected_state);
            CloudStandIn.Register();
            Assert.True(Core.Instance.connected_state);
        }

        /// <summary>
        /// A stream that gives nothing until the request is cancelled.
        /// </summary>
        private class StalledStream : MemoryStream
        {
            /// <summary>
            /// The read ends only when its token is cancelled. ContinueWith then yields 0 bytes,
            /// which reads as end of stream rather than as an exception. That keeps the upload
            /// counted as a file task until it is stopped.
            /// </summary>
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                return Task.Delay(Timeout.Infinite, cancellationToken).ContinueWith(t => 0);
            }
        }

        [Fact]
        public async Task RelayFileTasksAreCountedStoppedAndSkipFlagIsHeld()
        {
            CloudStandIn.Register();
            // The connector is a private field of Core, so it is reached by reflection.
            var connector = (RelayServerConnector)typeof(Core).GetField("_connector", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Core.Instance);
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var upload = Task.Run(() => connector.ProcessAsync(new OnPremiseTargetRequest
            {
                Url = "upload/file",
                HttpHeaders = new System.Collections.Generic.Dictionary<string, string> { { "tofolder", folder }, { "tempname", "part" }, { "Content-Length", "10" } },
                Stream = new StalledStream(),
            }));

            // The upload starts on another thread, so this polls for up to 50 × 100 ms = 5 s.
            for (int i = 0; i < 50 && Core.Instance.GetRelayFileTaskCount() == 0; i++)
            {
                await Task.Delay(100);
            }
            Assert.Equal(1, Core.Instance.GetRelayFileTaskCount());
            Assert.True(Core.Instance.StopRelayFileTask());
            Assert.Equal(0, Core.Instance.GetRelayFileTaskCount());
            // Stopping cancelled the stalled read, so the upload returns.
            await upload;

            // The return value follows the flag just set, not the success of the call.
            Assert.True(Core.Instance.SetSkipOnCloseLoginTask(true));
            Assert.True(connector.SkipOnCloseLoginTask);
            Assert.False(Core.Instance.SetSkipOnCloseLoginTask(false));
            Assert.False(connector.SkipOnCloseLoginTask);
        }

        [Theory]
        [InlineData("{\"dbg_server\":\"http://127.0.0.1:1/\",\"dbg_no_zas\":\"1\",\"dbg_apptype\":\"7\",\"dbg_msft_cc\":\"on\",\"dbg_wow_resume\":\"1\"}", "http://127.0.0.1:1/", "1", 7, "1", true)]
        [InlineData("{\"dbg_apptype\":\"seven\",\"dbg_msft_cc\":\"off\"}", null, "", -1, "0", false)]
        [InlineData("not json", null, "", -1, "0", false)]
        public void DebugSettingsAreReadAtConstruction(string dbgsetting, string server, string noZas, int appType, string wowResume, bool msftGeo)
        {
            string path = DataFolder + "\\dbgsetting";
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(path, dbgsetting);
            // The flag is static and outlives each Core, so it is cleared before and after. Only
            // the constructor may turn it on.
            IP2CountryHelper.use_msft_geo_location = false;
            try
            {
                // The nonPublic argument lets a second Core be built beside Core.Instance, and it
                // reads the file again.
                var core = (Core)Activator.CreateInstance(typeof(Core), true);
                string serverUrl = (string)typeof(Core).GetField("current_serverURL", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(core);
                Assert.Equal(server ?? Constants.zA_default_baseUrl.AbsoluteUri, serverUrl);
                Assert.Equal(noZas, core.m_no_zas_dbg);
                Assert.Equal(appType, core.m_dbg_apptype_num);
                Assert.Equal(wowResume, core.m_dbg_wow_resume);
                Assert.Equal(msftGeo, IP2CountryHelper.use_msft_geo_location);
            }
            finally
            {
                File.Delete(path);
                IP2CountryHelper.use_msft_geo_location = false;
            }
        }

        [Fact]
        public void DeviceUUIDComesFromStoreThenRegistryThenIsGeneratedAndKept()
        {
            const string section = "CommonInformation";
            string kept = ConfigureManager.Instance.GetConfig(section, "DeviceUUID");
            try
            {
                // Lookup order: a stored value wins, then the registry's RandomUUID, then a newly
                // generated id.
                ConfigureManager.Instance.SetConfig(section, "DeviceUUID", "stored-uuid");
                Assert.Equal("stored-uuid", Core.Instance.GetDeviceUUID());

                // HKLM is written through the 64-bit view whatever the process bitness. Writing
                // under HKLM needs administrator rights.
                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA\Config"))
                {
                    key.SetValue("RandomUUID", "registry-uuid");
                }
                ConfigureManager.Instance.SetConfig(section, "DeviceUUID", "");
                Assert.Equal("registry-uuid", Core.Instance.GetDeviceUUID());
                // A value taken from the registry is also written back to the store.
                Assert.Equal("registry-uuid", ConfigureManager.Instance.GetConfig(section, "DeviceUUID"));

                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA\Config"))
                {
                    key.DeleteValue("RandomUUID");
                }
                ConfigureManager.Instance.SetConfig(section, "DeviceUUID", "");
                string generated = Core.Instance.GetDeviceUUID();
                Assert.StartsWith("Q", generated);
                Assert.Equal(generated, Core.Instance.GetDeviceUUID());

                // The store survives a restart: a new store reads the same file.
                ConfigureManager.Instance.Init("Galteno");
                Assert.Equal(generated, ConfigureManager.Instance.GetConfig(section, "DeviceUUID"));
            }
            finally
            {
                // This puts back the id the machine had before the test.
                ConfigureManager.Instance.SetConfig(section, "DeviceUUID", kept);
            }
        }
    }
}
