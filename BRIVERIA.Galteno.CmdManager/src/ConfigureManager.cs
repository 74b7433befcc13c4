using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace BRIVERIA.Galteno
{
    /// <summary>
    /// Keeps settings as section/key/value in one JSON file per caller under the ProgramData folder.
    /// </summary>
    public class ConfigureManager : GaltenoLog
    {
        /// <summary>
        /// Lazy builds the single instance once, even when first used from several threads.
        /// </summary>
        private static readonly Lazy<ConfigureManager> LazyInstance = new Lazy<ConfigureManager>(() => new ConfigureManager());

        public static ConfigureManager Instance => LazyInstance.Value;

        private readonly object _lock = new object();

        private Dictionary<string, Dictionary<string, string>> _sections = new Dictionary<string, Dictionary<string, string>>();

        private string _configDir = string.Empty;

        private string _configPath = string.Empty;

        private ConfigureManager() { }

        /// <summary>
        /// Points the store at the caller's file and loads what it holds; an unreadable file starts empty.
        /// </summary>
        public void Init(string caller)
        {
            lock (_lock)
            {
                // Init must run before SetConfig, which creates this folder and writes to the path
                // set here.
                _configDir = KnownFolders.GetPath(KnownFolder.ProgramData) + "\\BRIVERIA\\BRIVERIA System Control Interface\\LinktoMyBRIVERIA";
                _configPath = _configDir + "\\" + caller + ".config";
                // Calling Init again drops every setting held so far and reads only the new
                // caller's file.
                _sections = new Dictionary<string, Dictionary<string, string>>();
                try
                {
                    if (File.Exists(_configPath))
                    {
                        // A file holding the JSON null deserializes to null, so the empty store is
                        // kept instead.
                        _sections = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_configPath)) ?? _sections;
                    }
                }
                catch (Exception ex)
                {
                    // After a failed read the store is empty, and the next SetConfig overwrites
                    // the file with only the values set since.
                    LogCritical("Init() -> The configuration could not be read.", ex);
                }
            }
        }

        /// <summary>
        /// Returns the value, or an empty string when the key is not set.
        /// </summary>
        public string GetConfig(string section, string key)
        {
            lock (_lock)
            {
                // Both levels use the default comparer, so section and key names are
                // case-sensitive.
                if (_sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value))
                {
                    return value;
                }
                return string.Empty;
            }
        }

        public void SetConfig(string section, string key, string value)
        {
            lock (_lock)
            {
                if (!_sections.TryGetValue(section, out var keys))
                {
                    keys = new Dictionary<string, string>();
                    _sections[section] = keys;
                }
                keys[key] = value;
                Directory.CreateDirectory(_configDir);
                // Every set rewrites the whole file under the lock, so writes cannot interleave.
                // If the write throws, the new value stays in memory but not on disk.
                File.WriteAllText(_configPath, JsonConvert.SerializeObject(_sections, Formatting.Indented));
            }
        }
    }
}
