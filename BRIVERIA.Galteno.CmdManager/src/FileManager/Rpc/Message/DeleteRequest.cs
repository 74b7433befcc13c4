using ProtoBuf;

namespace BRIVERIA.Galteno.FileManager.Rpc.Message
{
    [ProtoContract]
    public class DeleteRequest
    {
        /// <summary>
        /// Field number 1 is the wire identity; changing it breaks compatibility with existing
        /// peers.
        /// </summary>
        [ProtoMember(1)]
        public string[] ItemPaths { get; set; }
    }
}
