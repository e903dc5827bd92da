/*
 * Adds a restart button and a back-to-hub button below resume on the in-run pause screen, and
 * draws simple polygon symbols for the UI. A Harmony postfix on PauseScreenController.Awake
 * attaches HubPauseMenu, which finds the resume button and places clones directly after it. When
 * the plugin with the checked GUID is loaded, the clones call that plugin through reflection;
 * otherwise they use HubRestart. HubRestart closes the pause screens, destroys the Run object, and
 * for a restart waits for the pre-game controller and launches again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using RoR2.UI.MainMenu;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RiskHub;

/// <summary>Einfaches Symbol: Dreieck, Kreis, Karo oder Quadrat, je nach Shape.</summary>
public sealed class HubCompoundSymbol : MaskableGraphic
{
    /// <summary>
    /// Matched by substring, ignoring case: Triangle gives 3 corners, Circle 32, anything else 4,
    /// and Diamond picks a 0° start for the four-corner shape.
    /// </summary>
    public string Shape;

    /// <summary>
    /// Builds a fan from a centre vertex plus one vertex per corner on a circle, then one triangle
    /// per corner joining neighbouring vertices.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        int corners = Shape.IndexOf("Triangle", StringComparison.OrdinalIgnoreCase) >= 0 ? 3
            : Shape.IndexOf("Circle", StringComparison.OrdinalIgnoreCase) >= 0 ? 32 : 4;
        // The triangle starts at 90° so one tip points up, the square at 45° so its edges are
        // axis-aligned, and the diamond at 0° so its corners sit on the axes.
        float startAngle = corners == 3 ? 90f : Shape.IndexOf("Diamond", StringComparison.OrdinalIgnoreCase) >= 0 ? 0f : 45f;
        Rect rect = rectTransform.rect;
        // The axis-aligned square uses 0.6 of the width, giving a side of 0.6 × √2 ≈ 0.85 of the
        // width; the other shapes use 0.43, so a 100-wide rect yields a circle 86 across.
        float radius = corners == 4 && startAngle == 45f ? rect.width * 0.6f : rect.width * 0.43f;
        Vector2 center = rect.center;
        vh.AddVert(center, color, Vector4.zero);
        for (int i = 0; i < corners; i++)
        {
            float angle = (startAngle + i * 360f / corners) * Mathf.Deg2Rad;
            vh.AddVert(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius, color, Vector4.zero);
        }
        for (int i = 0; i < corners; i++)
            vh.AddTriangle(0, i + 1, (i + 1) % corners + 1);
    }
}

[HarmonyPatch(typeof(PauseScreenController), "Awake")]
public static class HubPauseMenuPatch
{
    private static void Postfix(PauseScreenController __instance)
    {
        if (!__instance.GetComponent<HubPauseMenu>()) __instance.gameObject.AddComponent<HubPauseMenu>();
    }
}

/// <summary>Pausemenue: Neustart und Zurueck zum Hub unter "Fortsetzen".</summary>
public sealed class HubPauseMenu : MonoBehaviour
{
    private PauseScreenController screen;
    private HGButton restart, character;
    /// <summary>
    /// LateUpdate waits until 0.2 seconds of unscaled time after Awake before building.
    /// </summary>
    private float readyAt;

    private void Awake()
    {
        screen = GetComponent<PauseScreenController>();
        readyAt = Time.unscaledTime + 0.2f;
        // An error in the first build is only logged, so it cannot break creation of the pause
        // screen.
        try { Build(true); }
        catch (Exception e) { Debug.LogWarning("[RiskHub] pause menu: " + e.Message); }
    }

    private void LateUpdate()
    {
        if (Time.unscaledTime < readyAt) return;
        // Called every frame after the delay; the cached buttons mean later calls only re-parent,
        // reorder and relabel.
        Build(false);
    }

    private static bool IsResume(HGButton candidate)
    {
        var text = candidate.GetComponentInChildren<TMP_Text>(true);
        var language = candidate.GetComponentInChildren<LanguageTextMeshController>(true);
        // The localisation token is checked first; the German or English visible text is the
        // fallback.
        if (language && language.token == "PAUSE_RESUME") return true;
        return text && (text.text.Equals("Fortsetzen", StringComparison.OrdinalIgnoreCase) || text.text.Equals("Resume", StringComparison.OrdinalIgnoreCase));
    }

    private void Build(bool early)
    {
        // Returns when the plugin is disabled, no run exists, or the game is in pre-game.
        if (!screen || !Plugin.Instance || !Plugin.Instance.Enabled.Value || !Run.instance || PreGameController.instance) return;
        Chainloader.PluginInfos.TryGetValue("com.IkalaGaming.QuickRestart", out var quickRestart);
        // The early pass is skipped when that plugin is loaded; it also searches inactive buttons,
        // while later passes see only active ones.
        if (early && quickRestart != null) return;
        HGButton resume = null;
        foreach (var candidate in screen.GetComponentsInChildren<HGButton>(early))
        {
            // Skips its own clones so a copy of resume is never mistaken for resume.
            if (candidate.name == "RiskHubRestart" || candidate.name == "RiskHubCharacterSelect") continue;
            if (IsResume(candidate)) { resume = candidate; break; }
        }
        if (!resume) return;
        if (quickRestart != null)
        {
            // Buttons already labelled Restart or Character Select are reused before any clone is
            // made.
            if (!restart) restart = FindAction("Restart");
            if (!character) character = FindAction("Character Select");
            if (!restart) restart = Create(resume, "RiskHubRestart", true, quickRestart.Instance);
            if (!character) character = Create(resume, "RiskHubCharacterSelect", false, quickRestart.Instance);
        }
        else
        {
            if (!restart) restart = CreateNative(resume, "RiskHubRestart", true);
            if (!character) character = CreateNative(resume, "RiskHubCharacterSelect", false);
        }
        // Offsets 1 and 2 put restart right after resume and the hub button after restart; with
        // resume at index 0, they land at 1 and 2.
        Arrange(restart, resume, "Neustart", 1);
        Arrange(character, resume, "Zum Hub", 2);
    }

    /// <summary>
    /// Returns the first button, inactive ones included, whose text equals the label ignoring case,
    /// or null.
    /// </summary>
    private HGButton FindAction(string label)
    {
        foreach (var candidate in screen.GetComponentsInChildren<HGButton>(true))
        {
            var text = candidate.GetComponentInChildren<TMP_Text>(true);
            if (text && text.text.Equals(label, StringComparison.OrdinalIgnoreCase)) return candidate;
        }
        return null;
    }

    private HGButton Create(HGButton original, string name, bool isRestart, BaseUnityPlugin mod)
    {
        // A fresh click event replaces the cloned one, so resume's listeners do not fire on the
        // copy.
        var copy = Instantiate(original, original.transform.parent, false);
        copy.gameObject.name = name;
        copy.onClick = new Button.ButtonClickedEvent();
        copy.onClick.AddListener(() =>
        {
            var config = mod.Config;
            bool confirm = config.Bind("Graphics", "ConfirmationDialogEnabled", false).Value;
            bool skipFirstStage = config.Bind("Graphics", "ConfirmationDialogSkippedOnFirstStage", false).Value;
            var booth = mod.GetType().Assembly.GetType("QuickRestart.BoothUtil");
            var reset = booth.GetMethod("ResetGame", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // The settings are read on each click, and the static ResetGame is found by reflection
            // and called with this screen, both flags, the plugin and the restart choice.
            reset.Invoke(null, new object[] { screen, confirm, skipFirstStage, mod, isRestart });
        });
        // Only the host can use the button, judged once when it is created.
        copy.interactable = NetworkServer.active;
        return copy;
    }

    private HGButton CreateNative(HGButton original, string name, bool isRestart)
    {
        var copy = Instantiate(original, original.transform.parent, false);
        copy.gameObject.name = name;
        copy.onClick = new Button.ButtonClickedEvent();
        // Non-hosts are ignored. After at least one cleared stage, a dialog asks first and resets
        // only on yes; on the first stage it resets at once.
        copy.onClick.AddListener(() =>
        {
            if (!NetworkServer.active) return;
            if (Run.instance && Run.instance.stageClearCount > 0)
            {
                var dialog = SimpleDialogBox.Create(null);
                dialog.headerToken = new SimpleDialogBox.TokenParamsPair(HubLoc.Tr(isRestart ? "Neustart?" : "Zurück zum Hub?"));
                dialog.descriptionToken = new SimpleDialogBox.TokenParamsPair(HubLoc.Tr("Der aktuelle Run geht verloren."));
                dialog.AddActionButton(() => HubRestart.Reset(isRestart), HubLoc.Tr("Ja"), true);
                dialog.AddCancelButton(HubLoc.Tr("Abbrechen"));
            }
            else HubRestart.Reset(isRestart);
        });
        copy.interactable = NetworkServer.active;
        return copy;
    }

    private void Arrange(HGButton button, HGButton resume, string title, int after)
    {
        button.transform.SetParent(resume.transform.parent, false);
        if (button.transform.GetSiblingIndex() != resume.transform.GetSiblingIndex() + after)
            button.transform.SetSiblingIndex(resume.transform.GetSiblingIndex() + after);
        var text = button.GetComponentInChildren<TMP_Text>(true);
        var language = text.GetComponent<LanguageTextMeshController>();
        // The localisation controller is disabled so it cannot overwrite the new title.
        if (language) language.enabled = false;
        text.text = HubLoc.Tr(title);
        button.gameObject.SetActive(true);
    }
}

public static class HubRestart
{
    public static void Reset(bool restart)
    {
        if (!NetworkServer.active || !Run.instance) return;
        // Iterates over a copy, so pause screens leaving instancesList during the loop do not
        // disturb the enumeration.
        foreach (var pause in new List<PauseScreenController>(PauseScreenController.instancesList))
            if (pause) pause.DestroyPauseScreen(true);
        if (restart) HubRestartCurtain.Show();
        UnityEngine.Object.Destroy(Run.instance.gameObject);
        // Runs on the plugin instance, since this class is static and the pause screens are
        // already destroyed.
        if (restart && Plugin.Instance) Plugin.Instance.StartCoroutine(Relaunch());
    }

    /// <summary>
    /// Polls every 0.1 seconds of real time, for at most 30 seconds, for a pre-game controller. It
    /// gives up if none appears, waits another 0.4 seconds, and then calls the non-public
    /// StartLaunch through reflection if the controller still exists.
    /// </summary>
    private static IEnumerator Relaunch()
    {
        float until = Time.unscaledTime + 30f;
        while (!PreGameController.instance && Time.unscaledTime < until) yield return new WaitForSecondsRealtime(0.1f);
        if (!PreGameController.instance) yield break;
        yield return new WaitForSecondsRealtime(0.4f);
        if (PreGameController.instance)
            AccessTools.Method(typeof(PreGameController), "StartLaunch").Invoke(PreGameController.instance, null);
    }
}
