/*
 * Saves the host's lobby rule votes to RiskHub.Votes.txt in the BepInEx config folder and applies
 * them again in the next lobby. Register leaves everything off when a plugin matching
 * LobbyVotesSave is loaded; otherwise it subscribes Store to vote updates and adds HubVotesRunner,
 * which calls Tick every 0.3 seconds. Tick waits until the first local user's vote controller has
 * been seen for 0.6 seconds, then on the host loads the file once and sets the saved votes.
 * Recording that controller in restoredFor opens Store for it. A separate Harmony prefix keeps
 * clients from sending their votes while the hub is enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskHub
{
    public static class HubVotes
    {
        /// <summary>
        /// Controller whose saved votes have been handled; Store ignores every other controller,
        /// and Tick clears it when the lobby ends so the next lobby is restored again.
        /// </summary>
        private static PreGameRuleVoteController restoredFor;
        /// <summary>
        /// Controller first noticed by Tick and the time it was noticed, used to delay the restore.
        /// </summary>
        private static PreGameRuleVoteController seen;
        private static float seenAt;
        private static FieldInfo votesField;
        /// <summary>
        /// Property getters on the vote entry type, resolved from the first entry Store reads and
        /// reused afterwards.
        /// </summary>
        private static MethodInfo hasVoted;
        private static MethodInfo choiceValue;
        /// <summary>
        /// Rule global name mapped to the chosen option's local name; Tick looks both up again by
        /// name rather than by catalog index.
        /// </summary>
        private static readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private static bool foreign;
        private static bool loaded;

        private static string FilePath
        {
            get
            {
                return Path.Combine(BepInEx.Paths.ConfigPath, "RiskHub.Votes.txt");
            }
        }

        public static void Register(GameObject host)
        {
            foreach (BepInEx.PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                if (info.Metadata.GUID.IndexOf("LobbyVotesSave", StringComparison.OrdinalIgnoreCase) >= 0
                    || (info.Instance != null && info.Instance.GetType().FullName == "LobbyVotesSaveRedux.Plugin"))
                {
                    foreign = true;
                }
            }

            if (foreign)
            {
                UnityEngine.Debug.Log("[Risk Hub] LobbyVotesSaveRedux ist installiert - eigene Vote-Speicherung bleibt aus.");
                return;
            }

            votesField = AccessTools.Field(typeof(PreGameRuleVoteController), "votes");
            PreGameRuleVoteController.onVotesUpdated += Store;
            host.AddComponent<HubVotesRunner>();
        }

        private static void Load()
        {
            if (loaded)
            {
                return;
            }

            // Set before reading, so the file is read at most once per session even if reading
            // fails.
            loaded = true;

            try
            {
                if (!File.Exists(FilePath))
                {
                    return;
                }

                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int split = line.IndexOf('=');
                    // Lines split at the first '=', so values may contain '='; lines without one
                    // or starting with it are skipped, and a repeated key keeps its last value.
                    if (split > 0)
                    {
                        saved[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Risk Hub] Votes nicht lesbar: " + ex.Message);
            }
        }

        private static void Save()
        {
            try
            {
                List<string> lines = new List<string>();

                foreach (KeyValuePair<string, string> entry in saved)
                {
                    lines.Add(entry.Key + "=" + entry.Value);
                }

                // Ordinal sorting writes the entries in the same order regardless of dictionary
                // order.
                lines.Sort(StringComparer.Ordinal);
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Risk Hub] Votes nicht gespeichert: " + ex.Message);
            }
        }

        private static PreGameRuleVoteController LocalController()
        {
            var users = RoR2.LocalUserManager.readOnlyLocalUsersList;
            // Only the first local user's network user is considered.
            if (users.Count == 0 || !users[0].currentNetworkUser)
            {
                return null;
            }

            return PreGameRuleVoteController.FindForUser(users[0].currentNetworkUser);
        }

        private static void Store()
        {
            try
            {
                PreGameRuleVoteController controller = LocalController();
                // Nothing is recorded while no lobby exists, before Tick has handled this
                // controller, or on a client, which never loads the host's saved votes.
                if (!controller || controller != restoredFor || !PreGameController.instance || !NetworkServer.active)
                {
                    return;
                }

                Array votes = votesField.GetValue(controller) as Array;
                if (votes == null)
                {
                    return;
                }

                bool changed = false;

                // Bounded by whichever is smaller, the array length or the catalog's rule count.
                for (int index = 0; index < votes.Length && index < RoR2.RuleCatalog.ruleCount; index++)
                {
                    RuleDef rule = RuleCatalog.GetRuleDef(index);
                    if (rule == null)
                    {
                        continue;
                    }

                    object entry = votes.GetValue(index);
                    if (hasVoted == null)
                    {
                        hasVoted = AccessTools.PropertyGetter(entry.GetType(), "hasVoted");
                        choiceValue = AccessTools.PropertyGetter(entry.GetType(), "choiceValue");
                    }

                    int choice = (int)choiceValue.Invoke(entry, null);
                    // A choice outside the rule's range counts as no vote and drops the saved
                    // entry.
                    if ((bool)hasVoted.Invoke(entry, null) && choice >= 0 && choice < rule.choices.Count)
                    {
                        string text = rule.choices[choice].localName;
                        string old;
                        if (!saved.TryGetValue(rule.globalName, out old) || old != text)
                        {
                            saved[rule.globalName] = text;
                            changed = true;
                        }
                    }
                    else if (saved.Remove(rule.globalName))
                    {
                        changed = true;
                    }
                }

                // The file is rewritten only when an entry was added, changed or removed.
                if (changed)
                {
                    Save();
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Risk Hub] Votes: " + ex.Message);
            }
        }

        public static void Tick()
        {
            if (!PreGameController.instance)
            {
                restoredFor = null;
                return;
            }

            PreGameRuleVoteController controller = LocalController();
            if (!controller || controller == restoredFor)
            {
                return;
            }

            // Example: a controller first seen at t=5.0 is skipped on the tick at about 5.3 and
            // handled on the tick at about 5.6 or later.
            if (controller != seen)
            {
                seen = controller;
                seenAt = Time.unscaledTime;
                return;
            }

            if (Time.unscaledTime - seenAt < 0.6f)
            {
                return;
            }

            // A client marks the controller as handled without applying anything.
            if (!NetworkServer.active)
            {
                restoredFor = controller;
                return;
            }

            Load();
            // From here on Store accepts this controller, including while the votes below are set.
            restoredFor = controller;

            int applied = 0;

            foreach (KeyValuePair<string, string> entry in saved)
            {
                RuleDef rule = RuleCatalog.FindRuleDef(entry.Key);
                if (rule == null)
                {
                    continue;
                }

                // Saved entries whose rule or choice name no longer exists are skipped.
                RuleChoiceDef choice = rule.choices.Find(delegate(RuleChoiceDef c)
                {
                    return c.localName == entry.Value;
                });

                if (choice == null)
                {
                    continue;
                }

                // A failing SetVote skips that rule without stopping the rest.
                try
                {
                    controller.SetVote(rule.globalIndex, choice.localIndex);
                    applied++;
                }
                catch
                {
                }
            }

            if (applied > 0)
            {
                UnityEngine.Debug.Log("[Risk Hub] " + applied + " gespeicherte Lobby-Stimmen wiederhergestellt.");
            }
        }
    }

    /// <summary>
    /// Die Regel-Stimmen bestimmt der Host: Teilnehmer senden ihre Stimmen
    /// nicht an den Server, solange der Hub eingeschaltet ist.
    /// </summary>
    [HarmonyPatch(typeof(PreGameRuleVoteController), "ClientTransmitVotesToServer")]
    public static class HubHostOnlyVotes
    {
        private static bool Prefix()
        {
            // Returning false skips the transmission; on a server, without a plugin instance or
            // with Enabled off, it runs as usual.
            return NetworkServer.active || Plugin.Instance == null || !Plugin.Instance.Enabled.Value;
        }
    }

    /// <summary>
    /// Prüft regelmäßig, ob gespeicherte Lobby-Stimmen wiederhergestellt werden.
    /// </summary>
    public sealed class HubVotesRunner : MonoBehaviour
    {
        private float next;

        private void Update()
        {
            if (Time.unscaledTime < next)
            {
                return;
            }

            // Limits Tick to once per 0.3 seconds of unscaled time.
            next = Time.unscaledTime + 0.3f;
            HubVotes.Tick();
        }
    }
}
