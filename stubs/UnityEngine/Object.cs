namespace UnityEngine
{
    public class Object { }
    public sealed class GameObject : Object { }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class Transform : Component { }
    public class ScriptableObject : Object { }
}
namespace UnityEngine
{
    public class SerializeField : System.Attribute { }
    public class CustomYieldInstruction : System.Collections.IEnumerator { public object Current => null; public virtual bool keepWaiting => false; public bool MoveNext() => keepWaiting; public void Reset() { } }
    public class WaitForSecondsRealtime : CustomYieldInstruction { }
    public static class Time { }
    public static class Debug { }
    public static class Application { }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public static class Resources { }
    public static class JsonUtility { }
}
