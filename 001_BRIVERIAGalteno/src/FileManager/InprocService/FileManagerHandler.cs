using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Rpc.Message;
using BRIVERIA.Galteno.FileManager.Utility;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.RuleManagement.Utility;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;

namespace BRIVERIA.Galteno.FileManager.InProcService
{
    /// <summary>
    /// The FileManager target: a packed RpcRequest in, a packed RpcResponse out.
    /// </summary>
    class FileManagerHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        public async Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            byte[] reqData;
            using (MemoryStream requestStream = new MemoryStream())
            {
                await request.Stream.CopyToAsync(requestStream);
                reqData = requestStream.ToArray();
            }

            byte[] result = await DoActionForResult(reqData);

            // A request that cannot be unpacked or answered gets 400 with no body.
            response.StatusCode = result == null ? HttpStatusCode.BadRequest : HttpStatusCode.OK;
            response.HttpHeaders = new Dictionary<string, string>() { { "Content-Type", "application/octet-stream" } };
            response.Stream = new MemoryStream(result ?? new byte[0]);
        }

        private async Task<byte[]> DoActionForResult(byte[] reqData)
        {
            try
            {
                var request = RpcRequest.Unpack(reqData);
                if (request == null)
                {
                    LogDebug("RpcRequest.Unpack failed. Return null.");
                    return null;
                }

                LogDebug($"DoActionForResult() --> RpcType [{request.Type}].");
                switch (request.Type)
                {
                    //-- FileManager
                    case RpcType.Navigate:
                        return Navigate(request);
                    case RpcType.Move:
                        return Move(request);
                    case RpcType.Copy:
                        return Copy(request);
                    case RpcType.Rename:
                        return Rename(request);
                    case RpcType.NewFolder:
                        return NewFolder(request);
                    case RpcType.Upload:
                        return await Upload(request);
                    case RpcType.Download:
                        return Download(request);
                    case RpcType.Thumbnail:
                        return Thumbnail(request);

                    //-- P2P
                    case RpcType.P2pDownload:
                        return P2pDownload(request);
                    case RpcType.P2pUpload:
                        return P2pUpload(request);
                    case RpcType.P2pUploadV2:
                        return P2pUploadV2(request);
                    case RpcType.ThumbnailP2P:
                        return ThumbnailP2P(request);

                    //-- Sync
                    case RpcType.SyncRootsQuery:
                        return SyncRootsQuery(request);
                    case RpcType.SyncRootAdd:
                        return SyncRootAdd(request);
                    case RpcType.SyncRootRemove:
                        return SyncRootRemove(request);
                    case RpcType.SyncRootUpdate:
                        return SyncRootUpdate(request);
                    case RpcType.SyncItemsQuery:
                        return SyncItemsQuery(request);
                    case RpcType.SyncItemMove:
                        return SyncItemMove(request);
                    case RpcType.SyncItemCopy:
                        return SyncItemCopy(request);
                    case RpcType.SyncItemRemove:
                        return SyncItemRemove(request);

                    default:
                        LogDebug("Unknown request, do nothing.");
                        return null;
                }
            }
            catch (Exception e)
            {
                LogCritical("DoActionForResult() -> Error occurs.", e);
                return null;
            }
        }

        #region FileManager
        private byte[] Navigate(RpcRequest request) => throw new NotImplementedException();

        private byte[] Move(RpcRequest request) => throw new NotImplementedException();

        private byte[] Copy(RpcRequest request) => throw new NotImplementedException();

        private byte[] Rename(RpcRequest request) => throw new NotImplementedException();

        private byte[] NewFolder(RpcRequest request) => throw new NotImplementedException();

        private Task<byte[]> Upload(RpcRequest request) => throw new NotImplementedException();

        private byte[] Download(RpcRequest request) => throw new NotImplementedException();

        private byte[] Thumbnail(RpcRequest request) => throw new NotImplementedException();
        #endregion

        #region P2P

        private byte[] P2pDownload(RpcRequest request) => throw new NotImplementedException();

        private byte[] P2pUpload(RpcRequest request) => throw new NotImplementedException();

        private byte[] P2pUploadV2(RpcRequest request) => throw new NotImplementedException();

        private byte[] ThumbnailP2P(RpcRequest request) => throw new NotImplementedException();

        #endregion

        #region Sync

        private byte[] SyncRootsQuery(RpcRequest request) => throw new NotImplementedException();

        private byte[] SyncRootAdd(RpcRequest request) => throw new NotImplementedException();

        private byte[] SyncRootRemove(RpcRequest request) => throw new NotImplementedException();

        private byte[] SyncRootUpdate(RpcRequest request) => throw new NotImplementedException();

        private byte[] SyncItemsQuery(RpcRequest request) => throw new NotImplementedException();

        private byte[] SyncItemMove(RpcRequest request) => throw new NotImplementedException();

        private byte[] SyncItemCopy(RpcRequest request) => throw new NotImplementedException();

        private byte[] SyncItemRemove(RpcRequest request) => throw new NotImplementedException();

        #endregion
    }
}
