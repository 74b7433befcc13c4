using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    /// <summary>
    /// This PC's end of a relayed remote desktop session: connects to the local RDP port and pumps
    /// bytes between it and the channel; Disposed is raised once when either side ends.
    /// </summary>
    class RdpProxyHost : GaltenoLog
    {
        private readonly RelayProxyChannel _channel;
        private TcpClient _rdp;
        /// <summary>
        /// 0 until the first Dispose. The atomic exchange to 1 makes teardown and Disposed run
        /// once, even when pump end, channel close and write failure race.
        /// </summary>
        private int _disposed;

        public RdpProxyHost(RelayProxyChannel channel)
        {
            _channel = channel;
        }

        public event EventHandler Disposed;

        public void Start(int port)
        {
            try
            {
                _rdp = new TcpClient();
                _rdp.Connect(IPAddress.Loopback, port);
                NetworkStream stream = _rdp.GetStream();
                // Channel data is written synchronously on the thread raising DataReceived. A
                // failed write ends the whole session.
                _channel.DataReceived += (s, data) =>
                {
                    try
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    catch (Exception)
                    {
                        Dispose();
                    }
                };
                // Handlers are never detached. After disposal a write fails, and the repeated
                // Dispose returns at once.
                _channel.Closed += (s, e) => Dispose();
                // Not awaited. PumpToChannel catches read and send errors itself and then
                // disposes.
                Task.Run(() => PumpToChannel(stream));
                LogDebug($"Start() -> connected to RDP port [{port}].");
            }
            catch (Exception e)
            {
                LogCritical($"Start() -> failed to connect to RDP port [{port}].", e);
                // When the connect fails, Disposed is raised before Start returns. The channel
                // handlers are not attached yet.
                Dispose();
            }
        }

        private async Task PumpToChannel(NetworkStream stream)
        {
            byte[] buffer = new byte[64 * 1024];
            try
            {
                int count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    // A refused send is treated like end of stream.
                    if (!await _channel.SendAsync(buffer, count).ConfigureAwait(false))
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                LogDebug("PumpToChannel() -> " + e.Message);
            }
            // Reached on end of stream, a refused send or an error. Each of these ends the
            // session.
            Dispose();
        }

        private void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }
            _rdp?.Close();
            LogDebug("Dispose() -> session ended.");
            // Raised on whichever thread made the first Dispose call.
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }
}
