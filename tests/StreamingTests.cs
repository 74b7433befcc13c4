using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.Streaming;
using Newtonsoft.Json.Linq;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;

namespace Galteno.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which these need because they share
    /// Core.Instance and its StreamingList.
    /// </summary>
    [Collection("Core")]
    public class StreamingTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Byte i wraps at 256, so each offset has a known value and a served range can be checked
        /// by content.
        /// </summary>
        private readonly byte[] _data = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();

        public StreamingTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Recursive, so the files registered in StreamingList go too.
            Directory.Delete(_folder, true);
        }

        private string AddFile(string name)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllBytes(path, _data);
            string id = Guid.NewGuid().ToString("N");
            Core.Instance.StreamingList[id] = path;
            return id;
        }

        // StreamingController.Play through Web API's in-memory server with Core's route template
        // (Mono cannot serve the HTTPS self-host reliably).
        private static async Task<HttpResponseMessage> PlayAsync(string id, RangeHeaderValue range = null)
        {
            var config = new HttpConfiguration();
            // Same template as Core, so "Streaming/Play/{id}" reaches StreamingController.Play
            // with fileNameId set to the id.
            config.Routes.MapHttpRoute(name: "StreamingApi", routeTemplate: "{controller}/{action}/{fileNameId}");
            using (var client = new HttpClient(new HttpServer(config)))
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/Streaming/Play/" + id);
                request.Headers.Range = range;
                return await client.SendAsync(request);
            }
        }

        [Fact]
        public async Task StreamingTargetRegistersFileAndStartsServerWithCloudCertificateAndBinding()
        {
            string bindings = Path.Combine(_folder, "netsh-sslcert");
            // The stub directory goes first in PATH so its netsh is found before any other. It
            // records bindings in NETSH_SSLCERT_FILE as "ip:port thumbprint" lines.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(CloudStandIn.RepoRoot, "stubs", "netsh") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("NETSH_SSLCERT_FILE", bindings);
            CloudStandIn.Register();

            string path = Path.Combine(_folder, "clip.mp4");
            File.WriteAllBytes(path, _data);
            async Task<OnPremiseTargetResponse> RequestStreaming()
            {
                // The request body is the file path in UTF-8; the answer is JSON holding the new
                // Id and the server's Port.
                var request = new OnPremiseTargetRequest { Url = "Streaming", HttpHeaders = new System.Collections.Generic.Dictionary<string, string>(), Stream = new MemoryStream(Encoding.UTF8.GetBytes(path)) };
                var answered = new OnPremiseTargetResponse();
                await new StreamingProcHandler().ProcessRequest(request, answered, CancellationToken.None, null);
                return answered;
            }

            var response = await RequestStreaming();
            // Only one retry: a second failure falls through to the OK assertion.
            if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                // Mono's self-host now and then fails its open (NullReferenceException in BeginAcceptChannel,
                // a Mono limit); Core lets go of the unopened server and opens one again on the next request.
                response = await RequestStreaming();
            }

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            JObject answer = JObject.Parse(new StreamReader(response.Stream).ReadToEnd());
            string id = (string)answer["Id"];
            Assert.Equal(path, Core.Instance.StreamingList[id]);
            Assert.Equal(Core.Instance.StreamingServerPort, (int)answer["Port"]);

            // netsh bound the port to the certificate the cloud sent, which is in the machine store
            // (a retried open leaves the first port's binding beside it).
            string[] binding = File.ReadAllLines(bindings).Select(line => line.Split(' ')).Single(b => b[0] == $"127.0.0.1:{answer["Port"]}");
            // Single() would throw if the port were bound twice; the thumbprint in field 1 must be
            // in LocalMachine\My.
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            Assert.NotEmpty(store.Certificates.Find(X509FindType.FindByThumbprint, binding[1], false));
            store.Close();

            Assert.Equal(_data, await (await PlayAsync(id)).Content.ReadAsByteArrayAsync());
        }

        [Theory]
        [InlineData("clip.mp4", "video/mp4")]
        [InlineData("CLIP.MKV", "video/webm")]
        [InlineData("clip.bin", "application/octet-stream")]
        public async Task PlayServesTheWholeFileWithTheMimeOfItsExtension(string name, string mime)
        {
            var response = await PlayAsync(AddFile(name));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Byte ranges are advertised even when the whole file is sent.
            Assert.Contains("bytes", response.Headers.AcceptRanges);
            Assert.Equal(mime, response.Content.Headers.ContentType.MediaType);
            Assert.Equal(_data.Length, response.Content.Headers.ContentLength);
            Assert.Equal(_data, await response.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task PlayServesAByteRange()
        {
            var response = await PlayAsync(AddFile("clip.mp4"), new RangeHeaderValue(100, 199));

            Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
            // The range is inclusive, so 100-199 is 100 bytes; the total after the slash is the
            // file's 1000 bytes.
            Assert.Equal("bytes 100-199/1000", response.Content.Headers.ContentRange.ToString());
            Assert.Equal("video/mp4", response.Content.Headers.ContentType.MediaType);
            Assert.Equal(_data.Skip(100).Take(100).ToArray(), await response.Content.ReadAsByteArrayAsync());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task PlayAnswersNotFoundForAnUnknownIdOrAGoneFile(bool registered)
        {
            string id = Guid.NewGuid().ToString("N");
            if (registered)
            {
                id = AddFile("gone.mp4");
                // The id stays registered but its file is gone; both cases must answer 404.
                File.Delete(Core.Instance.StreamingList[id]);
            }

            Assert.Equal(HttpStatusCode.NotFound, (await PlayAsync(id)).StatusCode);
        }

        [Fact]
        public async Task PlayRefusesARangeUnitOtherThanBytes()
        {
            var range = new RangeHeaderValue(0, 9) { Unit = "items" };
            var response = await PlayAsync(AddFile("clip.mp4"), range);

            Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, response.StatusCode);
            // The unsatisfiable form carries only the total length.
            Assert.Equal("bytes */1000", response.Content.Headers.ContentRange.ToString());
        }
    }
}
