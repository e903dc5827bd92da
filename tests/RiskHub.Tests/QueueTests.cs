/*
 * Tests of the command queue, driven the way the player uses it. Some tests click through the
 * queue and survivor stations in a TestGame lobby, then check HubQueue's state and the
 * RiskHub.CommandQueue.json store that JsonUtility reads back. One test calls HubQueue's Next,
 * Consume and Remaining directly to check the pick order. Another runs the example in its own
 * process, twice, to test the legacy import at first start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RoR2;
using TMPro;
using UnityEngine;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class QueueTests
{
    // The player plans a queue at the station, loops one entry, saves it as the survivor's loadout and confirms it; later
    // edits without BESTÄTIGEN are dropped, and the loadout is deleted in two clicks.
    [Fact]
    public void PlayerPlansSavesAndConfirmsAQueueAtTheStation()
    {
        using var game = new TestGame().ToLobby();
        var screen = game.Open(StationKind.Queue).Content;
        // Items collects the name of every HGButton whose name starts with item-, in hierarchy
        // order, so these assertions check both which items the filter and search show and their
        // order.
        game.Click("WEISS");
        Assert.Equal(new[] { "item-Syringe", "item-Hoof" }, Items(screen));
        Shown<TMP_InputField>(screen, "Search").Type("goat");
        Assert.Equal(new[] { "item-Hoof" }, Items(screen));
        game.Click("item-Hoof");
        Assert.Equal("Paul's Goat Hoof", Shown<TMP_Text>(screen, "DetailTitle").text);
        game.Click("ZUR QUEUE HINZUFÜGEN");
        // The plain click adds 1 Hoof and the SHIFT click adds 5 more, which gives the Hoof 6 of
        // the first planned entry.
        EngineLoop.PressKey(KeyCode.LeftShift);
        game.Click("ZUR QUEUE HINZUFÜGEN");
        EngineLoop.ReleaseKey(KeyCode.LeftShift);
        // The four backspaces erase "goat" before "syr" is typed; the three at the next search
        // erase "syr".
        Shown<TMP_InputField>(screen, "Search").Type("\b\b\b\bsyr");
        game.Click("item-Syringe");
        game.Click("ZUR QUEUE HINZUFÜGEN");
        Shown<TMP_InputField>(screen, "Search").Type("\b\b\bgoat");
        game.Click("item-Hoof");
        game.Click("ZUR QUEUE HINZUFÜGEN");
        game.Click("DEINE QUEUE");
        // The third entry, the later single Hoof, is the one that becomes a loop. The status sums
        // 6 + 1 + 1 = 8 items over 3 entries.
        game.Click("queue-loop-2");
        Assert.Equal("QUEUE: 8 ITEMS · 3 EINTRÄGE · LOOP: 1 · FILTER: 8", Shown<TMP_Text>(screen, "Status").text);
        // The toggle is saved to the plug-in's config file at once, so the file is read here
        // without any further step.
        game.Click("AUTO: AN");
        Assert.Contains("AutoPickup = false", File.ReadAllText(Path.Combine(game.ConfigPath, "com.ellador.riskhub.cfg")));
        game.Click("LOADOUTS");
        Shown<TMP_InputField>(screen, "PresetName").Type("Lauf");
        game.Click("SPEICHERN");
        game.Click("★ STANDARD FÜR COMMANDO");
        game.Click("BESTÄTIGEN");
        // Each entry is written as pickup, count and loop flag, the same format used for the saved
        // preset's entries below.
        string[] plan = { "ItemIndex.Hoof 6 False", "ItemIndex.Syringe 1 False", "ItemIndex.Hoof 1 True" };
        Assert.Equal(plan, HubQueue.Current.Select(e => e.Pickup + " " + e.Count + " " + e.Loop));
        var store = JsonUtility.FromJson<QueueStoreData>(File.ReadAllText(Path.Combine(game.ConfigPath, "RiskHub.CommandQueue.json")));
        var preset = Assert.Single(store.Presets, p => p.Name == "Lauf");
        // The preset is stored under the profile the TestGame signed in with, and confirming makes
        // it the active preset.
        Assert.Equal(("Player", preset.Id), (preset.Profile, HubQueue.ActivePreset));
        Assert.Equal(plan, preset.Entries.Select(e => e.Pickup + " " + e.Count + " " + e.Loop));
        Assert.Contains(store.Defaults, d => d.Survivor == "Commando" && d.Preset == preset.Id);
        // Here the queue is edited and the panel is left with Escape instead of BESTÄTIGEN, so
        // HubQueue.Current must still match the plan.
        game.Open(StationKind.Queue);
        game.Click("item-Syringe");
        game.Click("ZUR QUEUE HINZUFÜGEN");
        game.Escape();
        Assert.False(game.Plugin.panels.IsOpen);
        Assert.Equal(plan, HubQueue.Current.Select(e => e.Pickup + " " + e.Count + " " + e.Loop));
        game.Open(StationKind.Queue);
        game.Click("LOADOUTS");
        game.Click("preset-" + preset.Id);
        // Deleting takes a second click on the confirmation label. After it, the store has neither
        // the preset nor any default that points to it.
        game.Click("LÖSCHEN");
        game.Click("WIRKLICH?");
        store = JsonUtility.FromJson<QueueStoreData>(File.ReadAllText(Path.Combine(game.ConfigPath, "RiskHub.CommandQueue.json")));
        Assert.DoesNotContain(store.Presets, p => p.Name == "Lauf");
        Assert.DoesNotContain(store.Defaults, d => d.Preset == preset.Id);
        Assert.Empty(game.Errors);
    }

    // A loadout saved without a name as the survivor's default follows the survivor chosen in the lobby until the queue is
    // changed by hand; then the default is removed.
    [Fact]
    public void SurvivorDefaultFollowsTheLobbySurvivorUntilTheQueueIsEditedByHand()
    {
        using var game = new TestGame().ToLobby();
        game.Open(StationKind.Queue);
        game.Click("item-Hoof");
        game.Click("ZUR QUEUE HINZUFÜGEN");
        game.Click("LOADOUTS");
        // SPEICHERN with an empty name field gives the loadout a timestamp name, which the pattern
        // below checks.
        game.Click("SPEICHERN");
        game.Click("★ STANDARD FÜR COMMANDO");
        game.Click("BESTÄTIGEN");
        var saved = HubQueue.Preset(HubQueue.ActivePreset);
        Assert.Matches(@"^Loadout \d\d\.\d\d\. \d\d:\d\d$", saved.Name);
        Choose(game, "Huntress");
        // Huntress has no default, so the queue empties. Returning to Commando loads the one-entry
        // default again.
        Assert.True(game.StepUntil(() => HubQueue.Current.Count == 0, 60), "the queue stayed for Huntress");
        Choose(game, "Commando");
        Assert.True(game.StepUntil(() => HubQueue.Current.Count == 1, 60), "Commando's default was not loaded");
        game.Open(StationKind.Queue);
        game.Click("item-Syringe");
        game.Click("ZUR QUEUE HINZUFÜGEN");
        // After this hand edit and confirm, the queue has two entries. Switching survivors away
        // and back must keep them, which shows the default no longer follows the survivor.
        game.Click("BESTÄTIGEN");
        Choose(game, "Huntress");
        game.Step(30);
        Choose(game, "Commando");
        game.Step(30);
        Assert.Equal(2, HubQueue.Current.Count);
        game.Open(StationKind.Queue);
        game.Click("LOADOUTS");
        game.Click("preset-" + saved.Id);
        game.Click("★ STANDARD ENTFERNEN");
        var store = JsonUtility.FromJson<QueueStoreData>(File.ReadAllText(Path.Combine(game.ConfigPath, "RiskHub.CommandQueue.json")));
        Assert.DoesNotContain(store.Defaults, d => d.Preset == saved.Id);
        Assert.Empty(game.Errors);
    }

    // A tier's one-time entries run once in list order, wherever they stand; then its loop entries repeat in order.
    [Fact]
    public void OneTimeEntriesRunFirstThenLoopEntriesRepeat()
    {
        // This test starts no TestGame, so it registers the game content itself before using
        // HubQueue.
        GameContent.Register();
        HubQueue.SetQueue(new[] { Draft("Hoof", 2, true), Draft("Syringe", 2), Draft("Missile", 1), Draft("Syringe", 1, true) }, "", true);
        var (hoofLoop, syringeOnce, missile, syringeLoop) = (HubQueue.Current[0], HubQueue.Current[1], HubQueue.Current[2], HubQueue.Current[3]);
        // The expected picks, traced: the two one-time Syringes come first even though a loop
        // entry stands before them. Then the loops run in list order, Hoof twice and Syringe loop
        // once, and this cycle repeats.
        var picks = new[] { syringeOnce, syringeOnce, hoofLoop, hoofLoop, syringeLoop, hoofLoop, hoofLoop, syringeLoop };
        for (int i = 0; i < picks.Length; i++)
        {
            Assert.Same(picks[i], HubQueue.Next(ItemTier.Tier1));
            // Remaining is read before each Consume. For the one-time Syringe it goes 2, 1, then 0
            // for good, while the looping Hoof stays at 2.
            Assert.Equal(Math.Max(0, 2 - i), HubQueue.Remaining(syringeOnce));
            Assert.Equal(2, HubQueue.Remaining(hoofLoop));
            HubQueue.Consume(ItemTier.Tier1);
        }
        // Another tier keeps its own count; without loop entries it ends.
        Assert.Same(missile, HubQueue.Next(ItemTier.Tier2));
        HubQueue.Consume(ItemTier.Tier2);
        Assert.Null(HubQueue.Next(ItemTier.Tier2));
        Assert.Equal(0, HubQueue.Remaining(missile));
        // Resets the queue HubQueue holds, so later tests don't start with these entries.
        HubQueue.SetQueue(null, "", true);
    }

    // The retired mod's presets are imported at the first start, their repeated tiers become loops once the game has
    // loaded, and the next start neither imports them again nor loses them.
    [Fact]
    public void LegacyPresetsAreImportedOnceAtTheFirstStart()
    {
        string temp = TestGame.NewFolder();
        // RunExample sets TMPDIR to temp, and the example's config ends up under
        // RiskHubExample/config there, which is where this test writes and reads.
        string config = Path.Combine(temp, "RiskHubExample", "config");
        Directory.CreateDirectory(config);
        string old = "{\"Id\":\"old1\",\"Name\":\"Alt\",\"Document\":{\"Queue\":[{\"Pickup\":\"ItemIndex.Syringe\",\"Count\":3},{\"Pickup\":\"ItemIndex.Missile\",\"Count\":2},{\"Pickup\":\"ItemIndex.Hoof\",\"Count\":1}],\"RepeatedTiers\":[\"White\"]}}";
        // The file lists the same preset twice. Assert.Single below therefore also checks that
        // only one copy is imported.
        File.WriteAllText(Path.Combine(config, "commandQueueRemastered.presets.json"), "{\"Presets\":[" + old + "," + old + "]}");
        try
        {
            // The second start checks that the already imported store is neither imported again
            // nor lost.
            for (int start = 0; start < 2; start++)
            {
                RunExample(temp, 30);
                var store = JsonUtility.FromJson<QueueStoreData>(File.ReadAllText(Path.Combine(config, "RiskHub.CommandQueue.json")));
                Assert.True(store.LegacyImported);
                var preset = Assert.Single(store.Presets);
                Assert.Equal(("old1", "Alt"), (preset.Id, preset.Name));
                // The White tier was marked as repeated, so Syringe and Hoof become loops while
                // the Missile stays one-time.
                Assert.Equal(new[] { "ItemIndex.Syringe 3 True", "ItemIndex.Missile 2 False", "ItemIndex.Hoof 1 True" }, preset.Entries.Select(e => e.Pickup + " " + e.Count + " " + e.Loop));
            }
        }
        finally { Directory.Delete(temp, true); }
    }

    // A store file that can't be read is kept as it is, also when the player saves a loadout.
    [Fact]
    public void AnUnreadableStoreIsNotSavedOver()
    {
        // The store text is cut off in the middle, so it can't be parsed.
        string folder = TestGame.NewFolder(), path = Path.Combine(folder, "config", "RiskHub.CommandQueue.json"), broken = "{\"Presets\":[{\"Name\":\"Lauf\"";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, broken);
        try
        {
            // Passing the folder keeps TestGame from deleting it on Dispose, so the file can still
            // be checked after the session. The finally deletes it.
            using (var game = new TestGame(folder: folder).ToLobby())
            {
                game.Open(StationKind.Queue);
                game.Click("LOADOUTS");
                game.Click("SPEICHERN");
            }
            // The text must be unchanged byte for byte, after saving and after the session has
            // ended.
            Assert.Equal(broken, File.ReadAllText(path));
        }
        finally { Directory.Delete(folder, true); }
    }

    // The player picks the survivor at the loadout station.
    static void Choose(TestGame game, string survivor)
    {
        game.Open(StationKind.Survivor);
        game.Click("survivor-" + survivor);
        game.Click("BESTÄTIGEN");
    }

    static string[] Items(RectTransform screen) => screen.GetComponentsInChildren<RoR2.UI.HGButton>().Select(b => b.name).Where(n => n.StartsWith("item-")).ToArray();

    // The one shown element of that name on the screen.
    static T Shown<T>(RectTransform screen, string name) where T : Component => Assert.Single(screen.GetComponentsInChildren<T>(), c => c.name == name);

    /// <summary>
    /// The pickup is written with the same "ItemIndex." prefix used in the stored entries.
    /// </summary>
    static QueueDraft Draft(string item, int count, bool loop = false) => new QueueDraft { Pickup = "ItemIndex." + item, Count = count, Loop = loop };

    // Starts the example as the player does (its own process, its config under the given temp folder) for some frames.
    static void RunExample(string temp, int frames)
    {
        // The example's build output sits beside the tests' output: a base directory of
        // …/tests/RiskHub.Tests/bin/… becomes …/example/bin/….
        string example = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "RiskHub.Tests"), "example"), "example.dll");
        var start = new ProcessStartInfo("dotnet", $"\"{example}\" {frames}") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["TMPDIR"] = temp;
        using var process = Process.Start(start);
        // The combined output of both streams is used only as the failure message when the exit
        // code isn't 0.
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
    }
}
