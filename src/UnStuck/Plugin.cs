/*
 * Plugin entry point that binds four synchronized settings, keeps their current values in plain
 * fields for the cart code, and reloads them when the config file or a setting changes. Awake
 * stores the instance in _self, binds the entries through ConfigSync, hooks the reload and change
 * events, then saves, reloads and applies all Harmony patches. File edits arrive through a
 * FileSystemWatcher and setting changes through Config.SettingChanged; both go to ConfigChanged,
 * which reloads the file, and the reload event copies values into the fields via
 * UpdateConfiguration.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;

namespace UnStuck
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string ModName = "Galvelix-UnStuck";
        internal const string ModVersion = "1.0.3";
        internal const string ModGUID = "com.Galvelix.UnStuck";
        internal static Harmony harmony = new Harmony(ModGUID);
        /// <summary>
        /// Set first thing in Awake; the static config helper and UnStuckCart both read through it,
        /// so using either before Awake would dereference null.
        /// </summary>
        internal static Plugin _self;
        /// <summary>
        /// Live values copied from the config entries by UpdateConfiguration; the initial values
        /// here also serve as the bound defaults.
        /// </summary>
        internal float cooldown = 5f;
        internal float velitateTime = 3f;
        internal float height = 0.8f;
        internal int pover = 75;

        private static readonly string ConfigFileName = ModGUID + ".cfg";

        private ConfigEntry<float> cooldownConfig;
        private ConfigEntry<float> velitateTimeConfig;
        private ConfigEntry<float> heightConfig;
        private ConfigEntry<int> poverConfig;
        private DateTime LastConfigChange;
        private bool reloadPending;
        private FileSystemWatcher watcher;

        //Make all configs sync with other hosts, if x host changed some config all other will forced to use this config
        public static readonly ConfigSync configSync = new ConfigSync(ModName)
        { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };
        public static ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            ConfigEntry<T> configEntry = _self.Config.Bind(group, name, value, description);

            SyncedConfigEntry<T> syncedConfigEntry = configSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }

        private ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true) => config(group, name, value, new ConfigDescription(description), synchronizedSetting);


        /// <param name="setter">Action to automatically invoke when setting changes, using setting value</param>
        private void SetCfgValue<T>(Action<T> setter, ConfigEntry<T> config)
        {
            setter(config.Value);
            config.SettingChanged += (_, _) => setter(config.Value);
        }

        private void Awake()
        {
            _self = this;

            // Saving is off while binding so each Bind does not write the file; it is switched
            // back on and saved once after all four entries exist.
            Config.SaveOnConfigSet = false;

            cooldownConfig = config<float>("General", "Сooldown", cooldown, "");
            heightConfig = config<float>("General", "Height", height, "");
            velitateTimeConfig = config<float>("General", "Velitate Time", velitateTime, "");
            poverConfig = config<int>("General", "Velitating pover", pover, "");

            SetupWatcherOnConfigFile();
            // Every reload, including the one at the end of Awake, copies entry values into the
            // fields through UpdateConfiguration.
            Config.ConfigReloaded += (_, _) => UpdateConfiguration();
            // A changed setting triggers a full file reload via ConfigChanged, subject to its
            // five-second wait.
            Config.SettingChanged += (_, _) => ConfigChanged(null, null);

            Config.SaveOnConfigSet = true;
            Config.Save();
            Config.Reload();

            // Patches are applied last, after the fields already hold the loaded values.
            harmony.PatchAll();
        }

        internal void Debug(string msg)
        {
            Logger.LogInfo(msg);
        }
        internal void DebugError(string msg)
        {
            Logger.LogError(msg);
        }

        public void SetupWatcherOnConfigFile()
        {
            // Watches only this plugin's file in the BepInEx config folder; SynchronizingObject
            // makes change events run on Unity's main thread rather than the watcher thread.
            watcher = new FileSystemWatcher(Paths.ConfigPath, ConfigFileName);
            watcher.Changed += ConfigChanged;
            watcher.IncludeSubdirectories = true;
            watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            watcher.EnableRaisingEvents = true;
        }

        private void ConfigChanged(object sender, FileSystemEventArgs e)
        {

            // Calls within 5 seconds of the last reload wait in Update, so a burst of change events
            // reloads once. LastConfigChange starts at DateTime.MinValue, so the first call always
            // passes.
            reloadPending = true;
            if ((DateTime.Now - LastConfigChange).TotalSeconds <= 5) return;
            reloadPending = false;
            LastConfigChange = DateTime.Now;

            try
            {
                Config.Reload();
                Debug("Reloading Config...");
            }
            catch
            {
                DebugError("Can't reload Config");
            }
        }

        private void Update()
        {
            // Retries a deferred reload each frame; ConfigChanged clears the flag only once more
            // than five seconds have passed since the last reload.
            if (reloadPending) ConfigChanged(null, null);
        }

        private void UpdateConfiguration()
        {
            // Values are copied without range checks; UnStuckCart itself refuses heights above 2.5
            // and skips timers below 0.5.
            cooldown = cooldownConfig.Value;
            height = heightConfig.Value;
            velitateTime = velitateTimeConfig.Value;
            pover = poverConfig.Value;
            
            Debug("Configuration Received");
        }
        
    }
}
