// Stand-in for the game's application layer: loading, splash screen and intro (each going on to the next scene), the console and the language tables.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        public static bool loadFinished { get; private set; }
        public static event Action onLoad;
        public static event Action onUpdate;

        private void Awake() => instance = this;

        // Loading registers the game's content after what was registered before the application started, then builds the rule catalog.
        // Like the game's asynchronous load it ends on a later frame, after the plug-ins' own Start.
        private System.Collections.IEnumerator Start()
        {
            yield return null;
            GameContent.Register();
            RuleCatalog.Init();
            loadFinished = true;
            onLoad?.Invoke();
        }

        private void Update()
        {
            PauseManager.Update();
            // A profile that asked for a save is written on the next frame.
            foreach (var user in LocalUserManager.readOnlyLocalUsersList) if (user.userProfile.saveRequestPending) user.userProfile.Save();
            onUpdate?.Invoke();
        }
    }

    public class SplashScreenController : MonoBehaviour
    {
        public float minimumDuration = 2f;
        private float startTime;
        public bool finished { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() => startTime = Time.unscaledTime;

        private void Update()
        {
            if (!finished && RoR2Application.loadFinished && Time.unscaledTime - startTime >= minimumDuration) Finish();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Finish()
        {
            if (finished) return;
            finished = true;
            SceneManager.LoadScene("intro");
        }
    }

    public class IntroCutsceneController : MonoBehaviour
    {
        public static bool shouldSkip;
        public float duration = 30f;
        private float startTime;
        public bool finished { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() => startTime = Time.unscaledTime;

        private void Update()
        {
            if (finished || !shouldSkip && Time.unscaledTime - startTime < duration) return;
            finished = true;
            SceneManager.LoadScene("title");
        }
    }

    // Runs console command lines ("a b; c"), keeps every command run, and handles the few the game flow needs.
    public class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }
        public readonly List<string> executedCommands = new List<string>();
        private readonly Dictionary<string, string> convars = new Dictionary<string, string>();

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            foreach (var part in cmd.Split(';'))
            {
                var words = part.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                executedCommands.Add(string.Join(" ", words));
                RunCmd(words[0].ToLowerInvariant(), words.Length > 1 ? string.Join(" ", words, 1, words.Length - 1) : null);
            }
        }

        private void RunCmd(string name, string argument)
        {
            var network = Networking.NetworkManagerSystem.singleton;
            switch (name)
            {
                case "disconnect":
                    if (network) network.desiredHost = default;
                    break;
                case "connect":
                    // The address argument is ignored here, and the host type is always IPv4; the
                    // game's connect command parses the address it is given.
                    if (network) network.desiredHost = new Networking.HostDescription { hostType = Networking.HostDescription.HostType.IPv4 };
                    break;
                case "host":
                    if (network) network.desiredHost = new Networking.HostDescription { hostType = argument == "1" ? Networking.HostDescription.HostType.Self : Networking.HostDescription.HostType.None };
                    break;
                default:
                    if (argument != null) convars[name] = argument;
                    break;
            }
        }
    }

    public class Language
    {
        private static readonly Dictionary<string, Language> languagesByName = new Dictionary<string, Language>(StringComparer.OrdinalIgnoreCase);
        private static Language currentLanguage = GetOrCreateLanguage("en");
        public static event Action onCurrentLanguageChanged;

        public readonly string name;
        private readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        private Language(string name) { this.name = name; }

        public static string currentLanguageName
        {
            get => currentLanguage.name;
            set
            {
                var language = GetOrCreateLanguage(value);
                if (language == currentLanguage) return;
                currentLanguage = language;
                onCurrentLanguageChanged?.Invoke();
            }
        }

        public static Language GetOrCreateLanguage(string languageName)
        {
            if (!languagesByName.TryGetValue(languageName, out var language)) languagesByName[languageName] = language = new Language(languageName);
            return language;
        }

        public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedStringByToken(string token) => token != null && stringsByToken.TryGetValue(token, out var text) ? text : null;

        // The current language first, then English, then the token itself.
        public static string GetString(string token)
        {
            return currentLanguage.GetLocalizedStringByToken(token) ?? GetOrCreateLanguage("en").GetLocalizedStringByToken(token) ?? token;
        }
    }
}
