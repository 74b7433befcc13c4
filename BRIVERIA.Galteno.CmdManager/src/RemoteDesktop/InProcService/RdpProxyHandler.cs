using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Thinktecture.Relay;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using BRIVERIA.Galteno.Signaling;
using BRIVERIA.Galteno.Signaling.Info;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.RemoteDesktop.Rpc.Message;
using BRIVERIA.Galteno.RemoteDesktop.Utility;

namespace BRIVERIA.Galteno.RemoteDesktop.InProcService
{
    /// <summary>
    /// In-process relay handler. The request body is a packed RpcRequest. The reply is the packed
    /// RpcResponse with status 200, or an empty body with 400 when no response is produced.
    /// </summary>
    public class RdpProxyHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public async Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            LogDebug("RdpProxyHandler.ProcessRequest() -->");

            MemoryStream responseMemoryStream;
            byte[] result;
            using (MemoryStream requestMemoryStream = new MemoryStream())
            {
                await request.Stream.CopyToAsync(requestMemoryStream);

                // An empty body is answered 200 with fixed text and never reaches RPC handling.
                if (requestMemoryStream.Length == 0)
                {
                    response.StatusCode = System.Net.HttpStatusCode.OK;
                    response.HttpHeaders = new Dictionary<string, string>() { { "X-TTRELAY-RDPPROXY", "On-Premise Target" } };
                    response.Stream = new MemoryStream(Encoding.UTF8.GetBytes("Test InProcHandler [RdpProxyHandler]"));
                    return;
                }

                // null when the request cannot be unpacked or handled: answered as a bad request.
                result = await DoActionForResult(requestMemoryStream.ToArray(), ctx);
                responseMemoryStream = new MemoryStream(result ?? new byte[0]);
            }

            response.StatusCode = result == null ? System.Net.HttpStatusCode.BadRequest : System.Net.HttpStatusCode.OK;
            response.HttpHeaders = new Dictionary<string, string>() { { "X-TTRELAY-RDPPROXY", "On-Premise Target" } };
            response.Stream = responseMemoryStream;

