// Stand-in for the game's catalogs: registered content kept in lists by index, found by index or name.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public static class ItemCatalog
    {
        static readonly List<ItemDef> itemDefs = new List<ItemDef>();
        public static ReadOnlyCollection<ItemDef> allItemDefs { get; } = itemDefs.AsReadOnly();
        public static int itemCount => itemDefs.Count;

        public static ItemIndex Register(ItemDef itemDef)
        {
            itemDef.itemIndex = (ItemIndex)itemDefs.Count;
            itemDefs.Add(itemDef);
            PickupCatalog.Add(new PickupDef { internalName = "ItemIndex." + itemDef.name, nameToken = itemDef.nameToken, itemIndex = itemDef.itemIndex });
            return itemDef.itemIndex;
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex) => (uint)itemIndex < (uint)itemDefs.Count ? itemDefs[(int)itemIndex] : null;

        public static ItemIndex FindItemIndex(string name)
        {
            ItemDef def = itemDefs.Find(d => d && d.name == name);
            return def ? def.itemIndex : ItemIndex.None;
        }
    }

    public static class ItemTierCatalog
    {
        static readonly Dictionary<ItemTier, ItemTierDef> tierDefs = new Dictionary<ItemTier, ItemTierDef>();

        public static void Register(ItemTierDef itemTierDef) => tierDefs[itemTierDef.tier] = itemTierDef;

        public static ItemTierDef GetItemTierDef(ItemTier itemTier) => tierDefs.TryGetValue(itemTier, out ItemTierDef def) ? def : null;
    }

    public static class ColorCatalog
    {
        /// <summary>
        /// This enum has fewer members than the game's ColorIndex, in a different order, so its
        /// numeric values do not match the game's.
        /// </summary>
        public enum ColorIndex { None, Tier1Item, Tier2Item, Tier3Item, LunarItem, BossItem, VoidItem, Equipment, LunarCoin, Count }

        static readonly Color[] colors =
        {
            new Color(0f, 0f, 0f, 0f), new Color(1f, 1f, 1f), new Color(0.47f, 0.8f, 0.15f), new Color(0.9f, 0.29f, 0.26f),
            new Color(0.19f, 0.52f, 0.95f), new Color(0.88f, 0.86f, 0.26f), new Color(0.84f, 0.45f, 0.94f),
            new Color(1f, 0.5f, 0.2f), new Color(0.68f, 0.75f, 0.99f)
        };

        public static Color GetColor(ColorIndex colorIndex) => (uint)colorIndex < (uint)colors.Length ? colors[(int)colorIndex] : Color.white;
    }

    public static class EquipmentCatalog
    {
        static readonly List<EquipmentDef> equipmentDefs = new List<EquipmentDef>();
        public static int equipmentCount => equipmentDefs.Count;

        public static EquipmentIndex Register(EquipmentDef equipmentDef)
        {
            equipmentDef.equipmentIndex = (EquipmentIndex)equipmentDefs.Count;
            equipmentDefs.Add(equipmentDef);
            PickupCatalog.Add(new PickupDef { internalName = "EquipmentIndex." + equipmentDef.name, nameToken = equipmentDef.nameToken, equipmentIndex = equipmentDef.equipmentIndex });
            return equipmentDef.equipmentIndex;
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) => (uint)equipmentIndex < (uint)equipmentDefs.Count ? equipmentDefs[(int)equipmentIndex] : null;

        public static EquipmentIndex FindEquipmentIndex(string name)
        {
            EquipmentDef def = equipmentDefs.Find(d => d && d.name == name);
            return def ? def.equipmentIndex : EquipmentIndex.None;
        }
    }

    public static class PickupCatalog
    {
        static readonly List<PickupDef> pickupDefs = new List<PickupDef>();
        static readonly Dictionary<string, PickupIndex> byName = new Dictionary<string, PickupIndex>();

        internal static void Add(PickupDef pickupDef)
        {
            pickupDef.pickupIndex = new PickupIndex(pickupDefs.Count);
            pickupDefs.Add(pickupDef);
            byName[pickupDef.internalName] = pickupDef.pickupIndex;
        }

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) => pickupIndex.isValid && pickupIndex.value < pickupDefs.Count ? pickupDefs[pickupIndex.value] : null;

        public static PickupIndex FindPickupIndex(string pickupName) => pickupName != null && byName.TryGetValue(pickupName, out PickupIndex index) ? index : PickupIndex.none;

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex)
        {
            PickupDef def = itemIndex == ItemIndex.None ? null : pickupDefs.Find(d => d.itemIndex == itemIndex);
            return def != null ? def.pickupIndex : PickupIndex.none;
        }

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex)
        {
            PickupDef def = equipmentIndex == EquipmentIndex.None ? null : pickupDefs.Find(d => d.equipmentIndex == equipmentIndex);
            return def != null ? def.pickupIndex : PickupIndex.none;
        }
    }

    public static class ArtifactCatalog
    {
        static readonly List<ArtifactDef> artifactDefs = new List<ArtifactDef>();
        public static int artifactCount => artifactDefs.Count;

        public static ArtifactIndex Register(ArtifactDef artifactDef)
        {
            artifactDef.artifactIndex = (ArtifactIndex)artifactDefs.Count;
            if (string.IsNullOrEmpty(artifactDef.cachedName)) artifactDef.cachedName = artifactDef.name;
            artifactDefs.Add(artifactDef);
            return artifactDef.artifactIndex;
        }

        public static ArtifactDef GetArtifactDef(ArtifactIndex artifactIndex) => (uint)artifactIndex < (uint)artifactDefs.Count ? artifactDefs[(int)artifactIndex] : null;

        public static ArtifactDef FindArtifactDef(string cachedName) => artifactDefs.Find(d => d.cachedName == cachedName);
    }

    public static class UnlockableCatalog
    {
        static readonly List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();
        static readonly Dictionary<string, UnlockableDef> byName = new Dictionary<string, UnlockableDef>();
        public static int unlockableCount => unlockableDefs.Count;

        public static UnlockableIndex Register(UnlockableDef unlockableDef)
        {
            unlockableDef.index = (UnlockableIndex)unlockableDefs.Count;
            if (string.IsNullOrEmpty(unlockableDef.cachedName)) unlockableDef.cachedName = unlockableDef.name;
            unlockableDefs.Add(unlockableDef);
            byName[unlockableDef.cachedName] = unlockableDef;
            return unlockableDef.index;
        }

        public static UnlockableDef GetUnlockableDef(string name) => name != null && byName.TryGetValue(name, out UnlockableDef def) ? def : null;

        public static UnlockableDef GetUnlockableDef(UnlockableIndex index) => (uint)index < (uint)unlockableDefs.Count ? unlockableDefs[(int)index] : null;
    }

    public static class DifficultyCatalog
    {
        // Indexed by DifficultyIndex; R2API's DifficultyAPI appends its own defs after the game's.
        public static DifficultyDef[] difficultyDefs =
        {
            new DifficultyDef(1f, "DIFFICULTY_EASY_NAME", null, "DIFFICULTY_EASY_DESCRIPTION", new Color(0.62f, 0.83f, 0.96f), "dz", false),
            new DifficultyDef(2f, "DIFFICULTY_NORMAL_NAME", null, "DIFFICULTY_NORMAL_DESCRIPTION", new Color(0.98f, 0.82f, 0.39f), "rs", false),
            new DifficultyDef(3f, "DIFFICULTY_HARD_NAME", null, "DIFFICULTY_HARD_DESCRIPTION", new Color(0.84f, 0.37f, 0.42f), "mn", true),
            Eclipse(1), Eclipse(2), Eclipse(3), Eclipse(4), Eclipse(5), Eclipse(6), Eclipse(7), Eclipse(8)
        };

        static DifficultyDef Eclipse(int level) =>
            new DifficultyDef(3f, "ECLIPSE_" + level + "_NAME", null, "ECLIPSE_" + level + "_DESCRIPTION", new Color(0.3f, 0.27f, 0.55f), "e" + level, true);

        public static DifficultyDef GetDifficultyDef(DifficultyIndex difficultyIndex) => (uint)difficultyIndex < (uint)difficultyDefs.Length ? difficultyDefs[(int)difficultyIndex] : null;
    }

    public static class BodyCatalog
    {
        static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        static readonly List<SkinDef[]> bodySkins = new List<SkinDef[]>();
        public static IEnumerable<GameObject> allBodyPrefabs => bodyPrefabs;

        public static BodyIndex Register(GameObject bodyPrefab, params SkinDef[] skins)
        {
            var index = (BodyIndex)bodyPrefabs.Count;
            bodyPrefabs.Add(bodyPrefab);
            bodySkins.Add(skins ?? Array.Empty<SkinDef>());
            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            if (body) body.bodyIndex = index;
            return index;
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => (uint)bodyIndex < (uint)bodyPrefabs.Count ? bodyPrefabs[(int)bodyIndex] : null;

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)bodyPrefabs.FindIndex(p => p && p.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            return body && body.bodyIndex != BodyIndex.None ? body.bodyIndex : (BodyIndex)bodyPrefabs.IndexOf(bodyObject);
        }

        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));

        public static SkinDef[] GetBodySkins(BodyIndex bodyIndex) => (uint)bodyIndex < (uint)bodySkins.Count ? bodySkins[(int)bodyIndex] : Array.Empty<SkinDef>();
    }

    public static class MasterCatalog
    {
        static readonly List<GameObject> masterPrefabs = new List<GameObject>();

        public static void Register(GameObject masterPrefab) => masterPrefabs.Add(masterPrefab);

        public static GameObject FindMasterPrefab(string masterName) => masterPrefabs.Find(p => p && p.name == masterName);
    }

    public static class SurvivorCatalog
    {
        static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => survivorDefs;

        public static SurvivorIndex Register(SurvivorDef survivorDef)
        {
            survivorDef.survivorIndex = (SurvivorIndex)survivorDefs.Count;
            if (string.IsNullOrEmpty(survivorDef.cachedName)) survivorDef.cachedName = survivorDef.name;
            survivorDefs.Add(survivorDef);
            return survivorDef.survivorIndex;
        }

        public static SurvivorDef FindSurvivorDef(string cachedName) => survivorDefs.Find(d => d.cachedName == cachedName);

        public static SurvivorDef FindSurvivorDefFromBody(GameObject bodyObject)
        {
            BodyIndex index = BodyCatalog.FindBodyIndex(bodyObject);
            return bodyObject ? survivorDefs.Find(d => d.bodyPrefab == bodyObject || (index != BodyIndex.None && BodyCatalog.FindBodyIndex(d.bodyPrefab) == index)) : null;
        }
    }

    // Item and equipment availability masks, as the run keeps them.
    public class ItemMask
    {
        readonly HashSet<ItemIndex> items = new HashSet<ItemIndex>();
        /// <summary>
        /// Return here only clears the mask; the game's Return hands the mask back to a shared pool
        /// that Rent draws from.
        /// </summary>
        public static void Return(ItemMask mask) => mask?.items.Clear();
        public void Add(ItemIndex itemIndex) { if (itemIndex != ItemIndex.None) items.Add(itemIndex); }
        public bool Contains(ItemIndex itemIndex) => items.Contains(itemIndex);
        public void Clear() => items.Clear();
    }

    public class EquipmentMask
    {
        readonly HashSet<EquipmentIndex> equipment = new HashSet<EquipmentIndex>();
        public static void Return(EquipmentMask mask) => mask?.equipment.Clear();
        public void Add(EquipmentIndex equipmentIndex) { if (equipmentIndex != EquipmentIndex.None) equipment.Add(equipmentIndex); }
        public bool Contains(EquipmentIndex equipmentIndex) => equipment.Contains(equipmentIndex);
        public void Clear() => equipment.Clear();
    }
}
