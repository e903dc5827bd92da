/*
 * Holds fixed hub coordinates and a Harmony patch on the character select screen. Position maps
 * each listed station kind to a local point. HubLateLobbyUI runs after CharacterSelectController's
 * Awake, Start or OnEnable and, while the plugin is active, asks it to find the lobby again.
 */
using HarmonyLib;
using UnityEngine;

namespace RiskHub
{
    /// <summary>Fixed positions of the hub's spawn, waiting area and stations.</summary>
    public static class HubLayout
    {
        public static readonly Vector3 SpawnPoint = new Vector3(-19f, 1f, -15f);
        public static readonly Vector3 PlatformOffset = new Vector3(-19f, 0f, -1f);
        public static readonly Vector3 WaitingCenter = new Vector3(-19f, 0f, -12f);

        public const float TrainingFront = -2f;
        public const float Left = -32f, Right = 6f, CenterX = -13f, Width = 38f, TrainingCenterZ = 14f;

        public static Vector3 Position(StationKind kind)
        {
            switch (kind)
            {
                case StationKind.Run: return new Vector3(-22f, 0f, -3f); // run terminal
                case StationKind.Survivor: return new Vector3(-16f, 0f, -3f); // survivor terminal
                case StationKind.Queue: return new Vector3(4.8f, 0f, -26.5f);
                case StationKind.Items: return new Vector3(-28.15f, 0f, 27.85f);
                case StationKind.Players: return new Vector3(-10f, 0f, -3f);
                // Every kind not listed above gets this point.
                default: return new Vector3(-30.2f, 0f, 25.8f);
            }
        }
    }

    // Re-discovers the lobby once the character select UI has initialized.
    [HarmonyPatch]
    public static class HubLateLobbyUI
    {
        /// <summary>
        /// Yields only those of the three methods declared on the type itself that have a body, so
        /// absent methods are skipped instead of being patched.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "Awake", "Start", "OnEnable" })
            {
                var method = typeof(RoR2.UI.CharacterSelectController).GetMethod(name,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (method != null && method.GetMethodBody() != null) yield return method;
            }
        }

        static void Postfix() { if (Plugin.Active) Plugin.Instance.RediscoverLobby(); }
    }
}
