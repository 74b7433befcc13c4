// Cloud stand-in for the relay server and the ZA service (a server that cannot be had). It keeps
// the connector's websocket (/connector), forwards each HTTP request made to /relay/{target}/...
// to it and the answer back, answers the ZA commands the connector sends (/za/{command}) and pairs
// remote desktop websockets on /rconn_{ticket}.
// Frames to and from the connector: a 4-byte little-endian header length, the header as JSON, then the body.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
app.UseWebSockets();

WebSocket connector = null;
var sendLock = new SemaphoreSlim(1);
var pending = new ConcurrentDictionary<string, TaskCompletionSource<byte[]>>();

app.Map("/connector", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    var socket = await context.WebSockets.AcceptWebSocketAsync();
    connector = socket;
    var buffer = new byte[64 * 1024];
    while (socket.State == WebSocketState.Open)
    {
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        if (result.MessageType == WebSocketMessageType.Close)
        {
            break;
        }
        var frame = message.ToArray();
        var header = JsonNode.Parse(Encoding.UTF8.GetString(frame, 4, BitConverter.ToInt32(frame, 0)));
        if (pending.TryRemove((string)header["id"], out var waiting))
        {
            waiting.TrySetResult(frame);
        }
    }
});

app.Map("/relay/{**path}", async (HttpContext context, string path) =>
{
    if (connector == null || connector.State != WebSocketState.Open)
    {
        context.Response.StatusCode = 503;
        return;
    }
    var headers = context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString());
    using var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body);
    headers["Content-Length"] = body.Length.ToString();
    var id = Guid.NewGuid().ToString();
    var header = JsonSerializer.SerializeToUtf8Bytes(new { id, method = context.Request.Method, url = path + context.Request.QueryString, headers });
    var waiting = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
    pending[id] = waiting;
    await sendLock.WaitAsync();
    try
    {
        await connector.SendAsync(BitConverter.GetBytes(header.Length).Concat(header).Concat(body.ToArray()).ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
    }
    finally
    {
        sendLock.Release();
    }
    var frame = await waiting.Task.WaitAsync(TimeSpan.FromMinutes(5));
    int headerLength = BitConverter.ToInt32(frame, 0);
    var answer = JsonNode.Parse(Encoding.UTF8.GetString(frame, 4, headerLength));
    context.Response.StatusCode = (int)answer["status"];
    foreach (var pair in answer["headers"].AsObject())
    {
        if (!pair.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Headers[pair.Key] = (string)pair.Value;
        }
    }
    await context.Response.Body.WriteAsync(frame.AsMemory(4 + headerLength));
});

// Remote desktop websockets: the provider's socket (subprotocol "RdpRelay") sends a set_websocket
// text naming its target, the client's ticket; the client connects to /rconn_{its ticket}. The two
// are paired by that ticket, whichever comes first, and binary messages are relayed both ways.
var rdpSlots = new ConcurrentDictionary<string, (WebSocket Socket, TaskCompletionSource<WebSocket> Peer)>();
var stopping = app.Lifetime.ApplicationStopping;

app.Map("/rconn_{ticket}", async (HttpContext context, string ticket) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    bool provider = context.WebSockets.WebSocketRequestedProtocols.Contains("RdpRelay");
    var socket = await context.WebSockets.AcceptWebSocketAsync(provider ? "RdpRelay" : null);
    var buffer = new byte[64 * 1024];
    string key = ticket;
    if (provider)
    {
        var first = await socket.ReceiveAsync(buffer, stopping);
        key = (string)JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, first.Count))["target"];
    }
    var mine = (Socket: socket, Peer: new TaskCompletionSource<WebSocket>(TaskCreationOptions.RunContinuationsAsynchronously));
    WebSocket peer;
    while (true)
    {
        if (rdpSlots.TryAdd(key, mine))
        {
            peer = await mine.Peer.Task.WaitAsync(stopping);
            break;
        }
        if (rdpSlots.TryRemove(key, out var other))
        {
            other.Peer.SetResult(socket);
            peer = other.Socket;
            break;
        }
    }
    try
    {
        while (true)
        {
            using var message = new MemoryStream();
            ValueWebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer.AsMemory(), stopping);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                break;
            }
            if (result.MessageType == WebSocketMessageType.Binary)
            {
                await peer.SendAsync(message.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
            }
        }
    }
    catch (Exception)
    {
        // Either side went away.
    }
    // Each side ends its own close handshake and starts the peer's.
    foreach (var side in new[] { socket, peer })
    {
        try
        {
            await side.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closed", CancellationToken.None);
        }
        catch (Exception)
        {
            // Already closed.
        }
    }
});

// ZA commands: the answer is a ProtocolResult (ReturnCode 0 is success).
app.MapPost("/za/{command}", (string command) =>
{
    switch (command)
    {
        case "DownloadCertificate":
            // 8 bytes of password, then a PFX of a self-signed localhost certificate that Mono can load.
            var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName("localhost");
                request.CertificateExtensions.Add(san.Build());
                using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
                var pfx = cert.ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, password);
                return Results.Json(new { ReturnCode = 0, ResponseString = "Success", DataContent = Encoding.UTF8.GetBytes(password).Concat(pfx).ToArray() });
            }
        case "GetWebSocketTicket":
            var ticket = new { ticket = Guid.NewGuid().ToString("N"), ticketCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) };
            return Results.Json(new { ReturnCode = 0, ResponseString = "Success", DataContent = JsonSerializer.SerializeToUtf8Bytes(ticket) });
        default:
            return Results.Json(new { ReturnCode = 1, ResponseString = "Unknown command" });
    }
});

app.Run();
