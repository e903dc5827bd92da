// Stand-in for the game's own way from start to lobby: the application object, the scenes splash → intro → title → lobby → the run's stages and what each holds, and signing in a local user.
using RoR2.UI;
using RoR2.UI.MainMenu;
using SurvivorMannequins;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public static class GameFlow
    {
        // The engine starting the game: the application object that lives through all scenes, then the first scene.
        public static void Start()
        {
            var application = new GameObject("RoR2Application");
            Object.DontDestroyOnLoad(application);
            application.AddComponent<RoR2Application>();
            application.AddComponent<Console>();
            application.AddComponent<Networking.NetworkManagerSystem>();
            application.AddComponent<MusicController>();
            SceneManager.sceneLoaded += Build;
            SceneManager.LoadScene("splash");
        }

        // A person signs in with a profile of that name, kept as a file of that name in the game's profile folder and read back
        // once the content has loaded; each local user has an input player and an event system.
        public static LocalUser SignIn(string profileName, string profileFolder)
        {
            int index = LocalUserManager.readOnlyLocalUsersList.Count;
            var profile = new UserProfile { fileName = profileName, name = profileName, filePath = System.IO.Path.Combine(profileFolder, profileName) };
            if (System.IO.File.Exists(profile.filePath))
                if (RoR2Application.loadFinished) profile.Read(); else RoR2Application.onLoad += profile.Read;
            var user = LocalUserManager.AddUser(profile, new Rewired.Player(index, "PlayerMain" + index));
            var events = new GameObject("MPEventSystem Player" + index);
            Object.DontDestroyOnLoad(events);
            user.eventSystem = events.AddComponent<MPEventSystem>();
            return user;
        }

        static void Build(Scene scene, LoadSceneMode mode)
        {
            switch (scene.name)
            {
                case "splash": new GameObject("SplashScreen").AddComponent<SplashScreenController>(); break;
                case "intro": new GameObject("IntroCutscene").AddComponent<IntroCutsceneController>(); break;
                case "title": BuildTitle(); break;
                case "lobby": BuildLobby(); break;
                default: if (Run.instance) BuildStage(); break;
            }
        }

        static void BuildTitle()
        {
            var root = new GameObject("MainMenu", typeof(RectTransform));
            root.SetActive(false);
            root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var menu = root.AddComponent<MainMenuController>();
            menu.titleMenuScreen = Screen(root, "TitleMenu");
            menu.multiplayerMenuScreen = Screen(root, "MultiplayerMenu");
            menu.localMultiplayerMenuScreen = Screen(root, "LocalMultiplayerMenu");
            var title = menu.titleMenuScreen.gameObject;
            var hover = HUD.Label(title, "HoverText").gameObject.AddComponent<LanguageTextMeshController>();
            menu.singlePlayerButton = Button(title, "Singleplayer", hover, () => Console.instance.SubmitCmd(null, "gamemode ClassicRun; host 1", false));
            menu.onlineMultiplayerButtonTransition = Button(title, "Multiplayer", hover, () => PlatformSystems.lobbyManager.CreateLobby());
            menu.localMultiplayerButtonTransition = Button(title, "LocalMultiplayer", hover, () => menu.SetDesiredMenuScreen(menu.localMultiplayerMenuScreen));
            menu.splitscreenMultiplayerButtonTransition = Button(title, "Splitscreen", hover, () => menu.SetDesiredMenuScreen(menu.localMultiplayerMenuScreen));
            HUD.Label(root, "SteamBuildIdLabel").gameObject.AddComponent<SteamBuildIdLabel>();
            root.SetActive(true);
        }

        static BaseMainMenuScreen Screen(GameObject root, string name) => HUD.Child(root, name).AddComponent<BaseMainMenuScreen>();

        static HGButton Button(GameObject parent, string name, LanguageTextMeshController hover, UnityAction click)
        {
            var button = HUD.Child(parent, "GenericMenuButton (" + name + ")").AddComponent<HGButton>();
            string token = "TITLE_" + name.ToUpperInvariant();
            HUD.Label(button.gameObject, "Text").gameObject.AddComponent<LanguageTextMeshController>().token = token;
            button.hoverToken = token + "_DESC";
            button.hoverLanguageTextMeshController = hover;
            button.onClick.AddListener(click);
            return button;
        }

        // The character select scene: its camera, the select screen and the survivor mannequins; the host spawns the lobby's controller.
        static void BuildLobby()
        {
            new GameObject("Main Camera").AddComponent<Camera>();
            var select = new GameObject("CharacterSelectUI", typeof(RectTransform));
            select.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            select.AddComponent<CharacterSelectController>();
            for (int i = 1; i <= 4; i++) new GameObject("SurvivorMannequinSlot" + i).AddComponent<SurvivorMannequinSlotController>();
            new GameObject("AmbientSound").AddComponent<AkAmbient>().eventName = "Play_lobby_ambience";
            MusicController.Instance.currentTrack = GameContent.lobbyMusic;
            if (NetworkServer.active) NetworkServer.Spawn(Object.Instantiate(GameContent.preGameControllerPrefab));
            else if (NetworkClient.active) Networking.NetworkManagerSystem.SpawnFromHost(Object.Instantiate(GameContent.preGameControllerPrefab), false);
        }

        // A scene loaded during a run is a stage: its sky and fog; the host spawns its combat director, its teleporter and its stage
        // object, with the exit to the next stage.
        static void BuildStage()
        {
            RenderSettings.skybox = GameContent.stageSkybox;
            RenderSettings.fogColor = new Color(0.6f, 0.66f, 0.7f);
            new GameObject("SkyboxDome").AddComponent<MeshRenderer>().sharedMaterial = GameContent.skyDomeMaterial;
            if (!NetworkServer.active) return;
            new GameObject("Director").AddComponent<CombatDirector>();
            var teleporter = Object.Instantiate(GameContent.teleporterPrefab);
            teleporter.transform.position = new Vector3(0f, 0f, 20f);
            NetworkServer.Spawn(teleporter);
            NetworkServer.Spawn(new GameObject("Stage", typeof(NetworkIdentity), typeof(SceneExitController)).AddComponent<Stage>().gameObject);
        }
    }
}
