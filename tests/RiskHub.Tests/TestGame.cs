// Shared test helper: starts the stand-in game as example/Program.cs does (example's Host and Loader), with a config
// folder of its own, plays it like the player and leaves the game at its title for the next test.
using System;
using System.Collections.Generic;
using System.IO;
using RiskHub.Example;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace RiskHub.Tests;

public sealed class TestGame : IDisposable
{
    public readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "RiskHubTests", Guid.NewGuid().ToString("N"));
    // Debug output of the run; Errors holds the errors and exceptions (those inside Unity messages are logged, not thrown).
    public readonly List<string> Log = new(), Errors = new();
    public readonly Plugin Plugin;
    public readonly LocalUser User;

    public TestGame(string profileName = "Player")
    {
        Application.logMessageReceived += Collect;
        bool running = RoR2Application.instance;
        Plugin = (Plugin)Host.Start(ConfigPath, profileName, typeof(Plugin).Assembly)[0];
        User = LocalUserManager.readOnlyLocalUsersList[^1];
        // A game already running from an earlier test goes back to a fresh title, as if the plug-in had been there from the start.
        if (running) SceneManager.LoadScene("title");
    }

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

    // The session ends and the player leaves the platform lobby; the loader's object with the plug-in goes, the player signs out.
    public void Dispose()
    {
        if (RoR2.Console.instance) RoR2.Console.instance.SubmitCmd(null, "disconnect", false);
        PlatformSystems.lobbyManager.LeaveLobby();
        if (Plugin) UnityEngine.Object.Destroy(Plugin.gameObject);
        LocalUserManager.RemoveUser(User);
        if (User.eventSystem) UnityEngine.Object.Destroy(User.eventSystem.gameObject);
        Step(2);
        Application.logMessageReceived -= Collect;
        Directory.Delete(ConfigPath, true);
    }

    void Collect(string condition, string stackTrace, LogType type)
    {
        Log.Add(condition);
        if (type == LogType.Error || type == LogType.Exception) Errors.Add(condition + "\n" + stackTrace);
    }
}
