namespace UnityEngine
{
    public class Rigidbody : Component { }
}
namespace UnityEngine
{
    public class Collider : Component { }
    public struct RaycastHit { }
    public static class Physics { }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}
