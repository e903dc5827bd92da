/*
 * Skips the splash screen and intro cutscene as soon as the game has finished loading, controlled
 * by the SkipIntro setting. Register installs three Harmony hooks and also arms a splash screen
 * that is already present, since Register can run after the splash has started. Arm remembers the
 * splash and calls Go once loading is done. Go sets the cutscene skip flag and finishes the splash
 * itself, while the Finish prefix holds back the game's own Finish calls until then. Static fields
 * carry this state between the hooks.
 */
using System;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;

namespace RiskHub
{
    /// <summary>
    /// Das Intro direkt überspringen.
    /// </summary>
    public static class HubSkipIntro
    {
        private static bool allowFinish;
        private static bool done;
        private static float armedAt;
        private static SplashScreenController splash;

        /// <summary>
        /// Counts as enabled while the plugin instance or its config entry is not available.
        /// </summary>
        private static bool On
        {
            get { return Plugin.Instance == null || Plugin.Instance.SkipIntro == null || Plugin.Instance.SkipIntro.Value; }
        }

        public static void Register(Harmony harmony)
        {
            try
            {
                harmony.Patch(AccessTools.Method(typeof(SplashScreenController), "Start"),
                    prefix: new HarmonyMethod(typeof(HubSkipIntro), nameof(SplashStart)));
                harmony.Patch(AccessTools.Method(typeof(SplashScreenController), "Finish"),
                    prefix: new HarmonyMethod(typeof(HubSkipIntro), nameof(SplashFinish)));
                harmony.Patch(AccessTools.Method(typeof(IntroCutsceneController), "Start"),
                    postfix: new HarmonyMethod(typeof(HubSkipIntro), nameof(IntroStart)));

                if (On)
                {
                    SplashScreenController now = UnityEngine.Object.FindObjectOfType<SplashScreenController>();
                    if (now)
                        Arm(now);

                    // Falls ein Intro mitten im Start schon steht.
                    if (UnityEngine.Object.FindObjectOfType<IntroCutsceneController>())
                        IntroCutsceneController.shouldSkip = true;
                }

                Debug.Log("[Risk Hub] Skip Intro bereit");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Risk Hub] Skip Intro: " + ex);
            }
        }

        private static void SplashStart(SplashScreenController __instance)
        {
            if (On)
                Arm(__instance);
        }

        private static void Arm(SplashScreenController s)
        {
            // Arm can be reached both from Register and from the Start prefix for the same splash;
            // this check keeps the timer from restarting.
            if (splash == s)
                return; // derselbe Splash ist schon vorbereitet
            splash = s;
            armedAt = Time.realtimeSinceStartup;
            Debug.Log("[Risk Hub] Skip Intro: Splash erkannt, warte auf Laden (" + RoR2Application.loadFinished + ")");

            // While loading is still running, Go waits for the onLoad event.
            if (RoR2Application.loadFinished)
                Go();
            else
                RoR2Application.onLoad += Go;
        }

        private static void Go()
        {
            // Go does its work at most once per session; a destroyed splash makes it return
            // without marking done.
            if (done || !splash)
                return;
            done = true;
            try
            {
                IntroCutsceneController.shouldSkip = true;
                // Opens the Finish prefix for this one call; finally closes it again even if
                // Finish throws.
                allowFinish = true;
                Debug.Log("[Risk Hub] Skip Intro: geladen, direkt ins Hauptmenü");
                splash.Finish();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Risk Hub] Skip Intro go: " + ex);
            }
            finally
            {
                allowFinish = false;
            }
        }

        private static bool SplashFinish()
        {
            // Returning true lets the original Finish run, false skips it.
            if (!On || allowFinish)
                return true;

            // Lädt das Spiel ungewöhnlich lange weiter, lieber zeigen als hängen.
            if (done)
                return false;
            // Example: armed at 10 s, a Finish call at 40 s is skipped, while one at 101 s goes
            // through.
            return Time.realtimeSinceStartup - armedAt > 90f;
        }

        private static void IntroStart()
        {
            if (On)
            {
                IntroCutsceneController.shouldSkip = true;
                Debug.Log("[Risk Hub] Skip Intro: Intro übersprungen");
            }
        }
    }
}
