// Stand-in for Unity's post-processing stack v2: profiles holding effect settings with overridable
// parameters, and volumes that carry a profile with their blend settings.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public class PostProcessProfile : UnityEngine.ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            if (HasSettings<T>()) throw new InvalidOperationException("An effect of type " + typeof(T) + " is already in the profile");
            var effect = ScriptableObject.CreateInstance<T>();
            settings.Add(effect);
            return effect;
        }
        public bool HasSettings<T>() where T : PostProcessEffectSettings => settings.Exists(s => s is T);
    }

    public class PostProcessVolume : UnityEngine.MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
        public bool isGlobal;
        public float weight = 1f;
        public float priority;
    }

    /// <summary>
    /// Empty here, so nothing renders or blends the volumes; in the post-processing stack this
    /// component applies them to its camera.
    /// </summary>
    public class PostProcessLayer : UnityEngine.MonoBehaviour { }

    public class PostProcessEffectSettings : UnityEngine.ScriptableObject
    {
        public bool active = true;
    }

    public abstract class ParameterOverride<T>
    {
        public bool overrideState;
        public T value;
        public void Override(T x) { overrideState = true; value = x; }
        public static implicit operator T(ParameterOverride<T> prop) => prop.value;
    }
    public sealed class FloatParameter : ParameterOverride<float> { }
    public sealed class ColorParameter : ParameterOverride<Color> { }
}
