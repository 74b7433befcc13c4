/*
 * Static helpers for a file manager that move, copy, delete, rename, create, list, upload, pack
 * and checksum items on the local file system. Failures are caught and turned into a
 * FileManagerResult code, or into null, 0 or an empty string for the helpers that return values.
 * Paths that could collide go through UpdatePathIfAlreadyExist, which appends a numbered suffix.
 * Names the caller supplies for new or renamed items go through CombineWithinDirectory, which
 * rejects any that resolve outside the target folder. Move and rename also re-key per-customer
 * rules in RuleManager to the new location, and listing keeps only children the same customer id
 * may Navigate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.IO.Compression;
using BRIVERIA.Galteno.Extensions;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using BRIVERIA.Galteno.RuleManagement.Utility;

namespace BRIVERIA.Galteno.FileManager.Utility
{
    /// <summary>
    /// Holds no state besides the class name. Every public member is static. Failures that fall
    /// into a named branch are logged with LogDebugStatic, and failures that fall into none are
    /// logged with LogCriticalStatic.
    /// </summary>
    internal class FileMgmtHelper : GaltenoLog
    {
        /// <summary>
        /// Source tag passed to each log call in this class.
        /// </summary>
        private static string classname = "FileMgmtHelper";

        /// <summary>
        /// Moves each file or folder into dirPath and re-keys its customer rule to the new path.
        /// Items are handled one at a time. A missing item only clears itemFound, so the others are
        /// still moved and the call then reports TargetItemNotFound. An exception stops the loop
        /// instead, and items moved before it stay moved. Example: moving "C:\a\x.txt" into "C:\b"
        /// when "C:\b\x.txt" already exists lands at "C:\b/x (0).txt", and the rule follows it
        /// there.
        /// </summary>
        public static FileManagerResult MoveItemsToDirectory(string[] itemPaths, string dirPath, string cusid)
        {
            try
            {
                // Directory.Exists returns false for a null or empty dirPath, so either is
                // reported as DestPathNotFound.
                if (!Directory.Exists(dirPath))
                {
                    throw new DirectoryNotFoundException("Destination directory to be moved to is not found.");
                }
                bool itemFound = true;
                foreach (string itemPath in itemPaths)
                {
                    // Trailing separators and spaces are trimmed. A leading separator is kept:
                    // under Mono it starts every absolute path.
                    string srcPath = itemPath.TrimStart(' ').TrimEnd('\\', '/', ' ');
                    // Trimming the trailing separator matters here. Path.GetFileName of
                    // "/home/u/docs/" would be empty, while "/home/u/docs" gives "docs", which is
                    // then placed under dirPath.
                    string dstPath = Path.Combine(dirPath, Path.GetFileName(srcPath));
                    // When the item already sits in dirPath, source and target are equal. Skipping
                    // UpdatePathIfAlreadyExist in that case keeps the item from finding itself and
                    // being given a "(0)" name.
                    string finalPath = (srcPath == dstPath) ? dstPath : UpdatePathIfAlreadyExist(dstPath);

                    if (File.Exists(srcPath))
                    {
                        // File.Move does not overwrite. finalPath was made unique just before, but
                        // a file created in between makes the move throw IOException, which is
                        // reported as SystemDenied.
                        File.Move(srcPath, finalPath);

                        // The rule is read before it is removed so that its Rights and
                        // ApplyToSubdirectory can be copied to the new key. No rule is created for
                        // items that had none.
                        FileManagerRule rule = RuleManager.Instance.GetFMRuleByCusid(srcPath, cusid);
                        if (rule != null)
                        {
                            LogDebugStatic(null, classname, $"MoveItemsToDirectory() -> Update file rule [{srcPath}] to [{finalPath}].");
                            RuleManager.Instance.RemoveFMRuleByCusid(srcPath, cusid);
                            RuleManager.Instance.AddOrUpdateFMRuleByCusid(finalPath, rule.Rights, rule.ApplyToSubdirectory, cusid);
                        }
                        else
                        {
                            LogDebugStatic(null, classname, $"MoveItemsToDirectory() -> File rule [{srcPath}] not found.");
                        }
                    }
                    else if (Directory.Exists(srcPath))
                    {
                        Directory.Move(srcPath, finalPath);

                        // Directory rules are looked up, removed and added again with a trailing
                        // backslash: under the old path, then under the final one.
                        FileManagerRule rule = RuleManager.Instance.GetFMRuleByCusid($"{srcPath}\\", cusid);
                        if (rule != null)
                        {
                            LogDebugStatic(null, classname, $"MoveItemsToDirectory() -> Update directory rule [{srcPath}\\] to [{finalPath}].");
                            RuleManager.Instance.RemoveFMRuleByCusid($"{srcPath}\\", cusid);
                            RuleManager.Instance.AddOrUpdateFMRuleByCusid($"{finalPath}\\", rule.Rights, rule.ApplyToSubdirectory, cusid);
                        }
                        else
                        {
                            LogDebugStatic(null, classname, $"MoveItemsToDirectory() -> Directory rule [{srcPath}\\] not found.");
                        }
                    }
                    else
                    {
                        itemFound = false;
                    }
                }
                // Checked only after the loop, so a missing item does not block the rest of the
                // batch.
                if (!itemFound)
                {
                    throw new FileNotFoundException("One or more items are not found.");
                }
                return FileManagerResult.Success;
            }
            catch (Exception ex)
            {
                // The tests run from the most specific type to the least.
                // DirectoryNotFoundException and FileNotFoundException both derive from
                // IOException, so testing IOException first would report them as SystemDenied.
                if (ex is DirectoryNotFoundException)
                {
                    LogDebugStatic(ex, classname, "MoveItemsToDirectory() -> Directory(s) is not found.");
                    return FileManagerResult.DestPathNotFound;
                }
                else if (ex is FileNotFoundException)
                {
                    LogDebugStatic(ex, classname, "MoveItemsToDirectory() -> Item(s) is not found.");
                    return FileManagerResult.TargetItemNotFound;
                }
                else if (ex is ArgumentException || ex is NotSupportedException)
                {
                    LogDebugStatic(ex, classname, "MoveItemsToDirectory() -> Path(s) is invalid.");
                    return FileManagerResult.InvalidPath;
                }
                else if (ex is UnauthorizedAccessException || ex is IOException)
                {
                    LogDebugStatic(ex, classname, "MoveItemsToDirectory() -> Access denied by system.");
                    return FileManagerResult.SystemDenied;
                }
                else
                {
                    // Any other exception is logged as critical and returned as SystemError. One
                    // example is the NullReferenceException raised by a null entry in itemPaths.
                    LogCriticalStatic(ex, classname, "MoveItemsToDirectory() -> Error occurs.");
                    return FileManagerResult.SystemError;
                }
            }
        }

        /// <summary>
        /// Copies each file or folder into dirPath, always under a name made unique first. Copying
        /// an item into its own folder therefore creates a numbered duplicate: "C:\d\a.txt" copied
        /// into "C:\d" becomes "C:\d/a (0).txt". Folders are copied in full by
        /// CopyDirectoryRecursively. No customer id is taken and no rule is added for the copies.
        /// As in the move, missing items are skipped and reported after the loop, while an
        /// exception halts the batch part way.
        /// </summary>
        public static FileManagerResult CopyItemsToDirectory(string[] itemPaths, string dirPath)
        {
            try
            {
                if (!Directory.Exists(dirPath))
                {
                    throw new DirectoryNotFoundException("Destination directory to be copied to is not found.");
                }
                bool itemFound = true;
                foreach (string itemPath in itemPaths)
                {
                    string srcPath = itemPath.TrimStart(' ').TrimEnd('\\', '/', ' ');
                    string dstPath = UpdatePathIfAlreadyExist(Path.Combine(dirPath, Path.GetFileName(srcPath)));

                    if (File.Exists(srcPath))
                    {
                        File.Copy(srcPath, dstPath);
                    }
                    else if (Directory.Exists(srcPath))
                    {
                        CopyDirectoryRecursively(srcPath, dstPath);
                    }
                    else
                    {
                        itemFound = false;
                    }
                }
                if (!itemFound)
                {
                    throw new FileNotFoundException("One or more items are not found.");
                }
                return FileManagerResult.Success;
            }
            catch (Exception ex)
            {
                if (ex is DirectoryNotFoundException)
                {
                    LogDebugStatic(ex, classname, "CopyItemsToDirectory() -> Directory(s) is not found.");
                    return FileManagerResult.DestPathNotFound;
                }
                else if (ex is FileNotFoundException)
                {
                    LogDebugStatic(ex, classname, "CopyItemsToDirectory() -> Item(s) is not found.");
                    return FileManagerResult.TargetItemNotFound;
                }
                else if (ex is ArgumentException || ex is NotSupportedException)
                {
                    LogDebugStatic(ex, classname, "CopyItemsToDirectory() -> Path(s) is invalid.");
                    return FileManagerResult.InvalidPath;
                }
                else if (ex is UnauthorizedAccessException || ex is IOException || ex is SecurityException)
                {
                    LogDebugStatic(ex, classname, "CopyItemsToDirectory() -> Access denied by system.");
                    return FileManagerResult.SystemDenied;
                }
                else
                {
                    LogCriticalStatic(ex, classname, "CopyItemsToDirectory() -> Error occurs.");
                    return FileManagerResult.SystemError;
                }
            }
        }

        /// <summary>
        /// Deletes each path exactly as given, with no trimming. Existing items are deleted even
        /// when others in the array are missing; the missing ones only turn the result into
        /// TargetItemNotFound at the end. Rules held by RuleManager for the deleted paths are not
        /// touched.
        /// </summary>
        public static FileManagerResult DeleteItems(string[] itemPaths)
        {
            try
            {
                bool itemFound = true;
                foreach (string itemPath in itemPaths)
                {
                    if (File.Exists(itemPath))
                    {
                        File.Delete(itemPath);
                    }
                    else if (Directory.Exists(itemPath))
                    {
                        // Passing true also removes all files and subfolders inside. Without it, a
                        // non-empty folder would throw IOException.
                        Directory.Delete(itemPath, true);
                    }
                    else
                    {
                        itemFound = false;
                    }
                }
                if (!itemFound)
                {
                    throw new FileNotFoundException("One or more items are not found.");
                }
                return FileManagerResult.Success;
            }
            catch (Exception ex)
            {
                // There is no destination folder in this method, so a DirectoryNotFoundException
                // here counts as a missing item.
                if (ex is DirectoryNotFoundException || ex is FileNotFoundException)
                {
                    LogDebugStatic(ex, classname, "DeleteItems() -> Item(s) is not found.");
                    return FileManagerResult.TargetItemNotFound;
                }
                else if (ex is ArgumentException || ex is NotSupportedException)
                {
                    LogDebugStatic(ex, classname, "DeleteItems() -> Path(s) is invalid.");
                    return FileManagerResult.InvalidPath;
                }
                else if (ex is UnauthorizedAccessException || ex is IOException)
                {
                    LogDebugStatic(ex, classname, "DeleteItems() -> Access denied by system.");
                    return FileManagerResult.SystemDenied;
                }
                else
                {
                    LogCriticalStatic(ex, classname, "DeleteItems() -> Error occurs.");
                    return FileManagerResult.SystemError;
                }
            }
        }

        /// <summary>
        /// Renames a file or folder within its current parent folder. newName is stripped of
        /// surrounding separators and spaces and must then resolve inside that parent. An absolute
        /// path, or "..\x" (which resolves next to the parent), is rejected with ArgumentException
        /// and reported as InvalidPath. If the new name is taken, a numbered suffix is added:
        /// renaming "C:\d\a.txt" to "b.txt" when "b.txt" exists gives "C:\d/b (0).txt".
        /// </summary>
        public static FileManagerResult RenameItem(string itemPath, string newName, string cusid)
        {
            try
            {
                // Path.GetDirectoryName returns null for a root such as "C:\". Path.Combine then
                // throws ArgumentNullException, which is reported as InvalidPath.
                string dstPath = CombineWithinDirectory(Path.GetDirectoryName(itemPath), newName.Trim('\\', '/', ' '));
                // Renaming an item to its current name leaves finalPath equal to itemPath rather
                // than producing a suffixed variant of it.
                string finalPath = (itemPath == dstPath) ? dstPath : UpdatePathIfAlreadyExist(dstPath);

                if (File.Exists(itemPath))
                {
                    File.Move(itemPath, finalPath);

                    FileManagerRule rule = RuleManager.Instance.GetFMRuleByCusid(itemPath, cusid);
                    if (rule != null)
                    {
                        LogDebugStatic(null, classname, $"RenameItem() -> Update file rule [{itemPath}] to [{finalPath}].");
                        RuleManager.Instance.RemoveFMRuleByCusid(itemPath, cusid);
                        RuleManager.Instance.AddOrUpdateFMRuleByCusid(finalPath, rule.Rights, rule.ApplyToSubdirectory, cusid);
                    }
                    else
                    {
                        LogDebugStatic(null, classname, $"RenameItem() -> File rule [{itemPath}] not found.");
                    }
                }
                else if (Directory.Exists(itemPath))
                {
                    Directory.Move(itemPath, finalPath);

                    // The directory rule is looked up under itemPath exactly as passed, with no
                    // trailing backslash appended. It is re-added under finalPath in the same
                    // form.
                    FileManagerRule rule = RuleManager.Instance.GetFMRuleByCusid(itemPath, cusid);
                    if (rule != null)
                    {
                        LogDebugStatic(null, classname, $"RenameItem() -> Update directory rule [{itemPath}] to [{finalPath}].");
                        RuleManager.Instance.RemoveFMRuleByCusid(itemPath, cusid);
                        RuleManager.Instance.AddOrUpdateFMRuleByCusid(finalPath, rule.Rights, rule.ApplyToSubdirectory, cusid);
                    }
                    else
                    {
                        LogDebugStatic(null, classname, $"RenameItem() -> Directory rule [{itemPath}] not found.");
                    }
                }
                else
                {
                    // FileNotFoundException is raised for a missing folder as well, so both cases
                    // map to TargetItemNotFound.
                    throw new FileNotFoundException("One or more items are not found.");
                }
                return FileManagerResult.Success;
            }
            catch (Exception ex)
            {
                if (ex is DirectoryNotFoundException || ex is FileNotFoundException)
                {
                    LogDebugStatic(ex, classname, "RenameItem() -> Item is not found.");
                    return FileManagerResult.TargetItemNotFound;
                }
                else if (ex is ArgumentException || ex is NotSupportedException)
                {
                    LogDebugStatic(ex, classname, "RenameItem() -> Path is invalid.");
                    return FileManagerResult.InvalidPath;
                }
                else if (ex is UnauthorizedAccessException || ex is IOException)
                {
                    LogDebugStatic(ex, classname, "RenameItem() -> Access denied by system.");
                    return FileManagerResult.SystemDenied;
                }
                else
                {
                    LogCriticalStatic(ex, classname, "RenameItem() -> Error occurs.");
                    return FileManagerResult.SystemError;
                }
            }
        }

        /// <summary>
        /// Creates a new folder named folderName inside dirPath. The name is trimmed of surrounding
        /// separators and spaces and refused if it resolves outside dirPath. A taken name gets a
        /// numbered suffix: "New" in a folder that already has "New" becomes "New (0)".
        /// </summary>
        public static FileManagerResult CreateFolderToDirectory(string folderName, string dirPath)
        {
            try
            {
                if (!Directory.Exists(dirPath))
                {
                    throw new DirectoryNotFoundException("Destination directory is not found.");
                }
                // A name that is empty after trimming combines to dirPath itself.
                // CombineWithinDirectory rejects that, so the result is InvalidPath.
                folderName = folderName.Trim('\\', '/', ' ');
                // UpdatePathIfAlreadyExist returns null when it fails. CreateDirectory(null) then
                // throws ArgumentNullException, which is reported as InvalidPath.
                Directory.CreateDirectory(UpdatePathIfAlreadyExist(CombineWithinDirectory(dirPath, folderName)));
                return FileManagerResult.Success;
            }
            catch (Exception ex)
            {
                if (ex is DirectoryNotFoundException)
                {
                    LogDebugStatic(ex, classname, "CreateFolderToDirectory() -> Path is not found.");
                    return FileManagerResult.DestPathNotFound;
                }
                else if (ex is ArgumentException || ex is NotSupportedException)
                {
                    LogDebugStatic(ex, classname, "CreateFolderToDirectory() -> The folder name is invalid.");
                    return FileManagerResult.InvalidPath;
                }
                else if (ex is UnauthorizedAccessException || ex is IOException)
                {
                    LogDebugStatic(ex, classname, "CreateFolderToDirectory() -> Access denied by system.");
                    return FileManagerResult.SystemDenied;
                }
                else
                {
                    LogCriticalStatic(ex, classname, "CreateFolderToDirectory() -> Error occurs.");
                    return FileManagerResult.SystemError;
                }
            }
        }

        /// <summary>
        /// Returns one page of a folder's contents for a customer. The page holds children the
        /// customer may Navigate, minus hidden and system items, ordered and then cut to offset and
        /// limit; an empty dirPath lists drives instead. container is assigned before the try, so
        /// PathItems stays null on any failure. TotalCount counts visible items before paging, and
        /// ItemsCount counts those returned. Example: 25 visible items with offset 20 and limit 10
        /// give TotalCount 25 and 5 items. A limit of 0 means no upper bound.
        /// </summary>
        public static FileManagerResult GetItemsInDirectory(string dirPath, OrderType order, int limit, int offset, out PathItemsContainer container, string cusid)
        {
            container = new PathItemsContainer()
            {
                Limit = limit,
                Offset = offset,
                TotalCount = 0,
                Order = order,
                ItemsCount = 0,
                PathItems = null
            };
            try
            {
                List<PathItem> pathItems = null;

                // Only the empty string selects the drive list. A null dirPath takes the else
                // branch, where Directory.GetFiles throws ArgumentNullException and the result is
                // InvalidPath.
                if (dirPath == string.Empty)
                {
                    // Get all drive path
                    pathItems = new List<PathItem>();
                    DriveInfo[] allDrives = DriveInfo.GetDrives();
                    foreach (DriveInfo d in allDrives)
                    {
                        // Only ready fixed, removable and RAM drives are listed; network and
                        // optical drives are left out. Drive entries are not checked against the
                        // customer's rights and are not sorted by order.
                        if (d.DriveType == DriveType.Fixed ||
                            d.DriveType == DriveType.Removable ||
                            d.DriveType == DriveType.Ram)
                        {
                            // IsReady is tested first because reading VolumeLabel or the root
                            // folder of a drive that is not ready throws.
                            if (d.IsReady == true)
                            {
                                // Shows both label and drive name: label "Data" on "D:\" becomes
                                // "Data (D:)".
                                pathItems.Add(
                                new PathItem()
                                {
                                    Name = d.VolumeLabel + " (" + d.Name.Trim('\\', '/') + ")",
                                    AbsolutePath = d.Name,
                                    IsDirectory = true,
                                    Size = 0,
                                    ModifiedTime = d.RootDirectory.LastWriteTime
                                });
                            }
                        }
                    }
                }
                else
                {
                    List<PathItem> fileItems = new List<PathItem>();
                    List<PathItem> dirItems;
                    // A missing dirPath throws DirectoryNotFoundException, reported as
                    // TargetItemNotFound. An unreadable one throws UnauthorizedAccessException,
                    // reported as SystemDenied.
                    string[] files = Directory.GetFiles(dirPath);
                    string[] dirs = Directory.GetDirectories(dirPath);
                    foreach (string s in files)
                    {
                        // Children without the Navigate right for this customer are left out of
                        // both the page and TotalCount.
                        if(RuleManager.Instance.CheckFMRightsByCusid(s, FileManagerRights.Navigate, cusid))
                        {
                            // GetItemByPath returns null for hidden or system items and for
                            // entries removed since the listing, so those are dropped as well.
                            PathItem item = GetItemByPath(s);
                            if (item != null)
                            {
                                fileItems.Add(item);
                            }
                        }
                    }
                    dirItems = new List<PathItem>();
                    foreach (string d in dirs)
                    {
                        if (RuleManager.Instance.CheckFMRightsByCusid(d, FileManagerRights.Navigate, cusid))
                        {
                            PathItem item = GetItemByPath(d);
                            if (item != null)
                            {
                                dirItems.Add(item);
                            }
                        }
                    }
                    // GetItemListWithOrder returns null for an order it does not handle. The
                    // Count() call below then throws ArgumentNullException, which is reported as
                    // InvalidPath.
                    pathItems = GetItemListWithOrder(fileItems, dirItems, order);
                }
                container.TotalCount = pathItems.Count();
                // An offset equal to TotalCount passes and yields an empty page; only a larger
                // offset throws. OverflowException matches none of the named branches below, so it
                // is logged as critical and returned as SystemError.
                if (container.TotalCount >= offset)
                {
                    PathItem[] limitItems = null;
                    if (limit == 0)
                    {
                        limitItems = pathItems.Skip(offset).ToArray();
                    }
                    else
                    {
                        limitItems = pathItems.Skip(offset).Take(limit).ToArray();
                    }
                    container.PathItems = limitItems;
                    container.ItemsCount = limitItems.Length;
                }
                else
                {
                    throw new OverflowException("Offset is greater than the number of items.");
                }
                return FileManagerResult.Success;
            }
            catch (Exception ex)
            {
                if (ex is DirectoryNotFoundException)
                {
                    LogDebugStatic(ex, classname, "GetItemsInDirectory() -> Directory is not found.");
                    return FileManagerResult.TargetItemNotFound;
                }
                else if (ex is InvalidDataException || ex is ArgumentException || ex is NotSupportedException)
                {
                    LogDebugStatic(ex, classname, "GetItemsInDirectory() -> Path is invalid.");
                    return FileManagerResult.InvalidPath;
                }
                else if (ex is UnauthorizedAccessException || ex is IOException)
                {
                    LogDebugStatic(ex, classname, "GetItemsInDirectory() -> Access denied by system.");
                    return FileManagerResult.SystemDenied;
                }
                else
                {
                    LogCriticalStatic(ex, classname, "GetItemsInDirectory() -> Error occurs.");
                    return FileManagerResult.SystemError;
                }
            }
        }

        /// <summary>
        /// Saves an uploaded stream as a new file in dirPath. The name is trimmed and must resolve
        /// inside dirPath. A taken name gets a numbered suffix: "a.txt" beside an existing "a.txt"
        /// becomes "dir/a (0).txt". Content is copied from newFileStream's current position to its
        /// end, and newFileStream is neither rewound nor disposed here.
        /// </summary>
        public static async Task<FileManagerResult> AddFileToDirectory(string fileName, string dirPath, Stream newFileStream)
        {
            try
            {
                if (!Directory.Exists(dirPath))
                {
                    throw new DirectoryNotFoundException("Destination directory to be added file is not found.");
                }
                fileName = fileName.Trim('\\', '/', ' ');
                string fullPath = UpdatePathIfAlreadyExist(CombineWithinDirectory(dirPath, fileName));
                // FileMode.CreateNew never overwrites. If a file appears at fullPath after the
                // name check, the constructor throws IOException and the result is SystemDenied. A
                // copy that fails part way leaves the partly written file in place, because the
                // catch does not remove it.
                using (var saveFileStream = new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write))
                {
                    await newFileStream.CopyToAsync(saveFileStream);
                }
                return FileManagerResult.Success;
            }
            catch (Exception ex)
            {
                if (ex is DirectoryNotFoundException)
                {
                    LogDebugStatic(ex, classname, "AddFileToDirectory() -> Directory is not found.");
                    return FileManagerResult.DestPathNotFound;
                }
                else if (ex is ArgumentException || ex is NotSupportedException)
                {
                    LogDebugStatic(ex, classname, "AddFileToDirectory() -> Path is invalid.");
                    return FileManagerResult.InvalidPath;
                }
                else if (ex is UnauthorizedAccessException || ex is SecurityException || ex is IOException)
                {
                    LogDebugStatic(ex, classname, "AddFileToDirectory() -> Access denied.");
                    return FileManagerResult.SystemDenied;
                }
                else
                {
                    LogCriticalStatic(ex, classname, "AddFileToDirectory() -> Error occurs.");
                    return FileManagerResult.SystemError;
                }
            }
        }

        /// <summary>
        /// Writes the requested items into packStream, then rewinds it and reports its length in
        /// packSize. packStream must support Seek and Length, and it stays open for the caller. On
        /// failure packSize is 0, but any bytes already written remain in packStream.
        /// </summary>
        public static FileManagerResult PackItemsIntoFileBinary(string[] itemPaths, Stream packStream, out long packSize)
        {
            try
            {
                // A single file is sent as its raw bytes, not zipped. A single folder, or two or
                // more items, go into a zip archive.
                if (itemPaths.Length == 1 && !Directory.Exists(itemPaths[0]))
                {
                    // A single path that is neither a folder nor an existing file fails here with
                    // FileNotFoundException, reported as TargetItemNotFound.
                    using (FileStream fileStream = new FileStream(itemPaths[0], FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        fileStream.CopyTo(packStream);
                    }
                }
                else
                {
                    // leaveOpen set to true keeps packStream open after the archive is disposed.
                    // Disposing the archive at the end of the using block writes its closing
                    // records, which is why Seek and Length come after it. An empty itemPaths
                    // array also reaches this branch and yields an archive with no entries.
                    using (var zipArchive = new ZipArchive(packStream, ZipArchiveMode.Create, true))
                    {
                        foreach (string itemPath in itemPaths)
                        {
                            // Every item, file or folder, is added through
                            // ZipArchiveExtension.CreateEntryFromAny at the fastest compression
                            // level.
                            ZipArchiveExtension.CreateEntryFromAny(zipArchive, itemPath, string.Empty, CompressionLevel.Fastest);
                        }
                    }
                }
                packStream.Seek(0, SeekOrigin.Begin);
                packSize = packStream.Length;
                return FileManagerResult.Success;
            }
            catch (Exception ex)
            {
                packSize = 0;
                if (ex is FileNotFoundException || ex is DirectoryNotFoundException)
                {
                    LogDebugStatic(ex, classname, "PackItemsIntoFileBinary() -> Item(s) is not found.");
                    return FileManagerResult.TargetItemNotFound;
                }
                else if (ex is UnauthorizedAccessException || ex is IOException || ex is SecurityException)
                {
                    LogDebugStatic(ex, classname, "PackItemsIntoFileBinary() -> Access denied.");
                    return FileManagerResult.SystemDenied;
                }
                else
                {
                    LogCriticalStatic(ex, classname, "PackItemsIntoFileBinary() -> Error occurs.");
                    return FileManagerResult.SystemError;
                }
            }
        }

        /// <summary>
        /// Returns path unchanged when nothing exists there; otherwise it returns the first free
        /// numbered variant, counting from 0. File names keep their extension after the suffix and
        /// are joined to their folder with a forward slash: a taken "C:\d\a.txt" gives "C:\d/a
        /// (0).txt", then "C:\d/a (1).txt" if that is taken too. Both loops share counter. The name
        /// is only known to be free at the moment of the check. Any exception is logged as critical
        /// and null is returned.
        /// </summary>
        public static string UpdatePathIfAlreadyExist(string path)
        {
            try
            {
                int counter = 0;
                string correctPath = path;
                while (File.Exists(correctPath))
                {
                    correctPath = Path.GetDirectoryName(path) + "/" +
                    Path.GetFileNameWithoutExtension(path) + string.Format(" ({0})", counter++) + Path.GetExtension(path);
                }
                while (Directory.Exists(correctPath))
                {
                    // Folder names get the suffix at the end, for example "C:\d\x" becomes "C:\d\x
                    // (0)". Trimming also removes any trailing separator; a leading one starts
                    // an absolute path under Mono and is kept.
                    correctPath = string.Format("{0} ({1})", path.TrimStart(' ').TrimEnd('\\', '/', ' '), counter++);
                }
                return correctPath;
            }
            catch (Exception ex)
            {
                LogCriticalStatic(ex, classname, "UpdatePathIfAlreadyExist() -> Error occurs.");
                return null;
            }
        }

        /// <summary>
        /// Joins name to dirPath and throws ArgumentException unless the full result lies strictly
        /// below dirPath. The base gets exactly one trailing separator, so a sibling such as
        /// "C:\data2\x" does not count as inside "C:\data", and a name that resolves to dirPath
        /// itself also fails. Example: "..\e" under "C:\d" resolves to "C:\e" and is rejected. The
        /// comparison ignores case, and the combined path is returned unresolved rather than as the
        /// full path.
        /// </summary>
        private static string CombineWithinDirectory(string dirPath, string name)
        {
            string combined = Path.Combine(dirPath, name);
            string basePath = Path.GetFullPath(dirPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(combined).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Name must refer to an item inside the destination directory.");
            }
            return combined;
        }

        /// <summary>
        /// Returns the total byte length of every file under dirPath at any depth; folders
        /// themselves add nothing. Any failure, including one unreadable subfolder, makes the whole
        /// result 0 instead of a partial sum, and the failure is logged as critical.
        /// </summary>
        public static long GetDirectorySize(string dirPath)
        {
            try
            {
                return GetDirectorySize(new DirectoryInfo(dirPath));
            }
            catch (Exception ex)
            {
                LogCriticalStatic(ex, classname, "GetDirectorySize() -> Error occurs.");
                return 0;
            }
        }

        /// <summary>
        /// Builds the listing entry for one path, checking for a file first. Returns null when the
        /// item is hidden, is a system item, or no longer exists. Folders get Size 0 and a null
        /// Extension, which shapes how the type and size orders place them.
        /// </summary>
        private static PathItem GetItemByPath(string path)
        {
            if (File.Exists(path))
            {
                FileInfo info = new FileInfo(path);
                if (info.Attributes.HasFlag(FileAttributes.Hidden) ||
                    info.Attributes.HasFlag(FileAttributes.System))
                {
                    return null;
                }
                return new PathItem()
                {
                    AbsolutePath = path,
                    IsDirectory = false,
                    Name = info.Name,
                    Extension = info.Extension,
                    Size = info.Length,
                    ModifiedTime = info.LastWriteTime
                };
            }
            else if (Directory.Exists(path))
            {
                DirectoryInfo info = new DirectoryInfo(path);
                if (info.Attributes.HasFlag(FileAttributes.Hidden) ||
                    info.Attributes.HasFlag(FileAttributes.System))
                {
                    return null;
                }
                return new PathItem()
                {
                    AbsolutePath = path,
                    IsDirectory = true,
                    Name = info.Name,
                    Extension = null,
                    Size = 0,
                    ModifiedTime = info.LastWriteTime
                };
            }
            return null;
        }

        /// <summary>
        /// Recursive worker for the public overload. It sums this folder's file lengths, then adds
        /// each subfolder's total. Exceptions are not caught here; they pass up to the public
        /// overload.
        /// </summary>
        private static long GetDirectorySize(DirectoryInfo dirInfo)
        {
            // Add file sizes.
            FileInfo[] fileInfos = dirInfo.GetFiles();
            long size = 0;
            foreach (FileInfo info in fileInfos)
            {
                size += info.Length;
            }
            // Add subdirectory sizes.
            DirectoryInfo[] subDirInfos = dirInfo.GetDirectories();
            foreach (DirectoryInfo subDirInfo in subDirInfos)
            {
                size += GetDirectorySize(subDirInfo);
            }
            return size;
        }

        /// <summary>
        /// Sorts files and folders separately by the chosen key, then joins them. The folder block
        /// comes first for ascending orders and last for descending ones. All folders share Size 0
        /// and a null Extension, so under the size and type orders they keep their listing order
        /// among themselves, because OrderBy is stable. Names sort with the default culture-aware
        /// string comparer. Any order not listed returns null.
        /// </summary>
        private static List<PathItem> GetItemListWithOrder(List<PathItem> fileItems, List<PathItem> dirItems, OrderType order)
        {
            switch (order)
            {
                case OrderType.AscByName:
                    fileItems = fileItems.OrderBy(x => x.Name).ToList<PathItem>();
                    dirItems = dirItems.OrderBy(x => x.Name).ToList<PathItem>();
                    return dirItems.Concat(fileItems).ToList<PathItem>();
                case OrderType.AscByType:
                    fileItems = fileItems.OrderBy(x => x.Extension).ToList<PathItem>();
                    dirItems = dirItems.OrderBy(x => x.Extension).ToList<PathItem>();
                    return dirItems.Concat(fileItems).ToList<PathItem>();
                case OrderType.AscByDate:
                    fileItems = fileItems.OrderBy(x => x.ModifiedTime).ToList<PathItem>();
                    dirItems = dirItems.OrderBy(x => x.ModifiedTime).ToList<PathItem>();
                    return dirItems.Concat(fileItems).ToList<PathItem>();
                case OrderType.AscBySize:
                    fileItems = fileItems.OrderBy(x => x.Size).ToList<PathItem>();
                    dirItems = dirItems.OrderBy(x => x.Size).ToList<PathItem>();
                    return dirItems.Concat(fileItems).ToList<PathItem>();

                case OrderType.DescByName:
                    fileItems = fileItems.OrderByDescending(x => x.Name).ToList<PathItem>();
                    dirItems = dirItems.OrderByDescending(x => x.Name).ToList<PathItem>();
                    return fileItems.Concat(dirItems).ToList<PathItem>();
                case OrderType.DescByType:
                    fileItems = fileItems.OrderByDescending(x => x.Extension).ToList<PathItem>();
                    dirItems = dirItems.OrderByDescending(x => x.Extension).ToList<PathItem>();
                    return fileItems.Concat(dirItems).ToList<PathItem>();
                case OrderType.DescByDate:
                    fileItems = fileItems.OrderByDescending(x => x.ModifiedTime).ToList<PathItem>();
                    dirItems = dirItems.OrderByDescending(x => x.ModifiedTime).ToList<PathItem>();
                    return fileItems.Concat(dirItems).ToList<PathItem>();
                case OrderType.DescBySize:
                    fileItems = fileItems.OrderByDescending(x => x.Size).ToList<PathItem>();
                    dirItems = dirItems.OrderByDescending(x => x.Size).ToList<PathItem>();
                    return fileItems.Concat(dirItems).ToList<PathItem>();

                default:
                    return null;
            }
        }

        /// <summary>
        /// Computes the MD5 of stream from offset to its end, reading in 4 MiB chunks, and returns
        /// it as uppercase hex with no separators: bytes 0A FF give "0AFF". The last chunk is
        /// detected when Position reaches Length after a read, and it goes to TransformFinalBlock
        /// with its real byte count. An offset at the end hashes no bytes and returns the MD5 of
        /// empty input. The stream is left at its end. Cancellation, like any other failure, is
        /// caught, logged at debug level and returns an empty string.
        /// </summary>
        public static async Task<string> CalculateChecksum(FileStream stream, long offset, CancellationToken cancelToken)
        {
            try
            {
                byte[] buffer = new byte[4194304];
                stream.Seek(offset, SeekOrigin.Begin);
                using (MD5 md5 = MD5.Create())
                {
                    while (true)
                    {
                        cancelToken.ThrowIfCancellationRequested();
                        int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                        if (stream.Position == stream.Length)
                        {
                            md5.TransformFinalBlock(buffer, 0, read);
                            break;
                        }
                        offset += md5.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
                    }
                    return BitConverter.ToString(md5.Hash).Replace("-", "");
                }
            }
            catch (Exception ex)
            {
                LogDebugStatic(ex, classname, $"CalculateChecksum() -> Failed to calculate checksum of [{stream.Name}].");
                return string.Empty;
            }
        }

        /// <summary>
        /// Creates the destination folder, then fills it from srcDirPath through the DirectoryInfo
        /// overload. Create does nothing if the folder already exists, but copied files never
        /// overwrite, so an existing file with the same name makes the copy throw IOException.
        /// </summary>
        private static void CopyDirectoryRecursively(string srcDirPath, string dstDirPath)
        {
            DirectoryInfo srcDirInfo = new DirectoryInfo(srcDirPath);
            DirectoryInfo dstDirInfo = new DirectoryInfo(dstDirPath);
            LogDebugStatic(null, classname, $"CopyDirectoryRecursively() -> Create directory [{dstDirInfo.FullName}]");
            dstDirInfo.Create();
            CopyDirectoryRecursively(srcDirInfo, dstDirInfo);
        }

        /// <summary>
        /// Copies depth first. For each subfolder it creates the matching folder under dstDirInfo
        /// and recurses into it, then copies this folder's files. Exceptions pass up to
        /// CopyItemsToDirectory, which maps them to a result; anything copied before the failure
        /// stays.
        /// </summary>
        private static void CopyDirectoryRecursively(DirectoryInfo srcDirInfo, DirectoryInfo dstDirInfo)
        {
            foreach (DirectoryInfo subSrcDirInfo in srcDirInfo.GetDirectories())
            {
                LogDebugStatic(null, classname, $"CopyDirectoryRecursively() -> Create directory [{dstDirInfo.FullName}\\{subSrcDirInfo.Name}]");
                CopyDirectoryRecursively(subSrcDirInfo, dstDirInfo.CreateSubdirectory(subSrcDirInfo.Name));
            }
            foreach (FileInfo srcFileInfo in srcDirInfo.GetFiles())
            {
                LogDebugStatic(null, classname, $"CopyDirectoryRecursively() -> Copy file [{srcFileInfo.Name}] to [{dstDirInfo.FullName}\\{srcFileInfo.Name}]");
                srcFileInfo.CopyTo(Path.Combine(dstDirInfo.FullName, srcFileInfo.Name));
            }
        }
    }
}
