using System;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno
{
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

    class ClientWebSocketWrapper : IDisposable
    {
        public ClientWebSocketWrapper(string url) => throw new NotImplementedException();
        public event EventHandler<WebSocketDataEventArgs> OnMessage;
        public ClientWebSocketOptions Options() => throw new NotImplementedException();
        public Task<bool> ConnectAsync() => throw new NotImplementedException();
        public Task<bool> SendAsync(byte[] buffer, WebSocketMessageType type, bool endOfMessage) => throw new NotImplementedException();
        public WebSocketState GetState() => throw new NotImplementedException();
        public void Close() => throw new NotImplementedException();
        public void Dispose() { }
    }
}
