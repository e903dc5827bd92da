using RoR2;
using UnityEngine;
using HarmonyLib;
using RoR2.UI;

namespace RiskHub;

// Shows the hub panels' interaction prompt through the HUD's existing
// ContextManager, and hides it again when the hub is not active.
public sealed class HubNativeInteraction : MonoBehaviour
{
    private ContextManager owned;

    private void LateUpdate()
    {
        Plugin plugin = Plugin.Instance;
        if (!Plugin.Active || !plugin || !plugin.Camera || !plugin.Camera.hud ||
            !plugin.panels)
        {
            // Only the display this component turned on is hidden before it is let go.
            if (owned && owned.contextDisplay)
            {
                owned.contextDisplay.SetActive(false);
            }
            owned = null;
            return;
        }

        ContextManager current = plugin.Camera.hud.contextManager;
        if (!current)
        {
            return;
        }
        // The HUD's context manager can be replaced; the previous one is hidden so two prompts
        // never show at once.
        if (owned && owned != current && owned.contextDisplay)
        {
            owned.contextDisplay.SetActive(false);
        }
        owned = current;
        string text = plugin.panels.InteractionDescription ?? string.Empty;
        // A null or empty description hides the prompt.
        if (text.Length == 0)
        {
            current.contextDisplay.SetActive(false);
            return;
        }
        current.contextDisplay.SetActive(true);
        MPEventSystemLocator locator = current.GetComponent<MPEventSystemLocator>();
        current.glyphTMP.text =
            "<style=cKeyBinding>" + Glyphs.GetGlyphString(locator, "Interact") + "</style>";
        current.descriptionTMP.text = text;
    }
}
