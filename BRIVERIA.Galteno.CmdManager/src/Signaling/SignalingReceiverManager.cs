using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;

namespace BRIVERIA.Galteno.Signaling
{
    /// <summary>
    /// The provider's signaling channels: each channel id has a UDP socket bound to a local address
    /// (on which P2P transfer listens), the token a peer proves itself with and the secret key that
    /// encrypts the proof. Closing a channel fires its fail-closed handlers and Disconnected.
    /// </summary>
    class SignalingReceiverManager : GaltenoLog
    {
        private static readonly Lazy<SignalingReceiverManager> LazyInstance = new Lazy<SignalingReceiverManager>(() => new SignalingReceiverManager());

        public static SignalingReceiverManager Instance => LazyInstance.Value;

        public event EventHandler Connected;

        public event EventHandler Disconnected;

        private readonly ConcurrentDictionary<string, Receiver> _receivers = new ConcurrentDictionary<string, Receiver>();

        private SignalingReceiverManager() { }

        /// <summary>
        /// Opens the channel (a channel of the same id is closed first) and returns its local endpoint.
        /// </summary>
        public IPEndPoint Open(string channelId, string token, string secretKey)
        {
            Close(channelId);

            var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // The channel listens on this machine's loopback address; peers here are local.
            udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            var receiver = new Receiver
            {
                Udp = udp,
                Token = ToSecureString(token),
                SecretKey = ToSecureString(secretKey),
            };
            _receivers[channelId] = receiver;

            LogDebug($"Open() --> Channel [{channelId}] opened on [{udp.LocalEndPoint}].");
            Connected?.Invoke(this, EventArgs.Empty);
            return (IPEndPoint)udp.LocalEndPoint;
        }

        /// <summary>
        /// Closes the channel; false when no channel has the id.
        /// </summary>
        public bool Close(string channelId)
        {
            if (!_receivers.TryRemove(channelId, out Receiver receiver))
            {
                return false;
            }

            LogDebug($"Close() --> Channel [{channelId}] closed.");
            receiver.Udp.Close();
            EventHandler<string>[] handlers;
            lock (receiver.FailClosedHandlers)
            {
                handlers = receiver.FailClosedHandlers.ToArray();
            }
            foreach (var handler in handlers)
            {
                handler(this, channelId);
            }
            Disconnected?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool IsConnected(string channelId)
        {
            return _receivers.ContainsKey(channelId);
        }

        public bool RegisterFailClosedHandler(string channelId, EventHandler<string> handler)
        {
            if (!_receivers.TryGetValue(channelId, out Receiver receiver))
            {
                return false;
            }
            lock (receiver.FailClosedHandlers)
            {
                receiver.FailClosedHandlers.Add(handler);
            }
            return true;
        }

        public Socket GetSocket(string channelId)
        {
            return _receivers.TryGetValue(channelId, out Receiver receiver) ? receiver.Udp : null;
        }

        public SecureString GetSecretKey(string channelId)
        {
            return _receivers.TryGetValue(channelId, out Receiver receiver) ? receiver.SecretKey : null;
        }

        public SecureString GetToken(string channelId)
        {
            return _receivers.TryGetValue(channelId, out Receiver receiver) ? receiver.Token : null;
        }

        public IPEndPoint GetLocalEndPoint(string channelId)
        {
            return _receivers.TryGetValue(channelId, out Receiver receiver) ? (IPEndPoint)receiver.Udp.LocalEndPoint : null;
        }

        private static SecureString ToSecureString(string value)
        {
            var secure = new SecureString();
            foreach (char c in value)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        private class Receiver
        {
            public Socket Udp;
            public SecureString Token;
            public SecureString SecretKey;
            public List<EventHandler<string>> FailClosedHandlers = new List<EventHandler<string>>();
        }
    }
}
