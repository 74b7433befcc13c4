using System.Collections.Generic;
using ProtoBuf;

// Result fields carry a FileManagerResult as its integer value; item names are paths below the root's folder.
namespace BRIVERIA.Galteno.Sync.Rpc.Message
{
    #region Request
    /// <summary>
    /// Has no fields; the request asks for all roots.
    /// </summary>
    [ProtoContract]
    public class SyncRootsQueryRequest
    {
    }

    [ProtoContract]
    public class SyncRootAddRequest
    {
        [ProtoMember(1)]
        public string LocalPath { get; set; }
    }

    [ProtoContract]
    public class SyncRootRemoveRequest
    {
        [ProtoMember(1)]
        public string RootId { get; set; }
    }

    [ProtoContract]
    public class SyncRootUpdateRequest
    {
        [ProtoMember(1)]
        public string RootId { get; set; }

        [ProtoMember(2)]
        public string LocalPath { get; set; }
    }

    [ProtoContract]
    public class SyncItemsQueryRequest
    {
        [ProtoMember(1)]
        public string RootId { get; set; }
    }

    [ProtoContract]
    public class SyncItemMoveRequest
    {
        [ProtoMember(1)]
        public string RootId { get; set; }

        [ProtoMember(2)]
        public string ItemId { get; set; }

        /// <summary>The item's new FullName in the same root.</summary>
        [ProtoMember(3)]
        public string NewName { get; set; }
    }

    [ProtoContract]
    public class SyncItemCopyRequest
    {
        [ProtoMember(1)]
        public string RootId { get; set; }

        [ProtoMember(2)]
        public string ItemId { get; set; }

        /// <summary>The item's new FullName in the same root.</summary>
        [ProtoMember(3)]
        public string NewName { get; set; }
    }

    [ProtoContract]
    public class SyncItemRemoveRequest
    {
        [ProtoMember(1)]
        public string RootId { get; set; }

        [ProtoMember(2)]
        public string ItemId { get; set; }
    }
    #endregion

    #region Response
    [ProtoContract]
    public class SyncRootsQueryResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }

        /// <summary>Root id -> LocalPath.</summary>
        [ProtoMember(2)]
        public Dictionary<string, string> Roots { get; set; } = new Dictionary<string, string>();
    }

    [ProtoContract]
    public class SyncRootAddResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }

        [ProtoMember(2)]
        public string RootId { get; set; }
    }

    [ProtoContract]
    public class SyncRootRemoveResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }
    }

    [ProtoContract]
    public class SyncRootUpdateResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }
    }

    [ProtoContract]
    public class SyncItemsQueryResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }

        /// <summary>Item id -> FullName.</summary>
        [ProtoMember(2)]
        public Dictionary<string, string> Items { get; set; } = new Dictionary<string, string>();
    }

    [ProtoContract]
    public class SyncItemMoveResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }
    }

    [ProtoContract]
    public class SyncItemCopyResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }

        [ProtoMember(2)]
        public string ItemId { get; set; }
    }

    [ProtoContract]
    public class SyncItemRemoveResponse
    {
        [ProtoMember(1)]
        public int Result { get; set; }
    }
    #endregion
}
