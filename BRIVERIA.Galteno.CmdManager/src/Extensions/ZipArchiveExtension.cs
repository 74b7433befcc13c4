using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;

namespace BRIVERIA.Galteno.Extensions
{
    public static class ZipArchiveExtension
    {
        public static void CreateEntryFromAny(this ZipArchive archive, string sourceFullPath, string entryName = "", CompressionLevel level = CompressionLevel.Fastest)
        {
            // Trailing separators are trimmed so GetFileName returns the last folder's own name.
            sourceFullPath = sourceFullPath.TrimEnd('\\', '/');

            if (entryName == "")
            {
                entryName = Path.GetFileName(sourceFullPath);
            }

            // A path that is neither an existing file nor an existing directory adds nothing and
            // raises no error.
            if (File.Exists(sourceFullPath))
            {
                var entry = archive.CreateEntry(entryName, level);
                // FileShare.ReadWrite lets a file that another process holds open for writing
                // still be read.
                using (Stream stream = entry.Open())
                using (FileStream fs = new FileStream(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.CopyTo(stream);
                }
            }
            else if (Directory.Exists(sourceFullPath))
            {
                archive.CreateEntryFromDirectory(sourceFullPath, entryName, level);
            }
        }

        /// <summary>
        /// Recurses through CreateEntryFromAny for every file and subfolder. An empty directory
        /// contributes no entry at all.
        /// </summary>
        public static void CreateEntryFromDirectory(this ZipArchive archive, string sourceDirPath, string entryName = "", CompressionLevel level = CompressionLevel.Fastest)
        {
            if (entryName == "")
            {
                entryName = Path.GetFileName(sourceDirPath);
            }

            var items = Directory.GetFiles(sourceDirPath).Concat(Directory.GetDirectories(sourceDirPath)).ToArray();
            foreach (var item in items)
            {
                var itemName = Path.GetFileName(item);
                // Zip entry names separate folders with '/' on every system.
                archive.CreateEntryFromAny(item, Path.Combine(entryName, itemName).Replace('\\', '/'), level);
            }
        }
    }
}
