using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using BRIVERIA.Galteno.FileManager.Utility;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;
using BRIVERIA.Galteno.P2pTransfer;
using Udt;

namespace BRIVERIA.Galteno.FileManager.InProcService
{
    /// <summary>
    /// P2pUpload and P2pUploadV2: receives frames into the temp file (appending to what it already holds)
    /// until it has the size, then answers a result text in one frame: the file's checksum, or
    /// "ChecksumMismatch" when a V2 checksum (other than "0") differs. V2 then renames the temp file to its
    /// file name in the same folder, adding " (n)" when that name is taken.
    /// </summary>
    class P2pFileReceivingTask : P2pTransferTaskBase
    {
        private readonly long _size;
        private readonly string _tempFilePath;
        private readonly string _fileName;
        private readonly string _checksum;

        public P2pFileReceivingTask(string id, string channelId, byte[] blob, long size, string tempFilePath, string fileName, string checksum) : base(P2pTransTaskType.FileReceiving, id, channelId, blob)
        {
            _size = size;
            _tempFilePath = tempFilePath;
            _fileName = fileName;
            _checksum = checksum;
        }

        public ProgressInfo ProgressInfo { get; } = new ProgressInfo();

        public override async Task DoWork(Socket worker)
        {
            LogDebug($"DoWork() --> Task [{Id}] receives [{_size}] bytes into [{_tempFilePath}].");
            ProgressInfo.state = States.Running;
            try
            {
                string checksum;
                // OpenOrCreate and a seek to the end let a repeated task append to what the temp
                // file already holds. A file already at the size skips receiving and is only
                // checksummed.
                using (var fStream = new FileStream(_tempFilePath, FileMode.OpenOrCreate))
                using (var mStream = new MemoryStream())
                {
                    fStream.Seek(0, SeekOrigin.End);
                    var buffer = new byte[32 * 1024];
                    int processingState = 0;
                    // Both are passed by ref, so UnwrapDataFromStream's progress carries over from
                    // one Receive to the next.
                    int nextRequiredSize = 4;

                    while (fStream.Length < _size)
                    {
                        CancellationToken.ThrowIfCancellationRequested();
                        var countRcv = worker.Receive(buffer, 0, buffer.Length);
                        mStream.Write(buffer, 0, countRcv);
                        var unwrapData = P2pDataFrame.UnwrapDataFromStream(mStream, Blob, ref processingState, ref nextRequiredSize);
                        if (unwrapData != null)
                        {
                            await fStream.WriteAsync(unwrapData, 0, unwrapData.Length);
                            // For example, 3 MiB written of 12 MiB gives 25. A size of 0 never
                            // enters the loop, so this never divides by zero.
                            ProgressInfo.percentage = fStream.Length * 100.0 / _size;
                        }
                    }
                    // The checksum covers the whole file from offset 0, including bytes appended
                    // by earlier attempts.
                    checksum = await FileMgmtHelper.CalculateChecksum(fStream, 0, CancellationToken);
                }
                LogDebug($"DoWork() --> Task [{Id}] received, checksum [{checksum}].");

                string result = checksum;
                // A null checksum (P2pUpload) or "0" skips the comparison and the file's own
                // checksum is answered.
                if (_checksum != null && _checksum != "0" && _checksum != checksum)
                {
                    LogCritical($"DoWork() --> Checksum comparation failed. Client [{_checksum}], provider [{checksum}].");
                    // On a mismatch the temp file is left under its temp name.
                    result = "ChecksumMismatch";
                    ProgressInfo.state = States.Failed;
                }
                else
                {
                    if (_fileName != null)
                    {
                        // The rename happens before the reply, so the client hears back only once
                        // the file is in place. If the move throws, no reply is sent.
                        File.Move(_tempFilePath, FileMgmtHelper.UpdatePathIfAlreadyExist(Path.Combine(Path.GetDirectoryName(_tempFilePath), _fileName)));
                    }
                    ProgressInfo.percentage = 100;
                    ProgressInfo.state = States.Completed;
                }

                var text = Encoding.UTF8.GetBytes(result);
                var wrapData = P2pDataFrame.WrapData(Blob, text, text.Length);
                worker.Send(wrapData, 0, wrapData.Length);
            }
            catch (Exception e)
            {
                LogCritical("DoWork() --> Error occurs.", e);
                // Cancellation ends as Canceled and any other error as Failed; in both cases no
                // result text is sent.
                ProgressInfo.state = e is OperationCanceledException ? States.Canceled : States.Failed;
                ProgressInfo.exception = e;
            }
            finally
            {
                // The socket is closed on every path, so the client sees the end of the transfer.
                worker.Close();
            }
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
    }
}
