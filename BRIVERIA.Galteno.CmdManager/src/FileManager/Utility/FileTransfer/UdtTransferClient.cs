/*
 * Moves file data peer to peer over a UDT socket that is bound onto the signaling channel's
 * socket. Each public transfer first sends a packed RpcRequest through
 * Core.Instance.FileManagerRequestAsync, carrying a new task ID and a random 16-byte blob. Only on
 * a Success result does it connect to the channel's server endpoint and run Verification. Data
 * then travels in P2pDataFrame frames built with that blob. Uploads finish inside the call, while
 * downloads and thumbnails return a QueueStream at once and fill it from an unawaited task. Each
 * call overwrites _worker, so Cancel reaches only the most recent transfer.
 */
using BRIVERIA.Galteno.Common;
using BRIVERIA.Galteno.Extensions;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.FileManager.Rpc;
using BRIVERIA.Galteno.FileManager.Rpc.Message;
using BRIVERIA.Galteno.P2pTransfer;
using BRIVERIA.Galteno.Signaling;
using BRIVERIA.Galteno.Signaling.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Udt;
using ZACommandWrapper.Connectivity;

namespace BRIVERIA.Galteno.FileManager.Utility.FileTransfer
{
    class UdtTransferClient : GaltenoLog
    {

        #region Type

        #endregion

        #region Field
        BRIVERIA.Galteno.Signaling.SignalingSender _channel;
        /// <summary>
        /// UDT socket of the latest transfer. Cancel closes it, and the upload's using or
        /// StartReceivingTask disposes it when the transfer ends.
        /// </summary>
        Udt.Socket _worker;
        /// <summary>
        /// Set only by GetDownloadFileStream. The stream that a thumbnail call returns lives in its
        /// ThumbnailStreamInfo and is not closed by Cancel.
        /// </summary>
        QueueStream _toStream;
        #endregion

        #region Property
        /// <summary>
        /// False when no channel was given; otherwise it reports the channel's own connection
        /// state.
        /// </summary>
        public bool IsChannelConnected
        {
            get
            {
                if (_channel == null)
                {
                    return false;
                }
                else
                {
                    return _channel.IsConnected;
                }
            }
        }
        #endregion

        public UdtTransferClient(SignalingSender channel)
        {
            _channel = channel;
        }

        /// <summary>
        /// Interrupts a running transfer from outside. The send and receive loops check the token
        /// only between blocking calls, so closing the socket is what stops a call stuck in Send or
        /// Receive. Lingering is turned off first so that Close does not wait on unsent data.
        /// </summary>
        public void Cancel()
        {
            if (_worker != null && !_worker.IsDisposed)
            {
                _worker.LingerState = new LingerOption(false, 0);
                _worker.Close();
            }
            _toStream?.Close();
        }

        /// <summary>
        /// Uploads fStream from its current position and returns after the peer's closing reply
        /// arrives. The peer is told the temp path, name, size and checksum in advance. Success
        /// leads to the UDT transfer, PermissionDenied to AccessViolationException, and any other
        /// code to a general Exception. Throws NullReferenceException when the channel is missing
        /// or disconnected.
        /// </summary>
        public async Task SendUploadFileStream(string targetLink, FileStream fStream, string fileName, string tempFilePath, long totalSize, string checksum, CancellationToken cancelToken)
        {
            if (_channel == null || !_channel.IsConnected)
            {
                throw new NullReferenceException("P2P connection has not created.");
            }

            //-- STEP1: Asking Client to transfer file
            var transferId = Guid.NewGuid().ToString();
            // Per-task secret. The peer receives it in the request, and it then keys every data
            // frame and decrypts the ACK in Verification.
            var blob = new Byte[16];

            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(blob);
            }

            // This request goes over the file manager RPC path, not the UDT socket, and must be
            // answered before any UDT connection is tried.
            var resultBytes = await Core.Instance.FileManagerRequestAsync(RpcRequest.Pack(new P2pUploadV2Request()
            {
                ChannelId = _channel.ID,
                TaskId = transferId,
                Blob = blob,
                Size = totalSize,
                TempFilePath = tempFilePath,
                FileName = fileName,
                Checksum = checksum
            }, Core.Instance.Cusid, Core.Instance.DeviceID));
            // Upload replies are mapped to Int32 in RpcResponse, so Content is unboxed straight
            // into the result code.
            var resultCode = (int)RpcResponse.Unpack(resultBytes).Content;

