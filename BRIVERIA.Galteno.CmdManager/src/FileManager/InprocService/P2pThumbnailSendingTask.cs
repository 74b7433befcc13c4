using System;
using System.IO;
using System.Threading.Tasks;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;
using BRIVERIA.Galteno.P2pTransfer;
using Udt;

namespace BRIVERIA.Galteno.FileManager.InProcService
{
    /// <summary>
    /// ThumbnailP2P: sends the serialized thumbnails from the offset in frames, then closes the connection.
    /// </summary>
    class P2pThumbnailSendingTask : P2pTransferTaskBase
    {
        private readonly byte[] _data;
        private readonly long _offset;

        /// <summary>
        /// This uses the FileSending task type, the same as file downloads.
        /// </summary>
        public P2pThumbnailSendingTask(string id, string channelId, byte[] blob, byte[] data, long offset) : base(P2pTransTaskType.FileSending, id, channelId, blob)
        {
            _data = data;
            _offset = offset;
        }

        public ProgressInfo ProgressInfo { get; } = new ProgressInfo();

        public override async Task DoWork(Socket worker)
        {
            LogDebug($"DoWork() --> Task [{Id}] sends [{_data.Length}] bytes of thumbnails from [{_offset}].");
            // This uses the same framing as file sending, read from memory. The offset counts
            // bytes into _data. An offset past its length sends nothing and still completes.
            await P2pFileSendingTask.SendFrames(worker, Blob, () => new MemoryStream(_data), _offset, ProgressInfo, CancellationToken);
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
