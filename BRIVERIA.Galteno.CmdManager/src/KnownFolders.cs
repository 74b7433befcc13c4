using System;
using System.IO;

namespace BRIVERIA.Galteno
{
    public enum KnownFolder
    {
        ProgramData,
        Downloads,
        UserProfiles,
    }

    /// <summary>
    /// The folders of the system that Galteno keeps its data in or transfers files to.
    /// </summary>
    public static class KnownFolders
    {
        public static string GetPath(KnownFolder folder)
        {
            switch (folder)
            {
                case KnownFolder.ProgramData:
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                case KnownFolder.Downloads:
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                default:
                    // The folder that holds every user's profile.
                    return Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            }
        }

        /// <summary>
        /// No folder is redirected here, so the default path is the current one.
        /// </summary>
        public static string GetDefaultPath(KnownFolder folder)
        {
            return GetPath(folder);
        }
    }
}
