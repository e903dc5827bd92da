// Stand-in for the game's characters: bodies with stats, buffs and health, masters that spawn them, teams, inventories, damage and death.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }

    /// <summary>
    /// This holds only some of the game's flags; in the game, the values 4 and 8 belong to other
    /// flags, so BypassOneShotProtection and FallDamage do not have the game's values.
    /// </summary>
    [Flags]
    public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 2, BypassOneShotProtection = 4, FallDamage = 8 }

    public class CharacterBody : NetworkBehaviour
    {
        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList { get; } = instancesList.AsReadOnly();

        public BodyIndex bodyIndex = BodyIndex.None;
        public string baseNameToken;
        public Texture portraitIcon;
        public float radius = 1f;
        public bool isFlying;
        public bool isBoss;
        public float baseMaxHealth = 100f;
        public float levelMaxHealth = 30f;
        public float baseRegen = 1f;
        public float levelRegen = 0.2f;
        public float baseDamage = 12f;
        public float levelDamage = 2.4f;
        public float baseMoveSpeed = 7f;
        public float baseArmor;
        public float level = 1f;
        public CharacterMaster master;
        public VehicleSeat currentVehicle;
        Dictionary<BuffDef, int> buffs;
        Inventory watchedInventory;

        public float maxHealth { get; set; }
        public float regen { get; set; }
        public float damage { get; set; }
        public float moveSpeed { get; set; }
        public float armor { get; set; }

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public Vector3 corePosition => transform.position;
        public Vector3 aimOrigin => transform.position + Vector3.up * radius;
        public Vector3 footPosition => transform.position + Vector3.down * radius;

        void OnEnable() { instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }

        void Start()
        {
            watchedInventory = inventory;
            if (watchedInventory) watchedInventory.onInventoryChanged += RefreshStats;
            UpdateLevel();
            RefreshStats();
            if (master) master.OnBodyStart(this);
        }

        void OnDestroy()
        {
            if (watchedInventory) watchedInventory.onInventoryChanged -= RefreshStats;
        }

        public void AddBuff(BuffDef buffDef)
        {
            if (!buffDef) return;
            if (buffs == null) buffs = new Dictionary<BuffDef, int>();
            buffs.TryGetValue(buffDef, out int count);
            buffs[buffDef] = buffDef.canStack ? count + 1 : 1;
            RefreshStats();
        }

        public bool HasBuff(BuffDef buffDef) => buffDef && buffs != null && buffs.TryGetValue(buffDef, out int count) && count > 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            float levelsAboveOne = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * levelsAboveOne;
            regen = baseRegen + levelRegen * levelsAboveOne;
            damage = baseDamage + levelDamage * levelsAboveOne;
            moveSpeed = baseMoveSpeed;
            armor = baseArmor;
            Inventory items = inventory;
            if (items && RoR2Content.Items.BoostHp) maxHealth *= 1f + 0.1f * items.GetItemCount(RoR2Content.Items.BoostHp.itemIndex);
        }

        public void OnTeamLevelChanged()
        {
            UpdateLevel();
            RefreshStats();
        }

        void UpdateLevel()
        {
            TeamComponent team = teamComponent;
            if (TeamManager.instance && team) level = TeamManager.instance.GetTeamLevel(team.teamIndex);
        }

        // Stats go through RecalculateStats (and whatever is patched onto it) before health follows a changed maximum.
        void RefreshStats()
        {
            float previousMaxHealth = maxHealth;
            RecalculateStats();
            HealthComponent health = healthComponent;
            if (health) health.OnFullHealthChanged(previousMaxHealth);
        }
    }

    public class CharacterMaster : NetworkBehaviour
    {
        static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static ReadOnlyCollection<CharacterMaster> readOnlyInstancesList { get; } = instancesList.AsReadOnly();

        public class SpawnBodyArgs
        {
            public Vector3 position;
            public Quaternion rotation;
        }

        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        public uint money;
        public Loadout loadout = new Loadout();
        public float lifeStopwatch;
        bool lifeStopwatchRunning, bodyDied;
        CharacterBody bodyInstance;

        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        void OnEnable() { instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }

        void FixedUpdate()
        {
            if (lifeStopwatchRunning && bodyInstance) lifeStopwatch += Time.fixedDeltaTime;
        }

        public CharacterBody GetBody() => bodyInstance ? bodyInstance : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            return SpawnBody(new SpawnBodyArgs { position = position, rotation = rotation });
        }

        // Places the new body with its feet at args.position.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CharacterBody SpawnBody(SpawnBodyArgs args)
        {
            if (bodyInstance || !bodyPrefab) return null;
            GameObject bodyObject = Instantiate(bodyPrefab);
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (!body)
            {
                Destroy(bodyObject);
                return null;
            }
            bodyObject.transform.rotation = args.rotation;
            bodyObject.transform.position = args.position + (bodyObject.transform.position - body.footPosition);
            body.master = this;
            TeamComponent team = body.teamComponent;
            if (team) team.teamIndex = teamIndex;
            bodyInstance = body;
            bodyDied = false;
            ApplyLoadout(body);
            // In a guest's game the host (outside this process) spawned the body, and it reaches the guest as the host's object.
            if (NetworkServer.active) NetworkServer.Spawn(bodyObject);
            else Networking.NetworkManagerSystem.SpawnFromHost(bodyObject, false);
            Run.instance.OnServerCharacterBodySpawned(body);
            return body;
        }

        // Each skill slot takes the variant the loadout names for this body.
        void ApplyLoadout(CharacterBody body)
        {
            SkillLocator locator = body.skillLocator;
            GenericSkill[] skills = locator && locator.AllSkills != null ? locator.AllSkills : body.GetComponents<GenericSkill>();
            for (int slot = 0; slot < skills.Length; slot++)
            {
                GenericSkill skill = skills[slot];
                if (!skill || !skill.skillFamily) continue;
                uint variant = loadout.bodyLoadoutManager.GetSkillVariant(body.bodyIndex, slot);
                if (variant < skill.skillFamily.variants.Length) skill.SetSkill(skill.skillFamily.variants[variant].skillDef);
            }
        }

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            DestroyBody();
            return SpawnBody(footPosition, rotation);
        }

        // There are no extra lives: a master whose body died stays dead until it gets a new body.
        public bool IsDeadAndOutOfLivesServer() => bodyDied;

        public void OnBodyDeath() => bodyDied = true;

        public void DestroyBody()
        {
            if (bodyInstance) Destroy(bodyInstance.gameObject);
            bodyInstance = null;
        }

        // Ally bodies start at half health on Eclipse difficulties.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBodyStart(CharacterBody body)
        {
            DifficultyIndex difficulty = Run.instance.selectedDifficulty;
            HealthComponent health = body.healthComponent;
            if (teamIndex == TeamIndex.Player && difficulty >= DifficultyIndex.Eclipse1 && difficulty <= DifficultyIndex.Eclipse8 && health)
                health.Networkhealth = health.fullHealth * 0.5f;
            StartLifeStopwatch();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartLifeStopwatch()
        {
            lifeStopwatchRunning = true;
        }
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        public NetworkUser networkUser { get; private set; }
        public CharacterMaster master => GetComponent<CharacterMaster>();

        public void LinkToNetworkUserServer(NetworkUser user)
        {
            networkUser = user;
            if (user) user.masterObject = gameObject;
        }

        // The local player's input steers the body: movement relative to the camera's heading, aim along the camera.
        void FixedUpdate()
        {
            CharacterMaster owner = master;
            CharacterBody body = owner ? owner.GetBody() : null;
            InputBankTest bank = body ? body.inputBank : null;
            if (!bank || !networkUser) return;
            if (!CanSendBodyInput(networkUser, out _, out Rewired.Player player, out CameraRigController rig, out bool onlyAllowMovement))
            {
                bank.moveVector = Vector3.zero;
                return;
            }
            Quaternion view = rig.currentCameraState.rotation;
            Vector3 forward = Vector3.ProjectOnPlane(view * Vector3.forward, Vector3.up).normalized, right = Vector3.Cross(Vector3.up, forward);
            Vector3 move = right * player.GetAxis(0) + forward * player.GetAxis(1);
            bank.moveVector = move.sqrMagnitude > 1f ? move.normalized : move;
            if (!onlyAllowMovement) bank.aimDirection = view * Vector3.forward;
            // The interact action (5) uses what is within the body's reach.
            Interactor interactor = body.GetComponent<Interactor>();
            if (!onlyAllowMovement && player.GetButtonDown(5) && interactor) interactor.AttemptInteraction(interactor.FindBestInteractableObject());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanSendBodyInput(NetworkUser networkUser, out LocalUser localUser, out Rewired.Player inputPlayer, out CameraRigController cameraRigController, out bool onlyAllowMovement)
        {
            localUser = networkUser ? networkUser.localUser : null;
            inputPlayer = localUser != null ? localUser.inputPlayer : null;
            cameraRigController = networkUser ? networkUser.cameraRigController : null;
            onlyAllowMovement = false;
            return localUser != null && inputPlayer != null && cameraRigController && cameraRigController.isControlAllowed && !localUser.isUIFocused;
        }
    }

    public class HealthComponent : NetworkBehaviour
    {
        /// <summary>
        /// Only plain health is kept here; the game's HealthComponent also has shield and barrier,
        /// which absorb damage before health does.
        /// </summary>
        public float health;

        public float Networkhealth { get => health; set => health = value; }
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 0f;
        public bool alive => health > 0f;

        void FixedUpdate()
        {
            CharacterBody owner = body;
            if (alive && NetworkServer.active && owner && owner.regen > 0f && health < fullHealth)
                health = Mathf.Min(fullHealth, health + owner.regen * Time.fixedDeltaTime);
        }

        internal void OnFullHealthChanged(float previousFullHealth)
        {
            if (previousFullHealth <= 0f) health = fullHealth;
            else if (alive) health = Mathf.Min(fullHealth, health + Mathf.Max(0f, fullHealth - previousFullHealth));
        }

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (NetworkServer.active) TakeDamageProcess(damageInfo);
        }

        // Armor scales damage by 100/(100+armor); players above 90% health keep at least 10% from one hit.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            CharacterBody owner = body;
            if (!alive || damageInfo == null) return;
            // The game reports a damaging hit to its clients' damage indicators, also one that invincibility rejects.
            if (damageInfo.damage > 0f) PostProcessing.DamageIndicator.ClientDamageNotified(gameObject);
            if (owner && owner.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) return;
            float amount = damageInfo.damage;
            if (owner && (damageInfo.damageType & DamageType.BypassArmor) == 0)
                amount *= owner.armor >= 0f ? 100f / (100f + owner.armor) : 2f - 100f / (100f - owner.armor);
            if (owner && owner.isPlayerControlled && (damageInfo.damageType & DamageType.BypassOneShotProtection) == 0 && health >= fullHealth * 0.9f)
                amount = Mathf.Min(amount, health - fullHealth * 0.1f);
            if ((damageInfo.damageType & DamageType.NonLethal) != 0) amount = Mathf.Min(amount, health - 1f);
            amount = Mathf.Max(0f, amount);
            health -= amount;
            var report = new DamageReport(damageInfo, this, amount);
            Stats.StatManager.OnDamageDealt(report);
            if (health > 0f) return;
            health = 0f;
            if (owner && owner.master) owner.master.OnBodyDeath();
            Stats.StatManager.OnCharacterDeath(report);
            DeathRewards rewards = GetComponent<DeathRewards>();
            if (rewards) rewards.OnKilledServer(report);
            CharacterDeathBehavior death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
        }
    }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
        public DamageType damageType;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
        }
    }

    public class DeathRewards : MonoBehaviour
    {
        public uint expReward;
        public uint goldReward;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnKilledServer(DamageReport damageReport)
        {
            CharacterMaster killer = damageReport != null ? damageReport.attackerMaster : null;
            if (!killer) return;
            killer.money += goldReward;
            if (TeamManager.instance) TeamManager.instance.GiveTeamExperience(killer.teamIndex, expReward);
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public EntityStates.SerializableEntityStateType deathState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.GenericCharacterDeath));

        public void OnDeath()
        {
            EntityStateMachine machine = deathStateMachine ? deathStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (machine) machine.SetNextState(EntityStateMachine.Create(deathState));
            else Destroy(gameObject);
        }
    }

    public class Inventory : NetworkBehaviour
    {
        int[] permanentStacks, tempStacks, rentedStacks;
        EquipmentIndex[][] equipmentSlots;
        public byte activeEquipmentSlot;

        public event Action onInventoryChanged;

        public int equipmentSlotCount => equipmentSlots != null ? equipmentSlots.Length : 0;
        public EquipmentIndex currentEquipmentIndex => GetEquipmentSetCount(activeEquipmentSlot) > 0 ? equipmentSlots[activeEquipmentSlot][0] : EquipmentIndex.None;

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            if (itemDef) GiveItem(itemDef.itemIndex, count);
        }

        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (!ItemCatalog.GetItemDef(itemIndex) || count <= 0) return;
            Stacks(ref permanentStacks)[(int)itemIndex] += count;
            Changed();
        }

        public void RemoveItem(ItemIndex itemIndex, int count = 1)
        {
            if (!ItemCatalog.GetItemDef(itemIndex) || count <= 0) return;
            int[] stacks = Stacks(ref permanentStacks);
            stacks[(int)itemIndex] = Math.Max(0, stacks[(int)itemIndex] - count);
            Changed();
        }

        public int GetItemCount(ItemIndex itemIndex)
        {
            if (!ItemCatalog.GetItemDef(itemIndex)) return 0;
            int i = (int)itemIndex;
            return Stacks(ref permanentStacks)[i] + Stacks(ref tempStacks)[i] + Stacks(ref rentedStacks)[i];
        }

        public void ResetItem(ItemIndex itemIndex) => Reset(ref permanentStacks, itemIndex);
        public void ResetItemTemp(ItemIndex itemIndex) => Reset(ref tempStacks, itemIndex);
        public void ResetItemRented(ItemIndex itemIndex) => Reset(ref rentedStacks, itemIndex);

        void Reset(ref int[] stacks, ItemIndex itemIndex)
        {
            if (!ItemCatalog.GetItemDef(itemIndex) || Stacks(ref stacks)[(int)itemIndex] == 0) return;
            stacks[(int)itemIndex] = 0;
            Changed();
        }

        // Stacks are made on first use and grow with the item catalog.
        static int[] Stacks(ref int[] stacks)
        {
            if (stacks == null) stacks = new int[ItemCatalog.itemCount];
            else if (stacks.Length < ItemCatalog.itemCount) Array.Resize(ref stacks, ItemCatalog.itemCount);
            return stacks;
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex) => SetEquipmentIndexForSlot(newEquipmentIndex, activeEquipmentSlot, 0);

        public int GetEquipmentSetCount(uint slot) => slot < equipmentSlotCount ? equipmentSlots[slot].Length : 0;

        public void SetEquipmentIndexForSlot(EquipmentIndex newEquipmentIndex, uint slot, uint set)
        {
            if (slot >= equipmentSlotCount)
            {
                if (newEquipmentIndex == EquipmentIndex.None) return;
                int old = equipmentSlotCount;
                Array.Resize(ref equipmentSlots, (int)slot + 1);
                for (int i = old; i < equipmentSlots.Length; i++) equipmentSlots[i] = new EquipmentIndex[0];
            }
            EquipmentIndex[] sets = equipmentSlots[slot];
            if (set >= sets.Length)
            {
                if (newEquipmentIndex == EquipmentIndex.None) return;
                int old = sets.Length;
                Array.Resize(ref sets, (int)set + 1);
                for (int i = old; i < sets.Length; i++) sets[i] = EquipmentIndex.None;
                equipmentSlots[slot] = sets;
            }
            if (sets[set] == newEquipmentIndex) return;
            sets[set] = newEquipmentIndex;
            Changed();
        }

        void Changed() => onInventoryChanged?.Invoke();
    }

    public class TeamComponent : NetworkBehaviour
    {
        static readonly List<TeamComponent>[] members = NewMemberLists();
        static readonly ReadOnlyCollection<TeamComponent> noMembers = new List<TeamComponent>().AsReadOnly();
        [SerializeField] TeamIndex team = TeamIndex.None;
        bool listed;

        public CharacterBody body => GetComponent<CharacterBody>();

        public TeamIndex teamIndex
        {
            get => team;
            set
            {
                if (team == value) return;
                bool wasListed = listed;
                Unlist();
                team = value;
                if (wasListed) List();
            }
        }

        static List<TeamComponent>[] NewMemberLists()
        {
            var lists = new List<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<TeamComponent>();
            return lists;
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) =>
            teamIndex >= 0 && teamIndex < TeamIndex.Count ? members[(int)teamIndex].AsReadOnly() : noMembers;

        void OnEnable() => List();
        void OnDisable() => Unlist();

        void List()
        {
            listed = true;
            if (team >= 0 && team < TeamIndex.Count) members[(int)team].Add(this);
        }

        void Unlist()
        {
            if (listed && team >= 0 && team < TeamIndex.Count) members[(int)team].Remove(this);
            listed = false;
        }
    }

    // Moves its body by velocity each fixed step; the body walks where its input bank's moveVector points, at its move speed. A walking body's feet follow the ground under them (up a step of at most 0.5, down any height); without ground below it keeps its height.
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;

        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
        public bool isGrounded
        {
            // Grounded here just means "not flying"; the game reads this from the motor's
            // grounding status.
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                return !body || !body.isFlying;
            }
        }

        void FixedUpdate()
        {
            CharacterBody body = GetComponent<CharacterBody>();
            InputBankTest bank = body ? body.inputBank : null;
            if (bank)
            {
                velocity.x = bank.moveVector.x * body.moveSpeed;
                velocity.z = bank.moveVector.z * body.moveSpeed;
            }
            if (velocity.sqrMagnitude <= 0f) return;
            Vector3 next = transform.position + velocity * Time.fixedDeltaTime;
            if (body && !body.isFlying && Physics.Raycast(new Ray(next + Vector3.down * (body.radius - .5f), Vector3.down), out RaycastHit ground, Mathf.Infinity, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                next.y = ground.point.y + body.radius;
            var motor = Motor;
            if (motor) motor.SetPosition(next);
            else transform.position = next;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class EquipmentSlot : NetworkBehaviour
    {
        public Inventory inventory
        {
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                return body ? body.inventory : null;
            }
        }

        public EquipmentIndex equipmentIndex
        {
            get
            {
                Inventory items = inventory;
                return items ? items.currentEquipmentIndex : EquipmentIndex.None;
            }
        }
    }

    public class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }

        public void SetOwner(CharacterMaster newOwnerMaster) => ownerMaster = newOwnerMaster;
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = Vector3.forward;
        public Vector3 moveVector;
    }

    // Holds one passenger body in place; a survivor pod lets its passenger out in front of it after releaseTime seconds.
    public class VehicleSeat : NetworkBehaviour
    {
        public bool isSurvivorPod;
        public float releaseTime = 3f;
        public CharacterBody currentPassengerBody { get; private set; }
        float seatedTime;

        public void AssignPassenger(GameObject bodyObject)
        {
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            if (!body || currentPassengerBody) return;
            currentPassengerBody = body;
            body.currentVehicle = this;
            seatedTime = 0f;
        }

        public void EjectPassenger()
        {
            CharacterBody body = currentPassengerBody;
            currentPassengerBody = null;
            if (!body) return;
            body.currentVehicle = null;
            body.transform.position = transform.position + transform.forward * 2f + (body.transform.position - body.footPosition);
        }

        void FixedUpdate()
        {
            if (!currentPassengerBody) return;
            currentPassengerBody.transform.position = transform.position + (currentPassengerBody.transform.position - currentPassengerBody.footPosition);
            seatedTime += Time.fixedDeltaTime;
            if (isSurvivorPod && seatedTime >= releaseTime) EjectPassenger();
        }
    }

    public interface IInteractable
    {
        void OnInteractionBegin(Interactor activator);
    }

    public class Interactor : MonoBehaviour
    {
        public float maxInteractionDistance = 3f;

        // The nearest enabled interactable within reach, or null.
        public GameObject FindBestInteractableObject()
        {
            GameObject best = null;
            float bestDistance = maxInteractionDistance * maxInteractionDistance;
            foreach (MonoBehaviour behaviour in FindObjectsOfType<MonoBehaviour>())
            {
                float distance = (behaviour.transform.position - transform.position).sqrMagnitude;
                if (behaviour is IInteractable && behaviour.enabled && distance <= bestDistance) (best, bestDistance) = (behaviour.gameObject, distance);
            }
            return best;
        }

        public void AttemptInteraction(GameObject interactableObject)
        {
            if (!interactableObject) return;
            foreach (MonoBehaviour behaviour in interactableObject.GetComponents<MonoBehaviour>())
            {
                if (behaviour is IInteractable interactable && behaviour.enabled)
                {
                    interactable.OnInteractionBegin(this);
                    return;
                }
            }
        }
    }

    public class CharacterModel : MonoBehaviour { }
    public class RigidbodyMotor : MonoBehaviour { }
    public class CameraRigControllerSpectateControls : MonoBehaviour { }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : UnityEngine.MonoBehaviour { }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// bypassInterpolation is ignored here; in KinematicCharacterController it also resets the
        /// position that interpolation starts from.
        /// </summary>
        public void SetPosition(UnityEngine.Vector3 position, bool bypassInterpolation = true)
        {
            transform.position = position;
        }
    }
}
