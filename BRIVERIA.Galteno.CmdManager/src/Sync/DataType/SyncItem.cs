namespace BRIVERIA.Galteno.Sync.DataType
{
    /// <summary>
    /// A file or folder of a sync root; FullName is its path below the root's LocalPath.
    /// </summary>
    public class SyncItem
    {
        public string FullName { get; set; }
    }
}
