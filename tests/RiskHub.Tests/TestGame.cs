// Shared test helper: starts the stand-in game as example/Program.cs does (example's Host and Loader), with a config
// folder of its own, plays it like the player and leaves the game at its title for the next test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RiskHub.Example;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace RiskHub.Tests;

public sealed class TestGame : IDisposable
{
    // The config folder, inside a game folder that also holds the game's saved profiles.
    public readonly string ConfigPath;
    readonly bool ownFolder;
    // Debug output of the run; Errors holds the errors and exceptions (those inside Unity messages are logged, not thrown).
    public readonly List<string> Log = new(), Errors = new();
    public readonly Plugin Plugin;
    public readonly LocalUser User;

    // with: the name of another plug-in's stand-in (stubs/Mods, e.g. "QuickRestart") that the loader loads before the plug-in.
    // folder: a game folder kept from an earlier session (the caller deletes it); otherwise a fresh one, deleted at the end.
    public TestGame(string profileName = "Player", string with = null, string folder = null)
    {
        ownFolder = folder == null;
        ConfigPath = Path.Combine(folder ?? NewFolder(), "config");
        Application.logMessageReceived += Collect;
        bool running = RoR2Application.instance;
        if (running) ForgetEarlierNightmare();
        Plugin = (Plugin)Host.Start(ConfigPath, profileName, typeof(Plugin).Assembly, with == null ? [] : [with])[0];
        User = LocalUserManager.readOnlyLocalUsersList[^1];
        // A game already running from an earlier test goes back to a fresh title, as if the plug-in had been there from the start.
        if (running) SceneManager.LoadScene("title");
    }

    // The game loads the plug-in once, but each test loads it again: the difficulty and the handlers that HubNightmare.Register
    // added at an earlier load are dropped, so the rule catalog's Albtraum choice is the one the new load registers.
    static void ForgetEarlierNightmare()
    {
        DifficultyCatalog.difficultyDefs = DifficultyCatalog.difficultyDefs[..(int)DifficultyIndex.Count];
        foreach (var (type, field) in new[] { (typeof(R2API.RecalculateStatsAPI), "handlers"), (typeof(Stage), "onStageStartGlobal"), (typeof(RoR2Application), "onUpdate"), (typeof(Run), "onRunStartGlobal"), (typeof(Run), "onRunDestroyGlobal") })
        {
            var handlers = type.GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var kept = ((Delegate)handlers.GetValue(null))?.GetInvocationList().Where(d => !d.Method.DeclaringType.FullName.StartsWith(typeof(HubNightmare).FullName));
            handlers.SetValue(null, Delegate.Combine(kept?.ToArray() ?? []));
        }
    }

    // A fresh game folder of its own.
    public static string NewFolder() => Path.Combine(Path.GetTempPath(), "RiskHubTests", Guid.NewGuid().ToString("N"));

    public void Step(int frames = 1) => EngineLoop.Step(frames);

    // Steps until the condition holds; false if it still fails after the given number of frames.
    public bool StepUntil(Func<bool> condition, int frames = 1800)
    {
        for (int i = 0; !condition(); i++)
        {
            if (i == frames) return false;
            Step();
        }
        return true;
    }

    // The player clicks single player at the title; the lobby opens and the hub gets built around the player's avatar.
    public TestGame ToLobby()
    {
        Assert.True(StepUntil(Host.ClickSinglePlayer), "the title menu never showed");
        Assert.True(StepUntil(() => Plugin.room && Plugin.Camera && User.cachedBody), "the hub was not built: " + string.Join(" | ", Errors));
        return this;
    }

    public Station Station(StationKind kind) => Plugin.room.Stations.Find(s => s.Kind == kind);

    // The player holds the movement input toward the point (relative to the camera, as he sees it) until his feet are there.
    public void WalkTo(Vector3 point, int frames = 1200)
    {
        var input = User.inputPlayer;
        try
        {
            for (int i = 0; ; i++)
            {
                // A body being respawned is waited for.
                var body = User.cachedBody;
                Vector3 to = body ? Vector3.ProjectOnPlane(point - body.footPosition, Vector3.up) : Vector3.one;
                if (to.magnitude < .05f) return;
                Assert.True(i < frames, $"the body at {(body ? body.footPosition : "none")} did not reach {point}");
                if (!body) { Step(); continue; }
                // In a run the hub's camera is gone and the run's own rig views the body.
                Quaternion view = (Plugin.Camera ? Plugin.Camera : User.currentNetworkUser.cameraRigController).currentCameraState.rotation;
                Vector3 forward = Vector3.ProjectOnPlane(view * Vector3.forward, Vector3.up).normalized, right = Vector3.Cross(Vector3.up, forward);
                // The last step is slowed so it ends on the point.
                Vector3 move = to / Mathf.Max(to.magnitude, body.moveSpeed * Time.fixedDeltaTime);
                input.SetAxis(0, Vector3.Dot(move, right));
                input.SetAxis(1, Vector3.Dot(move, forward));
                Step();
            }
        }
        finally { input.SetAxis(0, 0f); input.SetAxis(1, 0f); }
    }

