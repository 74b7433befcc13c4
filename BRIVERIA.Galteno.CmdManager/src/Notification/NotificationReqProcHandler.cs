using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.Notification
{
    /// <summary>
    /// Target SendNotification/{eventId}: hands the event id and the request body to the host's
    /// notification interface (Core.SendNotificationAsync) and answers the outcome.
    /// </summary>
    class NotificationReqProcHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public async Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            string eventId = request.Url.Split('/', '?').ElementAtOrDefault(1) ?? string.Empty;
            byte[] content;
            using (MemoryStream body = new MemoryStream())
            {
                await request.Stream.CopyToAsync(body);
                content = body.ToArray();
            }

            try
            {
                await Core.Instance.SendNotificationAsync(eventId, content);
                response.StatusCode = System.Net.HttpStatusCode.OK;
            }
            catch (Exception ee)
            {
                // The host set no notification interface (NullReferenceException) or its interface failed.
                LogCritical($"SendNotificationAsync [{eventId}] failed.", ee);
                response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                response.Stream = new MemoryStream(Encoding.UTF8.GetBytes(ee.Message));
            }
        }
    }
}
