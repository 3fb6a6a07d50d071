/*
 * A BepInEx plugin that swaps the visible head of each EnemyHeadController for a loaded portrait
 * and applies a display-name change, driven by three config entries. Update first handles any
 * pending settings change by restoring all names and bindings, then, while enabled, retries asset
 * loading at most every 15 seconds until the assets are Ready. After that it rescans once per
 * second: it applies display names and binds every EnemyHeadController it finds. LateUpdate calls
 * Maintain on the bindings every frame. OnDisable and OnDestroy restore the original state, and
 * OnDestroy also releases the loaded assets.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace HeadmanPortrait
{
    [BepInPlugin("dorletor.ralterel", "Ralterel", "1.0.4")]
    public sealed class HeadmanPortraitPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Filled by Load in Update and released only in OnDestroy, so the Unity objects survive
        /// disable and re-enable.
        /// </summary>
        readonly PortraitAssets assets = new PortraitAssets();
        readonly PortraitBindings bindings = new PortraitBindings();
        readonly EnemyDisplayName displayNames = new EnemyDisplayName();
        /// <summary>
        /// Instance IDs of controllers whose binding already failed, so a repeating failure is
        /// logged once per controller until a settings change clears the set.
        /// </summary>
        readonly System.Collections.Generic.HashSet<int> warned =
            new System.Collections.Generic.HashSet<int>();
        ConfigEntry<bool> enabledSetting;
        ConfigEntry<float> scaleSetting;
        ConfigEntry<float> offsetSetting;
        /// <summary>
        /// Set only by the config event handler and consumed at the start of the next Update, so
        /// the restore and rebind run inside the frame loop.
        /// </summary>
        bool settingsChanged;
        /// <summary>
        /// Latches after the first rename failure and is never reset, so later rename failures stay
        /// silent.
        /// </summary>
        bool nameWarning;
        /// <summary>
        /// Both times use Time.unscaledTime; their default of zero makes the first Update try at
        /// once.
        /// </summary>
        float nextScan;
        float nextLoad;
        string folder;

        void Awake()
        {
            enabledSetting = Config.Bind("General", "Enabled", true,
                "Replace Headman's visible head. AI, attacks and colliders remain native.");
            scaleSetting = Config.Bind("Appearance", "Scale", 1f,
                new ConfigDescription("Uniform size relative to Headman's original head.",
                new AcceptableValueRange<float>(0.25f, 3f)));
            offsetSetting = Config.Bind("Appearance", "VerticalOffset", 0f,
                new ConfigDescription("Additional vertical offset in the native head animation space.",
                new AcceptableValueRange<float>(-1f, 1f)));
            // The handlers only raise a flag; the real work waits for Update.
            enabledSetting.SettingChanged += SettingsChanged;
            scaleSetting.SettingChanged += SettingsChanged;
            offsetSetting.SettingChanged += SettingsChanged;
            // Asset files are read from the directory that holds the plugin assembly.
            folder = System.IO.Path.GetDirectoryName(Info.Location);
            Logger.LogInfo("Ralterel 1.0.4 loaded. " +
                "Replacement and presentation name target EnemyHeadController only; native damage flash linked to each portrait.");
        }

        void SettingsChanged(object sender, EventArgs args) { settingsChanged = true; }

        void Update()
        {
            // A change to any setting undoes every replacement and rename, forgets logged failures
            // and zeroes nextScan. If the plugin is still enabled and the assets are ready, the
            // same Update rebinds with the new scale and offset.
            if (settingsChanged)
            {
                settingsChanged = false;
                displayNames.RestoreAll();
                bindings.RestoreAll();
                warned.Clear();
                nextScan = 0f;
            }
            // When disabled through config, the restore above has already run in this frame, so
            // nothing stays replaced.
            if (!enabledSetting.Value) return;
            if (!assets.Ready)
            {
                if (Time.unscaledTime < nextLoad) return;
                // The next attempt time is set before Load so that a failure also waits; a failure
                // at t=3 s retries at t=18 s.
                nextLoad = Time.unscaledTime + 15f;
                try
                {
                    assets.Load(folder);
                    Logger.LogInfo("Validated animated portrait, jaw, two eyes, facial shapes and 2048x2048 atlas loaded; attack tongue=" +
                        (assets.TongueOutIndex >= 0));
                }
                catch (Exception error)
                {
                    Logger.LogWarning("Portrait assets unavailable; original Headman remains visible. " + error.Message);
                    return;
                }
            }
            // Rescans follow unscaled time, so they continue at one per second even when timeScale
            // is zero.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 1.0f;
            try { displayNames.Apply(message => Logger.LogInfo(message)); }
            catch (Exception error)
            {
                if (!nameWarning) {
                    nameWarning = true;
                    Logger.LogWarning("Ralterel presentation rename skipped: " + error.Message);
                }
            }
            // Each controller gets its own try block, so one failing binding does not stop the
            // others.
            foreach (EnemyHeadController controller in FindObjectsOfType<EnemyHeadController>())
            {
                try
                {
                    bindings.Apply(controller, assets, scaleSetting.Value,
                        offsetSetting.Value, message => Logger.LogInfo(message));
                }
                catch (Exception error)
                {
                    // The null check uses Unity's overloaded equality, which treats destroyed
                    // objects as null; HashSet.Add returns false for an ID already warned.
                    if (controller != null && warned.Add(controller.GetInstanceID()))
                        Logger.LogWarning("Headman replacement skipped: " + error.Message);
                }
            }
        }

        void LateUpdate()
        {
            // Maintain runs every frame, independent of the one-second scan throttle.
            if (enabledSetting != null && enabledSetting.Value) bindings.Maintain();
        }

        /// <summary>
        /// Assets stay loaded, and zeroing nextScan makes re-enabling rebind in the first Update.
        /// </summary>
        void OnDisable() { displayNames.RestoreAll(); bindings.RestoreAll(); nextScan = 0f; }
        void OnDestroy()
        {
            // Each entry is null-checked before its handler is unsubscribed.
            if (enabledSetting != null) enabledSetting.SettingChanged -= SettingsChanged;
            if (scaleSetting != null) scaleSetting.SettingChanged -= SettingsChanged;
            if (offsetSetting != null) offsetSetting.SettingChanged -= SettingsChanged;
            displayNames.RestoreAll(); bindings.RestoreAll(); assets.Dispose();
        }
    }
}
