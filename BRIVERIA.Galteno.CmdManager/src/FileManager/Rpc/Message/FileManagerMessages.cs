using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using ProtoBuf;

namespace BRIVERIA.Galteno.FileManager.Rpc.Message
{
    #region Request
    /// <summary>
    /// ProtoMember numbers identify fields on the wire. Renumbering or reusing one breaks messages
    /// from peers built with the old numbers.
    /// </summary>
    [ProtoContract]
    public class MoveRequest
    {
        [ProtoMember(1)]
        public string[] ItemPaths { get; set; }

        [ProtoMember(2)]
        public string DirPath { get; set; }
    }

    [ProtoContract]
    public class CopyRequest
    {
        [ProtoMember(1)]
        public string[] ItemPaths { get; set; }

        [ProtoMember(2)]
        public string DirPath { get; set; }
    }

    [ProtoContract]
    public class RenameRequest
    {
        [ProtoMember(1)]
        public string ItemPath { get; set; }

        [ProtoMember(2)]
        public string NewName { get; set; }
    }

    [ProtoContract]
    public class CreateFolderRequest
    {
        [ProtoMember(1)]
        public string FolderName { get; set; }

        [ProtoMember(2)]
        public string DirPath { get; set; }
    }

    [ProtoContract]
    public class UploadRequest
    {
        [ProtoMember(1)]
        public string FileName { get; set; }

        [ProtoMember(2)]
        public string DirPath { get; set; }

        /// <summary>
        /// Here the whole file travels inside the message. The P2P uploads instead send only a Size
        /// and a temp path.
        /// </summary>
        [ProtoMember(3)]
        public byte[] FileData { get; set; }
    }

    /// <summary>
    /// A single request may name several items.
    /// </summary>
    [ProtoContract]
    public class DownloadRequest
    {
        [ProtoMember(1)]
        public string[] ItemPaths { get; set; }
    }

    [ProtoContract]
    public class NavigateRequest
    {
        [ProtoMember(1)]
        public string DirPath { get; set; }

        [ProtoMember(2)]
        public OrderType Order { get; set; }

        /// <summary>
        /// Limit and Offset are int here, unlike the long byte offsets of the P2P requests.
        /// </summary>
        [ProtoMember(3)]
        public int Limit { get; set; }

        [ProtoMember(4)]
        public int Offset { get; set; }
    }
    #endregion

    #region Response
    [ProtoContract]
    public class NavigateResult
    {
        [ProtoMember(1)]
        public int Result { get; set; }

        [ProtoMember(2)]
        public PathItemsContainer Container { get; set; }
    }

    [ProtoContract]
    public class ThumbsResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }

        /// <summary>
        /// One item for each requested path, in the order of the request.
        /// </summary>
        [ProtoMember(2)]
        public ThumbItem[] Thumbs { get; set; }
    }

    [ProtoContract]
    public class ThumbItem
    {
        [ProtoMember(1)]
        public string Path { get; set; }

        /// <summary>
        /// The FileManagerResult of this path; Data is set only on Success.
        /// </summary>
        [ProtoMember(2)]
        public int Result { get; set; }

        /// <summary>
        /// The thumbnail as a JPEG image.
        /// </summary>
        [ProtoMember(3)]
        public byte[] Data { get; set; }
    }
    #endregion
}
