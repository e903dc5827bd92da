// Stand-in for the QuickRestart plug-in: Restart and Character Select buttons on the pause screen in a run, placed and confirmed as its [Graphics] settings say.
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace QuickRestart
{
    [BepInPlugin("com.IkalaGaming.QuickRestart", "QuickRestart", "1.0.0")]
    public class QuickRestartPlugin : BaseUnityPlugin
    {
        public ConfigEntry<string> RestartPosition, CharacterPosition;
        public ConfigEntry<bool> ConfirmationDialogEnabled, ConfirmationDialogSkippedOnFirstStage;

        void Awake()
        {
            RestartPosition = Config.Bind("Graphics", "RestartPosition", "bottom", "Place of the Restart button in the pause menu: a number or bottom.");
            CharacterPosition = Config.Bind("Graphics", "CharacterPosition", "bottom", "Place of the Character Select button in the pause menu: a number or bottom.");
            ConfirmationDialogEnabled = Config.Bind("Graphics", "ConfirmationDialogEnabled", false, "Ask before restarting.");
            ConfirmationDialogSkippedOnFirstStage = Config.Bind("Graphics", "ConfirmationDialogSkippedOnFirstStage", false, "Don't ask on the first stage.");
        }

        // Each pause screen in a run gets the two buttons once.
        void Update()
        {
            if (!Run.instance) return;
            foreach (var screen in PauseScreenController.instancesList)
            {
                if (!screen || screen.transform.Find("MainPanel/QuickRestart (Restart)")) continue;
                Add(screen, "Restart", RestartPosition.Value, true);
                Add(screen, "Character Select", CharacterPosition.Value, false);
            }
        }

        // A copy of the screen's first button, at the place given (a sibling index, or last).
        void Add(PauseScreenController screen, string label, string position, bool isRestart)
        {
            var first = screen.GetComponentInChildren<HGButton>();
            var button = Instantiate(first, first.transform.parent, false);
            button.name = "QuickRestart (" + label + ")";
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => BoothUtil.ResetGame(screen, ConfirmationDialogEnabled.Value, ConfirmationDialogSkippedOnFirstStage.Value, this, isRestart));
            var text = button.GetComponentInChildren<TMP_Text>();
            var language = text.GetComponent<LanguageTextMeshController>();
            if (language) DestroyImmediate(language);
            text.text = label;
            if (int.TryParse(position, out int index)) button.transform.SetSiblingIndex(index);
            else button.transform.SetAsLastSibling();
        }
    }

    public static class BoothUtil
    {
        // Asks first when confirm is on, unless skipFirstStage and no stage is cleared yet.
        public static void ResetGame(PauseScreenController screen, bool confirm, bool skipFirstStage, QuickRestartPlugin plugin, bool isRestart)
        {
            if (!NetworkServer.active || !Run.instance) return;
            if (confirm && !(skipFirstStage && Run.instance.stageClearCount == 0))
            {
                var dialog = SimpleDialogBox.Create();
                dialog.headerToken = new SimpleDialogBox.TokenParamsPair(isRestart ? "Restart?" : "Character Select?");
                dialog.descriptionToken = new SimpleDialogBox.TokenParamsPair("The current run will be lost.");
                dialog.AddActionButton(() => Reset(screen, plugin, isRestart), "Yes");
                dialog.AddCancelButton("No");
                return;
            }
            Reset(screen, plugin, isRestart);
        }

        // The run ends and the session goes back to the lobby; a restart launches again from there.
        static void Reset(PauseScreenController screen, QuickRestartPlugin plugin, bool isRestart)
        {
            if (!Run.instance) return;
            if (screen) screen.DestroyPauseScreen(true);
            Object.Destroy(Run.instance.gameObject);
            if (isRestart) plugin.StartCoroutine(Relaunch());
        }

        static IEnumerator Relaunch()
        {
            while (!PreGameController.instance) yield return null;
            PreGameController.instance.StartLaunch();
        }
    }
}
