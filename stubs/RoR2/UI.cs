// Stand-in for RoR2's UI toolkit: buttons, language-bound labels, multiplayer event systems and their lookup, tooltips, dialog boxes, the pause screen, the build-id label and the lobby's character select.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class MPButton : Button { }

    public class HGButton : MPButton
    {
        public string hoverToken;
        public LanguageTextMeshController hoverLanguageTextMeshController;

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (hoverLanguageTextMeshController) hoverLanguageTextMeshController.token = hoverToken;
        }
    }

    public class HGTextMeshProUGUI : TextMeshProUGUI { }

    // Shows Language.GetString(token) on the TMP label of its GameObject, again whenever the language changes while it is enabled.
    public class LanguageTextMeshController : MonoBehaviour
    {
        [SerializeField] string _token;

        public string token
        {
            get => _token;
            set { if (value == _token) return; _token = value; UpdateLabel(); }
        }

        void Start() => UpdateLabel();
        void OnEnable() => Language.onCurrentLanguageChanged += UpdateLabel;
        void OnDisable() => Language.onCurrentLanguageChanged -= UpdateLabel;

        void UpdateLabel()
        {
            var label = GetComponent<TMP_Text>();
            if (label && _token != null) label.text = Language.GetString(_token);
        }
    }

    public class MPEventSystem : EventSystem
    {
        public enum InputSource { Keyboard, Gamepad }

        public InputSource currentInputSource;
        public int cursorOpenerCount, cursorOpenerForGamepadCount;
        public bool cursorIndicatorEnabled { get; private set; } = true;

        public void SetCursorIndicatorEnabled(bool cursorIndicatorEnabled) => this.cursorIndicatorEnabled = cursorIndicatorEnabled;
    }

    public class MPEventSystemProvider : MonoBehaviour
    {
        public MPEventSystem eventSystem;
        public bool fallBackToMainEventSystem;

        public MPEventSystem resolvedEventSystem => eventSystem ? eventSystem : fallBackToMainEventSystem ? EventSystem.current as MPEventSystem : null;
    }

    // Finds the event system of the nearest MPEventSystemProvider above it.
    public class MPEventSystemLocator : MonoBehaviour
    {
        public MPEventSystem eventSystem
        {
            get
            {
                var provider = GetComponentInParent<MPEventSystemProvider>();
                return provider ? provider.resolvedEventSystem : null;
            }
        }
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string titleToken, bodyToken;
        public Color titleColor, bodyColor;
    }

    public class SimpleDialogBox : MonoBehaviour
    {
        public struct TokenParamsPair
        {
            public string token;
            public object[] formatParams;
            public TokenParamsPair(string token, params object[] formatParams) { this.token = token; this.formatParams = formatParams; }
            public override string ToString()
            {
                string text = Language.GetString(token);
                return formatParams != null && formatParams.Length > 0 ? string.Format(text, formatParams) : text;
            }
        }

        public static readonly List<SimpleDialogBox> instancesList = new List<SimpleDialogBox>();
        public TextMeshProUGUI headerLabel, descriptionLabel;
        public RectTransform buttonContainer;
        TokenParamsPair _headerToken, _descriptionToken;

        public TokenParamsPair headerToken
        {
            get => _headerToken;
            set { _headerToken = value; headerLabel.text = value.ToString(); }
        }

        public TokenParamsPair descriptionToken
        {
            get => _descriptionToken;
            set { _descriptionToken = value; descriptionLabel.text = value.ToString(); }
        }

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        /// <summary>
        /// Builds the box from bare components in code, with empty labels and an empty button
        /// container, while the game's Create instantiates a prepared dialog prefab.
        /// </summary>
        public static SimpleDialogBox Create(MPEventSystem owner = null)
        {
            var root = new GameObject("SimpleDialogBox", typeof(RectTransform));
            root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            root.AddComponent<GraphicRaycaster>();
            var provider = root.AddComponent<MPEventSystemProvider>();
            provider.eventSystem = owner;
            provider.fallBackToMainEventSystem = true;
            var box = root.AddComponent<SimpleDialogBox>();
            box.headerLabel = HUD.Label(root, "HeaderLabel");
            box.descriptionLabel = HUD.Label(root, "DescriptionLabel");
            box.buttonContainer = (RectTransform)HUD.Child(root, "Buttons").transform;
            return box;
        }

        public MPButton AddActionButton(UnityAction action, string token, bool autoClose = true, params object[] formatParams)
        {
            var go = HUD.Child(buttonContainer.gameObject, "Button");
            go.AddComponent<MPEventSystemLocator>();
            var button = go.AddComponent<HGButton>();
            var label = HUD.Label(go, "Label");
            label.text = new TokenParamsPair(token, formatParams).ToString();
            button.onClick.AddListener(action);
            if (autoClose) button.onClick.AddListener(Close);
            return button;
        }

        public MPButton AddCancelButton(string token, params object[] formatParams) => AddActionButton(() => { }, token, true, formatParams);

        void Close() => Destroy(gameObject);
    }

    public class PauseScreenController : MonoBehaviour
    {
        public static readonly List<PauseScreenController> instancesList = new List<PauseScreenController>();

        // The screen's canvas and its column of buttons: Resume closes it, quitting leaves the session.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Awake()
        {
            instancesList.Add(this);
            gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            gameObject.AddComponent<GraphicRaycaster>();
            var panel = HUD.Child(gameObject, "MainPanel");
            AddButton(panel, "Resume", "PAUSE_RESUME", () => DestroyPauseScreen(true));
            AddButton(panel, "Quit", "PAUSE_QUIT_TO_MENU", () => Console.instance.SubmitCmd(null, "disconnect", false));
        }

        static void AddButton(GameObject panel, string name, string token, UnityAction click)
        {
            var button = HUD.Child(panel, "GenericMenuButton (" + name + ")").AddComponent<HGButton>();
            HUD.Label(button.gameObject, "Text").gameObject.AddComponent<LanguageTextMeshController>().token = token;
            button.onClick.AddListener(click);
        }

        void OnDestroy() => instancesList.Remove(this);

        // Closing the screen is what resumes (PauseManager.PauseScreenIsOpen); it leaves the list at once.
        public void DestroyPauseScreen(bool shouldResume)
        {
            instancesList.Remove(this);
            Destroy(gameObject);
        }
    }

    public class SteamBuildIdLabel : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            var label = GetComponent<TMP_Text>();
            if (label) label.text = "Steam Build ID: " + Application.version;
        }
    }

    public class CharacterSelectController : MonoBehaviour
    {
        public LocalUser localUser;

        void Start()
        {
            if (localUser == null && LocalUserManager.readOnlyLocalUsersList.Count > 0) localUser = LocalUserManager.readOnlyLocalUsersList[0];
        }

        // The ready button: votes choice 0 on the lobby's vote controller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClientSetReady()
        {
            var user = localUser?.currentNetworkUser;
            if (user && PreGameController.instance) user.CallCmdSubmitVote(PreGameController.instance.gameObject, 0);
        }
    }
}
