/*
 * Drives the hub's station monitors. Each station with a display gets a world-space canvas, and
 * while one is open the class takes over the camera, shows the cursor and redraws that monitor as
 * an editor for survivor and loadout, run rules, the item queue and its saved loadouts, the lobby
 * crew, the training room or a test inventory. Build creates the monitors, and Update waits until
 * user, body, camera and rule mask exist before the first RenderAll. Open copies a fresh draft
 * through ReadDraft, and every click then changes draft or detail fields and calls Render, which
 * clears and rebuilds the whole monitor. Confirm hands the draft to the Plugin owner and calls
 * Close, which restores cursor, camera and hidden renderers and rereads the draft, so unconfirmed
 * edits are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RiskHub
{
    /// <summary>
    /// As an ICameraStateProvider, this class lets the camera rig read the focus field through
    /// GetCameraState while a station is open. The three Is*Allowed members return false, so player
    /// look, player control and the HUD are all switched off for as long as this provider owns the
    /// camera.
    /// </summary>
    public sealed class HubPanels : MonoBehaviour, ICameraStateProvider
    {
        /// <summary>
        /// Index into HubTraining.Choices, set by the enemy buttons in TrainingScreen and passed to
        /// Spawn. It starts at 0, the first listed enemy.
        /// </summary>
        private int trainingChoice;
        /// <summary>
        /// Spawn count passed to HubTraining.Spawn. The amount buttons only offer 1, 3, 6 and 12.
        /// </summary>
        private int trainingAmount = 1;
        /// <summary>
        /// Next Time.unscaledTime at which UpdateHint may recompute the prompt. The timestamps
        /// below throttle other periodic work the same way: monitor scan 0.2 s, training status 0.2
        /// s, lobby signature 0.5 s.
        /// </summary>
        private float hintAt;
        private float monitorScan;
        private float trainingStatusAt;
        private float lobbyAt;
        /// <summary>
        /// Last lobby signature seen. A computed signature always begins with the language name and
        /// a bar, so it never matches this empty start value, and the first check after
        /// initialization redraws the Players board.
        /// </summary>
        private string lobbySignature = string.Empty;
        /// <summary>
        /// Raw, untranslated text. The public properties pass it through HubLoc.Tr on every read,
        /// so a language change shows up without resetting these fields.
        /// </summary>
        private string promptRaw;
        private string descRaw;
        private Plugin hub;
        /// <summary>
        /// Event system whose cursor opener counters Open raised. Close lowers the same system's
        /// counters and clears this field, which keeps the counts balanced even if the user's event
        /// system changes while open.
        /// </summary>
        private MPEventSystem cursorOwner;
        /// <summary>
        /// Camera pose handed to the rig by GetCameraState. Open recomputes it for each station.
        /// </summary>
        private CameraState focus;
        /// <summary>
        /// Monitor of the open station. It is null whenever nothing is open, and many click
        /// handlers redraw through Render(active).
        /// </summary>
        private HubMonitor active;
        /// <summary>
        /// Survivor being previewed in the draft. ReadDraft loads the network user's current
        /// preference, and it only reaches the profile through Confirm.
        /// </summary>
        private SurvivorDef chosen;
        /// <summary>
        /// Private copy of the profile loadout. Skill and skin clicks write into it, and Confirm
        /// passes it to ApplySelection.
        /// </summary>
        private Loadout draft;
        /// <summary>
        /// Index of the selected tab in the array built by Render. Open resets it to 0, and idle
        /// monitors draw as if it were 0.
        /// </summary>
        private int tab;
        /// <summary>
        /// Flags read by Confirm for the Training and Players stations. ReadDraft resets both to
        /// false.
        /// </summary>
        private bool resetCooldowns;
        private bool kick;
        private NetworkUser crewSelection;
        private Sprite detailIcon;
        private Texture detailTexture;
        /// <summary>
        /// Scroll content of the queue item catalogue. FillItems refills only this list, which lets
        /// the search field refilter without rebuilding the monitor.
        /// </summary>
        private RectTransform queueItems;
        private float queueListHeight;
        /// <summary>
        /// Cached body instance id and user count. ReadDraft and Update refresh them, and a count
        /// change on the open Players station triggers a redraw.
        /// </summary>
        private int bodyId;
        private int userCount;
        /// <summary>
        /// Set once, on the first Update in which user, body, camera, HUD and rule mask all exist.
        /// Open and Render do nothing before that.
        /// </summary>
        private bool initialized;
        private float scan;
        /// <summary>
        /// Item shown in the queue detail pane. While set, DrawDetails shortens the description and
        /// adds the add-to-queue button below it.
        /// </summary>
        private ItemDef selectedItem;
        /// <summary>
        /// Artifact behind the last previewed rule choice. When set on the Run station, DrawDetails
        /// draws the artifact code panel and leaves room for it.
        /// </summary>
        private ArtifactDef artifactDetail;
        /// <summary>
        /// Last value of ArtifactCodes.Ready. Update redraws an open artifact detail when readiness
        /// flips.
        /// </summary>
        private bool codesWereReady;
        /// <summary>
        /// Queue rarity filter. 0 shows all; 1 to 7 match the rarity buttons and the cases in
        /// TierMatches.
        /// </summary>
        private int rarity;
        /// <summary>
        /// Item giver tab: 0 items, 1 equipment, 2 the local inventory.
        /// </summary>
        private int giverTab;
        private ItemDef giverItem;
        private EquipmentDef giverEquipment;
        private RectTransform giverItems;
        /// <summary>
        /// One monitor per station kind. Build leaves out Pod stations and any station without a
        /// display, so lookups by kind can fail.
        /// </summary>
        private readonly Dictionary<StationKind, HubMonitor> monitors = new Dictionary<StationKind, HubMonitor>();
        /// <summary>
        /// Original forceRenderingOff value of each renderer LateUpdate hid. Close writes these
        /// values back and clears the map.
        /// </summary>
        private readonly Dictionary<Renderer, bool> hidden = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Draft rule choices keyed by RuleDef.globalIndex. It only holds choices the user changed;
        /// Choice falls back to the lobby rule book for the rest, and Confirm votes once per entry.
        /// </summary>
        private readonly Dictionary<int, RuleChoiceDef> rules = new Dictionary<int, RuleChoiceDef>();
        /// <summary>
        /// Editable copy of HubQueue.Current. Its entries are new objects, so edits here leave the
        /// stored queue alone until Confirm calls SetQueue.
        /// </summary>
        private readonly List<QueueDraft> queue = new List<QueueDraft>();
        private string detailTitle = string.Empty;
        private string detailBody = string.Empty;
        private string search = string.Empty;
        private string presetName = string.Empty;
        private string presetSelection = string.Empty;
        private string queueNotice = string.Empty;
        /// <summary>
        /// Preset id the draft queue came from. Any queue edit clears it, and Confirm keeps it only
        /// if DraftMatchesPreset still holds.
        /// </summary>
        private string draftPreset = string.Empty;
        /// <summary>
        /// Id of the preset armed for deletion. The first delete click arms it, the second deletes,
        /// and selecting another preset disarms it.
        /// </summary>
        private string deleteArmed = string.Empty;
        private string giverSearch = string.Empty;
        /// <summary>
        /// Item giver group filter. -1 shows every group; otherwise it indexes ItemGroups or
        /// EquipmentGroups.
        /// </summary>
        private int giverGroup = -1;
        /// <summary>
        /// Scroll offset saved by Rerender for the next ItemGiverScreen pass. -1 means nothing is
        /// saved, and ItemGiverScreen resets it after one use.
        /// </summary>
        private float keptScroll = -1f;

        /// <summary>
        /// The getter translates on every read, while the private setter stores raw text;
        /// UpdateHint assigns untranslated strings.
        /// </summary>
        public string InteractionPrompt { get { return HubLoc.Tr(promptRaw); } private set { promptRaw = value; } }
        public string InteractionDescription { get { return HubLoc.Tr(descRaw); } private set { descRaw = value; } }
        public StationKind CurrentStation { get; private set; }
        public bool IsOpen { get; private set; }
        public SurvivorDef Preview { get { return chosen; } }

        /// <summary>
        /// Creates a monitor for each station that has a display. The Hall station reuses the
        /// HubHallOfFame board, canvas and power; the others get a new world canvas with a
        /// ScreenContent rect. Raycasting starts off on every monitor, so no screen catches clicks
        /// until Open turns it on for one of them. Only the Players monitor starts awake and
        /// powered.
        /// </summary>
        public void Build(Plugin owner)
        {
            hub = owner;
            foreach (Station station in hub.room.Stations)
            {
                // Pods have no screen, and stations without a display have nothing to attach a
                // canvas to.
                if (station.Kind == StationKind.Pod || !station.Display) continue;
                HubHallOfFame board = station.Kind == StationKind.Hall ? hub.GetComponent<HubHallOfFame>() : null;
                // The Players station passes larger canvas dimensions than the others, which all
                // share one size.
                Canvas canvas = board ? board.Board : HubUI.WorldCanvas(
                    station.Display, "RiskHubMonitor_" + station.Kind, Vector3.zero,
                    Quaternion.identity, station.Kind == StationKind.Players ? 17.7f : 2.8f,
                    station.Kind == StationKind.Players ? 6.9f : 3.15f * 0.5f);
                // Falls back to the main event system until Update assigns the local user's event
                // system.
                MPEventSystemProvider provider = canvas.gameObject.AddComponent<MPEventSystemProvider>();
                provider.fallBackToMainEventSystem = true;
                GraphicRaycaster ray = canvas.gameObject.AddComponent<GraphicRaycaster>();
                // Disabled raycaster and non-blocking group keep idle monitors from taking input;
                // Open enables both only on the monitor it opens.
                ray.enabled = false;
                CanvasGroup group = canvas.gameObject.AddComponent<CanvasGroup>();
                group.blocksRaycasts = false;
                RectTransform content = board ? board.Panel : HubUI.Rect(canvas.transform, "ScreenContent", 0f, 0f, HubUI.W, HubUI.H);
                HubMonitor monitor = new HubMonitor { Station = station, Canvas = canvas, Raycaster = ray, Group = group, Content = content };
                monitor.Power = board ? board.Power : canvas.gameObject.AddComponent<HubMonitorPower>();
                // The hall board brings its own power component, so only new ones are set up with
                // canvas and content here.
                if (!board) monitor.Power.Initialize(canvas, content);
                // Once a power-off sequence finishes, Sleep clears and disables the monitor,
                // unless it was switched back on in the meantime.
                monitor.Power.OffCompleted = delegate { Sleep(monitor); };
                monitors[station.Kind] = monitor;
                // The lobby board stays lit at all times; Close and Sleep both keep it awake.
                if (station.Kind == StationKind.Players) { monitor.Awake = true; monitor.Power.SetPower(true); }
            }
        }

        /// <summary>
        /// Per-frame driver. It refreshes the hint first, then returns until every prerequisite
        /// exists, does the one-time initialization, and runs throttled jobs: camera and event
        /// system sync plus distance auto-close, the training status line, the lobby signature
        /// check, artifact-code readiness, and player count changes.
        /// </summary>
        private void Update()
        {
            UpdateHint();
            // PreGameController.instance is dereferenced here without a check, so this code
            // expects to run while the lobby pre-game controller exists.
            if (!Plugin.Active || hub.User == null || !hub.User.currentNetworkUser || !hub.Body ||
                !hub.Camera || !hub.Camera.hud || PreGameController.instance.resolvedRuleChoiceMask == null) return;
            // The first ready frame caches body and user count and draws every monitor once;
            // before this, Render returns early.
            if (!initialized)
            {
                initialized = true;
                bodyId = hub.Body.GetInstanceID();
                userCount = NetworkUser.readOnlyInstancesList.Count;
                RenderAll();
            }
            // Every 0.2 s each canvas is pointed at the current scene camera and user event
            // system, since either can be replaced after Build.
            if (Time.unscaledTime >= monitorScan)
            {
                monitorScan = Time.unscaledTime + 0.2f;
                foreach (HubMonitor monitor in monitors.Values)
                {
                    if (monitor.Canvas.worldCamera != hub.Camera.sceneCam) monitor.Canvas.worldCamera = hub.Camera.sceneCam;
                    MPEventSystemProvider provider = monitor.Canvas.GetComponent<MPEventSystemProvider>();
                    if (provider && provider.eventSystem != hub.User.eventSystem) provider.eventSystem = hub.User.eventSystem;
                    // ProjectOnPlane drops the vertical part, so only horizontal distance counts,
                    // and 36 is 6 squared. Example: an offset of (4, 10, 5) becomes (4, 0, 5), 16
                    // + 25 = 41 > 36, and the station closes even though most of the distance is
                    // vertical. The loop stops once it has closed.
                    if (IsOpen && monitor == active && Vector3.ProjectOnPlane(hub.Body.footPosition - monitor.Station.Position, Vector3.up).sqrMagnitude > 36f) { Close(); break; }
                }
            }
            HubMonitor training;
            // The status text is updated in place through the element named TrainingState, not by
            // a full Render, which would rebuild every button. It only runs while the Training
            // monitor is awake, and only writes when the text differs.
            if (Time.unscaledTime >= trainingStatusAt && monitors.TryGetValue(StationKind.Training, out training) && training.Awake)
            {
                trainingStatusAt = Time.unscaledTime + 0.2f;
                Transform state = training.Content.Find("TrainingState");
                if (state)
                {
                    TMP_Text text = state.GetComponent<TMP_Text>();
                    string status = HubLoc.Tr(TrainingStatus());
                    if (text.text != status) text.text = status;
                }
            }
            // Rule choices, names, survivors and ready states can change without any local click.
            // The signature folds them into one string, so the Players board is redrawn only when
            // one of them really changed.
            if (Time.unscaledTime >= lobbyAt)
            {
                lobbyAt = Time.unscaledTime + 0.5f;
                string signature = LobbySignature();
                if (signature != lobbySignature)
                {
                    lobbySignature = signature;
                    HubMonitor lobbyBoard;
                    if (monitors.TryGetValue(StationKind.Players, out lobbyBoard)) Render(lobbyBoard);
                }
            }
            // The artifact code panel depends on ArtifactCodes.Ready, so an open artifact detail
            // is redrawn once readiness flips in either direction.
            if (codesWereReady != ArtifactCodes.Ready)
            {
                codesWereReady = ArtifactCodes.Ready;
                if (IsOpen && CurrentStation == StationKind.Run && artifactDetail) Render(active);
            }
            // While the crew list is open, a join or leave redraws it at once, without waiting for
            // the signature check.
            if (IsOpen && CurrentStation == StationKind.Players && userCount != NetworkUser.readOnlyInstancesList.Count)
            {
                userCount = NetworkUser.readOnlyInstancesList.Count;
                Render(active);
            }
            // While nothing is open, the cached body id and user count are refreshed every 0.5 s.
            if (!IsOpen && Time.unscaledTime > scan)
            {
                scan = Time.unscaledTime + 0.5f;
                if (bodyId != hub.Body.GetInstanceID() || userCount != NetworkUser.readOnlyInstancesList.Count)
                {
                    bodyId = hub.Body.GetInstanceID();
                    userCount = NetworkUser.readOnlyInstancesList.Count;
                }
            }
        }

        /// <summary>
        /// Sets the interaction prompt for whatever the player faces. The unlock button comes
        /// first, then the exit door, then the nearest station. Every blocking state (no body,
        /// departing, a station open, UI focus, pause screen) clears both texts at once, bypassing
        /// the 0.1 s throttle, so a stale prompt never stays up.
        /// </summary>
        private void UpdateHint()
        {
            bool usable = Plugin.Active && hub && hub.Body && hub.User != null && !hub.Departing && !IsOpen &&
                !hub.User.isUIFocused && !PauseManager.PauseScreenIsOpen();
            // Chained assignment: both texts become empty.
            if (!usable) { InteractionPrompt = InteractionDescription = string.Empty; return; }
            if (Time.unscaledTime < hintAt) return;
            hintAt = Time.unscaledTime + 0.1f;
            if (HubLocalUnlocks.Targeted())
            {
                InteractionDescription = "Was macht dieser Knopf?...";
                InteractionPrompt = hub.InteractionHint + " " + InteractionDescription;
                return;
            }
            if (HubExitDoor.Targeted())
            {
                InteractionDescription = "Zum Hauptmenü";
                InteractionPrompt = hub.InteractionHint + " " + InteractionDescription;
                return;
            }
            Station nearest = hub.room.Closest(hub.Body.footPosition);
            // The station name is lowercased first so ToTitleCase can reshape it. Example: a name
            // of "TRAINING" becomes "Training benutzen".
            InteractionDescription = nearest != null ? CultureInfo.CurrentCulture.TextInfo.ToTitleCase(nearest.Name.ToLower()) + " benutzen" : string.Empty;
            InteractionPrompt = nearest != null ? hub.InteractionHint + " " + InteractionDescription : string.Empty;
        }

        /// <summary>
        /// While a station is open, this hides every renderer of the local player's model each
        /// frame, so the body does not sit in front of the close-up camera.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsOpen || !hub.Body || !hub.Body.modelLocator || !hub.Body.modelLocator.modelTransform) return;
            foreach (Renderer renderer in hub.Body.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true))
            {
                // Only the first sighting is recorded. Later frames would otherwise store the true
                // value set here and lose the original state that Close writes back.
                if (!hidden.ContainsKey(renderer)) hidden[renderer] = renderer.forceRenderingOff;
                renderer.forceRenderingOff = true;
            }
        }

        /// <summary>
        /// Rebuilds all draft and selection state from live sources: survivor preference, a copy of
        /// the profile loadout, a fresh copy of the command queue and its active preset. It also
        /// clears rule overrides, detail text, search, filters and the arming and notice fields.
        /// Open calls it so each visit starts clean, and Close calls it so abandoned edits
        /// disappear from idle screens.
        /// </summary>
        private void ReadDraft()
        {
            chosen = hub.User.currentNetworkUser.GetSurvivorPreference();
            draft = new Loadout();
            // CopyLoadout fills the new Loadout, so skill and skin clicks edit this draft and
            // leave the profile alone.
            hub.User.userProfile.CopyLoadout(draft);
            rules.Clear();
            queue.Clear();
            // Each entry is copied into a new QueueDraft, so changing Count or Loop here leaves
            // the stored queue untouched.
            foreach (QueueDraft previous in HubQueue.Current)
                queue.Add(new QueueDraft { Pickup = previous.Pickup, Count = previous.Count, Loop = previous.Loop });
            draftPreset = HubQueue.ActivePreset;
            deleteArmed = string.Empty;
            rarity = 0;
            presetName = string.Empty;
            presetSelection = string.Empty;
            queueNotice = string.Empty;
            resetCooldowns = kick = false;
            crewSelection = null;
            search = string.Empty;
            selectedItem = null;
            detailTitle = detailBody = string.Empty;
            detailIcon = null;
            detailTexture = null;
            bodyId = hub.Body ? hub.Body.GetInstanceID() : 0;
            userCount = NetworkUser.readOnlyInstancesList.Count;
        }

        /// <summary>
        /// Opens a station. Menu is routed to HandleEscape, and nothing happens before
        /// initialization or without a user and body. An open station is closed first, then the
        /// draft is reread and the monitor is powered, made clickable, given cursor ownership and
        /// drawn. If no monitor exists for the kind, the method stops after ReadDraft and leaves
        /// IsOpen false.
        /// </summary>
        public void Open(StationKind kind)
        {
            if (kind == StationKind.Menu) { hub.HandleEscape(); return; }
            if (!initialized || hub.User == null || !hub.Body) return;
            // Keine Station überspringen: zuerst gegebenenfalls schließen, dann mit frischem Entwurf neu öffnen.
            if (IsOpen) Close();
            // Draft and CurrentStation must be set before SetInitialDetail and Render, which both
            // read them.
            ReadDraft();
            CurrentStation = kind;
            tab = 0;
            // On failure TryGetValue leaves active null, so later clicks that call Render(active)
            // cannot reach a missing monitor.
            if (!monitors.TryGetValue(kind, out active)) return;
            active.Awake = true;
            active.Power.SetPower(true);
            cursorOwner = hub.User.eventSystem;
            if (cursorOwner)
            {
                // Raising both opener counts makes the event system show a mouse and gamepad
                // cursor; Close lowers the same counts again.
                cursorOwner.cursorOpenerCount++;
                cursorOwner.cursorOpenerForGamepadCount++;
            }
            // IsOpen must be true before Render, because Render only treats the monitor as
            // interactive when it is open and active.
            IsOpen = true;
            active.Group.blocksRaycasts = true;
            active.Raycaster.enabled = true;
            SetInitialDetail();
            Render(active);
            active.Power.RestartClock();
            if (kind == StationKind.Menu)
                focus = new CameraState { position = hub.Camera.sceneCam.transform.position, rotation = hub.Camera.sceneCam.transform.rotation, fov = hub.Camera.sceneCam.fieldOfView };
            else
            {
                Transform display = active.Station.Display;
                // Hall and Players boards are viewed from 18 units in front. Other displays are
                // viewed from twice their scale.x in front and 0.08 of it above. Example: scale.x
                // of 1.5 places the camera 3 units in front and 0.12 up, with a field of view of
                // 55.
                focus = new CameraState { position = kind == StationKind.Hall || kind == StationKind.Players ? display.position - display.forward * 18f : display.position - display.forward * (2f * display.lossyScale.x) + display.up * (0.08f * display.lossyScale.x), rotation = display.rotation, fov = 55f };
            }
            // Hands the camera to this provider, so the rig starts reading focus through
            // GetCameraState.
            hub.Camera.SetOverrideCam(this, 0.2f);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Undoes Open in reverse order of effect: cursor counts, camera override, hidden
        /// renderers, then the monitor's raycasting and power. While the lobby is still valid, it
        /// rereads the draft and redraws every monitor in idle form. Close is safe to call when
        /// nothing is open; Open and OnDestroy both rely on that.
        /// </summary>
        public void Close()
        {
            if (cursorOwner)
            {
                // Clamped at zero, so an extra Close cannot drive the counters negative.
                cursorOwner.cursorOpenerCount = Mathf.Max(0, cursorOwner.cursorOpenerCount - 1);
                cursorOwner.cursorOpenerForGamepadCount = Mathf.Max(0, cursorOwner.cursorOpenerForGamepadCount - 1);
                cursorOwner = null;
            }
            // The camera is released only while this provider still owns it, so another override
            // set in between is left alone.
            if (hub && hub.Camera && hub.Camera.IsOverrideCam(this)) hub.Camera.SetOverrideCam(null, 0.15f);
            foreach (KeyValuePair<Renderer, bool> original in hidden)
                if (original.Key) original.Key.forceRenderingOff = original.Value;
            hidden.Clear();
            if (active != null)
            {
                active.Group.blocksRaycasts = false;
                active.Raycaster.enabled = false;
                // Only the lobby board stays awake; any other monitor powers off, and OffCompleted
                // later calls Sleep.
                active.Awake = active.Station.Kind == StationKind.Players;
                active.Power.SetPower(active.Awake);
                // A Menu monitor's canvas is destroyed, not kept asleep.
                if (active.Station.Kind == StationKind.Menu) Destroy(active.Canvas.gameObject);
            }
            active = null;
            IsOpen = false;

            // ReadDraft and RenderAll touch the user, body and rule mask, so they run only while
            // all of those still exist.
            if (hub && Plugin.Active && !hub.Departing && hub.User != null && hub.Body && PreGameController.instance && PreGameController.instance.resolvedRuleChoiceMask != null)
            {
                ReadDraft();
                RenderAll();
            }
        }

        /// <summary>
        /// Close restores cursor, camera and renderers, Watch(null) drops the inventory
        /// subscription, and then every monitor canvas is destroyed, the reused hall board canvas
        /// included.
        /// </summary>
        private void OnDestroy()
        {
            Close();
            Watch(null);
            foreach (HubMonitor monitor in monitors.Values) if (monitor.Canvas) Destroy(monitor.Canvas.gameObject);
            monitors.Clear();
        }

        public bool IsUserLookAllowed(CameraRigController rig) { return false; }
        public bool IsUserControlAllowed(CameraRigController rig) { return false; }
        public bool IsHudAllowed(CameraRigController rig) { return false; }
        /// <summary>
        /// The rig copies focus each time it asks, so a new focus set by Open takes effect at once.
        /// </summary>
        public void GetCameraState(CameraRigController rig, ref CameraState state) { state = focus; }

        /// <summary>
        /// Resets the right-hand detail pane to the station's default text and clears any artifact,
        /// item or icon left from earlier clicks. Open calls it, and so does every tab switch in
        /// Render, so a new tab never shows the old tab's selection.
        /// </summary>
        private void SetInitialDetail()
        {
            artifactDetail = null;
            selectedItem = null;
            detailIcon = null;
            detailTexture = null;
            if (CurrentStation == StationKind.Survivor)
            {
                CharacterDetail();
            }
            else if (CurrentStation == StationKind.Run)
            {
                detailTitle = "MISSIONSKONTROLLE";
                detailBody = "Wähle Schwierigkeit, Artefakte und weitere Regeln. Deine Auswahl wird beim Bestätigen als Lobby-Stimme abgegeben.";
            }
            else if (CurrentStation == StationKind.Queue)
            {
                detailTitle = "COMMAND QUEUE";
                detailBody = "Bereite die Reihenfolge deiner Items vor. Die Queue wird erst beim Bestätigen gespeichert und für den nächsten Run übernommen.";
            }
            else if (CurrentStation == StationKind.Training)
            {
                detailTitle = "TRAININGSBEREICH";
                detailBody = "Teste deine Fähigkeiten am Trainingsziel. An der Ausrüstungskonsole kannst du Charakter, Fähigkeiten und Skin wechseln.";
            }
            else
            {
                detailTitle = "LOBBY";
                detailBody = "Wähle einen Spieler, um seine Lobby-Informationen anzuzeigen.";
            }
        }

        private static string T(string token)
        {
            // A null token is looked up as an empty string.
            return Language.GetString(token ?? string.Empty);
        }

        // Gibt den echten Freischaltweg zurück.
        private static string Unlock(UnlockableDef def)
        {
            // Without an unlockable there is no way to describe, so a generic notice is returned.
            if (!def) return "Noch nicht freigeschaltet.";
            // A custom unlock text delegate may throw. Any exception is swallowed and the
            // unlockable's display name is used.
            try { if (def.getHowToUnlockString != null) return def.getHowToUnlockString(); } catch { }
            return T(def.nameToken);
        }

        // Berücksichtigt auch DLC-Sperren, die die Lobby per RuleBook deaktiviert.
        private bool ExpansionOn(SurvivorDef value)
        {
            // Survivors that need no expansion always pass.
            RoR2.ExpansionManagement.ExpansionDef expansion = value ? value.GetRequiredExpansion() : null;
            if (!expansion) return true;
            try
            {
                // Plugin.Get reads the named members of the pre-game controller and its rule book
                // component. If the live rule book has an enabled choice for the expansion, the
                // lobby's current setting decides; on any failure the survivor's own
                // entitlement-based expansion check is used.
                NetworkRuleBook book = Plugin.Get(PreGameController.instance, "networkRuleBookComponent") as NetworkRuleBook;
                RuleBook rules = book ? Plugin.Get(book, "ruleBook") as RuleBook : null;
                if (rules != null && expansion.enabledChoice != null) return rules.IsChoiceActive(expansion.enabledChoice);
            }
            catch { }
            return value.CheckRequiredExpansionEnabled(hub.User.currentNetworkUser);
        }

        private bool SurvivorUnlocked(SurvivorDef value)
        {
            // All four must hold: a valid def, profile unlock, the expansion check and the user's
            // entitlement. A null survivor is locked.
            return value && hub.User.userProfile.HasSurvivorUnlocked(value.survivorIndex) && ExpansionOn(value) && value.CheckUserHasRequiredEntitlement(hub.User);
        }

        /// <summary>
        /// Blanks a powered-down monitor so it costs nothing to draw. The lobby board never sleeps,
        /// and a monitor that is on again or still revealing is skipped, so a late OffCompleted
        /// after a quick reopen does not wipe a live screen.
        /// </summary>
        private void Sleep(HubMonitor monitor)
        {
            if (monitor.Station.Kind == StationKind.Players) return;
            // Power may be missing, in which case the monitor simply sleeps.
            if (monitor.Power && (monitor.Power.IsOn || monitor.Power.Reveal > 0f)) return;
            monitor.Sleeping = true;
            monitor.Awake = false;
            // The hall board has its own content, cleared through HubHallOfFame; other monitors
            // lose all children of their content rect.
            if (monitor.Station.Kind == StationKind.Hall) hub.GetComponent<HubHallOfFame>().ClearDisplay();
            else HubUI.Clear(monitor.Content);
            monitor.Content.gameObject.SetActive(false);
            monitor.Canvas.enabled = false;
            monitor.Raycaster.enabled = false;
            monitor.Group.blocksRaycasts = false;
        }

        private void RenderAll()
        {
            foreach (HubMonitor monitor in monitors.Values) Render(monitor);
        }

        /// <summary>
        /// Rebuilds one monitor from scratch. Hall and sleeping monitors are delegated or put to
        /// sleep; everything else is cleared and redrawn. Lobby board, training and item giver
        /// screens own their whole layout. The other kinds get tabs, a detail pane, a choices area
        /// filled per station, and a footer with status and confirm. Any click handler that changes
        /// state ends by calling this for the active monitor.
        /// </summary>
        private void Render(HubMonitor monitor)
        {
            if (!initialized || hub.User == null) return;
            // The hall board draws itself through HubHallOfFame, and only while awake.
            if (monitor.Station.Kind == StationKind.Hall) { if (monitor.Awake) hub.GetComponent<HubHallOfFame>().RefreshDisplay(); else Sleep(monitor); return; }
            // The open monitor always draws, even if its Awake flag lags behind.
            if (monitor != active && !monitor.Awake) { Sleep(monitor); return; }
            monitor.Sleeping = false;
            monitor.RenderCount++;
            // The rules list is destroyed by Clear, so its scroll position (1 is the top in
            // Unity's normalized units) is saved first and restored after layout.
            float rulesScroll = 1f;
            foreach (ScrollRect scroll in monitor.Content.GetComponentsInChildren<ScrollRect>())
                if (scroll.name == "Rules") rulesScroll = scroll.verticalNormalizedPosition;
            HubUI.Clear(monitor.Content);
            RectTransform root = monitor.Content;
            HubUI.Fill(root, "Background", 0f, 0f, HubUI.W, HubUI.H, HubUI.Back);
            HubUI.Fill(root, "TopLine", 0f, 0f, HubUI.W, 3f, HubUI.Gold);
            StationKind kind = monitor.Station.Kind;
            // Only the open station's monitor is clickable; every other monitor draws a read-only
            // idle view, and click handlers check this captured flag.
            bool interactive = IsOpen && monitor == active;
            // When open, the Players station falls through to the crew editor; when idle, it shows
            // the lobby board.
            if (kind == StationKind.Players && !interactive)
            {
                LobbyBoard(root);
                return;
            }
            if (kind == StationKind.Training)
            {
                TrainingScreen(root, interactive);
                return;
            }
            if (kind == StationKind.Items)
            {
                ItemGiverScreen(root, interactive);
                return;
            }
            // The Survivor skills tab is offered only once the chosen survivor is unlocked. Run
            // and Players get no tabs, Queue gets three, and any other kind gets TRAINING and
            // FÄHIGKEITEN.
            string[] tabs = kind == StationKind.Survivor ? (SurvivorUnlocked(chosen) ? new[] { "CHARAKTER", "FÄHIGKEITEN" } : new[] { "CHARAKTER" }) :
                kind == StationKind.Run ? new string[0] : kind == StationKind.Queue ? new[] { "ITEMS", "DEINE QUEUE", "LOADOUTS" } :
                kind == StationKind.Players ? new string[0] : new[] { "TRAINING", "FÄHIGKEITEN" };
            // Tabs share 1396 units of width. Example: three Queue tabs get 465.33 each, drawn
            // 443.33 wide at x 22, 487.33 and 952.67.
            for (int i = 0; i < tabs.Length; ++i)
            {
                // A copy per iteration, because a C# for loop variable is shared by every closure
                // made inside it.
                int selected = i;
                // The Survivor skills tab is drawn disabled while the chosen survivor is locked.
                bool enabled = !(kind == StationKind.Survivor && i == 1 && !SurvivorUnlocked(chosen));
                HubUI.Button(root, "tab-" + i, tabs[i], 22f + i * (1396f / tabs.Length), 20f, 1396f / tabs.Length - 22f, 58f,
                    delegate { if (interactive && enabled) { tab = selected; SetInitialDetail(); Render(active); } }, (interactive ? tab : 0) == i, enabled);
            }
            // The Run layout has no tab row, so its divider and choices area start higher and run
            // taller.
            HubUI.Fill(root, "Divider", 846f, kind == StationKind.Run ? 24 : 102, 2f, kind == StationKind.Run ? 668 : 590, HubUI.Edge);
            if (interactive) DrawDetails(root); else IdleDetails(root, kind);
            RectTransform choices = HubUI.Rect(root, "Choices", 24f, kind == StationKind.Run ? 24 : 104, 800f, kind == StationKind.Run ? 668 : 590);
            switch (kind)
            {
                case StationKind.Survivor: if ((interactive ? tab : 0) == 0) Characters(choices, interactive); else Skills(choices, interactive); break;
                case StationKind.Run: Rules(choices, interactive); break;
                case StationKind.Players: Crew(choices, interactive); break;
                case StationKind.Queue: Queue(choices, interactive); break;
                case StationKind.Training: Training(choices, interactive); break;
            }
            // Layout is forced first so the new scroll content has its final size before the saved
            // position is applied.
            if (kind == StationKind.Run)
            {
                Canvas.ForceUpdateCanvases();
                foreach (ScrollRect scroll in root.GetComponentsInChildren<ScrollRect>())
                    if (scroll.name == "Rules") scroll.verticalNormalizedPosition = rulesScroll;
            }
            HubUI.Fill(root, "FooterLine", 22f, 712f, 1396f, 1f, HubUI.Edge);
            HubUI.Text(root, "Status", interactive ? Status() : "INTERAKTIVES TERMINAL", 26f, 718f, 1020f, 25f, 18f, HubUI.Muted);
            // Survivor confirm needs an unlocked survivor, and Queue is always confirmable, even
            // with an empty queue.
            bool confirmEnabled = kind != StationKind.Survivor || SurvivorUnlocked(chosen);
            if (kind == StationKind.Queue) confirmEnabled = true;
            if (kind == StationKind.Run) HubUI.Text(root, "PlatformReadyHint", "ZUM START AUF DER PLATTFORM SAMMELN", 400f, 740f, 650f, 48f, 20f, HubUI.Muted, TextAlignmentOptions.Right);
            // The invite button is enabled only when the platform lobby manager reports invites as
            // possible.
            if (kind == StationKind.Players) HubUI.Button(root, "invite", "EINLADEN", 554f, 748f, 290f, 42f, delegate { if (interactive) hub.Invite(); }, false, RoR2.PlatformSystems.lobbyManager.CanInvite());
            HubUI.Button(root, "confirm", "BESTÄTIGEN", 1086f, 734f, 330f, 56f, delegate { if (interactive) Confirm(); }, true, confirmEnabled);
        }

        /// <summary>
        /// Footer text for the open station. A locked survivor shows its unlock route here, Run
        /// shows nothing, and Queue shows totals plus any notice.
        /// </summary>
        private string Status()
        {
            if (CurrentStation == StationKind.Survivor) return SurvivorUnlocked(chosen) ? "AUSWAHL WIRD ERST BEIM BESTÄTIGEN ÜBERNOMMEN" : Unlock(chosen ? chosen.unlockableDef : null);
            if (CurrentStation == StationKind.Run) return string.Empty;
            // Example: 12 items in 3 entries, 2 of them looping, with a notice, gives "QUEUE: 12
            // ITEMS · 3 EINTRÄGE · LOOP: 2   ·   Loadout gespeichert".
            if (CurrentStation == StationKind.Queue) return QueueTotals() + (queueNotice.Length > 0 ? "   ·   " + queueNotice : string.Empty);
            return "ÄNDERUNGEN MIT BESTÄTIGEN ÜBERNEHMEN";
        }

        /// <summary>
        /// Idle monitors show only a title and a fixed description; a Survivor monitor shows the
        /// chosen survivor's own name and description instead.
        /// </summary>
        private void IdleDetails(Transform root, StationKind kind)
        {
            HubUI.Text(root, "IdleTitle", kind == StationKind.Survivor && chosen ? T(chosen.displayNameToken) : Title(kind), 884f, kind == StationKind.Run ? 34 : 114, 500f, 70f, 32f, HubUI.Gold);
            HubUI.Paragraph(root, "IdleDescription", kind == StationKind.Survivor && chosen ? T(chosen.descriptionToken) : kind == StationKind.Run ? "Schwierigkeit und Artefakte\n\nLobby-Abstimmung und Missionsbereitschaft." : kind == StationKind.Queue ? "Items auswählen und die Reihenfolge für deinen nächsten Run vorbereiten." : kind == StationKind.Players ? "Spieler anzeigen, Freunde einladen und die Lobby verwalten." : "Fähigkeiten am unsterblichen Trainingsziel ausprobieren.", 884f, kind == StationKind.Run ? 130 : 210, 500f, kind == StationKind.Run ? 540 : 460, 23f);
        }

        private static string Title(StationKind kind)
        {
            return kind == StationKind.Run ? "MISSIONSKONTROLLE" : kind == StationKind.Survivor ? "AUSRÜSTUNG" : kind == StationKind.Players ? "LOBBY" : kind == StationKind.Queue ? "COMMAND QUEUE" : "TRAINING";
        }

        /// <summary>
        /// Draws the detail pane from the detail fields. With an icon, the title sits beside it and
        /// the text starts lower. The description height leaves room for the queue add button (down
        /// to 620) or for the artifact code panel (down to 420); otherwise it runs to 684. Example:
        /// an item on the Queue station starts the text at 230 and gives it 390 units of height.
        /// </summary>
        private void DrawDetails(Transform root)
        {
            float textTop = CurrentStation == StationKind.Run ? 32 : 112;
            if (detailIcon || detailTexture)
            {
                HubUI.Icon(root, "detail-icon", detailIcon, detailTexture, 888f, textTop, 94f);
                HubUI.Text(root, "DetailTitle", detailTitle, 1002f, textTop + 4f, 384f, 110f, 30f, HubUI.Gold);
                textTop = CurrentStation == StationKind.Run ? 150 : 230;
            }
            else
            {
                HubUI.Text(root, "DetailTitle", detailTitle, 884f, textTop, 500f, 96f, 30f, HubUI.Gold);
                textTop = CurrentStation == StationKind.Run ? 138 : 218;
            }
            HubUI.Paragraph(root, "DetailDescription", detailBody, 880f, textTop, 512f, selectedItem && CurrentStation == StationKind.Queue ? 620f - textTop : artifactDetail && CurrentStation == StationKind.Run ? 420f - textTop : 684f - textTop, 23f);
            if (artifactDetail && CurrentStation == StationKind.Run) ArtifactCodes.Draw(root, artifactDetail);
            if (selectedItem && CurrentStation == StationKind.Queue)
            {
                ItemDef item = selectedItem;
                // The add button is enabled by HubQueue.CanAdd. The handler merges into the last
                // entry when it holds the same pickup, adding 5 with left shift held and 1
                // otherwise.
                HubUI.Button(root, "add-item", "ZUR QUEUE HINZUFÜGEN", 890f, 648f, 494f, 48f, delegate
                {
                    string pickup = HubQueue.PickupName(item);
                    QueueDraft previous = queue.Count > 0 && queue[queue.Count - 1].Pickup == pickup ? queue[queue.Count - 1] : null;
                    int amount = Input.GetKey(KeyCode.LeftShift) ? 5 : 1;
                    // Gleiches Item direkt dahinter wird zusammengefasst, sonst neuer Eintrag.
                    // Dadurch ergeben sich LOOP-Segmente: 9× Linsen, 3× Schild, dann LOOP Kaffee + Dreizack.
                    if (previous != null) previous.Count += amount;
                    else queue.Add(new QueueDraft { Pickup = pickup, Count = amount });
                    // The draft no longer equals its source preset, so the preset link is cleared.
                    draftPreset = string.Empty;
                    Render(active);
                }, false, HubQueue.CanAdd(item));
            }
        }

        /// <summary>
        /// Fills the detail pane for the chosen survivor. A locked survivor shows only how to
        /// unlock it, or which expansion it needs and whether the lobby has it on, and the method
        /// returns. An unlocked survivor gets base stats and, where the language has one, its log
        /// entry.
        /// </summary>
        private void CharacterDetail()
        {
            detailIcon = null;
            CharacterBody body = chosen ? chosen.bodyPrefab.GetComponent<CharacterBody>() : null;
            detailTexture = body ? body.portraitIcon : null;
            detailTitle = chosen ? T(chosen.displayNameToken) : "CHARAKTER";
            detailBody = chosen ? T(chosen.descriptionToken) : string.Empty;
            if (chosen && !SurvivorUnlocked(chosen))
            {
                RoR2.ExpansionManagement.ExpansionDef expansion = chosen.GetRequiredExpansion();
                detailBody = chosen.unlockableDef ? Unlock(chosen.unlockableDef) :
                    (expansion ? "Benötigt " + T(expansion.nameToken) + "." : "Noch nicht freigeschaltet.");
                if (expansion && !ExpansionOn(chosen)) detailBody += "\n\n" + T(expansion.nameToken) + " muss für diese Lobby aktiviert sein.";
                return;
            }
            if (body)
            {
                // "0" prints whole numbers and "0.#" at most one decimal, so a base damage of 12.5
                // shows as "12.5" and 12 as "12".
                detailBody += "\n\n<color=#d5bd80>BASISWERTE</color>\nLeben: " + body.baseMaxHealth.ToString("0") + "   Schaden: " + body.baseDamage.ToString("0.#") + "\nTempo: " + body.baseMoveSpeed.ToString("0.#") + "   Rüstung: " + body.baseArmor.ToString("0");
                // The log token is derived from the body name token. Example: "X_BODY_NAME"
                // becomes "X_BODY_LORE". A lookup that returns the token unchanged counts as
                // missing.
                string nameToken = body.baseNameToken.Replace("_NAME", "_LORE");
                string lore = T(nameToken);
                if (lore != nameToken && lore.Length > 0) detailBody += "\n\n<color=#d5bd80>LOGBUCH</color>\n" + lore;
            }
            if (chosen && !SurvivorUnlocked(chosen)) detailBody += "\n\n" + Unlock(chosen.unlockableDef);
        }

        /// <summary>
        /// Shows a survivor without applying it. The tab goes back to 0 because the skills tab
        /// depends on the survivor, and the draft loadout keeps its skills until the user changes
        /// them.
        /// </summary>
        public void PreviewSurvivor(SurvivorDef survivor)
        {
            chosen = survivor;
            tab = 0;
            CharacterDetail();
            if (active != null) Render(active);
        }

        /// <summary>
        /// Draws the survivor grid, 6 per row on a 128 by 124 pitch, skipping missing and hidden
        /// defs. Locked survivors are shown with a lock but can still be previewed. The name below
        /// the grid sits under its last row, capped at 526. Example: 14 shown survivors make 3
        /// rows, 372 units, so the name goes to 380.
        /// </summary>
        private void Characters(Transform root, bool edit)
        {
            int index = 0;
            foreach (SurvivorDef def in SurvivorCatalog.orderedSurvivorDefs)
            {
                if (!def || def.hidden) continue;
                CharacterBody body = def.bodyPrefab ? def.bodyPrefab.GetComponent<CharacterBody>() : null;
                float x = (index % 6) * 128f;
                float y = (index / 6) * 124f;
                HubUI.Icon(root, "survivor-" + def.cachedName, null, body ? body.portraitIcon : null, x, y, 110f,
                    delegate { if (edit) PreviewSurvivor(def); }, def == chosen, !SurvivorUnlocked(def));
                ++index;
            }
            float rows = ((index + 5) / 6) * 124f;
            HubUI.Text(root, "Selected", chosen ? T(chosen.displayNameToken) : string.Empty, 2f, Mathf.Min(526, rows + 8f), 760f, 45f, 30f, HubUI.Gold);
        }

        private SkillLocator Locator()
        {
            // Returns null when no survivor or body prefab exists; both callers stop on null.
            return chosen && chosen.bodyPrefab ? chosen.bodyPrefab.GetComponent<SkillLocator>() : null;
        }

        /// <summary>
        /// Previews one skill variant and, if unlocked, writes it into the draft loadout. The slot
        /// index is the position in the skill list that Skills enumerates, and invalid slot or
        /// variant indices are ignored. A locked variant only shows its unlock text and leaves the
        /// draft unchanged.
        /// </summary>
        public void PreviewSkill(int slot, uint index)
        {
            if (!SurvivorUnlocked(chosen)) return;
            SkillLocator locator = Locator();
            if (!locator) return;
            // The same fallback as Skills, so slot numbers refer to the same list in both methods.
            GenericSkill[] skills = locator.AllSkills ?? locator.GetComponents<GenericSkill>();
            if (slot < 0 || slot >= skills.Length) return;
            GenericSkill skill = skills[slot];
            if (index >= skill.skillFamily.variants.Length) return;
            SkillFamily.Variant variant = skill.skillFamily.variants[index];
            if (!variant.skillDef) return;
            detailTitle = T(variant.skillDef.skillNameToken);
            detailBody = T(variant.skillDef.skillDescriptionToken) + "\n\n<color=#d5bd80>ABKLINGZEIT:</color> " + variant.skillDef.baseRechargeInterval.ToString("0.##") + " s\n<color=#d5bd80>LADUNGEN:</color> " + variant.skillDef.baseMaxStock;
            detailIcon = variant.skillDef.icon;
            detailTexture = null;
            // BodyCatalog turns the prefab into the body index the loadout manager stores variants
            // under.
            if (!variant.unlockableDef || hub.User.userProfile.HasUnlockable(variant.unlockableDef)) draft.bodyLoadoutManager.SetSkillVariant(BodyCatalog.FindBodyIndex(chosen.bodyPrefab), slot, index);
            else detailBody += "\n\n" + Unlock(variant.unlockableDef);
            if (active != null) Render(active);
        }

        /// <summary>
        /// Draws the loadout tab in one scroll area: an optional passive row, one block per skill
        /// slot, then skins. Variants wrap at 6 per row on a 91 by 90 pitch and skins at 7 per row
        /// on 78. Only unlocked picks are written into the draft, and highlights read the draft, so
        /// they show unconfirmed choices.
        /// </summary>
        private void Skills(Transform root, bool edit)
        {
            if (!SurvivorUnlocked(chosen)) return;
            SkillLocator locator = Locator();
            if (!locator) return;
            BodyIndex bodyIndex = BodyCatalog.FindBodyIndex(chosen.bodyPrefab);
            RectTransform scroll = HubUI.Scroll(root, "Skills", 0f, 0f, 800f, 592f, 780f);
            float y = 6f;
            if (locator.passiveSkill.enabled)
            {
                SkillLocator.PassiveSkill passive = locator.passiveSkill;
                HubUI.Text(scroll, "PassiveLabel", "PASSIV", 8f, y + 12f, 155f, 50f, 21f, HubUI.Muted);
                HubUI.Icon(scroll, "passive", passive.icon, null, 170f, y, 70f, delegate { if (!edit) return; detailTitle = T(passive.skillNameToken); detailBody = T(passive.skillDescriptionToken); detailIcon = passive.icon; detailTexture = null; Render(active); });
                y += 90f;
            }
            int slot = 0;
            foreach (GenericSkill skill in locator.AllSkills ?? locator.GetComponents<GenericSkill>())
            {
                // The slot counter advances before the skip test, so slot numbers stay equal to
                // list positions even when a skill is skipped, which PreviewSkill needs.
                int capturedSlot = slot++;
                if (!skill || !skill.skillFamily || skill.skillFamily.variants.Length == 0) continue;
                string label = skill == locator.primary ? "PRIMÄR" : skill == locator.secondary ? "SEKUNDÄR" : skill == locator.utility ? "UTILITY" : skill == locator.special ? "SPEZIAL" : skill.skillName;
                HubUI.Text(scroll, "slot-label-" + capturedSlot, label, 8f, y + 20f, 155f, 50f, 21f, HubUI.Muted);
                for (uint index = 0; index < skill.skillFamily.variants.Length; ++index)
                {
                    uint selected = index;
                    SkillFamily.Variant variant = skill.skillFamily.variants[index];
                    if (!variant.skillDef) continue;
                    bool unlocked = !variant.unlockableDef || hub.User.userProfile.HasUnlockable(variant.unlockableDef);
                    HubUI.Icon(scroll, "skill-" + capturedSlot + "-" + index, variant.skillDef.icon, null, 170f + (index % 6) * 91f, y + (index / 6) * 90f, 78f,
                        delegate { if (edit) PreviewSkill(capturedSlot, selected); }, draft.bodyLoadoutManager.GetSkillVariant(bodyIndex, capturedSlot) == index, !unlocked);
                }
                // Each slot block is as tall as its rows plus a 10 unit gap. Example: 3 variants
                // make one row, 100 units; 7 variants make two, 190.
                y += Mathf.Ceil((float)skill.skillFamily.variants.Length / 6f) * 90f + 10f;
            }
            HubUI.Text(scroll, "SkinsLabel", "SKINS", 8f, y + 16f, 150f, 40f, 21f, HubUI.Muted);
            SkinDef[] skins = BodyCatalog.GetBodySkins(bodyIndex);
            for (uint index = 0; index < skins.Length; ++index)
            {
                uint selected = index;
                SkinDef skin = skins[index];
                bool unlocked = !skin.unlockableDef || hub.User.userProfile.HasUnlockable(skin.unlockableDef);
                // A locked skin can still be inspected, but only an unlocked one is written into
                // the draft.
                HubUI.Icon(scroll, "skin-" + index, skin.icon, null, 170f + (index % 7) * 78f, y + (index / 7) * 78f, 66f,
                    delegate { if (!edit) return; detailTitle = T(skin.nameToken); detailBody = unlocked ? "Skin für " + T(chosen.displayNameToken) + ". Mit Bestätigen übernehmen." : Unlock(skin.unlockableDef); detailIcon = skin.icon; detailTexture = null; if (unlocked) draft.bodyLoadoutManager.SetSkinIndex(bodyIndex, selected); Render(active); }, draft.bodyLoadoutManager.GetSkinIndex(bodyIndex) == index, !unlocked);
            }
            // Content height covers the skin rows and never drops below the 592 unit viewport.
            scroll.sizeDelta = new Vector2(scroll.sizeDelta.x, Mathf.Max(592f, y + Mathf.Ceil((float)skins.Length / 7f) * 78f + 20f));
        }

        private RuleChoiceDef Choice(RuleDef rule)
        {
            RuleChoiceDef selected;
            // A draft override wins; otherwise the lobby's current choice is shown.
            return rules.TryGetValue(rule.globalIndex, out selected) ? selected : PreGameController.instance.readOnlyRuleBook.GetRuleChoice(rule);
        }

        /// <summary>
        /// Sorts every catalog rule into difficulty, initial karma, expansion toggles, artifact
        /// toggles and other lobby-visible rules, then lays them out top to bottom in one scroll
        /// area. Each section returns or advances y so the next starts below it, and the content
        /// height grows to fit.
        /// </summary>
        private void Rules(Transform root, bool edit)
        {
            float viewportHeight = ((RectTransform)root).rect.height;
            RectTransform scroll = HubUI.Scroll(root, "Rules", 0f, 0f, 800f, viewportHeight, viewportHeight);
            float y = 8f;
            List<RuleDef> expansions = new List<RuleDef>();
            List<RuleDef> artifacts = new List<RuleDef>();
            List<RuleDef> others = new List<RuleDef>();
            RuleDef difficulty = null;
            RuleDef initialKarma = null;
            for (int index = 0; index < RuleCatalog.ruleCount; ++index)
            {
                RuleDef rule = RuleCatalog.GetRuleDef(index);
                // The else-if order matters: every rule starting with "Karma." is taken here, and
                // only the initial level is kept; others never reach the later lists.
                if (rule.globalName == "Difficulty") difficulty = rule;
                else if (rule.globalName.StartsWith("Karma.")) { if (rule.globalName == "Karma.InitialLevel") initialKarma = rule; }
                else if (rule.globalName.StartsWith("Expansions.")) expansions.Add(rule);
                else if (rule.globalName.StartsWith("Artifacts.")) artifacts.Add(rule);
                else if (!rule.hideLobbyDisplay && rule.forceLobbyDisplay) others.Add(rule);
            }
            if (difficulty != null)
            {
                // Klassischer Modus zeigt keine Eclipse-Varianten.
                List<RuleChoiceDef> filtered = new List<RuleChoiceDef>();
                // Choices whose local name contains "Eclipse", in any case, are left out of the
                // difficulty grid.
                foreach (RuleChoiceDef choice in difficulty.choices)
                {
                    if (choice.localName.IndexOf("Eclipse", StringComparison.OrdinalIgnoreCase) < 0) filtered.Add(choice);
                }
                y = ChoiceGrid(scroll, filtered, "SCHWIERIGKEIT", y, edit);
            }
            if (expansions.Count > 0)
            {
                HubUI.Text(scroll, "expansions-label", "DLCs", 8f, y, 750f, 32f, 24f, HubUI.Gold);
                y += 42f;
                int x = 0;
                foreach (RuleDef rule in expansions)
                {
                    ToggleRule(scroll, rule, edit, x * 150f, y, 102f);
                    HubUI.Text(scroll, "expansion-name", T(rule.displayToken), x * 150f, y + 108f, 142f, 60f, 18f, HubUI.Muted, TextAlignmentOptions.Center);
                    ++x;
                }
                // All DLC toggles go in a single row 150 units apart, with their names below; the
                // section is a fixed 180 units tall.
                y += 180f;
            }
            if (artifacts.Count > 0)
            {
                HubUI.Text(scroll, "artifacts-label", "ARTEFAKTE", 8f, y, 750f, 34f, 24f, HubUI.Gold);
                y += 42f;
                int x = 0;
                foreach (RuleDef rule in artifacts)
                {
                    ToggleRule(scroll, rule, edit, (x % 8) * 96f, y + (x / 8) * 98f, 82f);
                    ++x;
                }
                // Example: 17 artifacts make 3 rows, so y advances by 3 × 98 + 18 = 312.
                y += Mathf.Ceil(x / 8f) * 98f + 18f;
            }
            if (initialKarma != null)
            {
                y = ChoiceGrid(scroll, initialKarma.choices, "KARMA", y, edit);
            }
            foreach (RuleDef rule in others) y = ChoiceGrid(scroll, rule.choices, T(rule.displayToken), y, edit);
            // The content is at least as tall as the viewport, so short lists still fill the
            // scroll area.
            scroll.sizeDelta = new Vector2(scroll.sizeDelta.x, Mathf.Max(viewportHeight, y));
        }

        private static string RuleCaption(RuleChoiceDef option)
        {
            // The disabled choice of the initial karma rule gets its own caption; every other
            // choice uses its tooltip name.
            return option.ruleDef.globalName == "Karma.InitialLevel" && option.localName == "KarmaDisabled" ? "Karma aus" : T(option.tooltipNameToken);
        }

        /// <summary>
        /// Draws a titled grid of rule choices, 8 per row on a 96 by 110 pitch, and returns the y
        /// just below it. Choices with a sprite become icons marked locked when unavailable; the
        /// rest become text buttons. Clicks go to PreviewRule. Example: 5 drawn choices return y +
        /// 42 + 110 + 18.
        /// </summary>
        private float ChoiceGrid(Transform parent, IList<RuleChoiceDef> options, string title, float y, bool edit)
        {
            // Empty lists draw nothing, not even the title; if every choice is skipped, the title
            // still appears and 18 units are added.
            if (options.Count == 0) return y;
            HubUI.Text(parent, "group-" + title, title, 8f, y, 750f, 34f, 24f, HubUI.Gold);
            y += 42f;
            int index = 0;
            foreach (RuleChoiceDef option in options)
            {
                if (option.ruleDef.globalName == "ToX.SimulatedPlayers" || option.ruleDef.globalName == "RiskHub.SimulatedPlayers")
                {
                    // For these two simulated-player rules, the choice whose extraData is the int
                    // 1 is not offered.
                    if (option.extraData is int && (int)option.extraData == 1) continue;
                }
                // A choice excluded by default and available in neither single nor multiplayer is
                // not offered.
                if (option.excludeByDefault && !option.availableInSinglePlayer && !option.availableInMultiPlayer) continue;
                // Availability comes from the lobby's resolved mask, not the draft.
                bool available = PreGameController.instance.resolvedRuleChoiceMask[option.globalIndex];
                float x = (index % 8) * 96f;
                float y0 = y + (index / 8) * 110f;
                Sprite lobbyIcon = HubUI.Resolve(option.sprite, option.spriteReference);
                if (lobbyIcon)
                    HubUI.Icon(parent, "rule-choice-" + option.globalIndex, lobbyIcon, null, x, y0, 80f,
                        delegate { if (edit) PreviewRule(option, available); }, Choice(option.ruleDef) == option, !available);
                else
                    HubUI.Button(parent, "rule-choice-" + option.globalIndex, RuleCaption(option), x, y0, 80f, 64f,
                        delegate { if (edit) PreviewRule(option, available); }, Choice(option.ruleDef) == option, true);
                HubUI.Text(parent, "choice-caption", RuleCaption(option), x, y0 + 82f, 90f, 28f, 16f, HubUI.Muted, TextAlignmentOptions.Center);
                // The index counts only drawn choices, so skipped ones leave no gap in the grid.
                ++index;
            }
            return y + Mathf.Ceil(index / 8f) * 110f + 18f;
        }

        /// <summary>
        /// Draws a single icon for a rule with "On" and "Off" choices and flips it on a double
        /// click. Rules lacking either choice are not drawn. Turning on needs the On choice to be
        /// available; turning off is always accepted. Off toggles are dimmed, and unavailable
        /// artifacts get a lock overlay.
        /// </summary>
        private void ToggleRule(Transform parent, RuleDef rule, bool edit, float x, float y, float size)
        {
            RuleChoiceDef on = null;
            RuleChoiceDef off = null;
            foreach (RuleChoiceDef option in rule.choices) { if (option.localName == "On") on = option; else if (option.localName == "Off") off = option; }
            if (on == null || off == null) return;
            // State follows Choice, so a pending draft change already shows as on or off.
            bool enabled = Choice(rule) == on;
            bool available = PreGameController.instance.resolvedRuleChoiceMask[on.globalIndex];
            RuleChoiceDef target = enabled ? off : on;
            Sprite icon = HubUI.Resolve(on.sprite, on.spriteReference);
            HGButton button = HubUI.Icon(parent, "rule-toggle-" + rule.globalIndex, icon, null, x, y, size, delegate
            {
                if (!edit) return;
                // The key includes the rule index, so clicks on two different toggles never
                // combine into one double click.
                bool doubled = DoubleClick("toggle" + rule.globalIndex);
                if (doubled && (available || target == off)) rules[rule.globalIndex] = target;
                RuleDetail(on, available);
                // After a single click, a hint telling whether a double click will switch the rule
                // on or off is appended.
                if (!doubled) detailBody += "\n\n<color=#d5bd80>Doppelklick zum " + (enabled ? "Ausschalten" : "Einschalten") + "</color>";
                Render(active);
            }, enabled, false);
            if (!enabled)
            {
                // An inactive toggles stay visually recognisable without the green/active highlight.
                button.GetComponent<Outline>().effectColor = Color.clear;
                // Together with the cleared outline and grey icon tint, the plain background marks
                // the toggle as off.
                button.GetComponent<Image>().color = HubUI.Back;
                Transform iconRoot = button.transform.Find("Icon");
                if (iconRoot) iconRoot.GetComponent<Image>().color = new Color(0.48f, 0.48f, 0.48f);
            }
            if (!available && rule.globalName.StartsWith("Artifacts.")) HubUI.Lock(button.transform, size);
        }

        /// <summary>
        /// Click memory is static, so it is shared by every instance and every monitor.
        /// </summary>
        private static string lastClickKey = string.Empty;
        private static float lastClickAt;
        /// <summary>
        /// True when the same key was clicked less than 0.45 s before. A successful double click
        /// clears the stored key, so a third quick click starts a new pair. Example: clicks on one
        /// key at 10.0, 10.3 and 10.5 give false, true, false.
        /// </summary>
        private static bool DoubleClick(string key)
        {
            float now = Time.unscaledTime;
            bool doubled = key == lastClickKey && now - lastClickAt < 0.45f;
            lastClickKey = doubled ? string.Empty : key;
            lastClickAt = now;
            return doubled;
        }

        private void PreviewRule(RuleChoiceDef option, bool available)
        {
            // Schwierigkeit wechselt schon beim ersten Klick.
            bool toggle = option.ruleDef.globalName == "Difficulty";
            // Difficulty is chosen on the first click; every other rule choice needs a double
            // click on that same choice.
            bool execute = toggle || DoubleClick("choice" + option.globalIndex);
            // Unavailable choices only show their detail and never enter the draft.
            if (execute && available) rules[option.ruleDef.globalIndex] = option;
            RuleDetail(option, available);
            if (!execute && available) detailBody += "\n\n<color=#d5bd80>Doppelklick zum Auswählen</color>";
            Render(active);
        }

        /// <summary>
        /// Fills the detail pane for a rule choice. artifactDetail follows the choice's
        /// artifactIndex, so DrawDetails adds the code panel only when a def is found. Unavailable
        /// choices add their unlock route or a lobby notice.
        /// </summary>
        private void RuleDetail(RuleChoiceDef option, bool available)
        {
            artifactDetail = ArtifactCatalog.GetArtifactDef(option.artifactIndex);
            detailTitle = RuleCaption(option);
            detailBody = T(option.tooltipBodyToken);
            if (!available) detailBody += "\n\n" + (option.requiredUnlockable ? Unlock(option.requiredUnlockable) : "In dieser Lobby nicht verfügbar.");
            detailIcon = HubUI.Resolve(option.sprite, option.spriteReference);
            detailTexture = null;
        }

        /// <summary>
        /// A user counts as ready only if their vote in the pre-game VoteController has choice
        /// index 0. Without a controller or a vote, the result is false.
        /// </summary>
        private bool LobbyReady(NetworkUser user)
        {
            VoteController votes = PreGameController.instance.GetComponent<VoteController>();
            if (votes)
                for (int index = 0; index < votes.GetVoteCount(); ++index)
                {
                    UserVote vote = votes.GetVote(index);
                    if (vote.networkUserObject == user.gameObject) return vote.voteChoiceIndex == 0;
                }
            return false;
        }

        // Lässt die Lobby-Präsentation auch dann aktualisieren, wenn nur ein Regelwert oder Spielerstatus wechselt.
        private string LobbySignature()
        {
            // The signature combines the language, the global index of every rule's current choice
            // and, for each user, net id, name, survivor name token and ready flag. Example shape:
            // "<language>|12,40,…,|<netId>|<name>|<token>|True;". Any change to one of those parts
            // changes the string.
            string signature = Language.currentLanguageName + "|";
            for (int index = 0; index < RuleCatalog.ruleCount; ++index)
            {
                RuleDef rule = RuleCatalog.GetRuleDef(index);
                RuleChoiceDef selected = PreGameController.instance.readOnlyRuleBook.GetRuleChoice(rule);
                signature += selected.globalIndex + ",";
            }
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (!user) continue;
                SurvivorDef survivor = user.GetSurvivorPreference();
                signature += user.netId + "|" + user.userName + "|" + (survivor ? survivor.displayNameToken : string.Empty) + "|" + LobbyReady(user) + ";";
            }
            return signature;
        }

        private RuleChoiceDef LobbyChoice(RuleDef rule)
        {
            // Reads the live lobby rule book; the board never shows draft choices.
            return PreGameController.instance.readOnlyRuleBook.GetRuleChoice(rule);
        }

        /// <summary>
        /// Fixed 198 by 166 card at y 132 with a title, and then either the choice's icon and
        /// caption or a placeholder when the rule does not exist.
        /// </summary>
        private void LobbyCard(Transform root, string id, string title, RuleChoiceDef choice, float x)
        {
            HubUI.Fill(root, id + "Card", x, 132f, 198f, 166f, HubUI.Panel);
            HubUI.Text(root, id + "Title", title, x + 10f, 142f, 178f, 28f, 20f, HubUI.Gold);
            if (choice != null)
            {
                Sprite icon = HubUI.Resolve(choice.sprite, choice.spriteReference);
                if (icon) HubUI.Icon(root, id + "Icon", icon, null, x + 67f, 179f, 64f);
                HubUI.Text(root, id + "Value", RuleCaption(choice), x + 8f, 249f, 182f, 42f, 22f, HubUI.White, TextAlignmentOptions.Center);
            }
            else HubUI.Text(root, id + "Value", "Nicht vorhanden", x + 8f, 207f, 182f, 60f, 22f, HubUI.Muted, TextAlignmentOptions.Center);
        }

        /// <summary>
        /// Idle lobby board. The left half lists every player in a masked scroll view with
        /// portrait, name, survivor and ready state, and counts them. The right half summarizes
        /// live lobby rules: difficulty, karma, a player-count card if such a rule exists, the
        /// active artifacts and all expansions with their on or off state.
        /// </summary>
        private void LobbyBoard(Transform root)
        {
            HubUI.Text(root, "LobbyTitle", "LOBBY", 44f, 24f, 1300f, 74f, 52f, HubUI.Gold);
            HubUI.Text(root, "PlayersTitle", "SPIELER", 44f, 100f, 650f, 30f, 23f, HubUI.Gold);
            HubUI.Fill(root, "LobbyDivider", 718f, 102f, 2f, 656f, HubUI.Edge);

            // Rows are 124 apart, and each 112 unit panel leaves a 12 unit gap.
            const float rowHeight = 124f;
            RectTransform viewport = HubUI.Rect(root, "PlayerViewport", 44f, 142f, 650f, 548f);
            viewport.gameObject.AddComponent<RectMask2D>();
            RectTransform list = HubUI.Rect(viewport, "PlayerList", 0f, 0f, 650f, 0f);
            int count = 0;
            int ready = 0;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (!user) continue;
                bool userReady = LobbyReady(user);
                if (userReady) ++ready;
                SurvivorDef survivor = user.GetSurvivorPreference();
                CharacterBody body = survivor ? survivor.bodyPrefab.GetComponent<CharacterBody>() : null;
                float y = count++ * rowHeight;
                // Players without a name get a running number, since count was already incremented
                // for this row.
                string name = string.IsNullOrEmpty(user.userName) ? "Spieler " + count : user.userName;
                HubUI.Fill(list, "PlayerRow" + count, 0f, y, 650f, 112f, HubUI.Panel);
                HubUI.Icon(list, "Portrait" + count, null, body ? body.portraitIcon : null, 12f, y + 12f, 88f);
                HubUI.Text(list, "PlayerName" + count, name + (user == hub.User.currentNetworkUser ? "  (DU)" : string.Empty), 118f, y + 8f, 516f, 40f, 29f, HubUI.White);
                HubUI.Text(list, "Survivor" + count, survivor ? T(survivor.displayNameToken) : "Charakter wird geladen", 118f, y + 48f, 516f, 30f, 23f, HubUI.Muted);
                HubUI.Text(list, "Ready" + count, userReady ? "BEREIT" : "NOCH NICHT BEREIT", 118f, y + 82f, 516f, 24f, 19f, userReady ? new Color(0.4f, 1f, 0.55f) : HubUI.Muted);
            }
            // The last row needs no trailing gap, hence minus 12. Example: 6 players give 744 − 12
            // = 732, taller than the 548 viewport, so the list scrolls.
            list.sizeDelta = new Vector2(650f, Mathf.Max(548, count * rowHeight - 12));
            list.gameObject.AddComponent<HubLobbyScroll>().Initialize(list, viewport);
            // The count turns green only when everyone is ready and at least one player is listed.
            HubUI.Text(root, "LobbyReadyCount", ready + " / " + count + " BEREIT", 44f, 716f, 650f, 42f, 29f, ready == count && count > 0 ? new Color(0.4f, 1f, 0.55f) : HubUI.White);
            HubUI.Text(root, "LobbyHint", "ZUM START AUF DER PLATTFORM SAMMELN", 44f, 765f, 650f, 30f, 20f, HubUI.Muted);

            // Regeln, Multitude/SP-Filter, aktive Artefakte und im Lobby-Stil eingeblendete DLCs.
            const float detailLeft = 760f;
            const float detailWidth = 636f;
            RuleChoiceDef difficulty = null;
            RuleChoiceDef karma = null;
            RuleChoiceDef multitude = null;
            List<RuleChoiceDef> artifacts = new List<RuleChoiceDef>();
            List<RuleDef> expansionSources = new List<RuleDef>();
            // Each rule lands in at most one bucket. Multitude matches either simulated-player
            // rule name or any rule name containing "multitude", and only artifacts currently On
            // are listed.
            for (int index = 0; index < RuleCatalog.ruleCount; ++index)
            {
                RuleDef rule = RuleCatalog.GetRuleDef(index);
                RuleChoiceDef choice = LobbyChoice(rule);
                if (rule.globalName == "Difficulty") difficulty = choice;
                else if (rule.globalName == "Karma.InitialLevel") karma = choice;
                else if (rule.globalName == "RiskHub.SimulatedPlayers" || rule.globalName == "ToX.SimulatedPlayers" ||
                         rule.globalName.IndexOf("multitude", StringComparison.OrdinalIgnoreCase) >= 0)
                    multitude = choice;
                else if (rule.globalName.StartsWith("Artifacts.") && choice.localName == "On") artifacts.Add(choice);
                else if (rule.globalName.StartsWith("Expansions.")) expansionSources.Add(rule);
            }
            LobbyCard(root, "Difficulty", "SCHWIERIGKEIT", difficulty, detailLeft);
            LobbyCard(root, "Karma", "KARMA", karma, detailLeft + 214f);
            if (multitude != null)
                LobbyCard(root, "Multitude", multitude.ruleDef != null && multitude.ruleDef.globalName.EndsWith("SimulatedPlayers") ? "SPIELERZAHL" : "MULTITUDES", multitude, detailLeft + 428f);
            HubUI.Text(root, "ArtifactsTitle", "ARTEFAKTE", detailLeft, 324f, detailWidth, 34f, 25f, HubUI.Gold);
            if (artifacts.Count == 0) HubUI.Text(root, "NoArtifacts", "Keine Artefakte aktiv", detailLeft, 378f, detailWidth, 48f, 24f, HubUI.Muted);
            else
            {
                // Icons shrink to fit more rows into 240 units. Example: 20 artifacts need 3 rows,
                // 240 / 3 − 8 = 72; 30 artifacts need 4 rows and get 52 units. Horizontal spacing
                // stays 79.
                float artifactIcon = Mathf.Min(72f, 240f / Mathf.Ceil(artifacts.Count / 8f) - 8f);
                for (int index = 0; index < artifacts.Count; ++index)
                {
                    RuleChoiceDef choice = artifacts[index];
                    HubUI.Icon(root, "Artifact" + choice.globalIndex, HubUI.Resolve(choice.sprite, choice.spriteReference), null, detailLeft + (index % 8) * 79f, 374f + (index / 8) * (artifactIcon + 8f), artifactIcon);
                }
            }
            HubUI.Text(root, "ExpansionsTitle", "DLCs / ERWEITERUNGEN", detailLeft, 626f, detailWidth, 34f, 25f, HubUI.Gold);
            // Max keeps the divisor at 1 when no expansion exists. Example: 3 expansions get 212
            // unit slots with 74 unit icons centred 69 units in.
            float expansionSlot = detailWidth / Mathf.Max(1, expansionSources.Count);
            float expansionSize = Mathf.Min(74f, expansionSlot - 12f);
            for (int index = 0; index < expansionSources.Count; ++index)
            {
                RuleDef rule = expansionSources[index];
                RuleChoiceDef state = LobbyChoice(rule);
                // The On choice supplies the icon even when the expansion is off, so off
                // expansions are shown dimmed, not hidden.
                RuleChoiceDef on = rule.choices.Find(delegate(RuleChoiceDef c) { return c.localName == "On"; });
                bool expansionOn = state.localName == "On";
                float x = detailLeft + index * expansionSlot;
                Sprite icon = on != null ? HubUI.Resolve(on.sprite, on.spriteReference) : null;
                HGButton button = HubUI.Icon(root, "Expansion" + rule.globalIndex, icon, null, x + (expansionSlot - expansionSize) * 0.5f, 674f, expansionSize);
                if (!expansionOn)
                    foreach (Graphic graphic in button.GetComponentsInChildren<Graphic>()) graphic.color *= new Color(0.4f, 0.4f, 0.4f, 1f);
                HubUI.Text(root, "ExpansionName" + rule.globalIndex, T(rule.displayToken), x, 752f, expansionSlot - 4f, 52f, 16f, expansionOn ? HubUI.White : HubUI.Muted, TextAlignmentOptions.Center);
            }
        }

        /// <summary>
        /// Crew editor for the open Players station: one row per user with portrait, a name button
        /// that shows their detail, and, for a host, a kick button.
        /// </summary>
        private void Crew(Transform root, bool edit)
        {
            RectTransform list = HubUI.Scroll(root, "LobbyPlayers", 0f, 0f, 800f, 590f, NetworkUser.readOnlyInstancesList.Count * 96 + 16);
            float y = 8f;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (!user) continue;
                SurvivorDef survivor = user.GetSurvivorPreference();
                CharacterBody body = survivor ? survivor.bodyPrefab.GetComponent<CharacterBody>() : null;
                // Kicking is offered only on the server, for users other than the local one, and
                // not for users that share the local user's connection.
                bool hostKick = NetworkServer.active && user != hub.User.currentNetworkUser && user.connectionToClient != hub.User.currentNetworkUser.connectionToClient;
                HubUI.Icon(list, "crew-icon", null, body ? body.portraitIcon : null, 0f, y, 74f);
                HubUI.Button(list, "crew-" + user.netId, user.userName + (user == hub.User.currentNetworkUser ? "  (DU)" : string.Empty), 90f, y, hostKick ? 586 : 668, 74f, delegate { if (!edit) return; crewSelection = user; kick = false; detailTitle = user.userName; detailBody = "Charakter: " + (survivor ? T(survivor.displayNameToken) : "—") + "\n\n" + (user == hub.User.currentNetworkUser ? "Dein Spieler." : "Lobby-Mitglied."); detailTexture = body ? body.portraitIcon : null; detailIcon = null; Render(active); }, user == crewSelection);
                // The kick button calls Kick immediately; it does not wait for Confirm.
                if (hostKick) HubUI.Button(list, "kick-" + user.netId, "X", 694f, y + 9f, 58f, 56f, delegate { if (!edit) return; hub.Kick(user); crewSelection = null; kick = false; detailTitle = user.userName; detailBody = "Wird entfernt."; detailTexture = null; detailIcon = null; Render(active); }, kick && user == crewSelection);
                y += 94f;
            }
        }


        private void Training(Transform root, bool edit)
        {
            // Die gewählte Station bestimmt, welcher Bereich gerendert wird. Dadurch
            // bleibt Training eine eigene Interaktionsebene und kein zusätzlicher interner Tab.
        }

        /// <summary>
        /// Refills every skill charge of the local body and zeroes its recharge timer. Nothing
        /// happens without a body.
        /// </summary>
        private void ResetTrainingCooldowns()
        {
            if (!hub.Body) return;
            SkillLocator locator = hub.Body.skillLocator;
            foreach (GenericSkill skill in locator.AllSkills ?? locator.GetComponents<GenericSkill>())
                if (skill) { skill.stock = skill.maxStock; skill.rechargeStopwatch = 0f; }
        }

        /// <summary>
        /// Full-screen training layout: status line, enemy catalogue, portrait of the selected
        /// enemy, amount picker and action buttons. Spawning, clearing, immortality and reset need
        /// a host (interactive and server); resetting cooldowns only needs the monitor to be open.
        /// Every action redraws to show the new state.
        /// </summary>
        private void TrainingScreen(Transform root, bool edit)
        {
            HubTraining training = hub.room.Training;
            // host is false on idle monitors, so their buttons draw disabled.
            bool host = edit && NetworkServer.active;
            HubUI.Text(root, "TrainingName", "TRAININGSRAUM", 24f, 20f, 1300f, 64f, 40f, HubUI.Gold);
            // Update finds this text by its name TrainingState to refresh the status without a
            // full redraw.
            HubUI.Text(root, "TrainingState", TrainingStatus(), 24f, 82f, 1300f, 40f, 23f, HubUI.Muted);

            RectTransform catalog = HubUI.Scroll(root, "EnemyCatalog", 24f, 140f, 870f, 350f, 380f);
            for (int i = 0; i < HubTraining.Choices.Length; ++i)
            {
                int choice = i;
                TrainingChoice option = HubTraining.Choices[i];
                // Unity's bool conversion is false when no body prefab is found, which draws that
                // enemy's button disabled.
                bool available = BodyCatalog.FindBodyPrefab(option.Body);
                HubUI.Button(catalog, "enemy-" + i, option.Name + (option.Boss ? "  ·  BOSS" : string.Empty),
                    (i % 2) * 420f, (i / 2) * 60f, 402f, 52f, delegate { if (!edit) return; trainingChoice = choice; Render(active); }, trainingChoice == i, available);
            }
            TrainingChoice selected = HubTraining.Choices[trainingChoice];
            GameObject prefab = BodyCatalog.FindBodyPrefab(selected.Body);
            CharacterBody body = prefab ? prefab.GetComponent<CharacterBody>() : null;
            HubUI.Icon(root, "TrainingPortrait", null, body ? body.portraitIcon : null, 1020f, 146f, 158f);
            HubUI.Text(root, "TrainingSelected", selected.Name, 930f, 326f, 470f, 70f, 30f, HubUI.Gold, TextAlignmentOptions.Center);
            HubUI.Text(root, "TrainingHelp", "Stationäre Ziele · Keine Beute oder Erfolge\nGegnerverwaltung durch den Host", 930f, 398f, 470f, 84f, 21f, HubUI.Muted, TextAlignmentOptions.Center);

            HubUI.Text(root, "AmountTitle", "MENGE", 24f, 510f, 140f, 40f, 22f, HubUI.Gold);
            int[] amounts = { 1, 3, 6, 12 };
            for (int i = 0; i < amounts.Length; ++i)
            {
                int amount = amounts[i];
                // Buttons sit 140 apart from x 180, and the current amount is highlighted.
                HubUI.Button(root, "amount-" + amount, amount.ToString(), 180 + i * 140, 502f, 122f, 48f,
                    delegate { if (!edit) return; trainingAmount = amount; Render(active); }, trainingAmount == amount);
            }
            // The cap is HubTraining.Limit, as in the status line and footer text.
            HubUI.Button(root, "spawn", "GEGNER SPAWNEN", 24f, 570f, 430f, 60f, delegate { if (!host) return; training.Spawn(trainingChoice, trainingAmount); Render(active); }, false, host && training && training.Count < HubTraining.Limit);
            HubUI.Button(root, "despawn", "ALLE ENTFERNEN", 480f, 570f, 410f, 60f, delegate { if (!host || !training) return; training.Clear(); Render(active); }, false, host);
            HubUI.Button(root, "immortal", hub.room.TrainingImmortal ? "UNSTERBLICH: AN" : "UNSTERBLICH: AUS", 930f, 570f, 470f, 60f, delegate { if (!host) return; hub.room.SetTrainingImmortal(!hub.room.TrainingImmortal); Render(active); }, hub.room.TrainingImmortal, host);
            HubUI.Button(root, "cooldowns", "ABKLINGZEITEN ZURÜCKSETZEN", 24f, 662f, 650f, 64f, delegate { if (edit) ResetTrainingCooldowns(); }, false, edit);
            // Reset also refills the local player's cooldowns after resetting the room.
            HubUI.Button(root, "reset", "TRAINING ZURÜCKSETZEN", 700f, 662f, 700f, 64f, delegate { if (!host || !training) return; training.Reset(); ResetTrainingCooldowns(); Render(active); }, false, host);
            HubUI.Text(root, "TrainingFooter", "RESET: 1 BEETLE · MAXIMAL 12 ZIELE · BESIEGTE ZIELE ERSCHEINEN NACH 5 SEKUNDEN ERNEUT", 24f, 752f, 1380f, 36f, 19f, HubUI.Muted);
        }

        /// <summary>
        /// Example: 3 of 6 targets alive, vulnerable, 3.2 s until respawn gives "3 / 6 ZIELE  (MAX.
        /// " + Limit + ")  ·  VERWUNDBAR  ·  RESPAWN IN 4 s"; CeilToInt rounds 3.2 up to 4.
        /// </summary>
        private string TrainingStatus()
        {
            HubTraining training = hub.room.Training;
            if (!training) return "TRAINING WIRD VORBEREITET";
            if (!training.Occupied) return "TRAININGSRAUM INAKTIV · ZUM TRAINIEREN BETRETEN";
            return training.AliveCount + " / " + training.Count + " ZIELE  (MAX. " + HubTraining.Limit + ")  ·  " + (hub.room.TrainingImmortal ? "UNSTERBLICH" : "VERWUNDBAR") + (training.RespawnRemaining > 0f ? "  ·  RESPAWN IN " + Mathf.CeilToInt(training.RespawnRemaining) + " s" : String.Empty);
        }


        /// <summary>
        /// Totals are summed as long, so large counts over many entries cannot overflow an int. The
        /// filtered count is only computed and shown when a rarity filter is active, and entries
        /// whose pickup resolves to no item never count toward it.
        /// </summary>
        private string QueueTotals()
        {
            long total = 0;
            int loops = 0;
            foreach (QueueDraft entry in queue) { total += entry.Count; if (entry.Loop) loops++; }
            long visible = 0;
            if (rarity > 0)
                foreach (QueueDraft entry in queue)
                {
                    ItemDef def = HubQueue.Item(entry.Pickup);
                    if (def && TierMatches(def)) visible += entry.Count;
                }
            return "QUEUE: " + total + " ITEMS · " + queue.Count + " EINTRÄGE" + (loops > 0 ? " · LOOP: " + loops : string.Empty) + (rarity > 0 ? " · FILTER: " + visible : string.Empty);
        }

        /// <summary>
        /// Maps the rarity filter to item tiers. 6 matches any tier whose name starts with "Void";
        /// 7 matches every tier except NoTier and those already covered; 0 matches everything.
        /// Example: VoidTier2 passes filter 6 and fails filter 7.
        /// </summary>
        private bool TierMatches(ItemDef item)
        {
            switch (rarity)
            {
                case 1: return item.tier == ItemTier.Tier1;
                case 2: return item.tier == ItemTier.Tier2;
                case 3: return item.tier == ItemTier.Tier3;
                case 4: return item.tier == ItemTier.Boss;
                case 5: return item.tier == ItemTier.Lunar;
                case 6: return item.tier.ToString().StartsWith("Void");
                case 7: return item.tier != ItemTier.NoTier && item.tier != ItemTier.Tier1 && item.tier != ItemTier.Tier2 && item.tier != ItemTier.Tier3 && item.tier != ItemTier.Boss && item.tier != ItemTier.Lunar && !item.tier.ToString().StartsWith("Void");
                default: return true;
            }
        }

        // Liefert die aktuell sichtbaren Einträge, damit Loop-Toggle, Reihenfolge und Anzeige zusammenpassen.
        private List<int> VisibleQueue()
        {
            // Returns indices into queue, not positions on screen, so row buttons edit the right
            // entry. Entries whose pickup resolves to no item stay visible under every filter, so
            // they can still be removed.
            List<int> visible = new List<int>();
            for (int index = 0; index < queue.Count; ++index)
            {
                ItemDef def = HubQueue.Item(queue[index].Pickup);
                if (!def || TierMatches(def)) visible.Add(index);
            }
            return visible;
        }

        private bool LoopAll()
        {
            List<int> visible = VisibleQueue();
            // An empty visible list counts as not all looping.
            return visible.Count > 0 && visible.TrueForAll(delegate(int i) { return queue[i].Loop; });
        }

        /// <summary>
        /// Every plan edit ends here: the preset link is dropped and the monitor redrawn.
        /// </summary>
        private void QueueEdited()
        {
            draftPreset = string.Empty; // Entwurf lässt sich von einem Loadout unterscheiden und überschreibt es nicht.
            Render(active);
        }

        /// <summary>
        /// Shows the loop explanation; selectedItem is cleared so the add button and its shortened
        /// text go away.
        /// </summary>
        private void LoopHelp()
        {
            selectedItem = null;
            detailIcon = null;
            detailTexture = null;
            detailTitle = "LOOP-SEGMENTE";
            detailBody = "Jede Seltenheit hat ihre eigene Queue.\n\nEinträge <b>ohne</b> LOOP laufen einmal in ihrer Reihenfolge ab.\nSind sie verbraucht, wiederholen sich die Einträge <color=#5ad8ff>mit LOOP</color> dieser Seltenheit endlos, ebenfalls in Reihenfolge.\n\nBeispiel Weiß: 9× Linsen, 3× Kupferschild, dann LOOP Kaffee + LOOP Dreizack → erst 9 Linsen, dann 3 Schilde, danach immer abwechselnd Kaffee und Dreizack.\n\nLOOP ALLE markiert alle sichtbaren Einträge – das ist das klassische Repeat.\n\nIm Run: SHIFT beim Öffnen einer Essenz halten, um manuell zu wählen.";
        }

        /// <summary>
        /// Queue editor. Tab 2 shows saved loadouts. Otherwise it draws rarity filters, totals, the
        /// auto-pickup toggle and the loop-all toggle, then either the plan list (tab 1) or the
        /// searchable item catalogue. The filter applies to both lists.
        /// </summary>
        private void Queue(Transform root, bool edit)
        {
            if (HubQueue.ForeignQueue) HubUI.Text(root, "foreign", "CommandQueue Remastered ist noch installiert – bitte deinstallieren. Bis dahin bleibt die Hub-Queue im Run passiv.", 8f, 560f, 780f, 40f, 16f, new Color(1f, 0.55f, 0.45f));
            // On idle monitors tab is ignored, so only the catalogue layout is drawn.
            if (edit && tab == 2) { Loadouts(root); return; }
            string[] rarities = { "ALLE", "WEISS", "GRÜN", "ROT", "BOSS", "MOND", "LEERE", "ANDERE" };
            for (int index = 0; index < rarities.Length; ++index)
            {
                int selected = index;
                HGButton button = HubUI.Button(root, "rarity-" + index, rarities[index], index * 96f, 0f, 88f, 38f, delegate { if (edit) { rarity = selected; Render(active); } }, rarity == index);
                // Eight buttons at 88 units need a smaller font than HubUI's default.
                button.GetComponentInChildren<TMP_Text>().fontSize = 17f;
            }
            HubUI.Text(root, "queue-count", QueueTotals(), 8f, 52f, 330f, 40f, 18f, HubUI.Gold);
            HubUI.Button(root, "queue-auto", HubQueue.AutoPickup ? "AUTO: AN" : "AUTO: AUS", 340f, 47f, 200f, 40f, delegate
            {
                if (!edit) return;
                // Auto-pickup is written to HubQueue at once and does not wait for Confirm.
                HubQueue.AutoPickup = !HubQueue.AutoPickup;
                selectedItem = null;
                detailIcon = null;
                detailTexture = null;
                detailTitle = "AUTO-AUFSAMMELN";
                detailBody = (HubQueue.AutoPickup ? "AN" : "AUS") + "\n\nIm Run werden Command-Essenzen automatisch aufgesammelt, sobald du nah genug bist und die Queue für ihre Seltenheit noch ein Item hat. Ohne Menü.\n\nSHIFT halten = nicht automatisch, Essenz normal öffnen und selbst wählen.";
                Render(active);
            }, HubQueue.AutoPickup);
            // all is read before the button is made; the handler sets every visible entry to !all,
            // so a mixed list turns all loops on.
            bool all = LoopAll();
            HubUI.Button(root, "queue-repeat", all ? "LOOP ALLE: AN" : "LOOP ALLE: AUS", 550f, 47f, 222f, 40f, delegate
            {
                if (!edit) return;
                foreach (int i in VisibleQueue()) queue[i].Loop = !all;
                LoopHelp();
                QueueEdited();
            }, all);
            if (edit && tab == 1)
            {
                List<int> visible = VisibleQueue();
                // Rows are 68 apart, and the content height fits every visible row plus 16.
                RectTransform planList = HubUI.Scroll(root, "QueuePlan", 0f, 100f, 800f, 488f, visible.Count * 68 + 16);
                int row = 0;
                foreach (int index in visible)
                {
                    int selected = index;
                    QueueDraft entry = queue[index];
                    ItemDef def = HubQueue.Item(entry.Pickup);
                    float y = row++ * 68f;
                    // Teal-Hervorhebung markiert die Loop-Einträge klar.
                    if (entry.Loop) HubUI.Fill(planList, "loop-bg-" + index, 0f, y, 786f, 62f, new Color(0.2f, 0.5f, 0.62f, 0.18f));
                    HubUI.Icon(planList, "queue-icon-" + index, def ? HubUI.ItemIcon(def) : null, null, 4f, y, 56f, delegate { if (def) ItemDetail(def); });
                    HubUI.Text(planList, "queue-name", (entry.Loop ? "<color=#5ad8ff>LOOP</color>  " : string.Empty) + entry.Count + " × " + HubQueue.Name(entry.Pickup), 74f, y + 7f, 292f, 46f, 20f);
                    // Left shift changes the step from 1 to 5.
                    HubUI.Button(planList, "queue-plus-" + index, "+", 372f, y + 3f, 50f, 46f, delegate { queue[selected].Count += Input.GetKey(KeyCode.LeftShift) ? 5 : 1; QueueEdited(); });
                    // An entry that drops to zero or below is removed. Example: count 3 with shift
                    // gives −2, and the entry disappears.
                    HubUI.Button(planList, "queue-minus-" + index, "−", 426f, y + 3f, 50f, 46f, delegate { queue[selected].Count -= Input.GetKey(KeyCode.LeftShift) ? 5 : 1; if (queue[selected].Count <= 0) queue.RemoveAt(selected); QueueEdited(); });
                    // Moves swap with the neighbour in the full queue, which may be hidden by the
                    // rarity filter; the enable flags also use the full-queue index.
                    HubUI.Button(planList, "queue-up-" + index, "↑", 480f, y + 3f, 50f, 46f, delegate { if (selected > 0) { QueueDraft moved = queue[selected]; queue.RemoveAt(selected); queue.Insert(selected - 1, moved); QueueEdited(); } }, false, index > 0);
                    HubUI.Button(planList, "queue-down-" + index, "↓", 534f, y + 3f, 50f, 46f, delegate { if (selected < queue.Count - 1) { QueueDraft moved = queue[selected]; queue.RemoveAt(selected); queue.Insert(selected + 1, moved); QueueEdited(); } }, false, index < queue.Count - 1);
                    HubUI.Button(planList, "queue-loop-" + index, "LOOP", 592f, y + 3f, 110f, 46f, delegate { queue[selected].Loop = !queue[selected].Loop; LoopHelp(); QueueEdited(); }, entry.Loop);
                    HubUI.Button(planList, "queue-del-" + index, "✕", 708f, y + 3f, 50f, 46f, delegate { queue.RemoveAt(selected); QueueEdited(); });
                }
                if (visible.Count == 0) HubUI.Text(planList, "empty", "Noch leer. Items im Reiter ITEMS auswählen und hinzufügen.", 12f, 12f, 700f, 60f, 20f, HubUI.Muted);
                return;
            }

            HubUI.Text(root, "search-label", "SUCHE", 8f, 100f, 100f, 38f, 20f, HubUI.Muted);
            // Typing only refills the list through FillItems, so the input field keeps focus.
            TMP_InputField searchInput = HubUI.Input(root, "Search", search, 112f, 94f, 660f, 42f, delegate(string value) { search = value; FillItems(); });
            searchInput.interactable = edit;
            queueItems = HubUI.Scroll(root, "ItemList", 0f, 148f, 800f, 440f, 800f);
            queueListHeight = 440f;
            FillItems();
        }

        // Das Eingabefeld invalidiert die Liste. Deshalb nur deren Einträge neu erzeugen, nicht den Fokus am ganzen Monitor.
        private void FillItems()
        {
            // Lists every item that can be queued, passes the rarity filter and contains the
            // search text in its translated name, 8 per row on a 96 pitch, with the outline tinted
            // by tier colour. Clicks only open item detail while the Queue station is open.
            if (!queueItems) return;
            HubUI.Clear(queueItems);
            int shown = 0;
            // Idle monitors stop after 40 icons; the open Queue station lists every match.
            bool visible = !IsOpen || CurrentStation != StationKind.Queue;
            foreach (ItemDef def in ItemCatalog.allItemDefs)
            {
                if (!HubQueue.CanAdd(def) || !TierMatches(def) || T(def.nameToken).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                int column = shown % 8;
                int row = shown / 8;
                HGButton icon = HubUI.Icon(queueItems, "item-" + def.name, HubUI.ItemIcon(def), null, 4f + column * 96f, 6f + row * 96f, 78f, delegate { if (!IsOpen || CurrentStation != StationKind.Queue) return; ItemDetail(def); });
                ItemTierDef itemTier = ItemTierCatalog.GetItemTierDef(def.tier);
                if (itemTier) icon.GetComponent<Outline>().effectColor = ColorCatalog.GetColor(itemTier.colorIndex);
                shown++;
                if (visible && shown >= 40) break;
            }
            // Example: 41 matches make 6 rows, 6 × 96 + 16 = 592, taller than the 440 viewport.
            queueItems.sizeDelta = new Vector2(queueItems.sizeDelta.x, Mathf.Max(queueListHeight, Mathf.Ceil(shown / 8f) * 96f + 16f));
        }

        /// <summary>
        /// Detail text for a preset: total item count, the survivors using it as their default,
        /// then one line per entry. Example: entries 9 × A and looping 2 × B give "11 ITEMS", then
        /// both lines.
        /// </summary>
        private void PresetDetail(QueuePresetData preset)
        {
            selectedItem = null;
            detailIcon = null;
            detailTexture = null;
            detailTitle = preset.Name;
            long total = 0;
            string list = string.Empty;
            foreach (QueueEntryData e in preset.Entries) { list += (e.Loop ? "<color=#5ad8ff>LOOP</color> " : string.Empty) + e.Count + " × " + HubQueue.Name(e.Pickup) + "\n"; total += e.Count; }
            List<string> defaultFor = HubQueue.SurvivorsUsing(preset.Id);
            detailBody = total + " ITEMS" + (defaultFor.Count > 0 ? "\n<color=#d5bd80>Standard für: " + string.Join(", ", defaultFor.ToArray()) + "</color>" : string.Empty) + "\n\n" + list;
        }

        /// <summary>
        /// Saved loadout manager. It saves the draft under the typed name, or a timestamped default
        /// name, lists all presets and, for the selected one, offers set or remove default for the
        /// chosen survivor, a two-click delete, and load. Loading only replaces the draft queue; it
        /// takes effect with Confirm.
        /// </summary>
        private void Loadouts(Transform root)
        {
            HubUI.Text(root, "preset-label", "NAME", 6f, 6f, 96f, 36f, 21f, HubUI.Muted);
            HubUI.Input(root, "PresetName", presetName, 108f, 0f, 426f, 44f, delegate(string value) { presetName = value; });
            HubUI.Button(root, "preset-save", "SPEICHERN", 550f, 0f, 220f, 44f, delegate
            {
                // An empty or whitespace name becomes "Loadout" plus the current day, month and
                // time; other names are trimmed.
                string name = string.IsNullOrWhiteSpace(presetName) ? "Loadout " + DateTime.Now.ToString("dd.MM. HH:mm") : presetName.Trim();
                // SavePreset returns the id of the saved preset, which becomes both the list
                // selection and the draft's source.
                presetSelection = HubQueue.SavePreset(name, queue);
                draftPreset = presetSelection;
                queueNotice = "Loadout gespeichert";
                QueuePresetData saved = HubQueue.Preset(presetSelection);
                if (saved != null) PresetDetail(saved);
                detailBody = "Gespeichert (gleicher Name überschreibt).\n\n" + detailBody;
                Render(active);
            });
            List<QueuePresetData> presets = HubQueue.Presets;
            RectTransform list = HubUI.Scroll(root, "Loadouts", 0f, 66f, 800f, 440f, presets.Count * 70 + 12);
            int row = 0;
            foreach (QueuePresetData preset in presets)
            {
                string capturedId = preset.Id;
                List<string> defaultFor = HubQueue.SurvivorsUsing(capturedId);
                HubUI.Button(list, "preset-" + capturedId, preset.Name + (defaultFor.Count > 0 ? "   <size=70%><color=#d5bd80>★ " + string.Join(", ", defaultFor.ToArray()) + "</color></size>" : string.Empty), 8f, row++ * 68f + 4f, 746f, 54f,
                    delegate { presetSelection = capturedId; deleteArmed = string.Empty; presetName = preset.Name; PresetDetail(preset); Render(active); }, presetSelection == capturedId);
            }
            if (presets.Count == 0) HubUI.Text(list, "none", "Noch keine Loadouts. Stelle unter DEINE QUEUE etwas zusammen und speichere es hier.", 12f, 12f, 720f, 60f, 20f, HubUI.Muted);

            // The selection is resolved on every redraw; the button handlers below capture this
            // pass's selected and isDefault values.
            QueuePresetData selected = HubQueue.Preset(presetSelection);
            string chosenName = chosen ? T(chosen.displayNameToken).ToUpperInvariant() : "CHARAKTER";
            // Reichweite je Charakter: Standard für alle Charaktere (generisch) und Standard für einen.
            bool isDefault = selected != null && chosen && HubQueue.DefaultFor(chosen) == selected.Id;
            // The button toggles the selected preset as the chosen survivor's default. Nothing
            // happens without both a selection and a survivor.
            HGButton defaultButton = HubUI.Button(root, "preset-default", isDefault ? "★ STANDARD ENTFERNEN" : "★ STANDARD FÜR " + chosenName, 0f, 530f, 316f, 48f, delegate
            {
                if (selected == null || chosen == null) return;
                HubQueue.SetDefault(chosen, isDefault ? string.Empty : selected.Id);
                PresetDetail(selected);
                detailBody = (isDefault ? "Kein Standard mehr für " + chosenName : "Standard für " + chosenName + ": wird bei jedem Lobbybesuch und Rundenstart mit diesem Charakter automatisch geladen.") + "\n\n" + detailBody;
                Render(active);
            }, isDefault, selected != null && chosen != null);
            defaultButton.GetComponentInChildren<TMP_Text>().fontSize = 18f;
            HubUI.Button(root, "preset-delete", deleteArmed == presetSelection && selected != null ? "WIRKLICH?" : "LÖSCHEN", 330f, 530f, 206f, 48f, delegate
            {
                if (selected == null) return;
                // First click only arms the delete and shows "WIRKLICH?"; a second click on the
                // same preset deletes it.
                if (deleteArmed != selected.Id) { deleteArmed = selected.Id; Render(active); return; }
                HubQueue.DeletePreset(selected.Id);
                deleteArmed = string.Empty;
                presetSelection = string.Empty;
                detailTitle = "GELÖSCHT";
                detailBody = selected.Name + " wurde entfernt.";
                Render(active);
            }, deleteArmed == presetSelection && selected != null, selected != null);
            HubUI.Button(root, "preset-load", "LADEN", 550f, 530f, 220f, 48f, delegate
            {
                if (selected == null) return;
                queue.Clear();
                // Plan expands the preset into draft entries; draftPreset marks the draft as
                // coming from it until the next edit.
                queue.AddRange(HubQueue.Plan(selected));
                draftPreset = selected.Id;
                queueNotice = "Loadout vorgemerkt";
                PresetDetail(selected);
                detailBody = "Mit BESTÄTIGEN übernehmen.\n\n" + detailBody;
                Render(active);
            }, true, selected != null);
        }

        /// <summary>
        /// Selecting an item makes DrawDetails show the add button for it.
        /// </summary>
        private void ItemDetail(ItemDef item)
        {
            selectedItem = item;
            detailTitle = T(item.nameToken);
            detailBody = T(item.descriptionToken) + "\n\n<color=#d5bd80>ZUR QUEUE HINZUFÜGEN</color>\nSHIFT = 5 Stück. Gleiches Item direkt hintereinander wird zusammengefasst, sonst entsteht ein neuer Eintrag (für Loop-Segmente).\nBestätige anschließend die fertige Queue.";
            detailIcon = HubUI.ItemIcon(item);
            detailTexture = null;
            Render(active);
        }

        /// <summary>
        /// True only if the draft still equals its source preset in length, order, pickup, count
        /// and loop flag. If no preset resolves, the result is false.
        /// </summary>
        private bool DraftMatchesPreset()
        {
            QueuePresetData preset = HubQueue.Preset(draftPreset);
            if (preset == null || preset.Entries.Count != queue.Count) return false;
            for (int i = 0; i < queue.Count; ++i)
            {
                QueueDraft entry = queue[i];
                QueueEntryData saved = preset.Entries[i];
                if (entry.Pickup != saved.Pickup || entry.Count != saved.Count || entry.Loop != saved.Loop) return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the open station's draft and closes. Survivor needs an unlocked survivor and
        /// applies survivor and loadout together; Run casts one vote per changed rule; Queue stores
        /// the draft queue. Close then rereads every draft from the applied state.
        /// </summary>
        public void Confirm()
        {
            if (!IsOpen) return;
            StationKind kind = CurrentStation;
            if (kind == StationKind.Survivor)
            {
                if (!SurvivorUnlocked(chosen)) return;
                hub.ApplySelection(chosen, draft);
            }
            else if (kind == StationKind.Run)
            {
                foreach (KeyValuePair<int, RuleChoiceDef> selected in rules) hub.Vote(selected.Value);
            }
            else if (kind == StationKind.Queue)
            {
                // The preset id is kept only while the draft is unchanged, so edited queues are
                // not stored as that preset.
                string keep = DraftMatchesPreset() ? draftPreset : string.Empty;
                // Passed as true when the queue is empty, or when the kept preset is the chosen
                // survivor's default.
                bool explicitQueue = queue.Count == 0 || (keep.Length > 0 && chosen != null && HubQueue.DefaultFor(chosen) == keep);
                HubQueue.SetQueue(queue, keep, explicitQueue);
            }
            else if (kind == StationKind.Training && resetCooldowns)
            {
                foreach (GenericSkill skill in hub.Body.skillLocator.AllSkills) if (skill) skill.stock = skill.maxStock;
            }
            else if (kind == StationKind.Players && kick && crewSelection)
            {
                hub.Kick(crewSelection);
            }
            Close();
        }

        public HubMonitor GetMonitor(StationKind kind)
        {
            HubMonitor monitor;
            // Returns null for kinds without a monitor.
            return monitors.TryGetValue(kind, out monitor) ? monitor : null;
        }

        /// <summary>
        /// Test inventory screen. Three tabs each reset group and selection. A search field refills
        /// only the list, group filters appear for the catalogue tabs, and a saved scroll offset is
        /// restored after a rebuild. The right pane shows the selection with buttons that each send
        /// HubTestItems.Request with their own first argument and amount. The FERTIG button closes
        /// the station.
        /// </summary>
        private void ItemGiverScreen(Transform root, bool edit)
        {
            HubUI.Text(root, "ItemGiverTitle", "TESTINVENTAR", 24f, 18f, 700f, 52f, 32f, HubUI.Gold);
            HubUI.Button(root, "giver-items", "ITEMS", 24f, 80f, 258f, 46f, delegate { giverTab = 0; giverGroup = -1; giverItem = null; giverEquipment = null; Render(active); }, giverTab == 0);
            HubUI.Button(root, "giver-equipment", "AUSRÜSTUNGEN", 295f, 80f, 258f, 46f, delegate { giverTab = 1; giverGroup = -1; giverItem = null; giverEquipment = null; Render(active); }, giverTab == 1);
            HubUI.Button(root, "giver-inventory", "INVENTAR", 566f, 80f, 258f, 46f, delegate { giverTab = 2; giverGroup = -1; giverItem = null; giverEquipment = null; Render(active); }, giverTab == 2);
            HubUI.Input(root, "GiverSearch", giverSearch, 24f, 142f, 800f, 42f, delegate(string value) { giverSearch = value; FillGiver(); });
            if (giverTab < 2) GiverGroupButtons(root);
            giverItems = giverTab < 2 ? HubUI.Scroll(root, "GiverCatalog", 24f, 242f, 800f, 442f, 442f) : HubUI.Scroll(root, "GiverCatalog", 24f, 196f, 800f, 488f, 488f);
            FillGiver();
            if (keptScroll >= 0f && giverItems)
            {
                Vector2 position = giverItems.anchoredPosition;
                // The offset is clamped to the largest reachable scroll, content height minus
                // viewport. Example: content 900, viewport 442, saved 600 gives min(600, 458) =
                // 458.
                giverItems.anchoredPosition = new Vector2(position.x, Mathf.Min(keptScroll, Mathf.Max(0f, giverItems.sizeDelta.y - (giverTab < 2 ? 442f : 488f))));
            }
            keptScroll = -1f;
            HubUI.Fill(root, "GiverDivider", 846f, 80f, 2f, 610f, HubUI.Edge);
            Sprite selected = giverItem ? HubUI.ItemIcon(giverItem) : giverEquipment ? EquipmentIcon(giverEquipment) : null;
            HubUI.Icon(root, "giver-selected", selected, null, 884f, 88f, 94f);
            string title = giverItem ? T(giverItem.nameToken) : giverEquipment ? T(giverEquipment.nameToken) : "ITEM WÄHLEN";
            HubUI.Text(root, "GiverSelection", title, 990f, 88f, 400f, 110f, 29f, HubUI.Gold);
            string body = giverItem ? T(giverItem.descriptionToken) : giverEquipment ? T(giverEquipment.descriptionToken) :
                giverTab == 2 ? "Dein aktuelles Inventar. Wähle ein Item, um es zu reduzieren oder ganz zu entfernen, oder deine Ausrüstung, um sie abzulegen." :
                "Alle erhältlichen Items und Ausrüstungen, nach Seltenheit sortiert, einschließlich Mod-Inhalten. Verbrauchte Varianten und interne Einträge sind ausgeblendet.\n\nNur für dein temporäres Hub-Inventar. Keine Erfolge oder Freischaltungen. Beim Rundenstart wird das Testinventar für alle entfernt.";
            HubUI.Paragraph(root, "GiverDescription", body, 884f, 212f, 506f, 326f, 22f);
            if (giverTab == 2)
            {
                if (giverItem)
                {
                    int owned = LocalCount(giverItem);
                    HubUI.Text(root, "GiverOwned", "Im Inventar: " + owned, 884f, 520f, 500f, 32f, 22f, HubUI.Muted);
                    int[] reductions = { 1, 5, 10 };
                    for (int i = 0; i < reductions.Length; ++i)
                    {
                        int amount = reductions[i];
                        // Reduction buttons are enabled only while at least one is owned.
                        HubUI.Button(root, "remove-" + amount, "-" + amount, 884f + i * 127f, 558f, 118f, 48f, delegate { HubTestItems.Request(3, (int)giverItem.itemIndex, amount); }, false, owned > 0);
                    }
                    HubUI.Button(root, "remove-all", "ALLE", 1265f, 558f, 118f, 48f, delegate { HubTestItems.Request(3, (int)giverItem.itemIndex, 1000); }, false, owned > 0);
                }
                else if (giverEquipment)
                {
                    HubUI.Button(root, "remove-equipment", "ABLEGEN", 884f, 558f, 500f, 48f, delegate { HubTestItems.Request(4, 0, 1); }, false, true);
                }
            }
            else if (giverItem)
            {
                foreach (int amount in new[] { 1, 5, 10, 100 })
                {
                    // Array.IndexOf turns the amount into its column. Example: 10 is at index 2,
                    // so its button sits at x 884 + 254 = 1138.
                    HubUI.Button(root, "give-" + amount, "+" + amount, 884f + Array.IndexOf(new[] { 1, 5, 10, 100 }, amount) * 127f, 558f, 118f, 48f, delegate { HubTestItems.Request(0, (int)giverItem.itemIndex, amount); }, false, true);
                }
            }
            else if (giverEquipment)
            {
                HubUI.Button(root, "give-equipment", "AUSRÜSTEN", 884f, 558f, 500f, 48f, delegate { HubTestItems.Request(1, (int)giverEquipment.equipmentIndex, 1); }, false, true);
            }
            HubUI.Button(root, "clear-test-items", "TESTINVENTAR LEEREN", 884f, 630f, 500f, 48f, delegate { HubTestItems.Request(2, 0, 1); }, false, true);
            HubUI.Button(root, "close-giver", "FERTIG", 1086f, 734f, 330f, 56f, delegate { Close(); }, true, true);
        }


        /// <summary>
        /// Label order matches the indices from ItemGroup (0 to 6) and EquipmentGroup (0 to 2).
        /// </summary>
        private static readonly string[] ItemGroups = { "WEISS", "GRÜN", "ROT", "BOSS", "LUNAR", "LEERE", "SONSTIGE" };
        private static readonly string[] EquipmentGroups = { "AUSRÜSTUNG", "LUNAR", "ELITE-ASPEKTE" };
        /// <summary>
        /// Static sorted catalogues shared by all instances; BuildCatalogue rebuilds each when its
        /// catalog count changes, and -1 forces the first build.
        /// </summary>
        private static readonly List<ItemDef> sortedItems = new List<ItemDef>();
        private static readonly List<EquipmentDef> sortedEquipment = new List<EquipmentDef>();
        private static int cachedItems = -1;
        private static int cachedEquipment = -1;

        // Platzhalter-Icons zählen nicht als echtes Icon.
        private static bool RealIcon(Sprite icon)
        {
            // Rejects missing sprites and sprites whose name contains "Null", "Mystery",
            // "Unidentified" or "Missing", in any case.
            if (!icon) return false;
            string name = icon.name ?? string.Empty;
            return name.IndexOf("Null", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Mystery", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Unidentified", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("Missing", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static bool Named(string token)
        {
            // A token counts as named only when the language returns a non-empty string different
            // from the token itself.
            if (string.IsNullOrEmpty(token)) return false;
            string value = Language.GetString(token);
            return !string.IsNullOrEmpty(value) && value != token;
        }

        private static bool Obtainable(ItemDef d)
        {
            // Listed items must exist, not be hidden, have a tier, have a translated name and have
            // a real icon.
            return d && !d.hidden && d.tier != ItemTier.NoTier && Named(d.nameToken) && RealIcon(HubUI.ItemIcon(d));
        }

        private static int ItemGroup(ItemDef d)
        {
            // Void tiers share group 5; any tier not listed, NoTier included, falls into group 6.
            switch (d.tier)
            {
                case ItemTier.Tier1: return 0;
                case ItemTier.Tier2: return 1;
                case ItemTier.Tier3: return 2;
                case ItemTier.Boss: return 3;
                case ItemTier.Lunar: return 4;
                case ItemTier.VoidTier1:
                case ItemTier.VoidTier2:
                case ItemTier.VoidTier3:
                case ItemTier.VoidBoss: return 5;
                default: return 6;
            }
        }

        private static int VoidOrder(ItemDef d)
        {
            // Orders void tiers inside group 5. Other tiers return 0, which only ties items
            // already separated by group.
            switch (d.tier)
            {
                case ItemTier.VoidTier1: return 0;
                case ItemTier.VoidTier2: return 1;
                case ItemTier.VoidTier3: return 2;
                case ItemTier.VoidBoss: return 3;
                default: return 0;
            }
        }

        private static bool Elite(EquipmentDef d)
        {
            // Elite means the passive buff exists and is flagged elite.
            return d.passiveBuffDef && d.passiveBuffDef.isElite;
        }

        public static Sprite EquipmentIcon(EquipmentDef d)
        {
            // Resolves the pickup sprite from its direct reference or its asset reference through
            // HubUI.Resolve; null equipment gives null.
            return d ? HubUI.Resolve(d.pickupIconSprite, d.pickupIconSpriteReference) : null;
        }

        private static bool Equippable(EquipmentDef d)
        {
            // Besides a translated name and real icon, the equipment must be droppable, elite, or
            // the one named QuestVolatileBattery.
            return d && Named(d.nameToken) && RealIcon(EquipmentIcon(d)) && (d.canDrop || Elite(d) || d.name == "QuestVolatileBattery");
        }

        private static int EquipmentGroup(EquipmentDef d)
        {
            // Elite is checked first, so an elite lunar equipment lands in the elite group.
            return Elite(d) ? 2 : d.isLunar ? 1 : 0;
        }

        private static Color ItemGroupColor(int g)
        {
            // Header colours, indexed like ItemGroups; group 6 and anything beyond use the muted
            // colour.
            switch (g)
            {
                case 0: return new Color(0.93f, 0.93f, 0.93f);
                case 1: return new Color(0.47f, 0.84f, 0.33f);
                case 2: return new Color(0.93f, 0.30f, 0.27f);
                case 3: return new Color(0.98f, 0.83f, 0.27f);
                case 4: return new Color(0.38f, 0.63f, 1f);
                case 5: return new Color(0.86f, 0.40f, 0.93f);
                default: return HubUI.Muted;
            }
        }

        private static Color EquipmentGroupColor(int g)
        {
            switch (g)
            {
                case 0: return new Color(1f, 0.58f, 0.18f);
                case 1: return new Color(0.38f, 0.63f, 1f);
                default: return new Color(0.95f, 0.85f, 0.45f);
            }
        }

        /// <summary>
        /// Counts items by enumeration and rebuilds the sorted item list only when the count
        /// differs from the last build; equipment works the same way with equipmentCount. Items
        /// sort by group, then void tier, then translated name ignoring case in the current
        /// culture; equipment by group, then name.
        /// </summary>
        private static void BuildCatalogue()
        {
            int items = 0;
            foreach (ItemDef unused in ItemCatalog.allItemDefs) items++;
            if (items != cachedItems)
            {
                cachedItems = items;
                sortedItems.Clear();
                foreach (ItemDef def in ItemCatalog.allItemDefs)
                    if (Obtainable(def)) sortedItems.Add(def);
                sortedItems.Sort(delegate(ItemDef x, ItemDef y)
                {
                    int ordering = ItemGroup(x).CompareTo(ItemGroup(y));
                    if (ordering != 0) return ordering;
                    ordering = VoidOrder(x).CompareTo(VoidOrder(y));
                    if (ordering != 0) return ordering;
                    return String.Compare(Language.GetString(x.nameToken), Language.GetString(y.nameToken), StringComparison.CurrentCultureIgnoreCase);
                });
            }
            if (EquipmentCatalog.equipmentCount != cachedEquipment)
            {
                cachedEquipment = EquipmentCatalog.equipmentCount;
                sortedEquipment.Clear();
                for (int i = 0; i < EquipmentCatalog.equipmentCount; ++i)
                {
                    EquipmentDef def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                    if (Equippable(def)) sortedEquipment.Add(def);
                }
                sortedEquipment.Sort(delegate(EquipmentDef x, EquipmentDef y)
                {
                    int ordering = EquipmentGroup(x).CompareTo(EquipmentGroup(y));
                    if (ordering != 0) return ordering;
                    return String.Compare(Language.GetString(x.nameToken), Language.GetString(y.nameToken), StringComparison.CurrentCultureIgnoreCase);
                });
            }
        }

        /// <summary>
        /// ALLE plus one button per group share 800 units with 6 unit gaps. Example: 7 item groups
        /// make 8 columns of (800 − 42) / 8 = 94.75 units each.
        /// </summary>
        private void GiverGroupButtons(Transform root)
        {
            string[] names = giverTab == 0 ? ItemGroups : EquipmentGroups;
            int columns = names.Length + 1;
            const float gap = 6f;
            float width = (800f - gap * (columns - 1)) / columns;
            HubUI.Button(root, "giver-group-all", "ALLE", 24f, 196f, width, 36f, delegate { giverGroup = -1; Render(active); }, giverGroup < 0);
            for (int i = 0; i < names.Length; ++i)
            {
                int capturedGroup = i;
                HubUI.Button(root, "giver-group-" + i, names[i], 24f + (i + 1) * (width + gap), 196f, width, 36f,
                    delegate { giverGroup = capturedGroup; Render(active); }, giverGroup == capturedGroup);
            }
        }

        private static Inventory LocalInventory()
        {
            // Reads through the static Plugin instance, and returns null when the plugin is
            // inactive or the user has no master.
            NetworkUser user = Plugin.Active && Plugin.Instance.User != null ? Plugin.Instance.User.currentNetworkUser : null;
            return user && user.master ? user.master.inventory : null;
        }

        private static int LocalCount(ItemDef d)
        {
            Inventory inv = LocalInventory();
            // Returns 0 when there is no inventory or item.
            return inv && d ? inv.GetItemCount(d.itemIndex) : 0;
        }

        /// <summary>
        /// Inventory whose change event is currently subscribed; Watch keeps at most one
        /// subscription.
        /// </summary>
        private Inventory watched;

        private void Watch(Inventory inv)
        {
            // Calling again with the same inventory does nothing, so repeated fills never stack
            // handlers.
            if (watched == inv)
                return;
            // The old inventory is unsubscribed before the new one is stored; Watch(null) just
            // unsubscribes.
            if (watched)
                watched.onInventoryChanged -= OnInventoryChanged;
            watched = inv;
            if (watched)
                watched.onInventoryChanged += OnInventoryChanged;
        }

        /// <summary>
        /// Only the inventory tab shows live counts, so other tabs ignore changes.
        /// </summary>
        private void OnInventoryChanged()
        {
            // A station closed while its list still powers off has no open monitor to redraw.
            if (giverTab == 2 && giverItems && active != null)
                Rerender();
        }

        private void Rerender()
        {
            // The list is destroyed by Render, so its offset is saved for ItemGiverScreen to
            // restore.
            keptScroll = giverItems ? giverItems.anchoredPosition.y : -1f;
            Render(active);
        }

        // Inventar: Ausrüstung oben (falls vorhanden), darunter alle Items gruppiert und gezählt.
        private void FillInventory()
        {
            // Subscribes to the shown inventory so changes redraw the tab. It lists the current
            // equipment first, then every owned item matching the search in translated or internal
            // name, 8 per row with a count label.
            Inventory inv = LocalInventory();
            Watch(inv);
            const float step = 96f;
            float y = 6f;
            int col = 0;
            int shown = 0;
            if (!inv)
            {
                HubUI.Text(giverItems, "inv-none", "Kein Inventar verfügbar.", 8f, 12f, 760f, 40f, 22f, HubUI.Muted);
                return;
            }
            List<ItemDef> owned = new List<ItemDef>();
            foreach (ItemDef def in ItemCatalog.allItemDefs)
                if (def && inv.GetItemCount(def.itemIndex) > 0 &&
                    (Language.GetString(def.nameToken) + " " + def.name).IndexOf(giverSearch, StringComparison.OrdinalIgnoreCase) >= 0)
                    owned.Add(def);
            owned.Sort(delegate(ItemDef x, ItemDef z)
            {
                // NoTier items get 7 and sort after group 6. Example: a Tier1 item (0) comes
                // before a NoTier item (7).
                int gx = x.tier == ItemTier.NoTier ? 7 : ItemGroup(x);
                int gz = z.tier == ItemTier.NoTier ? 7 : ItemGroup(z);
                int ordering = gx.CompareTo(gz);
                if (ordering != 0) return ordering;
                return String.Compare(Language.GetString(x.nameToken), Language.GetString(z.nameToken), StringComparison.CurrentCultureIgnoreCase);
            });

            EquipmentDef current = EquipmentCatalog.GetEquipmentDef(inv.currentEquipmentIndex);
            if (current)
            {
                HubUI.Text(giverItems, "inv-eq-head", "AUSRÜSTUNG", 8f, y, 760f, 30f, 21f, EquipmentGroupColor(EquipmentGroup(current)));
                HubUI.Fill(giverItems, "inv-eq-rule", 8f, y + 30f, 764f, 2f, new Color(0.6f, 0.6f, 0.6f, 0.45f));
                y += 40f;
                HubUI.Icon(giverItems, "inv-equipment", EquipmentIcon(current), null, 4f, y, 78f, delegate { giverEquipment = current; giverItem = null; Rerender(); }, giverEquipment == current, false);
                y += 104f;
                shown++;
            }

            HubUI.Text(giverItems, "inv-items-head", "ITEMS", 8f, y, 760f, 30f, 21f, HubUI.Gold);
            HubUI.Fill(giverItems, "inv-items-rule", 8f, y + 30f, 764f, 2f, new Color(0.91f, 0.78f, 0.48f, 0.45f));
            y += 40f;
            foreach (ItemDef def in owned)
            {
                int count = inv.GetItemCount(def.itemIndex);
                HubUI.Icon(giverItems, "inv-item-" + def.name, HubUI.ItemIcon(def), null, 4f + col * step, y, 78f, delegate { giverItem = def; giverEquipment = null; Rerender(); }, giverItem == def, false);
                HubUI.Text(giverItems, "inv-count-" + def.name, "×" + count, 4f + col * step, y + 52f, 74f, 26f, 19f, HubUI.White, TextAlignmentOptions.BottomRight);
                shown++;
                if (++col == 8)
                {
                    col = 0;
                    y += step;
                }
            }
            // A partial last row still takes its full height before the empty text and the content
            // size.
            if (col > 0)
                y += step;
            if (owned.Count == 0)
                HubUI.Text(giverItems, "inv-empty", "Keine Items im Inventar.", 8f, y, 760f, 40f, 22f, HubUI.Muted);
            giverItems.sizeDelta = new Vector2(giverItems.sizeDelta.x, Mathf.Max(488f, y + 16f));
        }

        /// <summary>
        /// Rebuilds the giver list. It refreshes the static catalogue, clears the old list, and
        /// either delegates to the inventory view or walks the sorted items or equipment with the
        /// group filter and search, inserting a coloured header whenever the group changes.
        /// </summary>
        private void FillGiver()
        {
            if (!giverItems) return;
            BuildCatalogue();
            HubUI.Clear(giverItems);
            if (giverTab == 2)
            {
                FillInventory();
                return;
            }
            const float step = 96f;
            float y = 6f;
            int col = 0;
            int lastGroup = -99;
            int shown = 0;
            // The lambda shares y, col and shown with the loops through closure capture, so its
            // changes move the grid.
            System.Action<int, string, Color> header = delegate(int g, string label, Color color)
            {
                // A header first ends any partial row and adds 8 units after the first section.
                // Example: 3 icons in the last row move y by 96, then 8, then 40 for the header.
                if (col > 0) { y += step; col = 0; }
                if (shown > 0) y += 8f;
                HubUI.Text(giverItems, "giver-header-" + g, label, 8f, y, 760f, 30f, 21f, color);
                HubUI.Fill(giverItems, "giver-rule-" + g, 8f, y + 30f, 764f, 2f, new Color(color.r, color.g, color.b, 0.45f));
                y += 40f;
            };

            if (giverTab == 0)
            {
                foreach (ItemDef item in sortedItems)
                {
                    int g = ItemGroup(item);
                    if (giverGroup >= 0 && g != giverGroup) continue;
                    if ((Language.GetString(item.nameToken) + " " + item.name).IndexOf(giverSearch, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    if (g != lastGroup) { header(g, ItemGroups[g], ItemGroupColor(g)); lastGroup = g; }
                    HubUI.Icon(giverItems, "give-item-" + item.name, HubUI.ItemIcon(item), null, 4f + col * step, y, 78f,
                        delegate { giverItem = item; giverEquipment = null; Rerender(); }, false, false);
                    shown++;
                    if (++col == 8) { col = 0; y += step; }
                }
            }
            else
            {
                foreach (EquipmentDef equipment in sortedEquipment)
                {
                    int g = EquipmentGroup(equipment);
                    if (giverGroup >= 0 && g != giverGroup) continue;
                    if ((Language.GetString(equipment.nameToken) + " " + equipment.name).IndexOf(giverSearch, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    if (g != lastGroup) { header(g, EquipmentGroups[g], EquipmentGroupColor(g)); lastGroup = g; }
                    HubUI.Icon(giverItems, "give-equipment-" + equipment.name, EquipmentIcon(equipment), null, 4f + col * step, y, 78f,
                        delegate { giverEquipment = equipment; giverItem = null; Rerender(); }, false, false);
                    shown++;
                    if (++col == 8) { col = 0; y += step; }
                }
            }
            if (col > 0)
                y += step;
            if (shown == 0)
                HubUI.Text(giverItems, "giver-empty", "Keine passenden Einträge.", 8f, 12f, 760f, 40f, 22f, HubUI.Muted);
            // Content is at least 436 units tall, just under the 442 viewport of the catalogue
            // tabs.
            giverItems.sizeDelta = new Vector2(giverItems.sizeDelta.x, Mathf.Max(436f, y + 16f));
        }
    }
}
