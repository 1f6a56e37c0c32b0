// Replacement for ServerSync (config values a server hands to its clients): here one local peer,
// so it keeps the entries it is given and the values stay the local config file's.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public readonly List<object> Entries = new List<object>();
        public ConfigEntry<bool> LockingEntry { get; private set; }
        public ConfigSync(string name) { Name = name; }

        public void AddLockingConfigEntry(ConfigEntry<bool> lockingConfig) => LockingEntry = lockingConfig;
        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            Entries.Add(synced);
            return synced;
        }
    }

    public class SyncedConfigEntry<T>
    {
        public ConfigEntry<T> SourceConfig { get; }
        public bool SynchronizedConfig { get; set; }
        public T Value { get => SourceConfig.Value; set => SourceConfig.Value = value; }
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }
    }
}
