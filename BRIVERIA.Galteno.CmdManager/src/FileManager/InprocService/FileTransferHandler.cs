/*
 * Serves file transfers for the relay connector. ProcessRequest picks Download or Upload from the
 * first URL segment, and each of them branches again on the second segment (qrcodefile, blocksync,
 * or a path route such as size, checksum, file or file_v2). Request parameters arrive as HTTP
 * headers read through GetHeader. Every route except blocksync checks the caller's account and
 * device with RuleManager before it reads or writes the file. Each answer is built as an
 * HttpResponseMessage and copied into the relay response as a status, flattened headers and a body
 * stream. A static dictionary, shared by every instance, holds MD5 checksums computed in the
 * background after a download, so that a later checksum request for the same path can be answered
 * without rereading the file.
 */
using BRIVERIA.Galteno.FileManager;
using BRIVERIA.Galteno.FileManager.Utility;
using BRIVERIA.Galteno.RuleManagement.Utility;
using BRIVERIA.Galteno.Sync.Core;
using BRIVERIA.Galteno.Sync.DataType;
using BRIVERIA.Galteno.Sync.Protocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Thinktecture.Relay.OnPremiseConnector;
using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
using static BRIVERIA.Galteno.RuleManagement.Utility.DefinedData;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;

namespace BRIVERIA.Galteno.FileManager.InprocService
{
    /// <summary>
    /// Handles relay requests in process; the LogDebug and LogCritical calls come from the base
    /// class. The instance keeps no state of its own, so the only data shared between requests is
    /// the static checksum cache.
    /// </summary>
    class FileTransferHandler : GaltenoLog, IOnPremiseInProcHandler
    {
        /// <summary>
        /// Cache from file path to uppercase hex MD5. The key is the URL-decoded fromfile header
        /// exactly as sent, not normalized, so a different spelling of the same path misses. The
        /// background task after download/file fills an entry, and download/checksum removes it
        /// once used. Example: after downloading C:\a.txt, the first checksum request is answered
        /// from the cache and the second one recomputes.
        /// </summary>
        private static ConcurrentDictionary<string, string> _checksumList = new ConcurrentDictionary<string, string>();
        public FileTransferHandler()
        {
        }

