namespace RoR2
{
    public class CameraRigController : UnityEngine.MonoBehaviour { }
    public interface ICameraStateProvider { }
    public struct CameraState { }
}
namespace RoR2.PostProcessing
{
    public class DamageIndicator : UnityEngine.MonoBehaviour { }
}
namespace RoR2
{
    // RoR2's post-process ramp fog effect, in RoR2's own assembly.
    public sealed class RampFog : UnityEngine.Rendering.PostProcessing.PostProcessEffectSettings { }
}
