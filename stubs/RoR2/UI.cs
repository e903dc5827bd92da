namespace RoR2.UI
{
    public class HUD : UnityEngine.MonoBehaviour { }
    public class CharacterSelectController : UnityEngine.MonoBehaviour
    {
        public void ClientSetReady() { }
    }
    public class ContextManager : UnityEngine.MonoBehaviour { }
    public class MPButton : UnityEngine.UI.Button { }
    public class HGButton : MPButton { }
    public class ItemIcon : UnityEngine.MonoBehaviour { }
    public class ItemInventoryDisplay : UnityEngine.EventSystems.UIBehaviour { }
    public class LanguageTextMeshController : UnityEngine.MonoBehaviour { }
    public class MPEventSystem : UnityEngine.EventSystems.EventSystem { }
    public class PauseScreenController : UnityEngine.MonoBehaviour { }
    public class SteamBuildIdLabel : UnityEngine.MonoBehaviour { }
}
namespace RoR2.UI.MainMenu
{
    public class MainMenuController : UnityEngine.MonoBehaviour { }
}
namespace RoR2.UI
{
    public class TooltipProvider : UnityEngine.MonoBehaviour { }
    public class MPEventSystemLocator : UnityEngine.MonoBehaviour { }
    public class MPEventSystemProvider : UnityEngine.MonoBehaviour { }
    public class EquipmentIcon : UnityEngine.MonoBehaviour { }
    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI { }
}
