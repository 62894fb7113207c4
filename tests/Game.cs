/*
 * Test helper: a game world on the stand-ins, with the plug-in loaded as the example loads it
 * (UXAssist first), frames stepped as the engine steps them, and the log captured.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using QuavaVex.LogisticsArchitect;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavaVex.LogisticsArchitect.Tests;

/// <summary>
/// One world per test. The constructor swaps process-wide statics (Console output,
/// Paths.ConfigPath, GameMain, UIRoot), which is why the assembly turns test parallelization off,
/// and Dispose undoes the console and folder changes.
/// </summary>
internal sealed class Game : IDisposable
{
    /// <summary>
    /// A new folder for each game, set as the config path, so one test's saved presets never reach
    /// another test.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "la-test-" + Guid.NewGuid().ToString("N"));
    public readonly StringWriter Log = new StringWriter();
    /// <summary>
    /// Kept so that Dispose can restore the console after the constructor points it at Log.
    /// </summary>
    private readonly TextWriter console = Console.Out;
    public readonly GameData Data = new GameData();
    public readonly PlanetData Local, Far;
    public readonly UIGame Ui;
    private GameObject manager;
    public Plugin Plugin;

    // Builds the given items on the local planet and an ILS on the far one, then loads the plug-in.
    public Game(params int[] build)
    {
        Console.SetOut(Log);
        Paths.ConfigPath = Folder;
        Local = new PlanetData(Data);
        Far = new PlanetData(Data);
        Data.localPlanet = Local;
        Data.mainPlayer = new Player { planetData = Local };
        // The tests count on these stocks: 40 of item 5001 and 4 of 5002 in the inventory, plus 30
        // more of 5002 in delivery slot 9.
        Data.mainPlayer.package.grids[0] = new ItemGrid { itemId = 5001, count = 40 };
        Data.mainPlayer.package.grids[1] = new ItemGrid { itemId = 5002, count = 4 };
        Data.mainPlayer.deliveryPackage.grids[9] = new ItemGrid { itemId = 5002, count = 30 };
        GameMain.instance = new GameMain();
        GameMain.data = Data;
        UIRoot.instance = new UIRoot();
        Ui = UIRoot.instance.uiGame;
        foreach (int item in build) Local.factory.Build(item);
        // The far planet gets one build so tests can check that an apply on the local planet
        // leaves it alone.
        Far.factory.Build(2104);
        Load();
    }

    public string Cfg => Path.Combine(Folder, Plugin.Guid + ".cfg");

    public void Load()
    {
        // Emptied first so that a Load after Unload starts with no plug-ins registered.
        Chainloader.PluginInfos.Clear();
        manager = new GameObject("BepInEx_Manager");
        // UXAssist goes in first, and a test later finds it in PluginInfos under its GUID.
        Chainloader.Load(typeof(UXAssist.UXAssist), manager);
        Plugin = (Plugin)Chainloader.Load(typeof(Plugin), manager);
    }

    public void Unload()
    {
        // Destroy only queues the manager. Stepping a frame lets the end-of-frame flush remove it
        // and send OnDestroy to its behaviours.
        Object.Destroy(manager);
        Frames();
        manager = null;
    }

    public void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++) Host.Step(VFInput.UpdateGameStates);
    }

    /// <summary>
    /// Searched by name over every transform under lowGroup, inactive ones included. The result is
    /// null when no launcher exists.
    /// </summary>
    public GameObject Launcher => Ui.lowGroup.gameObject.GetComponentsInChildren<Transform>(true)
        .Select(t => t.gameObject).FirstOrDefault(o => o.name == "Logistics Architect HUD button");

    public void Open()
    {
        // A frame before the click lets the launcher be created, and a frame after it lets the
        // window draw.
        Frames();
        Host.Click(Launcher);
        Frames();
    }

    public bool Drawn(string kind, string caption) => Host.Controls.Any(c => c.Kind == kind && c.Caption == caption);

    // The index of the row's Apply button: the Apply buttons drawn before the row's field, plus one.
    public int ApplyOf(string field) =>
        Host.Controls.TakeWhile(c => c.Caption != field).Count(c => c.Kind == "button" && c.Caption == "Apply") + 1;

    /// <summary>
    /// Read by reflection through two private fields: the plug-in's window, then that window's
    /// shield.
    /// </summary>
    public GameObject Shield => (GameObject)typeof(ArchitectWindow).GetField("shield", BindingFlags.NonPublic | BindingFlags.Instance)
        .GetValue(typeof(Plugin).GetField("window", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin));

    public static Setting Setting(Preset preset, string key) => preset.Settings.Single(s => s.Key == key);

    public StationComponent Station(PlanetData planet, int id) => planet.factory.transport.stationPool[id];
    public long Power(PlanetData planet, int pc) => planet.factory.powerSystem.consumerPool[pc].workEnergyPerTick;

    public void Dispose()
    {
        // Unload runs only when the test left the plug-in loaded. Deleting the folder comes last,
        // after the save that unloading makes.
        if (manager != null) Unload();
        Console.SetOut(console);
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}
