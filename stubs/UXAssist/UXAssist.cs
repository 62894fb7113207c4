/*
 * Stand-in for the UXAssist plug-in: only its Factory / AutoConfigLogistics entry, which Logistics
 * Architect reads to stand aside while UXAssist configures logistics itself.
 */
using BepInEx;

namespace UXAssist
{
    [BepInPlugin("org.soardev.uxassist", "UXAssist", "1.0.0")]
    public sealed class UXAssist : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Factory", "AutoConfigLogistics", false, "Auto-config logistic stations.");
        }
    }
}
