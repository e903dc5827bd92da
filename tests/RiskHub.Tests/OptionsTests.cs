/*
 * Tests the mod's page in the options library: its categories, the checkbox labels and
 * descriptions in German and in English, and the lobby board that follows the language. It also
 * checks that a checkbox writes through to the config file. Labels are read from LanguageApi's
 * entries by token. Only the boxes bound to the current plug-in's config are used.
 */
using System.IO;
using System.Linq;
using RiskOfOptions;
using RiskOfOptions.Lib;
using RiskOfOptions.Options;
using RoR2;
using TMPro;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class OptionsTests
{
    [Fact]
    public void SettingsPageFollowsTheGameLanguageAndTicksTheConfig()
    {
        using var game = new TestGame().ToLobby();
        var mod = ModSettingsManager.OptionCollection["com.ellador.riskhub"];
        var text = LanguageApi.LanguageEntries;
        // Each test's plug-in adds its boxes again; the page shows this one's.
        var boxes = mod.Categories.SelectMany(c => c.Options).Cast<CheckBoxOption>().Where(b => b.ConfigEntry.ConfigFile == game.Plugin.Config).ToList();
        // The players board in the lobby redraws itself within 0.5 s.
        bool BoardShows(string hint) => game.StepUntil(() => game.Plugin.panels.GetMonitor(StationKind.Players).Content.Find("LobbyHint") is { } t && t && t.GetComponent<TMP_Text>().text == hint, 60);
        // Each box's label in category order, followed by the mod's description.
        string[] Labels() => boxes.Select(b => text[b.GetNameToken()]).Concat(new[] { text[mod.DescriptionToken] }).ToArray();

        Assert.NotNull(mod.Icon);
        Assert.Equal(new[] { "Hub", "Queue" }, mod.Categories.Select(c => text[c.NameToken]));
        Assert.Equal(new[] { "Intro überspringen", "Hub aktiv", "Kapsel in First Person", "Auto-Aufsammeln", "Mauszeiger im TAB-Menü",
            "Begehbare Kommandozentrale mit Missionskontrolle, Ausrüstung, Crew, Command Queue und Trainingsziel." }, Labels());
        Assert.Equal("Ankunft in der nativen Landekapsel aus First Person.", text[boxes[2].GetDescriptionToken()]);
        Assert.True(BoardShows("ZUM START AUF DER PLATTFORM SAMMELN"));

        Language.currentLanguageName = "en";
        Assert.Equal(new[] { "Skip intro", "Hub enabled", "First-person pods", "Auto pickup", "Cursor in TAB menu",
            "Walkable command center with mission control, loadout, crew, Command Queue and training target." }, Labels());
        Assert.Equal("Arrive in the native drop pod in first person.", text[boxes[2].GetDescriptionToken()]);
        Assert.True(BoardShows("GATHER ON THE PLATFORM TO START"));

        // boxes[1] is the Hub enabled box. Unticking it clears Plugin.Enabled and writes the
        // config file.
        boxes[1].Value = false;
        Assert.False(game.Plugin.Enabled.Value);
        Assert.Contains("Enabled = false", File.ReadAllText(Path.Combine(game.ConfigPath, "com.ellador.riskhub.cfg")));
        Assert.Empty(game.Errors);
    }
}
