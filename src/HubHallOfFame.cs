/*
 * Keeps each local profile's finished runs on disk and shows every connected player's best three
 * runs on an in-world monitor. When a run ends on the client, Record appends one record per local
 * profile to a JSON archive, keeps the newest 200, and saves through a temporary file. Update
 * polls every half second. It submits the local player's best three to the host, either stored
 * directly or sent as a SubmitId message. The host then builds a snapshot of all network users and
 * broadcasts it as a SnapshotId message, and clients hold what they receive in pending until the
 * next poll draws it. Attach must run first, because Update stays idle until a board exists for
 * the current PreGameController.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskHub
{
    /// <summary>Host-validated top-three run records.</summary>
    [Serializable] public sealed class HubRunRecord
    {
        /// <summary>
        /// Id holds the run GUID as a string and is what duplicate detection in Record compares.
        /// </summary>
        public string Id, Survivor, Difficulty, Mode, Artifacts;
        public int Stages;
        public float Seconds;
        public bool Won;
    }

    [Serializable] public sealed class HubRunArchive
    {
        public List<HubRunRecord> Runs = new List<HubRunRecord>();
    }

    [Serializable] public sealed class HubHallPlayer
    {
        public string Name;
        public List<HubRunRecord> Runs = new List<HubRunRecord>();
    }

    [Serializable] public sealed class HubHallSnapshot
    {
        public List<HubHallPlayer> Players = new List<HubHallPlayer>();
    }

    /// <summary>
    /// One packet type serves both directions: submits carry the sender's user id, while snapshots
    /// leave User unset; a null Json is written as an empty string.
    /// </summary>
    public sealed class HubHallPacket : MessageBase
    {
        public NetworkInstanceId User;
        public string Json;
        public override void Serialize(NetworkWriter writer) { writer.Write(User); writer.Write(Json ?? string.Empty); }
        public override void Deserialize(NetworkReader reader) { User = reader.ReadNetworkId(); Json = reader.ReadString(); }
    }

    public sealed class HubHallOfFame : MonoBehaviour
    {
        /// <summary>
        /// Host and clients must register the same two ids: submits go from client to host and
        /// snapshots go from host to everyone.
        /// </summary>
        public const short SubmitId = 28494, SnapshotId = 28493;
        Canvas board;
        Transform boardContent;
        /// <summary>
        /// Host-side best runs per user, keyed by netId.Value and rebuilt into a snapshot on every
        /// host poll.
        /// </summary>
        readonly Dictionary<uint, List<HubRunRecord>> submitted = new Dictionary<uint, List<HubRunRecord>>();
        /// <summary>
        /// Archives are cached per profile file name, so each file is read at most once and later
        /// runs change the cached object.
        /// </summary>
        readonly Dictionary<string, HubRunArchive> archives = new Dictionary<string, HubRunArchive>();
        readonly List<TMP_Text> labels = new List<TMP_Text>();
        HubHallSnapshot cached = new HubHallSnapshot();
        /// <summary>
        /// scan is the next poll time; lastOwn is the last submitted JSON; lastSnapshot is the last
        /// drawn or broadcast snapshot; pending is a received snapshot not yet drawn.
        /// </summary>
        NetworkClient client;    float scan;    string lastOwn = string.Empty, lastSnapshot = string.Empty, pending = string.Empty;
        /// <summary>
        /// session is the PreGameController captured by Attach; once it differs, Update does
        /// nothing until Attach runs again.
        /// </summary>
        NetworkInstanceId lastUser = NetworkInstanceId.Invalid;    PreGameController session;    bool serverRegistered;
        public Canvas Board { get { return board; } }
        public RectTransform Panel { get; private set; }
        public HubMonitorPower Power { get; private set; }
        /// <summary>
        /// Incremented each time RenderRecords rebuilds the list, so readers can tell that the
        /// labels changed.
        /// </summary>
        public int Revision { get; private set; }
        public bool Visible { get { return board && board.enabled; } }


        /// <summary>Keeps three decisive records by completion, victory and time.</summary>
        public static List<HubRunRecord> Best(List<HubRunRecord> runs)
        {
            List<HubRunRecord> records = new List<HubRunRecord>(runs ?? new List<HubRunRecord>());
            records.RemoveAll(delegate(HubRunRecord r) { return r == null; });
            records.Sort(delegate(HubRunRecord a, HubRunRecord b)
            {
                int order = b.Stages.CompareTo(a.Stages);
                if (order == 0) order = b.Won.CompareTo(a.Won);
                if (order == 0) order = a.Seconds.CompareTo(b.Seconds);
                return order;
            });
            if (records.Count > 3) records.RemoveRange(3, records.Count - 3);
            return records;
        }

        /// <summary>
        /// Swaps angle brackets for single guillemets so names and labels cannot form TextMeshPro
        /// rich-text tags on the board.
        /// </summary>
        static string Clean(string value) { return (value ?? string.Empty).Replace("<", "‹").Replace(">", "›"); }
        static string PathFor(string key)
        {
            // Each character that is invalid in file names becomes an underscore, and the archive
            // sits under the config folder in RiskHubRuns as <key>.json.
            foreach (char invalid in Path.GetInvalidFileNameChars()) key = key.Replace(invalid, '_');
            return Path.Combine(Paths.ConfigPath, "RiskHubRuns", key + ".json");
        }

        /// <summary>
        /// A missing or unreadable file gives an empty archive. That empty archive is cached like
        /// any other, so the next successful save in Record replaces the file.
        /// </summary>
        HubRunArchive Archive(string key)
        {
            HubRunArchive value;
            if (archives.TryGetValue(key, out value)) return value;
            try
            {
                string path = PathFor(key);
                value = File.Exists(path) ? JsonUtility.FromJson<HubRunArchive>(File.ReadAllText(path)) : null;
            }
            catch (Exception e) { Plugin.Instance.LoggerForHall("Runarchiv konnte nicht gelesen werden: " + e.Message); value = null; }
            if (value == null) value = new HubRunArchive();
            if (value.Runs == null) value.Runs = new List<HubRunRecord>();
            archives[key] = value;
            return value;
        }

        /// <summary>
        /// Subscribing to the static game-over event is paired with unsubscribing in OnDestroy, so
        /// a destroyed board is not called.
        /// </summary>
        void Awake() { Run.onClientGameOverGlobal += Record; }
        void OnDestroy() { Run.onClientGameOverGlobal -= Record; }

        void Record(Run run, RunReport report)
        {
            // Runs are only archived while a hub mission is active.
            if (!run || !HubServices.MissionActive || report == null) return;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user.userProfile == null) continue;
                string key = user.userProfile.fileName;
                if (string.IsNullOrEmpty(key)) continue;
                RunReport.PlayerInfo player = report.FindPlayerInfo(user);
                if (player == null) continue;
                HubRunArchive archive = Archive(key);
                string id = report.runGuid.ToString();
                // Skips a run whose GUID is already archived, so the event firing again for the
                // same run adds nothing.
                if (archive.Runs.Exists(delegate(HubRunRecord r) { return r.Id == id; })) continue;
                GameObject body = BodyCatalog.GetBodyPrefab(player.bodyIndex);
                CharacterBody bodyInfo = body ? body.GetComponent<CharacterBody>() : null;
                // Falls back to the enum name when the catalog has no definition.
                string difficulty = run.selectedDifficulty.ToString();
                DifficultyDef difficultyDef = DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty);
                if (difficultyDef != null) difficulty = Language.GetString(difficultyDef.nameToken);
                string artifacts = string.Empty;
                // Checks every artifact's rule, named "Artifacts." plus the artifact's cached
                // name. Each one whose chosen option is "On" adds its localized name to a
                // comma-separated list.
                for (int i = 0; i < ArtifactCatalog.artifactCount; i++)
                {
                    ArtifactDef artifact = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i);
                    RuleDef rule = RuleCatalog.FindRuleDef("Artifacts." + artifact.cachedName);
                    RuleChoiceDef choice = rule != null && report.ruleBook != null ? report.ruleBook.GetRuleChoice(rule) : null;
                    if (choice != null && choice.localName == "On")
                    {
                        if (artifacts.Length > 0) artifacts += ", ";
                        artifacts += Language.GetString(artifact.nameToken);
                    }
                }
                // If there is no body prefab the survivor is "Survivor", Mode is the run object's
                // name without "(Clone)", and Won is true only when an ending exists and is a win.
                archive.Runs.Add(new HubRunRecord
                {
                    Id = id, Survivor = bodyInfo ? Language.GetString(bodyInfo.baseNameToken) : "Survivor",
                    Difficulty = difficulty, Mode = run.name.Replace("(Clone)", string.Empty), Artifacts = artifacts,
                    Stages = run.stageClearCount, Seconds = report.runStopwatchValue,
                    Won = report.gameEnding && report.gameEnding.isWin
                });
                // Drops the oldest entries at the front. For example, 201 runs lose index 0.
                if (archive.Runs.Count > 200) archive.Runs.RemoveRange(0, archive.Runs.Count - 200);
                // Writes to a .tmp file first, then either replaces the existing file while
                // keeping a .bak copy, or moves the new file into place. On failure it only logs,
                // and the run remains in the cached archive.
                try
                {
                    string path = PathFor(key);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    string temporary = path + ".tmp";
                    File.WriteAllText(temporary, JsonUtility.ToJson(archive, true));
                    if (File.Exists(path)) File.Replace(temporary, path, path + ".bak"); else File.Move(temporary, path);
                }
                catch (Exception e) { Plugin.Instance.LoggerForHall("Runarchiv konnte nicht gespeichert werden: " + e.Message); }
            }
        }

        /// <summary>
        /// Clears all sync state, builds a black cube frame with a canvas just in front of it and
        /// turned 90 degrees, starts the monitor powered off, and registers the Hall station.
        /// </summary>
        public void Attach(Transform room)
        {
            submitted.Clear(); lastOwn = lastSnapshot = pending = string.Empty; lastUser = NetworkInstanceId.Invalid; session = PreGameController.instance;
            GameObject screen = GameObject.CreatePrimitive(PrimitiveType.Cube);
            screen.name = "RiskHubHallOfFameFrame";
            screen.transform.SetParent(room, false);
            screen.transform.localPosition = new Vector3(5.55f, 5.1f, -15f);
            screen.transform.localScale = new Vector3(.2f, 7.2f, HubWorld.Height);
            screen.layer = LayerIndex.world.intVal;
            // Copies the material so that blackening it leaves the primitive's shared material
            // alone; HubOwnedMaterial destroys the copy together with the frame.
            Material material = new Material(screen.GetComponent<Renderer>().sharedMaterial); material.color = Color.black;
            screen.GetComponent<Renderer>().sharedMaterial = material;
            screen.AddComponent<HubOwnedMaterial>().Value = material;
            board = HubUI.WorldCanvas(room, "RiskHubHallOfFame", new Vector3(5.4f, 5.1f, -15f), Quaternion.Euler(0f, 90f, 0f), 17.7f, 6.9f);
            Panel = HubUI.Rect(board.transform, "ScreenContent", 0f, 0f, HubUI.W, HubUI.H);
            // A null boardContent makes the first powered Draw go through RefreshDisplay, which
            // builds the full layout.
            boardContent = null;
            Power = board.gameObject.AddComponent<HubMonitorPower>();
            Power.Initialize(board, Panel);
            Plugin.Instance.room.Stations.Add(new Station { Kind = StationKind.Hall, Name = "HALL OF FAME", Position = Plugin.Origin + new Vector3(4.5f, 0f, -15f), Root = screen.transform, Display = board.transform });
        }

        void Update()
        {
            // While the plugin is inactive, the session and handler registration are reset, so the
            // next Attach starts fresh and registers the server handler again.
            if (!Plugin.Active) { session = null; serverRegistered = false; lastOwn = string.Empty; return; }
            if (!board || session != PreGameController.instance) return;
            if (Time.unscaledTime < scan) return;
            scan = Time.unscaledTime + .5f;
            Plugin plugin = Plugin.Instance;
            if (NetworkServer.active && !serverRegistered) { NetworkServer.RegisterHandler(SubmitId, ReceiveSubmit); serverRegistered = true; }
            // A new client instance gets the snapshot handler, and clearing lastOwn forces the own
            // records to be sent again over the new connection.
            if (NetworkManager.singleton && NetworkManager.singleton.client != null && client != NetworkManager.singleton.client)
            {
                client = NetworkManager.singleton.client;
                client.RegisterHandler(SnapshotId, ReceiveSnapshot);
                lastOwn = string.Empty;
            }
            NetworkUser own = plugin.User == null ? null : plugin.User.currentNetworkUser;
            if (own && client != null && client.isConnected)
            {
                // The best three are recomputed from the archive on every poll, and the JSON
                // comparison below detects any change.
                HubRunArchive archive = new HubRunArchive { Runs = Best(Archive(plugin.User.userProfile.fileName).Runs) };
                string json = JsonUtility.ToJson(archive);
                // Sends again when the records change or when the local user's net id changes.
                if (json != lastOwn || own.netId != lastUser)
                {
                    lastOwn = json; lastUser = own.netId;
                    // The host stores its own records directly without the range checks in
                    // ReceiveSubmit; clients send them to the host.
                    if (NetworkServer.active) submitted[own.netId.Value] = archive.Runs;
                    else client.Send(SubmitId, new HubHallPacket { User = own.netId, Json = json });
                }
            }
            // Every user is listed even without a submission, because Best(null) gives an empty
            // list; a missing name becomes "Spieler " plus the net id.
            if (NetworkServer.active)
            {
                HubHallSnapshot snapshot = new HubHallSnapshot();
                foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
                {
                    if (!user) continue;
                    List<HubRunRecord> records; submitted.TryGetValue(user.netId.Value, out records);
                    snapshot.Players.Add(new HubHallPlayer { Name = string.IsNullOrEmpty(user.userName) ? "Spieler " + user.netId : user.userName, Runs = Best(records) });
                }
                string json = JsonUtility.ToJson(snapshot);
                // Draws and broadcasts only when the JSON changed. ReceiveSubmit clears
                // lastSnapshot so the next poll always sends a new submit out.
                if (json != lastSnapshot)
                {
                    lastSnapshot = json; Draw(snapshot);
                    NetworkServer.SendToAll(SnapshotId, new HubHallPacket { Json = json });
                }
            }
            // Received snapshots are drawn here rather than in the handler, and only when they
            // differ from the last one drawn.
            if (pending.Length > 0)
            {
                string json = pending; pending = string.Empty;
                if (json != lastSnapshot) { lastSnapshot = json; Draw(JsonUtility.FromJson<HubHallSnapshot>(json)); }
            }
        }

        /// <summary>
        /// Reads messages only on an active host. It rejects JSON over 12000 characters and packets
        /// whose user is not owned by the sending connection, and it silently ignores JSON that
        /// fails to parse.
        /// </summary>
        static void ReceiveSubmit(NetworkMessage message)
        {
            if (!NetworkServer.active || !Plugin.Active) return;
            HubHallPacket packet = message.ReadMessage<HubHallPacket>();
            if (packet.Json == null || packet.Json.Length > 12000) return;
            GameObject identity = NetworkServer.FindLocalObject(packet.User);
            NetworkUser user = identity ? identity.GetComponent<NetworkUser>() : null;
            if (!user || user.connectionToClient != message.conn) return;
            try
            {
                HubRunArchive archive = JsonUtility.FromJson<HubRunArchive>(packet.Json);
                List<HubRunRecord> records = Best(archive == null ? null : archive.Runs);
                // Accepted records have 0 to 10000 stages and a finite, non-negative time.
                // Survivor and difficulty names are at most 100 characters and the artifact list
                // at most 2000.
                records.RemoveAll(delegate(HubRunRecord r)
                {
                    return r.Stages < 0 || r.Stages > 10000 || float.IsNaN(r.Seconds) || float.IsInfinity(r.Seconds) || r.Seconds < 0f ||
                        (r.Survivor ?? string.Empty).Length > 100 || (r.Difficulty ?? string.Empty).Length > 100 || (r.Artifacts ?? string.Empty).Length > 2000;
                });
                HubHallOfFame board = Plugin.Instance.GetComponent<HubHallOfFame>();
                board.submitted[user.netId.Value] = records;
                // Clearing lastSnapshot makes the next host poll rebuild and broadcast the
                // snapshot.
                board.lastSnapshot = string.Empty;
            }
            catch { }
        }

        static void ReceiveSnapshot(NetworkMessage message)
        {
            // The host draws its own snapshot, so it ignores these. A later snapshot overwrites an
            // earlier one still pending, and snapshots over 28000 characters are dropped.
            if (NetworkServer.active || !Plugin.Active) return;
            HubHallPacket packet = message.ReadMessage<HubHallPacket>();
            if (packet.Json != null && packet.Json.Length <= 28000) Plugin.Instance.GetComponent<HubHallOfFame>().pending = packet.Json;
        }

        public void ClearDisplay() { if (Panel) HubUI.Clear(Panel); boardContent = null; }

        /// <summary>
        /// Rebuilds the header and an empty records area, then shows the cached snapshot, so
        /// turning the monitor on later shows the latest data.
        /// </summary>
        public void RefreshDisplay()
        {
            if (!Panel) return;
            ClearDisplay();
            HubUI.Fill(Panel, "Background", 0f, 0f, HubUI.W, HubUI.H, HubUI.Back);
            HubUI.Text(Panel, "Title", "HALL OF FAME", 32f, 12f, 1376f, 72f, 48f, HubUI.Gold);
            HubUI.Text(Panel, "Ranking", "PERSÖNLICHE TOP 3  ·  STUFEN → SIEG → ZEIT", 32f, 90f, 1376f, 40f, 23f, HubUI.Muted);
            boardContent = HubUI.Rect(Panel, "Records", 28f, 160f, 1384f, 620f);
            RenderRecords(cached);
        }

        /// <summary>
        /// Always caches the data, but renders only while the monitor is powered; otherwise
        /// RefreshDisplay shows it later.
        /// </summary>
        void Draw(HubHallSnapshot data)
        {
            cached = data;
            if (Power && Power.IsOn)
            {
                if (boardContent) RenderRecords(data);
                else RefreshDisplay();
            }
        }

        void RenderRecords(HubHallSnapshot data)
        {
            if (!boardContent || data == null || data.Players == null) return;
            HubUI.Clear(boardContent);
            labels.Clear();
            Revision++;
            // Shows at most eight players. One or two players get one column each; more use four
            // columns with rows 306 units apart. Example: with five players each column is 340
            // wide, and the fifth player sits at x 0, y 306.
            int count = Math.Min(8, data.Players.Count);
            if (count == 0) { HubUI.Text(boardContent, "Empty", "WARTE AUF SPIELER …", 20f, 20f, 1300f, 80f, 32f, HubUI.Muted); return; }
            int columns = count <= 2 ? count : 4;
            for (int i = 0; i < count; i++)
            {
                HubHallPlayer player = data.Players[i];
                float width = 1360f / columns, x = (i % columns) * width, y = (i / columns) * 306;
                HubUI.Text(boardContent, "Player" + i, Clean(player.Name), x + 10f, y, width - 20f, 58f, 31, HubUI.Gold);
                string records = string.Empty;
                List<HubRunRecord> ranking = Best(player.Runs);
                for (int r = 0; r < ranking.Count; r++)
                {
                    HubRunRecord run = ranking[r];
                    // Caps the time at one year of seconds and prints total hours with at least
                    // two digits. Example: 3725 s becomes 01:02:05.
                    TimeSpan time = TimeSpan.FromSeconds(Math.Min(run.Seconds, 31536000f));
                    records += (r + 1) + ". " + Clean(run.Survivor) + "\n" + Clean(run.Difficulty) + " · " + run.Stages + " Stufen\n" +
                        ((int)time.TotalHours).ToString("00") + time.ToString(@"\:mm\:ss") + " · " + (run.Won ? "SIEG" : "BEENDET") + "\n\n";
                }
                if (records.Length == 0) records = "Noch kein Run gespeichert.";
                // Text is larger (26) when only one or two players share the board, and 20
                // otherwise.
                HubUI.Text(boardContent, "Runs" + i, records, x + 10f, y + 62f, width - 20f, 238f, count <= 2 ? 26 : 20, HubUI.White);
            }
        }
    }
}
