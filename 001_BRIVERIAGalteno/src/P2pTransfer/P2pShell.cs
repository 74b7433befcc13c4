using System;
using System.Threading.Tasks;
using BRIVERIA.Galteno.FileManager.Utility.FileTransfer;
using BRIVERIA.Galteno.P2pTransfer;
using Udt;

namespace BRIVERIA.Galteno.P2pTransfer
{
    public enum P2pTransTaskType
    {
        FileSending = 0,
        FileReceiving,
        Streaming,
        RdpProxy,
    }
}

namespace BRIVERIA.Galteno.FileManager.InProcService
{
    class P2pFileSendingTask : P2pTransferTaskBase
    {
        public P2pFileSendingTask(string id, string channelId, byte[] blob) : base(P2pTransTaskType.FileSending, id, channelId, blob) { }
        public ProgressInfo ProgressInfo { get; } = new ProgressInfo();
        public override Task DoWork(Socket worker) => throw new NotImplementedException();
        protected override void OnStopped() { }
        public override void OnTaskManagerException(Exception exception) { }
    }

    class P2pFileReceivingTask : P2pTransferTaskBase
    {
        public P2pFileReceivingTask(string id, string channelId, byte[] blob) : base(P2pTransTaskType.FileReceiving, id, channelId, blob) { }
        public ProgressInfo ProgressInfo { get; } = new ProgressInfo();
        public override Task DoWork(Socket worker) => throw new NotImplementedException();
        protected override void OnStopped() { }
        public override void OnTaskManagerException(Exception exception) { }
    }

    class P2pThumbnailSendingTask : P2pTransferTaskBase
    {
        public P2pThumbnailSendingTask(string id, string channelId, byte[] blob) : base(P2pTransTaskType.FileSending, id, channelId, blob) { }
        public ProgressInfo ProgressInfo { get; } = new ProgressInfo();
        public override Task DoWork(Socket worker) => throw new NotImplementedException();
        protected override void OnStopped() { }
        public override void OnTaskManagerException(Exception exception) { }
    }
}
