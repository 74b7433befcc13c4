using System.Collections.Concurrent;

namespace BRIVERIA.Galteno.Sync.DataType
{
    /// <summary>
    /// A folder kept in sync: its place on disk and its items by id.
    /// </summary>
    public class SyncRoot
    {
        public string LocalPath { get; set; }

        public ConcurrentDictionary<string, SyncItem> SyncItems { get; } = new ConcurrentDictionary<string, SyncItem>();
    }
}
