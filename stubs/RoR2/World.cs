// Stand-in for the game's world objects: pickups on the ground, command-cube pickers, projectiles, combat directors and holdout zones.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // A player body that comes within reach of the pickup takes it.
    public class GenericPickupController : NetworkBehaviour
    {
        public const float grantRadius = 1.5f;
        public UniquePickup pickup;
        bool consumed;

        public static GenericPickupController CreatePickup(UniquePickup pickup, Vector3 position)
        {
            var pickupObject = new GameObject("GenericPickup", typeof(NetworkIdentity));
            pickupObject.transform.position = position;
            var controller = pickupObject.AddComponent<GenericPickupController>();
            controller.pickup = pickup;
            NetworkServer.Spawn(pickupObject);
            return controller;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            if (NetworkServer.active && PickupCatalog.GetPickupDef(pickup.pickupIndex) == null) NetworkServer.Destroy(gameObject);
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || consumed) return;
            foreach (CharacterBody body in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
            {
                if (!body || !body.isPlayerControlled || (body.corePosition - transform.position).sqrMagnitude > grantRadius * grantRadius) continue;
                AttemptGrant(body);
                if (consumed) return;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptGrant(CharacterBody body)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            Inventory inventory = body ? body.inventory : null;
            HealthComponent health = body ? body.healthComponent : null;
            if (consumed || def == null || !inventory || !health || !health.alive) return;
            // Here equipment is granted by walking within reach, just as items are, and it
            // overwrites any held equipment without dropping it. In the game, equipment pickups
            // are taken by interacting with them, and the equipment already held drops in its
            // place.
            if (def.itemIndex != ItemIndex.None) inventory.GiveItem(def.itemIndex, 1);
            else if (def.equipmentIndex != EquipmentIndex.None) inventory.SetEquipmentIndex(def.equipmentIndex);
            else return;
            consumed = true;
            NetworkServer.Destroy(gameObject);
        }
    }

    public class PickupPickerController : NetworkBehaviour, IInteractable
    {
        public struct Option
        {
            public bool available;
            public UniquePickup pickup;
        }

        public Option[] options = Array.Empty<Option>();
        public bool available = true;
        public NetworkUIPromptController networkUIPromptController;
        public GameObject panelInstance { get; private set; }

        void Awake()
        {
            networkUIPromptController = GetComponent<NetworkUIPromptController>();
        }

        // The host drops a command cube (an item drop under the Artifact of Command) at the position, offering these pickups.
        public static PickupPickerController CreateCommandCube(Vector3 position, params PickupIndex[] pickups)
        {
            var cube = Instantiate(GameContent.commandCubePrefab);
            cube.transform.position = position;
            var picker = cube.GetComponent<PickupPickerController>();
            picker.options = Array.ConvertAll(pickups, p => new Option { available = true, pickup = new UniquePickup(p) });
            NetworkServer.Spawn(cube);
            return picker;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnEnable()
        {
            if (!networkUIPromptController) return;
            networkUIPromptController.onDisplayBegin += OnDisplayBegin;
            networkUIPromptController.onDisplayEnd += OnDisplayEnd;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnDisable()
        {
            if (!networkUIPromptController) return;
            networkUIPromptController.onDisplayBegin -= OnDisplayBegin;
            networkUIPromptController.onDisplayEnd -= OnDisplayEnd;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            if (available && networkUIPromptController) networkUIPromptController.SetParticipantMasterFromInteractor(activator);
        }

        // Opens the choice panel for the local user whose master is choosing.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnDisplayBegin(NetworkUIPromptController networkUIPromptController, LocalUser localUser, CameraRigController cameraRigController)
        {
            if (panelInstance) Destroy(panelInstance);
            panelInstance = new GameObject("PickupPickerPanel");
            panelInstance.transform.SetParent(transform, false);
        }

        void OnDisplayEnd(NetworkUIPromptController networkUIPromptController, LocalUser localUser, CameraRigController cameraRigController)
        {
            if (panelInstance) Destroy(panelInstance);
            panelInstance = null;
        }

        public void SubmitChoice(int choiceIndex)
        {
            if (NetworkServer.active) HandlePickupSelected(choiceIndex);
        }

        // The chosen option drops as a pickup where the picker stands; the picker is then spent.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void HandlePickupSelected(int choiceIndex)
        {
            if (!available || (uint)choiceIndex >= (uint)options.Length || !options[choiceIndex].available) return;
            available = false;
            GenericPickupController.CreatePickup(options[choiceIndex].pickup, transform.position);
            if (networkUIPromptController) networkUIPromptController.ClearParticipant();
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : NetworkBehaviour
    {
        public GameObject owner;
        public TeamIndex teamIndex = TeamIndex.Neutral;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            TeamComponent team = owner ? owner.GetComponent<TeamComponent>() : null;
            if (team) teamIndex = team.teamIndex;
        }
    }
}

namespace RoR2
{
    // Earns monster credit over time, scaled by the run's difficulty and creditMultiplier.
    public class CombatDirector : MonoBehaviour
    {
        static readonly List<CombatDirector> instancesList = new List<CombatDirector>();
        public static ReadOnlyCollection<CombatDirector> readOnlyInstancesList { get; } = instancesList.AsReadOnly();

        public float creditMultiplier = 1f;
        public float minSeriesSpawnInterval = 0.1f;
        public float maxSeriesSpawnInterval = 1f;
        public float minRerollSpawnInterval = 2.33f;
        public float maxRerollSpawnInterval = 4.33f;
        // Spawns turn elite-only from this many participating players on; 0 never.
        public int eliteOnlyPlayerCount;
        public float monsterCredit;
        // What the director brings in (its spawn card's master); each spawn is reported to onSpawnedServer.
        public GameObject spawnMasterPrefab;
        public event Action<GameObject> onSpawnedServer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Awake()
        {
            monsterCredit = 0f;
            instancesList.Add(this);
        }

        void OnDestroy() => instancesList.Remove(this);

        void FixedUpdate()
        {
            if (NetworkServer.active && Run.instance) monsterCredit += creditMultiplier * Run.instance.difficultyCoefficient * Time.fixedDeltaTime;
        }

        // The server spawns one monster of the director's kind with its feet at the position.
        public CharacterMaster Spawn(Vector3 position)
        {
            if (!NetworkServer.active || !spawnMasterPrefab) return null;
            var masterObject = Instantiate(spawnMasterPrefab);
            NetworkServer.Spawn(masterObject);
            var master = masterObject.GetComponent<CharacterMaster>();
            master.SpawnBody(position, Quaternion.identity);
            onSpawnedServer?.Invoke(masterObject);
            return master;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AreMonstersExclusivelyElite()
        {
            int players = Run.instance.participatingPlayerCount;
            return eliteOnlyPlayerCount > 0 && players >= eliteOnlyPlayerCount;
        }
    }

    // Charges from 0 to 1 over baseChargeDuration while enabled; calcChargeRate may change the rate.
    public class HoldoutZoneController : MonoBehaviour
    {
        public delegate void CalcChargeRateDelegate(ref float rate);

        static readonly List<HoldoutZoneController> instancesList = new List<HoldoutZoneController>();
        public static ReadOnlyCollection<HoldoutZoneController> readOnlyInstancesList { get; } = instancesList.AsReadOnly();

        public float baseChargeDuration = 90f;
        public float charge;

        public event CalcChargeRateDelegate calcChargeRate;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnEnable() => instancesList.Add(this);

        void OnDisable() => instancesList.Remove(this);

        void FixedUpdate()
        {
            if (!NetworkServer.active || charge >= 1f || baseChargeDuration <= 0f) return;
            // The zone charges at the full base rate no matter who stands in it. The game's
            // holdout zone scales its rate by how many players of its team are inside its radius
            // and does not charge while none are.
            float rate = 1f / baseChargeDuration;
            calcChargeRate?.Invoke(ref rate);
            charge = Mathf.Min(1f, charge + rate * Time.fixedDeltaTime);
        }
    }
}