            LogDebug("RdpProxyHandler.ProcessRequest() <--");
        }

        /// <summary>
        /// Runs on the thread pool. Any exception is logged and turned into null, as is an unknown
        /// RpcType, so ProcessRequest answers 400 instead of failing.
        /// </summary>
        private async Task<byte[]> DoActionForResult(byte[] reqData, OnPremiseTargetRequestContext ctx)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    byte[] response = null;

                    var request = RpcRequest.Unpack(reqData);
                    if (request == null)
                    {
                        LogDebug("RpcRequest.Unpack failed. Return null.");
                        return null;
                    }

                    LogDebug($"DoActionForResult() --> RpcType [{request.Type}] is matched.");
                    switch (request.Type)
                    {
                        case RpcType.StartRelayProxy:
                            // With "as", content of another type gives null. The next access then
                            // throws, and the catch returns null.
                            var agentReq = request.Content as StartRelayProxyRequest;
                            LogDebug("Request to start proxy of remote desktop with [" + agentReq.Ticket + "].");

                            // This placeholder ticket is what the response carries when RDP login
                            // is not allowed.
                            WebSocketTicket wsTicket = new WebSocketTicket(string.Empty, string.Empty);
                            RdpSettingState startRdpState = RdpSettingState.Ready;
                            if (Core.Instance.RdpCheckLoginAllowed())
                            {
                                wsTicket = await Core.Instance.GetWebSocketTicket();

                                WebSocketHandler rdpConn = await Core.Instance.CreateRdpRelayConnector(wsTicket, agentReq.Ticket, 0);

                                RelayProxyChannel channel = new RelayProxyChannel(rdpConn);
                                RdpProxyHost rdphost = new RdpProxyHost(channel);
                                // When the host is disposed, the relay count is reset and the
                                // channel and WebSocket are released. Errors during this cleanup
                                // are ignored.
                                rdphost.Disposed += (s, e) =>
                                {
                                    try
                                    {
                                        Core.Instance.RdpRelayCount = 0;
                                        channel.Dispose();
                                        if (rdpConn.GetWebSocketState() != System.Net.WebSockets.WebSocketState.Closed)
                                        {
                                            rdpConn.Close();
                                        }
                                    }
                                    catch (Exception) { }
                                };
                                rdphost.Start(P2pRdpProxyTask.RdpPort);
                                // Set only after Start returns. The Disposed handler sets it back
                                // to 0.
                                Core.Instance.RdpRelayCount = 1;
                                
                                // A WebSocket that is not ready leaves the host running. The
                                // caller learns of it only through ChannelFailed.
                                if (!rdpConn.IsWebSocketReady())
                                {
                                    startRdpState = RdpSettingState.ChannelFailed;
                                }
                            }
                            else
                            {
                                LogDebug("Failed to start RDP proxy since RDP is login not allowed.");
                                startRdpState = RdpSettingState.NotAllowed;
                            }

                            var startRelayResponse = new StartRelayProxyResponse
                            {
                                Result = (int)startRdpState,
                                Ticket = wsTicket.Ticket,
                            };
                            response = RpcResponse.Pack(RpcType.StartRelayProxy, startRelayResponse);
                            break;

                        case RpcType.StartP2pProxy:
                            var startP2pReq = request.Content as StartP2pProxyRequest;
                            LogDebug("Reqest to start P2P agent (UDT) of remote desktop proxy.");

                            RdpSettingState startP2pRdpState = RdpSettingState.Ready;
                            if (Core.Instance.RdpCheckLoginAllowed())
                            {
                                // Registering only stores the task and makes sure the channel has
                                // a listener. The work starts once the peer connects over UDT and
                                // names TaskId.
                                P2pRdpProxyTask startTask = new P2pRdpProxyTask(
                                    startP2pReq.TaskId,
                                    startP2pReq.ChannelId,
                                    startP2pReq.Blob,
                                    startP2pReq.LinkName);

                                // False means a duplicate TaskId, or a channel listener that could
                                // not be created.
                                if (!startTask.Register())
                                {
                                    startP2pRdpState = RdpSettingState.ChannelFailed;
                                }
                            }
                            else
                            {
                                LogDebug("Failed to start RDP proxy since RDP is login not allowed.");
                                startP2pRdpState = RdpSettingState.NotAllowed;
                            }

                            var startRdpResponse = new StartP2pProxyResponse
                            {
                                Result = (int)startP2pRdpState,
                            };
                            response = RpcResponse.Pack(RpcType.StartP2pProxy, startRdpResponse);
                            break;

                        case RpcType.StartTcpProxy:
                            var startTcpReq = request.Content as StartTcpProxyRequest;
                            LogCritical("Reqest to start P2P agent (TCP) of remote desktop proxy.");

                            // Stays P2pRdpProxyTask.RdpPort unless the proxy server supplies its
                            // own listening port.
                            int listenPort = P2pRdpProxyTask.RdpPort;
                            RdpSettingState startTcpRdpState = RdpSettingState.Ready;
                            if (Core.Instance.RdpCheckLoginAllowed())
                            {
                                var localIp = SignalingReceiverManager.Instance.GetLocalEndPoint(startTcpReq.ChannelId);
                                if (localIp != null)
                                {
                                    var server = RdpTcpProxyServer.Instance;
                                    if (server.IsStopped == true)
                                    {
                                        LogCritical("[StartTcpProxy] Start RdpTcpProxyServer.");
                                        // Port 0 is passed, and the port actually in use is read
                                        // back from ListeningPort.
                                        if (server.Start(localIp.Address, 0, startTcpReq.LinkName, P2pRdpProxyTask.RdpPort))
                                        {
                                            listenPort = server.ListeningPort;
                                        }
                                        else
                                        {
                                            startTcpRdpState = RdpSettingState.ChannelFailed;
                                        }
                                    }
                                    else
                                    {
                                        LogCritical("[StartTcpProxy] RdpTcpProxyServer is running, return listenPort.");
                                        // A running server is shared, and its existing port is
                                        // returned again.
                                        server.SetActivityCheck();
                                        listenPort = server.ListeningPort;
                                    }
                                }
                                else
                                {
                                    LogCritical("Failed to get local endpoint.");
                                    startTcpRdpState = RdpSettingState.ChannelFailed;
                                }
                            }
                            else
                            {
                                LogCritical("Failed to start RDP proxy since RDP is login not allowed.");
                                startTcpRdpState = RdpSettingState.NotAllowed;
                            }

                            var startTcpRdpResponse = new StartTcpProxyResponse
                            {
                                Result = (int)startTcpRdpState,
                                Port = listenPort,
                            };
                            response = RpcResponse.Pack(RpcType.StartTcpProxy, startTcpRdpResponse);
                            break;

                        case RpcType.StopTcpProxy:
                            LogCritical("Reqest to stop P2P agent (TCP) of remote desktop proxy.");

                            // Always answers Ready; the outcome of ActiveClose is not reported.
                            RdpTcpProxyServer.Instance.ActiveClose("DoActionForResult");

                            var stopTcpRdpResponse = new StopTcpProxyResponse
                            {
                                Result = (int)RdpSettingState.Ready,
                            };
                            response = RpcResponse.Pack(RpcType.StopTcpProxy, stopTcpRdpResponse);
                            break;

                        default:
                            LogDebug("Unknown request, do nothing.");
                            break;
                    }
                    return response;
                }
                catch (Exception e)
                {
                    LogCritical("DoActionForResult() -> Error occurs.", e);
                    return null;
                }
            });
        }
    }
}
