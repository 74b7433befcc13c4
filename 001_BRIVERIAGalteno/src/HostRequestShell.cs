using System;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.MappingReq
{
    class MappingReqProcHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx) => throw new NotImplementedException();
    }
}

namespace BRIVERIA.Galteno.Notification
{
    class NotificationReqProcHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx) => throw new NotImplementedException();
    }
}

namespace BRIVERIA.Galteno.Binding
{
    class PairDeviceBindingProcHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx) => throw new NotImplementedException();
    }
}
