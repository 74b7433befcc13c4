/*
 * Keeps the sync roots by id, loaded once from the "Sync"/"SyncRoots" configuration entry when the
 * singleton is first built, and rewrites that whole entry as JSON after each change. Root methods
 * add, repoint or forget roots without touching their folders. Item methods look up a root and an
 * item by id, act on the file or folder at LocalPath\FullName, and only then update the record and
 * save. File system exceptions come back as FileManagerResult codes, not as throws. AddItem and
 * ItemPath are public so that block writes can record new items and find their place on disk the
 * same way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.Sync.DataType;
using Newtonsoft.Json;

namespace BRIVERIA.Galteno.Sync.Core
{
    /// <summary>
    /// Keeps the sync roots (id -> SyncRoot) and works on their items in the roots' folders on disk.
    /// Roots and their items are kept in the configuration, so they survive a restart.
    /// </summary>
    class SyncEngine : GaltenoLog
    {
        private static readonly Lazy<SyncEngine> LazyInstance = new Lazy<SyncEngine>(() => new SyncEngine());

        public static SyncEngine Instance => LazyInstance.Value;

        private const string SyncSection = "Sync";

        private const string RootsKey = "SyncRoots";

        private readonly object _lock = new object();

        public ConcurrentDictionary<string, SyncRoot> SyncRoots { get; } = new ConcurrentDictionary<string, SyncRoot>();

        private SyncEngine()
        {
            // A missing or empty entry leaves the engine with no roots; otherwise the entry is a
            // JSON object of root id to SyncRoot, items included.
            string json = ConfigureManager.Instance.GetConfig(SyncSection, RootsKey);
            if (!string.IsNullOrEmpty(json))
            {
                foreach (var root in JsonConvert.DeserializeObject<Dictionary<string, SyncRoot>>(json))
                {
                    SyncRoots[root.Key] = root.Value;
                }
            }
        }

        #region Roots
        /// <summary>
        /// Root id -> LocalPath of every root.
        /// </summary>
        public Dictionary<string, string> QueryRoots()
        {
            // The result is a snapshot copy, so later changes to the roots do not show in it.
            return SyncRoots.ToDictionary(r => r.Key, r => r.Value.LocalPath);
        }

        public FileManagerResult AddRoot(string localPath, out string rootId)
        {
            // rootId stays null on every failed path, so callers must check the result before
            // using it.
            rootId = null;
            if (!Directory.Exists(localPath))
            {
                return FileManagerResult.DestPathNotFound;
            }
            // A new GUID in its default hyphenated form, so it cannot clash with an existing root.
            rootId = Guid.NewGuid().ToString();
            SyncRoots[rootId] = new SyncRoot { LocalPath = localPath };
            Save();
            LogDebug($"AddRoot() -> Root [{rootId}] for [{localPath}].");
            return FileManagerResult.Success;
        }

        /// <summary>
        /// Points the root at another folder; its items keep their names below the root.
        /// </summary>
        public FileManagerResult UpdateRoot(string rootId, string localPath)
        {
            if (!TryGetRoot(rootId, out SyncRoot root))
            {
                return FileManagerResult.TargetItemNotFound;
            }
            if (!Directory.Exists(localPath))
            {
                return FileManagerResult.DestPathNotFound;
            }
            // The SyncRoot is changed in place and nothing on disk is moved, so the items must
            // already be in the new folder or their paths no longer resolve.
            root.LocalPath = localPath;
            Save();
            return FileManagerResult.Success;
        }

        /// <summary>
        /// Forgets the root; its folder stays on disk.
        /// </summary>
        public FileManagerResult RemoveRoot(string rootId)
        {
            // A null id is looked up as the empty string because ConcurrentDictionary rejects null
            // keys; an unknown id gives TargetItemNotFound.
            if (!SyncRoots.TryRemove(rootId ?? string.Empty, out _))
            {
                return FileManagerResult.TargetItemNotFound;
            }
            Save();
            return FileManagerResult.Success;
        }

        public bool TryGetRoot(string rootId, out SyncRoot root)
        {
            return SyncRoots.TryGetValue(rootId ?? string.Empty, out root);
        }
        #endregion

        #region Items
        /// <summary>
        /// Item id -> FullName of the root's items.
        /// </summary>
        public FileManagerResult QueryItems(string rootId, out Dictionary<string, string> items)
        {
            items = null;
            if (!TryGetRoot(rootId, out SyncRoot root))
            {
                return FileManagerResult.TargetItemNotFound;
            }
            // Like QueryRoots, this copies the items at the moment of the call.
            items = root.SyncItems.ToDictionary(i => i.Key, i => i.Value.FullName);
            return FileManagerResult.Success;
        }

        /// <summary>
        /// Records a new item of the root and returns its id.
        /// </summary>
        public string AddItem(SyncRoot root, string fullName)
        {
            // Unlike the other item methods, this takes the SyncRoot itself, so the caller has
            // already resolved the root and checked the item's file.
            string itemId = Guid.NewGuid().ToString();
            root.SyncItems[itemId] = new SyncItem { FullName = fullName };
            Save();
            return itemId;
        }

        /// <summary>
        /// Moves (or renames) the item to newName in the same root.
        /// </summary>
        public FileManagerResult MoveItem(string rootId, string itemId, string newName)
        {
            if (!TryGetItem(rootId, itemId, out SyncRoot root, out SyncItem item))
            {
                return FileManagerResult.TargetItemNotFound;
            }
            try
            {
                string source = ItemPath(root, item.FullName);
                string target = ItemPath(root, newName);
                // A path that is neither a folder nor a file falls to File.Move, whose
                // FileNotFoundException becomes TargetItemNotFound.
                if (Directory.Exists(source))
                {
                    Directory.Move(source, target);
                }
                else
                {
                    File.Move(source, target);
                }
                // The record changes only after the move succeeds, so a failed move leaves
                // FullName pointing at the old place.
                item.FullName = newName;
                Save();
                return FileManagerResult.Success;
            }
            catch (Exception ex)
            {
                return ToResult(ex, nameof(MoveItem));
            }
        }

        /// <summary>
        /// Copies the item's file to newName in the same root, as a new item.
        /// </summary>
        public FileManagerResult CopyItem(string rootId, string itemId, string newName, out string newItemId)
        {
            newItemId = null;
            if (!TryGetItem(rootId, itemId, out SyncRoot root, out SyncItem item))
            {
                return FileManagerResult.TargetItemNotFound;
            }
            try
            {
                // File.Copy is called without overwrite, so an existing newName throws IOException
                // and comes back as SystemDenied.
                File.Copy(ItemPath(root, item.FullName), ItemPath(root, newName));
                // The copy gets its own id; the source item is unchanged.
                newItemId = AddItem(root, newName);
                return FileManagerResult.Success;
            }
            catch (Exception ex)
            {
                return ToResult(ex, nameof(CopyItem));
            }
        }

        /// <summary>
        /// Deletes the item (a folder with what it holds) from disk and forgets it.
        /// </summary>
        public FileManagerResult RemoveItem(string rootId, string itemId)
        {
            if (!TryGetItem(rootId, itemId, out SyncRoot root, out SyncItem item))
            {
                return FileManagerResult.TargetItemNotFound;
            }
            try
            {
                string path = ItemPath(root, item.FullName);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // The record is dropped even when nothing existed at the path, so removing an item
                // whose file is already gone still gives Success.
                root.SyncItems.TryRemove(itemId, out _);
                Save();
                return FileManagerResult.Success;
            }
            catch (Exception ex)
            {
                return ToResult(ex, nameof(RemoveItem));
            }
        }

        /// <summary>
        /// The item's place on disk, formed as download/blocksync forms it.
        /// </summary>
        public string ItemPath(SyncRoot root, string fullName)
        {
            // The parts are joined with a backslash as they stand: LocalPath "C:\Data" and
            // fullName "a\b.txt" give "C:\Data\a\b.txt".
            return $"{root.LocalPath}\\{fullName}";
        }
        #endregion

        private bool TryGetItem(string rootId, string itemId, out SyncRoot root, out SyncItem item)
        {
            item = null;
            // The item is looked up only when the root exists; a null itemId finds nothing rather
            // than throwing.
            return TryGetRoot(rootId, out root) && root.SyncItems.TryGetValue(itemId ?? string.Empty, out item);
        }

        private FileManagerResult ToResult(Exception ex, string caller)
        {
            LogDebug($"{caller}() -> Failed.", ex);
            // The not-found types derive from IOException, so they are checked first.
            if (ex is FileNotFoundException)
            {
                return FileManagerResult.TargetItemNotFound;
            }
            if (ex is DirectoryNotFoundException)
            {
                return FileManagerResult.DestPathNotFound;
            }
            // These cover malformed or unsupported paths, ArgumentNullException included.
            if (ex is ArgumentException || ex is NotSupportedException)
            {
                return FileManagerResult.InvalidPath;
            }
            // Any other IOException lands here, such as a target that already exists or a file in
            // use.
            if (ex is UnauthorizedAccessException || ex is IOException)
            {
                return FileManagerResult.SystemDenied;
            }
            // Only exceptions outside the kinds above are logged as critical.
            LogCritical($"{caller}() -> Error occurs.", ex);
            return FileManagerResult.SystemError;
        }

        private void Save()
        {
            lock (_lock)
            {
                // The lock keeps two saves from writing the entry at once; the dictionaries
                // themselves change outside it, and each save writes all roots and items.
                ConfigureManager.Instance.SetConfig(SyncSection, RootsKey, JsonConvert.SerializeObject(SyncRoots));
            }
        }
    }
}
