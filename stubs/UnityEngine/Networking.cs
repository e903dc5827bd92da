// Stand-in for Unity's UNet high-level API (UnityEngine.Networking): in-process connections whose messages are serialized to bytes and handed to the handlers registered for their id, plus the registry of spawned objects.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        private readonly uint value;
        public NetworkInstanceId(uint value) { this.value = value; }
        public uint Value => value;
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public bool IsEmpty() => value == 0;
        public bool Equals(NetworkInstanceId other) => value == other.value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && value == other.value;
        public override int GetHashCode() => (int)value;
        public override string ToString() => value.ToString();
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.value == b.value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.value != b.value;
    }

    public class NetworkWriter
    {
        public const int MaxStringLength = 32768;
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream, new UTF8Encoding(false)); }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
        public void Write(byte value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(short value) => writer.Write(value);
        public void Write(ushort value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(uint value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        /// <summary>
        /// The id is written as a fixed four-byte uint. Unity's NetworkWriter writes it with
        /// WritePackedUInt32, so payload sizes here differ from real UNet.
        /// </summary>
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);
        public void Write(GameObject value)
        {
            NetworkIdentity identity = value ? value.GetComponent<NetworkIdentity>() : null;
            Write(identity ? identity.netId : default(NetworkInstanceId));
        }
        public void Write(string value)
        {
            byte[] bytes = value == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(value);
            if (bytes.Length >= MaxStringLength) throw new IndexOutOfRangeException("Serialize(string) too long: " + bytes.Length);
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }
        public void WriteBytesFull(byte[] buffer)
        {
            int count = buffer == null ? 0 : buffer.Length;
            if (count > ushort.MaxValue) throw new IndexOutOfRangeException("WriteBytesFull too long: " + count);
            writer.Write((ushort)count);
            if (count > 0) writer.Write(buffer);
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer, false), new UTF8Encoding(false)); }
        public byte ReadByte() => reader.ReadByte();
        public bool ReadBoolean() => reader.ReadBoolean();
        public short ReadInt16() => reader.ReadInt16();
        public ushort ReadUInt16() => reader.ReadUInt16();
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public float ReadSingle() => reader.ReadSingle();
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
        /// <summary>
        /// No upper limit on the length is checked here. Unity's ReadString throws
        /// IndexOutOfRangeException when the length prefix is at or above MaxStringLength.
        /// </summary>
        public string ReadString()
        {
            ushort count = reader.ReadUInt16();
            return count == 0 ? string.Empty : Encoding.UTF8.GetString(ReadExactly(count));
        }
        public byte[] ReadBytesAndSize()
        {
            ushort count = reader.ReadUInt16();
            return count == 0 ? null : ReadExactly(count);
        }
        private byte[] ReadExactly(int count)
        {
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count) throw new EndOfStreamException("NetworkReader: " + count + " bytes wanted, " + bytes.Length + " left");
            return bytes;
        }
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            TMsg message = new TMsg();
            message.Deserialize(reader);
            return message;
        }
    }

    // One end of a link. A connection whose owner is neither the server nor a client of this process stands for the
    // other process (a guest's client, or the host seen from a guest): messages sent to it reach the handlers
    // registered on it directly.
    public class NetworkConnection
    {
        public int connectionId;
        public bool isReady;
        public float lastMessageTime;
        public bool isConnected { get; private set; }
        public NetworkConnection peer { get; private set; }
        private Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        private bool serverSide;
        private NetworkClient client;

        public NetworkConnection(int connectionId) { this.connectionId = connectionId; }

        internal static void Link(NetworkConnection a, NetworkConnection b)
        {
            a.peer = b; b.peer = a;
            a.isConnected = b.isConnected = true;
            // Both ends are marked ready as soon as they are linked. Unity sets isReady only after
            // the client reports ready through ClientScene.Ready.
            a.isReady = b.isReady = true;
        }
        internal void OwnedByServer(Dictionary<short, NetworkMessageDelegate> serverHandlers) { serverSide = true; handlers = serverHandlers; }
        internal void OwnedByClient(NetworkClient owner, Dictionary<short, NetworkMessageDelegate> clientHandlers) { client = owner; handlers = clientHandlers; }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        /// <summary>
        /// The payload is handed straight to the peer's handlers within this call. Unity queues it
        /// on a transport channel and delivers it during a later update.
        /// </summary>
        public bool Send(short msgType, MessageBase msg)
        {
            if (!isConnected) return false;
            NetworkWriter writer = new NetworkWriter();
            msg.Serialize(writer);
            peer.Receive(msgType, writer.ToArray());
            return true;
        }

        private void Receive(short msgType, byte[] payload)
        {
            lastMessageTime = Time.time;
            if (!handlers.TryGetValue(msgType, out NetworkMessageDelegate handler) || handler == null)
            {
                if (serverSide || client != null) Debug.LogError("Unknown message ID " + msgType + " connId:" + connectionId);
                return;
            }
            handler(new NetworkMessage { msgType = msgType, conn = this, reader = new NetworkReader(payload) });
        }

        public void Disconnect()
        {
            if (!isConnected) return;
            isConnected = false;
            isReady = false;
            peer.Disconnect();
            if (serverSide) NetworkServer.OnDisconnected(this);
            else if (client != null) client.OnDisconnected();
        }

        public override string ToString() => "connectionId: " + connectionId + " isReady: " + isReady;
    }

    public class NetworkClient
    {
        public static bool active { get; private set; }
        internal static NetworkClient current;
        private readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        public NetworkConnection connection { get; private set; }
        public bool isConnected => connection != null && connection.isConnected;

        internal void Connect(NetworkConnection own, NetworkConnection remote)
        {
            own.OwnedByClient(this, handlers);
            NetworkConnection.Link(own, remote);
            connection = own;
            current = this;
            active = true;
        }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public bool Send(short msgType, MessageBase msg)
        {
            if (isConnected) return connection.Send(msgType, msg);
            Debug.LogError("NetworkClient Send when not connected to a server");
            return false;
        }

        internal void OnDisconnected()
        {
            NetworkManager manager = NetworkManager.singleton;
            if (manager && manager.client == this) manager.OnClientDisconnect(connection);
        }

        internal void Shutdown()
        {
            connection?.Disconnect();
            if (current != this) return;
            current = null;
            active = false;
        }
    }

    public static class NetworkServer
    {
        private static readonly List<NetworkConnection> connectionList = new List<NetworkConnection>();
        private static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> spawned = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        private static uint nextNetId = 1;
        private static int nextConnectionId = 1;
        public static bool active { get; private set; }
        public static ReadOnlyCollection<NetworkConnection> connections { get; } = connectionList.AsReadOnly();
        internal static NetworkConnection localConnection { get; private set; }

        /// <summary>
        /// No socket is opened and no port is taken, unlike Unity's NetworkServer.Listen.
        /// </summary>
        internal static void Listen()
        {
            active = true;
            nextConnectionId = 1;
        }

        internal static NetworkConnection ConnectLocalClient(NetworkClient client)
        {
            localConnection = new NetworkConnection(0);
            localConnection.OwnedByServer(handlers);
            client.Connect(new NetworkConnection(0), localConnection);
            connectionList.Add(localConnection);
            return localConnection;
        }

        public static NetworkConnection AddGuestConnection()
        {
            if (!active) { Debug.LogError("AddGuestConnection: NetworkServer is not active"); return null; }
            NetworkConnection conn = new NetworkConnection(nextConnectionId++);
            conn.OwnedByServer(handlers);
            NetworkConnection.Link(conn, new NetworkConnection(0));
            connectionList.Add(conn);
            NetworkManager manager = NetworkManager.singleton;
            if (manager) manager.OnServerConnect(conn);
            return conn;
        }

        internal static void OnDisconnected(NetworkConnection conn)
        {
            if (!connectionList.Remove(conn)) return;
            if (conn == localConnection) localConnection = null;
            NetworkManager manager = NetworkManager.singleton;
            if (manager) manager.OnServerDisconnect(conn);
        }

        internal static void Shutdown()
        {
            active = false;
            NetworkConnection[] open = connectionList.ToArray();
            connectionList.Clear();
            localConnection = null;
            handlers.Clear();
            foreach (NetworkConnection conn in open) conn.Disconnect();
            foreach (NetworkIdentity identity in new List<NetworkIdentity>(spawned.Values)) identity.LeaveServer();
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public static bool SendToAll(short msgType, MessageBase msg)
        {
            bool sent = true;
            foreach (NetworkConnection conn in connectionList.ToArray()) sent &= conn.Send(msgType, msg);
            return sent;
        }

        public static void Spawn(GameObject obj) => SpawnObject(obj, null, 0);

        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            if (conn == null) { Debug.LogError("AddPlayer: connection is null"); return false; }
            return SpawnObject(player, conn, playerControllerId);
        }

        /// <summary>
        /// Spawning here only records the identity in the shared registry. Unity's
        /// NetworkServer.Spawn also sends spawn messages to ready clients. This version keeps no
        /// per-connection player controller list, so a second player for the same controller id is
        /// not rejected as it is in Unity.
        /// </summary>
        private static bool SpawnObject(GameObject obj, NetworkConnection owner, short playerControllerId)
        {
            if (!active) { Debug.LogError("SpawnObject for " + obj + ", NetworkServer is not active. Cannot spawn objects without an active server."); return false; }
            NetworkIdentity identity = Identity(obj);
            if (!identity) return false;
            NetworkInstanceId netId = identity.isServer ? identity.netId : new NetworkInstanceId(nextNetId++);
            bool localPlayer = owner != null && owner == localConnection;
            NetworkConnection toServer = localPlayer && NetworkClient.current != null ? NetworkClient.current.connection : null;
            identity.Register(netId, true, NetworkClient.active, owner, playerControllerId, localPlayer, toServer);
            return true;
        }

        /// <summary>
        /// No destroy message goes to clients, unlike Unity; the object is only unregistered and
        /// destroyed in this process.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            NetworkIdentity identity = Identity(obj);
            if (!identity) return;
            identity.Unregister();
            Object.Destroy(obj);
        }

        public static void DestroyPlayersForConnection(NetworkConnection conn)
        {
            List<NetworkIdentity> owned = new List<NetworkIdentity>();
            foreach (NetworkIdentity identity in spawned.Values)
                if (identity.connectionToClient == conn) owned.Add(identity);
            if (owned.Count == 0) Debug.LogWarning("Empty player list given to NetworkServer.Destroy(), nothing to do.");
            foreach (NetworkIdentity identity in owned) Destroy(identity.gameObject);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            spawned.TryGetValue(netId, out NetworkIdentity identity) && identity && identity.isServer ? identity.gameObject : null;

        internal static NetworkIdentity Identity(GameObject obj)
        {
            if (!obj) { Debug.LogError("NetworkServer: GameObject is null"); return null; }
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (!identity) Debug.LogError("GameObject " + obj.name + " doesn't have NetworkIdentity.");
            return identity;
        }
    }

    // The client's view of spawned objects. In a guest process, objects the host spawned are registered here
    // with the netId the host gave them.
    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity identity) && identity && identity.isClient ? identity.gameObject : null;

        public static bool Spawn(GameObject obj, NetworkInstanceId netId, bool isLocalPlayer)
        {
            if (!NetworkClient.active || NetworkServer.active) { Debug.LogError("ClientScene.Spawn needs a client-only process"); return false; }
            NetworkIdentity identity = NetworkServer.Identity(obj);
            if (!identity) return false;
            identity.Register(netId, false, true, null, 0, isLocalPlayer, isLocalPlayer ? NetworkClient.current.connection : null);
            return true;
        }

        internal static void DestroyAllClientObjects()
        {
            foreach (NetworkIdentity identity in new List<NetworkIdentity>(NetworkServer.spawned.Values))
            {
                identity.Unregister();
                if (identity) Object.Destroy(identity.gameObject);
            }
        }
    }

    public sealed class NetworkIdentity : UnityEngine.MonoBehaviour
    {
        public NetworkInstanceId netId { get; private set; }
        public bool isServer { get; private set; }
        public bool isClient { get; private set; }
        public bool isLocalPlayer { get; private set; }
        public bool hasAuthority { get; private set; }
        public short playerControllerId { get; private set; }
        public NetworkConnection connectionToClient { get; private set; }
        public NetworkConnection connectionToServer { get; private set; }

        internal void Register(NetworkInstanceId id, bool server, bool client, NetworkConnection owner, short controllerId, bool localPlayer, NetworkConnection toServer)
        {
            if (!netId.IsEmpty() && netId != id) NetworkServer.spawned.Remove(netId);
            netId = id;
            isServer = server;
            isClient = client;
            connectionToClient = owner;
            playerControllerId = controllerId;
            isLocalPlayer = localPlayer;
            connectionToServer = toServer;
            hasAuthority = localPlayer || (server && owner == null);
            NetworkServer.spawned[id] = this;
        }

        internal void LeaveServer()
        {
            isServer = false;
            connectionToClient = null;
            hasAuthority = isLocalPlayer;
        }

        internal void Unregister()
        {
            if (!netId.IsEmpty() && NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity registered) && ReferenceEquals(registered, this))
                NetworkServer.spawned.Remove(netId);
            netId = default(NetworkInstanceId);
            isServer = isClient = isLocalPlayer = hasAuthority = false;
            connectionToClient = connectionToServer = null;
        }

        private void OnDestroy() => Unregister();
    }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        private NetworkIdentity identity;
        public NetworkIdentity netIdentity => identity ? identity : (identity = GetComponent<NetworkIdentity>());
        public NetworkInstanceId netId => netIdentity ? netIdentity.netId : default(NetworkInstanceId);
        public bool isServer => netIdentity && netIdentity.isServer;
        public bool isClient => netIdentity && netIdentity.isClient;
        public bool isLocalPlayer => netIdentity && netIdentity.isLocalPlayer;
        public bool hasAuthority => netIdentity && netIdentity.hasAuthority;
        public short playerControllerId => netIdentity ? netIdentity.playerControllerId : (short)0;
        public NetworkConnection connectionToClient => netIdentity ? netIdentity.connectionToClient : null;
        public NetworkConnection connectionToServer => netIdentity ? netIdentity.connectionToServer : null;
    }

    // A host process: StartHost makes this process the server and its local client. A guest process: StartClient
    // connects a client to a host outside this process (client.connection.peer stands for it).
    public class NetworkManager : UnityEngine.MonoBehaviour
    {
        public static NetworkManager singleton;
        public NetworkClient client;

        /// <summary>
        /// Awake only overwrites singleton. Unity's NetworkManager also keeps a single instance
        /// across scene loads when dontDestroyOnLoad is set and destroys duplicates.
        /// </summary>
        protected virtual void Awake() { singleton = this; }

        public virtual NetworkClient StartHost()
        {
            singleton = this;
            NetworkServer.Listen();
            client = new NetworkClient();
            NetworkConnection conn = NetworkServer.ConnectLocalClient(client);
            OnStartClient(client);
            OnServerConnect(conn);
            OnClientConnect(client.connection);
            return client;
        }

        public virtual void StopHost()
        {
            NetworkServer.Shutdown();
            StopClient();
        }

        public virtual NetworkClient StartClient()
        {
            singleton = this;
            client = new NetworkClient();
            client.Connect(new NetworkConnection(0), new NetworkConnection(0));
            OnStartClient(client);
            OnClientConnect(client.connection);
            return client;
        }

        public virtual void StopClient()
        {
            NetworkClient stopping = client;
            client = null;
            stopping?.Shutdown();
            if (!NetworkServer.active) ClientScene.DestroyAllClientObjects();
        }

        public virtual void OnStartClient(NetworkClient client) { }
        public virtual void OnServerConnect(NetworkConnection conn) { }
        public virtual void OnServerDisconnect(NetworkConnection conn) => NetworkServer.DestroyPlayersForConnection(conn);
        /// <summary>
        /// This empty default leaves out what Unity's OnClientConnect does: it calls
        /// ClientScene.Ready and, when autoCreatePlayer is set, ClientScene.AddPlayer.
        /// </summary>
        public virtual void OnClientConnect(NetworkConnection conn) { }
        public virtual void OnClientDisconnect(NetworkConnection conn) => StopClient();
    }
}
