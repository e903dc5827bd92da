// Stand-in for the game's run and stage: the run with its difficulty and drop tables, run reports, stages, teams, global events and the stage objects src patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, RunReport> onClientGameOverGlobal;
        public static int ambientLevelCap = 99;
        private static ulong runsStarted;

        private NetworkRuleBook networkRuleBookComponent;
        private int selectedDifficultyInternal = (int)DifficultyIndex.Normal;
        public readonly List<GameObject> uiInstances = new List<GameObject>();
        public string startingScene;
        public float difficultyCoefficient = 1f;
        public float compensatedDifficultyCoefficient = 1f;
        public float ambientLevel = 1f;
        public float fixedTime;
        public int stageClearCount;
        public int serverBodiesSpawned;
        public ulong seed;
        public Guid runGuid;
        public Xoroshiro128Plus runRNG;
        public ItemMask availableItems = new ItemMask();
        public ItemMask expansionLockedItems = new ItemMask();
        public EquipmentMask availableEquipment = new EquipmentMask();
        public EquipmentMask expansionLockedEquipment = new EquipmentMask();
        public readonly List<PickupIndex> availableTier1DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableTier3DropList = new List<PickupIndex>();
        public readonly List<PickupIndex> availableEquipmentDropList = new List<PickupIndex>();
        private bool gameOver, hostsStages;

        public RuleBook ruleBook => networkRuleBookComponent ? networkRuleBookComponent.ruleBook : null;
        public DifficultyIndex selectedDifficulty => (DifficultyIndex)selectedDifficultyInternal;

        public int participatingPlayerCount
        {
            get
            {
                int count = 0;
                foreach (var user in NetworkUser.readOnlyInstancesList)
                    if (user && user.isParticipating) count++;
                return count;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            networkRuleBookComponent = GetComponent<NetworkRuleBook>();
            DontDestroyOnLoad(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
            instance = this;
            if (networkRuleBookComponent) networkRuleBookComponent.onRuleBookUpdated += OnRuleBookUpdated;
            SceneExitController.onBeginExit += OnBeginExit;
            Stage.onStageStartGlobal += OnStageStartGlobal;
        }

        private void OnDisable()
        {
            if (networkRuleBookComponent) networkRuleBookComponent.onRuleBookUpdated -= OnRuleBookUpdated;
            SceneExitController.onBeginExit -= OnBeginExit;
            Stage.onStageStartGlobal -= OnStageStartGlobal;
            if (instance == this) instance = null;
        }

        private void Start()
        {
            seed = new Xoroshiro128Plus(++runsStarted).nextUlong;
            runRNG = new Xoroshiro128Plus(seed);
            var guid = new byte[16];
            BitConverter.GetBytes(seed).CopyTo(guid, 0);
            BitConverter.GetBytes(runRNG.nextUlong).CopyTo(guid, 8);
            runGuid = new Guid(guid);
            if (networkRuleBookComponent) OnRuleBookUpdated(networkRuleBookComponent);
            onRunStartGlobal?.Invoke(this);
            if (!NetworkServer.active) return;
            foreach (var user in NetworkUser.readOnlyInstancesList)
                if (user && user.isParticipating) SetupUserCharacterMaster(user);
            hostsStages = true;
            SceneManager.LoadScene(startingScene);
        }

        // The host gives each player a master of its own for the run, with the body the player chose.
        private void SetupUserCharacterMaster(NetworkUser user)
        {
            var masterObject = Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMaster"));
            DontDestroyOnLoad(masterObject);
            var master = masterObject.GetComponent<CharacterMaster>();
            var bodyPrefab = BodyCatalog.GetBodyPrefab(user.bodyIndexPreference);
            if (bodyPrefab) master.bodyPrefab = bodyPrefab;
            NetworkServer.Spawn(masterObject);
            masterObject.GetComponent<PlayerCharacterMasterController>().LinkToNetworkUserServer(user);
            user.CopyLoadoutToMaster();
        }

        private void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            RecalculateDifficultyCoefficentInternal();
            if (NetworkServer.active && !gameOver && PlayersDead()) BeginGameOver(GameContent.standardLoss);
        }

        // The team has lost once every participating player's master is dead.
        private bool PlayersDead()
        {
            int dead = 0;
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                if (!user || !user.isParticipating) continue;
                if (!user.master || !user.master.IsDeadAndOutOfLivesServer()) return false;
                dead++;
            }
            return dead > 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            // A run the host ended, with or without game over, takes the session back to the lobby.
            if (hostsStages && NetworkServer.active) SceneManager.LoadScene("lobby");
            ItemMask.Return(availableItems);
            ItemMask.Return(expansionLockedItems);
            EquipmentMask.Return(availableEquipment);
            EquipmentMask.Return(expansionLockedEquipment);
        }

        private void OnRuleBookUpdated(NetworkRuleBook networkRuleBook)
        {
            var book = networkRuleBook.ruleBook;
            var difficulty = book.FindDifficulty();
            if (difficulty != DifficultyIndex.Invalid) selectedDifficultyInternal = (int)difficulty;
            book.GenerateItemMask(availableItems);
            book.GenerateEquipmentMask(availableEquipment);
            BuildUnlockAvailability();
            BuildDropTable();
        }

        private void OnBeginExit(SceneExitController exitController) => stageClearCount++;

        private void OnStageStartGlobal(Stage stage) => RecalculateDifficultyCoefficentInternal();

        // Whatever the rule book left out of the catalog counts as locked for this run.
        private void BuildUnlockAvailability()
        {
            expansionLockedItems.Clear();
            foreach (var item in ItemCatalog.allItemDefs)
                if (item && !availableItems.Contains(item.itemIndex)) expansionLockedItems.Add(item.itemIndex);
            expansionLockedEquipment.Clear();
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
                if (!availableEquipment.Contains((EquipmentIndex)i)) expansionLockedEquipment.Add((EquipmentIndex)i);
        }

        public void BuildDropTable()
        {
            availableTier1DropList.Clear();
            availableTier2DropList.Clear();
            availableTier3DropList.Clear();
            availableEquipmentDropList.Clear();
            foreach (var item in ItemCatalog.allItemDefs)
            {
                if (!item || !availableItems.Contains(item.itemIndex)) continue;
                var list = item.tier == ItemTier.Tier1 ? availableTier1DropList : item.tier == ItemTier.Tier2 ? availableTier2DropList : item.tier == ItemTier.Tier3 ? availableTier3DropList : null;
                list?.Add(PickupCatalog.FindPickupIndex(item.itemIndex));
            }
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
                if (availableEquipment.Contains((EquipmentIndex)i)) availableEquipmentDropList.Add(PickupCatalog.FindPickupIndex((EquipmentIndex)i));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RecalculateDifficultyCoefficentInternal()
        {
            int players = participatingPlayerCount;
            var difficulty = DifficultyCatalog.GetDifficultyDef(selectedDifficulty);
            float scaling = difficulty != null ? difficulty.scalingValue : 1f;
            // Minutes here come from fixedTime, which keeps running through every stage. The game
            // counts them on its run stopwatch instead, and that stopwatch can stand still, for
            // example in the Bazaar.
            float minutes = Mathf.Floor(fixedTime / 60f);
            float perMinute = 0.0506f * scaling * Mathf.Pow(players, 0.2f);
            float stages = Mathf.Pow(1.15f, stageClearCount);
            difficultyCoefficient = (0.7f + 0.3f * players + perMinute * minutes) * stages;
            compensatedDifficultyCoefficient = difficultyCoefficient;
            // The monsters' level grows with the difficulty, up to the ambient level cap.
            ambientLevel = Mathf.Min(1f + Mathf.Max(0f, difficultyCoefficient - 1f) / 0.33f, ambientLevelCap);
            if (NetworkServer.active && TeamManager.instance) TeamManager.instance.SetTeamLevel(TeamIndex.Monster, (uint)ambientLevel);
        }

        public void OnServerCharacterBodySpawned(CharacterBody characterBody)
        {
            if (characterBody) serverBodiesSpawned++;
        }

        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (gameOver) return;
            gameOver = true;
            onClientGameOverGlobal?.Invoke(this, RunReport.Generate(this, gameEndingDef));
            ShowGameEndReport();
        }

        // The game over screen: its continue button ends the run on the host and takes the session back to the lobby.
        private void ShowGameEndReport()
        {
            var panel = new GameObject("GameEndReportPanel", typeof(RectTransform));
            panel.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            panel.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            var button = UI.HUD.Child(panel, "ContinueButton").AddComponent<UI.HGButton>();
            button.onClick.AddListener(() =>
            {
                if (!NetworkServer.active) return;
                NetworkServer.Destroy(gameObject);
                SceneManager.LoadScene("lobby");
            });
        }
    }

    public class GameEndingDef : ScriptableObject
    {
        public bool isWin;
    }

    public class RunReport
    {
        public class PlayerInfo
        {
            public LocalUser localUser;
            public NetworkUser networkUser;
            public string name;
            public BodyIndex bodyIndex = BodyIndex.None;
        }

        public Guid runGuid;
        public readonly RuleBook ruleBook = new RuleBook();
        public float runStopwatchValue;
        public GameEndingDef gameEnding;
        public PlayerInfo[] playerInfos = new PlayerInfo[0];

        public PlayerInfo FindPlayerInfo(LocalUser localUser) => localUser == null ? null : Array.Find(playerInfos, info => info.localUser == localUser);

        public static RunReport Generate(Run run, GameEndingDef gameEnding)
        {
            var report = new RunReport { runGuid = run.runGuid, runStopwatchValue = run.fixedTime, gameEnding = gameEnding };
            if (run.ruleBook != null) report.ruleBook.Copy(run.ruleBook);
            var players = new List<PlayerInfo>();
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                if (!user || !user.isParticipating) continue;
                var body = user.master ? user.master.GetBody() : null;
                players.Add(new PlayerInfo { localUser = user.localUser, networkUser = user, name = user.userName, bodyIndex = body ? body.bodyIndex : user.bodyIndexPreference });
            }
            report.playerInfos = players.ToArray();
            return report;
        }
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        // The host brings every player's body in.
        private void Start()
        {
            onStageStartGlobal?.Invoke(this);
            if (!NetworkServer.active) return;
            int slot = 0;
            foreach (var user in NetworkUser.readOnlyInstancesList)
                if (user && user.master) RespawnCharacter(user.master, slot++);
        }

        // Players arrive side by side, each body riding a survivor pod until the pod lets it out.
        private void RespawnCharacter(CharacterMaster master, int slot)
        {
            var position = transform.position + transform.rotation * new Vector3(4f * slot, 0f, 0f);
            var body = master.SpawnBody(position, transform.rotation);
            if (!body || !GameContent.survivorPodPrefab) return;
            var pod = Instantiate(GameContent.survivorPodPrefab);
            pod.transform.position = position;
            pod.transform.rotation = transform.rotation;
            NetworkServer.Spawn(pod);
            pod.GetComponent<VehicleSeat>().AssignPassenger(body.gameObject);
        }
    }

    // One camera rig per local user for the run, viewing that user's body.
    public class RunCameraManager : MonoBehaviour
    {
        private readonly Dictionary<LocalUser, CameraRigController> rigs = new Dictionary<LocalUser, CameraRigController>();

        private void Update()
        {
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (!user.currentNetworkUser) continue;
                if (!rigs.TryGetValue(user, out var rig) || !rig)
                {
                    rig = Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/Main Camera")).GetComponent<CameraRigController>();
                    rig.createHud = true;
                    rig.viewer = user.currentNetworkUser;
                    rigs[user] = rig;
                }
                user.currentNetworkUser.cameraRigController = rig;
                var body = user.cachedBody;
                rig.nextTarget = body ? body.gameObject : null;
            }
        }

        private void OnDestroy()
        {
            foreach (var rig in rigs.Values)
                if (rig) Destroy(rig.gameObject);
        }
    }

    public class SceneExitController : MonoBehaviour
    {
        public static event Action<SceneExitController> onBeginExit;
        public bool isExiting { get; private set; }

        public void Begin()
        {
            if (isExiting) return;
            isExiting = true;
            onBeginExit?.Invoke(this);
            // This stub loads the next scene at once, named from the clear count. The game's exit
            // controller first runs through its own exit states, then moves on to the next stage
            // the run has chosen.
            if (NetworkServer.active && Run.instance) SceneManager.LoadScene("stage" + (Run.instance.stageClearCount + 1));
        }
    }

    public class TeamManager : NetworkBehaviour
    {
        public static TeamManager instance { get; private set; }
        private readonly uint[] teamLevels = { 1, 1, 1, 1, 1 };

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        // No team levels past the natural cap; the team's bodies take a changed level.
        public const uint naturalLevelCap = 99;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTeamLevel(TeamIndex teamIndex, uint newLevel)
        {
            if (teamIndex < 0 || (int)teamIndex >= teamLevels.Length) return;
            uint level = Math.Min(newLevel, naturalLevelCap);
            if (teamLevels[(int)teamIndex] == level) return;
            teamLevels[(int)teamIndex] = level;
            foreach (var member in TeamComponent.GetTeamMembers(teamIndex))
                if (member.body) member.body.OnTeamLevelChanged();
        }

        public uint GetTeamLevel(TeamIndex teamIndex) => teamIndex < 0 || (int)teamIndex >= teamLevels.Length ? 1u : teamLevels[(int)teamIndex];

        private readonly ulong[] teamExperience = new ulong[5];

        /// <summary>
        /// Experience only adds up in this stub and never changes the team's level. In the game, a
        /// team's level follows from its experience.
        /// </summary>
        public void GiveTeamExperience(TeamIndex teamIndex, ulong experience)
        {
            if (teamIndex >= 0 && (int)teamIndex < teamExperience.Length) teamExperience[(int)teamIndex] += experience;
        }

        public ulong GetTeamExperience(TeamIndex teamIndex) => teamIndex < 0 || (int)teamIndex >= teamExperience.Length ? 0ul : teamExperience[(int)teamIndex];
    }

    public class RunArtifactManager : NetworkBehaviour
    {
        public static RunArtifactManager instance { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public float safeFallSpeed;
        public float fallDamagePerSpeed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        // Landing faster than the safe speed costs a share of full health per unit of speed above it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCharacterHitGroundServer(CharacterBody characterBody, Vector3 impactVelocity)
        {
            float speed = Mathf.Abs(impactVelocity.y);
            var health = characterBody ? characterBody.healthComponent : null;
            if (!health || speed <= safeFallSpeed) return;
            float damage = Mathf.Min(1f, (speed - safeFallSpeed) * fallDamagePerSpeed) * health.fullHealth;
            health.TakeDamage(new DamageInfo { damage = damage, damageType = DamageType.FallDamage | DamageType.NonLethal });
        }
    }

    // A player starts the teleporter event: the boss director brings in the boss, and the holdout zone starts charging.
    public class TeleporterInteraction : NetworkBehaviour, IInteractable
    {
        public readonly List<GameObject> bossMasterObjects = new List<GameObject>();
        public CombatDirector bossDirector;
        public HoldoutZoneController holdoutZoneController;

        void Awake()
        {
            if (bossDirector) bossDirector.onSpawnedServer += OnBossDirectorSpawnedMonsterServer;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            if (!NetworkServer.active || holdoutZoneController.enabled) return;
            holdoutZoneController.enabled = true;
            if (bossDirector) bossDirector.Spawn(transform.position + transform.forward * 8f);
        }

        // The boss group takes the spawned monster in: its body counts as a boss.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBossDirectorSpawnedMonsterServer(GameObject masterObject)
        {
            if (!masterObject) return;
            bossMasterObjects.Add(masterObject);
            var body = masterObject.GetComponent<CharacterMaster>().GetBody();
            if (body) body.isBoss = true;
        }
    }

    public class ShrineDeathBehavior : MonoBehaviour
    {
        public float baseMonsterCredit = 40f;
        public float monsterCredit;

        // The shrine's director gets credit for the run's difficulty and for every player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeCombatDirector()
        {
            var run = Run.instance;
            if (!run) return;
            monsterCredit = baseMonsterCredit * run.difficultyCoefficient * run.participatingPlayerCount;
            var director = GetComponent<CombatDirector>();
            if (director) director.enabled = true;
        }
    }

    public class ArtifactCompoundDef : ScriptableObject
    {
        public int value;
    }

    public class PortalDialerButtonController : NetworkBehaviour
    {
        public ArtifactCompoundDef[] digitDefs = new ArtifactCompoundDef[0];
    }

    public class PortalDialerController : NetworkBehaviour
    {
        [Serializable]
        public struct DialedAction
        {
            public Sha256HashAsset hashAsset;
            public UnityEvent action;
        }

        public PortalDialerButtonController[] buttons = new PortalDialerButtonController[0];
        public DialedAction[] actions = new DialedAction[0];
        public ArtifactDef openedArtifact { get; private set; }

        public void OpenArtifactPortalServer(ArtifactDef artifactDef) => openedArtifact = artifactDef;
    }

    public class MusicTrackDef : ScriptableObject
    {
        uint playingId;
        public bool playing => AkSoundEngine.IsPlaying(playingId);

        public void Play() => playingId = AkSoundEngine.PostEvent("Play_" + name, null);
        public void Stop() => AkSoundEngine.StopPlayingID(playingId, 0);
    }

    public class MusicController : MonoBehaviour
    {
        public static MusicController Instance { get; private set; }
        private MusicTrackDef _currentTrack;

        public MusicTrackDef currentTrack
        {
            get => _currentTrack;
            set
            {
                if (_currentTrack == value) return;
                if (_currentTrack) _currentTrack.Stop();
                _currentTrack = value;
                if (_currentTrack) _currentTrack.Play();
            }
        }

        private void OnEnable() => Instance = this;

        private void OnDisable()
        {
            if (Instance == this) Instance = null;
        }
    }
}
