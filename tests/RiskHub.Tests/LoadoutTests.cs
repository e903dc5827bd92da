/*
 * Tests the survivor station: picking a survivor, a skill variant and a skin on its screen, then
 * confirming. The host then respawns the avatar with the new choice. A confirmed choice is written
 * to the local user profile and to the network user, and the respawn follows one frame later.
 * Locked survivors and variants are shown but are not applied. The last test checks that the
 * choice and a queue default carry over into a new TestGame that uses the same folder. Buttons and
 * texts are found by GameObject name.
 */
using System.IO;
using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class LoadoutTests
{
    [Fact]
    public void PlayerPicksSurvivorAndSkillAtTheLoadoutStationAndRespawnsWithThem()
    {
        using var game = new TestGame().ToLobby();
        // The avatar has a minion, as a drone or turret would be.
        var minion = Object.Instantiate(MasterCatalog.FindMasterPrefab("BeetleMaster"));
        // MinionOwnership ties the beetle to the player's master, so the respawn has to take the
        // minion away too, as asserted further down.
        minion.AddComponent<MinionOwnership>().SetOwner(game.User.currentNetworkUser.master);
        NetworkServer.Spawn(minion);
        var screen = game.Open(StationKind.Survivor).Content;
        var oldBody = game.User.cachedBody;
        // The choice list holds these four survivors in this order, locked ones included, each
        // named survivor- followed by the survivor's name.
        Assert.Equal(new[] { "survivor-Commando", "survivor-Huntress", "survivor-Engi", "survivor-Railgunner" },
            screen.Find("Choices").GetComponentsInChildren<HGButton>().Select(b => b.name));

        game.Click("survivor-Huntress");
        Assert.Equal("Huntress", Text(screen, "DetailTitle"));
        Assert.StartsWith("A fast archer who shoots while moving.\n\n<color=#d5bd80>BASISWERTE</color>\nLeben: 90", Text(screen, "DetailDescription"));
        // On the skills tab, buttons are named skill-, then the slot, then the variant, so
        // skill-0-1 is the second variant of the primary slot.
        game.Click("FÄHIGKEITEN");
        game.Click("skill-0-1");
        Assert.Equal("HuntressFlurry", Text(screen, "DetailTitle"));
        game.Click("BESTÄTIGEN");

        var huntress = SurvivorCatalog.FindSurvivorDef("Huntress");
        var profile = game.User.userProfile;
        Assert.Equal(huntress, profile.GetSurvivorPreference());
        // saveRequestPending shows that the profile change is queued for saving, which is what
        // lets the session test find it again.
        Assert.True(profile.saveRequestPending);
        var loadout = new Loadout();
        profile.CopyLoadout(loadout);
        // Variant 1 of slot 0 on HuntressBody is the Flurry picked above, and the same value is
        // found in the network user's loadout.
        Assert.Equal(1u, loadout.bodyLoadoutManager.GetSkillVariant(BodyCatalog.FindBodyIndex("HuntressBody"), 0));
        Assert.Equal(huntress, game.User.currentNetworkUser.GetSurvivorPreference());
        Assert.Equal(1u, game.User.currentNetworkUser.networkLoadout.bodyLoadoutManager.GetSkillVariant(BodyCatalog.FindBodyIndex("HuntressBody"), 0));

        // The host respawns the avatar one frame later, in place, once for the two change events.
        var place = oldBody.footPosition;
        // The confirm itself does not replace the body; the old one is still the cached body until
        // a frame passes.
        Assert.Same(oldBody, game.User.cachedBody);
        game.Step();
        var body = game.User.cachedBody;
        Assert.Equal("HuntressBody(Clone)", body.name);
        Assert.Equal("HuntressFlurry", body.skillLocator.primary.skillDef.skillName);
        // The new body stands 0.1 units above the old foot position, at the same spot.
        Assert.Equal(place + Vector3.up * .1f, body.footPosition);
        Assert.False(oldBody);
        Assert.False(minion);
        // Exactly one player-team body remains, so the respawn replaced the avatar rather than
        // adding one, and the minion went with it.
        Assert.Single(CharacterBody.readOnlyInstancesList, b => b.teamComponent.teamIndex == TeamIndex.Player);
        // Confirming also closes the station panel.
        Assert.False(game.Plugin.panels.IsOpen);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void LockedSurvivorAndLockedVariantAreRefused()
    {
        using var game = new TestGame().ToLobby();
        var screen = game.Open(StationKind.Survivor).Content;
        game.Click("survivor-Engi");
        // The locked Engi gets a LockShade child and shows its unlock condition as its
        // description. No tab-1 button is built for it, and confirm stays disabled.
        Assert.NotNull(Button(screen, "survivor-Engi").transform.Find("LockShade"));
        Assert.Equal("Complete 30 stages in total.", Text(screen, "DetailDescription"));
        Assert.Null(Button(screen, "tab-1"));
        Assert.False(Button(screen, "confirm").interactable);

        game.Click("survivor-Commando");
        game.Click("FÄHIGKEITEN");
        game.Click("skill-2-1");
        Assert.Equal("Slide", Text(screen, "DetailTitle"));
        Assert.EndsWith("Sprint 1000 metres in one run.", Text(screen, "DetailDescription"));
        // The locked Slide can be inspected but not chosen, so the gold outline stays on the
        // default skill-2-0.
        Assert.Equal(HubUI.Gold, Button(screen, "skill-2-0").GetComponent<Outline>().effectColor);
        game.Click("skin-1");
        game.Click("BESTÄTIGEN");

        var loadout = new Loadout();
        game.User.userProfile.CopyLoadout(loadout);
        // After confirm, slot 2 is still variant 0 while skin 1 was taken, so the locked variant
        // was dropped and the rest of the choice was applied.
        Assert.Equal(0u, loadout.bodyLoadoutManager.GetSkillVariant(BodyCatalog.FindBodyIndex("CommandoBody"), 2));
        Assert.Equal(1u, loadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex("CommandoBody")));
        game.Step();
        Assert.Equal("CommandoBody(Clone)", game.User.cachedBody.name);
        Assert.Equal("Roll", game.User.cachedBody.skillLocator.utility.skillDef.skillName);
        Assert.Empty(game.Errors);
    }

    // A survivor with its skill and its ★ queue default, chosen in one session, are there at the lobby of the next session of
    // the same profile with the same game folder, without any station being opened.
    [Fact]
    public void SurvivorSkillAndQueueDefaultAreKeptForTheNextSession()
    {
        // Both sessions share this folder, so the second TestGame reads the profile and config the
        // first one saved. The finally block deletes the folder even when an assert fails.
        string folder = TestGame.NewFolder();
        try
        {
            using (var game = new TestGame(folder: folder).ToLobby())
            {
                game.Open(StationKind.Survivor);
                game.Click("survivor-Huntress");
                game.Click("FÄHIGKEITEN");
                game.Click("skill-0-1");
                game.Click("BESTÄTIGEN");
                game.Step();
                // At the queue station, one Hoof is queued, saved as a loadout and marked as the ★
                // default for Huntress before confirming.
                game.Open(StationKind.Queue);
                game.Click("item-Hoof");
                game.Click("ZUR QUEUE HINZUFÜGEN");
                game.Click("LOADOUTS");
                game.Click("SPEICHERN");
                game.Click("★ STANDARD FÜR HUNTRESS");
                game.Click("BESTÄTIGEN");
                game.Step();
            }
            // The plug-in keeps the queue for the process; a new start of the game begins without it.
            HubQueue.SetQueue(null, string.Empty, true);
            using (var game = new TestGame(folder: folder).ToLobby())
            {
                // The default is loaded some frames after the lobby comes up, so up to 60 frames
                // are allowed.
                Assert.True(game.StepUntil(() => HubQueue.Current.Count == 1, 60), "Huntress's default was not loaded");
                Assert.Equal("ItemIndex.Hoof", HubQueue.Current[0].Pickup);
                Assert.Equal("HuntressBody(Clone)", game.User.cachedBody.name);
                Assert.Equal("HuntressFlurry", game.User.cachedBody.skillLocator.primary.skillDef.skillName);
                Assert.Empty(game.Errors);
            }
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Returns null when no button has the name, which is how the absence of tab-1 is asserted.
    /// </summary>
    static HGButton Button(Transform screen, string name) => screen.GetComponentsInChildren<HGButton>().FirstOrDefault(b => b.name == name);

    // A text, or the text of a paragraph, by its name on the screen.
    static string Text(Transform screen, string name) => screen.GetComponentsInChildren<Transform>().First(t => t.name == name).GetComponentInChildren<TMP_Text>().text;
}
