// The start: loads the plug-in like the loader does and runs the stand-in game for the given number of
// frames (1/60 s each), printing what the plug-in logs.
using System;
using System.IO;
using BepInEx;
using RiskHub.Example;
using UnityEngine;

int frames = args.Length > 0 ? int.Parse(args[0]) : 600;
Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "RiskHubExample", "config");
Directory.CreateDirectory(Paths.ConfigPath);
Loader.LoadPlugins(Loader.PluginFolder);
EngineLoop.Step(frames);
Console.WriteLine($"ran {frames} frames ({Time.time:0.00} s)");
