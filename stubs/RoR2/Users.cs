// Stand-in for the game's users: local users with their profiles, network users, and loadouts.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using RoR2.Stats;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class LocalUser
    {
        public UserProfile userProfile;
        public Rewired.Player inputPlayer;
        public NetworkUser currentNetworkUser;
        public RoR2.UI.MPEventSystem eventSystem;
        public RoR2.UI.PauseScreenController pauseScreenController;
        public CharacterBody cachedBody => currentNetworkUser && currentNetworkUser.master ? currentNetworkUser.master.GetBody() : null;
        public bool isUIFocused => eventSystem && eventSystem.cursorOpenerCount > 0;
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();

        // The host's part: a person signs in with a profile (and a Rewired player for input).
        public static LocalUser AddUser(UserProfile userProfile, Rewired.Player inputPlayer = null)
        {
            var user = new LocalUser { userProfile = userProfile, inputPlayer = inputPlayer };
            localUsersList.Add(user);
            AchievementManager.OnUserAdded(user);
            return user;
        }

        public static void RemoveUser(LocalUser user)
        {
            if (localUsersList.Remove(user)) AchievementManager.OnUserRemoved(user);
        }
    }

    public struct NetworkUserId : IEquatable<NetworkUserId>
    {
        public readonly ulong value;
        public NetworkUserId(ulong value) { this.value = value; }
        public bool Equals(NetworkUserId other) => value == other.value;
        public override bool Equals(object obj) => obj is NetworkUserId other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }

    /// <summary>
    /// The CallCmd methods here apply their change at once on this object, while in UNet a CallCmd
    /// called on a client sends a Command to the server, so nothing set here reaches other
    /// machines.
    /// </summary>
    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<NetworkUser> onLoadoutChangedGlobal;
        public static event Action<NetworkUser> onNetworkUserBodyPreferenceChanged;
        private static ulong nextId = 1;

        public LocalUser localUser;
        public NetworkUserId id;
        public GameObject masterObject;
        public CameraRigController cameraRigController;
        public bool isParticipating = true;
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        public readonly Loadout networkLoadout = new Loadout();
        public readonly List<UnlockableIndex> unlockables = new List<UnlockableIndex>();
        private string displayName;

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public string userName
        {
            get => displayName ?? localUser?.userProfile?.name ?? "Player " + id.value;
            set => displayName = value;
        }

        private void Awake()
        {
            // Ids here come from a process-wide counter starting at 1, so the first user gets 1
            // and the next gets 2, while the game's NetworkUserId carries the player's platform
            // account id.
            if (id.value == 0) id = new NetworkUserId(nextId++);
        }

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);

        private void Start()
        {
            if (localUser == null) return;
            localUser.currentNetworkUser = this;
            var preference = localUser.userProfile?.GetSurvivorPreference();
            if (preference) SetSurvivorPreferenceClient(preference);
            PullLoadoutFromUserProfile();
            SendServerUnlockables();
        }

        private void OnDestroy()
        {
            if (localUser != null && localUser.currentNetworkUser == this) localUser.currentNetworkUser = null;
        }

        public SurvivorDef GetSurvivorPreference()
        {
            var prefab = BodyCatalog.GetBodyPrefab(bodyIndexPreference);
            return prefab ? SurvivorCatalog.FindSurvivorDefFromBody(prefab) : null;
        }

        public void SetSurvivorPreferenceClient(SurvivorDef survivorDef)
        {
            if (survivorDef && survivorDef.bodyPrefab) CallCmdSetBodyPreference(BodyCatalog.FindBodyIndex(survivorDef.bodyPrefab));
        }

        // On the server: the user's body preference, announced when it changes.
        private void CallCmdSetBodyPreference(BodyIndex newBodyIndexPreference)
        {
            if (newBodyIndexPreference == bodyIndexPreference) return;
            bodyIndexPreference = newBodyIndexPreference;
            onNetworkUserBodyPreferenceChanged?.Invoke(this);
        }

        private void PullLoadoutFromUserProfile()
        {
            if (localUser?.userProfile == null) return;
            var loadout = new Loadout();
            localUser.userProfile.CopyLoadout(loadout);
            CallCmdSetLoadout(loadout);
        }

        // On the server: the user's loadout, announced to all.
        private void CallCmdSetLoadout(Loadout loadout)
        {
            loadout.Copy(networkLoadout);
            onLoadoutChangedGlobal?.Invoke(this);
        }

        public void CopyLoadoutToMaster()
        {
            var target = master;
            if (target) networkLoadout.Copy(target.loadout);
        }

        public void CallCmdSubmitVote(GameObject voteControllerGameObject, int voteIndex)
        {
            var controller = voteControllerGameObject ? voteControllerGameObject.GetComponent<VoteController>() : null;
            if (controller) controller.ReceiveUserVote(this, voteIndex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendServerUnlockables()
        {
            var sheet = localUser?.userProfile?.statSheet;
            if (sheet == null) return;
            var indices = new UnlockableIndex[sheet.GetUnlockableCount()];
            for (int i = 0; i < indices.Length; i++) indices[i] = sheet.GetUnlockableIndex(i);
            CallCmdSendNewUnlockables(indices);
        }

        private void CallCmdSendNewUnlockables(UnlockableIndex[] newUnlockableIndices)
        {
            unlockables.Clear();
            unlockables.AddRange(newUnlockableIndices);
        }
    }

    public class UserProfile
    {
        public string fileName;
        public string name;
        public readonly StatSheet statSheet = new StatSheet();
        public readonly List<string> achievementsList = new List<string>();
        public bool saveRequestPending;
        private readonly Loadout loadout = new Loadout();
        private SurvivorDef survivorPreference;
        // The game's file for this profile (GameFlow.SignIn).
        internal string filePath;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasUnlockable(UnlockableDef unlockableDef)
        {
            return !unlockableDef || statSheet.HasUnlockable(unlockableDef.index);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrantUnlockable(UnlockableDef unlockableDef)
        {
            if (unlockableDef && statSheet.AddUnlockable(unlockableDef.index)) RequestEventualSave();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddUnlockToken(string unlockableName) => GrantUnlockable(UnlockableCatalog.GetUnlockableDef(unlockableName));

        public void RevokeUnlockable(UnlockableDef unlockableDef)
        {
            if (unlockableDef && statSheet.RemoveUnlockable(unlockableDef.index)) RequestEventualSave();
        }

        public bool HasAchievement(string achievementName) => achievementsList.Contains(achievementName);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddAchievement(string achievementName, bool isExternal)
        {
            if (HasAchievement(achievementName)) return;
            achievementsList.Add(achievementName);
            RequestEventualSave();
        }

        public void RevokeAchievement(string achievementName)
        {
            if (achievementsList.Remove(achievementName)) RequestEventualSave();
        }

        public bool HasSurvivorUnlocked(SurvivorIndex survivorIndex)
        {
            foreach (var survivor in SurvivorCatalog.orderedSurvivorDefs)
                if (survivor && survivor.survivorIndex == survivorIndex) return HasUnlockable(survivor.unlockableDef);
            return false;
        }

        public SurvivorDef GetSurvivorPreference() => survivorPreference;

        public void SetSurvivorPreference(SurvivorDef newSurvivorPreference)
        {
            if (!newSurvivorPreference) return;
            survivorPreference = newSurvivorPreference;
        }

        public void CopyLoadout(Loadout dest) => loadout.Copy(dest);

        public void SetLoadout(Loadout newLoadout) => newLoadout.Copy(loadout);

        public void RequestEventualSave() => saveRequestPending = true;

        // A line each: the survivor preference, unlockables, achievements and each body's loadout ("body <name> <skin> <skills>").
        internal void Save()
        {
            // Writes plain space-separated text that only Read below can parse, while the game
            // stores profiles as XML.
            saveRequestPending = false;
            var lines = new List<string>();
            if (survivorPreference) lines.Add("survivor " + survivorPreference.cachedName);
            for (int i = 0; i < statSheet.GetUnlockableCount(); i++) lines.Add("unlockable " + UnlockableCatalog.GetUnlockableDef(statSheet.GetUnlockableIndex(i)).cachedName);
            foreach (var achievement in achievementsList) lines.Add("achievement " + achievement);
            foreach (var body in loadout.bodyLoadoutManager.Bodies())
                lines.Add($"body {BodyCatalog.GetBodyPrefab(body).name} {loadout.bodyLoadoutManager.GetSkinIndex(body)} {string.Join(" ", loadout.bodyLoadoutManager.GetSkillVariants(body))}".TrimEnd());
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllLines(filePath, lines);
        }

        internal void Read()
        {
            foreach (var line in File.ReadAllLines(filePath))
            {
                string[] words = line.Split(' ');
                switch (words[0])
                {
                    case "survivor": survivorPreference = SurvivorCatalog.FindSurvivorDef(words[1]); break;
                    case "unlockable": var unlockable = UnlockableCatalog.GetUnlockableDef(words[1]); if (unlockable) statSheet.AddUnlockable(unlockable.index); break;
                    case "achievement": achievementsList.Add(words[1]); break;
                    case "body":
                        var body = BodyCatalog.FindBodyIndex(words[1]);
                        if (body == BodyIndex.None) break;
                        loadout.bodyLoadoutManager.SetSkinIndex(body, uint.Parse(words[2]));
                        for (int slot = 3; slot < words.Length; slot++) loadout.bodyLoadoutManager.SetSkillVariant(body, slot - 3, uint.Parse(words[slot]));
                        break;
                }
            }
        }
    }

    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public void Copy(Loadout dest) => bodyLoadoutManager.Copy(dest.bodyLoadoutManager);

        // Resets skill variants and skins the profile has not unlocked to the first one.
        public void EnforceUnlockables(UserProfile userProfile)
        {
            foreach (var body in bodyLoadoutManager.Bodies())
            {
                var prefab = BodyCatalog.GetBodyPrefab(body);
                if (!prefab) continue;
                var skills = prefab.GetComponents<GenericSkill>();
                for (int slot = 0; slot < skills.Length; slot++)
                {
                    var family = skills[slot] ? skills[slot].skillFamily : null;
                    uint variant = bodyLoadoutManager.GetSkillVariant(body, slot);
                    if (!family || variant >= (uint)family.variants.Length) continue;
                    if (!userProfile.HasUnlockable(family.variants[variant].unlockableDef)) bodyLoadoutManager.SetSkillVariant(body, slot, 0u);
                }
                var skins = BodyCatalog.GetBodySkins(body);
                uint skin = bodyLoadoutManager.GetSkinIndex(body);
                if (skins != null && skin < (uint)skins.Length && skins[skin] && !userProfile.HasUnlockable(skins[skin].unlockableDef))
                    bodyLoadoutManager.SetSkinIndex(body, 0u);
            }
        }

        public class BodyLoadoutManager
        {
            private sealed class BodyLoadout
            {
                public readonly List<uint> skills = new List<uint>();
                public uint skin;
            }

            private readonly Dictionary<BodyIndex, BodyLoadout> bodies = new Dictionary<BodyIndex, BodyLoadout>();

            internal IEnumerable<BodyIndex> Bodies() => new List<BodyIndex>(bodies.Keys);

            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
            {
                return bodies.TryGetValue(bodyIndex, out var body) && skillSlot >= 0 && skillSlot < body.skills.Count ? body.skills[skillSlot] : 0u;
            }

            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant)
            {
                if (skillSlot < 0) return;
                var body = Get(bodyIndex);
                while (body.skills.Count <= skillSlot) body.skills.Add(0u);
                body.skills[skillSlot] = skillVariant;
            }

            internal IEnumerable<uint> GetSkillVariants(BodyIndex bodyIndex) => bodies[bodyIndex].skills;

            public uint GetSkinIndex(BodyIndex bodyIndex) => bodies.TryGetValue(bodyIndex, out var body) ? body.skin : 0u;

            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => Get(bodyIndex).skin = skinIndex;

            public void Copy(BodyLoadoutManager dest)
            {
                dest.bodies.Clear();
                foreach (var pair in bodies)
                {
                    var copy = dest.Get(pair.Key);
                    copy.skills.AddRange(pair.Value.skills);
                    copy.skin = pair.Value.skin;
                }
            }

            private BodyLoadout Get(BodyIndex bodyIndex)
            {
                if (!bodies.TryGetValue(bodyIndex, out var body)) bodies[bodyIndex] = body = new BodyLoadout();
                return body;
            }
        }
    }
}
