namespace BRIVERIA.Galteno.Sync.DataType
{
    /// <summary>
    /// The "type" header of a sync block.
    /// </summary>
    public enum SyncItemType
    {
        File = 0,
        Folder = 1,
    }
}
