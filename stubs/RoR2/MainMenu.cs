// Stand-in for RoR2's title menu: its screens and the controller that switches between them and into the lobby view.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI.MainMenu
{
    public class BaseMainMenuScreen : MonoBehaviour { }

    public class MainMenuController : MonoBehaviour
    {
        public static MainMenuController instance;
        public HGButton singlePlayerButton, onlineMultiplayerButtonTransition, localMultiplayerButtonTransition, splitscreenMultiplayerButtonTransition;
        public BaseMainMenuScreen titleMenuScreen, multiplayerMenuScreen, localMultiplayerMenuScreen;

        public BaseMainMenuScreen desiredMenuScreen { get; private set; }
        public BaseMainMenuScreen currentMenuScreen { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            instance = this;
            desiredMenuScreen = IsInLobby() ? multiplayerMenuScreen : titleMenuScreen;
            foreach (var screen in new[] { titleMenuScreen, multiplayerMenuScreen, localMultiplayerMenuScreen })
                if (screen) screen.gameObject.SetActive(false);
            Show(desiredMenuScreen);
        }

        // In a lobby the menu moves to the multiplayer (lobby) screen.
        void Update()
        {
            if (IsInLobby() && desiredMenuScreen != multiplayerMenuScreen) SetDesiredMenuScreen(multiplayerMenuScreen);
            // Screens swap within one frame here, by turning game objects off and on, while the
            // game's own controller runs an animated transition from one screen to the next.
            if (desiredMenuScreen != currentMenuScreen)
            {
                if (currentMenuScreen) currentMenuScreen.gameObject.SetActive(false);
                Show(desiredMenuScreen);
            }
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        void Show(BaseMainMenuScreen screen)
        {
            currentMenuScreen = screen;
            if (screen) screen.gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsInLobby()
        {
            var lobbyManager = PlatformSystems.lobbyManager;
            return lobbyManager != null && lobbyManager.isInLobby;
        }

        public void SetDesiredMenuScreen(BaseMainMenuScreen newDesiredMenuScreen) => desiredMenuScreen = newDesiredMenuScreen;
    }
}
