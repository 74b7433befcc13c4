using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace BRIVERIA.Galteno.RemoteDesktop.Utility
{
    /// <summary>
    /// A byte channel over a relay websocket: each binary message received is raised as
    /// DataReceived, the end of the socket as Closed; bytes are sent as one binary message. What
    /// arrives before DataReceived has a handler is kept and raised to the first handler.
    /// </summary>
    class RelayProxyChannel : GaltenoLog, IDisposable
    {
        private readonly WebSocketHandler _connection;
        private readonly object _receiveLock = new object();
        private readonly List<byte[]> _early = new List<byte[]>();
        private EventHandler<byte[]> _dataReceived;

        public RelayProxyChannel(WebSocketHandler connection)
        {
            _connection = connection;
            _connection.AddMessageHandler(OnMessage);
        }

        public event EventHandler<byte[]> DataReceived
        {
            add
            {
                lock (_receiveLock)
                {
                    _dataReceived += value;
                    _early.ForEach(data => value(this, data));
                    _early.Clear();
                }
            }
            remove
            {
                lock (_receiveLock)
                {
                    _dataReceived -= value;
                }
            }
        }

        public event EventHandler Closed;

        public Task<bool> SendAsync(byte[] buffer, int count)
        {
            byte[] data = new byte[count];
            Buffer.BlockCopy(buffer, 0, data, 0, count);
            return _connection.SendAsync(data, WebSocketMessageType.Binary, true);
        }

        public void Dispose()
        {
            _connection.RemoveMessageHandler(OnMessage);
        }

        private void OnMessage(object sender, WebSocketDataEventArgs e)
        {
            if (e.data.type == WebSocketMessageType.Binary)
            {
                lock (_receiveLock)
                {
                    if (_dataReceived == null)
                    {
                        _early.Add(e.data.binary);
                    }
                    else
                    {
                        _dataReceived(this, e.data.binary);
                    }
                }
            }
            else if (e.data.type == WebSocketMessageType.Close)
            {
                Closed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
