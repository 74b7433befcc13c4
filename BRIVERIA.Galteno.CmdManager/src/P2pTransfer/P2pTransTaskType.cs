namespace BRIVERIA.Galteno.P2pTransfer
{
    /// <summary>
    /// FileSending is also the type of thumbnail sending tasks, so the type alone does not tell a
    /// file from thumbnails.
    /// </summary>
    public enum P2pTransTaskType
    {
        FileSending = 0,
        FileReceiving,
        Streaming,
        RdpProxy,
    }
}
