using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.Signaling
{
    /// <summary>
    /// The Signaling target. Body {"cmd":"open","channelId":..,"token":..,"secretKey":..} opens a channel and
    /// answers {"address":..,"port":..}, its local endpoint; {"cmd":"close","channelId":..} closes it (404 if
    /// unknown). Anything else is 400.
    /// </summary>
    class SignalingProcHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public async Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            // Starts as 400 with an empty body. Only a valid open or close changes it, so bad
            // JSON, an unknown cmd or a missing field all answer 400.
            HttpStatusCode status = HttpStatusCode.BadRequest;
            string answer = string.Empty;
            try
            {
                string body;
                using (var reader = new StreamReader(request.Stream, Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }

                // Throws for invalid JSON or a body that is not an object. The catch below then
                // leaves 400.
                JObject json = JObject.Parse(body);
                // A missing property casts to null, which fails the checks below.
                string cmd = (string)json["cmd"];
                string channelId = (string)json["channelId"];
                string token = (string)json["token"];
                string secretKey = (string)json["secretKey"];
                // Only cmd and the channel id are logged, not the token or the secret key.
                LogDebug($"ProcessRequest() --> [{cmd}] channel [{channelId}].");

                if (cmd == "open" && !string.IsNullOrEmpty(channelId) && !string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(secretKey))
                {
                    // If Open throws, answer stays empty and the status stays 400.
                    IPEndPoint endPoint = SignalingReceiverManager.Instance.Open(channelId, token, secretKey);
                    answer = JsonConvert.SerializeObject(new { address = endPoint.Address.ToString(), port = endPoint.Port });
                    status = HttpStatusCode.OK;
                }
                else if (cmd == "close" && !string.IsNullOrEmpty(channelId))
                {
                    // 404 is returned only when Close returns false for a well-formed close.
                    status = SignalingReceiverManager.Instance.Close(channelId) ? HttpStatusCode.OK : HttpStatusCode.NotFound;
                }
            }
            catch (Exception e)
            {
                LogCritical("ProcessRequest() --> Error occurs.", e);
            }

            response.StatusCode = status;
            // The JSON content type is sent even when the body is empty.
            response.HttpHeaders = new Dictionary<string, string>() { { "Content-Type", "application/json" } };
            response.Stream = new MemoryStream(Encoding.UTF8.GetBytes(answer));
        }
    }
}
