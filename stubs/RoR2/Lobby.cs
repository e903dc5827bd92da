// Stand-in for the game's pre-run lobby: the lobby controller, ready votes, rule votes, the platform lobby and pausing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class PreGameController : NetworkBehaviour
    {
        public enum PregameState { Idle, Launching, Launched }

        public static PreGameController instance { get; private set; }
        public GameObject lobbyBackground;
        public GameObject gameModePrefab;
        public PregameState pregameState;
        public readonly RuleChoiceMask resolvedRuleChoiceMask = new RuleChoiceMask();
        private NetworkRuleBook networkRuleBookComponent;
        private readonly RuleBook votedRuleBook = new RuleBook();

        public RuleBook readOnlyRuleBook => networkRuleBookComponent.ruleBook;

        private void Awake()
        {
            networkRuleBookComponent = GetComponent<NetworkRuleBook>();
            if (!networkRuleBookComponent) networkRuleBookComponent = gameObject.AddComponent<NetworkRuleBook>();
        }

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        // The players' rule votes belong to this lobby and end with it.
        private void OnDestroy()
        {
            foreach (var controller in PreGameRuleVoteController.instancesList.ToArray())
                if (controller) Destroy(controller.gameObject);
        }

        // The host gives every player a rule vote controller; in a guest's game it arrives as the host's object.
        private void Update()
        {
            foreach (var user in NetworkUser.readOnlyInstancesList)
                if (user && !PreGameRuleVoteController.FindForUser(user)) PreGameRuleVoteController.CreateForNetworkUserServer(user);
            if (!NetworkServer.active) return;
            RecalculateModifierAvailability();
            UpdateGameVotes();
        }

        // The launch goes on the server's fixed step.
        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (pregameState == PregameState.Idle && EveryoneReady()) StartLaunch();
            else if (pregameState == PregameState.Launching) StartRun();
        }

        private bool EveryoneReady()
        {
            var votes = GetComponent<VoteController>();
            if (!votes) return false;
            int voters = 0;
            for (int i = 0; i < votes.GetVoteCount(); i++)
            {
                var vote = votes.GetVote(i);
                if (!vote.networkUserObject) continue;
                if (vote.voteChoiceIndex != 0) return false;
                voters++;
            }
            return voters > 0;
        }

        private void RecalculateModifierAvailability()
        {
            bool solo = NetworkUser.readOnlyInstancesList.Count <= 1;
            for (int i = 0; i < RuleCatalog.choiceCount; i++)
            {
                var choice = RuleCatalog.GetChoiceDef(i);
                bool available = solo ? choice.availableInSinglePlayer : choice.availableInMultiPlayer;
                if (available && choice.requiredUnlockable) available = SomeoneHas(choice.requiredUnlockable);
                resolvedRuleChoiceMask[i] = available;
            }
        }

        private static bool SomeoneHas(UnlockableDef unlockable)
        {
            foreach (var user in NetworkUser.readOnlyInstancesList)
                if (user && user.unlockables.Contains(unlockable.index)) return true;
            return false;
        }

        // Each rule takes the available choice with the most votes; without votes it keeps its default.
        private void UpdateGameVotes()
        {
            bool changed = false;
            for (int ruleIndex = 0; ruleIndex < RuleCatalog.ruleCount; ruleIndex++)
            {
                var rule = RuleCatalog.GetRuleDef(ruleIndex);
                var counts = new int[rule.choices.Count];
                foreach (var controller in PreGameRuleVoteController.instancesList)
                {
                    int choice = controller.GetReceivedVote(ruleIndex);
                    if (choice >= 0 && choice < counts.Length && resolvedRuleChoiceMask[rule.choices[choice].globalIndex]) counts[choice]++;
                }
                int best = -1;
                for (int choice = 0; choice < counts.Length; choice++)
                    if (counts[choice] > 0 && (best < 0 || counts[choice] > counts[best])) best = choice;
                if (best < 0) best = rule.defaultChoiceIndex;
                if (readOnlyRuleBook.GetRuleChoice(rule) != rule.choices[best]) changed = true;
                votedRuleBook.ApplyChoice(rule.choices[best]);
            }
            if (changed) networkRuleBookComponent.SetRuleBook(votedRuleBook);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartLaunch()
        {
            if (!NetworkServer.active || pregameState != PregameState.Idle) return;
            pregameState = PregameState.Launching;
        }

        // Called every frame while launching, until it gets through; the lobby then gives way to the run.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartRun()
        {
            if (!NetworkServer.active || pregameState == PregameState.Launched) return;
            pregameState = PregameState.Launched;
            if (gameModePrefab)
            {
                var runObject = Instantiate(gameModePrefab);
                var book = runObject.GetComponent<NetworkRuleBook>();
                if (book) book.SetRuleBook(readOnlyRuleBook);
                if (runObject.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(runObject);
            }
            Destroy(gameObject);
        }
    }

    public struct UserVote
    {
        public GameObject networkUserObject;
        public int voteChoiceIndex;
    }

    public class VoteController : NetworkBehaviour
    {
        public bool canRevokeVote = true;
        public bool canChangeVote = true;
        private readonly List<UserVote> votes = new List<UserVote>();

        public int GetVoteCount() => votes.Count;
        public UserVote GetVote(int i) => votes[i];

        public void ReceiveUserVote(NetworkUser networkUser, int voteChoiceIndex)
        {
            if (!networkUser) return;
            int i = votes.FindIndex(vote => vote.networkUserObject == networkUser.gameObject);
            if (i < 0)
            {
                votes.Add(new UserVote { networkUserObject = networkUser.gameObject, voteChoiceIndex = -1 });
                i = votes.Count - 1;
            }
            var current = votes[i];
            if (voteChoiceIndex < 0 ? !canRevokeVote : current.voteChoiceIndex >= 0 && !canChangeVote) return;
            current.voteChoiceIndex = Math.Max(-1, voteChoiceIndex);
            votes[i] = current;
        }

        private void Update()
        {
            if (!NetworkServer.active) return;
            votes.RemoveAll(vote => !vote.networkUserObject);
            foreach (var user in NetworkUser.readOnlyInstancesList)
                if (user && votes.FindIndex(vote => vote.networkUserObject == user.gameObject) < 0)
                    votes.Add(new UserVote { networkUserObject = user.gameObject, voteChoiceIndex = -1 });
        }
    }

    public class PreGameRuleVoteController : NetworkBehaviour
    {
        public struct Vote
        {
            private byte internalValue;
            public bool hasVoted => internalValue != 0;
            public int choiceValue
            {
                get => internalValue - 1;
                set => internalValue = (byte)(value + 1);
            }
        }

        internal static readonly List<PreGameRuleVoteController> instancesList = new List<PreGameRuleVoteController>();
        public static event Action onVotesUpdated;
        public const short VotesMsgType = 60;

        // A guest's votes on their way to the host: one byte a rule, 0 for no vote, else the choice's local index + 1.
        public class VotesMessage : MessageBase
        {
            public NetworkInstanceId controller;
            public byte[] votes;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(controller);
                writer.WriteBytesFull(votes);
            }

            public override void Deserialize(NetworkReader reader)
            {
                controller = reader.ReadNetworkId();
                votes = reader.ReadBytesAndSize() ?? new byte[0];
            }
        }

        public NetworkUser networkUser;
        private Vote[] votes = new Vote[0];
        private Vote[] receivedVotes = new Vote[0];
        private bool clientShouldTransmit;

        public static PreGameRuleVoteController FindForUser(NetworkUser networkUser)
        {
            foreach (var controller in instancesList)
                if (controller && controller.networkUser && controller.networkUser == networkUser) return controller;
            return null;
        }

        public static PreGameRuleVoteController CreateForNetworkUserServer(NetworkUser networkUser)
        {
            var controller = new GameObject("PreGameRuleVoteController", typeof(NetworkIdentity)).AddComponent<PreGameRuleVoteController>();
            controller.networkUser = networkUser;
            if (NetworkServer.active) NetworkServer.Spawn(controller.gameObject);
            else Networking.NetworkManagerSystem.SpawnFromHost(controller.gameObject, false);
            return controller;
        }

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);

        public void SetVote(int ruleIndex, int choiceValue)
        {
            var rule = RuleCatalog.GetRuleDef(ruleIndex);
            if (rule == null) return;
            if (votes.Length < RuleCatalog.ruleCount) Array.Resize(ref votes, RuleCatalog.ruleCount);
            if (choiceValue >= rule.choices.Count) choiceValue = -1;
            if (votes[ruleIndex].choiceValue == choiceValue) return;
            votes[ruleIndex].choiceValue = choiceValue;
            clientShouldTransmit = true;
        }

        internal int GetReceivedVote(int ruleIndex) => ruleIndex < receivedVotes.Length ? receivedVotes[ruleIndex].choiceValue : -1;

        private void Update()
        {
            if (NetworkServer.active && !networkUser)
            {
                Destroy(gameObject);
                return;
            }
            if (!clientShouldTransmit) return;
            clientShouldTransmit = false;
            ClientTransmitVotesToServer();
        }

        // The server takes the votes over and tells everyone that they changed; a guest's client sends them to the host.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClientTransmitVotesToServer()
        {
            if (!NetworkServer.active)
            {
                var client = NetworkManager.singleton ? NetworkManager.singleton.client : null;
                client?.Send(VotesMsgType, new VotesMessage { controller = netId, votes = Array.ConvertAll(votes, vote => (byte)(vote.choiceValue + 1)) });
                return;
            }
            receivedVotes = (Vote[])votes.Clone();
            onVotesUpdated?.Invoke();
        }

        // The host takes a guest's votes from his message, for the controller of his own network user.
        internal static void OnServerVotesMessage(NetworkMessage message)
        {
            var received = message.ReadMessage<VotesMessage>();
            var found = NetworkServer.FindLocalObject(received.controller);
            var controller = found ? found.GetComponent<PreGameRuleVoteController>() : null;
            if (!controller || !controller.networkUser || controller.networkUser.connectionToClient != message.conn) return;
            controller.votes = Array.ConvertAll(received.votes, value => new Vote { choiceValue = value - 1 });
            controller.receivedVotes = (Vote[])controller.votes.Clone();
            onVotesUpdated?.Invoke();
        }
    }

    public class NetworkRuleBook : NetworkBehaviour
    {
        public readonly RuleBook ruleBook = new RuleBook();
        public event Action<NetworkRuleBook> onRuleBookUpdated;

        /// <summary>
        /// The rule book is copied and the event is raised on this machine only. Nothing marks the
        /// component dirty or sends the book to clients, so guests never receive the host's rules.
        /// The game's NetworkRuleBook is synchronised over the network.
        /// </summary>
        public void SetRuleBook(RuleBook newRuleBook)
        {
            ruleBook.Copy(newRuleBook);
            onRuleBookUpdated?.Invoke(this);
        }
    }

    // A prompt one player at a time works with; the local user who is that player gets it displayed.
    public class NetworkUIPromptController : NetworkBehaviour
    {
        public CharacterMaster currentParticipantMaster { get; private set; }
        public LocalUser currentLocalParticipant { get; private set; }
        public event Action<NetworkUIPromptController, LocalUser, CameraRigController> onDisplayBegin;
        public event Action<NetworkUIPromptController, LocalUser, CameraRigController> onDisplayEnd;

        public void SetParticipantMasterFromInteractor(Interactor activator)
        {
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            SetParticipantMaster(body ? body.master : null);
        }

        public void ClearParticipant() => SetParticipantMaster(null);

        private void SetParticipantMaster(CharacterMaster newParticipantMaster)
        {
            if (currentParticipantMaster == newParticipantMaster) return;
            var previous = currentLocalParticipant;
            currentLocalParticipant = null;
            if (previous != null) onDisplayEnd?.Invoke(this, previous, previous.currentNetworkUser ? previous.currentNetworkUser.cameraRigController : null);
            currentParticipantMaster = newParticipantMaster;
            if (!newParticipantMaster) return;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                if (user.currentNetworkUser && user.currentNetworkUser.master == newParticipantMaster) currentLocalParticipant = user;
            if (currentLocalParticipant != null) onDisplayBegin?.Invoke(this, currentLocalParticipant, currentLocalParticipant.currentNetworkUser.cameraRigController);
        }

        private void OnDestroy() => ClearParticipant();
    }

    public static class PlatformSystems
    {
        /// <summary>
        /// The lobby manager is always this local one. The game assigns a platform lobby manager,
        /// such as Steam's, at startup.
        /// </summary>
        public static LobbyManager lobbyManager = new LocalLobbyManager();
    }

    public abstract class LobbyManager
    {
        public abstract bool isInLobby { get; }
        public abstract bool CanInvite();
        public abstract void OpenInviteOverlay();
        public abstract void CreateLobby();
        public abstract void LeaveLobby();
        public abstract int GetLobbyMemberCount();
    }

    // The platform lobby of a game played on this machine: its members are the network users.
    public class LocalLobbyManager : LobbyManager
    {
        private bool inLobby;
        public int inviteOverlaysOpened;

        public override bool isInLobby => inLobby;
        public override bool CanInvite() => inLobby;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OpenInviteOverlay() => inviteOverlaysOpened++;
        public override void CreateLobby() => inLobby = true;

        // A person accepts an invite: he joins the lobby and his game connects to its host.
        public void JoinLobby()
        {
            inLobby = true;
            Console.instance.SubmitCmd(null, "connect", false);
        }
        public override void LeaveLobby() => inLobby = false;
        /// <summary>
        /// The count comes from the network users, at least 1 while in the lobby and 0 outside it.
        /// No platform lobby membership is queried.
        /// </summary>
        public override int GetLobbyMemberCount() => inLobby ? Math.Max(1, NetworkUser.readOnlyInstancesList.Count) : 0;
    }

    public static class PauseManager
    {
        public static bool IsAbleToPause = true;
        private static GameObject pauseScreenInstance;

        public static bool PauseScreenIsOpen() => pauseScreenInstance;

        // The game's pause input: Escape toggles the pause screen during a session.
        internal static void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape) && NetworkClient.active) TogglePauseScreen();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TogglePauseScreen()
        {
            if (pauseScreenInstance)
            {
                UnityEngine.Object.Destroy(pauseScreenInstance);
                pauseScreenInstance = null;
            }
            else if (IsAbleToPause)
            {
                pauseScreenInstance = new GameObject("PauseScreen");
                pauseScreenInstance.AddComponent<RoR2.UI.PauseScreenController>();
                pauseScreenInstance.AddComponent<PauseStopController>();
            }
        }
    }

    public class PauseStopController : MonoBehaviour
    {
        public static PauseStopController instance { get; private set; }
        private LocalUser _localUser;
        public bool isPaused { get; private set; }

        public bool canControlPause
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => NetworkServer.active && _localUser != null && NetworkUser.readOnlyInstancesList.Count <= 1;
        }

        private void Awake()
        {
            if (LocalUserManager.readOnlyLocalUsersList.Count > 0) _localUser = LocalUserManager.readOnlyLocalUsersList[0];
        }

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public void Pause(bool shouldPause)
        {
            if (shouldPause == isPaused || !canControlPause) return;
            isPaused = shouldPause;
            Time.timeScale = shouldPause ? 0f : 1f;
        }
    }
}
