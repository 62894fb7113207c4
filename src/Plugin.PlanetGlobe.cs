/*
 * Plugin entry point that loads the presets, wires up the window and minimap button, and patches
 * the game so newly created stations, distributors and battlefield bases are queued for
 * configuration. Awake builds everything, and Update drives the ApplyQueue every frame. Update
 * also writes pending config saves after a short delay and refreshes open game panels when a tick
 * changes the queue's revision. The static instance is the only link the Harmony postfixes have to
 * the running plugin. Both manual Apply and the creation hooks produce ApplyJobs, which fill
 * carriers from the player when FillCarriers is on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QuavaVex.LogisticsArchitect
{
    // Main plugin class and global configuration owner
    [BepInPlugin(Guid, "Logistics Architect", "0.1.8")]
    [BepInDependency("org.soardev.uxassist", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only these patches.
        /// </summary>
        public const string Guid = "QuavaVex.LogisticsArchitect"; // Plugin identifier

        /// <summary>
        /// Read by the static Harmony postfixes, which have no other way to reach this object; they
        /// do nothing while it is null.
        /// </summary>
        private static Plugin instance; // Singleton instance reference

        internal Settings Settings; // Mod configuration

        private ArchitectWindow window; // Main UI window

        private MinimapLauncher launcher; // Minimap button controller

        private Harmony harmony; // Harmony instance

        /// <summary>
        /// Stays null when UXAssist is not loaded or lacks the entry; Conflict then reads false.
        /// </summary>
        private ConfigEntry<bool> uxAutoConfig; // Conflict with UXAssist

        /// <summary>
        /// Zero means no save is pending; otherwise it holds the unscaled time at which Update
        /// writes the config.
        /// </summary>
        private float saveAt; // Save timer

        internal readonly ApplyQueue Jobs = new ApplyQueue(); // Application queue

        // Status of the mod
        public string Status
        {
            get
            {
                // A UXAssist conflict message takes priority over the queue's own status text.
                return Conflict
                    ? "UXAssist Auto-config logistic stations is enabled. Turn off that one UXAssist feature to use Apply or automatic configuration here."
                    : Jobs.Status;
            }
        }

        // Check if UXAssist is active
        internal bool Conflict
        {
            get
            {
                return uxAutoConfig != null && uxAutoConfig.Value;
            }
        }

        // Check if operations are possible
        internal bool CanApply
        {
            get
            {
                // Applying needs a real game, not the menu demo, with a loaded local planet that
                // has a factory.
                return Settings.Enabled.Value && !Conflict && GameMain.instance != null && !GameMain.instance.isMenuDemo
                    && GameMain.data != null && GameMain.data.localPlanet != null
                    && GameMain.data.localPlanet.factory != null;
            }
        }

        // Initialize plugin
        private void Awake()
        {
            // Settings changes are not written to disk one by one; Dirty schedules a single
            // delayed save instead. The explicit Save below writes any defaults and values reset
            // by the Setting constructors.
            Config.SaveOnConfigSet = false; // Disable auto save
            Settings = new Settings(Config); // Load settings
            Config.Save(); // Flush
            PluginInfo inspector; // UXAssist info
            // UXAssist is a soft dependency, so its entry is only read when that plugin is
            // present.
            if (Chainloader.PluginInfos.TryGetValue("org.soardev.uxassist", out inspector) && inspector.Instance != null)
            {
                // The entry is kept rather than copied, so Conflict follows the UXAssist value
                // live without a restart.
                inspector.Instance.Config.TryGetEntry(new ConfigDefinition("Factory", "AutoConfigLogistics"), out uxAutoConfig);
            }
            instance = this; // Store instance
            window = new ArchitectWindow(this); // Init window
            launcher = new MinimapLauncher(() =>
            {
                window.Toggle(); // Action: toggle window
            }, message =>
            {
                Logger.LogInfo(message); // Action: log
            });
            harmony = new Harmony(Guid); // Create harmony
            // PatchAll picks up the nested HarmonyPatch classes below.
            harmony.PatchAll(typeof(Plugin).Assembly); // Apply all
            Logger.LogInfo("Logistics Architect ready. Open it with the ILS minimap button.");
        }

        // Per-frame logic
        private void Update()
        {
            if (window.Visible && Input.GetKeyDown(KeyCode.Escape))
            {
                window.Close(); // Close on escape
            }
            // Called every frame, even when the window is hidden, so input blocking can be
            // released.
            window.UpdateShield(); // Handle input blocking
            if (launcher != null && GameMain.instance != null && !GameMain.instance.isMenuDemo)
            {
                UIRoot ui = UIRoot.instance; // Current UI
                // A null globe is passed when the game UI is not up.
                launcher.Update(ui == null || ui.uiGame == null ? null : ui.uiGame.planetGlobe); // Update button
            }
            // Debounced save. For example, Dirty at time 10.0 sets 10.75, and a second Dirty at
            // 10.5 moves it to 11.25. One save then happens on the first frame at or after 11.25.
            // The timer is cleared before saving, so a failed save is not retried until the next
            // Dirty.
            if (saveAt > 0f && Time.unscaledTime >= saveAt)
            {
                saveAt = 0f; // Reset timer
                try
                {
                    Config.Save(); // Save to disk
                }
                catch (Exception exception)
                {
                    Jobs.Status = "Could not save preset: " + exception.Message; // Log error
                }
            }
            // While the mod is disabled or in conflict, queued jobs are dropped rather than held
            // for later.
            if (!Settings.Enabled.Value || Conflict)
            {
                if (Jobs.Pending > 0)
                {
                    Jobs.Clear(); // Clear queue if disabled
                }
                return; // End logic
            }
            // The revision is compared after Tick, so panels refresh only when this frame actually
            // changed something.
            int revision = Jobs.Revision; // Current rev
            Jobs.Tick(GameMain.data); // Process batches
            if (Jobs.Revision != revision)
            {
                try
                {
                    OpenPanels.Refresh(); // Sync ui
                }
                catch (Exception exception)
                {
                    Logger.LogWarning("Settings applied, but an open panel could not refresh: " + exception.Message);
                }
            }
        }

        // Schedule delayed save
        internal void Dirty()
        {
            // Each call pushes the save 0.75 seconds past now.
            saveAt = Time.unscaledTime + 0.75f;
        }

        internal void Message(string text)
        {
            Jobs.Status = text; // Update status
        }

        // Apply preset to existing buildings
        internal void Apply(Preset preset, string only)
        {
            if (!CanApply)
            {
                Message(Conflict ? Status : "Load a planet before applying settings.");
                return;
            }
            GameData data = GameMain.data; // Game state
            PlanetFactory factory = data.localPlanet.factory; // Current factory
            // A null stock means carriers are not filled from the player.
            ICarrierStock stock = Settings.FillCarriers.Value ? new PlayerStock(data.mainPlayer, factory.planet) : null; // Fill slots
            // Id 0 and a null expected object make this a job for every matching facility on the
            // planet. The only argument limits the snapshot to one setting key, or to all keys
            // when it is null.
            Jobs.Enqueue(data, new ApplyJob(factory, preset.Snapshot(only), stock, 0, null)); // Queue job
        }

        // Process newly built facility
        private void NewFacility(PlanetFactory factory, Facility kind, int id, object expected)
        {
            // Ids of zero or less are not real components.
            if (!Settings.Enabled.Value || Conflict || factory == null || factory.gameData == null || id <= 0)
            {
                return; // Skip if disabled
            }
            if (GameMain.instance == null || GameMain.instance.isMenuDemo)
            {
                return; // Skip outside game
            }
            // The first preset of the matching kind with OnBuild enabled is queued, and the loop
            // stops there.
            foreach (Preset preset in Settings.Presets)
            {
                if (preset.Kind == kind && preset.OnBuild.Value)
                {
                    ICarrierStock stock = Settings.FillCarriers.Value ? new PlayerStock(factory.gameData.mainPlayer, factory.planet) : null; // Carrier source
                    // Passing the id and the created component lets the job target just this one
                    // building.
                    Jobs.Enqueue(factory.gameData, new ApplyJob(factory, preset.Snapshot(null), stock, id, expected)); // Queue targeted job
                    break; // Preset matched
                }
            }
        }

        // Draw graphical interface
        private void OnGUI()
        {
            if (window != null)
            {
                window.Draw(); // Draw window
            }
        }

        // Release resources
        private void OnDestroy()
        {
            // A save still waiting for its delay is written now so that preset edits are not lost.
            if (saveAt > 0f)
            {
                try
                {
                    Config.Save(); // Final save
                }
                catch (Exception exception)
                {
                    Logger.LogError("Could not save Logistics Architect presets: " + exception.Message);
                }
            }
            if (harmony != null)
            {
                harmony.UnpatchSelf(); // Remove patches
            }
            if (window != null)
            {
                window.Dispose(); // Clean ui
            }
            if (launcher != null)
            {
                launcher.Dispose(); // Clean button
            }
            // Cleared only if it still points here, so a newer instance is not unset.
            if (instance == this)
            {
                instance = null; // Clear singleton
            }
        }

        // Harmony patch: Facility creation
        [HarmonyPatch(typeof(PlanetTransport), "NewStationComponent")]
        private static class NewStation
        {
            /// <summary>
            /// Priority.Last runs this after other mods' postfixes on the same method.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(PlanetTransport __instance, StationComponent __result)
            {
                // Orbital collectors are ignored. Vein collectors map to Advanced Mining Machines,
                // stellar stations to ILS, and all others to PLS.
                if (Plugin.instance == null || __result == null || __result.isCollector)
                {
                    return; // Ignore collectors
                }
                Plugin.instance.NewFacility(__instance.factory, // Notify plugin
                    __result.isVeinCollector ? Facility.AdvancedMiners :
                    (__result.isStellar ? Facility.ILS : Facility.PLS),
                    __result.id,
                    __result); // New station
            }
        }

        // Harmony patch: Distributor creation
        [HarmonyPatch(typeof(PlanetTransport), "NewDispenserComponent")]
        private static class NewDispenser
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(PlanetTransport __instance, int __result)
            {
                // The new id is checked with StationService.Has against the pool before the pool
                // is indexed.
                if (Plugin.instance != null && StationService.Has(__instance.dispenserPool, __result) && __result > 0)
                {
                    Plugin.instance.NewFacility(__instance.factory, Facility.Distributors, __result, __instance.dispenserPool[__result]); // Distributor created
                }
            }
        }

        // Harmony patch: Battle base creation
        [HarmonyPatch(typeof(DefenseSystem), "NewBattleBaseComponent")]
        private static class NewBattleBase
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(DefenseSystem __instance, int __result)
            {
                if (Plugin.instance != null && __instance.battleBases != null && StationService.Has(__instance.battleBases.buffer, __result) && __result > 0)
                {
                    Plugin.instance.NewFacility(__instance.factory, Facility.BattleBases, __result, __instance.battleBases.buffer[__result]); // Defense base created
                }
            }
        }

        // Harmony patch: Input control
        [HarmonyPatch(typeof(VFInput), "UpdateGameStates")]
        private static class ModalInput
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                // Nothing is overridden unless the window says it is blocking.
                if (Plugin.instance == null || Plugin.instance.window == null || !Plugin.instance.window.Blocking)
                {
                    return; // Not blocking
                }
                // These flags are set after the game computes its own input state, so the game
                // treats this frame's mouse input as taken by the UI. Keyboard input is also
                // claimed when KeyboardBlocking is set.
                VFInput.onGUI = true; // Inhibit game
                VFInput.onGUIOperate = true; // Inhibit actions
                VFInput.inScrollView = true; // Inhibit scroll
                if (Plugin.instance.window.KeyboardBlocking)
                {
                    VFInput.inputing = true; // Inhibit typing
                }
            }
        }
    }
}