        /// <summary>
        /// Dispatches on the first path segment only. Any other segment falls through and leaves
        /// the response exactly as the relay created it.
        /// </summary>
        public async Task ProcessRequest(IOnPremiseTargetRequest request,
            IOnPremiseTargetResponse response, CancellationToken cancellationToken, OnPremiseTargetRequestContext ctx)
        {
            // The URL is split without trimming. Example: "upload/file_v2" gives
            // ["upload","file_v2"] and goes to Upload, while "/upload/file" gives an empty first
            // segment and matches no case.
            switch (request.Url.Split('/').FirstOrDefault())
            {
                case "download":
                    await Download(request, response, cancellationToken);
                    break;
                case "upload":
                    await Upload(request, response, cancellationToken);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Download has three families: qrcodefile (a raw path with its own rights check),
        /// blocksync (a sync item read from an offset) and the path routes checksum, size and file,
        /// which share the rights check below. Any exception, including a missing second URL
        /// segment or a missing file, is caught at the end and answered with 417.
        /// </summary>
        public async Task Download(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken)
        {
            try
            {
                HttpResponseMessage responseMessage;
                // If the URL is just "download", the index [1] throws and the outer catch answers
                // 417.
                if (request.Url.Split('/')[1].Equals("qrcodefile"))
                {
                    LogDebug($"Get into {request.Url.Split('/')[0] + "/" + request.Url.Split('/')[1]}");

                    // This path is taken from the downloadfile header as sent. Unlike the fromfile
                    // route below, it is not URL-decoded.
                    string FilePathWithName = GetHeader(request, "downloadfile");
                    LogDebug($" FilePathwithName : {FilePathWithName}");
                    // CheckQRcodeRights has already written the 403 and the FM-Result header when
                    // it returns false, so the method only has to return.
                    if (!CheckQRcodeRights(request, response, FilePathWithName, FileManagerRights.Get, FileTransferResult.RuleFail))
                    {
                        return;
                    }
                    if (!System.IO.File.Exists(FilePathWithName))
                    {
                        LogDebug("File Not Exists");

                        // A missing file is answered with 404, a plain-text message and an extra
                        // QRCode: failed content header.
                        responseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
                        responseMessage.Content = new StringContent("Sorry, the file does not exist anymore.");
                        responseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                        responseMessage.Content.Headers.Add("QRCode", "failed");
                    }
                    else
                    {
                        // The file is opened with FileShare.Read, so other readers can still open
                        // it. The stream is not in a using block, because the relay reads the
                        // response body after this method has returned.
                        var fileStream = System.IO.File.Open(FilePathWithName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                        responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                        // 81920 is the buffer size StreamContent uses when it copies from the
                        // file.
                        responseMessage.Content = new StreamContent(fileStream, 81920);
                        responseMessage.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                        responseMessage.Content.Headers.ContentDisposition.FileName = System.IO.Path.GetFileName(FilePathWithName);
                        responseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    }

                    response.StatusCode = responseMessage.StatusCode;
                    // Response headers and content headers are merged into one dictionary, and a
                    // header with several values is joined with spaces. ToDictionary throws on a
                    // repeated key, but System.Net.Http keeps response headers and content headers
                    // as separate names, so none repeats.
                    response.HttpHeaders = responseMessage.Headers.Union(responseMessage.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                    response.Stream = await responseMessage.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    return;
                }

                //Sync
                if (request.Url.Split('/')[1].Equals("blocksync"))
                {
                    // Every header is read up front. type, offset and size must be numeric:
                    // GetHeader returns "" for an absent header, int.Parse or Int64.Parse then
                    // throws, and the outer catch answers 417.
                    string sqn = GetHeader(request, "sqn");
                    string id = GetHeader(request, "id");
                    string root = GetHeader(request, "root");
                    int type = int.Parse(GetHeader(request, "type"));
                    string offset = GetHeader(request, "offset");
                    string size = GetHeader(request, "size");

                    long llOffset = Int64.Parse(offset);
                    long llSize = Int64.Parse(size);

                    HttpResponseMessage syncItemResponseMessage = null;
                    // Two lookups by id, first the sync root in the engine's roots and then the
                    // item in that root. Each miss gets a 404 with its own message, so the client
                    // can see which level was not found.
                    if (SyncEngine.Instance.SyncRoots.TryGetValue(root, out SyncRoot syncRoot))
                    {
                        if (syncRoot.SyncItems.TryGetValue(id, out SyncItem syncItem))
                        {
                            // The item's path is relative to the root's local folder and is joined
                            // with a Windows separator.
                            string filePath = $"{syncRoot.LocalPath}\\{syncItem.FullName}";
                            LogDebug($"Download() -> [download/blocksync] request to send [{filePath}] to client");

                            if (System.IO.File.Exists(filePath))
                            {
                                var fileStream = System.IO.File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                                // The body starts at the requested offset and runs to the end of
                                // the file; the size header does not limit it. Example: with
                                // offset 1048576 on a 3 MiB file, the last 2 MiB are sent.
                                fileStream.Seek(llOffset, System.IO.SeekOrigin.Begin);

                                syncItemResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                                syncItemResponseMessage.Content = new StreamContent(fileStream, 81920);
                                syncItemResponseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                                syncItemResponseMessage.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                                syncItemResponseMessage.Content.Headers.ContentDisposition.FileName = System.IO.Path.GetFileName(filePath);
                            }
                            else
                            {
                                LogDebug($"Download() -> [download/blocksync] File not exists");
                                syncItemResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
                                syncItemResponseMessage.Content = new StringContent("Sorry, the file does not exist anymore.");
                                syncItemResponseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                            }
                        }
                        else
                        {
                            LogDebug($"Download() -> [download/blocksync] Sync item [{id}] not found.");
                            syncItemResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
                            syncItemResponseMessage.Content = new StringContent("Sorry, the sync item does not exist anymore.");
                            syncItemResponseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                        }
                    }
                    else
                    {
                        LogDebug($"Download() -> [download/blocksync] Sync root [{root}] not found.");
                        syncItemResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
                        syncItemResponseMessage.Content = new StringContent("Sorry, the sync root does not exist anymore.");
                        syncItemResponseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                    }

                    // Whichever branch ran, syncItemResponseMessage is set, so it can be copied to
                    // the relay response without a null check.
                    response.StatusCode = syncItemResponseMessage.StatusCode;
                    response.HttpHeaders = syncItemResponseMessage.Headers.Union(syncItemResponseMessage.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                    response.Stream = await syncItemResponseMessage.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    return;
                }

                string FilePath = GetHeader(request, "fromfile");
                // Decoded as UTF-8, so "C%3A%5Cdocs%5Ca.txt" becomes "C:\docs\a.txt". A '+' in the
                // header decodes to a space.
                FilePath = HttpUtility.UrlDecode(FilePath, System.Text.Encoding.UTF8);

                #region Rights check
                string selfCusid = string.Empty;
                // The selfcusid header names the account to check. If the deviceID header is
                // absent, TryGetValue leaves deviceId null and that null is passed on to
                // VerifyPermission.
                bool hasCusidHeader = request.HttpHeaders.TryGetValue("selfcusid", out selfCusid);
                string deviceId = string.Empty;
                request.HttpHeaders.TryGetValue("deviceID", out deviceId);

                if (!hasCusidHeader)
                {
                    // Without selfcusid, rights are checked for the provider's own account.
                    selfCusid = Core.Instance.Cusid;
                    LogDebug($"FileTransferHandler.Download() --> selfcusid not found in headers. Apply provider's Cusid to CheckFMRightsByCusid().");
                }

                #region 先检查其他6大授权项是否过关
                // This account and device check comes first. Only if it passes is the right on the
                // specific path checked.
                RuleResult checkResult = RuleManager.Instance.VerifyPermission(FeatureType.FileManager, selfCusid, deviceId);
                if (checkResult != RuleResult.Success)
                {
                    LogCritical($"FileTransferHandler.Download() --> Access denied [{checkResult}].");

                    responseMessage = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    // A new HttpResponseMessage carries no headers, so the dictionary ends up
                    // holding only FM-Result. No body stream is set on a refusal.
                    var hdrDict = responseMessage.Headers.ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                    hdrDict.Add("FM-Result", ((int)FileTransferResult.RuleFail).ToString());

                    response.StatusCode = responseMessage.StatusCode;
                    response.HttpHeaders = hdrDict;

                    return;
                }
                #endregion 先检查其他6大授权项是否过关

                // GetFullPath resolves relative segments before the rights lookup, so
                // "C:\share\..\x.txt" is checked as "C:\x.txt". A missing Get right also reports
                // RuleFail here, while the upload route reports AccessRejected.
                if (!RuleManager.Instance.CheckFMRightsByCusid(Path.GetFullPath(FilePath), FileManagerRights.Get, selfCusid))
                {
                    responseMessage = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    var hdrDict = responseMessage.Headers.ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                    hdrDict.Add("FM-Result", ((int)FileTransferResult.RuleFail).ToString());

                    response.StatusCode = responseMessage.StatusCode;
                    response.HttpHeaders = hdrDict;

                    return;
                }
                #endregion Rights check

                if (request.Url.Split('/').Count() > 1)
                {
                    LogDebug($"Get into download with filepath : {FilePath}");

                    // A second segment that matches no case passes the rights check and then
                    // leaves the response unchanged.
                    switch (request.Url.Split('/')[1])
                    {
                        // Get the checksum of a file
                        case "checksum":
                            LogDebug("Get into download/checksum");

                            var customMsg = new HttpResponseMessage(HttpStatusCode.OK);
                            string m_Value;
                            // A cache hit is used and removed, so each cached value answers one
                            // request. A miss reads the whole file to compute the MD5, and a
                            // missing file throws and leads to 417.
                            if (_checksumList.TryGetValue(FilePath, out m_Value))
                            {
                                LogDebug("Get checksum from list");
                                customMsg.Content = new StringContent(m_Value);
                                _checksumList.TryRemove(FilePath, out _);
                            }
                            else
                            {
                                LogDebug("Get checksum by count");
                                using (var dataStream = System.IO.File.Open(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                                {
                                    customMsg.Content = new StringContent(await CheckSum(dataStream, cancellationToken));
                                }
                            }

                            // A cancelled computation is answered with 204 and no body, instead of
                            // sending the checksum text.
                            if (cancellationToken.IsCancellationRequested == true)
                            {
                                response.StatusCode = HttpStatusCode.NoContent;
                                break;
                            }

                            customMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                            response.StatusCode = customMsg.StatusCode;
                            response.HttpHeaders = customMsg.Headers.Union(customMsg.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                            response.Stream = await customMsg.Content.ReadAsStreamAsync().ConfigureAwait(false);
                            break;

                        // Get the size of a file
                        case "size":
                            LogDebug("Get into download/size");

                            // FileInfo.Length throws FileNotFoundException for a missing file,
                            // which the outer catch turns into 417.
                            var fileInfo = new System.IO.FileInfo(FilePath);

                            var customFileSizeMsg = new HttpResponseMessage(HttpStatusCode.OK);
                            customFileSizeMsg.Content = new StringContent(fileInfo.Length.ToString());
                            customFileSizeMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                            response.StatusCode = customFileSizeMsg.StatusCode;
                            response.HttpHeaders = customFileSizeMsg.Headers.Union(customFileSizeMsg.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                            response.Stream = await customFileSizeMsg.Content.ReadAsStreamAsync().ConfigureAwait(false);
                            break;

                        // Send the file to the client
                        case "file":
                            LogDebug("Get into download/file");

                            HttpResponseMessage message = null;

                            // As on the blocksync route, the stream stays open for the relay to
                            // read after this method has returned.
                            var fileStream = System.IO.File.Open(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

                            // On download, retry holds the byte offset to resume from. Example:
                            // retry 5242880 starts the body at 5 MiB. Convert.ToInt64 throws on a
                            // value that is not numeric.
                            if (request.HttpHeaders.ContainsKey("retry"))
                            {
                                string retryLong = GetHeader(request, "retry");
                                LogDebug($"Get into download/file retry with retry location : {retryLong}");
                                fileStream.Seek(Convert.ToInt64(retryLong), System.IO.SeekOrigin.Begin);
                            }

                            message = new HttpResponseMessage(HttpStatusCode.OK);
                            message.Content = new StreamContent(fileStream, 81920);
                            message.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
                            message.Content.Headers.ContentDisposition.FileName = System.IO.Path.GetFileName(FilePath);
                            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                            response.StatusCode = message.StatusCode;
                            response.HttpHeaders = message.Headers.Union(message.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                            response.Stream = await message.Content.ReadAsStreamAsync().ConfigureAwait(false);

                            //后台准备供保存至client的checksum值
                            _ = Task.Run(async () =>
                            {
                                // This runs after the response has been set up and opens a second
                                // read handle. FileShare.Read on both handles lets it coexist with
                                // the stream being sent. The cancellation token is the request's
                                // token.
                                using (var checksumdataStream = System.IO.File.Open(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                                {
                                    var checkSumValue = await CheckSum(checksumdataStream, cancellationToken);
                                    //先移除原值再重新导入新值
                                    _checksumList.TryRemove(FilePath, out _);
                                    // CheckSum returns "" when it is cancelled. In that case no
                                    // entry is stored, and the next checksum request computes the
                                    // value directly.
                                    if (checkSumValue != String.Empty)
                                    {
                                        _checksumList[FilePath] = checkSumValue;
                                    }
                                }
                            }, cancellationToken);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure on these routes ends as 417 with no body.
                LogCritical($"Error occurred in while download file", ex);

                response.StatusCode = HttpStatusCode.ExpectationFailed;
            }
        }

        /// <summary>
        /// Upload has three families: qrcodefile (a multipart body saved under the name in its part
        /// header), blocksync (blocks handed to BlockSyncHandler) and the path routes size, file
        /// and file_v2 behind a rights check on the target folder. Exceptions not handled inside a
        /// route are answered with 417.
        /// </summary>
        public async Task Upload(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken)
        {
            try
            {
                if (request.Url.Split('/')[1].Equals("qrcodefile"))
                {
                    LogDebug("Get in qrcodefile");
                    // The folder needs the Add right. A missing Add right reports AccessRejected,
                    // while a failed account or device check reports RuleFail.
                    if (!CheckQRcodeRights(request, response, HttpUtility.UrlDecode(GetHeader(request, "tofolder"), System.Text.Encoding.UTF8), FileManagerRights.Add, FileTransferResult.AccessRejected))
                    {
                        return;
                    }

                    // QRcodeUploadFile catches its own exceptions and reports them as false. The
                    // client gets 200 "Upload success" or 417 "Upload failed".
                    bool isSuccess = await QRcodeUploadFile(request, cancellationToken);
                    //跳出QRcodeUploadFile
                    LogDebug("--------Out QRcodeUpload function--------");
                    if (isSuccess)
                    {
                        LogDebug("--------QRcodeUpload success--------");
                        HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                        responseMessage.Content = new StringContent("Upload success");
                        responseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                        response.StatusCode = responseMessage.StatusCode;
                        response.HttpHeaders = responseMessage.Headers.Union(responseMessage.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                        response.Stream = await responseMessage.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        LogDebug("--------QRcodeUpload failed--------");
                        HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.ExpectationFailed);
                        responseMessage.Content = new StringContent("Upload failed");
                        responseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                        response.StatusCode = responseMessage.StatusCode;
                        response.HttpHeaders = responseMessage.Headers.Union(responseMessage.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                        response.Stream = await responseMessage.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    }
                    return;
                }

                if (request.Url.Split('/')[1].Equals("blocksync"))
                {
                    string syncItemId;

                    // This inner try gives blocksync failures their own answer: 500 with an empty
                    // body, not the 417 from the outer catch.
                    try
                    {
                        string sqn = GetHeader(request, "sqn");
                        string root = GetHeader(request, "root");
                        // name is URL-decoded with the default UTF-8.
                        string itemName = HttpUtility.UrlDecode(GetHeader(request, "name"));
                        int type = int.Parse(GetHeader(request, "type"));
                        string offset = GetHeader(request, "offset");
                        string size = GetHeader(request, "size");
                        string hash = GetHeader(request, "hash");
                        string itemId = GetHeader(request, "itemId");

                        LogDebug($"Upload() -> [upload/blocksync] Receive [{itemName}] to root ID [{root}]");

                        // An empty offset or size becomes 0, and an empty hash becomes null.
                        // Otherwise the hash is URL-decoded and then Base64-decoded, so "%2B"
                        // turns back into '+' before decoding. The request body stream is passed
                        // on whole, and the returned id becomes the response body.
                        syncItemId = BlockSyncHandler.Instance.ProcessSyncItemBlock(
                            sqn,
                            root,
                            itemId,
                            itemName,
                            type,
                            offset != string.Empty ? Int64.Parse(offset) : 0,
                            size != string.Empty ? Int64.Parse(size) : 0,
                            hash != string.Empty ? Convert.FromBase64String(HttpUtility.UrlDecode(hash)) : null,
                            request.Stream);
                    }
                    catch (Exception ex)
                    {
                        LogError($"Upload() ->[upload/blocksync] ERROR: {ex}");

                        var responseData = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                        responseData.Content = new StringContent("");
                        responseData.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                        response.StatusCode = responseData.StatusCode;
                        response.HttpHeaders = responseData.Headers.Union(responseData.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                        response.Stream = await responseData.Content.ReadAsStreamAsync().ConfigureAwait(false);

                        return;
                    }

                    // On success the item id goes back as plain text with 200.
                    var responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                    responseMessage.Content = new StringContent(syncItemId);
                    responseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                    LogDebug($"Upload() -> [upload/blocksync] Item Id [{syncItemId}]");

                    response.StatusCode = responseMessage.StatusCode;
                    response.HttpHeaders = responseMessage.Headers.Union(responseMessage.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                    response.Stream = await responseMessage.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    return;
                }

                if (request.Url.Split('/').Count() > 1)
                {
                    // dest dir file path (destination)
                    string toFolder = GetHeader(request, "tofolder");
                    // temp file name in the destination folder (its name alone, so it stays in the folder)
                    string tempFileName = Path.GetFileName(GetHeader(request, "tempname"));

                    // The special value "userdefault" stands for the provider's default transfer
                    // directory, which is created if it is missing. This happens before the rights
                    // check below runs.
                    string targetDirPath = HttpUtility.UrlDecode(toFolder, System.Text.Encoding.UTF8);

                    if (targetDirPath == "userdefault")
                    {
                        targetDirPath = Core.Instance.DefaultTransferDirectory;
                        if (!Directory.Exists(targetDirPath))
                        {
                            Directory.CreateDirectory(targetDirPath);
                        }
                    }

                    // UploadFile rebuilds this same path from the same tofolder and tempname
                    // headers. If the two derivations ever differ, the route checksums and renames
                    // a different file from the one that was written.
                    string tempFilePath = $"{targetDirPath}\\{tempFileName}";

                    #region Rights check
                    string selfCusid = string.Empty;
                    bool hasCusidHeader = request.HttpHeaders.TryGetValue("selfcusid", out selfCusid);
                    string deviceId = string.Empty;
                    request.HttpHeaders.TryGetValue("deviceID", out deviceId);

                    if (!hasCusidHeader)
                    {
                        selfCusid = Core.Instance.Cusid;
                        LogDebug($"FileTransferHandler.Upload() --> selfcusid not found in headers. Apply provider's Cusid to CheckFMRightsByCusid().");
                    }

                    #region 先检查其他6大授权项是否过关
                    RuleResult checkResult = RuleManager.Instance.VerifyPermission(FeatureType.FileManager, selfCusid, deviceId);
                    if (checkResult != RuleResult.Success)
                    {
                        LogCritical($"FileTransferHandler.Upload() --> Access denied [{checkResult}].");

                        var responseMessage = new HttpResponseMessage(HttpStatusCode.Forbidden);
                        var hdrDict = responseMessage.Headers.ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                        hdrDict.Add("FM-Result", ((int)FileTransferResult.RuleFail).ToString());

                        response.StatusCode = responseMessage.StatusCode;
                        response.HttpHeaders = hdrDict;

                        return;
                    }
                    #endregion 先检查其他6大授权项是否过关

                    // Rights are checked on the full target folder, not on the file. A missing Add
                    // right reports AccessRejected.
                    if (!RuleManager.Instance.CheckFMRightsByCusid(Path.GetFullPath(targetDirPath), FileManagerRights.Add, selfCusid))
                    {
                        var responseMessage = new HttpResponseMessage(HttpStatusCode.Forbidden);
                        var hdrDict = responseMessage.Headers.ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                        hdrDict.Add("FM-Result", ((int)FileTransferResult.AccessRejected).ToString());

                        response.StatusCode = responseMessage.StatusCode;
                        response.HttpHeaders = hdrDict;

                        return;
                    }
                    #endregion Rights check

                    // The temp and target paths and the rights are settled by now. The second
                    // segment picks the action, and "rename" does nothing further.
                    switch (request.Url.Split('/')[1])
                    {
                        //Check the path`s size
                        case "size":
                            LogDebug("Get into upload/size");

                            // If isretry is absent, the value is "", Equals("true") is false, and
                            // the length of the existing temp file is reported.
                            string isRetry = GetHeader(request, "isretry");

                            HttpResponseMessage fileSizeMsg = new HttpResponseMessage(HttpStatusCode.OK);
                            // On a retry with no temp file, the client may have finished already.
                            // If the final file exists and its length equals clientfilesize, "-1"
                            // is returned. Otherwise "0" is returned, so the upload restarts from
                            // the beginning. Example: clientfilesize 1000 against a 1000-byte file
                            // gives "-1", and against a 999-byte file gives "0".
                            if (isRetry.Equals("true") && !System.IO.File.Exists(tempFilePath))
                            {
                                string clientFileName = GetHeader(request, "clientfilename");
                                string newPath = $"{targetDirPath}\\{clientFileName}";
                                if (System.IO.File.Exists(newPath))
                                {
                                    System.IO.FileInfo finishfile = new System.IO.FileInfo(newPath);
                                    if (Int64.Parse(GetHeader(request, "clientfilesize")) == finishfile.Length)
                                    {
                                        var responseMessages = new HttpResponseMessage(HttpStatusCode.OK);
                                        responseMessages.Content = new StringContent("-1");
                                        responseMessages.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                                        response.StatusCode = responseMessages.StatusCode;
                                        response.HttpHeaders = responseMessages.Headers.Union(responseMessages.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                                        response.Stream = await responseMessages.Content.ReadAsStreamAsync().ConfigureAwait(false);
                                        // The break leaves the switch, which skips the "0" answer
                                        // below.
                                        break;
                                    }

                                }
                                LogDebug($"Return file size 0");
                                fileSizeMsg.Content = new StringContent("0");
                            }
                            else
                            {
                                // Outside a retry, the temp file must already exist. Otherwise
                                // FileInfo.Length throws and the client gets 417.
                                var tempFileInfo = new System.IO.FileInfo(tempFilePath);
                                fileSizeMsg.Content = new StringContent(tempFileInfo.Length.ToString());
                            }

                            fileSizeMsg.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                            response.StatusCode = fileSizeMsg.StatusCode;
                            response.HttpHeaders = fileSizeMsg.Headers.Union(fileSizeMsg.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                            response.Stream = await fileSizeMsg.Content.ReadAsStreamAsync().ConfigureAwait(false);

                            break;

                        //Create a file to "upload" folder/dir and write the stream into it
                        case "file":
                            // The body is appended to the temp file. If fewer bytes arrived than
                            // expected, the answer is 417 with nothing else sent.
                            if (!await UploadFile(request, cancellationToken))
                            {
                                response.StatusCode = HttpStatusCode.ExpectationFailed;
                                break;
                            }
                            LogDebug("Get into upload/file");
                            string m_CheckSum = string.Empty;
                            // On this route the temp file keeps its temporary name, and the answer
                            // is its full MD5. fstream is declared in this switch section, but C#
                            // gives all sections one scope, so file_v2 below reuses the variable.
                            // Moving the declaration breaks that case.
                            var fstream = System.IO.File.Open(tempFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

                            try
                            {
                                m_CheckSum = await CheckSum(fstream, cancellationToken);
                            }
                            finally { if (fstream != null) fstream.Dispose(); }

                            LogDebug($"Checksum : {m_CheckSum}");

                            // A cancelled checksum is answered with 204 and no body.
                            if (cancellationToken.IsCancellationRequested == true)
                            {
                                response.StatusCode = HttpStatusCode.NoContent;

                                break;
                            }

                            HttpResponseMessage m_Message = new HttpResponseMessage(HttpStatusCode.OK);
                            m_Message.Content = new StringContent(m_CheckSum);
                            m_Message.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                            response.StatusCode = m_Message.StatusCode;
                            response.HttpHeaders = m_Message.Headers.Union(m_Message.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                            response.Stream = await m_Message.Content.ReadAsStreamAsync().ConfigureAwait(false);
                            break;

                        // file_v2 receives into the temp file, compares the client's checksum,
                        // moves the file to its final name and sends UploadStart and
                        // UploadCompleted notifications with the path bytes.
                        case "file_v2":
                            string checksum = GetHeader(request, "checksum");
                            string encodeFileName = GetHeader(request, "filename");
                            string decodeFileName = HttpUtility.UrlDecode(encodeFileName, System.Text.Encoding.UTF8);
                            string newFilePath = targetDirPath + "\\" + decodeFileName;
                            // The expected total is the retry header on a resume and
                            // Content-Length on a first send. UploadFile derives the same number
                            // itself; here it is used for the log. Convert.ToUInt64 throws on an
                            // empty or negative value, which leads to 417.
                            bool noRetryHeader = GetHeader(request, "retry").Equals(string.Empty);
                            string fileCheckParam = noRetryHeader ? GetHeader(request, "Content-Length") : GetHeader(request, "retry");

                            ulong totalFileSize = Convert.ToUInt64(fileCheckParam);

                            // UploadStart is sent only when a retry header is present and no temp
                            // file exists yet. A first send without retry sends no UploadStart.
                            if (!File.Exists(tempFilePath) && !noRetryHeader)
                            {
                                await Core.Instance.SendNotificationAsync("UploadStart", Encoding.UTF8.GetBytes(newFilePath));
                            }
                            LogDebug($"Relay Upload() --> Expected newFilePath(retry = {noRetryHeader}): {newFilePath}");
                            LogDebug($"Relay Upload() --> Start receiving file to [{tempFilePath}] with length [{totalFileSize}].");

                            // UploadFile gets a separate token from a source that the request's
                            // token cancels, so cancelling the request also stops the receive
                            // loop.
                            System.Threading.CancellationTokenSource source = new System.Threading.CancellationTokenSource();
                            CancellationToken token = source.Token;
                            cancellationToken.Register(() => { source?.Cancel(); });

                            if (await UploadFile(request, token))
                            {
                                LogDebug("Get into upload/file_v2");
                                string m_CheckSum2 = string.Empty;
                                fstream = System.IO.File.Open(tempFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

                                try
                                {
                                    // The temp file is hashed with the request's own token. A
                                    // cancellation here yields an empty checksum.
                                    m_CheckSum2 = await CheckSum(fstream, cancellationToken);
                                }
                                finally { if (fstream != null) fstream.Dispose(); }

                                LogDebug($"Checksum : {m_CheckSum2}");

                                //向client发送当前文件的checksum值，header中checksum为0则不需要判断 则代表android传输来的checksum
                                if (!checksum.Equals("0") && !checksum.Equals(m_CheckSum2))
                                {
                                    LogCritical("Checksum comparation failed. Client Checksum = [" + checksum + ", Provider Checksum = [" + m_CheckSum2 + "]]");
                                    response.StatusCode = HttpStatusCode.ExpectationFailed; // Fail reason "checksum comparation failed".
                                    break;
                                }

                                // The still-encoded name is passed on because Rename decodes it
                                // itself; decoding it here too would decode twice, so "%2541"
                                // would end up as "A". Rename throws if the name contains a folder
                                // part, which the outer catch turns into 417.
                                await Rename(encodeFileName, targetDirPath, tempFilePath, response);
                                if (cancellationToken.IsCancellationRequested == true)
                                {
                                    response.StatusCode = HttpStatusCode.NoContent;

                                    break;
                                }

                                // The body is the provider's checksum, so the client can confirm
                                // the stored content.
                                HttpResponseMessage m_Message2 = new HttpResponseMessage(HttpStatusCode.OK);
                                m_Message2.Content = new StringContent(m_CheckSum2);
                                m_Message2.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

                                response.StatusCode = m_Message2.StatusCode;
                                response.HttpHeaders = m_Message2.Headers.Union(m_Message2.Content.Headers).ToDictionary(kvp => kvp.Key, kvp => string.Join(" ", kvp.Value));
                                response.Stream = await m_Message2.Content.ReadAsStreamAsync().ConfigureAwait(false);
                            }
                            else
                            {
                                response.StatusCode = HttpStatusCode.ExpectationFailed;
                            }
                            break;
                        case "rename":
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogCritical($"Error occurred in while upload file", ex);
                response.StatusCode = HttpStatusCode.ExpectationFailed;
            }
        }

        /// <summary>
        /// Moves the finished temp file to the decoded name in the target folder and avoids
        /// overwriting. Example: if a.txt exists the file becomes "a (0).txt", and if that also
        /// exists it becomes "a (1).txt". It then sets 200 and sends UploadCompleted with the final
        /// path bytes.
        /// </summary>
        private async Task Rename(string encodeFileName, string targetDirPath, string tempFilePath, IOnPremiseTargetResponse response)
        {
            string filename = HttpUtility.UrlDecode(encodeFileName, System.Text.Encoding.UTF8);
            // The check refuses any name that has a folder part, such as "sub\a.txt", so the file
            // cannot leave the target folder.
            if (Path.GetFileName(filename) != filename)
            {
                throw new ArgumentException($"[{filename}] is not a file name.");
            }
            string newFilePathName = targetDirPath + "\\" + filename;
            int id = 0;
            while (System.IO.File.Exists(newFilePathName))
            {
                newFilePathName = targetDirPath + "\\" + System.IO.Path.GetFileNameWithoutExtension(filename) + $" ({id++})" + System.IO.Path.GetExtension(filename);
            }
            // File.Move throws if the temp file is gone or the target appeared in the meantime.
            // The exception reaches the caller.
            System.IO.File.Move(tempFilePath, newFilePathName);
            response.StatusCode = HttpStatusCode.OK;
            await Core.Instance.SendNotificationAsync("UploadCompleted", Encoding.UTF8.GetBytes(newFilePathName));
        }

        /// <summary>
        /// Computes the MD5 of the stream from offset to the end in 4 MiB reads and returns it as
        /// uppercase hex with no dashes; bytes 0A FF give "0AFF". The stream must be seekable. A
        /// cancellation during the work returns "". If ct is already cancelled before the task
        /// starts, Task.Run gives a cancelled task and awaiting it throws.
        /// </summary>
        public Task<string> CheckSum(System.IO.Stream stream, CancellationToken ct, long offset = 0)
        {
            try
            {
                return Task.Run(async () =>
                {
                    try
                    {
                        stream.Seek(offset, System.IO.SeekOrigin.Begin);
                        using (var md5 = System.Security.Cryptography.MD5.Create())
                        {
                            byte[] buffer = new byte[4096 * 1024];
                            int len;
                            while (true)
                            {
                                ct.ThrowIfCancellationRequested();

                                len = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
                                // The end is detected by position, so the read that reaches the
                                // end is hashed as the final block. Example: a 10 MiB file is read
                                // as 4, 4 and then 2 MiB, and the 2 MiB read is finalized. For an
                                // empty file the first read returns 0 with Position equal to
                                // Length, which finalizes an empty hash.
                                if (stream.Position == stream.Length)
                                {
                                    md5.TransformFinalBlock(buffer, 0, len);
                                    break;
                                }
                                else
                                    offset += md5.TransformBlock(buffer, 0, len, buffer, 0);
                            }
                            // md5.Hash is valid only after TransformFinalBlock, which the loop
                            // above always calls before breaking.
                            return BitConverter.ToString(md5.Hash).Replace("-", "");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        LogDebug($"Checksum calculate was cancelled");
                        return string.Empty;
                    }
                }, ct);
            }
            catch (Exception ex)
            {
                // Only failures in scheduling the task reach this catch. Errors thrown inside the
                // running task surface where it is awaited.
                LogCritical($"Error occurred in while calculating checksum", ex);
                throw new Exception(string.Format("[" + DateTime.Now.TimeOfDay + "Error occurred in while calculating checksum : " + ex.ToString()));
            }

        }

        /// <summary>
        /// Appends the request body to the temp file until the expected total is reached. Returns
        /// true only when the byte count matches that total exactly; a short body or an excess both
        /// give false. Any exception, including a 30-second read timeout, is rethrown wrapped.
        /// </summary>
        private async Task<bool> UploadFile(IOnPremiseTargetRequest request, CancellationToken cancellationToken)
        {
            try
            {
                string toFolder = GetHeader(request, "tofolder");
                string tempFileName = Path.GetFileName(GetHeader(request, "tempname"));
                string targetDirPath = HttpUtility.UrlDecode(toFolder, System.Text.Encoding.UTF8);
                if (targetDirPath == "userdefault")
                {
                    targetDirPath = Core.Instance.DefaultTransferDirectory;
                    if (!Directory.Exists(targetDirPath))
                    {
                        Directory.CreateDirectory(targetDirPath);
                    }
                }

                // OpenOrCreate keeps an existing partial temp file, so a resumed upload continues
                // after the bytes it already holds.
                using (var fstream = new FileStream($@"{targetDirPath}\{tempFileName}", FileMode.OpenOrCreate))
                {
                    // On upload, retry holds the total size of the file, not an offset. Example: a
                    // 3 MiB temp file with retry 10485760 expects another 7 MiB from this request.
                    ulong totalFileSize = Convert.ToUInt64(GetHeader(request, "retry").Equals(string.Empty) ? GetHeader(request, "Content-Length") : GetHeader(request, "retry"));
                    ulong nowFileSize = Convert.ToUInt64(fstream.Length);
                    Stream uStream = request.Stream;

                    try
                    {
                        // Writes go to the end of the file, after any bytes already received.
                        fstream.Seek(0, SeekOrigin.End);

                        byte[] buffer = new byte[2097152];

                        while (nowFileSize < totalFileSize)
                        {
                            int readLen = 0;
                            // Each read runs on a pool task, and the code waits synchronously for
                            // it for up to 30 seconds. If it has not finished by then, the upload
                            // is aborted with an exception.
                            if (!Task.Run(async () => { readLen = await uStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken); }).Wait(TimeSpan.FromSeconds(30)))
                            {
                                throw new Exception("Receive uploading stream timeout.");
                            }
                            // A read of 0 means the sender's stream ended before the total was
                            // reached.
                            if (readLen == 0) break;
                            fstream.Write(buffer, 0, readLen);
                            nowFileSize += Convert.ToUInt64(readLen);
                        }
                    }
                    finally { if (uStream != null) uStream.Dispose(); }
                    // Any difference, short or over, returns false, and the caller answers 417.
                    if (nowFileSize != totalFileSize)
                    {
                        LogDebug($"OutUploadLoop-----------{nowFileSize}/{totalFileSize}------");
                        return false;
                    }
                    else
                        return true;
                }
            }
            catch (Exception ex)
            {
                // Every exception leaves as one wrapper with the original as its inner exception.
                // Upload's outer catch then answers 417.
                throw new Exception("write stream function exception", ex);
            }
        }

        /// <summary>
        /// Saves the single file from a raw multipart/form-data body into tofolder. It skips the
        /// boundary line and the part headers, writes the payload to a temp file named after a
        /// GUID, drops the closing boundary by arithmetic on lengths, then reads the file name from
        /// the part header and moves the file to a name not yet taken. It returns false on a size
        /// mismatch (the temp file is deleted) and on any exception.
        /// </summary>
        private async Task<bool> QRcodeUploadFile(IOnPremiseTargetRequest request, CancellationToken cancellationToken)
        {
            try
            {
                LogDebug($"Start QRcodeUploadFile");

                //与传统艺匠流块传输不同，该方法是直接通过会话请求传递file数据，所以stream会包含multipart data片段，需要去除
                string toFolder = GetHeader(request, "tofolder");
                LogDebug($"Get to folder : {toFolder}");

                string folderPath = HttpUtility.UrlDecode(toFolder, System.Text.Encoding.UTF8);

                string tempPathAllName = folderPath + "\\" + Guid.NewGuid().ToString() + ".anywhere";
                LogDebug($"Save to : {tempPathAllName}");

                // filesize is the size of the whole multipart body, boundaries and part headers
                // included.
                long multipartSize = Int64.Parse(GetHeader(request, "filesize"));
                int closingBoundaryLen = 0;
                int lineBreakCount = 0;
                bool headerSkipped = false;
                long realFileSize = 0;
                List<byte> partHeader = new List<byte>();

                // The GUID name is new, so Append starts from an empty file and nowFileSize starts
                // at 0.
                using (var fstream = new FileStream(tempPathAllName, FileMode.Append))
                {
                    LogDebug($"In Using fstream");

                    ulong nowFileSize = Convert.ToUInt64(fstream.Length);
                    LogDebug($"Package size : {multipartSize.ToString()}");
                    byte[] buffer = new byte[2097152];


                    while (nowFileSize < (ulong)multipartSize)
                    {
                        int readLen = 0;
                        if (!Task.Run(async () => { readLen = await request.Stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken); }).Wait(TimeSpan.FromSeconds(30)))
                        {
                            throw new Exception("Receive uploading stream timeout.");
                        }
                        if (readLen == 0) break;


                        // Part headers are found by counting every CR (13) and every LF (10) byte.
                        // With CRLF line ends, 8 counts make four lines: the boundary line, two
                        // header lines and the blank line. The header is therefore taken to end
                        // after exactly four lines.
                        for (int i = 0; i < readLen; i++)
                        {
                            if (headerSkipped == false)
                            {
                                if (buffer[i].Equals((byte)13))
                                {
                                    lineBreakCount++;
                                }
                                if (buffer[i].Equals((byte)10))
                                {
                                    lineBreakCount++;
                                }
                                partHeader.Add(buffer[i]);
                                // Taken once, at the end of the opening boundary line ("--B\r\n"); the closing
                                // boundary ("\r\n--B--\r\n") is 4 bytes longer.
                                if (lineBreakCount == 2 && closingBoundaryLen == 0)
                                {
                                    closingBoundaryLen = partHeader.Count() + 4;
                                }
                                if (lineBreakCount == 8)
                                {
                                    headerSkipped = true;
                                    // continue keeps the last LF of the header out of the payload.
                                    // That byte is already counted in partHeader.
                                    continue;
                                }
                            }
                            // Payload length = multipartSize - closingBoundaryLen - header length.
                            // Example: boundary line "--B\r\n" is 5 bytes, so closingBoundaryLen
                            // is 9. With a 100-byte header and filesize 1109, 1000 bytes are
                            // written and the trailing "\r\n--B--\r\n" is dropped.
                            if (headerSkipped == true && realFileSize < (multipartSize - closingBoundaryLen - partHeader.Count()))
                            {
                                fstream.WriteByte(buffer[i]);
                                realFileSize++;
                            }
                        }

                        // The counter includes header and boundary bytes, so the loop stops at the
                        // full multipart size.
                        nowFileSize += Convert.ToUInt64(readLen);
                    }
                    LogDebug($"End While : {nowFileSize} / {multipartSize - closingBoundaryLen - partHeader.Count()}");
                }
                // A body shorter than filesize leaves realFileSize below the payload length, so
                // the temp file is deleted and the method returns false.
                if (realFileSize == (multipartSize - closingBoundaryLen - partHeader.Count()))
                {
                    // The header is decoded with Encoding.Default and the file name is taken
                    // between the first pair of quotes after "filename". Example: `...;
                    // filename="photo.jpg"` splits into ["=", "photo.jpg", ...]. A header without
                    // that pattern throws on the index, and the catch turns that into false.
                    string[] strPartHeader = Regex.Split(Encoding.Default.GetString(partHeader.ToArray()), "filename");

                    string[] nameSplit = strPartHeader[1].Split('"');

                    // The name alone, so the file stays in the folder.
                    string filename = Path.GetFileName(nameSplit[1]);

                    LogDebug($"Start rename to {filename}");
                    //see if the filename used
                    int id = 0;
                    // Uses the same collision rule as Rename: "photo.jpg", then "photo (0).jpg",
                    // "photo (1).jpg" and so on.
                    string newFilePathName = folderPath + "\\" + filename;
                    while (File.Exists(newFilePathName))
                    {
                        newFilePathName = folderPath + "\\" + Path.GetFileNameWithoutExtension(filename) + $" ({id++})" + Path.GetExtension(filename);
                    }

                    File.Move(tempPathAllName, newFilePathName);

                }
                else
                {
                    File.Delete(tempPathAllName);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged as warnings and reported as false, never rethrown.
                LogWarning("[QRcodeUploadFile] write stream function exception", ex);
                return false;
            }
        }

        /// <summary>
        /// The rights check of the other routes for the QR-code routes: the account (the provider's
        /// when no selfcusid is sent) must pass VerifyPermission and hold the right on the path; else
        /// 403 with the FM-Result header is answered and false returned.
        /// </summary>
        private bool CheckQRcodeRights(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, string path, FileManagerRights right, FileTransferResult rejected)
        {
            if (!request.HttpHeaders.TryGetValue("selfcusid", out string selfCusid))
            {
                selfCusid = Core.Instance.Cusid;
            }
            request.HttpHeaders.TryGetValue("deviceID", out string deviceId);

            // The account and device check comes first; if it fails the code is RuleFail whatever
            // the path right is. Otherwise the path right decides between Success and the caller's
            // rejection code, which is RuleFail for download and AccessRejected for upload.
            FileTransferResult result = RuleManager.Instance.VerifyPermission(FeatureType.FileManager, selfCusid, deviceId) != RuleResult.Success ? FileTransferResult.RuleFail
                : RuleManager.Instance.CheckFMRightsByCusid(Path.GetFullPath(path), right, selfCusid) ? FileTransferResult.Success : rejected;
            if (result != FileTransferResult.Success)
            {
                LogCritical($"FileTransferHandler.CheckQRcodeRights() --> Access denied [{result}] to [{path}].");
                response.StatusCode = HttpStatusCode.Forbidden;
                // The headers are replaced by a dictionary holding only FM-Result, and no body is
                // set.
                response.HttpHeaders = new Dictionary<string, string> { { "FM-Result", ((int)result).ToString() } };
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns "" when the header is absent. Callers rely on that empty string to detect
        /// absence, for example for retry, offset and hash.
        /// </summary>
        private string GetHeader(IOnPremiseTargetRequest request, string key)
        {
            string value = string.Empty;
            if (request.HttpHeaders.ContainsKey(key))
                request.HttpHeaders.TryGetValue(key, out value);
            return value;
        }
    }
}
