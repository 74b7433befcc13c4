using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRIVERIA.Galteno.FileManager.Utility.DefinedData;
using Newtonsoft.Json;
using static BRIVERIA.Galteno.RuleManagement.Utility.DefinedData;

namespace BRIVERIA.Galteno.RuleManagement.Utility
{
    /// <summary>
    /// The file manager rules the provider gave other accounts, kept per cusid in the configuration.
    /// The provider's own cusid has every right; another cusid has the rights its rules give, a rule
    /// with ApplyToSubdirectory covering what lies below its path.
    /// </summary>
    class RuleManager : GaltenoLog
    {
        private static readonly Lazy<RuleManager> LazyInstance = new Lazy<RuleManager>(() => new RuleManager());

        public static RuleManager Instance => LazyInstance.Value;

        private const string RuleSection = "FileManagerRules";

        private readonly object _lock = new object();

        private RuleManager() { }

        /// <summary>
        /// Whether the account may use the feature at all: the provider always, another account
        /// once it has a rule.
        /// </summary>
        public RuleResult VerifyPermission(FeatureType feature, string cusid, string deviceId)
        {
            if (IsProvider(cusid) || LoadRules(cusid).Rules.Count > 0)
            {
                return RuleResult.Success;
            }
            LogDebug($"VerifyPermission() -> [{cusid}] of device [{deviceId}] has no rule for [{feature}].");
            return RuleResult.PermissionDenied;
        }

        /// <summary>
        /// Whether the account has the right on the path: the rule of the path itself decides,
        /// else the nearest rule above it that applies to subdirectories.
        /// </summary>
        public bool CheckFMRightsByCusid(string path, FileManagerRights right, string cusid)
        {
            if (IsProvider(cusid))
            {
                return true;
            }
            string target = Normalize(path);
            FileManagerRule rule = LoadRules(cusid).Rules
                .Where(r => string.Equals(Normalize(r.Path), target, StringComparison.OrdinalIgnoreCase) ||
                            (r.ApplyToSubdirectory && target.StartsWith(Normalize(r.Path) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(r => Normalize(r.Path).Length)
                .FirstOrDefault();
            return rule != null && ((FileManagerRights)rule.Rights & right) == right;
        }

        public FileManagerRule GetFMRuleByCusid(string path, string cusid)
        {
            return LoadRules(cusid).Rules.FirstOrDefault(r => string.Equals(Normalize(r.Path), Normalize(path), StringComparison.OrdinalIgnoreCase));
        }

        public bool RemoveFMRuleByCusid(string path, string cusid)
        {
            lock (_lock)
            {
                FileManagerRules rules = LoadRules(cusid);
                bool removed = rules.Rules.RemoveAll(r => string.Equals(Normalize(r.Path), Normalize(path), StringComparison.OrdinalIgnoreCase)) > 0;
                SaveRules(cusid, rules);
                return removed;
            }
        }

        public bool AddOrUpdateFMRuleByCusid(string path, int rights, bool applyToSubdirectory, string cusid)
        {
            lock (_lock)
            {
                FileManagerRules rules = LoadRules(cusid);
                rules.Rules.RemoveAll(r => string.Equals(Normalize(r.Path), Normalize(path), StringComparison.OrdinalIgnoreCase));
                rules.Rules.Add(new FileManagerRule
                {
                    Path = path,
                    Rights = rights,
                    ApplyToSubdirectory = applyToSubdirectory,
                    IsDirectory = Directory.Exists(path),
                });
                SaveRules(cusid, rules);
                return true;
            }
        }

        private bool IsProvider(string cusid)
        {
            return !string.IsNullOrEmpty(cusid) && cusid == Core.Instance.Cusid;
        }

        private FileManagerRules LoadRules(string cusid)
        {
            string json = ConfigureManager.Instance.GetConfig(RuleSection, cusid ?? string.Empty);
            FileManagerRules rules = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<FileManagerRules>(json);
            if (rules?.Rules == null)
            {
                rules = new FileManagerRules { Rev = "0", Rules = new List<FileManagerRule>() };
            }
            return rules;
        }

        private void SaveRules(string cusid, FileManagerRules rules)
        {
            // Each change makes a new revision of the account's rules.
            rules.Rev = (long.TryParse(rules.Rev, out long rev) ? rev + 1 : 1).ToString();
            ConfigureManager.Instance.SetConfig(RuleSection, cusid ?? string.Empty, JsonConvert.SerializeObject(rules));
        }

        private static string Normalize(string path)
        {
            return Path.GetFullPath(path).TrimEnd('\\', '/');
        }
    }
}
