/*
 * Replaces the character select screen with a walkable hub for as long as a pre-game lobby exists
 * and no mission is running. Awake binds the settings, registers the mod options, installs the
 * Harmony patches and adds the helper components. Each Update then builds the hub for the current
 * PreGameController, or tears it down when that controller changes or goes away. On the server it
 * keeps one temporary master per network user and respawns that master's body when loadout or body
 * preference changes; it also destroys leftover player masters and bodies. The saved UI states,
 * camera flags, vote flags and pause ability live on the plugin instance and are restored by
 * Teardown, while the attribute prefixes at the end use Active to block readiness, achievements
 * and body input during practice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using R2API.Utils;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RiskHub;

[BepInPlugin("com.ellador.riskhub", "Risk Hub", "1.0.1")]
[BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.IkalaGaming.QuickRestart", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.bepis.r2api.difficulty", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points at this instance; the static
    /// patches reach all hub state through it.
    /// </summary>
    public static Plugin Instance;
    /// <summary>
    /// The hub is built at this point, high above the level. Avatars spawn at Origin +
    /// HubLayout.SpawnPoint, and Update moves a body back there when it leaves the room.
    /// </summary>
    public static readonly Vector3 Origin = new(0f, 1000f, 0f);
    /// <summary>
    /// Used with reflection to reach private members such as CameraRigController.target and
    /// NetworkUser.PullLoadoutFromUserProfile.
    /// </summary>
    public const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public ConfigEntry<bool> Enabled, PodFirstPerson, PodLook, QueueTabCursor, QueueAutoPickup, SkipIntro;
    public ConfigEntry<string> AutoQueuePreset;
    Harmony harmony;
    PreGameController lobby;
    public HubWorld room;
    public HubPanels panels;
    CameraRigController camera;
    /// <summary>
    /// scanAt limits the avatar scan and lobby hiding to one pass every 0.35 s of real time;
    /// lobbyDiscoveryAt is the earliest time HideLobby searches the scene again.
    /// </summary>
    float scanAt, lobbyDiscoveryAt;
    /// <summary>
    /// Counts HideLobby searches since the last reset; it picks the interval between searches.
    /// </summary>
    int lobbyDiscoveries;
    /// <summary>
    /// Pause ability from before the hub forced it on, written back in Teardown.
    /// </summary>
    bool previousPauseAbility;
    VoteController hubVotes;
    /// <summary>
    /// Vote flags saved before the hub forced both to true, written back in Teardown.
    /// </summary>
    bool previousRevoke, previousChange;
    /// <summary>
    /// Server only: the avatar created for each network user. Entries whose user has been destroyed
    /// are purged on every scan.
    /// </summary>
    readonly Dictionary<NetworkUser, HubAvatar> avatars = new();
    /// <summary>
    /// Original activeSelf of each lobby object the hub hid, recorded the first time so a restore
    /// uses the real prior state.
    /// </summary>
    readonly Dictionary<GameObject, bool> oldUi = new();
    readonly Dictionary<Camera, bool> oldCameras = new();
    /// <summary>
    /// Frame on which the pause toggle was last handled. An Escape press that reaches both
    /// HandleEscape and the TogglePauseScreen prefix then acts only once.
    /// </summary>
    int escapeFrame = -1;
    public string Message = string.Empty;
    /// <summary>
    /// Time at which a user's leftover master was first seen; it starts the 1.5 s grace period in
    /// ServerAvatars.
    /// </summary>
    readonly Dictionary<NetworkUser, float> staleSince = new();
    /// <summary>
    /// initialized marks the one-time profile setup for the current lobby. departing is set once
    /// launch begins and stops avatar creation and respawns.
    /// </summary>
    bool initialized, departing;
    object queueDocument;

    /// <summary>
    /// True only with a live instance, a built room and a PreGameController, and while no mission
    /// is active. Nearly every patch and per-frame step checks this.
    /// </summary>
    public static bool Active => Instance && Instance.room && PreGameController.instance && !HubServices.MissionActive;
    /// <summary>
    /// The hub only serves the first local user; this is null before any local user exists.
    /// </summary>
    public LocalUser User => LocalUserManager.readOnlyLocalUsersList.Count > 0 ? LocalUserManager.readOnlyLocalUsersList[0] : null;
    public CharacterBody Body => User?.cachedBody;
    public CameraRigController Camera => camera;
    public bool Departing => departing;

    /// <summary>
    /// Patches and components are registered before any hub exists, so everything is in place for
    /// the first lobby that Update detects.
    /// </summary>
    void Awake()
    {
        Instance = this;
        Enabled = Config.Bind("Hub", "Enabled", true, "Begehbare Kommandozentrale statt Charakterauswahl.");
        PodFirstPerson = Config.Bind("Hub", "FirstPersonPods", true, "Ankunft in der nativen Landekapsel aus First Person.");
        PodLook = Config.Bind("Hub", "LookAroundInPods", true, "Freies Umschauen in der nativen Landekapsel.");
        AutoQueuePreset = Config.Bind("Queue", "AutoLoadPreset", string.Empty, "(veraltet, wird nicht mehr genutzt)");
        QueueAutoPickup = Config.Bind("Queue", "AutoPickup", true, "Command-Essenzen in der Nähe automatisch aufsammeln, wenn die Queue für diese Seltenheit ein Item hat.");
        QueueTabCursor = Config.Bind("Queue", "TabCursor", true, "Mauszeiger im TAB-Menü einblenden, um Queue-Loadouts im Run zu wechseln.");
        SkipIntro = Config.Bind("Hub", "SkipIntro", true, "Logo und Intro überspringen: direkt ins Hauptmenü, sobald das Spiel geladen ist.");
        RegisterOptions();
        harmony = new Harmony("com.ellador.riskhub");
        // These helpers take the Harmony instance and apply their own patches; HubQueue also
        // receives the plugin object.
        HubSkipIntro.Register(harmony);
        HubNightmare.Register(harmony);
        HubPartyScale.Register(harmony);
        HubQueue.Register(harmony, gameObject);
        HubVotes.Register(gameObject);
        // Applies the attribute-marked prefixes declared at the end of this class.
        harmony.PatchAll(typeof(Plugin));
        harmony.PatchAll(typeof(HubMainMenuPatch));
        harmony.PatchAll(typeof(HubHostOnlyVotes));
        harmony.PatchAll(typeof(HubMenuLobbyRedirect));
        harmony.PatchAll(typeof(HubLateLobbyUI));
        HubVoteWriteDedup.Install(harmony);
        gameObject.AddComponent<HubMenuReturn>();
        gameObject.AddComponent<HubKickedGuest>();
        harmony.PatchAll(typeof(HubKickPatch));
        harmony.PatchAll(typeof(HubKickSignal));
        harmony.PatchAll(typeof(HubPauseMenuPatch));
        gameObject.AddComponent<HubNativeInteraction>();
        harmony.PatchAll(typeof(HubPauseControl));
        harmony.PatchAll(typeof(HubScoreboard));
        harmony.PatchAll(typeof(HubInvitePause));
        gameObject.AddComponent<HubSoloPause>();
        gameObject.AddComponent<HubAudio>();
        gameObject.AddComponent<HubTestItems>();
        gameObject.AddComponent<HubHallOfFame>();
        gameObject.AddComponent<HubHudVisibility>();
        harmony.PatchAll(typeof(HubHideBuildId));
        harmony.PatchAll(typeof(HubLocalUnlocks));
        harmony.PatchAll(typeof(HubPracticePickups));
        HubMainMenuPatch.ConfigureQuickRestart();
        harmony.PatchAll(typeof(HubCapsules));
        harmony.PatchAll(typeof(HubServices));
        harmony.PatchAll(typeof(HubTrainingRewards));
        harmony.PatchAll(typeof(HubPracticeProfile));
        // Achievement callback patches are applied only once game loading completes; this
        // subscription is removed in OnDestroy.
        RoR2Application.onLoad += ProtectPracticeAchievements;
        harmony.Patch(AccessTools.Method(typeof(CharacterMaster), "OnBodyStart"),
            transpiler: new HarmonyMethod(typeof(HubServices), nameof(HubServices.MasterDifficulty)));
        // Optional patch: it is applied only when a type with this name is loaded; otherwise it is
        // skipped.
        var stats = AccessTools.TypeByName("LookingGlass.StatsDisplay.StatsDisplayClass");
        if (stats != null)
            harmony.Patch(AccessTools.Method(stats, "CalculateStuff"),
                prefix: new HarmonyMethod(typeof(HubServices), nameof(HubServices.StatsHudReady)));
        gameObject.AddComponent<HubCapsules>();
        gameObject.AddComponent<HubLaunchPlatform>();
        // SpawnBody is transpiled so its call to Run.OnServerCharacterBodySpawned goes through
        // Spawned instead.
        harmony.Patch(AccessTools.Method(typeof(CharacterMaster), nameof(CharacterMaster.SpawnBody), new[] { typeof(CharacterMaster.SpawnBodyArgs) }),
            transpiler: new HarmonyMethod(typeof(Plugin), nameof(SpawnPatch)));
        // Loadout and body-preference changes both end in Changed. All three subscriptions are
        // removed in OnDestroy.
        NetworkUser.onLoadoutChangedGlobal += Changed;
        NetworkUser.onNetworkUserBodyPreferenceChanged += Preference;
        Run.onRunStartGlobal += RunStarted;
        Logger.LogInfo("Risk Hub 0.5.32 private alpha loaded");
    }

    public void LoggerForHall(string text) => Logger.LogWarning(text);

    /// <summary>
    /// Runs from RoR2Application.onLoad, after the game has loaded.
    /// </summary>
    void ProtectPracticeAchievements()
    {
        harmony.PatchAll(typeof(HubPracticeAchievementCallbacks));
    }

    /// <summary>
    /// Loads the embedded icon, registers the checkbox options with Risk Of Options and supplies
    /// German and English text for each option through OptLoc.
    /// </summary>
    void RegisterOptions()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using (var file = assembly.GetManifestResourceStream("RiskHub.Icon.png"))
        {
            // If the icon resource is missing, the mod is registered without an icon.
            if (file != null)
            {
                // Stream.Read can return fewer bytes than requested, so the loop reads until the
                // buffer is full. It stops on a zero return so a short stream cannot loop forever.
                var data = new byte[(int)file.Length];
                for (int read = 0; read < data.Length;)
                {
                    int n = file.Read(data, read, data.Length - read);
                    if (n == 0) break;
                    read += n;
                }
                // The 2x2 size is only a starting size; LoadImage resizes the texture to the PNG's
                // dimensions.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.LoadImage(data);
                ModSettingsManager.SetModIcon(Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f)), "com.ellador.riskhub", "Risk Hub");
            }
        }
        OptLoc.Token("RISKHUB_ROO_MOD_DESC", "Begehbare Kommandozentrale mit Missionskontrolle, Ausrüstung, Crew, Command Queue und Trainingsziel.", "Walkable command center with mission control, loadout, crew, Command Queue and training target.");
        ModSettingsManager.SetModDescriptionToken("RISKHUB_ROO_MOD_DESC", "com.ellador.riskhub", "Risk Hub");
        var hubEnabled = new CheckBoxOption(Enabled);
        var autoPickup = new CheckBoxOption(QueueAutoPickup);
        var tabCursor = new CheckBoxOption(QueueTabCursor);
        var skipIntro = new CheckBoxOption(SkipIntro);
        ModSettingsManager.AddOption(skipIntro, "com.ellador.riskhub", "Risk Hub");
        OptLoc.Add(skipIntro, "Intro überspringen", "Skip intro", "Logo und Intro überspringen: direkt ins Hauptmenü, sobald das Spiel geladen ist.", "Skip the logos and intro: go straight to the main menu as soon as the game has loaded.");
        var pods = new CheckBoxOption(PodFirstPerson);
        ModSettingsManager.AddOption(hubEnabled, "com.ellador.riskhub", "Risk Hub");
        ModSettingsManager.AddOption(autoPickup, "com.ellador.riskhub", "Risk Hub");
        ModSettingsManager.AddOption(tabCursor, "com.ellador.riskhub", "Risk Hub");
        ModSettingsManager.AddOption(pods, "com.ellador.riskhub", "Risk Hub");
        OptLoc.Add(hubEnabled, "Hub aktiv", "Hub enabled", "Begehbare Kommandozentrale statt Charakterauswahl.", "Walkable command center instead of the character select screen.");
        OptLoc.Add(autoPickup, "Auto-Aufsammeln", "Auto pickup", "Command-Essenzen in der Nähe automatisch aufsammeln, wenn die Queue für diese Seltenheit ein Item hat.", "Automatically pick up nearby Command essences when the queue has an item for that rarity.");
        OptLoc.Add(tabCursor, "Mauszeiger im TAB-Menü", "Cursor in TAB menu", "Mauszeiger im TAB-Menü einblenden, um Queue-Loadouts im Run zu wechseln.", "Show the mouse cursor in the TAB menu to switch queue loadouts during a run.");
        OptLoc.Add(pods, "Kapsel in First Person", "First-person pods", "Ankunft in der nativen Landekapsel aus First Person.", "Arrive in the native drop pod in first person.");
        OptLoc.Category("com.ellador.riskhub", "Hub", "Hub", "Hub");
        OptLoc.Category("com.ellador.riskhub", "Queue", "Queue", "Queue");
        // Applied now and again after game load.
        RoR2Application.onLoad += OptLoc.Apply;
        OptLoc.Apply();
    }

    /// <summary>
    /// Unhooks the events, dismantles any live hub, then removes every patch made with this Harmony
    /// instance.
    /// </summary>
    void OnDestroy()
    {
        RoR2Application.onLoad -= ProtectPracticeAchievements;
        NetworkUser.onLoadoutChangedGlobal -= Changed;
        NetworkUser.onNetworkUserBodyPreferenceChanged -= Preference;
        Run.onRunStartGlobal -= RunStarted;
        Teardown();
        harmony?.UnpatchSelf();
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Service ticks run on the physics step and only while the hub is active.
    /// </summary>
    void FixedUpdate() { if (Active) HubServices.Tick(); }

    /// <summary>
    /// Per-frame driver: it tracks the current lobby, does the profile setup once, runs the
    /// throttled server scan, keeps the camera on the body and routes the interact button.
    /// </summary>
    void Update()
    {
        // Mod disabled, mission running or no lobby: an existing hub is dismantled and nothing
        // else runs.
        if (!Enabled.Value || HubServices.MissionActive || !PreGameController.instance)
        {
            if (room) Teardown();
            return;
        }
        // A different PreGameController, including the first one seen, means a new lobby. The old
        // hub is torn down before the new one is built.
        if (lobby != PreGameController.instance)
        {
            Teardown();
            lobby = PreGameController.instance;
            hubVotes = lobby.GetComponent<VoteController>();
            if (hubVotes)
            {
                // The original flags are saved before both are forced on, so ToggleReady can
                // withdraw a vote and Teardown can restore them.
                previousRevoke = hubVotes.canRevokeVote;
                previousChange = hubVotes.canChangeVote;
                hubVotes.canRevokeVote = true;
                hubVotes.canChangeVote = true;
            }
            previousPauseAbility = PauseManager.IsAbleToPause;
            PauseManager.IsAbleToPause = true;
            // Resetting the discovery counters makes HideLobby search quickly again in the new
            // lobby.
            lobbyDiscoveries = 0;
            lobbyDiscoveryAt = 0f;
            // Cleared for the new lobby; RunStarted and BeforeRun set it again when a run follows.
            HubCapsules.ArrivalSession = false;
            room = gameObject.AddComponent<HubWorld>();
            HubServices.Begin();
            room.Build();
            // Attach receives the child named RiskHubCommandCenter under the plugin object, or
            // null if Find finds none.
            GetComponent<HubHallOfFame>().Attach(transform.Find("RiskHubCommandCenter"));
            StartCoroutine(ArtifactCodes.Prepare());
            panels = gameObject.AddComponent<HubPanels>();
            panels.Build(this);
            Message = HubLoc.Tr("Willkommen in der Kommandozentrale");
            // The profile setup and the scan run again for every new lobby.
            initialized = false;
            departing = false;
            scanAt = 0f;
        }
        // Everything below needs a local user that already has its network user.
        if (User == null || !User.currentNetworkUser) return;
        if (!initialized)
        {
            // One-time setup per lobby: saved loadout rules are enforced and the survivor
            // preference is pushed to the network user.
            var profile = User.userProfile;
            HubLocalUnlocks.EnforceSavedLoadout(profile);
            string name = profile != null ? profile.fileName : "local";
            // A per-profile Visited flag is kept in this plugin's config under "Profiles", keyed
            // by the profile file name.
            var visited = Config.Bind(new ConfigDefinition("Profiles", name + ".Visited"), false, new ConfigDescription("Kommandozentrale bereits betreten."));
            // Only on a profile's first visit is the preference set to Commando and saved; later
            // visits keep whatever the player chose.
            if (!visited.Value)
            {
                profile.SetSurvivorPreference(SurvivorCatalog.FindSurvivorDef("Commando"));
                profile.RequestEventualSave();
                visited.Value = true;
                Config.Save();
            }
            var preferred = profile.GetSurvivorPreference();
            // Only an unlocked preferred survivor is sent to the network user.
            if (preferred && profile.HasSurvivorUnlocked(preferred.survivorIndex))
                User.currentNetworkUser.SetSurvivorPreferenceClient(preferred);
            initialized = true;
        }
        // Uses unscaled time so the scan keeps running while the game is paused.
        if (Time.unscaledTime >= scanAt)
        {
            scanAt = Time.unscaledTime + 0.35f;
            // Only the server creates and cleans up avatars, and it stops once departure starts.
            if (NetworkServer.active && !departing) ServerAvatars();
            HideLobby();
        }
        // The player camera rig is created once, as soon as the local body exists.
        if (Body && !camera)
        {
            var cameraObject = Instantiate(RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/Main Camera"));
            cameraObject.name = "RiskHubPlayerCamera";
            camera = cameraObject.GetComponent<CameraRigController>();
            camera.createHud = true;
            // The post-processing layer is matched by full type name, so no compile-time reference
            // to that package is needed.
            foreach (var behaviour in camera.GetComponentsInChildren<Behaviour>(true))
                if (behaviour.GetType().FullName == "UnityEngine.Rendering.PostProcessing.PostProcessLayer") behaviour.enabled = false;
            var spectate = camera.GetComponent<CameraRigControllerSpectateControls>();
            if (spectate) spectate.enabled = false;
            camera.viewer = User.currentNetworkUser;
            camera.nextTarget = Body.gameObject;
            // Besides nextTarget, the target property is set directly through reflection so the
            // rig is on the body at once.
            typeof(CameraRigController).GetProperty("target", Flags).SetValue(camera, Body.gameObject);
        }
        if (Body && camera)
        {
            // Reasserted every frame so the network user keeps this rig and the rig stays on the
            // current body after respawns.
            User.currentNetworkUser.cameraRigController = camera;
            camera.nextTarget = Body.gameObject;
            if (camera.target != Body.gameObject) typeof(CameraRigController).GetProperty("target", Flags).SetValue(camera, Body.gameObject);
            // On the server, a body whose feet are outside the room is moved back to the spawn
            // point.
            if (!HubWorld.InsideRoom(Body.footPosition) && NetworkServer.active) Body.characterMotor.Motor.SetPosition(Origin + HubLayout.SpawnPoint);
            // Escape is handled before interaction, and the return skips interaction on that
            // frame.
            if (Input.GetKeyDown(KeyCode.Escape)) { HandleEscape(); return; }
            // Rewired action 5 is the same action InteractionHint shows. It only triggers when no
            // panel is open, no departure is under way and no UI has focus.
            if (!panels.IsOpen && !departing && !User.isUIFocused && User.inputPlayer != null && User.inputPlayer.GetButtonDown(5))
            {
                // Priority order: the unlock target, then the exit door, then the nearest
                // station's panel.
                if (HubLocalUnlocks.Targeted())
                    HubLocalUnlocks.Activate();
                else if (HubExitDoor.Targeted())
                    HubExitDoor.Activate();
                else
                {
                    var nearest = room.Closest(Body.footPosition);
                    if (nearest != null) panels.Open(nearest.Kind);
                }
            }
        }
    }

    /// <summary>
    /// Starts departure: avatar work stops and any open panel closes.
    /// </summary>
    public void StartDeparture(){departing=true; queueDocument=null; if(panels)panels.Close();}
    /// <summary>
    /// Toggles the pause screen unless the prefix already handled this frame.
    /// </summary>
    public void HandleEscape()
    {
        if (Active && panels && Time.frameCount != escapeFrame)
            RoR2.PauseManager.TogglePauseScreen();
    }

    /// <summary>
    /// Prefix on TogglePauseScreen. While the hub is active, a second call in one frame is dropped,
    /// and an open panel is closed instead of pausing.
    /// </summary>
    [HarmonyPatch(typeof(RoR2.PauseManager), nameof(RoR2.PauseManager.TogglePauseScreen))]
    [HarmonyPrefix] static bool HubEscape()
    {
        if (!Active) return true;
        var plugin = Instance;
        // A second toggle in the same frame is suppressed by returning false, which skips the
        // original method.
        if (Time.frameCount == plugin.escapeFrame) return false;
        plugin.escapeFrame = Time.frameCount;
        if (plugin.panels && plugin.panels.IsOpen)
        {
            plugin.panels.Close();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Server scan: it gives each ready user one avatar, purges avatars of departed users, then
    /// destroys player masters and bodies that belong to no known avatar.
    /// </summary>
    void ServerAvatars()
    {
        foreach (var user in NetworkUser.readOnlyInstancesList)
        {
            if (!user) continue;
            // Users whose avatar and master are still alive are left alone.
            if (avatars.TryGetValue(user, out var existing) && existing && existing.Master) continue;
            var conn = user.connectionToClient;
            // A connection that exists but is not ready is skipped until a later scan.
            if (conn != null && !conn.isReady) continue;
            if (user.masterObject)
            {
                // Only a master left behind without any body is reclaimed, and only
                // after the pre-game respawn has had time to give it one.
                if (user.masterObject.GetComponent<HubAvatar>()) continue;
                var master = user.masterObject.GetComponent<CharacterMaster>();
                // Example: a bodiless leftover master first seen at t=10 is only recorded. At
                // t=10.35 it is skipped because less than 1.5 s have passed. At t=11.5 or later,
                // if it still has no body, it is destroyed and a new avatar is made in the same
                // pass.
                if (!staleSince.TryGetValue(user, out var since))
                {
                    staleSince[user] = Time.unscaledTime;
                    continue;
                }
                if (Time.unscaledTime - since < 1.5f || (master && master.GetBody())) continue;
                staleSince.Remove(user);
                user.masterObject = null;
                if (master) NetworkServer.Destroy(master.gameObject);
            }
            // The temporary master comes from the Commando prefab; Respawn replaces the body
            // prefab according to the user's preference.
            var masterObject = Instantiate(RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMaster"));
            masterObject.name = "RiskHubTemporaryMaster";
            var avatar = masterObject.AddComponent<HubAvatar>();
            avatar.User = user;
            avatar.Master = masterObject.GetComponent<CharacterMaster>();
            avatars[user] = avatar;
            NetworkServer.Spawn(masterObject);
            // Respawning is held during the link so Changed and Respawn calls caused by the link
            // return early; the explicit Respawn follows.
            avatar.Respawning = true;
            masterObject.GetComponent<PlayerCharacterMasterController>().LinkToNetworkUserServer(user);
            avatar.Respawning = false;
            Respawn(avatar);
            if (conn != null)
            {
                // Only remote guest avatars are relinked; the host's own avatar stays as it is.
                if (user != User?.currentNetworkUser) StartCoroutine(Relink(avatar));
            }
        }
        // Dead keys are collected first, because a dictionary cannot be changed while it is being
        // enumerated.
        var stale = new List<NetworkUser>();
        foreach (var pair in avatars) if (!pair.Key) { DestroyAvatar(pair.Value); stale.Add(pair.Key); }
        foreach (var user in stale) avatars.Remove(user);
        // Masters of live avatars; any other player master is checked as a possible leftover.
        var known = new HashSet<CharacterMaster>();
        foreach (var pair in avatars)
        {
            if (pair.Key && pair.Value && pair.Value.Master) known.Add(pair.Value.Master);
        }
        // The catalog list is copied because entries are destroyed inside the loop.
        foreach (var master in new List<CharacterMaster>(CharacterMaster.readOnlyInstancesList))
        {
            if (!master || known.Contains(master) || master.teamIndex != TeamIndex.Player) continue;
            var playerController = master.GetComponent<PlayerCharacterMasterController>();
            // A player-controlled master is an orphan if it has no network user, or if it carries
            // a HubAvatar that is not in the known set. A master without a player controller
            // counts as a minion and is an orphan unless its owner is a known avatar master.
            bool orphan = !playerController ||
                (!playerController.networkUser || master.GetComponent<HubAvatar>());
            if (!playerController)
            {
                var owner = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
                orphan = !owner || !known.Contains(owner);
            }
            if (!orphan) continue;
            Logger.LogDebug("RiskHub: verwaister Spieler-Rest entfernt: " + master.gameObject.name);
            master.DestroyBody();
            NetworkServer.Destroy(master.gameObject);
        }
        // Player-team bodies that have no master are removed; networked ones go through
        // NetworkServer.Destroy and the rest through a plain Destroy.
        foreach (var body in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
        {
            if (!body || body.master || !body.teamComponent || body.teamComponent.teamIndex != TeamIndex.Player) continue;
            if (body.GetComponent<NetworkIdentity>()) NetworkServer.Destroy(body.gameObject);
            else Destroy(body.gameObject);
        }
        // The training dummy is created once per room, on the first scan that finds none.
        if (room && !room.Dummy && !room.DummyInitialized) room.CreateDummy();
    }

    /// <summary>
    /// After 2.5 s of real time, the user's master link is cleared and then, one frame later, set
    /// back to the avatar and the body respawned. It aborts if the avatar, the user, the hub or the
    /// server is gone, or if departure has begun.
    /// </summary>
    IEnumerator Relink(HubAvatar avatar)
    {
        yield return new WaitForSecondsRealtime(2.5f);
        if (!avatar || !avatar.User || !avatar.Master || !Active || !NetworkServer.active || departing) yield break;
        var user = avatar.User;
        user.masterObject = null;
        yield return null;
        if (!avatar || !avatar.Master) yield break;
        avatar.Respawning = true;
        avatar.Master.GetComponent<PlayerCharacterMasterController>().LinkToNetworkUserServer(user);
        avatar.Respawning = false;
        Respawn(avatar);
    }

    /// <summary>
    /// Server only. It destroys every master owned by the given master. Exceptions are swallowed
    /// per minion so one failure does not stop the rest.
    /// </summary>
    static void RemoveMinions(CharacterMaster owner)
    {
        if (!NetworkServer.active || !owner) return;
        foreach (var minion in new List<CharacterMaster>(CharacterMaster.readOnlyInstancesList))
        {
            if (!minion || minion == owner || !minion.minionOwnership ||
                minion.minionOwnership.ownerMaster != owner) continue;
            try {
                minion.DestroyBody();
                NetworkServer.Destroy(minion.gameObject);
            } catch {}
        }
    }

    /// <summary>
    /// Rebuilds the avatar's body with the user's current body preference and loadout. Its guard
    /// also returns when departing or when a respawn is already running.
    /// </summary>
    void Respawn(HubAvatar avatar)
    {
        if (!NetworkServer.active || !avatar || !avatar.Master || departing || avatar.Respawning) return;
        avatar.Respawning = true;
        var point = Origin + HubLayout.SpawnPoint;
        // Eine Wiederherstellung darf nur dann zurücksetzen, wenn der lebende
        // Avatar außerhalb des Raums liegt.
        var body = avatar.Master.GetBody();
        // Example: a body inside the room with feet at (0, 1000, 5) respawns at (0, 1000.1, 5); a
        // body outside the room, or no body, uses the spawn point.
        if (body && HubWorld.InsideRoom(body.footPosition)) point = body.footPosition + Vector3.up * .1f;
        RemoveMinions(avatar.Master);
        avatar.Master.DestroyBody();
        // If the preferred index yields no prefab, Commando is used.
        avatar.Master.bodyPrefab = BodyCatalog.GetBodyPrefab(avatar.User.bodyIndexPreference);
        if (!avatar.Master.bodyPrefab) avatar.Master.bodyPrefab = BodyCatalog.FindBodyPrefab("CommandoBody");
        // The loadout is copied onto the master before SpawnBody so the new body is built with it.
        avatar.User.CopyLoadoutToMaster();
        var spawned = avatar.Master.SpawnBody(point, Quaternion.identity);
        if (spawned)
        {
            // Hub bodies get their equipment slot disabled and hidden invincibility, and the Body
            // state machine is sent to its main state.
            if (spawned.equipmentSlot) spawned.equipmentSlot.enabled = false;
            spawned.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            var machine = EntityStateMachine.FindByCustomName(spawned.gameObject, "Body");
            if (machine != null) machine.SetNextStateToMain();
        }
        avatar.Respawning = false;
    }

    /// <summary>
    /// Server only, and only for users that already have an avatar. Setting Respawning stops
    /// repeated events in the same frame from starting more coroutines.
    /// </summary>
    void Changed(NetworkUser user)
    {
        if (!Active || !NetworkServer.active || !avatars.TryGetValue(user, out var avatar) || avatar.Respawning) return;
        avatar.Respawning = true;
        // Equipment and skill preferences arrive one frame after the loadout hook.
        StartCoroutine(RespawnAfterPreference(avatar));
    }

    /// <summary>
    /// The flag is cleared before calling Respawn because Respawn returns early while it is set.
    /// </summary>
    IEnumerator RespawnAfterPreference(HubAvatar avatar)
    {
        yield return null;
        if (!avatar) yield break;
        avatar.Respawning = false;
        if (Active && NetworkServer.active && !departing && avatar.User) Respawn(avatar);
    }
    void Preference(NetworkUser user) => Changed(user);

    /// <summary>
    /// Zeroing the time makes the next HideLobby pass search the scene again.
    /// </summary>
    public void RediscoverLobby() => lobbyDiscoveryAt = 0f;

    /// <summary>
    /// Hides the native lobby background, character select controllers, mannequin slots and foreign
    /// game cameras, and records each one's prior state. It needs a body and the hub camera's HUD
    /// first.
    /// </summary>
    void HideLobby()
    {
        if (!Body || !camera || !camera.hud) return;
        // Objects already found are hidden again on every scan in case something re-enabled them.
        foreach (var pair in oldUi) if (pair.Key && pair.Key.activeSelf) pair.Key.SetActive(false);
        foreach (var pair in oldCameras) if (pair.Key && pair.Key.enabled) pair.Key.enabled = false;
        if (Time.unscaledTime < lobbyDiscoveryAt) return;
        lobbyDiscoveries++;
        // Example: the first three searches are followed by 0.5 s waits, and from the fourth
        // search on the wait is 2 s.
        lobbyDiscoveryAt = Time.unscaledTime + (lobbyDiscoveries < 4 ? .5f : 2f);
        // The lobby background is read from a private member of the PreGameController.
        var background = Get(lobby, "lobbyBackground") as GameObject;
        if (background)
        {
            if (!oldUi.ContainsKey(background)) oldUi[background] = background.activeSelf;
            background.SetActive(false);
        }
        foreach (var controller in FindObjectsOfType<CharacterSelectController>(true))
        {
            // FindObjectsOfType with true also returns prefab assets; those have no valid scene
            // and are skipped.
            if (!controller.gameObject.scene.IsValid()) continue;
            if (controller.gameObject != gameObject)
            {
                if (!oldUi.ContainsKey(controller.gameObject)) oldUi[controller.gameObject] = controller.gameObject.activeSelf;
                controller.gameObject.SetActive(false);
            }
        }
        foreach (var slot in FindObjectsOfType<SurvivorMannequins.SurvivorMannequinSlotController>(true))
        {
            if (!slot.gameObject.scene.IsValid()) continue;
            if (!oldUi.ContainsKey(slot.gameObject)) oldUi[slot.gameObject] = slot.gameObject.activeSelf;
            slot.gameObject.SetActive(false);
        }
        // Only disable ordinary screen cameras outside the RiskHub camera rig.
        foreach (var found in FindObjectsOfType<Camera>())
        {
            if (camera && (found.transform.IsChildOf(camera.transform) ||
                found == camera.sceneCam || found == camera.uiCam || found == camera.skyboxCam)) continue;
            if (found.name.StartsWith("EllaDor_", StringComparison.Ordinal)) continue;
            if (found.name.IndexOf("RiskHub", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (found.cameraType != CameraType.Game || found.GetComponentInParent<CameraRigController>()) continue;
            if (found.GetComponentInParent<Canvas>()) continue;
            if (!oldCameras.ContainsKey(found)) oldCameras[found] = found.enabled;
            found.enabled = false;
        }
    }

    /// <summary>
    /// Label of the key bound to action 5, from the last active gamepad when input comes from a
    /// gamepad, otherwise from the keyboard, with the mouse as a fallback. "INTERAGIEREN" is
    /// returned when there is no input player or no binding.
    /// </summary>
    public string InteractionHint
    {
        get
        {
            var user = User;
            if (user?.inputPlayer == null) return "INTERAGIEREN";
            var player = user.inputPlayer;
            var controller = user.eventSystem && user.eventSystem.currentInputSource == MPEventSystem.InputSource.Gamepad
                ? player.controllers.GetLastActiveController(Rewired.ControllerType.Joystick) : player.controllers.Keyboard;
            var map = controller != null ? player.controllers.maps.GetFirstElementMapWithAction(controller, 5, true) : null;
            if (map == null && player.controllers.Mouse != null)
                map = player.controllers.maps.GetFirstElementMapWithAction(player.controllers.Mouse, 5, true);
            return map != null ? "[ " + map.elementIdentifierName + " ]" : "INTERAGIEREN";
        }
    }

    /// <summary>
    /// Finds the scene's CharacterSelectController whose private localUser is the hub's user, or
    /// returns null.
    /// </summary>
    public CharacterSelectController Selection()
    {
        foreach (var controller in FindObjectsOfType<CharacterSelectController>(true))
            if (controller.gameObject.scene.IsValid() && Get(controller, "localUser") == User) return controller;
        return null;
    }

    /// <summary>
    /// True when the local user has a vote with choice 0 on the lobby's VoteController.
    /// </summary>
    public bool Ready
    {
        get
        {
            if (User?.currentNetworkUser == null || !lobby) return false;
            var controller = lobby.GetComponent<VoteController>();
            if (!controller) return false;
            for (int index = 0; index < controller.GetVoteCount(); index++)
            {
                var vote = controller.GetVote(index);
                if (vote.networkUserObject == User.currentNetworkUser.gameObject && vote.voteChoiceIndex == 0) return true;
            }
            return false;
        }
    }

    public void ToggleReady()
    {
        if (User?.currentNetworkUser == null || !lobby) return;
        // Choice 0 submits readiness and -1 withdraws the vote, which works because the hub forced
        // canRevokeVote on.
        User.currentNetworkUser.CallCmdSubmitVote(lobby.gameObject, Ready ? -1 : 0);
    }

    /// <summary>
    /// Host only. Choices that the resolved mask marks unavailable are ignored, and the vote goes
    /// through the user's rule vote controller.
    /// </summary>
    public void Vote(RuleChoiceDef choice)
    {
        if (!Active || choice == null || User == null) return;
        if (!NetworkServer.active) { Message = HubLoc.Tr("Nur der Host ändert die Run-Einstellungen."); return; }
        var mask = lobby.resolvedRuleChoiceMask;
        if (mask != null && !mask[choice.globalIndex]) return;
        var controller = PreGameRuleVoteController.FindForUser(User.currentNetworkUser);
        if (controller) controller.SetVote(choice.ruleDef.globalIndex, choice.localIndex);
    }
    public void SelectSurvivor(SurvivorDef survivor)
    {
        // Locked survivors are ignored. Otherwise the choice is saved in the profile and sent to
        // the network user.
        if (User == null || !survivor || !User.userProfile.HasSurvivorUnlocked(survivor.survivorIndex)) return;
        User.userProfile.SetSurvivorPreference(survivor);
        User.userProfile.RequestEventualSave();
        User.currentNetworkUser.SetSurvivorPreferenceClient(survivor);
    }

    public void SetSkill(GenericSkill skill, uint variant)
    {
        // Every profile-permitted variant becomes the real body preference.
        if (!Body || !skill || User == null) return;
        // The slot is negative when the skill is not on the current body, and the variant must be
        // inside the family's range.
        int slot = Body.skillLocator.GetSkillSlotIndex(skill);
        if (slot < 0 || variant >= skill.skillFamily.variants.Length) return;
        var choice = skill.skillFamily.variants[variant];
        // Variants that need an unlockable the profile lacks are refused.
        if (choice.unlockableDef && !User.userProfile.HasUnlockable(choice.unlockableDef)) return;
        var loadout = new Loadout();
        User.userProfile.CopyLoadout(loadout);
        loadout.bodyLoadoutManager.SetSkillVariant(Body.bodyIndex, slot, variant);
        User.userProfile.SetLoadout(loadout);
        // The private PullLoadoutFromUserProfile makes the network user reload the loadout just
        // saved to the profile.
        typeof(NetworkUser).GetMethod("PullLoadoutFromUserProfile", Flags).Invoke(User.currentNetworkUser, null);
    }

    /// <summary>
    /// Saves a drafted survivor and loadout together, then pushes both to the network user. Locked
    /// survivors are ignored.
    /// </summary>
    public void ApplySelection(SurvivorDef survivor, Loadout draft)
    {
        if (User == null || !survivor || !User.userProfile.HasSurvivorUnlocked(survivor.survivorIndex)) return;
        // Locked choices must not become persistent.
        draft.EnforceUnlockables(User.userProfile);
        User.userProfile.SetLoadout(draft);
        User.userProfile.SetSurvivorPreference(survivor);
        User.userProfile.RequestEventualSave();
        User.currentNetworkUser.SetSurvivorPreferenceClient(survivor);
        typeof(NetworkUser).GetMethod("PullLoadoutFromUserProfile", Flags).Invoke(User.currentNetworkUser, null);
    }

    /// <summary>
    /// Opens the platform invite overlay when the lobby allows invites, otherwise shows a message.
    /// </summary>
    public void Invite()
    {
        if (PlatformSystems.lobbyManager.CanInvite()) PlatformSystems.lobbyManager.OpenInviteOverlay();
        else Message = HubLoc.Tr("Einladen ist in dieser Lobby nicht verfügbar.");
    }

    /// <summary>
    /// Server only. The host and users without a connection cannot be kicked. A chat signal
    /// carrying the user's id goes out first, then KickSteps runs.
    /// </summary>
    public void Kick(NetworkUser user)
    {
        if (!NetworkServer.active || !user || User == null || user == User.currentNetworkUser) return;
        var conn = user.connectionToClient;
        if (conn == null || conn == User.currentNetworkUser.connectionToClient) return;
        try
        {
            var signal = new Chat.SimpleChatMessage { baseToken = HubKickedGuest.Token };
            signal.paramTokens = new[] { user.id.value.ToString() };
            Chat.SendBroadcastChat(signal);
        }
        catch (Exception e) { Logger.LogWarning("Kick-Signal: " + e.Message); }
        // The delay leaves the kick signal time to reach the guest's client before
        // the connection is closed.
        Message = HubLoc.Tr("Spieler wird entfernt …");
        StartCoroutine(KickSteps(user, conn, user.userName));
    }
    /// <summary>
    /// Timeline: a normal kick after 0.75 s. If the user still exists 1.5 s later, the server
    /// destroys the avatar and the connection's players, waits 1 s, runs the disconnect handler and
    /// closes the connection. Each step swallows its own failure.
    /// </summary>
    IEnumerator KickSteps(NetworkUser user, NetworkConnection conn, string name)
    {
        yield return new WaitForSecondsRealtime(0.75f);
        if (user)
        {
            try
            {
                RoR2.Networking.NetworkManagerSystem.singleton.ServerKickClient(conn,
                    new RoR2.Networking.NetworkManagerSystem.SimpleLocalizedKickReason(
                        "KICK_REASON_KICKED"));
            }
            catch (Exception e) { Logger.LogWarning("Kick: " + e.Message); }
        }
        yield return new WaitForSecondsRealtime(1.5f);
        if (user)
        {
            Logger.LogWarning("Kick: " + name + " noch da, Server räumt auf.");
            if (avatars.TryGetValue(user, out var avatar))
            {
                DestroyAvatar(avatar);
                avatars.Remove(user);
            }
            try { NetworkServer.DestroyPlayersForConnection(conn); }
            catch (Exception e) { Logger.LogWarning("Kick DestroyPlayers: " + e.Message); }
            yield return new WaitForSecondsRealtime(1f);
            try
            {
                RoR2.Networking.NetworkManagerSystem.singleton
                    .OnServerDisconnect(conn);
            }
            catch (Exception e) { Logger.LogWarning("Kick OnServerDisconnect: " + e.Message); }
            try { conn.Disconnect(); } catch { }
        }
        // The final message depends only on whether the user object still exists.
        Message = user
            ? HubLoc.Tr("Spieler konnte nicht entfernt werden.")
            : name + " " + HubLoc.Tr("wurde aus der Lobby entfernt.");
    }
    /// <summary>
    /// Clears the user's master link only when it points at this avatar, then removes minions and
    /// body and destroys the avatar object on the server.
    /// </summary>
    void DestroyAvatar(HubAvatar avatar)
    {
        if (!avatar) return;
        if (avatar.User && avatar.User.masterObject == avatar.gameObject) avatar.User.masterObject = null;
        if (avatar.Master) { RemoveMinions(avatar.Master); avatar.Master.DestroyBody(); }
        if (NetworkServer.active) NetworkServer.Destroy(avatar.gameObject);
    }

    /// <summary>
    /// Server-side end of the hub: test items, every avatar, the dummy and the hub services are all
    /// removed.
    /// </summary>
    void ServerCleanup()
    {
        HubTestItems.CleanupAll();
        Logger.LogDebug("RiskHub server cleanup");
        foreach (var pair in avatars) DestroyAvatar(pair.Value);
        avatars.Clear();
        if (room) room.DestroyDummy();
        HubServices.End();
    }

    /// <summary>
    /// Undoes everything Update set up, restoring the saved pause, vote, UI and camera states, and
    /// leaves the fields ready for the next lobby. It is safe to call with no hub built.
    /// </summary>
    void Teardown()
    {
        if (room)
        {
            RoR2.PauseManager.IsAbleToPause = previousPauseAbility;
        }
        if (hubVotes)
        {
            hubVotes.canRevokeVote = previousRevoke;
            hubVotes.canChangeVote = previousChange;
            hubVotes = null;
        }
        // A mission that began while the hub existed counts as a capsule arrival.
        if (room && HubServices.MissionActive) HubCapsules.ArrivalSession = true;
        if (NetworkServer.active) ServerCleanup();
        HubServices.End();
        if (panels) { panels.Close(); Destroy(panels); }
        if (camera) Destroy(camera.gameObject);
        // Hidden lobby UI is only restored when the hub was switched off while the lobby remains
        // and no departure or mission is under way. Otherwise the entries are dropped and the
        // objects stay hidden.
        foreach (var pair in oldUi) if (pair.Key && !Enabled.Value && PreGameController.instance && !departing && !HubServices.MissionActive) pair.Key.SetActive(pair.Value);
        oldUi.Clear();
        foreach (var pair in oldCameras) if (pair.Key) pair.Key.enabled = pair.Value;
        oldCameras.Clear();
        if (room) { room.Clear(); Destroy(room); }
        room = null; panels = null; camera = null; lobby = null;
        initialized = departing = false;
    }

    /// <summary>
    /// Reads a field or property by name, walking from the runtime type up through base types. At
    /// each level fields are checked before properties. Returns null for a null object or a missing
    /// member.
    /// </summary>
    public static object Get(object obj, string name)
    {
        for (var type = obj?.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, Flags | BindingFlags.DeclaredOnly);
            if (field != null) return field.GetValue(obj);
            var property = type.GetProperty(name, Flags | BindingFlags.DeclaredOnly);
            if (property != null) return property.GetValue(obj, null);
        }
        return null;
    }

    /// <summary>
    /// When a run starts with the hub enabled, the run is marked as a capsule arrival.
    /// </summary>
    void RunStarted(Run run)
    {
        // Every run that follows the hub is a capsule arrival.
        if (Enabled.Value) HubCapsules.ArrivalSession = true;
        if (queueDocument != null) StartCoroutine(RestoreQueue());
    }
    IEnumerator RestoreQueue()
    {
        yield return null;
        queueDocument = null;
    }

    /// <summary>
    /// Rewrites every call to Run.OnServerCharacterBodySpawned into a call to the static Spawned.
    /// The stack already holds the run and the body, matching Spawned's parameters, so callvirt
    /// becomes call.
    /// </summary>
    static IEnumerable<CodeInstruction> SpawnPatch(IEnumerable<CodeInstruction> codes)
    {
        var native = AccessTools.Method(typeof(Run), "OnServerCharacterBodySpawned");
        foreach (var code in codes)
        {
            if (code.Calls(native))
            {
                code.opcode = OpCodes.Call;
                code.operand = AccessTools.Method(typeof(Plugin), nameof(Spawned));
            }
            yield return code;
        }
    }

    /// <summary>
    /// During the hub, spawned bodies and their masters survive scene loads and are tracked by
    /// HubServices. Run is only notified while a mission is active.
    /// </summary>
    static void Spawned(Run run, CharacterBody body)
    {
        if (Active)
        {
            UnityEngine.Object.DontDestroyOnLoad(body.gameObject);
            HubServices.Track(body.gameObject);
            if (body.master) HubServices.Track(body.master.gameObject);
        }
        if (HubServices.MissionActive) run.OnServerCharacterBodySpawned(body);
    }

    /// <summary>
    /// While the hub is active, the native ready button does nothing; readiness goes through
    /// ToggleReady.
    /// </summary>
    [HarmonyPatch(typeof(CharacterSelectController), nameof(CharacterSelectController.ClientSetReady))]
    [HarmonyPrefix]
    static bool ReadyFromStation() => !Active;

    /// <summary>
    /// Launching in the hub also starts the launch platform; the original StartLaunch still runs.
    /// </summary>
    [HarmonyPatch(typeof(PreGameController), nameof(PreGameController.StartLaunch))]
    [HarmonyPrefix]
    static void Launch() { if (Active) Instance.GetComponent<HubLaunchPlatform>().BeginLaunch(); }

    /// <summary>
    /// On the server in the hub, the launch platform can delay the run start. When it allows the
    /// start, departure is marked and the avatars are cleaned up before the native run begins.
    /// </summary>
    [HarmonyPatch(typeof(PreGameController), nameof(PreGameController.StartRun))]
    [HarmonyPrefix]
    static bool BeforeRun()
    {
        if (Active && NetworkServer.active)
        {
            if (!Instance.GetComponent<HubLaunchPlatform>().AllowStartRun()) return false;
            Instance.queueDocument = null;
            Instance.departing = true;
            HubCapsules.ArrivalSession = true;
            Instance.ServerCleanup();
        }
        return true;
    }

    /// <summary>
    /// No achievements are granted while in the hub, on the client or the server side.
    /// </summary>
    [HarmonyPatch(typeof(RoR2.Achievements.BaseAchievement), nameof(RoR2.Achievements.BaseAchievement.Grant))]
    [HarmonyPrefix]
    static bool NoPracticeAchievements() => !Active;

    [HarmonyPatch(typeof(RoR2.Achievements.BaseServerAchievement), nameof(RoR2.Achievements.BaseServerAchievement.Grant))]
    [HarmonyPrefix]
    static bool NoPracticeServerAchievements() => !Active;

    /// <summary>
    /// Keeps the life stopwatch from starting for hub bodies.
    /// </summary>
    [HarmonyPatch(typeof(CharacterMaster), nameof(CharacterMaster.StartLifeStopwatch))]
    [HarmonyPrefix]
    static bool PracticeLifeStart() => !Active;

    /// <summary>
    /// An open panel blocks body input by forcing the result to false and skipping the original
    /// method.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCharacterMasterController), nameof(PlayerCharacterMasterController.CanSendBodyInput))]
    [HarmonyPrefix]
    static bool TerminalInput(ref bool __result)
    {
        if (Active && Instance.panels && Instance.panels.IsOpen) { __result = false; return false; }
        return true;
    }
}
