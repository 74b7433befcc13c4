using ProtoBuf;

namespace BRIVERIA.Galteno.FileManager.Rpc.Message
{
    #region Request
    /// <summary>
    /// The tag numbers, not the property names, must match between the two ends.
    /// </summary>
    [ProtoContract]
    public class P2pDownloadRequest
    {
        [ProtoMember(1)]
        public string ChannelId { get; set; }

        [ProtoMember(2)]
        public string TaskId { get; set; }

        [ProtoMember(3)]
        public byte[] Blob { get; set; }

        [ProtoMember(4)]
        public string ItemPath { get; set; }

        /// <summary>
        /// This is a long, so byte positions past 2 GB fit.
        /// </summary>
        [ProtoMember(5)]
        public long Offset { get; set; }
    }

    [ProtoContract]
    public class P2pUploadRequest
    {
        [ProtoMember(1)]
        public string ChannelId { get; set; }

        [ProtoMember(2)]
        public string TaskId { get; set; }

        [ProtoMember(3)]
        public byte[] Blob { get; set; }

        [ProtoMember(4)]
        public long Size { get; set; }

        [ProtoMember(5)]
        public string TempFilePath { get; set; }
    }

    /// <summary>
    /// Tags 1–5 match P2pUploadRequest. FileName and Checksum take the new tags 6 and 7, so shared
    /// fields keep their numbers.
    /// </summary>
    [ProtoContract]
    public class P2pUploadV2Request
    {
        [ProtoMember(1)]
        public string ChannelId { get; set; }

        [ProtoMember(2)]
        public string TaskId { get; set; }

        [ProtoMember(3)]
        public byte[] Blob { get; set; }

        [ProtoMember(4)]
        public long Size { get; set; }

        [ProtoMember(5)]
        public string TempFilePath { get; set; }

        [ProtoMember(6)]
        public string FileName { get; set; }

        [ProtoMember(7)]
        public string Checksum { get; set; }
    }

    [ProtoContract]
    public class ThumbsP2PRequest
    {
        [ProtoMember(1)]
        public string ChannelId { get; set; }

        [ProtoMember(2)]
        public string TaskId { get; set; }

        [ProtoMember(3)]
        public byte[] Blob { get; set; }

        [ProtoMember(4)]
        public string[] Paths { get; set; }

        /// <summary>
        /// A long byte offset, like P2pDownloadRequest.Offset.
        /// </summary>
        [ProtoMember(5)]
        public long Offset { get; set; }

        [ProtoMember(6)]
        public int Dimension { get; set; }

        [ProtoMember(7)]
        public int PathItemsCount { get; set; }
    }
    #endregion

    #region Response
    [ProtoContract]
    public class P2pDownloadResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }

        /// <summary>
        /// A long, so sizes above 2 GB fit.
        /// </summary>
        [ProtoMember(2)]
        public long Size { get; set; }
    }

    [ProtoContract]
    public class ThumbsP2PResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }

        [ProtoMember(2)]
        public long Size { get; set; }

        /// <summary>
        /// Sent together with Size in the same response.
        /// </summary>
        [ProtoMember(3)]
        public string Checksum { get; set; }
    }
    #endregion
}
