// Stand-in for a first-person camera plug-in: its GUID and its [Camera] FirstPersonEnabled setting.
using BepInEx;
using BepInEx.Configuration;

namespace FirstPerson
{
    [BepInPlugin("com.sample.firstperson", "FirstPerson", "1.0.0")]
    public class FirstPersonPlugin : BaseUnityPlugin
    {
        public ConfigEntry<bool> FirstPersonEnabled;

        void Awake() => FirstPersonEnabled = Config.Bind("Camera", "FirstPersonEnabled", true, "View the game from the body's eyes.");
    }
}
