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
        private byte[] Navigate(RpcRequest request)
        {
            var content = (NavigateRequest)request.Content;
            // The empty path lists the drives, which no rule covers: the account only needs the
            // feature.
            bool permitted = string.IsNullOrEmpty(content.DirPath)
                ? IsPermitted(request, FileManagerRights.Navigate)
                : IsPermitted(request, FileManagerRights.Navigate, content.DirPath);
            if (!permitted)
            {
                return RpcResponse.Pack(request.Type, new NavigateResult() { Result = (int)FileManagerResult.PermissionDenied });
            }
            FileManagerResult result = FileMgmtHelper.GetItemsInDirectory(content.DirPath, content.Order, content.Limit, content.Offset, out PathItemsContainer container, request.ClientCusid);
            return RpcResponse.Pack(request.Type, new NavigateResult() { Result = (int)result, Container = container });
        }

        private byte[] Move(RpcRequest request)
        {
            var content = (MoveRequest)request.Content;
            if (!IsPermitted(request, FileManagerRights.Modify, content.ItemPaths) || !IsPermitted(request, FileManagerRights.Add, content.DirPath))
            {
                return RpcResponse.Pack(request.Type, (int)FileManagerResult.PermissionDenied);
            }
            return RpcResponse.Pack(request.Type, (int)FileMgmtHelper.MoveItemsToDirectory(content.ItemPaths, content.DirPath, request.ClientCusid));
        }

        private byte[] Copy(RpcRequest request)
        {
            var content = (CopyRequest)request.Content;
            if (!IsPermitted(request, FileManagerRights.Get, content.ItemPaths) || !IsPermitted(request, FileManagerRights.Add, content.DirPath))
            {
                return RpcResponse.Pack(request.Type, (int)FileManagerResult.PermissionDenied);
            }
            return RpcResponse.Pack(request.Type, (int)FileMgmtHelper.CopyItemsToDirectory(content.ItemPaths, content.DirPath));
        }

        private byte[] Rename(RpcRequest request)
        {
            var content = (RenameRequest)request.Content;
            if (!IsPermitted(request, FileManagerRights.Modify, content.ItemPath))
            {
                return RpcResponse.Pack(request.Type, (int)FileManagerResult.PermissionDenied);
            }
            return RpcResponse.Pack(request.Type, (int)FileMgmtHelper.RenameItem(content.ItemPath, content.NewName, request.ClientCusid));
        }

        private byte[] NewFolder(RpcRequest request)
        {
            var content = (CreateFolderRequest)request.Content;
            if (!IsPermitted(request, FileManagerRights.Add, content.DirPath))
            {
                return RpcResponse.Pack(request.Type, (int)FileManagerResult.PermissionDenied);
            }
            return RpcResponse.Pack(request.Type, (int)FileMgmtHelper.CreateFolderToDirectory(content.FolderName, content.DirPath));
        }

        private async Task<byte[]> Upload(RpcRequest request)
        {
            var content = (UploadRequest)request.Content;
            if (!IsPermitted(request, FileManagerRights.Add, content.DirPath))
            {
                return RpcResponse.Pack(request.Type, (int)FileManagerResult.PermissionDenied);
            }
            using (var fileStream = new MemoryStream(content.FileData ?? new byte[0]))
            {
                return RpcResponse.Pack(request.Type, (int)await FileMgmtHelper.AddFileToDirectory(content.FileName, content.DirPath, fileStream));
            }
        }

        /// <summary>
        /// The content is the file's bytes for one item, a zip of the items for several. A
        /// request that fails is answered with the 4 bytes of its FileManagerResult (little-endian).
        /// </summary>
        private byte[] Download(RpcRequest request)
        {
            var content = (DownloadRequest)request.Content;
            if (!IsPermitted(request, FileManagerRights.Get, content.ItemPaths))
            {
                return RpcResponse.Pack(request.Type, BitConverter.GetBytes((int)FileManagerResult.PermissionDenied));
            }
            using (var packStream = new MemoryStream())
            {
                FileManagerResult result = FileMgmtHelper.PackItemsIntoFileBinary(content.ItemPaths, packStream, out long packSize);
                LogDebug($"Download() -> [{result}], {packSize} bytes.");
                return RpcResponse.Pack(request.Type, result == FileManagerResult.Success ? packStream.ToArray() : BitConverter.GetBytes((int)result));
            }
        }

        private byte[] Thumbnail(RpcRequest request)
        {
            var content = (ThumbsRequest)request.Content;
            if (!IsPermitted(request, FileManagerRights.Get, content.Paths))
            {
                return RpcResponse.Pack(request.Type, new ThumbsResponse() { Result = (int)FileManagerResult.PermissionDenied });
            }
            ThumbnailHelper.CreateThumbnails(content.Paths, content.Dimension, out ThumbsResponse thumbs);
            return RpcResponse.Pack(request.Type, thumbs);
        }

        /// <summary>
        /// Whether the request's account may use the file manager and has the right on every path
        /// (no paths: only the feature is checked).
        /// </summary>
        private bool IsPermitted(RpcRequest request, FileManagerRights right, params string[] paths)
        {
            if (RuleManager.Instance.VerifyPermission(DefinedData.FeatureType.FileManager, request.ClientCusid, request.ClientDeviceID) != DefinedData.RuleResult.Success)
            {
                LogDebug($"IsPermitted() -> [{request.ClientCusid}] may not use the file manager.");
                return false;
            }
            foreach (string path in paths ?? new string[0])
            {
                if (!RuleManager.Instance.CheckFMRightsByCusid(path, right, request.ClientCusid))
                {
                    LogDebug($"IsPermitted() -> [{request.ClientCusid}] has no right [{right}] on [{path}].");
                    return false;
                }
            }
            return true;
        }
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
