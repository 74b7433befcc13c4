using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BRIVERIA.Galteno.Sync.Core;
using BRIVERIA.Galteno.Sync.DataType;

namespace BRIVERIA.Galteno.Sync.Protocol
{
    /// <summary>
    /// Writes the blocks of sync items that clients send through upload/blocksync.
    /// </summary>
    class BlockSyncHandler : GaltenoLog
    {
        private static readonly Lazy<BlockSyncHandler> LazyInstance = new Lazy<BlockSyncHandler>(() => new BlockSyncHandler());

        public static BlockSyncHandler Instance => LazyInstance.Value;

        /// <summary>
        /// Writes one block (the stream's bytes) of an item at offset in its root's folder and returns the
        /// item's id. An empty itemId makes a new item named itemName, its file written anew; the Folder
        /// type makes the folder and writes nothing. hash, when given, is the MD5 of the block's bytes
        /// (upload/blocksync takes it as URL-encoded Base64). Throws on an unknown root or item and on a
        /// hash that does not match; the item is then left as it was.
        /// </summary>
        public string ProcessSyncItemBlock(string sqn, string root, string itemId, string itemName, int type, long offset, long size, byte[] hash, Stream stream)
        {
            LogDebug($"ProcessSyncItemBlock() -> [{sqn}] root [{root}] item [{itemId}] [{itemName}] type [{type}] offset [{offset}] size [{size}].");
            if (!SyncEngine.Instance.TryGetRoot(root, out SyncRoot syncRoot))
            {
                throw new ArgumentException($"Sync root [{root}] not found.");
            }
            bool isNew = string.IsNullOrEmpty(itemId);
            SyncItem item = null;
            if (!isNew && !syncRoot.SyncItems.TryGetValue(itemId, out item))
            {
                throw new ArgumentException($"Sync item [{itemId}] not found.");
            }
            string path = SyncEngine.Instance.ItemPath(syncRoot, isNew ? itemName : item.FullName);

            if (type == (int)SyncItemType.Folder)
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                byte[] block;
                using (var blockStream = new MemoryStream())
                {
                    stream.CopyTo(blockStream);
                    block = blockStream.ToArray();
                }
                if (hash != null)
                {
                    using (var md5 = MD5.Create())
                    {
                        if (!md5.ComputeHash(block).SequenceEqual(hash))
                        {
                            throw new InvalidDataException($"The hash of block [{sqn}] of [{path}] does not match.");
                        }
                    }
                }
                using (var file = new FileStream(path, isNew ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                {
                    file.Seek(offset, SeekOrigin.Begin);
                    file.Write(block, 0, block.Length);
                }
            }
            return isNew ? SyncEngine.Instance.AddItem(syncRoot, itemName) : itemId;
        }
    }
}
