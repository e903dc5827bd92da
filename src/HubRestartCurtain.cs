using RoR2;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using RoR2.UI;

namespace RiskHub;

// The whole-screen curtain covers a restart until the next world is ready.
// It owns the cursor for its lifetime: the lobby enables the pause cursor
// indicator, so a raw cursor write alone is fought within a frame. Every
// frame the cursor is hidden and the indicator disabled; on destroy the
// indicator is enabled again.
public sealed class HubRestartCurtain : MonoBehaviour
{
    private static HubRestartCurtain current;
    private float shownAt;
    private float stageAt = -1f;
    private bool lobbySeen;

    public static void Show()
    {
        // Only one curtain exists at a time; a second Show while one is alive does nothing and
        // does not restart the 40s timer.
        if (current)
        {
            return;
        }
        GameObject root = new GameObject("RiskHubRestartCurtain");
        // A restart changes scenes, so the curtain must survive scene loads until the next stage
        // begins.
        DontDestroyOnLoad(root);
        HubRestartCurtain curtain = root.AddComponent<HubRestartCurtain>();
        current = curtain;
        curtain.shownAt = Time.unscaledTime;
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay canvas above overlay canvases with lower order,
        // including the HUD.
        canvas.sortingOrder = 32000;
        GameObject black = new GameObject("Black", typeof(RectTransform));
        black.transform.SetParent(root.transform, false);
        RectTransform rt = (RectTransform)black.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        Image img = black.AddComponent<Image>();
        img.color = Color.black;
        // The black image takes no pointer raycasts, so clicks still reach UI underneath.
        img.raycastTarget = false;
        var label = HubUI.Text(root.transform, "Label", "NEUSTART …",
            0f, 0f, 400f, 60f, 34f, HubUI.Gold, TMPro.TextAlignmentOptions.Center);
        RectTransform lrt = label.rectTransform;
        lrt.pivot = lrt.anchorMax = lrt.anchorMin = new Vector2(0.5f, 0.5f);
        lrt.anchoredPosition = Vector2.zero;
        label.gameObject.layer = LayerIndex.ui.intVal;
        // One delegate for the curtain's whole life; Finish removes it.
        Stage.onStageStartGlobal += OnStage;
    }

    private static void OnStage(Stage stage)
    {
        // Stage starts outside a run are ignored; only a stage within a run begins the fade.
        if (current && Run.instance)
        {
            current.stageAt = Time.unscaledTime;
        }
    }

    private void LateUpdate()
    {
        // Written in LateUpdate so this write comes after ordinary Update code in the same frame.
        Cursor.visible = false;
        Indicator(false);
    }

    private void OnDestroy()
    {
        Indicator(true);
    }

    // The indicator is UI-controller state, not a global: every event system
    // holds its own. Driving all of them keeps whichever one is active
    // agreeing with the cursor we just set.
    private static void Indicator(bool on)
    {
        var method = AccessTools.Method(typeof(MPEventSystem), "SetCursorIndicatorEnabled");
        if (method == null)
        {
            return;
        }
        foreach (MPEventSystem system in UnityEngine.Object.FindObjectsOfType<MPEventSystem>())
        {
            if (system)
            {
                // An exception from one event system is swallowed so the remaining systems are
                // still set.
                try { method.Invoke(system, new object[] { on }); } catch { }
            }
        }
    }

    private void Update()
    {
        // Once the pregame lobby has been seen, the label is hidden; the
        // black screen stays until the next stage starts.
        if (PreGameController.instance)
        {
            lobbySeen = true;
        }
        // Looked up by the name given in Show.
        Transform label = transform.Find("Label");
        if (label && lobbySeen && label.gameObject.activeSelf)
        {
            label.gameObject.SetActive(false);
        }
        // stageAt starts at -1, so nothing fades until OnStage records a time.
        if (stageAt > 0f)
        {
            // 1s hold, then a 0.4s fade after the stage has started.
            float held = Time.unscaledTime - stageAt;
            var group = GetComponent<CanvasGroup>();
            if (!group)
            {
                group = gameObject.AddComponent<CanvasGroup>();
            }
            // For example, held = 1.2 gives alpha 1 - 0.5 = 0.5; any held up to 1 keeps alpha at
            // 1.
            group.alpha = 1f - Mathf.Clamp01((held - 1f) / 0.4f);
            if (held > 1.4f)
            {
                Finish();
                return;
            }
        }
        // Unscaled time keeps this ceiling running even when the time scale is 0.
        if (Time.unscaledTime - shownAt > 40f)
        {
            // Hard ceiling: a stage that never starts still lifts the curtain.
            Finish();
        }
    }

    private void Finish()
    {
        // Unsubscribing before clearing current means a later Show registers exactly one handler.
        Stage.onStageStartGlobal -= OnStage;
        current = null;
        Destroy(gameObject);
    }
}
