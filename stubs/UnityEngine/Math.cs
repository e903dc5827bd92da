namespace UnityEngine
{
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Quaternion { }
    public struct Color { }
    public struct Color32 { }
    public struct Ray { }
    public struct Rect { }
    public struct Bounds { }
    public static class Mathf { }
}
namespace UnityEngine
{
    public class AnimationCurve { }
    public class Gradient { }
    public struct GradientAlphaKey { }
    public struct GradientColorKey { }
}
