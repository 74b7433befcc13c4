/*
 * Protobuf message for a thumbnail request: the file paths, a requested dimension and a count of
 * paths, each under a fixed field number.
 */
namespace BRIVERIA.Galteno.FileManager.Rpc.Message
{
    #region Request
    [ProtoBuf.ProtoContract]
    public class ThumbsRequest
    {
        [ProtoBuf.ProtoMember(1)]
        public string[] Paths { get; set; }

        [ProtoBuf.ProtoMember(2)]
        public int Dimension { get; set; }

        [ProtoBuf.ProtoMember(3)]
        public int PathItemsCount { get; set; }
    }
    #endregion
}
