using System;
using System.Net;
using System.Threading.Tasks;
using BRIVERIA.Galteno.P2pTransfer;
using Udt;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    public enum RdpSettingState
    {
        Ready = 0,
        NotAllowed,
        ChannelFailed,
    }

    class RelayProxyChannel : IDisposable
    {
        public RelayProxyChannel(WebSocketHandler connection) => throw new NotImplementedException();
        public void Dispose() { }
    }

    class RdpProxyHost
    {
        public RdpProxyHost(RelayProxyChannel channel) => throw new NotImplementedException();
        public event EventHandler Disposed;
        public void Start(int port) => throw new NotImplementedException();
    }

    class RdpTcpProxyServer : GaltenoLog
    {
        private static readonly Lazy<RdpTcpProxyServer> LazyInstance = new Lazy<RdpTcpProxyServer>(() => new RdpTcpProxyServer());
        public static RdpTcpProxyServer Instance => LazyInstance.Value;
        public bool IsStopped => throw new NotImplementedException();
        public int ListeningPort => throw new NotImplementedException();
        public bool Start(IPAddress ip, int port, string linkName, int rdpPort) => throw new NotImplementedException();
        public void SetActivityCheck() => throw new NotImplementedException();
        public void ActiveClose(string reason) => throw new NotImplementedException();
    }

    class P2pRdpProxyTask : P2pTransferTaskBase
    {
        public P2pRdpProxyTask(string taskId, string channelId, byte[] blob, string linkName) : base(P2pTransTaskType.RdpProxy, taskId, channelId, blob) { }
        public override Task DoWork(Socket worker) => throw new NotImplementedException();
        protected override void OnStopped() { }
        public override void OnTaskManagerException(Exception exception) { }
    }
}
