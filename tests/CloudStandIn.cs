using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BRIVERIA.Galteno;
using Thinktecture.Relay.OnPremiseConnector;
using Xunit;

// Core.Instance, its configuration and the files under ProgramData are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galteno.Tests
{
    /// <summary>
    /// The tests that share Core.Instance; the cloud stand-in stops when they are done.
    /// </summary>
    [CollectionDefinition("Core")]
    public class CoreCollection : ICollectionFixture<CoreCollection.CloudStopper>
    {
        public class CloudStopper : IDisposable
        {
            public void Dispose()
            {
                if (CloudStandIn.Started)
                {
                    CloudStandIn.Stop();
                }
            }
        }
    }

    /// <summary>
    /// Starts the cloud stand-in (stubs/RelayServer) once for the test run on a free loopback port
    /// and registers Core.Instance with it as the provider.
    /// </summary>
    public static class CloudStandIn
    {
        public const string ProviderCusid = "provider-cusid";

        private static readonly Lazy<Uri> LazyUrl = new Lazy<Uri>(Start);

        private static Process _process;

        public static Uri Url => LazyUrl.Value;

        public static bool Started => LazyUrl.IsValueCreated;

        public static void Stop()
        {
            _process.Kill();
            _process.WaitForExit();
        }

        public static string RepoRoot => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A connector that is never connected, with the targets Core registers (its own
        /// SetupOnPremiseTarget): a test hands it requests as the relay would.
        /// </summary>
        public static RelayServerConnector CoreTargets()
        {
            var connector = new RelayServerConnector(new Uri("http://127.0.0.1:1/"), "test", "ticket", TimeSpan.FromMinutes(1));
            typeof(Core).GetMethod("SetupOnPremiseTarget", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Core.Instance, new object[] { connector });
            return connector;
        }

        /// <summary>
        /// Registers Core with the cloud stand-in again, so a test that changed the server URL leaves
        /// a working connection behind.
        /// </summary>
        public static void Register()
        {
            RegisterAt(Url);
        }

        private static void RegisterAt(Uri url)
        {
            Core.Instance.UpdateServerUrl(url.AbsoluteUri);
            Assert.Equal(0, Core.Instance.RegisterCommand(ProviderCusid, "provider@localhost", "ticket", "Galteno", "Galteno.Tests"));
        }

        private static Uri Start()
        {
            int port = FreePort();
            string server = Path.Combine(RepoRoot, "stubs", "RelayServer", "bin", "Debug", "net10.0", "RelayServer.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" --urls http://127.0.0.1:{port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    {
                        break;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            var url = new Uri($"http://127.0.0.1:{port}/");
            RegisterAt(url);
            return url;
        }
    }
}
