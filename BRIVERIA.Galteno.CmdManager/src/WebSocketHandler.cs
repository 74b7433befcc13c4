using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Text;

namespace BRIVERIA.Galteno
{
    /// <summary>
    /// Wraps one relay WebSocket at a time; wsconn is replaced and closed only while holding
    /// wsconn_sem, and traffic counters are kept per direction.
    /// </summary>
    class WebSocketHandler : GaltenoLog
    {
        string wsURL = String.Empty;
        ClientWebSocketWrapper wsconn = null;
        SemaphoreSlim wsconn_sem = new SemaphoreSlim(1);
        ulong received_bytes = 0;
        ulong sent_bytes = 0;
        object received_bytes_lock = new object();
        object sent_bytes_lock = new object();

        public string targetName { get; private set; } = String.Empty;

        public WebSocketHandler() { }

        private void CloseInternal()
        {
            if (wsconn != null)
            {
                wsconn.Close();
                wsconn.Dispose();
                wsconn = null;
            }
        }

        public void Close()
        {
            wsconn_sem.Wait();
            try
            {
                CloseInternal();
            }
            finally
            {
                wsconn_sem.Release();
            }
        }

        public async Task<bool> CreateWebSocketConnectionAsync(string server_url, string linkid, string target, string ticket, string ticketcode)
        {
            try
            {
                targetName = target;

                // "https" becomes "wss" and "http" becomes "ws".
                if (server_url.StartsWith("https"))
                {
                    wsURL = "wss" + server_url.Remove(0, 5) + "/rconn_";
                }
                else if (server_url.StartsWith("http"))
                {
                    wsURL = "ws" + server_url.Remove(0, 4) + "/rconn_";
                }
                else
                {
                    throw new Exception("Bad server URL!");
                }

                wsconn_sem.Wait();
                try
                {
                    // Any earlier connection is closed before a new one is built, so a reconnect
                    // never leaves two sockets attached to this handler.
                    CloseInternal();

                    wsconn = new ClientWebSocketWrapper(wsURL + ticket);
                    if (wsconn != null)
                    {
                        wsconn.Options()?.AddSubProtocol("RdpRelay");
                        // A null linkid is sent as an empty subprotocol instead of being passed on
                        // as null.
                        wsconn.Options()?.AddSubProtocol(linkid ?? "");
                        wsconn.OnMessage += MessageHandler;

                        // The set_websocket command is sent only after a successful connect; a
                        // failed connect falls through and returns false.
                        if (await wsconn.ConnectAsync())
                        {
                            // ticketcode and target are concatenated into the JSON as they are, so
                            // quotes or backslashes in them end up in the text unescaped.
                            string cmd = "{\"cmd\":\"set_websocket\", \"ticketcode\":\"" + ticketcode + "\", \"target\":\"" + target + "\"}";
                            return await wsconn.SendAsync(Encoding.UTF8.GetBytes(cmd), WebSocketMessageType.Text, true);
                        }
                    }
                }
                finally
                {
                    wsconn_sem.Release();
                }
            }
            catch (Exception e)
            {
                LogDebug("Exception: " + e.Message);
            }

            return false;
        }

        public bool IsWebSocketReady()
        {
            if (wsconn.GetState() == WebSocketState.Open)
                return true;

            return false;
        }

        public WebSocketState GetWebSocketState()
        {
            return wsconn.GetState();
        }

        public async Task<bool> SendAsync(byte[] buffer, WebSocketMessageType type, bool endOfMessage)
        {
            try
            {
                if (wsconn != null && IsWebSocketReady() == true)
                {
                    bool ret = await wsconn.SendAsync(buffer, type, endOfMessage);
                    if (ret == true)
                    {
                        lock (sent_bytes_lock)
                        {
                            // Counts only sends the wrapper reports as successful, in bytes of the
                            // buffer given.
                            sent_bytes += (ulong)buffer.Length;
                        }
                    }

                    return ret;
                }
            }
            catch (Exception e)
            {
                LogDebug("Exception: " + e.Message);
            }

            return false;
        }

        public void AddMessageHandler(EventHandler<WebSocketDataEventArgs> OnMessage)
        {
            wsconn.OnMessage += OnMessage;
        }

        public void RemoveMessageHandler(EventHandler<WebSocketDataEventArgs> OnMessage)
        {
            wsconn.OnMessage -= OnMessage;
        }

        private void MessageHandler(object s, WebSocketDataEventArgs e)
        {
            if (e.data.type == WebSocketMessageType.Close)
            {
                LogDebug("Close event: " + e.data.result.CloseStatusDescription);
                return;
            }

            if (e.data.type == WebSocketMessageType.Text)
            {
                lock (received_bytes_lock)
                {
                    // Text messages are counted by string length in characters, not encoded bytes,
                    // so multibyte UTF-8 text is counted lower than its wire size.
                    received_bytes += (ulong)e.data.text.Length;
                }
            }
            else if (e.data.type == WebSocketMessageType.Binary)
            {
                lock (received_bytes_lock)
                {
                    received_bytes += (ulong)e.data.binary.Length;
                }
            }
            else
            {
                LogDebug("MessageHandler: Bad message!");
            }
        }
    }
}
