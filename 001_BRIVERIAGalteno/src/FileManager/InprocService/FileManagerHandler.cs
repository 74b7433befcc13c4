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

        private byte[] P2pDownload(RpcRequest request)
        {
            var req = request.Content as P2pDownloadRequest;
            var resp = new P2pDownloadResponse();
            var result = P2pCheckRights(request, req.ItemPath, FileManagerRights.Get, FileManagerResult.AccessDenied);
            if (result == FileManagerResult.Success)
            {
                if (!File.Exists(req.ItemPath))
                {
                    result = FileManagerResult.TargetItemNotFound;
                }
                else
                {
                    resp.Size = new FileInfo(req.ItemPath).Length;
                    var task = new P2pFileSendingTask(req.TaskId, req.ChannelId, req.Blob, req.ItemPath, req.Offset);
                    result = task.Register() ? FileManagerResult.Success : FileManagerResult.SystemError;
                }
            }
            resp.Result = (int)result;
            LogDebug($"P2pDownload() --> Task [{req.TaskId}] result [{result}] size [{resp.Size}].");
            return RpcResponse.Pack(RpcType.P2pDownload, resp);
        }

        private byte[] P2pUpload(RpcRequest request)
        {
            var req = request.Content as P2pUploadRequest;
            var result = P2pRegisterReceiving(request, new P2pFileReceivingTask(req.TaskId, req.ChannelId, req.Blob, req.Size, req.TempFilePath, null, null), req.TempFilePath);
            return RpcResponse.Pack(RpcType.P2pUpload, (int)result);
        }

        private byte[] P2pUploadV2(RpcRequest request)
        {
            var req = request.Content as P2pUploadV2Request;
            var result = P2pRegisterReceiving(request, new P2pFileReceivingTask(req.TaskId, req.ChannelId, req.Blob, req.Size, req.TempFilePath, req.FileName, req.Checksum), req.TempFilePath);
            return RpcResponse.Pack(RpcType.P2pUploadV2, (int)result);
        }

        private byte[] ThumbnailP2P(RpcRequest request)
        {
            var req = request.Content as ThumbsP2PRequest;
            var resp = new ThumbsP2PResponse();
            var result = FileManagerResult.ArgumentsError;
            if (req.Paths != null && req.Paths.Length > 0)
            {
                foreach (var path in req.Paths)
                {
                    result = P2pCheckRights(request, path, FileManagerRights.Get, FileManagerResult.AccessDenied);
                    if (result != FileManagerResult.Success)
                    {
                        break;
                    }
                }
            }

            ThumbsResponse thumbs = null;
            if (result == FileManagerResult.Success)
            {
                result = ThumbnailHelper.CreateThumbnails(req.Paths, req.Dimension, out thumbs);
            }
            if (result == FileManagerResult.Success)
            {
                byte[] data;
                using (var mStream = new MemoryStream())
                {
                    ProtoBuf.Serializer.Serialize(mStream, thumbs);
                    data = mStream.ToArray();
                }
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    resp.Checksum = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "");
                }
                resp.Size = data.Length;
                var task = new P2pThumbnailSendingTask(req.TaskId, req.ChannelId, req.Blob, data, req.Offset);
                result = task.Register() ? FileManagerResult.Success : FileManagerResult.SystemError;
            }
            resp.Result = (int)result;
            LogDebug($"ThumbnailP2P() --> Task [{req.TaskId}] result [{result}] size [{resp.Size}].");
            return RpcResponse.Pack(RpcType.ThumbnailP2P, resp);
        }

        // An upload goes into the temp file's folder, which must exist and allow Add.
        private FileManagerResult P2pRegisterReceiving(RpcRequest request, P2pFileReceivingTask task, string tempFilePath)
        {
            string dirPath = Path.GetDirectoryName(tempFilePath);
            var result = P2pCheckRights(request, dirPath, FileManagerRights.Add, FileManagerResult.PermissionDenied);
            if (result == FileManagerResult.Success)
            {
                if (!Directory.Exists(dirPath))
                {
                    result = FileManagerResult.DestPathNotFound;
                }
                else
                {
                    result = task.Register() ? FileManagerResult.Success : FileManagerResult.SystemError;
                }
            }
            LogDebug($"P2pRegisterReceiving() --> Task [{task.Id}] result [{result}].");
            return result;
        }

        // PermissionDenied when the account may not use the file manager, else the given result when it lacks the right on the path.
        private FileManagerResult P2pCheckRights(RpcRequest request, string path, FileManagerRights right, FileManagerResult denied)
        {
            var checkResult = RuleManager.Instance.VerifyPermission(RuleManagement.Utility.DefinedData.FeatureType.FileManager, request.ClientCusid, request.ClientDeviceID);
            if (checkResult != RuleManagement.Utility.DefinedData.RuleResult.Success)
            {
                return FileManagerResult.PermissionDenied;
            }
            return RuleManager.Instance.CheckFMRightsByCusid(Path.GetFullPath(path), right, request.ClientCusid) ? FileManagerResult.Success : denied;
        }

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
