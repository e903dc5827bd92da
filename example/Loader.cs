// The host's part, done here as BepInEx and Unity do it in the game: the loader finds the plug-ins in
// plugins/, creates their GameObject and adds each BaseUnityPlugin with its BepInPlugin info; the engine
// runs the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace RiskHub.Example;

public static class Loader
{
    static GameObject manager;

    public static string PluginFolder => Path.Combine(AppContext.BaseDirectory, "plugins");
    // The stand-ins of other plug-ins (stubs/Mods), loaded only by name when a run asks for them.
    public static string ModFolder => Path.Combine(AppContext.BaseDirectory, "mods");

    // Only the plug-ins whose BepInPlugin name is in names, when names are given.
    public static List<BaseUnityPlugin> LoadPlugins(string folder, ICollection<string> names = null)
    {
        var loaded = new List<BaseUnityPlugin>();
        foreach (string path in Directory.GetFiles(folder, "*.dll"))
            loaded.AddRange(LoadPlugins(Assembly.LoadFrom(path), names));
        return loaded;
    }

    public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly, ICollection<string> names = null)
    {
        if (!manager)
        {
            manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
        }
        var loaded = new List<BaseUnityPlugin>();
        foreach (Type type in assembly.GetTypes())
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || (names != null && !names.Contains(metadata.Name))) continue;
            var info = new PluginInfo { Metadata = metadata, Location = assembly.Location };
            Chainloader.PluginInfos[metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            loaded.Add(info.Instance);
        }
        return loaded;
    }
}
