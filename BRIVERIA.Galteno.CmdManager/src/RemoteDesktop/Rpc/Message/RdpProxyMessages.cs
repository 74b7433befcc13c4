using ProtoBuf;

namespace BRIVERIA.Galteno.RemoteDesktop.Rpc.Message
{
    #region Request
    /// <summary>
    /// ProtoMember numbers are the wire identity of each field. Keep them when adding fields.
    /// </summary>
    [ProtoContract]
    public class StartRelayProxyRequest
    {
        [ProtoMember(1)]
        public string Ticket { get; set; }
    }

    /// <summary>
    /// TaskId, ChannelId and Blob use tags 1–3 here, in a different order from the FileManager P2P
    /// requests.
    /// </summary>
    [ProtoContract]
    public class StartP2pProxyRequest
    {
        [ProtoMember(1)]
        public string TaskId { get; set; }

        [ProtoMember(2)]
        public string ChannelId { get; set; }

        [ProtoMember(3)]
        public byte[] Blob { get; set; }

        [ProtoMember(4)]
        public string LinkName { get; set; }
    }

    [ProtoContract]
    public class StartTcpProxyRequest
    {
        [ProtoMember(1)]
        public string ChannelId { get; set; }

        [ProtoMember(2)]
        public string LinkName { get; set; }
    }

    [ProtoContract]
    public class StopTcpProxyRequest
    {
        [ProtoMember(1)]
        public string LinkName { get; set; }
    }
    #endregion

    #region Response
    [ProtoContract]
    public class StartRelayProxyResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }

        [ProtoMember(2)]
        public string Ticket { get; set; }
    }

    [ProtoContract]
    public class StartP2pProxyResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }
    }

    [ProtoContract]
    public class StartTcpProxyResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }

        /// <summary>
        /// An int port, unlike the string fields of the requests.
        /// </summary>
        [ProtoMember(2)]
        public int Port { get; set; }
    }

    [ProtoContract]
    public class StopTcpProxyResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }
    }
    #endregion
}
