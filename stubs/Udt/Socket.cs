// Stand-in for UDT's socket (outside code that cannot be had); called members only.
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
        public Socket(AddressFamily addressFamily, SocketType socketType) => throw new NotImplementedException();
        public SocketState State => throw new NotImplementedException();
        public bool IsDisposed => throw new NotImplementedException();
        public LingerOption LingerState { get; set; }
        public int SendTimeout { get; set; }
        public int ReceiveTimeout { get; set; }
        public void Bind(System.Net.Sockets.Socket udpSocket) => throw new NotImplementedException();
        public void Listen(int backlog) => throw new NotImplementedException();
        public Socket Accept() => throw new NotImplementedException();
        public void Connect(IPEndPoint endPoint) => throw new NotImplementedException();
        public int Send(byte[] buffer) => throw new NotImplementedException();
        public int Send(byte[] buffer, int offset, int count) => throw new NotImplementedException();
        public int Receive(byte[] buffer, int offset, int count) => throw new NotImplementedException();
        public void Close() => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
    }
}
