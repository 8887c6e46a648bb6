/*
 * Keeps a mod's BepInEx entries and extra values equal on all peers, with the server's values
 * winning. On each new connection, a Harmony postfix on ZNet.OnNewConnection registers one RPC per
 * instance on the peer and sends it a package at once. On the server, any change to an added entry
 * or value resends the package to all peers. Both ends check versions on receipt and drop a peer
 * that does not fit, but only a client applies the values, backing up its own first. A postfix on
 * ZNet.Shutdown restores those backups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ServerSync
{
    public class ConfigSync
    {
        private static readonly List<ConfigSync> configSyncs = new();

        public readonly string Name;
        public string? DisplayName, CurrentVersion, MinimumRequiredVersion;
        public event Action<bool>? SourceOfTruthChanged;

        internal readonly List<OwnConfigEntryBase> allConfigs = new();
        private readonly List<CustomSyncedValueBase> allCustomValues = new();
        private bool isSourceOfTruth = true;

        // True until a server's values are in effect.
        public bool IsSourceOfTruth
        {
            get => isSourceOfTruth;
            private set
            {
                // Raises the event only on a real change, so the false that every further server
                // packet sets stays silent.
                if (value == isSourceOfTruth) return;
                isSourceOfTruth = value;
                SourceOfTruthChanged?.Invoke(value);
            }
        }

        public ConfigSync(string name)
        {
            Name = name;
            configSyncs.Add(this);
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            SyncedConfigEntry<T> syncedEntry = new(configEntry);
            allConfigs.Add(syncedEntry);
            // On the server any change to this entry resends the whole package, not just this
            // entry, to every peer.
            configEntry.SettingChanged += (_, _) => SendToPeers();
            return syncedEntry;
        }

        internal void AddCustomValue(CustomSyncedValueBase customValue)
        {
            allCustomValues.Add(customValue);
            customValue.ValueChanged += SendToPeers;
        }

        private void SendToPeers()
        {
            // Only the server pushes, so a client's own changes stay local, and nothing is sent
            // while there is no ZNet.
            if (ZNet.instance?.IsServer() == true) ZNet.instance.GetPeers().ForEach(Send);
        }

        // Both versions, then each synchronized entry, and each custom value under "Internal".
        private void Send(ZNetPeer peer)
        {
            ZPackage package = new();
            package.Write(CurrentVersion!);
            package.Write(MinimumRequiredVersion!);
            // Entries with SynchronizedConfig false are left out. Text is invariant, so a float
            // 1.2 goes as "1.2" in any locale, and Receive turns it back with the entry's type.
            var values = allConfigs.Where(c => c.SynchronizedConfig).Select(c => (c.BaseConfig.Definition, c.BaseConfig.GetSerializedValue()))
                .Concat(allCustomValues.Select(c => (("Internal", c.Identifier), Convert.ToString(c.BoxedValue, CultureInfo.InvariantCulture)))).ToList();
            package.Write(values.Count);
            foreach (((string section, string key), string value) in values)
            {
                package.Write(section);
                package.Write(key);
                package.Write(value);
            }
            // The other end handles this under the same name, which RegisterRpcPatch registered
            // there for this instance.
            peer.m_rpc.Invoke(Name + " ConfigSync", package);
        }

        private void Receive(ZNetPeer peer, ZPackage package)
        {
            // Read in the order Send writes: both versions, the count, then section, key and value
            // for each.
            string version = package.ReadString(), minimumVersion = package.ReadString();
            // Checked both ways: with ours at 1.0.0, a peer needing 9.0.0 is dropped because our
            // CurrentVersion is below its minimum, and so is a peer whose own version is below
            // ours. Version cannot parse null, so both versions must be set before any peer
            // connects.
            if (new Version(version) < new Version(MinimumRequiredVersion) || new Version(CurrentVersion) < new Version(minimumVersion))
            {
                Debug.LogError($"{DisplayName}: version {version} (needs {minimumVersion}) does not match {CurrentVersion} (needs {MinimumRequiredVersion})");
                ZNet.instance.Disconnect(peer);
                return;
            }
            if (ZNet.instance.IsServer()) return;

            for (int count = package.ReadInt(); count > 0; count--)
            {
                string section = package.ReadString(), key = package.ReadString(), value = package.ReadString();
                // Matched by section and key, and a key this side does not know is skipped.
                if (allConfigs.FirstOrDefault(c => c.BaseConfig.Definition == (section, key)) is { } config)
                {
                    // ??= keeps the first backup, so a later server packet does not replace the
                    // player's own value with an earlier server value.
                    config.LocalBaseValue ??= config.BaseConfig.BoxedValue;
                    config.BaseConfig.SetSerializedValue(value);
                }
                else if (section == "Internal" && allCustomValues.FirstOrDefault(c => c.Identifier == key) is { } customValue)
                {
                    customValue.LocalBaseValue ??= customValue.BoxedValue;
                    customValue.BoxedValue = Convert.ChangeType(value, customValue.Type, CultureInfo.InvariantCulture);
                }
            }
            IsSourceOfTruth = false;
            ReloadConfigFile();
        }

        private void ResetLocalValues()
        {
            // Only entries that took a server value have a backup. Each is restored and its backup
            // cleared, so a later join backs up afresh.
            foreach (OwnConfigEntryBase config in allConfigs.Where(c => c.LocalBaseValue != null))
            {
                config.BaseConfig.BoxedValue = config.LocalBaseValue!;
                config.LocalBaseValue = null;
            }
            foreach (CustomSyncedValueBase customValue in allCustomValues.Where(c => c.LocalBaseValue != null))
            {
                customValue.BoxedValue = customValue.LocalBaseValue;
                customValue.LocalBaseValue = null;
            }
            IsSourceOfTruth = true;
            ReloadConfigFile();
        }

        // The plugin fills its fields on ConfigReloaded, so a reload hands all new values on.
        private void ReloadConfigFile() => allConfigs.FirstOrDefault()?.BaseConfig.ConfigFile.Reload();

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class RegisterRpcPatch
        {
            private static void Postfix(ZNetPeer peer)
            {
                foreach (ConfigSync configSync in configSyncs)
                {
                    // Sending at once lets each end check the other's versions as soon as the
                    // connection opens.
                    peer.m_rpc.Register<ZPackage>(configSync.Name + " ConfigSync", (_, package) => configSync.Receive(peer, package));
                    configSync.Send(peer);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class ResetConfigsOnShutdown
        {
            private static void Postfix()
            {
                // Only instances that took server values are reset, so a server or a client that
                // never joined keeps its values.
                foreach (ConfigSync configSync in configSyncs.Where(c => !c.IsSourceOfTruth)) configSync.ResetLocalValues();
            }
        }
    }
}
