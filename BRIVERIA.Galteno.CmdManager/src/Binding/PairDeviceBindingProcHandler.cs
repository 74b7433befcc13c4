using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.Binding
{
    /// <summary>
    /// Targets LoginV1_5 and PairNewDevice: raises Core's pairDeviceRequestEvent with what the
    /// request carries; the URL tells the host which target it came through.
    /// </summary>
    class PairDeviceBindingProcHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public async Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            using (StreamReader reader = new StreamReader(request.Stream, Encoding.UTF8))
            {
                string body = await reader.ReadToEndAsync();
                LogDebug($"PairDeviceBindingProcHandler [{request.Url}]");
                Core.Instance.RaisePairDeviceRequest(new HostRequestEventArgs { Url = request.Url, Headers = request.HttpHeaders, Body = body });
            }
            response.StatusCode = System.Net.HttpStatusCode.OK;
        }
    }
}
