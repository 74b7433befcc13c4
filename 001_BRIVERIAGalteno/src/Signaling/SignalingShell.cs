using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.Signaling
{
    class SignalingReceiverManager : GaltenoLog
    {
        private static readonly Lazy<SignalingReceiverManager> LazyInstance = new Lazy<SignalingReceiverManager>(() => new SignalingReceiverManager());
        public static SignalingReceiverManager Instance => LazyInstance.Value;
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public bool IsConnected(string channelId) => throw new NotImplementedException();
        public bool RegisterFailClosedHandler(string channelId, EventHandler<string> handler) => throw new NotImplementedException();
        public System.Net.Sockets.Socket GetSocket(string channelId) => throw new NotImplementedException();
        public SecureString GetSecretKey(string channelId) => throw new NotImplementedException();
        public SecureString GetToken(string channelId) => throw new NotImplementedException();
        public IPEndPoint GetLocalEndPoint(string channelId) => throw new NotImplementedException();
    }

    class SignalingSender
    {
    }

    class SignalingProcHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx) => throw new NotImplementedException();
    }
}

namespace BRIVERIA.Galteno.Signaling.Security
{
    public static class SignalingSecurity
    {
        public static string ConvertToUNSecureString(this SecureString secureString) => throw new NotImplementedException();
    }
}
