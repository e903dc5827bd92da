using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;

namespace RiskHub;

public sealed class HubTestItemRequest : MessageBase
{
    /// <summary>
    /// Host and client must use the same message id.
    /// </summary>
    public const short Id = 28492;
    public NetworkInstanceId User; public int Index; public int Count; public byte Action;
    /// <summary>
    /// Field order is User, Action, Index, Count; Deserialize must read in exactly this order.
    /// </summary>
    public override void Serialize(NetworkWriter w) { w.Write(User); w.Write(Action); w.Write(Index); w.Write(Count); }
    public override void Deserialize(NetworkReader r) { User = r.ReadNetworkId(); Action = r.ReadByte(); Index = r.ReadInt32(); Count = r.ReadInt32(); }
}

public sealed class HubTestItems : MonoBehaviour
{
    private NetworkClient client;
    private bool registered;
    private void Update()
    {
        if (NetworkServer.active && !registered)
        {
            // The handler is registered once per server session; the flag resets when the server
            // stops so a new session registers it again.
            registered = true;
            NetworkServer.RegisterHandler(HubTestItemRequest.Id, Receive);
        }
        if (!NetworkServer.active)
        {
            registered = false;
        }
        // Remember the current network client.
        NetworkManager manager = NetworkManager.singleton;
        if (manager && manager.client != null && manager.client != client)
        {
            client = manager.client;
        }
    }

    // Returns true only when the server actually performed the action. The
    // player must be a hub avatar standing at the items station.
    public static bool Apply(NetworkUser user, byte action, int index, int count)
    {
        if (!NetworkServer.active || !Plugin.Active || Plugin.Instance.Departing ||
            !user || !user.master || !user.master.GetComponent<HubAvatar>())
        {
            return false;
        }
        CharacterBody b = user.master.GetBody(); Station station = Plugin.Instance.room.Stations.Find(s => s.Kind == StationKind.Items);
        // 25 is a squared distance: the body must stand within 5 units of the items station.
        if (!b || station == null || (b.footPosition - station.Position).sqrMagnitude > 25f)
        {
            return false;
        }
        var inv = user.master.inventory;
        if (!inv)
        {
            return false;
        }
        // Action codes: 0 gives an item, 1 sets equipment, 2 clears everything, 3 removes an item,
        // 4 removes equipment; any other code returns false.
        if (action == 2)
        {
            // Clear ignores index and count, so it runs before the count check.
            Clear(inv);
            if (b.equipmentSlot)
            {
                b.equipmentSlot.enabled = false;
            }
            return true;
        }
        // Actions 0, 1 and 3 need a count from 1 to 1000; action 1 checks count even though it
        // does not use it.
        if (count < 1 || count > 1000)
        {
            return false;
        }
        if (action == 3)
        {
            ItemDef remove = ItemCatalog.GetItemDef((ItemIndex)index);
            if (!remove)
            {
                return false;
            }
            int possessed = inv.GetItemCount(remove.itemIndex);
            // Holding 3, a request for 5 resets the item fully, while a request for 2 removes 2
            // and leaves 1.
            if (count >= possessed)
            {
                // Clear every inventory layer, not just the Inventory display.
                inv.ResetItem(remove.itemIndex);
                inv.ResetItemTemp(remove.itemIndex);
                inv.ResetItemRented(remove.itemIndex);
            }
            else
            {
                // Consume only the requested amount.
                inv.RemoveItem(remove.itemIndex, count);
            }
            return true;
        }
        if (action == 4)
        {
            inv.SetEquipmentIndex(EquipmentIndex.None);
            if (b.equipmentSlot)
            {
                b.equipmentSlot.enabled = false;
            }
            return true;
        }
        if (action == 0)
        {
            ItemDef item = ItemCatalog.GetItemDef((ItemIndex)index);
            if (!item)
            {
                return false;
            }
            inv.GiveItem(item.itemIndex, count);
            return true;
        }
        if (action == 1)
        {
            EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)index);
            if (!equipment)
            {
                return false;
            }
            inv.SetEquipmentIndex(equipment.equipmentIndex);
            if (b.equipmentSlot)
            {
                b.equipmentSlot.enabled = true;
            }
            return true;
        }
        return false;
    }

    private static void Receive(NetworkMessage message)
    {
        HubTestItemRequest m = message.ReadMessage<HubTestItemRequest>();
        GameObject o = Util.FindNetworkObject(m.User);
        NetworkUser user = o ? o.GetComponent<NetworkUser>() : null;
        // A request is honoured only when the named user belongs to the sending connection, so a
        // client cannot act for another player.
        if (user && user.connectionToClient == message.conn)
        {
            Apply(user, m.Action, m.Index, m.Count);
        }
    }

    // The server applies the action directly; a client sends exactly one
    // request to the server.
    public static void Request(byte action, int index, int count)
    {
        if (!Plugin.Active || Plugin.Instance.User == null)
        {
            return;
        }
        NetworkUser user = Plugin.Instance.User.currentNetworkUser;
        if (NetworkServer.active)
        {
            Apply(user, action, index, count);
        }
        else if (NetworkManager.singleton && NetworkManager.singleton.client != null)
        {
            NetworkManager.singleton.client.Send(HubTestItemRequest.Id, new HubTestItemRequest
            {
                User = user.netId,
                Action = action,
                Index = index,
                Count = count
            });
        }
    }

    public static void Clear(Inventory inventory)
    {
        if (!NetworkServer.active || !inventory)
        {
            return;
        }
        foreach (ItemDef item in ItemCatalog.allItemDefs)
        {
            // Null catalog entries are skipped.
            if (item)
            {
                inventory.ResetItem(item.itemIndex);
                inventory.ResetItemTemp(item.itemIndex);
                inventory.ResetItemRented(item.itemIndex);
            }
        }
        // Every slot and every set is cleared, not only the active equipment.
        for (uint slot = 0U; slot < inventory.equipmentSlotCount; slot++)
        {
            for (uint set = 0U; set < inventory.GetEquipmentSetCount(slot); set++)
            {
                inventory.SetEquipmentIndexForSlot(EquipmentIndex.None, slot, set);
            }
        }
    }

    // Clears every hub avatar's inventory and destroys the minions they own.
    public static void CleanupAll()
    {
        if (!NetworkServer.active)
        {
            return;
        }
        foreach (HubAvatar avatar in Object.FindObjectsOfType<HubAvatar>())
        {
            if (avatar.Master)
            {
                Clear(avatar.Master.inventory);
            }
        }
        // Minions are collected first and destroyed afterwards, so the master list is not changed
        // while it is being walked.
        var minions = new List<CharacterMaster>();
        foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
        {
            if (master && master.minionOwnership && master.minionOwnership.ownerMaster &&
                master.minionOwnership.ownerMaster.GetComponent<HubAvatar>())
            {
                minions.Add(master);
            }
        }
        foreach (CharacterMaster master in minions)
        {
            // The body is destroyed before its master.
            master.DestroyBody();
            NetworkServer.Destroy(master.gameObject);
        }
    }
}

// Pickups that appear while the hub is active are handed to the hub's tracking.
[HarmonyLib.HarmonyPatch(typeof(GenericPickupController), "Start")]
public static class HubPracticePickups
{
    private static void Postfix(GenericPickupController __instance)
    {
        // Pickups are tracked only while the hub is active.
        if (Plugin.Active)
        {
            HubServices.Track(__instance.gameObject);
        }
    }
}
