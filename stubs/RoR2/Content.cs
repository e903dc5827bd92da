namespace RoR2
{
    public class ArtifactDef : UnityEngine.ScriptableObject { }
    public class DifficultyDef { }
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8, Count }
    public class EquipmentDef : UnityEngine.ScriptableObject { }
    public class ItemDef : UnityEngine.ScriptableObject { }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }
    public class SurvivorDef : UnityEngine.ScriptableObject { }
    public class UnlockableDef : UnityEngine.ScriptableObject { }
    public struct Sha256Hash { }
}
namespace RoR2
{
    public static class ArtifactCatalog { }
    public enum ArtifactIndex { None = -1 }
    public static class BodyCatalog { }
    public enum BodyIndex { None = -1 }
    public static class ColorCatalog { }
    public static class DifficultyCatalog { }
    public static class EquipmentCatalog { }
    public enum EquipmentIndex { None = -1 }
    public static class ItemCatalog { }
    public enum ItemIndex { None = -1 }
    public static class ItemTierCatalog { }
    public class ItemTierDef : UnityEngine.ScriptableObject { }
    public static class MasterCatalog { }
    public static class PickupCatalog { }
    public struct PickupIndex { }
    public class PickupDef { }
    public static class RoR2Content { }
    public class SkinDef : UnityEngine.ScriptableObject { }
    public class Sha256HashAsset : UnityEngine.ScriptableObject { }
    public static class SurvivorCatalog { }
    public static class UnlockableCatalog { }
    public enum UnlockableIndex { None = -1 }
    public class BuffDef : UnityEngine.ScriptableObject { }
}
namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : UnityEngine.ScriptableObject { }
}
namespace RoR2.Skills
{
    public class SkillFamily : UnityEngine.ScriptableObject
    {
        public struct Variant { }
    }
    public class SkillDef : UnityEngine.ScriptableObject { }
}
