using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class HudTests
{
    [Fact]
    public void HubFadesTheHudExceptCombatPartsInTheTrainingArea()
    {
        using var game = new TestGame().ToLobby();
        var hud = game.Plugin.Camera.hud;
        var (coins, combat) = Parts(hud);
        // The fade runs at 6 per second: 0.1 a frame.
        float start = Seen(hud.healthBar).Item1;
        game.Step();
        Assert.Equal(start - .1f, Seen(hud.healthBar).Item1, 3);
        game.Step(10);
        Assert.All(coins.Concat(combat), part => Assert.Equal((0f, false), Seen(part)));
        game.WalkTo(Plugin.Origin + new Vector3(-27.6f, 0f, -4f));
        game.WalkTo(Plugin.Origin + new Vector3(-27.6f, 0f, 4f));
        game.Step(11);
        Assert.All(combat, part => Assert.Equal((1f, true), Seen(part)));
        Assert.All(coins, part => Assert.Equal((0f, false), Seen(part)));

        // Ready on the launch platform: the run's HUD shows everything.
        game.WalkTo(Plugin.Origin + new Vector3(-27.6f, 0f, -4f));
        game.WalkTo(Plugin.Origin + HubWorld.PlatformCenter);
        // The stand-in has no gravity: the body is set down onto the platform as it would fall there.
        game.User.cachedBody.characterMotor.Motor.SetPosition(Plugin.Origin + HubWorld.PlatformCenter + Vector3.up);
        Assert.True(game.StepUntil(() => Run.instance && game.User.currentNetworkUser.cameraRigController is { hud: { } runHud } && runHud != hud, 300));
        game.Step(11);
        var (runCoins, runCombat) = Parts(game.User.currentNetworkUser.cameraRigController.hud);
        Assert.All(runCoins.Concat(runCombat), part => Assert.Equal((1f, true), Seen(part)));
    }

    static (Component[] coins, Component[] combat) Parts(HUD hud) =>
        (new Component[] { hud.moneyText, hud.lunarCoinContainer.transform, hud.voidCoinContainer.transform },
         new Component[] { hud.healthBar, hud.buffDisplay, hud.expBar, hud.levelText, hud.itemInventoryDisplay }.Concat(hud.skillIcons).Concat(hud.equipmentIcons).ToArray());

    // How the part shows (the product of the alphas of the canvas groups above it) and whether it takes clicks.
    static (float, bool) Seen(Component part)
    {
        (float alpha, bool clicks) seen = (1f, true);
        for (var t = part.transform; t; t = t.parent)
            if (t.GetComponent<CanvasGroup>() is { } group && group) seen = (seen.alpha * group.alpha, seen.clicks && group.blocksRaycasts);
        return seen;
    }
}
