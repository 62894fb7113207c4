/*
 * The start: does the host's part for Logistics Architect. It builds a game world through the
 * game stand-in, loads UXAssist and then the plug-in as BepInEx would, and runs engine frames
 * (in each, the game's VFInput.UpdateGameStates before the plug-in's Update) from commands on
 * standard input, one a line, until "quit" or the end of input. README lists the commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using QuavaVex.LogisticsArchitect;
using UnityEngine;
using Object = UnityEngine.Object;

// Default and current culture are both invariant, so float.Parse on command words and the numbers
// Show prints always use a dot.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// The first argument, when given, replaces the config folder; otherwise it is BepInEx/config under
// the working directory. It is set before either plug-in loads.
Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config");

// Maps the words accepted by build to the item ids passed to factory.Build; each value is also
// built once on the local planet at start.
var items = new Dictionary<string, int>
{
    ["pls"] = 2103, ["ils"] = 2104, ["miner"] = 2316, ["collector"] = 2105, ["distributor"] = 2107, ["battlebase"] = 3009
};
var data = new GameData();
var local = new PlanetData(data);
var far = new PlanetData(data);
data.localPlanet = local;
data.mainPlayer = new Player { planetData = local };
int slot = 0;
// The first three pairs fill package grids 0 to 2, and slot % 3 sends the last three to delivery
// grids 0 to 2: pair four (5001, 30) lands in deliveryPackage grids[0], so Show starts at 5001=70,
// 5002=18, 5003=25.
foreach (var (item, count) in new[] { (5001, 40), (5002, 10), (5003, 10), (5001, 30), (5002, 8), (5003, 15) })
{
    ItemGrid[] grids = slot < 3 ? data.mainPlayer.package.grids : data.mainPlayer.deliveryPackage.grids;
    grids[slot++ % 3] = new ItemGrid { itemId = item, count = count };
}
foreach (int item in items.Values) local.factory.Build(item);
// The far planet gets a single 2104, so Show lists stations on both planets.
far.factory.Build(2104);
GameMain.instance = new GameMain();
GameMain.data = data;
UIRoot.instance = new UIRoot();
UIGame ui = UIRoot.instance.uiGame;

var manager = new GameObject("BepInEx_Manager");
Chainloader.Load(typeof(UXAssist.UXAssist), manager);
// UXAssist loads first, the plug-in second, on the same manager; the cast relies on Load returning
// the created component.
var plugin = (Plugin)Chainloader.Load(typeof(Plugin), manager);

string line;
// Input ends at end of stream or at a line that trims to quit; blank lines are skipped without a
// frame.
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // Echoes the command with runs of spaces collapsed, showing what was parsed.
    Console.WriteLine("> " + string.Join(" ", words));
    // "press Apply All 2": the caption, then an optional index.
    bool indexed = words.Length > 2 && int.TryParse(words[^1], out _);
    // press Apply 3 has three words and a numeric last one, so caption is Apply and index 3;
    // toggle Enabled gives caption Enabled and index 1.
    string caption = string.Join(" ", words.Skip(1).Take(words.Length - (indexed ? 2 : 1)));
    int index = indexed ? int.Parse(words[^1]) : 1;
    switch (words[0])
    {
        // Runs the given number of frames, one by default; a count of zero or less runs none.
        case "frames": for (int i = words.Length > 1 ? int.Parse(words[1]) : 1; i > 0; i--) Frame(); break;
        case "click":
            // Without the launcher object, click prints no launcher and runs no frame.
            GameObject launcher = Launcher();
            if (launcher == null) Console.WriteLine("no launcher");
            else { Host.Click(launcher); Frame(); }
            break;
        case "press": Host.Press(caption, index); Frame(); break;
        case "toggle": Host.Toggle(caption, index); Frame(); break;
        case "type": Host.Type(words[1], string.Join(" ", words.Skip(2))); Frame(); break;
        case "slide": Host.Slide(int.Parse(words[1]), float.Parse(words[2])); Frame(); break;
        // Every key command sends Escape, whatever words follow.
        case "key": Host.Key(KeyCode.Escape); Frame(); break;
        case "mouse": Host.Mouse(float.Parse(words[1]), float.Parse(words[2])); Frame(); break;
        // Building runs no frame; a word missing from the table throws.
        case "build": local.factory.Build(items[words[1]]); break;
        case "open":
            // All three panels close first, so at most one is open afterwards and open none only
            // closes them; the name's place in station, distributor, battlebase picks the panel
            // from Panels.
            foreach (UIFacilityWindow panel in Panels()) panel.Close();
            if (words[1] != "none") Panels()[Array.IndexOf(new[] { "station", "distributor", "battlebase" }, words[1])].Open(local.factory, int.Parse(words[2]));
            break;
        case "menu": GameMain.instance.isMenuDemo = words[1] == "demo"; break;
        case "show": Show(); break;
        default: Console.WriteLine("unknown command: " + words[0]); break;
    }
}
// The manager is destroyed, then one more frame is stepped with it gone.
Object.Destroy(manager);
Frame();

// The game updates its input flags inside the frame, before the plug-in's Update.
void Frame() { Host.Step(VFInput.UpdateGameStates); }

// This order must match the names used by the open command.
UIFacilityWindow[] Panels() { return new UIFacilityWindow[] { ui.stationWindow, ui.dispenserWindow, ui.battleBaseWindow }; }

GameObject Launcher()
{
    // Inactive children are searched too, so a hidden launcher is still found and reported; null
    // when no object has that name.
    return ui.lowGroup.gameObject.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject)
        .FirstOrDefault(o => o.name == "Logistics Architect HUD button");
}

void Show()
{
    Console.WriteLine("window: " + (Host.Controls.Count > 0 ? "open" : "closed"));
    foreach (Host.Control control in Host.Controls) Console.WriteLine("  " + control);
    Console.WriteLine("status: " + plugin.Status);
    GameObject launcher = Launcher();
    Console.WriteLine("launcher: " + (launcher == null ? "none" : "active=" + launcher.activeSelf
        + " position=" + launcher.transform.position + " scale=" + launcher.transform.localScale));
    Console.WriteLine($"input: onGUI={VFInput.onGUI} onGUIOperate={VFInput.onGUIOperate} inScrollView={VFInput.inScrollView} inputing={VFInput.inputing}");
    foreach (var (name, planet) in new[] { ("local", local), ("far", far) })
    {
        PlanetFactory f = planet.factory;
        string Power(int pc) => "power=" + f.powerSystem.consumerPool[pc].workEnergyPerTick;
        // Pools are read from id 1 up to the cursor, exclusive, so slot 0 is never printed.
        for (int id = 1; id < f.transport.stationCursor; id++)
        {
            StationComponent s = f.transport.stationPool[id];
            // Checks run in this order, so a collector that is also stellar prints collector.
            string kind = s.isCollector ? "collector" : s.isVeinCollector ? "miner" : s.isStellar ? "ils" : "pls";
            Console.WriteLine($"{name} {kind} {id}: {Power(s.pcId)} tripRangeDrones={s.tripRangeDrones:0.####} deliveryDrones={s.deliveryDrones}"
                + $" pilerCount={s.pilerCount} idleDroneCount={s.idleDroneCount} droneAutoReplenish={s.droneAutoReplenish}"
                + (s.isStellar ? $" tripRangeShips={s.tripRangeShips} warpEnableDist={s.warpEnableDist} deliveryShips={s.deliveryShips}"
                    + $" idleShipCount={s.idleShipCount} shipAutoReplenish={s.shipAutoReplenish} includeOrbitCollector={s.includeOrbitCollector}"
                    + $" warperNecessary={s.warperNecessary} remoteLogic={s.storage[0].remoteLogic}" : "")
                + (s.isVeinCollector ? " speed=" + f.factorySystem.minerPool[s.minerId].speed : ""));
        }
        for (int id = 1; id < f.transport.dispenserCursor; id++)
        {
            DispenserComponent d = f.transport.dispenserPool[id];
            Console.WriteLine($"{name} distributor {id}: {Power(d.pcId)} idleCourierCount={d.idleCourierCount} courierAutoReplenish={d.courierAutoReplenish}");
        }
        for (int id = 1; id < f.defenseSystem.battleBases.cursor; id++)
        {
            Console.WriteLine($"{name} battlebase {id}: {Power(f.defenseSystem.battleBases.buffer[id].pcId)}");
        }
    }
    // Sums one item over both packages, so split stacks add up.
    int Count(int item) => data.mainPlayer.package.grids.Concat(data.mainPlayer.deliveryPackage.grids).Where(g => g.itemId == item).Sum(g => g.count);
    Console.WriteLine($"player: 5001={Count(5001)} 5002={Count(5002)} 5003={Count(5003)}");
    UIFacilityWindow open = Panels().FirstOrDefault(p => p.active);
    Console.WriteLine("panel: " + (open == null ? "none" : open.GetType().Name + " " + open.id + ": " + open.shown));
}
