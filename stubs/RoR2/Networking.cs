// Stand-in for the game's network manager: the wanted host (started and stopped to match), kicking clients and a client being kicked.
using System.Runtime.CompilerServices;
using UnityEngine.Networking;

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
        public BaseKickReason lastKickReason { get; private set; }

        // The console's "host 1" and "disconnect" only change the wanted host; here the session follows it.
        private void Update()
        {
            if (desiredHost.hostType == HostDescription.HostType.Self && !NetworkServer.active) StartHost();
            else if (desiredHost.hostType == HostDescription.HostType.None && NetworkServer.active) StopHost();
            else if (desiredHost.hostType == HostDescription.HostType.None && NetworkClient.active) StopClient();
        }

        public override NetworkClient StartHost()
        {
            desiredHost.hostType = HostDescription.HostType.Self;
            return base.StartHost();
        }

        public override void StopHost()
        {
            desiredHost = default;
            base.StopHost();
        }

        public override NetworkClient StartClient()
        {
            desiredHost.hostType = HostDescription.HostType.IPv4;
            return base.StartClient();
        }

        public override void OnClientConnect(NetworkConnection conn)
        {
            client.RegisterHandler(KickMsgType, HandleKick);
            client.RegisterHandler(Chat.BroadcastChatMsgType, Chat.HandleBroadcastChat);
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

        // On the kicked client: remember why, and stop wanting a host.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleKick(BaseKickReason reason)
        {
            lastKickReason = reason;
            desiredHost = default;
        }
    }
}
