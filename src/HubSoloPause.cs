using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RiskHub;

// Pauses only while the hub is truly solo. Once a second participant
// exists it never pauses, and any pause it owns is released.
public sealed class HubSoloPause : MonoBehaviour
{
    public static bool InvitePending { get; private set; }
    public static bool OwnsPause { get; private set; }
    public static bool Enabled => Plugin.Instance && Plugin.Instance.Enabled.Value;
    public static bool Solo
    {
        get
        {
            // Solo needs a host, exactly one network user, no pending invite and, when in a lobby,
            // at most one member; a null lobby manager counts as solo.
            if (!Enabled || !NetworkServer.active ||
                NetworkUser.readOnlyInstancesList.Count != 1 || InvitePending)
            {
                return false;
            }
            LobbyManager lobby = PlatformSystems.lobbyManager;
            return lobby is null || !lobby.isInLobby || lobby.GetLobbyMemberCount() <= 1;
        }
    }
    public static void NotifyInviteOpened()
    {
        InvitePending = true;
        // Releasing at once means the game is not left paused while someone may be joining.
        ReleasePause();
    }
    public static void ReleasePause()
    {
        if (!OwnsPause)
        {
            return;
        }
        if (PauseStopController.instance)
        {
            PauseStopController.instance.Pause(false);
        }
        else
        {
            // Without a PauseStopController, the time scale is restored directly.
            Time.timeScale = 1f;
        }
        OwnsPause = false;
    }
    private void Update()
    {
        bool open = RoR2.PauseManager.PauseScreenIsOpen();
        if (!NetworkServer.active)
        {
            // A client never owns the pause, so any leftover state is reset.
            ReleasePause();
            InvitePending = false;
            return;
        }
        // A pending invitation ends once a second participant or lobby member exists.
        if (NetworkUser.readOnlyInstancesList.Count > 1 ||
            PlatformSystems.lobbyManager is { } lobby &&
            lobby.isInLobby && lobby.GetLobbyMemberCount() > 1)
        {
            InvitePending = false;
        }
        if (!open && !OwnsPause)
        {
            // Closing the pause screen while no pause is owned ends the invite wait, so reopening
            // can pause again.
            InvitePending = false;
        }
        // An owned pause ends when the screen closes, a second participant appears, or the option
        // is turned off.
        if (OwnsPause && (!open || !Solo || !Enabled))
        {
            ReleasePause();
            return;
        }
        // A pause that is already in place is never taken over, so only a pause this component
        // started is ever released.
        if (open && Solo && !OwnsPause && PauseStopController.instance &&
            !PauseStopController.instance.isPaused &&
            PauseStopController.instance.canControlPause)
        {
            OwnsPause = true;
            PauseStopController.instance.Pause(true);
        }
    }
    private void OnDestroy()
    {
        ReleasePause();
        InvitePending = false;
    }
}

[HarmonyPatch(typeof(PauseStopController), nameof(PauseStopController.canControlPause), MethodType.Getter)]
public static class HubPauseControl
{
    private static void Postfix(PauseStopController __instance, ref bool __result)
    {
        // With the option off and no owned pause, the game's own result stands.
        if (!HubSoloPause.Enabled && !HubSoloPause.OwnsPause)
        {
            return;
        }
        LocalUser user = Plugin.Get(__instance, "_localUser") as LocalUser;
        // Staying true while OwnsPause lets the later Pause(false) release go through even after
        // the hub stops being solo.
        __result = user is not null && user.currentNetworkUser &&
            user.currentNetworkUser.isParticipating &&
            (HubSoloPause.OwnsPause || HubSoloPause.Solo);
    }
}

// Opening the invite overlay on any lobby manager releases the solo pause.
[HarmonyPatch]
public static class HubInvitePause
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (Type type in typeof(LobbyManager).Assembly.GetTypes())
        {
            // Only subclasses are patched; the base type is skipped.
            if (type == typeof(LobbyManager) ||
                !typeof(LobbyManager).IsAssignableFrom(type))
            {
                continue;
            }
            MethodInfo method = type.GetMethod("OpenInviteOverlay",
                BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
            if (method is not null && !method.IsAbstract &&
                method.GetMethodBody()?.GetILAsByteArray().Length > 1)
            {
                yield return method;
            }
        }
    }
    private static void Prefix()
    {
        if (HubSoloPause.Enabled)
        {
            HubSoloPause.NotifyInviteOpened();
        }
    }
}
