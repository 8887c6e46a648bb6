using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public readonly string Name;
        public string? DisplayName;
        public string? CurrentVersion;
        public string? MinimumRequiredVersion;
        public event Action<bool>? SourceOfTruthChanged;

        private readonly List<OwnConfigEntryBase> allConfigs = new();
        private readonly List<CustomSyncedValueBase> allCustomValues = new();
        private bool isSourceOfTruth = true;

        /// <summary>
        /// True until a server's values are in effect.
        /// </summary>
        public bool IsSourceOfTruth
        {
            get => isSourceOfTruth;
            private set
            {
                if (value == isSourceOfTruth) return;
                isSourceOfTruth = value;
                SourceOfTruthChanged?.Invoke(value);
            }
        }

        public ConfigSync(string name) => Name = name;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            SyncedConfigEntry<T> syncedEntry = new(configEntry);
            allConfigs.Add(syncedEntry);
            return syncedEntry;
        }

        internal void AddCustomValue(CustomSyncedValueBase customValue) => allCustomValues.Add(customValue);
    }
}
