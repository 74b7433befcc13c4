// Stand-in for ZACommandWrapper (outside code that cannot be had): the types Core names for the
// cloud's ZA commands, with only the members it uses.
using System;

namespace ZACommandWrapper
{
    public enum ProtocolErrorCode
    {
        Success = 0,
        Failed = 1,
    }

    public enum ReqCommand
    {
        DownloadCertificate,
        GetWebSocketTicket,
    }

    [Flags]
    public enum ClientCapability
    {
        None = 0,
        FileTransfer = 1,
        FileManager = 2,
        Mapping = 4,
    }

    public class ProtocolResult
    {
        public ProtocolErrorCode ReturnCode { get; set; }
        public string ResponseString { get; set; }
        public byte[] DataContent { get; set; }
    }

    public class PBK
    {
    }
}

namespace ZACommandWrapper.Connectivity
{
    public class DeviceInfo
    {
    }
}
