// Stand-in for the game's statistics: stat sheets (which also hold a profile's unlockables) and the stat manager's event handlers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RoR2.Stats
{
    public class StatSheet
    {
        private readonly Dictionary<string, ulong> values = new Dictionary<string, ulong>();
        private readonly List<UnlockableIndex> unlockables = new List<UnlockableIndex>();

        public ulong GetStatValueULong(string statName) => values.TryGetValue(statName, out var value) ? value : 0UL;

        public void PushStatValue(string statName, ulong amount) => values[statName] = GetStatValueULong(statName) + amount;

        public int GetUnlockableCount() => unlockables.Count;
        public UnlockableIndex GetUnlockableIndex(int index) => unlockables[index];
        public bool HasUnlockable(UnlockableIndex unlockableIndex) => unlockables.Contains(unlockableIndex);

        internal bool AddUnlockable(UnlockableIndex unlockableIndex)
        {
            if (unlockableIndex == UnlockableIndex.None || unlockables.Contains(unlockableIndex)) return false;
            unlockables.Add(unlockableIndex);
            return true;
        }

        internal bool RemoveUnlockable(UnlockableIndex unlockableIndex) => unlockables.Remove(unlockableIndex);
    }

    // Counts what happens in the run; each handler adds to the run's totals.
    public static class StatManager
    {
        /// <summary>
        /// Every handler adds to this one static sheet for the whole process, while the game's
        /// StatManager credits each player's own stat sheet, so the totals here mix all players
        /// together.
        /// </summary>
        public static readonly StatSheet totals = new StatSheet();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnDamageDealt(DamageReport damageReport)
        {
            if (damageReport != null && damageReport.damageDealt > 0f) totals.PushStatValue("totalDamageDealt", (ulong)damageReport.damageDealt);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnCharacterDeath(DamageReport damageReport)
        {
            if (damageReport == null) return;
            totals.PushStatValue("totalDeaths", 1UL);
            if (damageReport.attackerMaster) totals.PushStatValue("totalKills", 1UL);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PushCharacterUpdateEvent(CharacterBody characterBody)
        {
            if (characterBody) totals.PushStatValue("characterUpdates", 1UL);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnInventoryChanged(Inventory inventory)
        {
            if (inventory) totals.PushStatValue("inventoryChanges", 1UL);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnItemCollected(Inventory inventory, ItemIndex itemIndex, int count)
        {
            if (inventory && itemIndex != ItemIndex.None && count > 0) totals.PushStatValue("itemsCollected", (ulong)count);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnPickupCollected(Inventory inventory, PickupIndex pickupIndex)
        {
            if (inventory) totals.PushStatValue("pickupsCollected", 1UL);
        }
    }
}
