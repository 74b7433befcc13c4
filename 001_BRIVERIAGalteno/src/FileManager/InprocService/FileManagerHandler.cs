using System;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.FileManager.InProcService
{
    class FileManagerHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx) => throw new NotImplementedException();
    }
}
