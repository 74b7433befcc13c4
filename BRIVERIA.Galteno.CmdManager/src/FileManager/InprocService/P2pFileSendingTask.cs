using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;
using BRIVERIA.Galteno.P2pTransfer;
using Udt;

namespace BRIVERIA.Galteno.FileManager.InProcService
{
    /// <summary>
    /// P2pDownload: sends the file from the offset in frames, then closes the connection.
    /// </summary>
    class P2pFileSendingTask : P2pTransferTaskBase
    {
        private readonly string _filePath;
        private readonly long _offset;

        public P2pFileSendingTask(string id, string channelId, byte[] blob, string filePath, long offset) : base(P2pTransTaskType.FileSending, id, channelId, blob)
        {
            _filePath = filePath;
            _offset = offset;
        }

        public ProgressInfo ProgressInfo { get; } = new ProgressInfo();

        public override async Task DoWork(Socket worker)
        {
            LogDebug($"DoWork() --> Task [{Id}] sends [{_filePath}] from [{_offset}].");
            // The file is opened inside SendFrames' try. A missing or locked file therefore ends
            // as Failed in ProgressInfo and is not thrown from here. FileShare.Read still lets
            // other readers open the file.
            await SendFrames(worker, Blob, () => File.Open(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read), _offset, ProgressInfo, CancellationToken);
        }

        protected override void OnStopped()
        {
            LogDebug($"OnStopped() --> Task [{Id}] stopped [{ProgressInfo.state}].");
        }

        public override void OnTaskManagerException(Exception exception)
        {
            ProgressInfo.state = States.Failed;
            ProgressInfo.exception = exception;
        }

        /// <summary>
        /// Sends the opened stream from the offset in frames of 32 KB and closes the worker; a failure is kept in the progress.
        /// </summary>
        internal static async Task SendFrames(Socket worker, byte[] blob, Func<Stream> open, long offset, ProgressInfo progressInfo, CancellationToken cancelToken)
        {
            // Running is set before the stream opens, so an open or seek failure goes straight
            // from Running to Failed.
            progressInfo.state = States.Running;
            try
            {
                using (var stream = open())
                {
                    // The offset lets a transfer resume. An offset at or past the end makes the
                    // first read return 0, so nothing is sent and the state still becomes
                    // Completed.
                    stream.Seek(offset, SeekOrigin.Begin);
                    var buffer = new byte[32 * 1024];
                    int countRead;
                    while ((countRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancelToken)) > 0)
                    {
                        // The buffer is reused for every read, so only the first countRead bytes
                        // are current. The last frame is usually shorter than 32 KB.
                        var wrapData = P2pDataFrame.WrapData(blob, buffer, countRead);
                        worker.Send(wrapData, 0, wrapData.Length);
                        // For example, position 65536 of a 262144-byte stream gives 25. An empty
                        // stream never enters the loop, so there is no division by zero.
                        progressInfo.percentage = stream.Position * 100.0 / stream.Length;
                    }
                }
                // Set explicitly because an empty stream or an offset past the end never updates
                // the percentage inside the loop.
                progressInfo.percentage = 100;
                progressInfo.state = States.Completed;
            }
            catch (Exception e)
            {
                LogCriticalStatic(e, nameof(P2pFileSendingTask), "SendFrames() --> Error occurs.");
                // Cancelling through the token reports Canceled rather than Failed.
                // TaskCanceledException is also an OperationCanceledException.
                progressInfo.state = e is OperationCanceledException ? States.Canceled : States.Failed;
                progressInfo.exception = e;
            }
            finally
            {
                // The worker is closed on every path, so the receiver sees the end of the stream
                // after the last frame or after a failure.
                worker.Close();
            }
        }
    }
}
