// Stand-in for UDT's socket (Udt.Socket of the UDT library, outside code that cannot be had); called members only.
// UDT's reliable stream over UDP is carried here by TCP on the same address and port number as the UDP
// socket the Udt socket is bound to: Listen opens a TCP listener there, Connect connects from that address.
using System;
using System.Net;
using System.Net.Sockets;

namespace Udt
{
    public enum SocketState
    {
        Initial,
        Opened,
        Listening,
        Connecting,
        Connected,
        Broken,
        Closing,
        Closed,
        NonExist,
    }

    public class Socket : IDisposable
    {
        private System.Net.Sockets.Socket _tcp;
        private TcpListener _listener;
        private IPEndPoint _localEndPoint;
        private int _sendTimeout = -1;
        private int _receiveTimeout = -1;

        public Socket(AddressFamily addressFamily, SocketType socketType)
        {
            State = SocketState.Initial;
        }

        private Socket(System.Net.Sockets.Socket tcp)
        {
            _tcp = tcp;
            State = SocketState.Connected;
        }

        public SocketState State { get; private set; }

        public bool IsDisposed { get; private set; }

        // Applied when the socket is closed.
        public LingerOption LingerState { get; set; }

        // Milliseconds; -1 waits forever, as in UDT.
        public int SendTimeout
        {
            get => _sendTimeout;
            set
            {
                _sendTimeout = value;
                ApplyTimeouts();
            }
        }

        public int ReceiveTimeout
        {
            get => _receiveTimeout;
            set
            {
                _receiveTimeout = value;
                ApplyTimeouts();
            }
        }

        public void Bind(System.Net.Sockets.Socket udpSocket)
        {
            _localEndPoint = (IPEndPoint)udpSocket.LocalEndPoint;
            State = SocketState.Opened;
        }

        public void Listen(int backlog)
        {
            _listener = new TcpListener(_localEndPoint);
            _listener.Start(backlog);
            State = SocketState.Listening;
        }

        public Socket Accept()
        {
            return new Socket(_listener.AcceptSocket());
        }

        public void Connect(IPEndPoint endPoint)
        {
            State = SocketState.Connecting;
            _tcp = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            if (_localEndPoint != null)
            {
                // From the bound address; any port, so that a peer may connect again at once.
                _tcp.Bind(new IPEndPoint(_localEndPoint.Address, 0));
            }
            _tcp.Connect(endPoint);
            ApplyTimeouts();
            State = SocketState.Connected;
        }

        public int Send(byte[] buffer)
        {
            return Send(buffer, 0, buffer.Length);
        }

        public int Send(byte[] buffer, int offset, int count)
        {
            return _tcp.Send(buffer, offset, count, SocketFlags.None);
        }

        public int Receive(byte[] buffer, int offset, int count)
        {
            int received = _tcp.Receive(buffer, offset, count, SocketFlags.None);
            if (received == 0 && count > 0)
            {
                // UDT reports a connection closed by the peer as an error, not as 0 bytes.
                State = SocketState.Broken;
                throw new SocketException((int)SocketError.ConnectionReset);
            }
            return received;
        }

        public void Close()
        {
            lock (this)
            {
                if (IsDisposed)
                {
                    return;
                }
                IsDisposed = true;
            }
            _listener?.Stop();
            if (_tcp != null)
            {
                if (LingerState != null)
                {
                    _tcp.LingerState = LingerState;
                }
                _tcp.Close();
            }
            State = SocketState.Closed;
        }

        public void Dispose()
        {
            Close();
        }

        private void ApplyTimeouts()
        {
            if (_tcp != null)
            {
                _tcp.SendTimeout = _sendTimeout < 0 ? 0 : _sendTimeout;
                _tcp.ReceiveTimeout = _receiveTimeout < 0 ? 0 : _receiveTimeout;
            }
        }
    }
}
