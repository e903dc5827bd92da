namespace RoR2
{
    public class CharacterBody : UnityEngine.Networking.NetworkBehaviour { }
    public class CharacterMaster : UnityEngine.Networking.NetworkBehaviour
    {
        public class SpawnBodyArgs { }
        public void StartLifeStopwatch() { }
    }
    public class PlayerCharacterMasterController : UnityEngine.Networking.NetworkBehaviour
    {
        public static bool CanSendBodyInput(NetworkUser networkUser, out LocalUser localUser, out Rewired.Player inputPlayer, out CameraRigController cameraRigController, out bool onlyAllowMovement) { localUser = null; inputPlayer = null; cameraRigController = null; onlyAllowMovement = false; return false; }
    }
    public class HealthComponent : UnityEngine.Networking.NetworkBehaviour { }
    public class DamageInfo { }
    public class DeathRewards : UnityEngine.MonoBehaviour { }
    public class Inventory : UnityEngine.Networking.NetworkBehaviour { }
    public class SkillLocator : UnityEngine.MonoBehaviour
    {
        public struct PassiveSkill { }
    }
    public class GenericSkill : UnityEngine.MonoBehaviour { }
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }
    public class CombatDirector : UnityEngine.MonoBehaviour { }
    public class HoldoutZoneController : UnityEngine.MonoBehaviour { }
    public class GenericPickupController : UnityEngine.Networking.NetworkBehaviour { }
    public class PickupPickerController : UnityEngine.Networking.NetworkBehaviour
    {
        public struct Option { public bool available; public UniquePickup pickup; }
    }
    public struct UniquePickup { public PickupIndex pickupIndex; }
}
namespace RoR2.Projectile
{
    public class ProjectileController : UnityEngine.Networking.NetworkBehaviour { }
}
namespace RoR2
{
    public class CameraRigControllerSpectateControls : UnityEngine.MonoBehaviour { }
    public class CharacterDeathBehavior : UnityEngine.MonoBehaviour { }
    public class CharacterModel : UnityEngine.MonoBehaviour { }
    public class DamageReport { }
    public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 2, BypassOneShotProtection = 4, FallDamage = 8 }
    public class EntityStateMachine : UnityEngine.MonoBehaviour { }
    public class Interactor : UnityEngine.MonoBehaviour { }
    public class TeamComponent : UnityEngine.Networking.NetworkBehaviour { }
    public class RigidbodyMotor : UnityEngine.MonoBehaviour { }
}
namespace RoR2.CharacterAI
{
    public class BaseAI : UnityEngine.MonoBehaviour { }
}
namespace EntityStates
{
    public class EntityState { }
    public class Idle : EntityState { }
    public class GenericCharacterDeath : EntityState { }
    public struct SerializableEntityStateType { }
}
namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : UnityEngine.MonoBehaviour { }
}
