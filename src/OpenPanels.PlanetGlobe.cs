/*
 * Forces the game's open station, distributor and battlefield base windows to reload their
 * contents by calling each window's own id-change handler. Each handler is looked up by name once,
 * when the class is first used, and turned into a delegate. Refresh then calls only the ones whose
 * window exists and is active.
 */
namespace QuavaVex.LogisticsArchitect
{
    // UI refresher
    internal static class OpenPanels
    {
        // Method binder
        private static System.Action<T> Bind<T>(string name)
        {
            // Builds an open-instance delegate, so the window is passed as the first argument.
            // AccessTools.Method finds the method by name even when it is not public.
            return (System.Action<T>)System.Delegate.CreateDelegate(
                typeof(System.Action<T>),
                HarmonyLib.AccessTools.Method(typeof(T), name));
        }

        /// <summary>
        /// These three fields are set when the class is first touched, so a handler that cannot be
        /// bound fails at that point rather than inside Refresh.
        /// </summary>
        private static readonly System.Action<UIStationWindow> station = Bind<UIStationWindow>("OnStationIdChange"); // Station ui
        private static readonly System.Action<UIDispenserWindow> dispenser = Bind<UIDispenserWindow>("OnDispenserIdChange"); // Distributor ui
        private static readonly System.Action<UIBattleBaseWindow> battleBase = Bind<UIBattleBaseWindow>("OnBattleBaseIdChange"); // Defense base ui

        // Refresh uncleared screen
        public static void Refresh()
        {
            UIRoot root = UIRoot.instance; // Root ui
            // Covers the main menu and loading, when no game UI exists yet.
            if (root == null || root.uiGame == null)
            {
                return; // Nothing open
            }
            UIGame game = root.uiGame; // Current game ui
            // Inactive windows are skipped so that hidden panels are not rebuilt.
            if (game.stationWindow != null && game.stationWindow.active)
            {
                station(game.stationWindow); // Refresh station
            }
            if (game.dispenserWindow != null && game.dispenserWindow.active)
            {
                dispenser(game.dispenserWindow); // Refresh distributor
            }
            if (game.battleBaseWindow != null && game.battleBaseWindow.active)
            {
                battleBase(game.battleBaseWindow); // Refresh defense base
            }
        }
    }
}
