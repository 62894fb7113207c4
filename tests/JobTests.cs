/*
 * One test for each thing the plug-in does, run as the host joins it: loaded through the
 * BepInEx stand-in, frames stepped, the window pressed through the IMGUI stand-in, facilities
 * built through the game's own methods.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace QuavaVex.LogisticsArchitect.Tests;

public sealed class JobTests
{
    /// <summary>
    /// When nothing patches the method, the patch info is null, and the ?. with == true counts that
    /// as not patched.
    /// </summary>
    private static bool Patched() =>
        Harmony.GetPatchInfo(AccessTools.Method(typeof(PlanetTransport), nameof(PlanetTransport.NewStationComponent)))?
            .Postfixes.Any(p => p.owner == Plugin.Guid) == true;

    /// <summary>
    /// Also passes when no Apply or Apply All button is drawn at all, since Assert.All over an
    /// empty set succeeds.
    /// </summary>
    private static void AllApplyDisabled() =>
        Assert.All(Host.Controls.Where(c => c.Caption == "Apply" || c.Caption == "Apply All"), c => Assert.False(c.Enabled));

    [Fact]
    public void LoadBindsEveryPresetAndRevertsBadSavedValues()
    {
        using var game = new Game();
        Assert.True(Patched());
        Assert.Contains("Logistics Architect ready.", game.Log.ToString());
        Assert.Contains("## Vessel transport range (LY). Saved preset", File.ReadAllText(game.Cfg));
        Assert.Contains("BattleBases.SliderLimits", File.ReadAllText(game.Cfg));

        game.Unload();
        // The bad values here are NaN power, 2.5 drones, a drone range of 181, and a minimum of 60
        // above a maximum of 50. The ILS drone count of 40 is valid and is kept.
        File.WriteAllText(game.Cfg, "[ILS]\nDrones = 40\n[PLS]\nPowerMW = NaN\nDrones = 2.5\nDroneRange = 181\n[PLS.SliderLimits]\nDronesMinimum = 60\n");
        game.Load();
        // Presets[0] is the PLS preset and Presets[1] is the ILS one, matching the section names
        // in the file.
        Preset pls = game.Plugin.Settings.Presets[0];
        Assert.Equal(40, Game.Setting(game.Plugin.Settings.Presets[1], "Drones").Value.Value);
        Assert.Equal(360, Game.Setting(pls, "PowerMW").Value.Value);
        Assert.Equal(50, Game.Setting(pls, "Drones").Value.Value);
        Assert.Equal(180, Game.Setting(pls, "DroneRange").Value.Value);
        Setting drones = Game.Setting(pls, "Drones");
        // A minimum of 60 above the maximum leaves the whole range at 0 to 50, with step 1.
        Assert.Equal((0d, 50d, 1d), (drones.Minimum.Value, drones.Maximum.Value, drones.Step.Value));
    }

    [Fact]
    public void LauncherClonesTheMechaButtonAndTogglesOncePerClick()
    {
        using var game = new Game();
        game.Frames();
        GameObject launcher = game.Launcher;
        // These are fixed layout values, so any change to where or how large the launcher is
        // placed must update them. The input test hovers at (624, 78), right by this point.
        Assert.Equal(624f, launcher.transform.position.x, 3);
        Assert.Equal(77.712f, launcher.transform.position.y, 3);
        Assert.Equal(0.86f * 0.8f, launcher.transform.localScale.x, 5);
        Assert.Equal(0.65f, launcher.GetComponent<Image>().color.a, 5);
        Assert.Equal("Logistics Architect", launcher.GetComponent<UIButton>().tips.tipTitle);
        Assert.Contains(launcher.GetComponentsInChildren<Image>(true), i => i.sprite == LDB.items.Select(2104).iconSprite);
        Assert.Contains(launcher.GetComponentsInChildren<Image>(true), i => i.name == "Dark button face");

        Host.Click(launcher);
        game.Frames();
        Assert.True(game.Drawn("window", "Logistics Architect — QuavaVex"));
        Host.Click(launcher);
        game.Frames();
        Assert.Empty(Host.Controls);

        // Hiding that game menu button leaves the launcher inactive after the next frame.
        game.Ui.gameMenu.button2.gameObject.SetActive(false);
        game.Frames();
        Assert.False(launcher.activeSelf);
        Object.Destroy(launcher);
        game.Frames(2);
        // Object's == treats a destroyed object as null, so with one side gone and the other live,
        // == gives false. The check therefore passes only once a new launcher exists within two
        // frames.
        Assert.True(game.Launcher != null && game.Launcher != launcher);
        // In the menu demo no launcher is found at all.
        GameMain.instance.isMenuDemo = true;
        game.Frames();
        Assert.Null(game.Launcher);
    }

    [Fact]
    public void WindowEditsPresetsAndRangesAndRejectsBadInput()
    {
        using var game = new Game();
        game.Open();
        Assert.True(game.Drawn("image", "54x54"));
        Assert.True(game.Drawn("toggle", "Enable Logistics Architect") && game.Drawn("toggle", "Fill carriers from inventory"));
        Assert.True(game.Drawn("label", "Battlefield Analysis Bases") && game.Drawn("field", "LA.PLS.PowerMW") && game.Drawn("label", "MW"));
        Assert.Equal(5, Host.Controls.Count(c => c.Caption == "Configure new buildings"));
        Preset pls = game.Plugin.Settings.Presets[0];

        // With slider limits shown, each range field is named after its value field plus .Min or
        // .Max.
        Host.Toggle("Edit slider limits (min / max / step)");
        game.Frames();
        Host.Type("LA.PLS.PowerMW.Max", "500");
        game.Frames();
        Host.Press("Save range");
        game.Frames();
        Assert.Equal(500, Game.Setting(pls, "PowerMW").Maximum.Value);
        // A minimum of 600 above the saved maximum of 500 is refused, so the status starts with
        // Invalid range.
        Host.Type("LA.PLS.PowerMW.Min", "600");
        game.Frames();
        Host.Press("Save range");
        game.Frames();
        Assert.StartsWith("Invalid range: ", game.Plugin.Status);

        // Apply All checks every value before it changes any.
        Host.Type("LA.PLS.PowerMW", "100");
        game.Frames();
        // A drone count of 2.5 makes Apply All refuse the whole batch, so PowerMW stays at 360
        // although 100 was typed.
        Host.Type("LA.PLS.Drones", "2.5");
        game.Frames();
        Host.Press("Apply All");
        game.Frames();
        Assert.Equal("Invalid value for Drones to fill. Allowed: 0 to 1000000.", game.Plugin.Status);
        Assert.Equal(360, Game.Setting(pls, "PowerMW").Value.Value);
        // A single Apply words the same fault differently. Both strings are asserted exactly, so
        // any change to the wording must be made here as well.
        Host.Press("Apply", game.ApplyOf("LA.PLS.Drones"));
        game.Frames();
        Assert.Equal("Invalid Drones to fill: allowed 0 to 1000000.", game.Plugin.Status);

        // Without a local planet, every Apply button is disabled by the next frame.
        game.Data.localPlanet = null;
        game.Frames();
        AllApplyDisabled();
        // Close and Escape both close the window, which leaves no control drawn.
        Host.Press("Close");
        game.Frames();
        Assert.Empty(Host.Controls);
        Host.Click(game.Launcher);
        game.Frames();
        Host.Key(KeyCode.Escape);
        game.Frames();
        Assert.Empty(Host.Controls);
    }

    [Fact]
    public void ApplyAllConfiguresTheKindOnTheLocalPlanetOnly()
    {
        using var game = new Game(2103, 2104);
        game.Open();
        // The second Apply All configures station 2, which is the 2104 built second; station 1 is
        // the 2103.
        Host.Press("Apply All", 2);
        game.Frames(3);
        StationComponent ils = game.Station(game.Local, 2);
        Assert.Equal(StationService.PowerPerTick(9000), game.Power(game.Local, ils.pcId));
        Assert.Equal(-1, ils.tripRangeDrones, 6);
        Assert.Equal((100, 4, 100), (ils.deliveryDrones, ils.pilerCount, ils.deliveryShips));
        // The ship range is 10000 × 2400000 = 24000000000, the same value the next test shows
        // before its toggle.
        Assert.Equal((10000 * 2400000.0, 80000.0), (ils.tripRangeShips, ils.warpEnableDist));
        Assert.True(ils.includeOrbitCollector && ils.warperNecessary);
        Assert.Equal(ELogisticStorage.Supply, ils.storage[0].remoteLogic);
        // Vessels: the inventory's 4 first, then 6 of the delivery slot's 30, up to capacity 10.
        Assert.Equal((40, 10), (ils.idleDroneCount, ils.idleShipCount));
        Assert.Equal((0, 24), (game.Data.mainPlayer.package.grids[1].count, game.Data.mainPlayer.deliveryPackage.grids[9].count));
        // The 50 carriers are the 40 idle drones plus the 10 vessels.
        Assert.Equal("1 facilities configured; 50 carriers added; 1 carrier targets limited by building capacity; 0 skipped.", game.Plugin.Status);
        // The local 2103 and the far ILS both keep their 10 drones, because Apply All reaches only
        // this kind on the local planet.
        Assert.Equal(10, game.Station(game.Local, 1).deliveryDrones);
        Assert.Equal(10, game.Station(game.Far, 1).deliveryDrones);
    }

    [Fact]
    public void ApplyOneSettingCarriesTheUnlimitedFlag()
    {
        using var game = new Game(2104);
        game.Open();
        Host.Type("LA.ILS.VesselRange", "30");
        game.Frames();
        // Applying one row leaves the other fields alone: drones, idle drones and power stay as
        // the building was made.
        Host.Press("Apply", game.ApplyOf("LA.ILS.VesselRange"));
        game.Frames(2);
        StationComponent ils = game.Station(game.Local, 1);
        // The range is still 10000 × 2400000, not 30 × 2400000, because the typed 30 takes effect
        // only after the third Enabled toggle is flipped.
        Assert.Equal(10000 * 2400000.0, ils.tripRangeShips);
        Assert.Equal((10, 0, 5000000L), (ils.deliveryDrones, ils.idleDroneCount, game.Power(game.Local, ils.pcId)));

        Host.Toggle("Enabled", 3);
        game.Frames();
        Host.Press("Apply", game.ApplyOf("LA.ILS.VesselRange"));
        game.Frames(2);
        // Now the typed 30 is used: 30 × 2400000 = 72000000.
        Assert.Equal(30 * 2400000.0, ils.tripRangeShips);
    }

    [Fact]
    public void NewBuildingsGetTheFirstPresetOfTheirKind()
    {
        using var game = new Game();
        game.Frames();
        PlanetFactory factory = game.Local.factory;
        // Each of these is built after load, and one frame later each is configured by the first
        // preset of its kind.
        foreach (int item in new[] { 2103, 2316, 2105, 2107, 3009 }) factory.Build(item);
        game.Frames();
        StationComponent pls = game.Station(game.Local, 1), miner = game.Station(game.Local, 2), collector = game.Station(game.Local, 3);
        // Stations 1 to 3 are the three builds that land in the station pool. The dispenser and
        // the battle base are read from pools of their own.
        Assert.Equal((StationService.PowerPerTick(360), 40), (game.Power(game.Local, pls.pcId), pls.idleDroneCount));
        Assert.Equal((30000, 4), (factory.factorySystem.minerPool[miner.minerId].speed, miner.pilerCount));
        // The collector gets no pilers, unlike the miner, which gets 4.
        Assert.Equal(0, collector.pilerCount);
        Assert.Equal(StationService.PowerPerTick(9), game.Power(game.Local, factory.transport.dispenserPool[1].pcId));
        Assert.Equal(StationService.PowerPerTick(12), game.Power(game.Local, factory.defenseSystem.battleBases.buffer[1].pcId));

        // In the menu demo, a new build queues no job.
        GameMain.instance.isMenuDemo = true;
        factory.Build(2103);
        Assert.Equal(0, game.Plugin.Jobs.Pending);
    }

    [Fact]
    public void EditsAreSavedOnceAfterTheyStopAndOnUnload()
    {
        using var game = new Game();
        game.Open();
        Host.Toggle("Configure new buildings");
        // Saving waits until the edits have stopped: nothing is written after 30 frames, but the
        // value is there after 50.
        game.Frames(30);
        Assert.DoesNotContain("ConfigureNewBuildings = False", File.ReadAllText(game.Cfg));
        game.Frames(20);
        Assert.Contains("ConfigureNewBuildings = False", File.ReadAllText(game.Cfg));

        Host.Type("LA.PLS.Drones", "7");
        game.Frames();
        Host.Press("Apply All");
        // Unloading right after Apply All, with no frame in between, still saves the 7.
        game.Unload();
        game.Load();
        Assert.Equal(7, Game.Setting(game.Plugin.Settings.Presets[0], "Drones").Value.Value);

        File.Delete(game.Cfg);
        // A directory at the config file's path makes the save fail, and the status reports the
        // failure.
        Directory.CreateDirectory(game.Cfg);
        game.Open();
        Host.Toggle("Fill carriers from inventory");
        game.Frames(50);
        Assert.StartsWith("Could not save preset: ", game.Plugin.Status);
    }

    [Fact]
    public void AnApplyRefreshesTheOpenPanel()
    {
        using var game = new Game(2104);
        game.Open();
        // The station panel is opened on station 1 before the apply so that its refresh shows up
        // in shown.
        game.Ui.stationWindow.Open(game.Local.factory, 1);
        Host.Press("Apply All", 2);
        game.Frames(2);
        Assert.Equal("power=150000000 drones=40 vessels=10", game.Ui.stationWindow.shown);

        // An id that no built station has makes the refresh fail, and the failure only logs a
        // warning.
        game.Ui.stationWindow.id = 60;
        Host.Press("Apply All", 2);
        game.Frames(2);
        Assert.Contains("[Warning:Logistics Architect] Settings applied, but an open panel could not refresh", game.Log.ToString());
    }

    [Fact]
    public void TheWindowAndLauncherKeepGameInputOut()
    {
        using var game = new Game();
        game.Open();
        // The point (500, 700) lies over the window, so the GUI flags are set. Typing into a field
        // then also sets inputing within two frames.
        Host.Mouse(500, 700);
        game.Frames();
        Assert.True(VFInput.onGUI && VFInput.onGUIOperate && VFInput.inScrollView && !VFInput.inputing);
        Host.Type("LA.PLS.PowerMW", "5");
        game.Frames(2);
        Assert.True(VFInput.inputing);

        // After Close with the mouse moved away, onGUI and the shield are still on after two
        // frames and are gone after a third.
        Host.Mouse(1500, 100);
        Host.Press("Close");
        game.Frames(2);
        Assert.True(VFInput.onGUI && game.Shield.activeSelf);
        game.Frames();
        Assert.False(VFInput.onGUI || game.Shield.activeSelf);
        // The point (624, 78) sits by the launcher's position of (624, 77.712), so hovering there
        // sets onGUI again.
        Host.Mouse(624, 78);
        game.Frames();
        Assert.True(VFInput.onGUI);
    }

    [Fact]
    public void StandsAsideForUXAssistWhenDisabledOrWithoutAPlanet()
    {
        using var game = new Game();
        game.Unload();
        // With UXAssist's own auto-config on in its config, the plug-in stands aside: the status
        // explains why, Apply is disabled and new builds queue nothing.
        File.WriteAllText(Path.Combine(game.Folder, "org.soardev.uxassist.cfg"), "[Factory]\nAutoConfigLogistics = true\n");
        game.Load();
        game.Open();
        Assert.StartsWith("UXAssist Auto-config logistic stations is enabled.", game.Plugin.Status);
        Assert.True(game.Drawn("label", game.Plugin.Status));
        AllApplyDisabled();
        game.Local.factory.Build(2103);
        Assert.Equal(0, game.Plugin.Jobs.Pending);

        // With UXAssist's option off but the plug-in disabled before the next frame, the new
        // station keeps 0 pilers and nothing is left pending.
        BepInEx.Bootstrap.Chainloader.PluginInfos["org.soardev.uxassist"].Instance.Config
            .TryGetEntry(new BepInEx.Configuration.ConfigDefinition("Factory", "AutoConfigLogistics"), out BepInEx.Configuration.ConfigEntry<bool> ux);
        ux.Value = false;
        game.Local.factory.Build(2103);
        game.Plugin.Settings.Enabled.Value = false;
        game.Frames();
        Assert.Equal((0, "No pending changes."), (game.Plugin.Jobs.Pending, game.Plugin.Status));
        Assert.Equal(0, game.Station(game.Local, 2).pilerCount);

        game.Plugin.Settings.Enabled.Value = true;
        game.Data.localPlanet = null;
        // Apply called directly, not through the window, still checks for a planet.
        game.Plugin.Apply(game.Plugin.Settings.Presets[0], null);
        Assert.Equal("Load a planet before applying settings.", game.Plugin.Status);
    }

    [Fact]
    public void UnloadSavesUnpatchesAndDestroysWhatItMade()
    {
        using var game = new Game();
        game.Open();
        // The references are kept across the unload, and Object's == makes both of them equal null
        // once they are destroyed.
        GameObject shield = game.Shield, launcher = game.Launcher;
        Host.Toggle("Fill carriers from inventory");
        game.Frames();
        game.Unload();
        Assert.Contains("FillCarriersFromInventory = False", File.ReadAllText(game.Cfg));
        Assert.False(Patched());
        Assert.True(shield == null && launcher == null);
    }
}
