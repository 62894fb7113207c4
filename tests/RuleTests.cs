/*
 * The rules the jobs rest on: setting checks and slider math, snapshots, facility matching,
 * carrier filling, power conversion, the player's stock, apply jobs and their queue, and the
 * input, click and layout rules of the window and launcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace QuavaVex.LogisticsArchitect.Tests;

/// <summary>
/// Tests the plugin's rules directly against small in-memory game objects, with no running game.
/// Each test builds its own settings through Config, its stations through Factory and its carrier
/// supply through the Stock fake, so no state is shared between tests. Station tests read the first
/// built facility from stationPool[1]. Queue tests drive ApplyQueue by calling Tick by hand with
/// the GameData a job was queued under, or with a different one.
/// </summary>
public sealed class RuleTests
{
    /// <summary>
    /// Records every request as (item, requested) and returns requested plus Extra, so a nonzero
    /// Extra hands back more than was asked.
    /// </summary>
    private sealed class Stock : ICarrierStock
    {
        public readonly List<(int, int)> Asked = new List<(int, int)>();
        public int Extra;

        public int Take(int item, int requested)
        {
            Asked.Add((item, requested));
            return requested + Extra;
        }
    }

    /// <summary>
    /// A unique temp file per call keeps settings from leaking between tests, and SaveOnConfigSet
    /// false stops each set from writing the file.
    /// </summary>
    private static ConfigFile Config() =>
        new ConfigFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cfg")) { SaveOnConfigSet = false };

    /// <summary>
    /// Builds one facility per item id in the order given.
    /// </summary>
    private static PlanetFactory Factory(params int[] build)
    {
        var planet = new PlanetData(new GameData());
        foreach (int item in build) planet.factory.Build(item);
        return planet.factory;
    }

    [Fact]
    public void SettingRejectsBadValuesAndRangesAndKeepsTheOldOnes()
    {
        var drones = new Setting(Config(), "PLS", "Drones", "Drones to fill", "", 50, 0, 50, 1, 0, 1000, integral: true);
        // Each value is refused: NaN, infinity, above the upper limit 1000, below the lower limit
        // 0, and 2.5 because the setting is integral.
        Assert.False(drones.SetValue(double.NaN) || drones.SetValue(double.PositiveInfinity) || drones.SetValue(1001) || drones.SetValue(-1) || drones.SetValue(2.5));
        // 1000 is accepted though the slider maximum is 50, so the value is bounded by the hard
        // limits, not by the slider range.
        Assert.True(drones.SetValue(1000));
        // Refused ranges are: minimum equal to maximum, step 0, step 51 wider than the span, step
        // 1.5 on an integral setting, and minimum -1 below the lower limit.
        Assert.False(drones.SetRange(10, 10, 1) || drones.SetRange(0, 50, 0) || drones.SetRange(0, 50, 51) || drones.SetRange(0, 50, 1.5) || drones.SetRange(-1, 50, 1));
        Assert.Equal((0d, 50d, 1d), (drones.Minimum.Value, drones.Maximum.Value, drones.Step.Value));
    }

    [Fact]
    public void SliderSnapsToTheStepAndClampsToTheLimits()
    {
        var power = new Setting(Config(), "PLS", "PowerMW", "Power", "MW", 360, 6, 360, 3, 0, 1e9);
        // 0.51 of 6..360 is 186.54; snapping to the step-3 grid counted from 6 gives 6 + 3 × 60 =
        // 186.
        Assert.Equal(186, power.FromSlider(0.51));
        Assert.Equal((6d, 360d), (power.FromSlider(-1), power.FromSlider(2)));
        // With step 6 the top of 0..10 is off the grid, yet FromSlider(1) still returns 10, and
        // the current value 360 normalizes to 1.
        power.SetRange(0, 10, 6);
        Assert.Equal(10, power.FromSlider(1));
        Assert.Equal(1, power.Normalize());
        power.SetValue(5);
        Assert.Equal(0.5, power.Normalize());
    }

    [Fact]
    public void SnapshotTakesOnlyValidValuesAndCarriesTheVesselRange()
    {
        var preset = new Preset(Config(), Facility.ILS, "ILS");
        preset.Add("VesselRange", "Vessel range", "LY", 60, 1, 60, 1, 0, 1e9);
        preset.Flag("UnlimitedVesselRange", "Unlimited", false);
        // Writing 2.5 straight into the entry skips SetValue's checks, so the integral Drones
        // value is invalid and the snapshot leaves it out.
        preset.Add("Drones", "Drones", "", 100, 0, 100, 1, 0, 1e6, true).Value.Value = 2.5;
        PresetSnapshot all = preset.Snapshot(null), one = preset.Snapshot("UnlimitedVesselRange");
        Assert.True(all.Has("VesselRange") && all.Has("UnlimitedVesselRange") && !all.Has("Drones"));
        Assert.Equal(new[] { "UnlimitedVesselRange" }, one.Values.Keys);
        // The snapshot holds only the flag, yet the vessel range still reads 60, so the range is
        // carried along with it.
        Assert.Equal((60d, false), (one.VesselRangeLY, one.UnlimitedRange));
    }

    [Fact]
    public void MatchesSortsStationsByKindAndSkipsCollectors()
    {
        // The id defaults to 1 because a station with id 0 never matches.
        StationComponent S(bool stellar, bool collector = false, bool vein = false, int id = 1) =>
            new StationComponent { id = id, isStellar = stellar, isCollector = collector, isVeinCollector = vein };
        Assert.True(StationService.Matches(S(false), Facility.PLS) && !StationService.Matches(S(false), Facility.ILS));
        Assert.True(StationService.Matches(S(true), Facility.ILS) && !StationService.Matches(S(true), Facility.PLS));
        Assert.True(StationService.Matches(S(false, vein: true), Facility.AdvancedMiners));
        Assert.False(StationService.Matches(S(false, vein: true), Facility.PLS) || StationService.Matches(S(false), Facility.AdvancedMiners));
        // Collectors and stations with id 0 match no facility.
        Assert.False(StationService.Matches(S(true, collector: true), Facility.ILS) || StationService.Matches(S(true, id: 0), Facility.ILS));
    }

    [Fact]
    public void CarriersFillToCapacityAndABadCountStopsTheJob()
    {
        PlanetFactory factory = Factory(2104);
        StationComponent ils = factory.transport.stationPool[1];
        ils.idleShipCount = 3;
        // 3 idle plus 2 working vessels: with a target of 20, only 5 are asked for and the test
        // expects the cap to count as a limit.
        ils.workShipCount = 2;
        var snapshot = new PresetSnapshot(Facility.ILS);
        snapshot.Values["Vessels"] = 20;
        snapshot.Values["Drones"] = 100;
        var stock = new Stock();
        var result = new ApplyResult();
        StationService.Station(factory, ils, snapshot, stock, result);
        // The drones are taken in full, 100, and the vessels are stopped at 5, which leaves 10
        // vessels in total.
        Assert.Equal(new[] { (5001, 100), (5002, 5) }, stock.Asked);
        Assert.Equal((100, 8), (ils.idleDroneCount, ils.idleShipCount));
        // One target was limited, and 105 carriers were added, the 100 drones plus the 5 vessels.
        Assert.Equal((1, 105), (result.Limited, result.AddedCarriers));

        // Emptying the drones makes the job ask again, and Extra 1 returns more than was
        // requested.
        ils.idleDroneCount = 0;
        var queue = new ApplyQueue();
        var data = new GameData();
        queue.Enqueue(data, new ApplyJob(factory, snapshot, new Stock { Extra = 1 }));
        queue.Tick(data);
        Assert.Equal((0, "Apply stopped for one job: Carrier inventory returned an invalid item count."), (queue.Pending, queue.Status));
    }

    [Fact]
    public void PowerPerTickRoundsAwayFromZeroWithinItsRange()
    {
        // 360 MW gives 6,000,000 per tick, which is 360,000,000 W divided by 60.
        Assert.Equal(6000000, StationService.PowerPerTick(360));
        // 30 W divided by 60 is 0.5, which rounds away from zero to 1.
        Assert.Equal(1, StationService.PowerPerTick(0.00003));
        Assert.Throws<ArgumentOutOfRangeException>(() => StationService.PowerPerTick(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => StationService.PowerPerTick(1e9 + 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => StationService.PowerPerTick(double.NaN));
    }

    [Fact]
    public void PlayerStockTakesOnItsOwnPlanetInventoryFirstThenTheLastSlots()
    {
        var data = new GameData();
        var here = new PlanetData(data);
        var player = new Player { planetData = here };
        player.package.grids[3] = new ItemGrid { itemId = 5001, count = 2 };
        player.deliveryPackage.grids[0] = new ItemGrid { itemId = 5001, count = 5 };
        player.deliveryPackage.grids[9] = new ItemGrid { itemId = 5001, count = 5 };
        // A stock bound to another planet yields 0 and takes nothing.
        Assert.Equal(0, new PlayerStock(player, new PlanetData(data)).Take(5001, 9));
        Assert.Equal(9, new PlayerStock(player, here).Take(5001, 9));
        // The main package gives up its 2 first; the delivery package then gives 5 from its last
        // slot and 2 from slot 0.
        Assert.Equal((0, 3, 0), (player.package.grids[3].count, player.deliveryPackage.grids[0].count, player.deliveryPackage.grids[9].count));
    }

    [Fact]
    public void AJobForOneFacilitySkipsItWhenItsEntityChanged()
    {
        PlanetFactory factory = Factory(2103);
        StationComponent pls = factory.transport.stationPool[1];
        var snapshot = new PresetSnapshot(Facility.PLS);
        snapshot.Values["Piler"] = 4;
        var job = new ApplyJob(factory, snapshot, null, 1, pls);
        // The entity id changes after the job is built, so the job finishes in one Step and
        // changes nothing.
        pls.entityId = 9;
        Assert.True(job.Step());
        Assert.Equal((0, 0), (job.Result.Changed, pls.pilerCount));
    }

    [Fact]
    public void QueueRunsInBoundedSlicesAndDropsJobsWhenTheGameChanges()
    {
        PlanetFactory factory = Factory(new int[63].Select(_ => 2103).ToArray());
        var data = new GameData();
        var queue = new ApplyQueue();
        queue.Enqueue(data, new ApplyJob(factory, new PresetSnapshot(Facility.PLS), null));
        queue.Enqueue(data, new ApplyJob(factory, new PresetSnapshot(Facility.PLS), null));
        // With 63 stations queued twice, one tick does not finish the work.
        queue.Tick(data);
        Assert.True(queue.Pending > 0);
        // The cap of 100 ticks makes a stalled queue fail this test instead of looping.
        for (int i = 0; i < 100 && queue.Pending > 0; i++) queue.Tick(data);
        Assert.Equal("63 facilities configured; 0 carriers added; 0 carrier targets limited by building capacity; 0 skipped.", queue.Status);

        queue.Enqueue(data, new ApplyJob(factory, new PresetSnapshot(Facility.PLS), null));
        // Ticking with a different GameData drops the queued job.
        queue.Tick(new GameData());
        Assert.Equal((0, "No pending changes."), (queue.Pending, queue.Status));
    }

    [Fact]
    public void InputClickAndLayoutRules()
    {
        Assert.True(InputPolicy.Block(false, false, false, false, true));
        Assert.False(InputPolicy.Block(false, true, true, true, false) || InputPolicy.Block(true, false, false, false, false));
        // With the first flag true, any one of the second to fourth flags blocks input.
        Assert.True(InputPolicy.Block(true, true, false, false, false) && InputPolicy.Block(true, false, true, false, false) && InputPolicy.Block(true, false, false, true, false));

        var gate = new LauncherClickGate();
        Assert.True(gate.Accept(5));
        // The same argument a second time is refused, and a new one is accepted.
        Assert.False(gate.Accept(5));
        Assert.True(gate.Accept(6));

        Vector2 at = LauncherLayout.Position(new Vector2(100, 50), new Vector2(140, 50), 40, 30);
        Assert.Equal((60f, 79f), (at.x, at.y));
    }
}
