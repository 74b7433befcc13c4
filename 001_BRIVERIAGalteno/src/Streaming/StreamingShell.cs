using System;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.Streaming
{
    class StreamingProcHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx) => throw new NotImplementedException();
    }

    class StreamingRelayProxyServerMgr : GaltenoLog
    {
        private static readonly Lazy<StreamingRelayProxyServerMgr> LazyInstance = new Lazy<StreamingRelayProxyServerMgr>(() => new StreamingRelayProxyServerMgr());
        public static StreamingRelayProxyServerMgr Instance => LazyInstance.Value;
        public void CloseAll(string reason) { }
    }

    class StreamingTcpProxyServerMgr : GaltenoLog
    {
        private static readonly Lazy<StreamingTcpProxyServerMgr> LazyInstance = new Lazy<StreamingTcpProxyServerMgr>(() => new StreamingTcpProxyServerMgr());
        public static StreamingTcpProxyServerMgr Instance => LazyInstance.Value;
        public void CloseAllProxyServer(string reason) { }
    }

    class StreamingProxyClientTask
    {
    }
}
