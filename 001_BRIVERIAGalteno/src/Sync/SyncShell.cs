using System;
using System.Collections.Concurrent;
using System.IO;
using ProtoBuf;

namespace BRIVERIA.Galteno.Sync.DataType
{
    public class SyncRoot
    {
        public string LocalPath { get; set; }
        public ConcurrentDictionary<string, SyncItem> SyncItems { get; } = new ConcurrentDictionary<string, SyncItem>();
    }

    public class SyncItem
    {
        public string FullName { get; set; }
    }
}

namespace BRIVERIA.Galteno.Sync.Core
{
    using BRIVERIA.Galteno.Sync.DataType;

    class SyncEngine : GaltenoLog
    {
        private static readonly Lazy<SyncEngine> LazyInstance = new Lazy<SyncEngine>(() => new SyncEngine());
        public static SyncEngine Instance => LazyInstance.Value;
        public ConcurrentDictionary<string, SyncRoot> SyncRoots { get; } = new ConcurrentDictionary<string, SyncRoot>();
    }
}

namespace BRIVERIA.Galteno.Sync.Protocol
{
    class BlockSyncHandler : GaltenoLog
    {
        private static readonly Lazy<BlockSyncHandler> LazyInstance = new Lazy<BlockSyncHandler>(() => new BlockSyncHandler());
        public static BlockSyncHandler Instance => LazyInstance.Value;
        public string ProcessSyncItemBlock(string sqn, string root, string itemId, string itemName, int type, long offset, long size, byte[] hash, Stream stream) => throw new NotImplementedException();
    }
}

namespace BRIVERIA.Galteno.Sync.Rpc.Message
{
    [ProtoContract] public class SyncRootsQueryRequest { }
    [ProtoContract] public class SyncRootsQueryResponse { }
    [ProtoContract] public class SyncRootAddRequest { }
    [ProtoContract] public class SyncRootAddResponse { }
    [ProtoContract] public class SyncRootRemoveRequest { }
    [ProtoContract] public class SyncRootRemoveResponse { }
    [ProtoContract] public class SyncRootUpdateRequest { }
    [ProtoContract] public class SyncRootUpdateResponse { }
    [ProtoContract] public class SyncItemsQueryRequest { }
    [ProtoContract] public class SyncItemsQueryResponse { }
    [ProtoContract] public class SyncItemMoveRequest { }
    [ProtoContract] public class SyncItemMoveResponse { }
    [ProtoContract] public class SyncItemCopyRequest { }
    [ProtoContract] public class SyncItemCopyResponse { }
    [ProtoContract] public class SyncItemRemoveRequest { }
    [ProtoContract] public class SyncItemRemoveResponse { }
}
