using System;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;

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
        }
    }

    [Flags]
    public enum FileManagerRights
    {
        None = 0,
        Navigate = 1,
        Get = 2,
        Add = 4,
    }

    class RuleManager : GaltenoLog
    {
        private static readonly Lazy<RuleManager> LazyInstance = new Lazy<RuleManager>(() => new RuleManager());

        public static RuleManager Instance => LazyInstance.Value;

        public DefinedData.RuleResult VerifyPermission(DefinedData.FeatureType feature, string cusid, string deviceId) => throw new NotImplementedException();

        public bool CheckFMRightsByCusid(string path, FileManagerRights right, string cusid) => throw new NotImplementedException();

        public FileManagerRule GetFMRuleByCusid(string path, string cusid) => throw new NotImplementedException();

        public bool RemoveFMRuleByCusid(string path, string cusid) => throw new NotImplementedException();

        public bool AddOrUpdateFMRuleByCusid(string path, int rights, bool applyToSubdirectory, string cusid) => throw new NotImplementedException();
    }
}
