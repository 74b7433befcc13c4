namespace BRIVERIA.Galteno.FileManager.Rpc
{
    /// <summary>
    /// Values are implicit and count up from Move = 0. For example, ThumbnailP2P is 11 and
    /// StopTcpProxy is 23. Inserting a member shifts every later value, so append new ones at the
    /// end.
    /// </summary>
    public enum RpcType
    {
        //-- FileManager
        Move = 0,
        Copy,
        Rename,
        NewFolder,
        Upload,
        Download,
        Navigate,
        P2pUpload,
        P2pDownload,
        P2pUploadV2,
        Thumbnail,
        ThumbnailP2P,

        //-- Sync
        SyncRootsQuery,
        SyncRootAdd,
        SyncRootRemove,
        SyncRootUpdate,
        SyncItemsQuery,
        SyncItemMove,
        SyncItemCopy,
        SyncItemRemove,

        //-- RemoteDesktop
        StartRelayProxy,
        StartP2pProxy,
        StartTcpProxy,
        StopTcpProxy,
    }
}
