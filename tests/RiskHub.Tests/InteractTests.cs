/*
 * Tests using the hub's stations and exit door. It covers the prompt text, opening a station panel
 * on interact, keeping input away from the body while a panel is open, closing by Escape or when
 * the body is moved away, and leaving for the title through the door. game.Prompt holds the prompt
 * currently shown and is empty when there is none.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class InteractTests
{
    [Fact]
    public void AStationShowsItsHintOpensOnInteractAndClosesOnEscapeOrWhenTheBodyIsCarriedOff()
    {
        using var game = new TestGame().ToLobby();
        var panels = game.Plugin.panels;
        game.WalkTo(StationKind.Run);
        Assert.True(game.StepUntil(() => game.Prompt == "<style=cKeyBinding>E</style> Missionskontrolle benutzen", 10), game.Prompt);

        game.Interact();
        var monitor = panels.GetMonitor(StationKind.Run);
        // An open panel powers its monitor and takes over the camera.
        Assert.True(panels.IsOpen && monitor.Power.IsOn && game.Plugin.Camera.IsOverrideCam(panels));
        Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None);
        // Only the open monitor accepts clicks: its raycaster and its blocksRaycasts are on, and
        // every other monitor has them off.
        Assert.All(game.Plugin.room.Stations.Select(s => panels.GetMonitor(s.Kind)), m => Assert.Equal(m == monitor, m.Raycaster.enabled && m.Group.blocksRaycasts));
        // Held movement and TAB reach neither the body nor the scoreboard.
        var body = game.User.cachedBody;
        Vector3 standing = body.footPosition;
        game.User.inputPlayer.SetAxis(1, 1f);
        game.User.inputPlayer.Press(19);
        game.Step(30);
        game.User.inputPlayer.SetAxis(1, 0f);
        game.User.inputPlayer.Release(19);
        // The body has not moved from where it stood.
        Assert.Equal(standing, body.footPosition);
        Assert.False(game.Plugin.Camera.hud.scoreboardPanel.activeSelf);
        // The prompt is hidden while a panel is open.
        Assert.Equal("", game.Prompt);

        // Escape closes the panel without pausing; the monitor powers down. With nothing open, Escape pauses.
        game.Escape();
        // The first Escape only closes the panel and does not open the pause screen.
        Assert.False(panels.IsOpen || PauseManager.PauseScreenIsOpen());
        Assert.False(game.Plugin.Camera.IsOverrideCam(panels));
        // The monitor's canvas turns off within 30 frames after the panel closes.
        Assert.True(game.StepUntil(() => !monitor.Canvas.enabled, 30), "the monitor stayed on");
        game.Escape();
        Assert.True(PauseManager.PauseScreenIsOpen());
        game.Escape();
        Assert.False(PauseManager.PauseScreenIsOpen());

        // Open again; the body falls out of the room, the host puts it back at the spawn, more than 6 m off: the panel closes.
        game.Interact();
        Assert.True(panels.IsOpen);
        // The body is moved 20 m below the hub's origin.
        body.characterMotor.Motor.SetPosition(Plugin.Origin + Vector3.down * 20f);
        Assert.True(game.StepUntil(() => !panels.IsOpen, 30), "the panel stayed open");
        // The host puts the body back exactly at the layout's spawn point.
        Assert.Equal(Plugin.Origin + HubLayout.SpawnPoint, body.transform.position);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void AimingAtTheExitDoorAndInteractingLeavesForTheMainMenu()
    {
        using var game = new TestGame().ToLobby();
        var door = game.Plugin.transform.Find("RiskHubCommandCenter/RiskHubExitDoor/Panel");
        // Around the launch platform, which would ready the player.
        game.WalkTo(Plugin.Origin + new Vector3(-1.5f, 0f, -15f));
        game.WalkTo(door.position + Vector3.forward * 2.5f);
        // Standing at the door without aiming at it gives no prompt.
        Assert.Equal("", game.Prompt);
        game.AimAt(door.position);
        Assert.True(game.StepUntil(() => game.Prompt == "<style=cKeyBinding>E</style> Zum Hauptmenü", 10), game.Prompt);
        game.Interact();
        // Interacting stops the server and loads the title scene.
        Assert.True(game.StepUntil(() => SceneManager.GetActiveScene().name == "title" && !NetworkServer.active, 60), "the game stayed in the lobby");
        Assert.Empty(game.Errors);
    }
}
