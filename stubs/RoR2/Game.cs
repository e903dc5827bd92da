namespace RoR2
{
    public class PreGameController : UnityEngine.Networking.NetworkBehaviour
    {
        public void StartLaunch() { }
        public void StartRun() { }
    }
    public class VoteController : UnityEngine.Networking.NetworkBehaviour { }
    public class PreGameRuleVoteController : UnityEngine.Networking.NetworkBehaviour { }
    public class Run : UnityEngine.Networking.NetworkBehaviour { }
    public class RunReport
    {
        public class PlayerInfo { }
    }
    public class Stage : UnityEngine.Networking.NetworkBehaviour { }
    public static class PauseManager
    {
        public static void TogglePauseScreen() { }
    }
    public class PauseStopController : UnityEngine.MonoBehaviour
    {
        public bool canControlPause => true;
    }
    public class SplashScreenController : UnityEngine.MonoBehaviour { }
    public class TeamManager : UnityEngine.Networking.NetworkBehaviour { }
    public class RunArtifactManager : UnityEngine.Networking.NetworkBehaviour { }
    public class GlobalEventManager : UnityEngine.MonoBehaviour { }
    public static class Chat
    {
        public class SimpleChatMessage : ChatMessageBase { }
    }
    public abstract class ChatMessageBase : UnityEngine.Networking.MessageBase { }
}
namespace RoR2
{
    public class RoR2Application : UnityEngine.MonoBehaviour { }
    public class Console : UnityEngine.MonoBehaviour { }
    public class IntroCutsceneController : UnityEngine.MonoBehaviour { }
    public class SceneExitController : UnityEngine.MonoBehaviour { }
    public class MusicController : UnityEngine.MonoBehaviour { }
    public class MusicTrackDef : UnityEngine.ScriptableObject { }
    public class NetworkRuleBook : UnityEngine.Networking.NetworkBehaviour { }
    public class NetworkUIPromptController : UnityEngine.Networking.NetworkBehaviour { }
    public static class PlatformSystems { }
    public abstract class LobbyManager { }
    public struct UserVote { }
    public class TeleporterInteraction : UnityEngine.Networking.NetworkBehaviour { }
    public class PortalDialerController : UnityEngine.Networking.NetworkBehaviour { }
    public class ShrineDeathBehavior : UnityEngine.MonoBehaviour { }
    public class Language { }
    public static class Util { }
    public class Xoroshiro128Plus { }
    public struct LayerIndex { }
    public static class LegacyResourcesAPI { }
    public static class EffectManager { }
    public class EffectData { }
    public static class Glyphs { }
    public static class AchievementManager { }
    public class AchievementDef { }
}
namespace RoR2.Networking
{
    public class NetworkManagerSystem : UnityEngine.Networking.NetworkManager
    {
        public class BaseKickReason : UnityEngine.Networking.MessageBase { }
        public class SimpleLocalizedKickReason : BaseKickReason { }
    }
    public struct HostDescription { }
}
namespace RoR2.Stats
{
    public class StatManager { }
}
