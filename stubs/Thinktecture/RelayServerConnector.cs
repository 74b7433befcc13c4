// Stand-in for the relay connector (outside code that cannot be had). It keeps one websocket open
// to the cloud stand-in (stubs/RelayServer), takes each relayed request from it, hands it to a new
// instance of the handler type registered for the URL's first segment, and sends the answer back.
// Frames both ways: a 4-byte little-endian header length, the header as JSON, then the body.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using ZACommandWrapper;

namespace Thinktecture.Relay.OnPremiseConnector
{
    public class RelayServerConnector : IDisposable
    {
        private readonly Uri _relayServer;
        private readonly string _linkName;
        private readonly string _ticket;
        private readonly TimeSpan _requestTimeout;
        private readonly ConcurrentDictionary<string, Type> _targets = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _fileTasks = new ConcurrentDictionary<string, CancellationTokenSource>();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1);
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();
        private ClientWebSocket _socket;

        public RelayServerConnector(Uri relayServer, string linkName, string ticket, TimeSpan requestTimeout)
        {
            _relayServer = relayServer;
            _linkName = linkName;
            _ticket = ticket;
            _requestTimeout = requestTimeout;
        }

        public bool IsConnected => _socket != null && _socket.State == WebSocketState.Open;

        public bool SkipOnCloseLoginTask { get; private set; }

        public void RegisterOnPremiseTarget(string key, Type handlerType)
        {
            _targets[key] = handlerType;
        }

        public async Task<bool> ConnectAsync()
        {
            var builder = new UriBuilder(new Uri(_relayServer, "connector"));
            builder.Scheme = builder.Scheme == "https" ? "wss" : "ws";
            builder.Query = "link=" + Uri.EscapeDataString(_linkName ?? "") + "&ticket=" + Uri.EscapeDataString(_ticket ?? "");
            _socket = new ClientWebSocket();
            await _socket.ConnectAsync(builder.Uri, _closing.Token).ConfigureAwait(false);
            _ = Task.Run(ReceiveLoop);
            return IsConnected;
        }

        public void Disconnect()
        {
            _closing.Cancel();
            _socket?.Abort();
        }

        public void Dispose()
        {
            Disconnect();
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[64 * 1024];
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _closing.Token).ConfigureAwait(false);
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            return;
                        }
                        var frame = message.ToArray();
                        _ = Task.Run(() => AnswerAsync(frame));
                    }
                }
            }
            catch (Exception)
            {
                // The cloud closed the socket or the connector was disconnected.
            }
        }

        private async Task AnswerAsync(byte[] frame)
        {
            int headerLength = BitConverter.ToInt32(frame, 0);
            var header = JObject.Parse(Encoding.UTF8.GetString(frame, 4, headerLength));
            var request = new OnPremiseTargetRequest
            {
                RequestId = (string)header["id"],
                HttpMethod = (string)header["method"],
                Url = (string)header["url"],
                HttpHeaders = new Dictionary<string, string>(header["headers"].ToObject<Dictionary<string, string>>(), StringComparer.OrdinalIgnoreCase),
                Stream = new MemoryStream(frame, 4 + headerLength, frame.Length - 4 - headerLength),
            };
            var response = await ProcessAsync(request).ConfigureAwait(false);

            byte[] body = new byte[0];
            if (response.Stream != null)
            {
                using (var bodyStream = new MemoryStream())
                {
                    await response.Stream.CopyToAsync(bodyStream).ConfigureAwait(false);
                    response.Stream.Dispose();
                    body = bodyStream.ToArray();
                }
            }
            var answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { id = request.RequestId, status = (int)response.StatusCode, headers = response.HttpHeaders ?? new Dictionary<string, string>() }));
            var data = BitConverter.GetBytes(answer.Length).Concat(answer).Concat(body).ToArray();
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Hands one request to a new instance of its target's handler; download and upload requests
        /// count as file tasks while they run.
        /// </summary>
        public async Task<IOnPremiseTargetResponse> ProcessAsync(IOnPremiseTargetRequest request)
        {
            var response = new OnPremiseTargetResponse();
            string target = request.Url.Split('/', '?').First();
            if (!_targets.TryGetValue(target, out Type handlerType))
            {
                response.StatusCode = HttpStatusCode.NotFound;
                return response;
            }

            bool isFileTask = target.Equals("download", StringComparison.OrdinalIgnoreCase) || target.Equals("upload", StringComparison.OrdinalIgnoreCase);
            var cancellation = new CancellationTokenSource(_requestTimeout);
            string taskId = Guid.NewGuid().ToString();
            if (isFileTask)
            {
                _fileTasks[taskId] = cancellation;
            }
            try
            {
                var handler = (IOnPremiseInProcHandler)Activator.CreateInstance(handlerType, true);
                await handler.ProcessRequest(request, response, cancellation.Token, new OnPremiseTargetRequestContext { Target = target, Connector = this }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                response.StatusCode = HttpStatusCode.InternalServerError;
            }
            finally
            {
                _fileTasks.TryRemove(taskId, out _);
            }
            return response;
        }

        /// <summary>
        /// Answers the JSON commands of the connection: {"cmd": name} in, {"error_code", "response_value"} out.
        /// </summary>
        public string RelayServerConnectionCommander(string message)
        {
            string cmd = (string)JObject.Parse(message)["cmd"];
            string value;
            switch (cmd)
            {
                case "get_file_task_count":
                    value = _fileTasks.Count.ToString();
                    break;
                case "stop_file_task_count":
                    foreach (var id in _fileTasks.Keys.ToArray())
                    {
                        if (_fileTasks.TryRemove(id, out CancellationTokenSource running))
                        {
                            running.Cancel();
                        }
                    }
                    value = _fileTasks.Count.ToString();
                    break;
                case "enable_skip_on_close_login_task":
                case "disable_skip_on_close_login_task":
                    SkipOnCloseLoginTask = cmd.StartsWith("enable");
                    value = SkipOnCloseLoginTask.ToString();
                    break;
                default:
                    return JsonConvert.SerializeObject(new { error_code = "1", response_value = "unknown command" });
            }
            return JsonConvert.SerializeObject(new { error_code = "0", response_value = value });
        }

        /// <summary>
        /// Sends a ZA command to the cloud as an HTTP POST to za/{command} and returns its result.
        /// </summary>
        public async Task<ProtocolResult> SendZACommand(ReqCommand command, string cusid, string target, byte[] data, string param1, string param2)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var body = JsonConvert.SerializeObject(new { cusid, target, data, param1, param2, link = _linkName });
                    var answer = await client.PostAsync(new Uri(_relayServer, "za/" + command), new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false);
                    answer.EnsureSuccessStatusCode();
                    return JsonConvert.DeserializeObject<ProtocolResult>(await answer.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
            catch (Exception e)
            {
                return new ProtocolResult { ReturnCode = ProtocolErrorCode.Failed, ResponseString = e.Message };
            }
        }
    }
}