            //-- STEP3: Start verify and transfer
            if (resultCode == (int)FileManagerResult.Success)
            {
                //-- STEP3: Creating Udt Worker
                using (_worker = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream))
                {
                    // Statistics filled during the transfer and read in the finally block;
                    // recordResult becomes 1 when anything throws.
                    int recordResult = 0;
                    long recordUploadLength = 0;
                    string recordStartTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                    try
                    {
                        // Puts the UDT socket onto the channel's existing socket instead of a new
                        // local port.
                        _worker.Bind(_channel.Socket);

                        // Connect and Verification block, so they run on the thread pool. The
                        // token stops this work only if it is already cancelled before the
                        // delegate starts.
                        await Task.Run(() =>
                        {
                            LogDebug($"SendUploadFileStream() --> Try to connect to [{_channel.ServerEndPoint}].");
                            _worker.Connect(_channel.ServerEndPoint);

                            //-- STEP2: verify P2P Task
                            if (!Verification(_worker, transferId, blob))
                            {
                                throw new InvalidOperationException($"Verification is failed.");
                            }
                        }, cancelToken);


                        // The count is the sum of Send return values, so it includes frame
                        // overhead and exceeds the file bytes read.
                        recordUploadLength = await StartSendingTask(_worker, blob, fStream, cancelToken);
                    }
                    catch (Exception e)
                    {
                        recordResult = 1;
                        throw (e);
                    }
                    finally
                    {
                        var appInfo = new P2pApplicationInfo();
                        appInfo.Application = 1;
                        appInfo.AccessLinkName = Core.Instance.LinkName;
                        appInfo.ProviderLinkName = targetLink;
                        appInfo.UploadLength = recordUploadLength;
                        appInfo.DownloadLength = 0;
                        appInfo.StartTime = recordStartTime;
                        appInfo.EndTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                        appInfo.Result = recordResult;
                    }
                }
            }
            else if (resultCode == (int)FileManagerResult.PermissionDenied)
            {
                throw new AccessViolationException($"Not allowed to upload [{fStream.Name}] to [{Path.GetDirectoryName(tempFilePath)}].");
            }
            else
            {
                throw new Exception($"Request to upload [{fStream.Name}] to and get result code [{(FileManagerResult)resultCode}].");
            }
        }

        /// <summary>
        /// Asks the peer to serve filePath from offset, connects, verifies, and then returns a
        /// QueueStream that a background task fills. The caller gets the stream before any file
        /// data arrives. A failure up to verification throws here; a failure after that only closes
        /// the stream.
        /// </summary>
        public async Task<Stream> GetDownloadFileStream(string targetLink, string filePath, long offset, CancellationToken cancelToken)
        {
            if (_channel == null || !_channel.IsConnected)
            {
                throw new NullReferenceException("P2P connection has not created.");
            }

            //-- STEP1: Asking Client to transfer file
            var transferId = Guid.NewGuid().ToString();
            var blob = new Byte[16];

            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(blob);
            }

            byte[] resultBytes = await Core.Instance.FileManagerRequestAsync(RpcRequest.Pack(new P2pDownloadRequest()
            {
                ChannelId = _channel.ID,
                TaskId = transferId,
                Blob = blob,
                ItemPath = filePath,
                Offset = offset
            }, Core.Instance.Cusid, Core.Instance.DeviceID));

            var p2pDownResp = RpcResponse.Unpack(resultBytes).Content as P2pDownloadResponse;


            //-- STEP3: Start verify and transfer
            if (p2pDownResp.Result == (int)FileManagerResult.Success)
            {
                //-- STEP3-1: Create UDT Worker
                _worker = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);
                _worker.Bind(_channel.Socket);

                try
                {
                    await Task.Run(() =>
                    {
                        LogDebug($"GetDownloadFileStream() --> Try to connect to [{_channel.ServerEndPoint}].");
                        _worker.Connect(_channel.ServerEndPoint);

                        //-- STEP2: verify P2P Task
                        if (!Verification(_worker, transferId, blob))
                        {
                            throw new InvalidOperationException($"Verification is failed.");
                        }
                    }, cancelToken);
                }
                catch
                {
                    _worker.Close();
                    throw;
                }

                _toStream = new QueueStream();
                LogDebug($"GetDownloadFileStream() --> Start downloading file in length [{p2pDownResp.Size}] with offset [{offset}].");
                // Not awaited: the caller reads the returned stream while this task fills it, and
                // an exception rethrown inside this task is not observed by the caller.
                Task.Run(async () =>
                {
                    int recordResult = 0;
                    long recordDownloadLength = 0;
                    string recordStartTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                    try
                    {
                        // Size is the whole file, so the amount still due is Size minus offset;
                        // e.g. Size 100000 and offset 40000 leaves 60000 bytes to receive.
                        var sizeForReceive = p2pDownResp.Size - offset;

                        recordDownloadLength = await StartReceivingTask(_worker, blob, _toStream, sizeForReceive, cancelToken);
                    }
                    catch (Exception e)
                    {
                        recordResult = 1;
                        // Closed, so its reader is not left waiting for data that will not come.
                        _toStream.Close();
                        throw (e);
                    }
                    finally
                    {
                        var appInfo = new P2pApplicationInfo();
                        appInfo.Application = 2;
                        appInfo.AccessLinkName = Core.Instance.LinkName;
                        appInfo.ProviderLinkName = targetLink;
                        appInfo.UploadLength = 0;
                        appInfo.DownloadLength = recordDownloadLength;
                        appInfo.StartTime = recordStartTime;
                        appInfo.EndTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                        appInfo.Result = recordResult;
                    }
                });

                return _toStream;
            }
            else if (p2pDownResp.Result == (int)FileManagerResult.AccessDenied)
            {
                throw new AccessViolationException($"Not allowed to getting content of remote file [{filePath}].");
            }
            else
            {
                throw new Exception($"Request to download remote file [{filePath}] and get result code [{(FileManagerResult)p2pDownResp.Result}].");
            }
        }

        /// <summary>
        /// Reads fStream in 32 KiB chunks from its current position, wraps each chunk with symBlob
        /// and sends it. It then waits for one framed reply from the peer, decodes the reply as
        /// UTF-8 and logs it. Returns the total of framed bytes sent.
        /// </summary>
        private async Task<long> StartSendingTask(Udt.Socket worker, byte[] symBlob, FileStream fStream, CancellationToken cancelToken)
        {
            long totalSent = 0;
            var buffer = new Byte[32 * 1024];

            // Caps how long a single Send may block before it fails.
            worker.SendTimeout = 40000;

            // Stops when Position reaches Length. A stream already at its end sends no data frames
            // but still waits for the reply below.
            while (fStream.Position != fStream.Length)
            {
                cancelToken.ThrowIfCancellationRequested();
                var countRead = await fStream.ReadAsync(buffer, 0, buffer.Length, cancelToken);
                // countRead tells WrapData how much of the reused buffer is valid, since the last
                // chunk is usually shorter than 32 KiB.
                var wrapData = P2pDataFrame.WrapData(symBlob, buffer, countRead);
                totalSent += (worker.Send(wrapData, 0, wrapData.Length));
            }

            //-- STEP4: Finalize UDT
            using (var mStream = new MemoryStream())
            {
                var buff = new byte[256];
                // Parser state carried by ref across UnwrapDataFromStream calls, so that a frame
                // split over several receives can be reassembled. StartReceivingTask uses the same
                // starting values.
                int processingState = 0;
                int nextRequiredSize = 4;
                int countRcv = 0;
                byte[] unwrapData = null;

                do
                {
                    // Reads at most 256 bytes at a time and keeps going until the buffered bytes
                    // hold a complete frame.
                    countRcv = worker.Receive(buff, 0, buff.Length);
                    mStream.Write(buff, 0, countRcv);
                    unwrapData = P2pDataFrame.UnwrapDataFromStream(mStream, symBlob, ref processingState, ref nextRequiredSize);
                } while (unwrapData == null);

                var result = Encoding.UTF8.GetString(unwrapData);
                LogWarning(result);
            }

            return totalSent;
        }

        /// <summary>
        /// Receives frames until at least totalSize unwrapped bytes have been written to toStream,
        /// then returns the raw byte count received, which includes frame overhead. The using takes
        /// ownership of worker, so the socket is disposed when this method ends by success,
        /// timeout, cancellation or error. A totalSize of zero or less skips the loop and returns
        /// 0.
        /// </summary>
        private async Task<long> StartReceivingTask(Udt.Socket worker, byte[] symBlob, Stream toStream, long totalSize, CancellationToken cancelToken)
        {
            using (Udt.Socket receiver = worker)
            using (MemoryStream mStream = new MemoryStream())
            {
                var buffer = new Byte[32 * 1024];

                // worker and receiver are the same socket, so this timeout applies to the Receive
                // calls below.
                worker.ReceiveTimeout = 40000;

                int processingState = 0;
                int nextRequiredSize = 4;

                long totalDataRcv = 0;
                long totalFileRcv = 0;

                // The bound counts payload bytes rather than raw bytes, so framing overhead does
                // not end the loop early.
                while (totalFileRcv < totalSize)
                {
                    cancelToken.ThrowIfCancellationRequested();
                    var countRcv = receiver.Receive(buffer, 0, buffer.Length);
                    totalDataRcv += countRcv;

                    await mStream.WriteAsync(buffer, 0, countRcv, cancelToken);
                    // Raw bytes accumulate in mStream. A frame reaches toStream only once it is
                    // complete, and partial data waits for later receives.
                    var unwrapData = P2pDataFrame.UnwrapDataFromStream(mStream, symBlob, ref processingState, ref nextRequiredSize);

                    if (unwrapData != null)
                    {
                        toStream.Write(unwrapData, 0, unwrapData.Length);
                        totalFileRcv += unwrapData.Length;
                    }
                }

                return totalDataRcv;
            }
        }

        /// <summary>
        /// Like GetDownloadFileStream, but it requests thumbnails for filePaths at the given
        /// dimension and returns the peer's Size and Checksum together with a new QueueStream.
        /// Connect and Verification run on the caller's thread here, not in Task.Run, so
        /// cancelToken does not affect them. A null filePaths throws at filePaths.Length before any
        /// request is sent.
        /// </summary>
        public async Task<ThumbnailStreamInfo> GetThumbnailStream(string targetLink, string[] filePaths, long offset, int dimension, CancellationToken cancelToken)
        {
            if (_channel == null || !_channel.IsConnected)
            {
                throw new NullReferenceException("P2P connection has not created.");
            }

            //-- STEP1: Asking Client to transfer thumbnail
            var transferId = Guid.NewGuid().ToString();
            var blob = new Byte[16];

            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(blob);
            }

            byte[] resultBytes = await Core.Instance.FileManagerRequestAsync(RpcRequest.Pack(new ThumbsP2PRequest()
            {
                ChannelId = _channel.ID,
                TaskId = transferId,
                Blob = blob,
                Paths = filePaths,
                Offset = offset,
                Dimension = dimension,
                PathItemsCount = filePaths.Length
            }, Core.Instance.Cusid, Core.Instance.DeviceID));
            // An empty reply is reported as an HttpRequestException with the task ID, before
            // Unpack is tried on it.
            if (resultBytes == null || resultBytes.Length == 0)
            {
                throw new HttpRequestException("ThumbnailP2P Response null or empty[" + transferId + "]");
            }
            LogDebug("RpcRequest ThumbsP2PRequest return byte array with length [" + resultBytes?.Length + "]");

            var thumbsResp = RpcResponse.Unpack(resultBytes).Content as ThumbsP2PResponse;
            LogDebug("ThumbsP2PResponse : [Result:" + ((FileManagerResult)thumbsResp?.Result).ToString() + "], [Size:" + thumbsResp?.Size + "]");

            //-- STEP2: Start verify and transfer
            if (thumbsResp.Result == (int)FileManagerResult.Success)
            {
                //-- STEP2-1: Create UDT Worker
                _worker = new Udt.Socket(AddressFamily.InterNetwork, SocketType.Stream);
                _worker.Bind(_channel.Socket);
                

                try
                {
                    LogDebug($"GetThumbnailStream() --> Try to connect to [{_channel.ServerEndPoint}].");
                    _worker.Connect(_channel.ServerEndPoint);

                    //-- STEP3: verify P2P Task
                    if (!Verification(_worker, transferId, blob))
                    {
                        throw new InvalidOperationException($"Verification is failed.");
                    }
                }
                catch
                {
                    _worker.Close();
                    throw;
                }

                // This stream belongs to the returned object, not to the _toStream field.
                var ret = new ThumbnailStreamInfo
                {
                    _toStream = new QueueStream(),
                    Size = thumbsResp.Size,
                    Checksum = thumbsResp.Checksum,
                };
                LogDebug($"GetThumbnailStream() --> Start downloading task [{transferId}] in length [{thumbsResp.Size}].");
                Task.Run(async () =>
                {
                    int recordResult = 0;
                    long recordDownloadLength = 0;
                    String recordStartTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                    try
                    {
                        // Same remaining-size rule as for downloads: Size minus offset.
                        var sizeForReceive = thumbsResp.Size - offset;

                        recordDownloadLength = await StartReceivingTask(_worker, blob, ret._toStream, sizeForReceive, cancelToken);
                    }
                    catch (Exception e)
                    {
                        recordResult = 1;
                        // Closed, so its reader is not left waiting for data that will not come.
                        ret._toStream.Close();
                        throw (e);
                    }
                    finally
                    {
                        var appInfo = new P2pApplicationInfo();
                        appInfo.Application = 2;
                        appInfo.AccessLinkName = Core.Instance.LinkName;
                        appInfo.ProviderLinkName = targetLink;
                        appInfo.UploadLength = 0;
                        appInfo.DownloadLength = recordDownloadLength;
                        appInfo.StartTime = recordStartTime;
                        appInfo.EndTime = DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                        appInfo.Result = recordResult;
                    }
                });

                return ret;
            }
            else if (thumbsResp.Result == (int)FileManagerResult.AccessDenied)
            {
                throw new AccessViolationException("Not allowed to getting thumbnail.");
            }
            else if (thumbsResp.Result == (int)FileManagerResult.ArgumentsError)
            {
                throw new ArgumentException("Paths null or empty.");
            }
            else if (thumbsResp.Result == (int)FileManagerResult.DimensionOutOfRange)
            {
                throw new ArgumentException("Dimension Out Of Range");
            }
            else
            {
                throw new Exception($"Failed to download thumbnail and get result code [{(FileManagerResult)thumbsResp.Result}].");
            }
        }

        /// <summary>
        /// Authenticates the new UDT connection. It sends the channel token followed by the task
        /// ID, encrypted with the channel's secret key, and expects back the task ID encrypted with
        /// the per-task blob. On any failure, including a mismatched ID, it returns false instead
        /// of throwing.
        /// </summary>
        private bool Verification(Udt.Socket worker, string transferId, byte[] symBlob)
        {
            try
            {
                // One-shot watchdog: it fires after 10 seconds, with a period of -1 ms meaning no
                // repeat, and closes the socket so that a blocked Send or Receive fails into the
                // catch below. Disposing the timer at the end of the using disarms it once
                // verification finishes.
                using (var timer = new Timer((_) =>
                {
                    if(worker != null)
                    {
                        worker.LingerState = new LingerOption(false, 0);
                        worker.Close();
                    }
                }, null, TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(-1)))
                {
                    LogDebug($"Verification() --> Send token, task ID [{transferId}].");

                    //-- Send [token] and [TaskId] to verify
                    var token = Encoding.UTF8.GetBytes(_channel.Token.ConvertToUNSecureString());
                    var taskId = Encoding.UTF8.GetBytes(transferId);
                    var data = token.Concat(taskId);
                    var symKey = Encoding.UTF8.GetBytes(_channel.SecretKey.ConvertToUNSecureString());
                    var encData = P2pTransSecurityHelper.Encrypt(symKey, data, data.Length);
                    worker.Send(encData);

                    //-- Receive ACK
                    var recvBuffer = new byte[48];
                    var countRecv = worker.Receive(recvBuffer, 0, recvBuffer.Length);
                    var recvData = P2pTransSecurityHelper.Decrypt(symBlob, recvBuffer, countRecv);
                    var respTaskId = Encoding.UTF8.GetString(recvData);
                    LogDebug($"Verification() --> Receive ACK [{respTaskId}].");
                    // Thrown so that the mismatch is logged by the same catch and reported as
                    // false.
                    if (respTaskId != transferId)
                    {
                        throw new InvalidOperationException($"Task ID [{transferId}] is not match with ACK [{respTaskId}].");
                    }
                }

                return true;
            }
            catch(Exception e)
            {
                LogCritical($"Verification() --> Failed to verify P2P transfering connection. Exception", e);
                return false;
            }
        }

    }
}
