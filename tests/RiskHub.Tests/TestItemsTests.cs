/*
 * Tests the test-items station, which gives and removes items and equipment in the lobby, together
 * with the host-side rules around it. Screen buttons are clicked by name, and each click is
 * followed by a frame so the screen rebuilds before Names and Text read it. Further tests check
 * three rules: a guest's request is applied only from that guest's own connection, starting a run
 * empties the test inventory, and pickups dropped in the hub are removed with it.
 */
using System.Linq;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RiskHub.Tests;

[Collection("Game")]
public class TestItemsTests
{
    [Fact]
    public void PlayerGivesEquipsAndRemovesTestItemsAtTheItemsStation()
    {
        using var game = new TestGame().ToLobby();
        var screen = game.Open(StationKind.Items).Content;
        var inventory = game.User.currentNetworkUser.master.inventory;
        var syringe = ItemCatalog.FindItemIndex("Syringe");
        // Obtainable items by group, void tier and name; not the hidden BoostHp nor the tierless ExtraLifeConsumed.
        Assert.Equal(new[] { "Hoof", "Syringe", "Missile", "Feather", "Behemoth", "LunarDagger", "BearVoid" }, Names(screen, "give-item-"));
        // LEERE narrows the list to the void tier, leaving only BearVoid; ALLE brings back the
        // full list before the search.
        Click(game, "LEERE");
        Assert.Equal(new[] { "BearVoid" }, Names(screen, "give-item-"));
        Click(game, "ALLE");
        // Searching soldier keeps Syringe, so the search matches display text and not only the
        // internal name.
        screen.GetComponentInChildren<TMP_InputField>().Type("soldier");
        Assert.Equal(new[] { "Syringe" }, Names(screen, "give-item-"));
        Click(game, "give-item-Syringe");
        // Clicking the item only selects it; +5 gives five, so the count is exactly 5.
        Click(game, "+5");
        Assert.Equal(5, inventory.GetItemCount(syringe));

        Click(game, "AUSRÜSTUNGEN");
        // Seven backspaces erase the seven letters of soldier and clear the search.
        screen.GetComponentInChildren<TMP_InputField>().Type(new string('\b', 7));
        // Droppable equipment, the volatile battery, then the elite aspect; not the trophy that can't be dropped.
        Assert.Equal(new[] { "Fruit", "QuestVolatileBattery", "Blackhole", "AffixRed" }, Names(screen, "give-equipment-"));
        Click(game, "give-equipment-Blackhole");
        Click(game, "AUSRÜSTEN");
        Assert.Equal(EquipmentCatalog.FindEquipmentIndex("Blackhole"), inventory.currentEquipmentIndex);
        Assert.True(game.User.cachedBody.equipmentSlot.enabled);

        Click(game, "INVENTAR");
        // The inventory tab shows each stack's count as × followed by the number, under inv-count-
        // and the item's name.
        Assert.Equal("×5", Text(screen, "inv-count-Syringe"));
        Click(game, "inv-item-Syringe");
        Assert.Equal("Im Inventar: 5", Text(screen, "GiverOwned"));
        // In the inventory view, ALLE removes the whole stack of the selected item.
        Click(game, "ALLE");
        Assert.Equal(0, inventory.GetItemCount(syringe));
        Assert.Equal("Im Inventar: 0", Text(screen, "GiverOwned"));
        Assert.Equal("Keine Items im Inventar.", Text(screen, "inv-empty"));
        Click(game, "inv-equipment");
        Click(game, "ABLEGEN");
        Assert.Equal(EquipmentIndex.None, inventory.currentEquipmentIndex);
        Assert.False(game.User.cachedBody.equipmentSlot.enabled);
        // Text returns null when no text has that name, so no equipment header is left.
        Assert.Null(Text(screen, "inv-eq-head"));
        // An item picked up while the closed station still powers off.
        game.Escape();
        // The feather appears at the body's core, so it is picked up within two frames.
        GenericPickupController.CreatePickup(new UniquePickup(PickupCatalog.FindPickupIndex("ItemIndex.Feather")), game.User.cachedBody.corePosition);
        game.Step(2);
        Assert.Equal(1, inventory.GetItemCount(ItemCatalog.FindItemIndex("Feather")));
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void TheHostAppliesAGuestsRequestOnlyFromHisOwnConnection()
    {
        using var game = new TestGame().ToLobby();
        // Two guest connections, but only own belongs to the guest whose netId the requests carry.
        var own = NetworkServer.AddGuestConnection();
        var other = NetworkServer.AddGuestConnection();
        var guest = NetworkUser.readOnlyInstancesList.Single(u => u.connectionToClient == own);
        Assert.True(game.StepUntil(() => guest.master && guest.master.GetBody(), 60), "the guest got no avatar");
        // The guest's game has brought his body to the items station.
        var body = guest.master.GetBody();
        // Station position plus the body's offset from its feet puts the guest's feet on the
        // station.
        body.GetComponent<CharacterMotor>().Motor.SetPosition(game.Station(StationKind.Items).Position + body.transform.position - body.footPosition);
        var missile = ItemCatalog.FindItemIndex("Missile");
        // What a guest's game sends over a connection: a test-item request naming the guest.
        void Send(NetworkConnection conn, int count) =>
            conn.peer.Send(HubTestItemRequest.Id, new HubTestItemRequest { User = guest.netId, Action = 0, Index = (int)missile, Count = count });

        Send(other, 3);
        // Neither the request over the other connection nor the one for 1001 items changes
        // anything. The count stays 0 until three are asked for over the guest's own connection.
        Send(own, 1001);
        Assert.Equal(0, guest.master.inventory.GetItemCount(missile));
        Send(own, 3);
        Assert.Equal(3, guest.master.inventory.GetItemCount(missile));
        // The host's own inventory is untouched.
        Assert.Equal(0, game.User.currentNetworkUser.master.inventory.GetItemCount(missile));
        Assert.Empty(game.Errors);
    }

    [Fact]
    public void LeavingForARunClearsTheTestInventory()
    {
        using var game = new TestGame().ToLobby();
        game.Open(StationKind.Items);
        var inventory = game.User.currentNetworkUser.master.inventory;
        Click(game, "give-item-Hoof");
        Click(game, "+10");
        Click(game, "AUSRÜSTUNGEN");
        Click(game, "give-equipment-Fruit");
        Click(game, "AUSRÜSTEN");
        game.Escape();
        game.StandOnPlatform();
        // Up to 300 frames for the launch. By the time the mission is active, the item stack and
        // equipment given in the hub are gone.
        Assert.True(game.StepUntil(() => HubServices.MissionActive, 300), "no run started");
        Assert.Equal(0, inventory.GetItemCount(ItemCatalog.FindItemIndex("Hoof")));
        Assert.Equal(EquipmentIndex.None, inventory.currentEquipmentIndex);
        Assert.Empty(game.Errors);
    }

    // The run's scene would take a pickup along anyway; the hub switched off in the lobby shows that the hub removes its own.
    [Fact]
    public void PickupsDroppedInTheHubGoWithIt()
    {
        using var game = new TestGame().ToLobby();
        var pickup = GenericPickupController.CreatePickup(new UniquePickup(PickupCatalog.FindPickupIndex("ItemIndex.Feather")), Plugin.Origin + new Vector3(-10f, 1f, -20f)).gameObject;
        game.Step();
        // Switching the hub off removes the pickup it dropped; two frames later the object is
        // destroyed.
        game.Plugin.Enabled.Value = false;
        game.Step(2);
        Assert.False(pickup);
        Assert.Empty(game.Errors);
    }

    /// <summary>
    /// The extra frame lets the screen rebuild before the next lookup.
    /// </summary>
    static void Click(TestGame game, string label)
    {
        game.Click(label);
        game.Step();
    }

    /// <summary>
    /// Names of all descendants starting with the prefix, with the prefix cut off, in hierarchy
    /// order, which the tests compare against the on-screen order.
    /// </summary>
    static string[] Names(Transform root, string prefix) =>
        root.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith(prefix)).Select(t => t.name.Substring(prefix.Length)).ToArray();

    static string Text(Transform root, string name) => root.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.name == name)?.text;
}
