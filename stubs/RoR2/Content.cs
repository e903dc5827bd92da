// Stand-in for the game's content definitions: items, equipment, buffs, artifacts, difficulties, survivors, skins, unlockables, expansions, pickups and hashes.
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum ArtifactIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum UnlockableIndex { None = -1 }
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8, Count }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier = ItemTier.NoTier;
        public string nameToken;
        public string descriptionToken;
        public string pickupToken;
        public bool hidden;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
    }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
        public ColorCatalog.ColorIndex colorIndex;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken;
        public string descriptionToken;
        public string pickupToken;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
        public BuffDef passiveBuffDef;
        public bool isLunar;
        public bool canDrop = true;
    }

    public class BuffDef : ScriptableObject
    {
        public bool isElite;
        public bool canStack;
    }

    public class ArtifactDef : ScriptableObject
    {
        public ArtifactIndex artifactIndex = ArtifactIndex.None;
        public string cachedName;
        public string nameToken;
        public string descriptionToken;
        public UnlockableDef unlockableDef;
    }

    public class UnlockableDef : ScriptableObject
    {
        public UnlockableIndex index = UnlockableIndex.None;
        public string cachedName;
        public string nameToken;
        public Func<string> getHowToUnlockString;
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public UnlockableDef unlockableDef;
    }

    public class SurvivorDef : ScriptableObject
    {
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
        public string cachedName;
        public GameObject bodyPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public UnlockableDef unlockableDef;
        public bool hidden;
        public ExpansionManagement.ExpansionDef requiredExpansion;

        public ExpansionManagement.ExpansionDef GetRequiredExpansion() => requiredExpansion;

        public bool CheckRequiredExpansionEnabled(NetworkUser networkUser)
        {
            if (!requiredExpansion || requiredExpansion.enabledChoice == null) return true;
            RuleBook book = Run.instance ? Run.instance.ruleBook : PreGameController.instance ? PreGameController.instance.readOnlyRuleBook : null;
            return book == null || book.IsChoiceActive(requiredExpansion.enabledChoice);
        }

        // The stand-in has no store: every local user owns every expansion.
        public bool CheckUserHasRequiredEntitlement(LocalUser localUser) => localUser != null;
    }

    public class DifficultyDef
    {
        public float scalingValue;
        public string nameToken;
        public string iconPath;
        public string descriptionToken;
        public Color color;
        public string serverTag;
        public bool countsAsHardMode;
        private Sprite iconSprite;
        private bool foundIconSprite;

        public DifficultyDef(float scalingValue, string nameToken, string iconPath, string descriptionToken, Color color, string serverTag, bool countsAsHardMode)
        {
            this.scalingValue = scalingValue;
            this.nameToken = nameToken;
            this.iconPath = iconPath;
            this.descriptionToken = descriptionToken;
            this.color = color;
            this.serverTag = serverTag;
            this.countsAsHardMode = countsAsHardMode;
        }

        public Sprite GetIconSprite()
        {
            if (!foundIconSprite)
            {
                iconSprite = string.IsNullOrEmpty(iconPath) ? null : LegacyResourcesAPI.Load<Sprite>(iconPath);
                foundIconSprite = true;
            }
            return iconSprite;
        }
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) { this.value = value < 0 ? -1 : value; }
        public bool isValid => value >= 0;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => PickupCatalog.GetPickupDef(this)?.internalName ?? "PickupIndex.none";
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex = PickupIndex.none;
        public string internalName;
        public string nameToken;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; }
    }

    public struct Sha256Hash : IEquatable<Sha256Hash>
    {
        public ulong _00_07, _08_15, _16_23, _24_31;

        public static Sha256Hash FromBytes(byte[] bytes, int startIndex)
        {
            if (bytes == null || startIndex < 0 || bytes.Length - startIndex < 32) throw new ArgumentException("A SHA-256 hash needs 32 bytes.", nameof(bytes));
            return new Sha256Hash
            {
                _00_07 = Read(bytes, startIndex),
                _08_15 = Read(bytes, startIndex + 8),
                _16_23 = Read(bytes, startIndex + 16),
                _24_31 = Read(bytes, startIndex + 24)
            };
        }

        static ulong Read(byte[] bytes, int at)
        {
            ulong v = 0;
            for (int i = 0; i < 8; i++) v = (v << 8) | bytes[at + i];
            return v;
        }

        public bool Equals(Sha256Hash o) => _00_07 == o._00_07 && _08_15 == o._08_15 && _16_23 == o._16_23 && _24_31 == o._24_31;
        public override bool Equals(object obj) => obj is Sha256Hash o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(_00_07, _08_15, _16_23, _24_31);
        public static bool operator ==(Sha256Hash a, Sha256Hash b) => a.Equals(b);
        public static bool operator !=(Sha256Hash a, Sha256Hash b) => !a.Equals(b);
        public override string ToString() => $"{_00_07:x16}{_08_15:x16}{_16_23:x16}{_24_31:x16}";
    }

    public class Sha256HashAsset : ScriptableObject
    {
        public Sha256Hash value;
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef BoostHp;
        }

        public static class Buffs
        {
            public static BuffDef HiddenInvincibility;
        }
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : UnityEngine.ScriptableObject
    {
        public string nameToken;
        public RuleChoiceDef enabledChoice;
    }
}
