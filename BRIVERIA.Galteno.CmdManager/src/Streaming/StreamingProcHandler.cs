using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.Streaming
{
    /// <summary>
    /// Target "Streaming": the request body is the path of a file to stream. The file is registered
    /// under a new id in Core.StreamingList and the streaming server is started; the answer is JSON,
    /// {"Port": port, "Id": id} (play it at https://localhost:port/Streaming/Play/id), or a 500 with
    /// {"Error": text} when the server cannot start.
    /// </summary>
    class StreamingProcHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public async Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            string filePath;
            using (StreamReader reader = new StreamReader(request.Stream, Encoding.UTF8))
            {
                filePath = (await reader.ReadToEndAsync().ConfigureAwait(false)).Trim();
            }

            string fileNameId = Guid.NewGuid().ToString("N");
            Core.Instance.StreamingList[fileNameId] = filePath;
            LogDebug($"StreamingProcHandler.ProcessRequest() -> [{fileNameId}] {filePath}");

            object answer;
            if (Core.Instance.StartStreamingServer())
            {
                response.StatusCode = HttpStatusCode.OK;
                answer = new { Port = Core.Instance.StreamingServerPort, Id = fileNameId };
            }
            else
            {
                // Without a server the id can never be played.
                Core.Instance.StreamingList.TryRemove(fileNameId, out _);
                LogCritical("StreamingProcHandler.ProcessRequest() -> the streaming server did not start.");
                response.StatusCode = HttpStatusCode.InternalServerError;
                answer = new { Error = "Start Streaming Server failed" };
            }

            response.HttpHeaders = new Dictionary<string, string>() { { "Content-Type", "application/json" } };
            response.Stream = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)));
        }
    }
}
