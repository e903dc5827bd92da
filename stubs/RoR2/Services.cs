// Stand-in for the game's small services: chat, random numbers, layers, legacy resource paths, effects, sounds and key glyphs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public abstract class ChatMessageBase : MessageBase
    {
        public abstract string ConstructChatString();
    }

    public static class Chat
    {
        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;

            public override string ConstructChatString()
            {
                string text = Language.GetString(baseToken);
                if (paramTokens == null || paramTokens.Length == 0) return text;
                var args = new object[paramTokens.Length];
                for (int i = 0; i < args.Length; i++) args[i] = Language.GetString(paramTokens[i]);
                try { return string.Format(text, args); }
                catch (FormatException) { return text; }
            }

            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(baseToken);
                writer.Write(paramTokens?.Length ?? 0);
                if (paramTokens != null) foreach (var token in paramTokens) writer.Write(token);
            }

            public override void Deserialize(NetworkReader reader)
            {
                baseToken = reader.ReadString();
                paramTokens = new string[reader.ReadInt32()];
                for (int i = 0; i < paramTokens.Length; i++) paramTokens[i] = reader.ReadString();
            }
        }

        public const short BroadcastChatMsgType = 59;
        private static readonly List<string> log = new List<string>();
        public static readonly ReadOnlyCollection<string> readOnlyLog = log.AsReadOnly();
        public static event Action onChatChanged;

        public class BroadcastChatMessage : MessageBase
        {
            public ChatMessageBase chatMessage;

            public override void Serialize(NetworkWriter writer)
            {
                // The message type goes out as its assembly-qualified name in this stub, while the
                // game writes an index into its registered chat message types.
                writer.Write(chatMessage.GetType().AssemblyQualifiedName);
                chatMessage.Serialize(writer);
            }

            public override void Deserialize(NetworkReader reader)
            {
                var type = Type.GetType(reader.ReadString());
                chatMessage = type != null ? (ChatMessageBase)Activator.CreateInstance(type) : null;
                chatMessage?.Deserialize(reader);
            }
        }

        // Every connected client, the host's own included, gets the message and adds it to its chat.
        public static void SendBroadcastChat(ChatMessageBase message)
        {
            if (NetworkServer.active) NetworkServer.SendToAll(BroadcastChatMsgType, new BroadcastChatMessage { chatMessage = message });
        }

        internal static void HandleBroadcastChat(NetworkMessage netMsg)
        {
            var chatMessage = netMsg.ReadMessage<BroadcastChatMessage>().chatMessage;
            if (chatMessage != null) AddMessage(chatMessage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddMessage(ChatMessageBase message)
        {
            string text = message?.ConstructChatString();
            if (text == null) return;
            log.Add(text);
            onChatChanged?.Invoke();
        }
    }

    // xoroshiro128+ seeded through splitmix64.
    public class Xoroshiro128Plus
    {
        private ulong state0;
        private ulong state1;

        public Xoroshiro128Plus(ulong seed)
        {
            state0 = SplitMix(ref seed);
            state1 = SplitMix(ref seed);
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public ulong nextUlong
        {
            get
            {
                ulong s0 = state0, s1 = state1, result = s0 + s1;
                s1 ^= s0;
                state0 = ((s0 << 24) | (s0 >> 40)) ^ s1 ^ (s1 << 16);
                state1 = (s1 << 37) | (s1 >> 27);
                return result;
            }
        }
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex ui = new LayerIndex(5);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex postProcess = new LayerIndex(27);

        public readonly int intVal;
        public LayerIndex(int intVal) { this.intVal = intVal; }
        public int mask => 1 << intVal;
    }

    // Assets the game loads by their old Resources path; content registers them under that path.
    public static class LegacyResourcesAPI
    {
        private static readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string path, UnityEngine.Object asset) => assets[path] = asset;

        /// <summary>
        /// Only what Register has stored comes back here, and an unknown path gives null, while the
        /// game's API loads the asset by path from its packaged content.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            return path != null && assets.TryGetValue(path, out var asset) ? asset as T : null;
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = new Color32(255, 255, 255, 255);
        public GameObject rootObject;

        public void SetNetworkedObjectReference(GameObject networkedObject) => rootObject = networkedObject;
    }

    public static class EffectManager
    {
        /// <summary>
        /// The transmit argument and the color are ignored in this stub, which only instantiates
        /// the prefab locally, unlike the game, where a transmitted effect spawned on the server is
        /// also sent to clients.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            var effect = UnityEngine.Object.Instantiate(effectPrefab);
            effect.transform.position = effectData.origin;
            effect.transform.rotation = effectData.rotation;
            effect.transform.localScale = Vector3.one * effectData.scale;
            if (effectData.rootObject) effect.transform.SetParent(effectData.rootObject.transform, true);
        }
    }

    public static class Util
    {
        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId)
        {
            return NetworkServer.active ? NetworkServer.FindLocalObject(networkInstanceId) : ClientScene.FindLocalObject(networkInstanceId);
        }

        public static uint PlaySound(string soundString, GameObject gameObject) => AkSoundEngine.PostEvent(soundString, gameObject);
    }

    // The key bound to an action for the local user who owns the event system, as text.
    public static class Glyphs
    {
        private static readonly Dictionary<string, int> actionIds = new Dictionary<string, int> { { "Interact", 5 } };

        public static string GetGlyphString(RoR2.UI.MPEventSystemLocator eventSystemLocator, string actionName)
        {
            var eventSystem = eventSystemLocator ? eventSystemLocator.eventSystem : null;
            LocalUser owner = null;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                if (eventSystem && user.eventSystem == eventSystem) owner = user;
            var player = owner?.inputPlayer;
            // Only the action names listed in actionIds resolve here, and any other name comes
            // back unchanged, while the game looks up any action by its name.
            if (player == null || !actionIds.TryGetValue(actionName, out int actionId)) return actionName;
            var map = player.controllers.maps.GetFirstElementMapWithAction(player.controllers.Keyboard, actionId, true)
                ?? player.controllers.maps.GetFirstElementMapWithAction(player.controllers.Mouse, actionId, true);
            return map != null ? map.elementIdentifierName : actionName;
        }
    }
}
