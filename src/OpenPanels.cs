/*
 * Refreshes whichever of the game's station, distributor and battle-base panels is open, so values
 * written by the apply queue show without reselecting the building.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace QuavaVex.LogisticsArchitect;

internal static class OpenPanels
{
    /// <summary>
    /// Turns a named instance method of T, public or not, into an open delegate that takes the
    /// instance as its argument. A missing or differently shaped method throws while the type
    /// initializes, and Plugin catches that around Refresh.
    /// </summary>
    private static Action<T> Bind<T>(string name)
    {
        MethodInfo method = AccessTools.Method(typeof(T), name);
        return (Action<T>)Delegate.CreateDelegate(typeof(Action<T>), method);
    }

    // Non-public refresh methods of the game's building panels.
    private static readonly Action<UIStationWindow> station =
        Bind<UIStationWindow>("OnStationIdChange");
    private static readonly Action<UIDispenserWindow> dispenser =
        Bind<UIDispenserWindow>("OnDispenserIdChange");
    private static readonly Action<UIBattleBaseWindow> battleBase =
        Bind<UIBattleBaseWindow>("OnBattleBaseIdChange");

    public static void Refresh()
    {
        UIRoot root = UIRoot.instance;
        if (root == null || root.uiGame == null) { return; }
        UIGame game = root.uiGame;
        // Refresh only an open selected-building panel.
        if (game.stationWindow != null && game.stationWindow.active)
        {
            station(game.stationWindow);
        }
        if (game.dispenserWindow != null && game.dispenserWindow.active)
        {
            dispenser(game.dispenserWindow);
        }
        if (game.battleBaseWindow != null && game.battleBaseWindow.active)
        {
            battleBase(game.battleBaseWindow);
        }
    }
}
