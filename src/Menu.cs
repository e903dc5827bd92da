/*
 * Turns the main menu's single-player button into a way into a hosted lobby while the plugin's
 * Enabled setting is on, and brings the menu back to its title screen after such a session ends. A
 * Harmony postfix on MainMenuController.Start attaches HubMainMenu. Each frame, its LateUpdate
 * swaps the button's click handler, label and hover text, reasserts them and hides the multiplayer
 * entries, or undoes all of this, using the original values it saved. HubMenuReturn notices a
 * finished session, leaves the platform lobby and steers the menu to the title screen. Its static
 * ReturnPending is read by HubMainMenu before it creates a lobby, and by a prefix that makes
 * MainMenuController.IsInLobby report false.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using RoR2.UI.MainMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using BepInEx.Configuration;

namespace RiskHub;

[HarmonyPatch(typeof(MainMenuController), "Start")]
public static class HubMainMenuPatch
{
    /// <summary>
    /// Start can run again on the same controller, and this check keeps it to a single HubMainMenu
    /// per menu.
    /// </summary>
    private static void Postfix(MainMenuController __instance)
    {
        if (!__instance.GetComponent<HubMainMenu>()) __instance.gameObject.AddComponent<HubMainMenu>();
    }

    public static void ConfigureQuickRestart()
    {
        // Does nothing unless the plugin with this GUID is loaded; otherwise it binds two Graphics
        // position entries on that plugin's own config and overwrites their values.
        if (!Chainloader.PluginInfos.TryGetValue("com.IkalaGaming.QuickRestart", out var info)) return;
        info.Instance.Config.Bind("Graphics", "RestartPosition", "bottom").Value = "1";
        info.Instance.Config.Bind("Graphics", "CharacterPosition", "bottom").Value = "2";
    }
}

public sealed class HubMainMenu : MonoBehaviour
{
    private static string Title => HubLoc.Tr("Zum Hub");
    private static string Hover => HubLoc.Tr("Betritt den Hub, wähle deinen Charakter und bereite deinen Run vor.");
    private MainMenuController menu;
    private HGButton button;
    /// <summary>
    /// originalClick is the event the button had before the swap, used by Restore and by the
    /// fallback in OpenHub; hubClick is the replacement, compared by reference in Maintain.
    /// </summary>
    private Button.ButtonClickedEvent originalClick, hubClick;
    private TMP_Text label;
    private string originalText, originalHover, originalToken;
    private LanguageTextMeshController language;
    private bool languageEnabled;
    /// <summary>
    /// applied holds from a successful Apply until the next Restore; busy holds while OpenHub runs
    /// and blocks Enter and ResetAfterReturn.
    /// </summary>
    private bool applied, busy;
    /// <summary>
    /// Maps each hidden multiplayer entry to its activeSelf before hiding; only the first value is
    /// kept, so later frames never record the already-hidden state.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<GameObject, bool> hidden = new();

    private void Awake() => menu = GetComponent<MainMenuController>();
    /// <summary>
    /// Re-enables the button whenever the menu object becomes active again, unless a hub launch is
    /// still running.
    /// </summary>
    private void OnEnable() => ResetAfterReturn();

    public void ResetAfterReturn()
    {
        if (button && !busy) button.interactable = true;
    }

    /// <summary>
    /// Runs after every Update of the frame. With Enabled on, it applies the swap once and
    /// reasserts it afterwards; with Enabled off, it undoes a swap that is in place.
    /// </summary>
    private void LateUpdate()
    {
        if (!menu || !Plugin.Instance) return;
        bool on = Plugin.Instance.Enabled.Value;
        // zeigt button nicht mehr auf den Einzelspieler-Knopf, ist die gemerkte Referenz tot -- dann Zustand neu fangen
        if (applied && button != menu.singlePlayerButton) Restore();
        if (on)
        {
            if (!applied) Apply();
            // Checked again because Apply leaves applied false when the menu has no single-player
            // button yet, so Maintain never runs with a null button.
            if (applied) Maintain();
        }
        else if (applied) Restore();
    }

    /// <summary>
    /// Finds the button's text, inactive children included. Only when it is a different object does
    /// it restore the old label and record the new one's text and its localisation controller's
    /// token and enabled state, so the hub title is never saved as an original.
    /// </summary>
    private void BindLabel()
    {
        var now = button.GetComponentInChildren<TMP_Text>(true);
        if (now == label) return;
        RestoreLabel();
        label = now;
        if (!label) return;
        originalText = label.text;
        language = label.GetComponent<LanguageTextMeshController>();
        if (language)
        {
            originalToken = language.token;
            languageEnabled = language.enabled;
        }
    }

    private void Apply()
    {
        button = menu.singlePlayerButton;
        if (!button) return;
        // Saved before replacement so Restore can put them back; the label is bound only after
        // applied is set.
        originalClick = button.onClick;
        originalHover = button.hoverToken;
        hubClick = new Button.ButtonClickedEvent();
        hubClick.AddListener(Enter);
        button.onClick = hubClick;
        applied = true;
        BindLabel();
    }

    private void Maintain()
    {
        // If something else assigned a new onClick, that one becomes the remembered original and
        // the hub event is put back on top.
        if (button.onClick != hubClick) { originalClick = button.onClick; button.onClick = hubClick; }
        BindLabel();
        // The localisation controller is disabled so it stops rewriting the text; each value is
        // compared first so unchanged values are not written every frame.
        if (language) { language.enabled = false; if (language.token != Title) language.token = Title; }
        if (label && label.text != Title) label.text = Title;
        if (button.hoverToken != Hover) button.hoverToken = Hover;
        if (button.hoverLanguageTextMeshController && button.hoverLanguageTextMeshController.token != Hover)
            button.hoverLanguageTextMeshController.token = Hover;
        // Alle Koop-Wege aus der Hauptansicht ausblenden.
        foreach (var extra in new[] { menu.onlineMultiplayerButtonTransition, menu.localMultiplayerButtonTransition, menu.splitscreenMultiplayerButtonTransition })
            if (extra && extra != button)
            {
                if (!hidden.ContainsKey(extra.gameObject))
                    hidden[extra.gameObject] = extra.gameObject.activeSelf;
                if (extra.gameObject.activeSelf) extra.gameObject.SetActive(false);
            }
    }

    /// <summary>
    /// Ignored while a launch runs or before the swap is applied, so repeated clicks start at most
    /// one coroutine.
    /// </summary>
    public void Enter() { if (busy || !applied) return; StartCoroutine(OpenHub()); }

    /// <summary>
    /// Disables the button and waits for ReturnPending to clear. With a lobby manager and internet
    /// reachable, it creates a lobby if needed and waits up to 10 seconds for it. On success it
    /// hosts a ClassicRun through the console and leaves the button disabled; otherwise it runs the
    /// saved original click and re-enables the button.
    /// </summary>
    private IEnumerator OpenHub()
    {
        busy = true;
        button.interactable = false;
        // Erst warten, bis HubMenuReturn die alte Lobby abgebaut hat.
        while (HubMenuReturn.ReturnPending) yield return null;
        var lobbyManager = PlatformSystems.lobbyManager;
        if (lobbyManager != null && Application.internetReachability != NetworkReachability.NotReachable)
        {
            if (!lobbyManager.isInLobby) lobbyManager.CreateLobby();
            // Unscaled time keeps the timeout running even when timeScale is zero.
            float until = Time.unscaledTime + 10f;
            while (!lobbyManager.isInLobby && Time.unscaledTime < until) yield return null;
            if (lobbyManager.isInLobby)
            {
                RoR2.Console.instance.SubmitCmd(null, "gamemode ClassicRun; host 1;", false);
                busy = false;
                yield break;
            }
        }
        // Reached when offline, without a lobby manager, or after the timeout; the menu's normal
        // single-player action runs instead.
        originalClick.Invoke();
        busy = false;
        if (button) button.interactable = true;
    }
    private void RestoreLabel()
    {
        // Token and enabled state go back before the text; clearing both references afterwards
        // makes BindLabel treat the next label as new.
        if (language) { language.token = originalToken; language.enabled = languageEnabled; }
        if (label) label.text = originalText;
        label = null; language = null;
    }
    private void Restore()
    {
        // Each hidden entry gets its saved active state back, with destroyed ones skipped.
        // Clearing the map and the fields lets a later Apply capture fresh originals.
        if (button) { button.onClick = originalClick; button.hoverToken = originalHover; button.interactable = true; }
        RestoreLabel();
        foreach (var pair in hidden) if (pair.Key) pair.Key.SetActive(pair.Value);
        hidden.Clear();
        applied = false; button = null; hubClick = null;
    }
    /// <summary>
    /// Keeps the hub handler from staying on the button once this component is gone.
    /// </summary>
    private void OnDestroy() { if (applied) Restore(); }
}

public sealed class HubMenuReturn : MonoBehaviour
{
    /// <summary>
    /// Set while Plugin.Active holds. Cleared when the plugin is disabled, when the menu reaches
    /// its title screen, or on destroy.
    /// </summary>
    public static bool SessionObserved { get; private set; }
    /// <summary>
    /// True only if a session was observed, the plugin is enabled, and no server, client, pre-game
    /// controller or active mission exists. The network manager must also have no desired host.
    /// </summary>
    public static bool ReturnPending =>
        SessionObserved
        && Plugin.Instance
        && Plugin.Instance.Enabled.Value
        && !NetworkServer.active
        && !NetworkClient.active
        && !PreGameController.instance
        && !HubServices.MissionActive
        && (!NetworkManagerSystem.singleton || NetworkManagerSystem.singleton.desiredHost.hostType == HostDescription.HostType.None);
    private float retryAt;
    /// <summary>
    /// -1 means no return is scheduled; otherwise it is the unscaled time from which leaving may
    /// begin.
    /// </summary>
    private float returnAt = -1f;

    private void Update()
    {
        if (!Plugin.Instance || !Plugin.Instance.Enabled.Value)
        {
            SessionObserved = false;
            returnAt = -1f;
            return;
        }
        if (Plugin.Active)
        {
            SessionObserved = true;
            returnAt = -1f;
            return;
        }
        // Anything that stops a return from being pending also drops a schedule already made, so
        // the 0.25 second delay restarts next time.
        if (!ReturnPending) { returnAt = -1f; return; }
        var menu = MainMenuController.instance;
        if (!menu) return;
        // Titel erst kurz anzeigen, dann die Lobby verlassen
        if (returnAt < 0f) { returnAt = Time.unscaledTime + 0.25f; return; }
        if (Time.unscaledTime < returnAt) return;
        var lobbyManager = PlatformSystems.lobbyManager;
        if (lobbyManager != null && lobbyManager.isInLobby)
        {
            // LeaveLobby nach kurzer Wartezeit erneut versuchen, nicht in jedem Frame.
            if (Time.unscaledTime >= retryAt)
            {
                retryAt = Time.unscaledTime + 0.5f;
                lobbyManager.LeaveLobby();
            }
            // Menu screens are left alone until the lobby is actually gone.
            return;
        }
        // Aus einem Koop-Untermenue zurueck auf die Hauptansicht.
        if (menu.desiredMenuScreen == menu.multiplayerMenuScreen
            || menu.desiredMenuScreen == menu.localMultiplayerMenuScreen
            || menu.currentMenuScreen == menu.multiplayerMenuScreen
            || menu.currentMenuScreen == menu.localMultiplayerMenuScreen)
            menu.SetDesiredMenuScreen(menu.titleMenuScreen);
        // Only once both current and desired screen are the title is the session flag cleared.
        // Example: a session ends at 10.0, so leaving starts at 10.25 and repeats at 10.75 until
        // the lobby is gone. Once the title screen has settled, ReturnPending turns false and the
        // waiting OpenHub may proceed.
        if (menu.currentMenuScreen == menu.titleMenuScreen && menu.desiredMenuScreen == menu.titleMenuScreen)
        {
            SessionObserved = false;
            returnAt = -1f;
            var hubMenu = menu.GetComponent<HubMainMenu>();
            if (hubMenu) hubMenu.ResetAfterReturn();
        }
    }

    private void OnDestroy() => SessionObserved = false;
}

[HarmonyPatch(typeof(MainMenuController), "IsInLobby")]
public static class HubMenuLobbyRedirect
{
    /// <summary>
    /// While a return is pending the original IsInLobby is skipped and reports false; otherwise it
    /// runs unchanged.
    /// </summary>
    private static bool Prefix(ref bool __result)
    {
        if (!HubMenuReturn.ReturnPending) return true;
        __result = false;
        return false;
    }
}
