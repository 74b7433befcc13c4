// Stand-in for the relay connector library's on-premise target types (outside code that cannot be
// had): the request a relayed call carries in, the response a handler fills, and the handler type.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
    public interface IOnPremiseTargetRequest
    {
        string RequestId { get; }
        string HttpMethod { get; }
        string Url { get; }
        IReadOnlyDictionary<string, string> HttpHeaders { get; }
        Stream Stream { get; }
    }

    public interface IOnPremiseTargetResponse
    {
        HttpStatusCode StatusCode { get; set; }
        IDictionary<string, string> HttpHeaders { get; set; }
        Stream Stream { get; set; }
    }

    public class OnPremiseTargetRequest : IOnPremiseTargetRequest
    {
        public string RequestId { get; set; }
        public string HttpMethod { get; set; }
        public string Url { get; set; }
        public IReadOnlyDictionary<string, string> HttpHeaders { get; set; }
        public Stream Stream { get; set; }
    }

    public class OnPremiseTargetResponse : IOnPremiseTargetResponse
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public IDictionary<string, string> HttpHeaders { get; set; } = new Dictionary<string, string>();
        public Stream Stream { get; set; }
    }
}

namespace Thinktecture.Relay.OnPremiseConnector
{
    /// <summary>
    /// What the connector knows of the relayed call besides the request itself.
    /// </summary>
    public class OnPremiseTargetRequestContext
    {
        public string Target { get; set; }
        public RelayServerConnector Connector { get; set; }
    }

    /// <summary>
    /// A handler the connector creates anew for each relayed request of its target.
    /// </summary>
    public interface IOnPremiseInProcHandler
    {
        Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx);
    }
}
