/*
 * Tests the camera while the body rides the survivor pod at the start of a run. By default the
 * view sits at the body's aim origin, faces the pod's rotation and turns with look input. With
 * PodLook off it stays on the pod's forward direction. With PodFirstPerson off it keeps the game's
 * follow view of the pod. ArriveInPod launches from the platform and waits until the camera rig
 * targets the body in its pod.
 */
using RoR2;
using UnityEngine;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class PodTests
{
    [Fact]
    public void ArrivalInThePodIsSeenFromTheBodysEyesAndTurnsWithLookInput()
    {
        using var game = new TestGame().ToLobby();
        var body = ArriveInPod(game);
        var rig = game.User.currentNetworkUser.cameraRigController;
        var pod = body.currentVehicle.transform;
        Assert.Equal(body.aimOrigin, rig.sceneCam.transform.position);
        Assert.Equal(pod.rotation, rig.sceneCam.transform.rotation);

        // A horizontal look of 3 for 10 frames turns the view 30° about the pod's up axis, 3° per
        // frame.
        game.User.inputPlayer.SetAxis(CameraRigController.LookHorizontal, 3f);
        game.Step(10);
        game.User.inputPlayer.SetAxis(CameraRigController.LookHorizontal, 0f);
        Assert.Equal(body.aimOrigin, rig.sceneCam.transform.position);
        Assert.Equal(pod.rotation * Quaternion.Euler(0f, 30f, 0f), rig.sceneCam.transform.rotation);

        // Up to 300 frames for the body to leave the pod. One more frame lets the rig go back to
        // its follow offset around the body.
        Assert.True(game.StepUntil(() => !body.currentVehicle, 300));
        game.Step();
        Assert.Equal(body.transform.position + rig.sceneCam.transform.rotation * rig.followOffset, rig.sceneCam.transform.position);
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void WithoutLookAroundTheViewFacesThePodsForward()
    {
        using var game = new TestGame().ToLobby();
        game.Plugin.PodLook.Value = false;
        var body = ArriveInPod(game);
        var rig = game.User.currentNetworkUser.cameraRigController;
        game.User.inputPlayer.SetAxis(CameraRigController.LookHorizontal, 3f);
        game.Step(10);
        game.User.inputPlayer.SetAxis(CameraRigController.LookHorizontal, 0f);
        Assert.Equal(body.aimOrigin, rig.sceneCam.transform.position);
        Assert.Equal(body.currentVehicle.transform.rotation, rig.sceneCam.transform.rotation);
    }

    [Fact]
    public void WithFirstPersonPodsOffThePodKeepsTheGamesOutsideView()
    {
        using var game = new TestGame().ToLobby();
        game.Plugin.PodFirstPerson.Value = false;
        var body = ArriveInPod(game);
        var rig = game.User.currentNetworkUser.cameraRigController;
        var pod = body.currentVehicle.transform;
        Assert.True(game.StepUntil(() =>
        {
            // Checked on every frame while the pod is occupied; the loop ends as soon as the body
            // is out.
            if (!body.currentVehicle) return true;
            Assert.Equal(pod.position + pod.rotation * rig.followOffset, rig.sceneCam.transform.position);
            return false;
        }, 300));
    }

    // The player stands on the launch platform; the run starts and the body arrives riding the survivor pod, its camera set.
    internal static CharacterBody ArriveInPod(TestGame game)
    {
        game.StandOnPlatform();
        Assert.True(game.StepUntil(() => game.User.cachedBody is { } body && body.currentVehicle && body.currentVehicle.isSurvivorPod
            && game.User.currentNetworkUser.cameraRigController is { } rig && rig.target == body.gameObject, 300));
        // One extra frame so the camera is placed for the riding body before the tests read it.
        game.Step();
        return game.User.cachedBody;
    }
}
