using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
                // The whole request body is held in memory, since RpcRequest.Unpack takes a byte
                // array.
                await request.Stream.CopyToAsync(requestStream);
                reqData = requestStream.ToArray();
            }

            byte[] result = await DoActionForResult(reqData);

            // A request that cannot be unpacked or answered gets 400 with no body.
            response.StatusCode = result == null ? HttpStatusCode.BadRequest : HttpStatusCode.OK;
            response.HttpHeaders = new Dictionary<string, string>() { { "Content-Type", "application/octet-stream" } };
            // A null result becomes an empty body. Denied requests are not null: they are packed
            // answers sent with 200.
            response.Stream = new MemoryStream(result ?? new byte[0]);
        }

        /// <summary>
        /// Returns null for a request that does not unpack, an unknown type or any exception; the
        /// caller answers these with 400.
        /// </summary>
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
                // A content of the wrong type for its RpcType throws in the handler (failed cast,
                // or null after "as") and ends as null here.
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
                // Navigate and Thumbnail deny with their result object, while Move, Copy, Rename,
                // NewFolder and Upload pack a bare int.
                return RpcResponse.Pack(request.Type, new NavigateResult() { Result = (int)FileManagerResult.PermissionDenied });
            }
            FileManagerResult result = FileMgmtHelper.GetItemsInDirectory(content.DirPath, content.Order, content.Limit, content.Offset, out PathItemsContainer container, request.ClientCusid);
            return RpcResponse.Pack(request.Type, new NavigateResult() { Result = (int)result, Container = container });
        }

        private byte[] Move(RpcRequest request)
        {
            var content = (MoveRequest)request.Content;
            // Moving needs Modify on every source and Add on the target folder; when the first
            // check fails the second is skipped.
            if (!IsPermitted(request, FileManagerRights.Modify, content.ItemPaths) || !IsPermitted(request, FileManagerRights.Add, content.DirPath))
            {
                return RpcResponse.Pack(request.Type, (int)FileManagerResult.PermissionDenied);
            }
            return RpcResponse.Pack(request.Type, (int)FileMgmtHelper.MoveItemsToDirectory(content.ItemPaths, content.DirPath, request.ClientCusid));
        }

        private byte[] Copy(RpcRequest request)
        {
            var content = (CopyRequest)request.Content;
            // Copying leaves the sources in place, so Get on them is enough.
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
            // A missing FileData is passed on as an empty stream.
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
                // For example, a failing result of 3 is sent as the bytes 03 00 00 00 instead of
                // file content.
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
            // An absent or empty path list is checked as one null path so the feature is still
            // verified; All over an empty array would pass without checking anything. A null entry
            // is likewise checked for the feature only.
            string[] checkedPaths = (paths == null || paths.Length == 0) ? new string[] { null } : paths;
            // All stops at the first denied path. Each path re-verifies the feature.
            return checkedPaths.All(path => CheckRights(request, path, right, FileManagerResult.PermissionDenied) == FileManagerResult.Success);
        }

        /// <summary>
        /// PermissionDenied when the account may not use the file manager, else the given result when
        /// it lacks the right on the path (none to check when null).
        /// </summary>
        private FileManagerResult CheckRights(RpcRequest request, string path, FileManagerRights right, FileManagerResult denied)
        {
            // The feature is checked first, so an account without it always gets PermissionDenied,
            // whatever denied says.
            if (RuleManager.Instance.VerifyPermission(DefinedData.FeatureType.FileManager, request.ClientCusid, request.ClientDeviceID) != DefinedData.RuleResult.Success)
            {
                LogDebug($"CheckRights() -> [{request.ClientCusid}] may not use the file manager.");
                return FileManagerResult.PermissionDenied;
            }
            if (path != null && !RuleManager.Instance.CheckFMRightsByCusid(path, right, request.ClientCusid))
            {
                LogDebug($"CheckRights() -> [{request.ClientCusid}] has no right [{right}] on [{path}].");
                // denied lets the P2P and Sync handlers answer AccessDenied where the file manager
                // answers PermissionDenied.
                return denied;
            }
            return FileManagerResult.Success;
        }
        #endregion

        #region P2P

        private byte[] P2pDownload(RpcRequest request)
        {
            var req = request.Content as P2pDownloadRequest;
            var resp = new P2pDownloadResponse();
            // A null ItemPath passes with the feature check alone, then fails File.Exists and
            // gives TargetItemNotFound.
            var result = CheckRights(request, req.ItemPath, FileManagerRights.Get, FileManagerResult.AccessDenied);
            if (result == FileManagerResult.Success)
            {
                if (!File.Exists(req.ItemPath))
                {
                    result = FileManagerResult.TargetItemNotFound;
                }
                else
                {
                    // Size is the whole file's length, not counted from Offset, and is sent even
                    // when registering fails.
                    resp.Size = new FileInfo(req.ItemPath).Length;
                    var task = new P2pFileSendingTask(req.TaskId, req.ChannelId, req.Blob, req.ItemPath, req.Offset);
                    // The file is sent later by the registered task; this answer reports only
                    // whether the task was accepted.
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
            // Without a file name and checksum, the receiving task keeps the temp file and skips
            // the checksum comparison.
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
            // A null or empty Paths list gives ArgumentsError without checking any rights, not
            // even the feature.
            var result = FileManagerResult.ArgumentsError;
            if (req.Paths != null && req.Paths.Length > 0)
            {
                foreach (var path in req.Paths)
                {
                    result = CheckRights(request, path, FileManagerRights.Get, FileManagerResult.AccessDenied);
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
                    // The checksum and size describe these exact serialized bytes, which the task
                    // then sends.
                    ProtoBuf.Serializer.Serialize(mStream, thumbs);
                    data = mStream.ToArray();
                }
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    // Uppercase hex with the dashes removed, for example bytes AB 01 become
                    // "AB01"; an MD5 always gives 32 characters.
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
            // For a root folder or a null path, GetDirectoryName returns null. The check then
            // covers only the feature, and Directory.Exists(null) is false, so the answer is
            // DestPathNotFound.
            string dirPath = Path.GetDirectoryName(tempFilePath);
            var result = CheckRights(request, dirPath, FileManagerRights.Add, FileManagerResult.PermissionDenied);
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

        #endregion

        #region Sync

        private byte[] SyncRootsQuery(RpcRequest request)
        {
            var response = new Sync.Rpc.Message.SyncRootsQueryResponse();
            // With no path and FileManagerRights.None, only the feature decides which roots may be
            // listed.
            response.Result = (int)CheckRights(request, null, FileManagerRights.None, FileManagerResult.AccessDenied);
            if (response.Result == (int)FileManagerResult.Success)
            {
                response.Roots = Sync.Core.SyncEngine.Instance.QueryRoots();
            }
            return RpcResponse.Pack(request.Type, response);
        }

        private byte[] SyncRootAdd(RpcRequest request)
        {
            var content = (Sync.Rpc.Message.SyncRootAddRequest)request.Content;
            var response = new Sync.Rpc.Message.SyncRootAddResponse();
            // Adding a root needs Modify on the folder it will sync.
            response.Result = (int)CheckRights(request, content.LocalPath, FileManagerRights.Modify, FileManagerResult.AccessDenied);
            if (response.Result == (int)FileManagerResult.Success)
            {
                response.Result = (int)Sync.Core.SyncEngine.Instance.AddRoot(content.LocalPath, out string rootId);
                response.RootId = rootId;
            }
            return RpcResponse.Pack(request.Type, response);
        }

        private byte[] SyncRootRemove(RpcRequest request)
        {
            var content = (Sync.Rpc.Message.SyncRootRemoveRequest)request.Content;
            var response = new Sync.Rpc.Message.SyncRootRemoveResponse();
            response.Result = (int)CheckSyncRootPermission(request, content.RootId, FileManagerRights.Modify);
            if (response.Result == (int)FileManagerResult.Success)
            {
                response.Result = (int)Sync.Core.SyncEngine.Instance.RemoveRoot(content.RootId);
            }
            return RpcResponse.Pack(request.Type, response);
        }

        private byte[] SyncRootUpdate(RpcRequest request)
        {
            var content = (Sync.Rpc.Message.SyncRootUpdateRequest)request.Content;
            var response = new Sync.Rpc.Message.SyncRootUpdateResponse();
            // Modify is checked on the new local path.
            response.Result = (int)CheckRights(request, content.LocalPath, FileManagerRights.Modify, FileManagerResult.AccessDenied);
            if (response.Result == (int)FileManagerResult.Success)
            {
                response.Result = (int)Sync.Core.SyncEngine.Instance.UpdateRoot(content.RootId, content.LocalPath);
            }
            return RpcResponse.Pack(request.Type, response);
        }

        private byte[] SyncItemsQuery(RpcRequest request)
        {
            var content = (Sync.Rpc.Message.SyncItemsQueryRequest)request.Content;
            var response = new Sync.Rpc.Message.SyncItemsQueryResponse();
            response.Result = (int)CheckSyncRootPermission(request, content.RootId, FileManagerRights.Navigate);
            if (response.Result == (int)FileManagerResult.Success)
            {
                response.Result = (int)Sync.Core.SyncEngine.Instance.QueryItems(content.RootId, out var items);
                response.Items = items;
            }
            return RpcResponse.Pack(request.Type, response);
        }

        private byte[] SyncItemMove(RpcRequest request)
        {
            var content = (Sync.Rpc.Message.SyncItemMoveRequest)request.Content;
            var response = new Sync.Rpc.Message.SyncItemMoveResponse();
            response.Result = (int)CheckSyncRootPermission(request, content.RootId, FileManagerRights.Modify);
            if (response.Result == (int)FileManagerResult.Success)
            {
                response.Result = (int)Sync.Core.SyncEngine.Instance.MoveItem(content.RootId, content.ItemId, content.NewName);
            }
            return RpcResponse.Pack(request.Type, response);
        }

        private byte[] SyncItemCopy(RpcRequest request)
        {
            var content = (Sync.Rpc.Message.SyncItemCopyRequest)request.Content;
            var response = new Sync.Rpc.Message.SyncItemCopyResponse();
            // Copying inside a root needs Add on the root's folder.
            response.Result = (int)CheckSyncRootPermission(request, content.RootId, FileManagerRights.Add);
            if (response.Result == (int)FileManagerResult.Success)
            {
                response.Result = (int)Sync.Core.SyncEngine.Instance.CopyItem(content.RootId, content.ItemId, content.NewName, out string itemId);
                response.ItemId = itemId;
            }
            return RpcResponse.Pack(request.Type, response);
        }

        private byte[] SyncItemRemove(RpcRequest request)
        {
            var content = (Sync.Rpc.Message.SyncItemRemoveRequest)request.Content;
            var response = new Sync.Rpc.Message.SyncItemRemoveResponse();
            response.Result = (int)CheckSyncRootPermission(request, content.RootId, FileManagerRights.Modify);
            if (response.Result == (int)FileManagerResult.Success)
            {
                response.Result = (int)Sync.Core.SyncEngine.Instance.RemoveItem(content.RootId, content.ItemId);
            }
            return RpcResponse.Pack(request.Type, response);
        }

        /// <summary>
        /// CheckRights on the root's folder; TargetItemNotFound for an unknown root.
        /// </summary>
        private FileManagerResult CheckSyncRootPermission(RpcRequest request, string rootId, FileManagerRights right)
        {
            // The feature is checked before the lookup, so an account without it gets
            // PermissionDenied whether or not the root exists.
            FileManagerResult result = CheckRights(request, null, right, FileManagerResult.AccessDenied);
            if (result != FileManagerResult.Success)
            {
                return result;
            }
            if (!Sync.Core.SyncEngine.Instance.TryGetRoot(rootId, out var root))
            {
                return FileManagerResult.TargetItemNotFound;
            }
            // A path the account has no right on gives AccessDenied.
            return CheckRights(request, root.LocalPath, right, FileManagerResult.AccessDenied);
        }

        #endregion
    }
}
