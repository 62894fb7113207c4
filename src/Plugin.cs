/*
 * Hosts the mod: it loads settings, builds the window and launcher, patches the game, and drives
 * the apply queue each frame. Presets reach buildings two ways: Apply snapshots a preset for the
 * local planet, and postfixes on the component constructors queue the first on-build preset for
 * each new station, distributor or battle base. Update ticks the queue, refreshes open panels when
 * its revision moves, and saves config once edits settle. While UXAssist's logistics auto-config
 * is on, or the mod is disabled, nothing is queued and pending jobs are dropped.
 */
using System;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace QuavaVex.LogisticsArchitect;

[BepInPlugin(Guid, "Logistics Architect", "0.1.9")]
[BepInDependency("org.soardev.uxassist", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "QuavaVex.LogisticsArchitect";
    /// <summary>
    /// Static so the static Harmony postfixes can reach the live plugin; null after OnDestroy.
    /// </summary>
    private static Plugin instance;

    internal Settings Settings;
    internal readonly ApplyQueue Jobs = new ApplyQueue();
    private ArchitectWindow window;
    private MinimapLauncher launcher;
    private Harmony harmony;
    private ConfigEntry<bool> uxAutoConfig;
    /// <summary>
    /// Unscaled time at which to save config; 0 means no save is pending.
    /// </summary>
    private float saveAt;

    public string Status => Conflict ? "UXAssist Auto-config logistic stations is enabled. Turn off that one UXAssist feature to use Apply or automatic configuration here." : Jobs.Status;

    /// <summary>
    /// The UXAssist entry is looked up only in Awake; if that plugin or entry is absent, this is
    /// always false.
    /// </summary>
    internal bool Conflict => uxAutoConfig != null && uxAutoConfig.Value;
    internal bool CanApply => Settings.Enabled.Value && !Conflict &&
        GameMain.instance != null && !GameMain.instance.isMenuDemo &&
        GameMain.data != null && GameMain.data.localPlanet != null &&
        GameMain.data.localPlanet.factory != null;

    private void Awake()
    {
        // Sets change memory only; Dirty and the timed save in Update batch them into one file
        // write.
        Config.SaveOnConfigSet = false;
        Settings = new Settings(Config);
        // Writes once so newly bound defaults appear in the file.
        Config.Save();
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                "org.soardev.uxassist", out var plugin) &&
            plugin.Instance != null)
        {
            plugin.Instance.Config.TryGetEntry(
                new ConfigDefinition("Factory", "AutoConfigLogistics"),
                out uxAutoConfig);
        }
        // Assigned before patching so the postfixes find the plugin as soon as they can run.
        instance = this;
        window = new ArchitectWindow(this);
        launcher = new MinimapLauncher(window.Toggle, message => Logger.LogInfo(message));
        harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("Logistics Architect ready. Open it with the ILS HUD button above the construction side of the main menu.");
    }

    private void Update()
    {
        if (window.Visible && Input.GetKeyDown(KeyCode.Escape)) { window.Close(); }
        window.UpdateShield();
        // Outside a real game, meaning no GameMain or the menu demo, the clone is torn down.
        if (launcher != null && GameMain.instance != null && !GameMain.instance.isMenuDemo)
        {
            UIRoot root = UIRoot.instance;
            UIGame game = root == null ? null : root.uiGame;
            launcher.Update(game == null ? null : game.gameMenu, game == null ? null : game.lowGroup);
        }
        else if (launcher != null) { launcher.Dispose(); }
        // Saves once the deadline from the latest Dirty call passes; a failed save shows in the
        // window status instead of throwing.
        if (saveAt > 0f && Time.unscaledTime >= saveAt)
        {
            saveAt = 0f;
            try { Config.Save(); }
            catch (Exception error) { Jobs.Status = "Could not save preset: " + error.Message; }
        }
        // When disabled or in conflict, queued jobs are discarded so they cannot run later after
        // re-enabling.
        if (!Settings.Enabled.Value || Conflict)
        {
            if (Jobs.Pending > 0) { Jobs.Clear(); }
            return;
        }
        // A changed revision after Tick means open panels may show stale values, so they reload; a
        // refresh failure is only logged.
        int revision = Jobs.Revision;
        Jobs.Tick(GameMain.data);
        if (Jobs.Revision != revision)
        {
            try { OpenPanels.Refresh(); }
            catch (Exception error)
            {
                Logger.LogWarning("Settings applied, but an open panel could not refresh: " + error.Message);
            }
        }
    }

    /// <summary>
    /// Each call pushes the deadline back, so a slider drag saves once, 0.75 s after it stops.
    /// </summary>
    internal void Dirty() { saveAt = Time.unscaledTime + .75f; }
    internal void Message(string text) { Jobs.Status = text; }

    // Apply a preset, or only one of its settings, on the local planet.
    internal void Apply(Preset preset, string only)
    {
        if (!CanApply) { Message(Conflict ? Status : "Load a planet before applying settings."); return; }
        GameData data = GameMain.data;
        PlanetFactory factory = data.localPlanet.factory;
        // Carriers are filled from the player's stock only when FillCarriers is on; otherwise the
        // job gets no loader.
        ICarrierStock loader = Settings.FillCarriers.Value ? new PlayerStock(data.mainPlayer, factory.planet) : null;
        // The snapshot fixes values now, so later edits do not change a queued job; this path
        // passes id 0 and no expected object.
        Jobs.Enqueue(data, new ApplyJob(factory, preset.Snapshot(only), loader, 0, null));
    }

    // Queue the first matching preset that configures new buildings for a
    // freshly created component.
    private void NewFacility(PlanetFactory factory, Facility kind, int id, object expected)
    {
        if (!Settings.Enabled.Value || Conflict || factory == null ||
            factory.gameData == null || id <= 0) { return; }
        // Components are also created while the menu demo runs.
        if (GameMain.instance == null || GameMain.instance.isMenuDemo) { return; }
        // Only the first preset of the matching kind with OnBuild set is queued, and the break
        // keeps it to one job per component, carrying the new id and the component as expected.
        foreach (Preset preset in Settings.Presets)
        {
            if (preset.Kind != kind || !preset.OnBuild.Value) { continue; }
            ICarrierStock loader = Settings.FillCarriers.Value ? new PlayerStock(factory.gameData.mainPlayer, factory.planet) : null;
            Jobs.Enqueue(factory.gameData, new ApplyJob(factory, preset.Snapshot(null), loader, id, expected));
            break;
        }
    }

    private void OnGUI()
    {
        if (window != null) { window.Draw(); }
    }

    private void OnDestroy()
    {
        // A save still pending from Dirty is flushed before teardown; patches are removed before
        // the window and launcher are disposed.
        if (saveAt > 0f)
        {
            try { Config.Save(); }
            catch (Exception error)
            {
                Logger.LogError("Could not save Logistics Architect presets: " + error.Message);
            }
        }
        if (harmony != null) { harmony.UnpatchSelf(); }
        if (window != null) { window.Dispose(); }
        if (launcher != null) { launcher.Dispose(); }
        if (instance == this) { instance = null; }
    }

    [HarmonyPatch(typeof(PlanetTransport), nameof(PlanetTransport.NewStationComponent))]
    private static class NewStation
    {
        // Run after other postfixes on this method.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlanetTransport __instance, StationComponent __result)
        {
            // Collectors are skipped; vein collectors map to AdvancedMiners, other stellar stations
            // to ILS, and the rest to PLS.
            if (instance == null || __result == null || __result.isCollector) { return; }
            instance.NewFacility(__instance.factory,
                __result.isVeinCollector ? Facility.AdvancedMiners :
                __result.isStellar ? Facility.ILS : Facility.PLS,
                __result.id, __result);
        }
    }

    [HarmonyPatch(typeof(PlanetTransport), nameof(PlanetTransport.NewDispenserComponent))]
    private static class NewDispenser
    {
        // Run after other postfixes on this method.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlanetTransport __instance, int __result)
        {
            // Has guards the pool index before the entry is read, and id 0 is skipped.
            if (instance != null && StationService.Has(__instance.dispenserPool, __result) && __result > 0)
            {
                instance.NewFacility(__instance.factory, Facility.Distributors, __result,
                    __instance.dispenserPool[__result]);
            }
        }
    }

    [HarmonyPatch(typeof(DefenseSystem), nameof(DefenseSystem.NewBattleBaseComponent))]
    private static class NewBattleBase
    {
        // Run after other postfixes on this method.
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(DefenseSystem __instance, int __result)
        {
            if (instance != null && __instance.battleBases != null &&
                StationService.Has(__instance.battleBases.buffer, __result) && __result > 0)
            {
                instance.NewFacility(__instance.factory, Facility.BattleBases,
                    __result, __instance.battleBases.buffer[__result]);
            }
        }
    }

    // These child IMGUI controls otherwise appear above the panel but leave
    // clicks and sliders to fall through to the minimap, storage, and builder.
    [HarmonyPatch(typeof(VFInput), nameof(VFInput.UpdateGameStates))]
    private static class ModalInput
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            // && binds tighter than ||, so this returns when the plugin or window is missing, or
            // when neither the window nor the launcher reports Blocking.
            if (instance == null || instance.window == null ||
                !instance.window.Blocking &&
                (instance.launcher == null || !instance.launcher.Blocking)) { return; }
            // Running last means these flags are set after every other postfix on
            // UpdateGameStates; inputing is also set while the window holds the keyboard.
            VFInput.onGUI = true; VFInput.onGUIOperate = true; VFInput.inScrollView = true;
            if (instance.window.KeyboardBlocking) { VFInput.inputing = true; }
        }
    }
}
