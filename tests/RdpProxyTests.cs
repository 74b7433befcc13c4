using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.P2pTransfer;
using BRIVERIA.Galteno.RemoteDesktop.Rpc.Message;
using BRIVERIA.Galteno.RemoteDesktop.Utility;
using BRIVERIA.Galteno.Signaling;
using Microsoft.Win32;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using Xunit;

namespace Galteno.Tests
{
    /// <summary>
    /// Windows' RDP service on 3389 is not rebuilt: a plain TCP echo on 127.0.0.1:3389 stands in for it.
    /// </summary>
    public sealed class RdpEchoFixture : IDisposable
    {
        /// <summary>
        /// Start throws SocketException if the port is already taken.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, P2pRdpProxyTask.RdpPort);

        public RdpEchoFixture()
        {
            _listener.Start();
            // The accept loop runs until Stop, which makes the pending accept throw.
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync();
                    // Each connection echoes its own stream back until the peer closes it, and is
                    // then closed.
                    _ = Task.Run(() => client.GetStream().CopyToAsync(client.GetStream()).ContinueWith(_ => client.Close()));
                }
            });
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    [Collection("Core")]
    public class RdpProxyTests : IClassFixture<RdpEchoFixture>
    {
        private static readonly byte[] Hello = Encoding.UTF8.GetBytes("hello rdp");

        private static void SetLoginAllowed(bool allowed)
        {
            // This writes a machine-wide value under HKLM, so the tests need administrator rights.
            // fDenyTSConnections 0 allows remote login and 1 denies it.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server"))
            {
                key.SetValue("fDenyTSConnections", allowed ? 0 : 1);
            }
        }

        private static async Task<byte[]> ProcessAsync(byte[] body)
        {
            var response = await CloudStandIn.CoreTargets().ProcessAsync(new OnPremiseTargetRequest { Url = "Rdp", Stream = new MemoryStream(body) });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using (var answer = new MemoryStream())
            {
                await response.Stream.CopyToAsync(answer);
                return answer.ToArray();
            }
        }

        /// <summary>
        /// The start responses are different types, but each has an int Result property, so it is
        /// read by reflection.
        /// </summary>
        private static int ResultOf(byte[] answer)
        {
            object content = RpcResponse.Unpack(answer).Content;
            return (int)content.GetType().GetProperty("Result").GetValue(content);
        }

        private static async Task<byte[]> EchoAsync(Stream stream)
        {
            await stream.WriteAsync(Hello, 0, Hello.Length);
            byte[] back = new byte[Hello.Length];
            // ReadAsync may return fewer bytes than asked, so reading repeats; 0 means the peer
            // closed.
            for (int read = 0; read < back.Length;)
            {
                int count = await stream.ReadAsync(back, read, back.Length - read);
                Assert.True(count > 0, "closed before the echo");
                read += count;
            }
            return back;
        }

        [Fact]
        public async Task EmptyBodyAnswersTestTextAndABodyThatIsNoRequestBadRequest()
        {
            // An empty body answers a fixed test text, and a body that isn't a packed request
            // answers BadRequest.
            Assert.Equal("Test InProcHandler [RdpProxyHandler]", Encoding.UTF8.GetString(await ProcessAsync(new byte[0])));
            var response = await CloudStandIn.CoreTargets().ProcessAsync(new OnPremiseTargetRequest { Url = "Rdp", Stream = new MemoryStream(Encoding.UTF8.GetBytes("no request")) });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public async Task StartRelayProxyRelaysWebSocketToRdpPort()
        {
            SetLoginAllowed(true);
            CloudStandIn.Register();
            string server = CloudStandIn.Url.AbsoluteUri;
            int port = CloudStandIn.Url.Port;

            string clientTicket = "client" + Guid.NewGuid().ToString("N");
            byte[] request = RpcRequest.Pack(new StartRelayProxyRequest { Ticket = clientTicket }, "provider", "device");
            byte[] answer;
            using (var http = new HttpClient())
            {
                // This request goes through the server's relay/Rdp route, not straight to the
                // connector.
                var posted = await http.PostAsync(server + "relay/Rdp", new ByteArrayContent(request));
                answer = await posted.Content.ReadAsByteArrayAsync();
            }
            var started = (StartRelayProxyResponse)RpcResponse.Unpack(answer).Content;
            Assert.Equal((int)RdpSettingState.Ready, started.Result);
            Assert.False(string.IsNullOrEmpty(started.Ticket));
            Assert.Equal(1, Core.Instance.RdpRelayCount);

            using (var client = new ClientWebSocket())
            {
                var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;
                // The 20 s token covers the connect, send, receive and close. The path is "rconn_"
                // plus the client's ticket.
                await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/rconn_{clientTicket}"), timeout);
                await client.SendAsync(new ArraySegment<byte>(Hello), WebSocketMessageType.Binary, true, timeout);
                byte[] back = new byte[100];
                // A single receive is expected to carry all 9 bytes of "hello rdp".
                var received = await client.ReceiveAsync(new ArraySegment<byte>(back), timeout);
                Assert.Equal(WebSocketMessageType.Binary, received.MessageType);
                Assert.Equal("hello rdp", Encoding.UTF8.GetString(back, 0, received.Count));

                // The client leaving ends the session on this PC.
                await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", timeout);
            }
            // The session ends asynchronously, so the count is polled for up to 50 × 100 ms = 5 s.
            for (int i = 0; i < 50 && Core.Instance.RdpRelayCount != 0; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(0, Core.Instance.RdpRelayCount);
        }

        [Fact]
        public async Task StartRequestsAnswerNotAllowedWhenLoginIsDenied()
        {
            // Login is allowed again in finally, so later tests start from the allowed state.
            SetLoginAllowed(false);
            try
            {
                // All three start kinds must answer NotAllowed while login is denied.
                byte[][] requests =
                {
                    RpcRequest.Pack(new StartRelayProxyRequest { Ticket = "client" }, "provider", "device"),
                    RpcRequest.Pack(new StartP2pProxyRequest { TaskId = "task", ChannelId = "channel", Blob = new byte[16], LinkName = "link" }, "provider", "device"),
                    RpcRequest.Pack(new StartTcpProxyRequest { ChannelId = "channel", LinkName = "link" }, "provider", "device"),
                };
                foreach (byte[] request in requests)
                {
                    Assert.Equal((int)RdpSettingState.NotAllowed, ResultOf(await ProcessAsync(request)));
                }
            }
            finally
            {
                SetLoginAllowed(true);
            }
        }

        [Fact]
        public async Task StartTcpProxyForwardsToRdpPortUntilStopTcpProxy()
        {
            SetLoginAllowed(true);
            string channelId = Guid.NewGuid().ToString();
            // The channel is opened directly; its address is paired with the TCP port the start
            // answer names.
            IPEndPoint channel = OpenChannel(channelId, "token", "secret");
            try
            {
                var started = (StartTcpProxyResponse)RpcResponse.Unpack(await ProcessAsync(RpcRequest.Pack(new StartTcpProxyRequest { ChannelId = channelId, LinkName = "link" }, "provider", "device"))).Content;
                Assert.Equal((int)RdpSettingState.Ready, started.Result);
                using (var client = new TcpClient())
                {
                    client.Connect(channel.Address, started.Port);
                    Assert.Equal(Hello, await EchoAsync(client.GetStream()));

                    byte[] answer = await ProcessAsync(RpcRequest.Pack(new StopTcpProxyRequest { LinkName = "link" }, "provider", "device"));
                    // StopTcpProxy answers 0 and closes the connection; the read returns 0 within
                    // the 5000 ms ReceiveTimeout.
                    Assert.Equal(0, ResultOf(answer));
                    Assert.True(RdpTcpProxyServer.Instance.IsStopped);
                    client.ReceiveTimeout = 5000;
                    Assert.Equal(0, client.GetStream().Read(new byte[10], 0, 10));
                }
                // After the stop, the port no longer takes connections.
                Assert.Throws<SocketException>(() => new TcpClient().Connect(channel.Address, started.Port));
            }
            finally
            {
                SignalingReceiverManager.Instance.Close(channelId);
            }
        }

        [Fact]
        public async Task StartP2pProxyPumpsVerifiedWorkerToRdpPort()
        {
            SetLoginAllowed(true);
            string channelId = Guid.NewGuid().ToString(), taskId = Guid.NewGuid().ToString();
            byte[] blob = Guid.NewGuid().ToByteArray();
            IPEndPoint channel = OpenChannel(channelId, "token", "secret");
            try
            {
                byte[] request = RpcRequest.Pack(new StartP2pProxyRequest { TaskId = taskId, ChannelId = channelId, Blob = blob, LinkName = "link" }, "provider", "device");
                Assert.Equal((int)RdpSettingState.Ready, ResultOf(await ProcessAsync(request)));
                using (var worker = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream))
                {
                    worker.Connect(channel);
                    // "token" and "secret" match the OpenChannel arguments, and the ACK is
                    // decrypted with the blob from the start request.
                    byte[] hello = Encoding.UTF8.GetBytes("token" + taskId);
                    worker.Send(P2pTransSecurityHelper.Encrypt(Encoding.UTF8.GetBytes("secret"), hello, hello.Length));
                    byte[] ack = new byte[48];
                    int count = worker.Receive(ack, 0, ack.Length);
                    Assert.Equal(taskId, Encoding.UTF8.GetString(P2pTransSecurityHelper.Decrypt(blob, ack, count)));

                    worker.Send(Hello);
                    byte[] back = new byte[Hello.Length];
                    for (int read = 0; read < back.Length; read += count)
                    {
                        count = worker.Receive(back, read, back.Length - read);
                        Assert.True(count > 0, "closed before the echo");
                    }
                    Assert.Equal(Hello, back);
                }
            }
            finally
            {
                SignalingReceiverManager.Instance.Close(channelId);
            }
        }

        private static IPEndPoint OpenChannel(string channelId, string token, string secret)
        {
            return SignalingReceiverManager.Instance.Open(channelId, token, secret);
        }
    }
}
