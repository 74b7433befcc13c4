using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BRIVERIA.Galteno.P2pTransfer;
using Socket = Udt.Socket;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    /// <summary>
    /// A P2P remote desktop session: pumps bytes between its verified worker socket and the local
    /// RDP port until either side ends or the task is cancelled.
    /// </summary>
    class P2pRdpProxyTask : P2pTransferTaskBase
    {
        /// <summary>
        /// The standard RDP listening port. The connection always goes to loopback, so only a local
        /// service is reached.
        /// </summary>
        internal const int RdpPort = 3389;
        private readonly string _linkName;

        public P2pRdpProxyTask(string taskId, string channelId, byte[] blob, string linkName) : base(P2pTransTaskType.RdpProxy, taskId, channelId, blob)
        {
            _linkName = linkName;
        }

        public override async Task DoWork(Socket worker)
        {
            LogDebug($"DoWork() -> [{_linkName}] task [{Id}] forwarding to RDP port [{RdpPort}].");
            using (TcpClient rdp = new TcpClient())
            {
                try
                {
                    await rdp.ConnectAsync(IPAddress.Loopback, RdpPort).ConfigureAwait(false);
                    NetworkStream stream = rdp.GetStream();
                    // Closing the TCP client on cancellation makes the blocking Read in
                    // RdpToWorker fail, which ends that direction.
                    using (CancellationToken.Register(() => rdp.Close()))
                    {
                        // Both loops block a thread, hence Task.Run. WhenAny returns when either
                        // direction ends. The other loop stops once disposal closes rdp and the
                        // finally closes the worker.
                        await Task.WhenAny(Task.Run(() => WorkerToRdp(worker, stream)), Task.Run(() => RdpToWorker(stream, worker))).ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    // A failed connect to the RDP port also lands here. It is logged only at debug
                    // level and ends the session.
                    LogDebug("DoWork() -> " + e.Message);
                }
                finally
                {
                    // Closed on every path, so the peer always learns that the session ended.
                    worker.Close();
                }
            }
        }

        private static void WorkerToRdp(Socket worker, NetworkStream stream)
        {
            byte[] buffer = new byte[64 * 1024];
            int count;
            // A count of 0 or an exception ends this direction.
            while ((count = worker.Receive(buffer, 0, buffer.Length)) > 0)
            {
                stream.Write(buffer, 0, count);
            }
        }

        private static void RdpToWorker(NetworkStream stream, Socket worker)
        {
            byte[] buffer = new byte[64 * 1024];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                worker.Send(buffer, 0, count);
            }
        }

        protected override void OnStopped()
        {
            LogDebug($"OnStopped() -> task [{Id}] stopped.");
        }

        public override void OnTaskManagerException(Exception exception)
        {
            // Only logs; no state is kept for an exception raised by the task manager.
            LogCritical($"OnTaskManagerException() -> task [{Id}].", exception);
        }
    }
}
