// Stand-in for the LobbyVotesSaveRedux plug-in: on every lobby vote update it caches each local player's rule votes and saves them to its file.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using RoR2;

namespace LobbyVotesSaveRedux
{
    [BepInPlugin("com.sample.LobbyVotesSaveRedux", "LobbyVotesSaveRedux", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public delegate void orig_OnVotesUpdated();

        static readonly Dictionary<LocalUser, PreGameRuleVoteController.Vote[]> votesCache = new Dictionary<LocalUser, PreGameRuleVoteController.Vote[]>();
        static readonly FieldInfo votesField = typeof(PreGameRuleVoteController).GetField("votes", BindingFlags.Instance | BindingFlags.NonPublic);
        public static readonly FieldInfo VotesCacheField = typeof(Plugin).GetField(nameof(votesCache), BindingFlags.Static | BindingFlags.NonPublic);
        public static readonly FieldInfo InternalValueField = typeof(PreGameRuleVoteController.Vote).GetField("internalValue", BindingFlags.Instance | BindingFlags.NonPublic);

        public static string FilePath => Path.Combine(Paths.ConfigPath, "LobbyVotesSaveRedux.votes.txt");

        void OnEnable() => PreGameRuleVoteController.onVotesUpdated += OnVotesUpdated;
        void OnDisable() => PreGameRuleVoteController.onVotesUpdated -= OnVotesUpdated;

        static void OnVotesUpdated() => StoreVotes(CacheVotes);

        static void CacheVotes()
        {
            votesCache.Clear();
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
            {
                var controller = user.currentNetworkUser ? PreGameRuleVoteController.FindForUser(user.currentNetworkUser) : null;
                if (controller) votesCache[user] = (PreGameRuleVoteController.Vote[])((PreGameRuleVoteController.Vote[])votesField.GetValue(controller)).Clone();
            }
        }

        // orig brings the cache up to date, then the cache is saved: one "rule=choice" line per vote of each local player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void StoreVotes(orig_OnVotesUpdated orig)
        {
            orig();
            var lines = new List<string>();
            foreach (var votes in votesCache.Values)
                for (int rule = 0; rule < votes.Length; rule++)
                    if (votes[rule].hasVoted) lines.Add(RuleCatalog.GetRuleDef(rule).globalName + "=" + RuleCatalog.GetRuleDef(rule).choices[votes[rule].choiceValue].localName);
            File.WriteAllLines(FilePath, lines);
        }
    }
}
