using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;

namespace Galteno.Tests
{
    [Collection("Core")]
    public class HostRequestTests
    {
        /// <summary>
        /// Each call builds a fresh connector. deviceID is sent mixed-case, and the event's headers
        /// are read back as "deviceid".
        /// </summary>
        private static async Task<IOnPremiseTargetResponse> ProcessAsync(string url, string body)
        {
            return await CloudStandIn.CoreTargets().ProcessAsync(new OnPremiseTargetRequest
            {
                Url = url,
                HttpHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "deviceID", "phone-1" } },
                Stream = new MemoryStream(Encoding.UTF8.GetBytes(body)),
            });
        }

        [Theory]
        [InlineData("MappingReq", true)]
        [InlineData("LoginV1_5", false)]
        [InlineData("PairNewDevice", false)]
        public async Task MappingAndPairingRequestsRaiseTheirCoreEvent(string target, bool mapping)
        {
            // Both events are hooked so the test shows that only the one matching the route fires.
            HostRequestEventArgs mapped = null, paired = null;
            EventHandler onMapping = (s, e) => mapped = (HostRequestEventArgs)e;
            EventHandler onPairing = (s, e) => paired = (HostRequestEventArgs)e;
            Core.Instance.mappingRequestEvent += onMapping;
            Core.Instance.pairDeviceRequestEvent += onPairing;
            try
            {
                var response = await ProcessAsync(target + "/request", "{\"code\":\"1234\"}");

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                HostRequestEventArgs raised = mapping ? mapped : paired;
                Assert.Null(mapping ? paired : mapped);
                Assert.Equal(target + "/request", raised.Url);
                Assert.Equal("phone-1", raised.Headers["deviceid"]);
                Assert.Equal("{\"code\":\"1234\"}", raised.Body);
            }
            finally
            {
                // Core.Instance outlives the test, so the handlers are detached in finally.
                Core.Instance.mappingRequestEvent -= onMapping;
                Core.Instance.pairDeviceRequestEvent -= onPairing;
            }
        }

        [Fact]
        public async Task NotificationReachesTheHostInterface()
        {
            string eventId = null, text = null;
            Core.Instance.SetNotificationInterface((id, content) =>
            {
                eventId = id;
                text = Encoding.UTF8.GetString(content);
                return Task.CompletedTask;
            });

            var response = await ProcessAsync("SendNotification/UploadStart", "C:\\Users\\a.txt");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("UploadStart", eventId);
            Assert.Equal("C:\\Users\\a.txt", text);
        }

        [Fact]
        public async Task NotificationWithoutHostInterfaceAnswersTheFailure()
        {
            // With no interface set, the request answers 500 and the body carries the exception's
            // message.
            Core.Instance.SetNotificationInterface(null);

            var response = await ProcessAsync("SendNotification/UploadStart", "text");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // "Object reference" is the start of a NullReferenceException's message.
            Assert.Contains("Object reference", new StreamReader(response.Stream).ReadToEnd());
        }
    }
}
