// The start: loads the plug-in like the loader does and runs the stand-in game for the given number of frames (1/60 s
// each): splash, intro, title, where the player clicks single player, and the lobby. Prints what the plug-in logs, the
// Debug output (exceptions inside Unity messages included) and, at the end, the state of the game (a run: one begun from
// the lobby, not the support run the plug-in keeps in the lobby).
using System;
using System.IO;
using RiskHub.Example;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

// Arguments: the number of frames, and "--with NAME" for each other plug-in's stand-in (stubs/Mods: LobbyVotesSaveRedux,
// QuickRestart, LookingGlass, FirstPerson, CommandQueue) to load before the plug-in.
int frames = 600;
var with = new System.Collections.Generic.List<string>();
for (int i = 0; i < args.Length; i++)
    if (args[i] == "--with") with.Add(args[++i]);
    else frames = int.Parse(args[i]);
Application.logMessageReceived += (condition, stackTrace, type) =>
    System.Console.WriteLine(type == LogType.Log ? "[Unity] " + condition : $"[Unity {type}] {condition}" + (stackTrace.Length > 0 ? "\n" + stackTrace : ""));
// The run's own code for the Artifact of Command (compound values in dialer button order); the game's dialer keeps only its hash.
GameContent.ArtifactCodes["Command"] = new byte[] { 2, 4, 1, 1, 3, 2, 4, 4, 3 };
Host.Start(Path.Combine(Path.GetTempPath(), "RiskHubExample", "config"), "Player", null, with.ToArray());
bool clicked = false;
for (int frame = 0; frame < frames; frame++)
{
    EngineLoop.Step();
    if (!clicked) clicked = Host.ClickSinglePlayer();
}
var user = LocalUserManager.readOnlyLocalUsersList[0];
var master = user.currentNetworkUser ? user.currentNetworkUser.master : null;
var body = user.cachedBody;
System.Console.WriteLine($"ran {frames} frames ({Time.time:0.00} s): scene {SceneManager.GetActiveScene().name}, " +
    (NetworkServer.active ? "host" : "no host") + (PreGameController.instance ? ", lobby open" : "") + (Run.instance && !PreGameController.instance ? ", run" : "") +
    $", {user.userProfile.name}: " + (master ? master.name : "no master") + (body ? $", {body.name} at {body.footPosition}" : ", no body"));
