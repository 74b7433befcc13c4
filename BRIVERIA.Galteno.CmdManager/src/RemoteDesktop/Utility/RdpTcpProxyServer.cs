using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    /// <summary>
    /// The TCP end of a P2P remote desktop session: listens on the channel's local address and
    /// forwards each accepted connection to the local RDP port. It closes itself when no client has
    /// been connected for ActivityTimeout since Start or the last SetActivityCheck.
    /// </summary>
    class RdpTcpProxyServer : GaltenoLog
    {
        /// <summary>
        /// A single instance per process.
        /// </summary>
        private static readonly Lazy<RdpTcpProxyServer> LazyInstance = new Lazy<RdpTcpProxyServer>(() => new RdpTcpProxyServer());
        public static RdpTcpProxyServer Instance => LazyInstance.Value;

        /// <summary>
        /// For example, after Start the timer fires two minutes later. If no session is open then,
        /// the server closes.
        /// </summary>
        public static readonly TimeSpan ActivityTimeout = TimeSpan.FromMinutes(2);

        private readonly object _lock = new object();
        /// <summary>
        /// Used as a concurrent set, with the same client as key and value. Forward changes it
        /// without taking _lock.
        /// </summary>
        private readonly ConcurrentDictionary<TcpClient, TcpClient> _sessions = new ConcurrentDictionary<TcpClient, TcpClient>();
        private TcpListener _listener;
        private Timer _activityTimer;

        private RdpTcpProxyServer() { }

        public bool IsStopped
        {
            get
            {
                lock (_lock)
                {
                    // True before the first Start, after a failed Start and after ActiveClose.
                    return _listener == null;
                }
            }
        }

        public int ListeningPort { get; private set; }

        public bool Start(IPAddress ip, int port, string linkName, int rdpPort)
        {
            lock (_lock)
            {
                try
                {
                    _listener = new TcpListener(ip, port);
                    _listener.Start();
                    // Read from the bound endpoint, so passing port 0 yields the port the system
                    // picked.
                    ListeningPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
                    LogCritical($"Start() -> [{linkName}] listening on [{ip}:{ListeningPort}], forwarding to RDP port [{rdpPort}].");
                    // Not awaited. The loop ends when the listener is stopped and
                    // AcceptTcpClientAsync throws.
                    _ = AcceptLoop(_listener, rdpPort);
                    SetActivityCheck();
                    return true;
                }
                catch (Exception e)
                {
                    LogCritical("Start() -> failed.", e);
                    // The server stays stopped. ListeningPort keeps whatever value it had before.
                    _listener = null;
                    return false;
                }
            }
        }

        public void SetActivityCheck()
        {
            lock (_lock)
            {
                // Each call replaces the pending timer, so the timeout counts from the latest
                // call. The infinite period makes it fire once.
                _activityTimer?.Dispose();
                _activityTimer = new Timer(_ =>
                {
                    // Checked only when the timer fires. Sessions that opened and closed before
                    // then do not keep the server open, and there is no later check unless
                    // SetActivityCheck is called again.
                    if (_sessions.IsEmpty)
                    {
                        ActiveClose("SetActivityCheck");
                    }
                }, null, ActivityTimeout, Timeout.InfiniteTimeSpan);
            }
        }

        public void ActiveClose(string reason)
        {
            lock (_lock)
            {
                LogCritical($"ActiveClose() -> by [{reason}].");
                _activityTimer?.Dispose();
                _activityTimer = null;
                // Stopping the listener makes the pending accept throw, which ends AcceptLoop.
                _listener?.Stop();
                _listener = null;
                // Keys is a snapshot, so Forward may remove entries during the loop. Closing each
                // client ends its copies.
                foreach (TcpClient client in _sessions.Keys)
                {
                    client.Close();
                }
            }
        }

        /// <summary>
        /// Takes the listener as a parameter, so the loop keeps its own listener after _listener is
        /// cleared or replaced.
        /// </summary>
        private async Task AcceptLoop(TcpListener listener, int rdpPort)
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    _ = Forward(client, rdpPort);
                }
            }
            catch (Exception e)
            {
                LogDebug("AcceptLoop() -> ended: " + e.Message);
            }
        }

        private async Task Forward(TcpClient client, int rdpPort)
        {
            // Registered before the RDP connect, so an idle check counts a connecting session and
            // ActiveClose can close it.
            _sessions[client] = client;
            using (TcpClient rdp = new TcpClient())
            {
                try
                {
                    await rdp.ConnectAsync(IPAddress.Loopback, rdpPort).ConfigureAwait(false);
                    NetworkStream clientStream = client.GetStream();
                    NetworkStream rdpStream = rdp.GetStream();
                    // The session ends when either direction ends; closing both stops the other.
                    await Task.WhenAny(clientStream.CopyToAsync(rdpStream), rdpStream.CopyToAsync(clientStream)).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    LogDebug("Forward() -> " + e.Message);
                }
            }
            // Runs on every path, including a failed RDP connect. The rdp side has already been
            // closed by the using block.
            _sessions.TryRemove(client, out _);
            client.Close();
        }
    }
}
