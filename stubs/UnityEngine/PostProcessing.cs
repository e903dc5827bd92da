namespace UnityEngine.Rendering.PostProcessing
{
    public class PostProcessProfile : UnityEngine.ScriptableObject { }
    public class PostProcessVolume : UnityEngine.MonoBehaviour { }
    public class PostProcessLayer : UnityEngine.MonoBehaviour { }
    public class PostProcessEffectSettings : UnityEngine.ScriptableObject { }
}
