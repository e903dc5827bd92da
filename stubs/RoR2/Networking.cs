// Stand-in for the game's network manager: the wanted host (hosting or joining one as a guest, started and stopped to match, with the lobby or title scene), a network user per player of each connection, kicking clients and a client being kicked.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2.Networking
{
    public struct HostDescription
    {
        public enum HostType { None, Self, Steam, IPv4 }

        public HostType hostType;
    }

    public class NetworkManagerSystem : NetworkManager
    {
        public const short KickMsgType = 76;

        public class BaseKickReason : MessageBase
        {
            public virtual string GetDisplayToken() => "KICK_REASON_UNSPECIFIED";
        }

        public class SimpleLocalizedKickReason : BaseKickReason
        {
            public string baseToken;
            public string[] formatArgs;

            public SimpleLocalizedKickReason() { }

            public SimpleLocalizedKickReason(string baseToken, params string[] formatArgs)
            {
                this.baseToken = baseToken;
                this.formatArgs = formatArgs;
            }

            public override string GetDisplayToken() => baseToken;

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(baseToken);
                writer.Write(formatArgs?.Length ?? 0);
                if (formatArgs != null) foreach (var arg in formatArgs) writer.Write(arg);
            }

            public override void Deserialize(NetworkReader reader)
            {
                baseToken = reader.ReadString();
                formatArgs = new string[reader.ReadInt32()];
                for (int i = 0; i < formatArgs.Length; i++) formatArgs[i] = reader.ReadString();
            }
        }

        public static new NetworkManagerSystem singleton => NetworkManager.singleton as NetworkManagerSystem;
        public HostDescription desiredHost;

        // The console's "host 1", "connect" and "disconnect" only change the wanted host; here the session follows it.
        private void Update()
        {
            if (desiredHost.hostType == HostDescription.HostType.Self && !NetworkServer.active) StartHost();
            else if (desiredHost.hostType == HostDescription.HostType.None && NetworkServer.active) StopHost();
            else if (desiredHost.hostType == HostDescription.HostType.None && NetworkClient.active) StopClient();
            else if (desiredHost.hostType == HostDescription.HostType.IPv4 && !NetworkClient.active) StartClient();
        }

        // The host goes to the lobby scene; stopping goes back to the title.
        public override NetworkClient StartHost()
        {
            desiredHost.hostType = HostDescription.HostType.Self;
            var hostClient = base.StartHost();
            NetworkServer.RegisterHandler(PreGameRuleVoteController.VotesMsgType, PreGameRuleVoteController.OnServerVotesMessage);
            SceneManager.LoadScene("lobby");
            return hostClient;
        }

        public override void StopHost()
        {
            desiredHost = default;
            base.StopHost();
        }

        // Leaving a session, hosted or joined, goes back to the title.
        public override void StopClient()
        {
            if (client == null) return;
            desiredHost = default;
            base.StopClient();
            SceneManager.LoadScene("title");
        }

        // Every connection gets its players: the host's own connection one per local user, a guest's one.
        public override void OnServerConnect(NetworkConnection conn)
        {
            if (client == null || conn != client.connection?.peer)
            {
                AddNetworkUser(conn, null, 0);
                return;
            }
            for (int i = 0; i < LocalUserManager.readOnlyLocalUsersList.Count; i++) AddNetworkUser(conn, LocalUserManager.readOnlyLocalUsersList[i], (short)i);
        }

        private static void AddNetworkUser(NetworkConnection conn, LocalUser localUser, short playerControllerId)
        {
            NetworkServer.AddPlayerForConnection(conn, NewNetworkUser(localUser), playerControllerId);
        }

        private static GameObject NewNetworkUser(LocalUser localUser)
        {
            var userObject = new GameObject("NetworkUser", typeof(NetworkIdentity));
            userObject.AddComponent<NetworkUser>().localUser = localUser;
            Object.DontDestroyOnLoad(userObject);
            return userObject;
        }

        // In a guest's game (the host is outside this process): an object the host spawned, under the host's next netId.
        internal static void SpawnFromHost(GameObject obj, bool isLocalPlayer) => ClientScene.Spawn(obj, new NetworkInstanceId(++hostNetIds), isLocalPlayer);
        private static uint hostNetIds;

        public override NetworkClient StartClient()
        {
            desiredHost.hostType = HostDescription.HostType.IPv4;
            return base.StartClient();
        }

        public override void OnClientConnect(NetworkConnection conn)
        {
            client.RegisterHandler(KickMsgType, HandleKick);
            client.RegisterHandler(Chat.BroadcastChatMsgType, Chat.HandleBroadcastChat);
            if (NetworkServer.active) return;
            // A guest joins the host's lobby: the host spawns a network user for each of his local users.
            foreach (var localUser in LocalUserManager.readOnlyLocalUsersList) SpawnFromHost(NewNetworkUser(localUser), true);
            SceneManager.LoadScene("lobby");
        }

        // The kicked client gets the reason, then the server drops the connection.
        public void ServerKickClient(NetworkConnection conn, BaseKickReason reason)
        {
            if (conn == null) return;
            conn.Send(KickMsgType, reason);
            conn.Disconnect();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void HandleKick(NetworkMessage netMsg)
        {
            var reason = netMsg.ReadMessage<SimpleLocalizedKickReason>();
            if (singleton) singleton.HandleKick(reason);
        }

        // On the kicked client: stop wanting a host.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleKick(BaseKickReason reason)
        {
            desiredHost = default;
        }
    }
}
