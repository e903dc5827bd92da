namespace UnityEngine.Networking
{
    public class NetworkClient { }
    public class NetworkConnection { }
    public struct NetworkInstanceId { }
    public class NetworkMessage { }
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);
    public class NetworkReader { }
    public class NetworkWriter { }
    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }
    public class NetworkBehaviour : UnityEngine.MonoBehaviour { }
    public sealed class NetworkIdentity : UnityEngine.MonoBehaviour { }
}
namespace UnityEngine.Networking
{
    public static class NetworkServer { }
    public class NetworkManager : UnityEngine.MonoBehaviour { }
}
