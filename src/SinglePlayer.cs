/*
 * Makes a guest leave the lobby when the host goes silent, removes the guest's own network user,
 * kicks it, or sends a chat signal naming it. HubKickedGuest polls in Update during pre-game,
 * while Harmony patches on every HandleKick and on Chat.AddMessage call the same static Leave. Its
 * static leaving flag makes it act once until the client has stopped.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskHub;

/// Verlaesst als Gast die Lobby, wenn der Host schweigt oder den eigenen Spieler entfernt.
public sealed class HubKickedGuest : MonoBehaviour
{
    public const string Token = "RISKHUB_KICK_SIGNAL";
    private bool hadUser;
    /// <summary>
    /// Shared by all callers; cleared in Update only once no client is active.
    /// </summary>
    private static bool leaving;
    private float lostSince = -1f;

    /// <summary>
    /// Disconnect and lobby leave sit in separate try blocks, so a failure in the first does not
    /// skip the second.
    /// </summary>
    public static void Leave(string why)
    {
        if (leaving) return;
        leaving = true;
        Debug.Log("[Risk Hub] Lobby verlassen: " + why);
        try
        {
            if (RoR2.Console.instance) RoR2.Console.instance.SubmitCmd(null, "disconnect", false);
        }
        catch { }
        try
        {
            var lobbyManager = PlatformSystems.lobbyManager;
            if (lobbyManager != null && lobbyManager.isInLobby) lobbyManager.LeaveLobby();
        }
        catch { }
    }

    private void Update()
    {
        if (!NetworkClient.active) leaving = false;
        if (NetworkServer.active || !NetworkClient.active || !PreGameController.instance || !Plugin.Instance || !Plugin.Instance.Enabled.Value)
        {
            lostSince = -1f;
            hadUser = false;
            return;
        }
        try
        {
            var client = NetworkManager.singleton ? NetworkManager.singleton.client : null;
            var connection = client?.connection;
            // A lastMessageTime of zero means no message yet; otherwise more than 6 seconds of
            // scaled-time silence makes the guest leave.
            if (connection != null && connection.lastMessageTime > 0f && Time.time - connection.lastMessageTime > 6f)
            {
                Leave("keine Nachrichten mehr vom Host");
                return;
            }
        }
        catch { }
        var user = Plugin.Instance.User;
        bool present = user != null && user.currentNetworkUser;
        if (present)
        {
            hadUser = true;
            lostSince = -1f;
            return;
        }
        // Leaves only after the user was present once and has then stayed missing for over 3
        // seconds; the first missing frame just records the time.
        if (!hadUser) return;
        if (lostSince < 0f)
        {
            lostSince = Time.unscaledTime;
            return;
        }
        if (Time.unscaledTime - lostSince > 3f)
        {
            hadUser = false;
            lostSince = -1f;
            Leave("eigener Spieler vom Host entfernt");
        }
    }
}

[HarmonyPatch]
public static class HubKickPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(NetworkManagerSystem)))
            if (method.Name == "HandleKick") yield return method;
    }

    private static void Postfix() => HubKickedGuest.Leave("gekickt");
}

[HarmonyPatch(typeof(Chat), "AddMessage", new[] { typeof(ChatMessageBase) })]
public static class HubKickSignal
{
    private static bool Prefix(ChatMessageBase message)
    {
        var simple = message as Chat.SimpleChatMessage;
        if (simple == null || simple.baseToken != HubKickedGuest.Token) return true;
        try
        {
            var self = Plugin.Instance && Plugin.Instance.User != null ? Plugin.Instance.User.currentNetworkUser : null;
            if (!NetworkServer.active && self && simple.paramTokens != null && simple.paramTokens.Length > 0)
            {
                string target = simple.paramTokens[0];
                // Leaves only when the first parameter equals this client's network user id as
                // text.
                if (target == self.id.value.ToString()) HubKickedGuest.Leave("vom Host gekickt");
            }
        }
        catch { }
        // The signal message is always swallowed, including on the host and when it names another
        // player.
        return false;
    }
}
