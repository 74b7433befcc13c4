using System;

namespace BRIVERIA.Galteno.RuleManagement.Utility
{
    public static class DefinedData
    {
        public enum FeatureType
        {
            FileManager = 0,
        }

        public enum RuleResult
        {
            Success = 0,
            PermissionDenied,
        }
    }

    /// <summary>
    /// What a file manager rule lets another account do with a path.
    /// </summary>
    [Flags]
    public enum FileManagerRights
    {
        None = 0,
        Navigate = 1,
        Get = 2,
        Add = 4,
        Modify = 8,
    }
}
