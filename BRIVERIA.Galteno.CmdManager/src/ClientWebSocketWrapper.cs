using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno
{
    /// <summary>
    /// One received message: text is set for a Text message, binary for a Binary one, and neither
    /// for Close.
    /// </summary>
    class WebSocketData
    {
        public WebSocketMessageType type;
        public WebSocketReceiveResult result;
        public string text;
        public byte[] binary;
    }

    class WebSocketDataEventArgs : EventArgs
    {
        public WebSocketData data;
    }

    /// <summary>
    /// A ClientWebSocket whose receive loop raises OnMessage for each whole message; the end of the
    /// socket, closed or broken, is raised once as a Close message.
    /// </summary>
    class ClientWebSocketWrapper : GaltenoLog, IDisposable
    {
        private readonly Uri _url;
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1);

        public ClientWebSocketWrapper(string url)
        {
            _url = new Uri(url);
        }

        public event EventHandler<WebSocketDataEventArgs> OnMessage;

        public ClientWebSocketOptions Options()
        {
            return _socket.Options;
        }

        public async Task<bool> ConnectAsync()
        {
            try
            {
                await _socket.ConnectAsync(_url, _closing.Token).ConfigureAwait(false);
                // The loop runs on its own, so ConnectAsync returns once connected and OnMessage
                // is raised from the loop's thread.
                _ = Task.Run(ReceiveLoop);
                return true;
            }
            catch (Exception e)
            {
                LogDebug($"ConnectAsync() -> [{_url}] failed: {e.Message}");
                return false;
            }
        }

        public async Task<bool> SendAsync(byte[] buffer, WebSocketMessageType type, bool endOfMessage)
        {
            // ClientWebSocket allows only one send in progress at a time, so concurrent callers
            // queue here.
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(buffer), type, endOfMessage, _closing.Token).ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                LogDebug("SendAsync() -> failed: " + e.Message);
                return false;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public WebSocketState GetState()
        {
            return _socket.State;
        }

        public void Close()
        {
            try
            {
                if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                {
                    // CloseOutputAsync sends our close frame without waiting for the peer's, and
                    // the wait is capped at 5 seconds so Close cannot hang on a stalled peer.
                    _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closed", CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception e)
            {
                LogDebug("Close() -> " + e.Message);
            }
            // Cancelling makes the pending ReceiveAsync throw, which ends the loop and raises the
            // final Close message.
            _closing.Cancel();
        }

        public void Dispose()
        {
            _socket.Dispose();
        }

        private async Task ReceiveLoop()
        {
            // This is the size of one read, not a message limit; longer messages are gathered in
            // the stream across reads.
            var buffer = new byte[64 * 1024];
            WebSocketData data;
            try
            {
                while (true)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _closing.Token).ConfigureAwait(false);
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);

                        data = new WebSocketData { type = result.MessageType, result = result };
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // Leaves with data holding the peer's Close result, which is raised
                            // after the loop.
                            break;
                        }
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            data.text = Encoding.UTF8.GetString(message.ToArray());
                        }
                        else
                        {
                            data.binary = message.ToArray();
                        }
                        Raise(data);
                    }
                }
            }
            catch (Exception e)
            {
                LogDebug("ReceiveLoop() -> ended: " + e.Message);
                // Any end other than a Close frame, including the cancellation from Close(), is
                // reported as Close with EndpointUnavailable and the exception's message.
                data = new WebSocketData
                {
                    type = WebSocketMessageType.Close,
                    result = new WebSocketReceiveResult(0, WebSocketMessageType.Close, true, WebSocketCloseStatus.EndpointUnavailable, e.Message),
                };
            }
            // Whichever way the loop ends, exactly one Close message is raised.
            Raise(data);
        }

        private void Raise(WebSocketData data)
        {
            try
            {
                // A handler's exception is logged and not rethrown, so a failing handler cannot
                // end the receive loop.
                OnMessage?.Invoke(this, new WebSocketDataEventArgs { data = data });
            }
            catch (Exception e)
            {
                LogCritical("OnMessage handler failed.", e);
            }
        }
    }
}
