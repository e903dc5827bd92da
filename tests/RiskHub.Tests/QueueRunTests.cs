using System;
using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class QueueRunTests
{
    // The player queues Hoof and Syringe at the station and starts the run. Walking up to a command cube opens it by itself,
    // no menu shows and the Hoof lands in his inventory at once; the item bar shows the Syringe as a ghost after it, and
    // TAB shows the board with the Syringe left, glowing as the next one, while the body still walks under the pointer.
    [Fact]
    public void ACubeOpenedInARunGivesTheQueuedItemAndTheBoardShowsWhatIsLeft()
    {
        using var game = new TestGame().ToLobby();
        Plan(game, "item-Hoof", "item-Syringe");
        var body = Launch(game);
        var cube = PickupPickerController.CreateCommandCube(body.corePosition + new Vector3(0f, 0f, 8f), Pickup("Syringe"), Pickup("Hoof"));
        Assert.True(Given(game, cube, 120, 1f), "the cube did not give its item without the menu");
        Assert.Equal((1, 0), (body.inventory.GetItemCount(Item("Hoof")), body.inventory.GetItemCount(Item("Syringe"))));
        game.Step();
        var bar = game.User.currentNetworkUser.cameraRigController.hud.itemInventoryDisplay;
        var real = Assert.Single(bar.itemIcons);
        var ghost = Assert.Single(bar.GetComponentsInChildren<ItemIcon>(), i => i.name == "RiskHubQueueGhost");
        Assert.Equal((Item("Hoof"), Item("Syringe")), (real.itemIndex, ghost.itemIndex));
        Assert.Equal(real.transform.localPosition + new Vector3(48f, 0f, 0f), ghost.transform.localPosition);
        Assert.Equal("Syringe", Seen(ghost.image.texture));

        game.User.inputPlayer.Press(HUD.InfoAction);
        game.Step();
        var board = Board(game);
        Assert.Equal("Eigene Queue", Text(board, "State"));
        Assert.Equal(new[] { "Syringe 1 next" }, Cells(board));
        Assert.Equal(1, game.User.eventSystem.cursorOpenerCount);
        EngineLoop.MoveMouse(board.TransformPoint(((RectTransform)board).rect.center));
        var at = body.corePosition;
        Walk(game, () => false, 10);
        Assert.True((body.corePosition - at).magnitude > 1f, "the body did not walk with the pointer on the board");
        game.Click("NEU STARTEN");
        game.Step();
        Assert.Equal(new[] { "Hoof 1 next", "Syringe 1" }, Cells(board));
        game.User.inputPlayer.Release(HUD.InfoAction);
        game.Step();
        Assert.False(board.gameObject.activeInHierarchy);
        Assert.Equal(0, game.User.eventSystem.cursorOpenerCount);
        Assert.Empty(game.Errors);
    }

    // A queued item the cube does not offer is spent and skipped: the cube gives the next one. With nothing left in the queue
    // the next cube stays shut until the player opens it, and then its menu shows.
    [Fact]
    public void QueuedItemsTheCubeDoesNotOfferAreSpentAndSkipped()
    {
        using var game = new TestGame().ToLobby();
        Plan(game, "item-Hoof", "item-Syringe");
        var body = Launch(game);
        var cube = PickupPickerController.CreateCommandCube(body.corePosition + new Vector3(0f, 0f, 2f), Pickup("Syringe"));
        Assert.True(Given(game, cube, 10), "the cube did not give its item without the menu");
        Assert.Equal((0, 1), (body.inventory.GetItemCount(Item("Hoof")), body.inventory.GetItemCount(Item("Syringe"))));
        game.User.inputPlayer.Press(HUD.InfoAction);
        game.Step();
        Assert.Equal("Queue abgeschlossen", Text(Board(game), "State"));
        Assert.Empty(Cells(Board(game)));
        game.User.inputPlayer.Release(HUD.InfoAction);
        var next = PickupPickerController.CreateCommandCube(body.corePosition + new Vector3(0f, 0f, -1.5f), Pickup("Syringe"), Pickup("Hoof"));
        game.Step(90);
        Assert.False(next.panelInstance);
        game.Interact();
        Assert.True(next.panelInstance);
        Assert.True(next.available);
        Assert.Empty(game.Errors);
    }

    // Auto-pickup opens a cube the moment the body comes within 4.5 m of it. Holding SHIFT the body walks up to a cube without
    // opening it, and interacting then shows the cube's menu, the queue left as it was.
    [Fact]
    public void AutoPickupOpensACubeWithinFourAndAHalfMetresUnlessShiftIsHeld()
    {
        using var game = new TestGame().ToLobby();
        Plan(game, "item-Hoof", "item-Syringe");
        var body = Launch(game);
        var cube = PickupPickerController.CreateCommandCube(body.corePosition + new Vector3(0f, 0f, 10f), Pickup("Syringe"), Pickup("Hoof"));
        float Distance(Component c) => (c.transform.position - body.corePosition).magnitude;
        float before = 0f;
        Assert.True(Walk(game, () => { if (cube.networkUIPromptController.currentParticipantMaster) return true; before = Distance(cube); return false; }, 120));
        Assert.InRange(Distance(cube), 4.5f - body.moveSpeed / 60f, 4.5f);
        Assert.True(before > 4.5f);
        Assert.True(game.StepUntil(() => body.inventory.GetItemCount(Item("Hoof")) == 1, 3), "the Hoof was not given");

        var shut = PickupPickerController.CreateCommandCube(body.corePosition + new Vector3(0f, 0f, -8f), Pickup("Syringe"), Pickup("Hoof"));
        EngineLoop.PressKey(KeyCode.LeftShift);
        Assert.True(Walk(game, () => Distance(shut) < 2f, 120, -1f));
        Assert.False(shut.networkUIPromptController.currentParticipantMaster);
        game.Interact();
        EngineLoop.ReleaseKey(KeyCode.LeftShift);
        Assert.True(shut.panelInstance);
        game.Step(90);
        Assert.Equal(Item("Syringe"), Assert.Single(game.User.currentNetworkUser.cameraRigController.hud.itemInventoryDisplay.GetComponentsInChildren<ItemIcon>(), i => i.name == "RiskHubQueueGhost").itemIndex);
        Assert.Equal(0, body.inventory.GetItemCount(Item("Syringe")));
        Assert.Empty(game.Errors);
    }

    // With the board's ITEMS BEARBEITEN the picker opens: a click adds one, SHIFT+click five, a right click takes one away,
    // a middle click makes the item loop; a board cell dragged before another moves there; LEEREN empties the queue.
    [Fact]
    public void ThePickerEditsTheQueueByClickAndTheBoardReordersByDrag()
    {
        using var game = new TestGame().ToLobby();
        Plan(game, "item-Hoof");
        Launch(game);
        game.User.inputPlayer.Press(HUD.InfoAction);
        game.Step();
        game.Click("ITEMS BEARBEITEN");
        game.Step();
        var board = Board(game);
        var picker = board.parent.Find("RiskHubQueuePicker");
        string[] Edit(string cell, PointerEventData.InputButton button, KeyCode key = KeyCode.None)
        {
            EngineLoop.PressKey(key);
            foreach (var handler in picker.Find(cell).GetComponents<IPointerClickHandler>()) handler.OnPointerClick(Pointer(game, Vector2.zero, button));
            EngineLoop.ReleaseKey(key);
            game.Step();
            return Cells(board);
        }
        Assert.Equal(new[] { "Hoof 1 next", "Syringe 1" }, Edit("cell-Syringe", PointerEventData.InputButton.Left));
        Assert.Equal(new[] { "Hoof 1 next", "Syringe 6" }, Edit("cell-Syringe", PointerEventData.InputButton.Left, KeyCode.LeftShift));
        Assert.Equal(new[] { "Hoof 1 next", "Syringe 5" }, Edit("cell-Syringe", PointerEventData.InputButton.Right));
        var cells = board.GetComponentsInChildren<QueueDrag>();
        Drag(game, cells[1].transform, cells[0].transform.TransformPoint(((RectTransform)cells[0].transform).rect.center) - new Vector3(5f, 0f, 0f));
        game.Step();
        Assert.Equal(new[] { "Syringe 5 next", "Hoof 1" }, Cells(board));
        Assert.Equal(new[] { "Hoof 1 next", "Syringe 5" }, Edit("cell-Syringe", PointerEventData.InputButton.Middle));
        Assert.Equal("×5", Text(picker.Find("cell-Syringe"), "Count"));
        game.Click("LEEREN");
        game.Step();
        Assert.Equal("Keine Queue", Text(board, "State"));
        Assert.Empty(game.Errors);
    }

    // The player drags the object with the pointer to the screen point: what the event system hands its drag handlers.
    static void Drag(TestGame game, Transform from, Vector2 to)
    {
        foreach (var h in from.GetComponents<IBeginDragHandler>()) h.OnBeginDrag(Pointer(game, from.position, PointerEventData.InputButton.Left));
        game.Step();
        foreach (var h in from.GetComponents<IDragHandler>()) h.OnDrag(Pointer(game, to, PointerEventData.InputButton.Left));
        game.Step();
        foreach (var h in from.GetComponents<IEndDragHandler>()) h.OnEndDrag(Pointer(game, to, PointerEventData.InputButton.Left));
    }

    static PointerEventData Pointer(TestGame game, Vector2 position, PointerEventData.InputButton button) => new(game.User.eventSystem) { position = position, button = button };

    // The player plans a queue at the station: these items of the first tab, one each, confirmed.
    static void Plan(TestGame game, params string[] items)
    {
        game.Open(StationKind.Queue);
        foreach (var item in items)
        {
            game.Click(item);
            game.Click("ZUR QUEUE HINZUFÜGEN");
        }
        game.Click("BESTÄTIGEN");
    }

    // The player stands on the launch platform; the run starts and his body leaves its pod in the first stage.
    static CharacterBody Launch(TestGame game)
    {
        game.StandOnPlatform();
        Assert.True(game.StepUntil(() => HubServices.MissionActive && game.User.cachedBody is { } body && !body.currentVehicle, 600), "the body did not arrive");
        return game.User.cachedBody;
    }

    // The player holds forward until the condition holds; false if it still fails after the given number of frames.
    static bool Walk(TestGame game, Func<bool> condition, int frames, float forward = 1f)
    {
        game.User.inputPlayer.SetAxis(1, forward);
        try { return game.StepUntil(condition, frames); }
        finally { game.User.inputPlayer.SetAxis(1, 0f); }
    }

    // Steps (walking) until the cube has given its item; false if its menu showed on the way or it gave nothing in time.
    static bool Given(TestGame game, PickupPickerController cube, int frames, float forward = 0f)
    {
        bool menu = false;
        return Walk(game, () => (menu |= (bool)cube.panelInstance) || !cube.available, frames, forward) && !menu;
    }

    static Transform Board(TestGame game) => game.User.currentNetworkUser.cameraRigController.hud.mainContainer.transform.Find("RiskHubQueueBoard");

    static string Text(Transform panel, string name) => panel.GetComponentsInChildren<TMP_Text>().Single(t => t.name == name).text;

    // The board's cells as seen: the item whose grey icon shows, its count (1 without a label) and the glow on the next one.
    static string[] Cells(Transform board) => board.GetComponentsInChildren<QueueDrag>().Select(c => Seen(c.transform.Find("Icon").GetComponent<RawImage>().texture)
        + " " + (c.transform.Find("Count") is { } count ? count.GetComponent<TMP_Text>().text.TrimStart('×') : "1") + (c.transform.Find("QueueGlowHolder") ? " next" : "")).ToArray();

    // The item whose greyed icon this is.
    static string Seen(Texture texture) => ItemCatalog.allItemDefs.First(d => d.pickupIconSprite && QueueIconTextures.Get(d.pickupIconSprite.texture, out var grey, out _) && grey == texture).name;

    static PickupIndex Pickup(string item) => PickupCatalog.FindPickupIndex(Item(item));
    static ItemIndex Item(string name) => ItemCatalog.allItemDefs.First(d => d.name == name).itemIndex;
}
