using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.MappingReq
{
    /// <summary>
    /// Target MappingReq: raises Core's mappingRequestEvent with what the request carries.
    /// </summary>
    class MappingReqProcHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public async Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            using (StreamReader reader = new StreamReader(request.Stream, Encoding.UTF8))
            {
                // The whole body is read before the event is raised, so handlers get it as one
                // string. It is always decoded as UTF-8, whatever the request headers say.
                string body = await reader.ReadToEndAsync();
                LogDebug($"MappingReqProcHandler [{request.Url}]");
                Core.Instance.RaiseMappingRequest(new HostRequestEventArgs { Url = request.Url, Headers = request.HttpHeaders, Body = body });
            }
            // This is reached only if raising the event did not throw. The status does not depend
            // on what the handlers did.
            response.StatusCode = System.Net.HttpStatusCode.OK;
        }
    }
}
