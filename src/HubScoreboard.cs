using RoR2.UI;
using HarmonyLib;

namespace RiskHub;

// While the hub is active the vanilla scoreboard is always kept closed.
[HarmonyPatch(typeof(HUD), "SetScoreboardState")]
public static class HubScoreboard
{
    public static void Prefix(ref bool __0)
    {
        if (Plugin.Active)
        {
            // __0 is the requested scoreboard state; forcing it to false keeps the scoreboard
            // closed.
            __0 = false;
        }
    }
}
