public class AkAmbient : UnityEngine.MonoBehaviour { }
public static class AkSoundEngine { }
