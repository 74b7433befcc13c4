/*
 * Wraps RPC payloads in a two-layer protobuf envelope. The payload is serialized to bytes first,
 * and those bytes travel in field 2 beside the RpcType in field 1; requests also carry the
 * client's cusid and device ID in fields 3 and 4. RpcRequest and RpcResponse each keep their own
 * table from RpcType to payload type. Unpack reads the envelope, looks the payload type up in that
 * table and deserializes the inner bytes into Content. Both ends must share these tables, because
 * the wire carries only the enum value and not the payload's type.
 */
using BRIVERIA.Galteno.FileManager.Rpc.Message;
using BRIVERIA.Galteno.RemoteDesktop.Rpc.Message;
using BRIVERIA.Galteno.Sync.Rpc.Message;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BRIVERIA.Galteno.FileManager.Rpc
{
    [ProtoContract]
    public class RpcRequest : GaltenoLog
    {
        /// <summary>
        /// Request payload type for each RpcType. Pack searches it by value to find the RpcType for
        /// T, and Unpack indexes it by key. A payload type missing here makes Pack send
        /// default(RpcType), and an RpcType missing here makes Unpack fail.
        /// </summary>
        private static Dictionary<RpcType, Type> ContentTypes = new Dictionary<RpcType, Type>() {

            //-- FileManager
            { RpcType.Move, typeof(MoveRequest) },
            { RpcType.Copy, typeof(CopyRequest) },
            { RpcType.Rename, typeof(RenameRequest) },
            { RpcType.NewFolder, typeof(CreateFolderRequest) },
            { RpcType.Upload, typeof(UploadRequest) },
            { RpcType.Download, typeof(DownloadRequest) },
            { RpcType.Navigate, typeof(NavigateRequest) },
            { RpcType.P2pUpload, typeof(P2pUploadRequest) },
            { RpcType.P2pDownload, typeof(P2pDownloadRequest) },
            { RpcType.P2pUploadV2, typeof(P2pUploadV2Request) },
            { RpcType.Thumbnail, typeof(ThumbsRequest) },
            { RpcType.ThumbnailP2P, typeof(ThumbsP2PRequest) },

            //-- Sync
            { RpcType.SyncRootsQuery, typeof(Sync.Rpc.Message.SyncRootsQueryRequest) },
            { RpcType.SyncRootAdd, typeof(SyncRootAddRequest) },
            { RpcType.SyncRootRemove, typeof(SyncRootRemoveRequest) },
            { RpcType.SyncRootUpdate, typeof(SyncRootUpdateRequest) },
            { RpcType.SyncItemsQuery, typeof(SyncItemsQueryRequest) },
            { RpcType.SyncItemMove, typeof(SyncItemMoveRequest) },
            { RpcType.SyncItemCopy, typeof(SyncItemCopyRequest) },
            { RpcType.SyncItemRemove, typeof(SyncItemRemoveRequest) },

            //-- RemoteDesktop
            { RpcType.StartRelayProxy, typeof(StartRelayProxyRequest) },
            { RpcType.StartP2pProxy, typeof(StartP2pProxyRequest) },
            { RpcType.StartTcpProxy, typeof(StartTcpProxyRequest) },
            { RpcType.StopTcpProxy, typeof(StopTcpProxyRequest) },
        };

        /// <summary>
        /// Serialized payload bytes, set by Pack and by deserialization. It stays null in the
        /// instance Unpack returns, which carries the decoded Content instead.
        /// </summary>
        [ProtoMember(2)]
        private Byte[] ContentData;

        #region Private Constructer
        /// <summary>
        /// protobuf-net creates the envelope through this constructor when deserializing.
        /// </summary>
        private RpcRequest()
        {
        }

        private RpcRequest(RpcType type, object content, string cusid, string deviceID)
        {
            this.Type = type;
            this.Content = content;
            this.ClientCusid = cusid;
            this.ClientDeviceID = deviceID;
        }

        private RpcRequest(RpcType type, byte[] contentData, string cusid, string deviceID)
        {
            this.Type = type;
            this.ContentData = contentData;
            this.ClientCusid = cusid;
            this.ClientDeviceID = deviceID;
        }
        #endregion

        #region Properties
        [ProtoMember(1)]
        public RpcType Type { get; set; }

        /// <summary>
        /// Not a ProtoMember, so it never reaches the wire; only ContentData does.
        /// </summary>
        public object Content { get; set; }

        [ProtoMember(3)]
        public string ClientCusid { get;}

        [ProtoMember(4)]
        public string ClientDeviceID { get; }
        #endregion

        /// <summary>
        /// Serializes content, then serializes an envelope holding the RpcType found for typeof(T),
        /// those bytes, cusid and deviceID, and returns the envelope bytes. T is matched exactly,
        /// so a value typed as a base class or as object finds no entry.
        /// </summary>
        public static Byte[] Pack<T>(T content, string cusid, string deviceID)
        {
            RpcRequest rpc = null;
            using (MemoryStream mStream = new MemoryStream())
            {
                // FirstOrDefault yields a default KeyValuePair when nothing matches, so the key
                // becomes default(RpcType) instead of an exception being thrown.
                var type = ContentTypes.FirstOrDefault(x => x.Value == typeof(T)).Key;
                Serializer.Serialize<T>(mStream, content);

                rpc = new RpcRequest(type, mStream.ToArray(), cusid, deviceID);
            }

            Byte[] data;
            using (MemoryStream mStream = new MemoryStream())
            {
                Serializer.Serialize<RpcRequest>(mStream, rpc);

                data = mStream.ToArray();
            }

            return data;
        }

        /// <summary>
        /// Reverses Pack: deserializes the envelope, then the payload using the type mapped to its
        /// RpcType. Any failure, including an unmapped RpcType or malformed bytes, is logged and
        /// returned as null, so callers must check for null.
        /// </summary>
        public static RpcRequest Unpack(byte[] rpcData)
        {
            RpcRequest rpc = null;
            try
            {
                using (MemoryStream mStream = new MemoryStream(rpcData))
                {
                    rpc = Serializer.Deserialize<RpcRequest>(mStream);
                }

                var type = ContentTypes[rpc.Type];

                object content;
                using (MemoryStream mStream = new MemoryStream(rpc.ContentData))
                {
                    content = type == null ? null : Serializer.Deserialize(type, mStream);
                }

                // A new instance is built so that Content is filled; the deserialized envelope
                // holds only the raw bytes.
                return new RpcRequest(rpc.Type, content, rpc.ClientCusid, rpc.ClientDeviceID);
            }
            catch (Exception e)
            {
                // rpc is still null if the envelope itself failed to deserialize, which is why the
                // log then shows Unknown.
                LogCriticalStatic(e, nameof(RpcRequest), $"{nameof(Unpack)}() -> Error occurs. Type = {(rpc == null ? "Unknown" : rpc.Type.ToString())}");
                return null;
            }
        }
    }

    [ProtoContract]
    public class RpcResponse
    {

        /// <summary>
        /// Response payload type for each RpcType. Many entries share Int32, so the RpcType cannot
        /// be recovered from the payload type, which is why Pack takes it as an argument.
        /// </summary>
        static Dictionary<RpcType, Type> ContentTypes = new Dictionary<RpcType, Type>() {

            //-- FileTransfer
            { RpcType.Move, typeof(Int32) },
            { RpcType.Copy, typeof(Int32) },
            { RpcType.Rename, typeof(Int32) },
            { RpcType.NewFolder, typeof(Int32) },
            { RpcType.Upload, typeof(Int32) },
            { RpcType.Download, typeof(Byte[]) },
            { RpcType.Navigate, typeof(NavigateResult) },
            { RpcType.P2pUpload, typeof(Int32) },
            { RpcType.P2pDownload, typeof(P2pDownloadResponse) },
            { RpcType.P2pUploadV2, typeof(Int32) },
            { RpcType.Thumbnail, typeof(ThumbsResponse) },
            { RpcType.ThumbnailP2P, typeof(ThumbsP2PResponse) },

            //-- Sync
            { RpcType.SyncRootsQuery, typeof(Sync.Rpc.Message.SyncRootsQueryResponse) },
            { RpcType.SyncRootAdd, typeof(SyncRootAddResponse) },
            { RpcType.SyncRootRemove, typeof(SyncRootRemoveResponse) },
            { RpcType.SyncRootUpdate, typeof(SyncRootUpdateResponse) },
            { RpcType.SyncItemsQuery, typeof(SyncItemsQueryResponse) },
            { RpcType.SyncItemMove, typeof(SyncItemMoveResponse) },
            { RpcType.SyncItemCopy, typeof(SyncItemCopyResponse) },
            { RpcType.SyncItemRemove, typeof(SyncItemRemoveResponse) },

            //-- RemoteDesktop
            { RpcType.StartRelayProxy, typeof(StartRelayProxyResponse) },
            { RpcType.StartP2pProxy, typeof(StartP2pProxyResponse) },
            { RpcType.StartTcpProxy, typeof(StartTcpProxyResponse) },
            { RpcType.StopTcpProxy, typeof(StopTcpProxyResponse) },
        };

        [ProtoMember(2)]
        private Byte[] ContentData;

        #region Private Constructer
        private RpcResponse()
        {
        }

        private RpcResponse(RpcType type, object content)
        {
            this.Type = type;
            this.Content = content;
        }

        private RpcResponse(RpcType type, byte[] contentData)
        {
            this.Type = type;
            this.ContentData = contentData;
        }
        #endregion

        #region Properties
        [ProtoMember(1)]
        public RpcType Type { get; set; }

        public object Content { get; set; }
        #endregion

        /// <summary>
        /// Same two-layer layout as RpcRequest.Pack, without the client fields. type is stored as
        /// given and is not checked against ContentTypes, so it must name an entry whose type
        /// matches T, or Unpack will read the bytes as the wrong type.
        /// </summary>
        public static Byte[] Pack<T>(RpcType type, T content)
        {
            RpcResponse rpc = null;
            using (MemoryStream mStream = new MemoryStream())
            {
                Serializer.Serialize(mStream, content);

                rpc = new RpcResponse(type, mStream.ToArray());
            }

            Byte[] data;
            using (MemoryStream mStream = new MemoryStream())
            {
                Serializer.Serialize<RpcResponse>(mStream, rpc);

                data = mStream.ToArray();
            }

            return data;
        }

        /// <summary>
        /// Unlike RpcRequest.Unpack, there is no catch here: a KeyNotFoundException for an unmapped
        /// RpcType, or a protobuf error, reaches the caller.
        /// </summary>
        public static RpcResponse Unpack(byte[] rpcData)
        {
            RpcResponse rawRpc;
            using (MemoryStream mStream = new MemoryStream(rpcData))
            {
                rawRpc = Serializer.Deserialize<RpcResponse>(mStream);
            }

            var type = ContentTypes[rawRpc.Type];
            
            object content;
            using (MemoryStream mStream = new MemoryStream(rawRpc.ContentData))
            {
                content = type == null ? null : Serializer.Deserialize(type, mStream);
            }

            // Content is typed as object, and callers cast it to the mapped type, e.g. int for
            // Upload or P2pDownloadResponse for P2pDownload.
            return new RpcResponse(rawRpc.Type, content);
        }
    }
}