    // The plug-in keeps the host's votes for the whole process: a test's votes are forgotten, so later lobbies start without them.
    public void ForgetSavedVotes() => ((Dictionary<string, string>)typeof(HubVotes).GetField("saved", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();

    // Walks onto the launch platform's edge, which readies the player.
    public void StandOnPlatform() => WalkTo(Plugin.Origin + HubWorld.PlatformCenter + new Vector3(0f, 0f, 4.7f));

    // Walks to 1.5 units in front of the station's screen, or onto the station's point where that is nearer to another station.
    // A straight way over the launch platform, which would ready the player, goes around it along the spawn's row (z = -15).
    public Station WalkTo(StationKind kind)
    {
        var station = Station(kind);
        Vector3 front = station.Position - Vector3.ProjectOnPlane(station.Display.forward, Vector3.up).normalized * 1.5f;
        Vector3 target = Plugin.room.Closest(front) == station ? front : station.Position, from = User.cachedBody.footPosition, lane = Plugin.Origin + HubLayout.SpawnPoint;
        for (float t = 0f; t <= 1f; t += .01f)
        {
            Vector3 q = Vector3.Lerp(from, target, t) - Plugin.Origin - HubWorld.PlatformCenter;
            if (Mathf.Abs(q.x) > 8.5f || Mathf.Abs(q.z) > 5.5f) continue;
            WalkTo(new Vector3(from.x, 0f, lane.z));
            WalkTo(new Vector3(target.x, 0f, lane.z));
            break;
        }
        WalkTo(target);
        return station;
    }

    // The player turns the camera with the look input until it faces the point horizontally.
    public void AimAt(Vector3 point)
    {
        static float Yaw(Vector3 v) => MathF.Atan2(v.x, v.z) * 180f / MathF.PI;
        float turn = Yaw(point - User.cachedBody.corePosition) - Yaw(Plugin.Camera.currentCameraState.rotation * Vector3.forward);
        User.inputPlayer.SetAxis(2, (turn + 540f) % 360f - 180f);
        Step();
        User.inputPlayer.SetAxis(2, 0f);
        Step();
    }

    // The player presses interact (Rewired action 5) for one frame.
    public void Interact()
    {
        User.inputPlayer.Press(5);
        Step();
        User.inputPlayer.Release(5);
    }

    public void Escape()
    {
        EngineLoop.PressKey(KeyCode.Escape);
        Step();
        EngineLoop.ReleaseKey(KeyCode.Escape);
    }

    // Walks to the station and interacts: its panel opens.
    public HubMonitor Open(StationKind kind)
    {
        WalkTo(kind);
        Interact();
        Assert.True(Plugin.panels.IsOpen && Plugin.panels.CurrentStation == kind, kind + " did not open");
        return Plugin.panels.GetMonitor(kind);
    }

    // The HUD's context prompt as the player sees it (glyph, then description), or "" when hidden.
    public string Prompt
    {
        get
        {
            var context = Plugin.Camera && Plugin.Camera.hud ? Plugin.Camera.hud.contextManager : null;
            return context && context.contextDisplay.activeInHierarchy ? context.glyphTMP.text + " " + context.descriptionTMP.text : "";
        }
    }

    // The player clicks the button showing this label (or named so) on a canvas that takes clicks: shown, with an enabled
    // GraphicRaycaster and no CanvasGroup above that lets raycasts through. Fails unless exactly one such button is there.
    public void Click(string label)
    {
        var found = UnityEngine.Object.FindObjectsOfType<Button>().Where(b => b.IsActive() && b.IsInteractable() && TakesClicks(b.transform) &&
            (b.name == label || b.GetComponentsInChildren<TMP_Text>().Any(t => t.text == label))).ToList();
        Assert.True(found.Count == 1, $"{found.Count} clickable buttons \"{label}\"");
        found[0].Press();
    }

    static bool TakesClicks(Transform t)
    {
        var canvas = t.GetComponentInParent<Canvas>();
        canvas = canvas ? canvas.rootCanvas : null;
        var raycaster = canvas ? canvas.GetComponent<GraphicRaycaster>() : null;
        if (!canvas || !canvas.enabled || !raycaster || !raycaster.enabled) return false;
        for (; t; t = t.parent) if (t.GetComponent<CanvasGroup>() is { } group && !group.blocksRaycasts) return false;
        return true;
    }

    // The session ends and the player leaves the platform lobby; the loader's object with the plug-ins goes (and their entries), the player signs out.
    public void Dispose()
    {
        if (RoR2.Console.instance) RoR2.Console.instance.SubmitCmd(null, "disconnect", false);
        PlatformSystems.lobbyManager.LeaveLobby();
        if (Plugin) UnityEngine.Object.Destroy(Plugin.gameObject);
        BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
        LocalUserManager.RemoveUser(User);
        if (User.eventSystem) UnityEngine.Object.Destroy(User.eventSystem.gameObject);
        Step(2);
        Application.logMessageReceived -= Collect;
        if (ownFolder) Directory.Delete(Path.GetDirectoryName(ConfigPath), true);
    }

    void Collect(string condition, string stackTrace, LogType type)
    {
        Log.Add(condition);
        if (type == LogType.Error || type == LogType.Exception) Errors.Add(condition + "\n" + stackTrace);
    }
}
