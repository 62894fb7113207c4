/*
 * Places the HUD button's centre: x mirrors production across mecha (mecha 100, production 140
 * gives 60), and y adds half of both heights to production's centre, then nets minus 6.
 */
using UnityEngine;

namespace QuavaVex.LogisticsArchitect;

internal static partial class LauncherLayout
{
    // The two native buttons are stacked and inverse-scaled together. Centre the
    // extra HUD button above both rather than as a third child of their grid.
    public static Vector2 Position(Vector2 mecha, Vector2 production,
        float nativeHeight, float buttonHeight)
    {
        const float ExtraSpacing = 6f;
        return new Vector2(
            2f * mecha.x - production.x,
            production.y + (nativeHeight + buttonHeight) * 0.5f + ExtraSpacing
            - 12f);
    }
}
