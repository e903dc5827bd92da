// The host's start, shared by Program and the tests: the config folder, the game started by the engine with one signed-in
// player, then the plug-ins loaded by the loader before the first frame; and the player's click into the lobby.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;

namespace RiskHub.Example;

public static class Host
{
    // with names other plug-ins' stand-ins (stubs/Mods) that the loader loads before the plug-in.
    public static List<BaseUnityPlugin> Start(string configPath, string profileName, Assembly plugin = null, params string[] with)
    {
        Paths.ConfigPath = configPath;
        Directory.CreateDirectory(configPath);
        // The player's game language: German, the plug-in's own.
        Language.currentLanguageName = "de";
        // The game starts once per process; a later start (the next test) finds it running.
        if (!RoR2Application.instance) GameFlow.Start();
        // The game keeps its profiles in a folder of its own beside the config folder.
        GameFlow.SignIn(profileName, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configPath)), "UserProfiles"));
        if (with.Length > 0) Loader.LoadPlugins(Loader.ModFolder, with);
        return plugin != null ? Loader.LoadPlugins(plugin) : Loader.LoadPlugins(Loader.PluginFolder);
    }

    // The player clicks the title menu's single-player button; false while no title menu shows.
    public static bool ClickSinglePlayer()
    {
        var menu = MainMenuController.instance;
        if (!menu || menu.currentMenuScreen != menu.titleMenuScreen || !menu.singlePlayerButton.isActiveAndEnabled || !menu.singlePlayerButton.interactable) return false;
        menu.singlePlayerButton.Press();
        return true;
    }
}
