/*
 * Fades parts of the game's own HUD in and out depending on whether the hub is active, and hides
 * the build ID label. HubHudVisibility runs each LateUpdate over every HUD instance. Money, lunar
 * and void coin displays are hidden whenever Plugin.Active is true. The item bar, health, buffs,
 * experience, level, skill and equipment icons stay visible only outside the hub or while the
 * viewed body stands in a training area. Set gives each target a CanvasGroup, caches it and eases
 * its alpha toward the target, and the cache lets every touched element be restored at once when
 * the hub is left.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RiskHub
{
    /// <summary>
    /// Blendet im Hub Teile der Anzeige vom Spiel aus; im Lauf bleibt die
    /// normale vom Spiel.
    /// </summary>
    public sealed class HubHudVisibility : MonoBehaviour
    {
        /// <summary>
        /// Hub state of the previous frame; comparing it with the current one detects the frame on
        /// which the hub is left.
        /// </summary>
        private bool lastHub;
        /// <summary>
        /// Every element that has been faded, with its CanvasGroup; entries stay for the
        /// component's lifetime, so groups of destroyed elements remain and are skipped by the null
        /// check on restore.
        /// </summary>
        private readonly Dictionary<GameObject, CanvasGroup> groups = new Dictionary<GameObject, CanvasGroup>();
        /// <summary>
        /// Profile file names already handed to HubLocalUnlocks.ResetOnce, so each profile is
        /// passed at most once per component instance even though the check runs every frame.
        /// </summary>
        private readonly HashSet<string> reset = new HashSet<string>();

        private void LateUpdate()
        {
            // The reset step starts once the catalog resolves this unlockable or once 60 seconds
            // of real time have passed since startup, whichever comes first.
            if (UnlockableCatalog.GetUnlockableDef("Skills.Zero.Salve") != null
                || Time.realtimeSinceStartup > 60f)
            {
                foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                {
                    if (user != null && user.userProfile != null && reset.Add(user.userProfile.fileName))
                    {
                        HubLocalUnlocks.ResetOnce(user.userProfile);
                    }
                }
            }

            bool hub = Plugin.Active;

            foreach (RoR2.UI.HUD hud in RoR2.UI.HUD.readOnlyInstanceList)
            {
                if (!hud)
                {
                    continue;
                }

                CharacterBody body = hud.targetBodyObject ? hud.targetBodyObject.GetComponent<CharacterBody>() : null;
                bool training = hub && body && HubTraining.InTraining(body.footPosition);

                // Im Hub werden Geld- und Münzanzeigen vom Spiel ausgeblendet.
                float off = hub ? 0f : 1f;
                // Example: in the hub but outside training, both off and overlay are 0; in
                // training, overlay becomes 1 while off stays 0, so money and coins remain hidden.
                float overlay = (!hub || training) ? 1f : 0f;

                if (hud.moneyText)
                {
                    // The text's parent is faded so the whole money box goes with it; a text
                    // without a parent is faded on its own.
                    Set(hud.moneyText.transform.parent ? hud.moneyText.transform.parent.gameObject : hud.moneyText.gameObject, off);
                }

                if (hud.lunarCoinContainer)
                {
                    Set(hud.lunarCoinContainer, off);
                }

                if (hud.voidCoinContainer)
                {
                    Set(hud.voidCoinContainer, off);
                }

                if (hud.itemInventoryDisplay)
                {
                    // Die Anzeige sitzt in einem eigenen Kasten, der mehr als
                    // die reine Leiste abdeckt.
                    Set(hud.itemInventoryDisplay.transform.parent
                        ? hud.itemInventoryDisplay.transform.parent.gameObject
                        : hud.itemInventoryDisplay.gameObject, overlay);
                }

                if (hud.healthBar)
                {
                    Set(hud.healthBar.gameObject, overlay);
                }

                if (hud.buffDisplay)
                {
                    Set(hud.buffDisplay.gameObject, overlay);
                }

                if (hud.expBar)
                {
                    Set(hud.expBar.gameObject, overlay);
                }

                if (hud.levelText)
                {
                    Set(hud.levelText.gameObject, overlay);
                }

                // Die Fähigkeiten-Kästen nur im Lauf oder im Training.
                if (hud.skillIcons != null && hud.skillIcons.Length > 0
                    && hud.skillIcons[0] && hud.skillIcons[0].transform.parent)
                {
                    // The first icon's parent is treated as the container of all skill icons.
                    Set(hud.skillIcons[0].transform.parent.gameObject, overlay);
                }

                if (hud.equipmentIcons != null)
                {
                    foreach (RoR2.UI.EquipmentIcon icon in hud.equipmentIcons)
                    {
                        if (icon)
                        {
                            Set(icon.gameObject, overlay);
                        }
                    }
                }
            }

            // On the frame the hub turns off, every cached group is shown instantly, including
            // elements of HUDs not visited in the loop above, instead of waiting for the gradual
            // fade.
            if (!hub && lastHub)
            {
                // Beim Verlassen des Hubs alles wieder sichtbar machen.
                foreach (KeyValuePair<GameObject, CanvasGroup> entry in groups)
                {
                    if (entry.Value)
                    {
                        entry.Value.alpha = 1f;
                        entry.Value.blocksRaycasts = true;
                    }
                }
            }

            lastHub = hub;
        }

        private void Set(GameObject target, float alpha)
        {
            if (!target)
            {
                return;
            }

            CanvasGroup group;
            // A cached group that has since been destroyed is looked up or added again.
            if (!groups.TryGetValue(target, out group) || !group)
            {
                group = target.GetComponent<CanvasGroup>() ?? target.AddComponent<CanvasGroup>();
                groups[target] = group;
            }

            if (!Mathf.Approximately(group.alpha, alpha))
            {
                // Alpha moves 6 units per second of unscaled time: at 60 frames per second a full
                // fade from 1 to 0 takes about 10 frames, and it also proceeds while time scale is
                // 0.
                group.alpha = Mathf.MoveTowards(group.alpha, alpha, Time.unscaledDeltaTime * 6f);
            }

            // Click blocking follows the target rather than the current alpha, so an element that
            // is still fading out already stops catching raycasts.
            group.blocksRaycasts = alpha > 0.0f;
        }
    }

    /// <summary>
    /// Der Build-Schriftzug oben rechts wird ausgeblendet.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(RoR2.UI.SteamBuildIdLabel), "Start")]
    public static class HubHideBuildId
    {
        /// <summary>
        /// Runs after the label's own Start and then disables the whole label object.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        private static void Hide(RoR2.UI.SteamBuildIdLabel __instance)
        {
            if (__instance)
            {
                __instance.gameObject.SetActive(false);
            }
        }
    }
}
