/*
 * Wraps a BepInEx config entry for ConfigSync, which reaches it through the untyped BaseConfig and
 * keeps the player's own value in LocalBaseValue while a server's value is live.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ServerSync
{
    [PublicAPI]
    public abstract class OwnConfigEntryBase
    {
        public bool SynchronizedConfig = true;    // Set as true to enforce syncing this setting
        public object? LocalBaseValue;

        public abstract ConfigEntryBase BaseConfig { get; }
    }

    [PublicAPI]
    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public override ConfigEntryBase BaseConfig => SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            this.SourceConfig = sourceConfig;
        }
        
        public T Value
        {
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }

        /// <summary>
        /// While LocalBaseValue holds a backup, the new value replaces that backup, which is
        /// restored on shutdown, and the server's value stays live.
        /// </summary>
        public void AssignLocalValue(T value)
        {
            if (LocalBaseValue == null)
            {
                Value = value;
            }
            else
            {
                LocalBaseValue = value;
            }
        }
    }
}
