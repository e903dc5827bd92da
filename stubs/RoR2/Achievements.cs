// Stand-in for the game's achievements: definitions, the manager that installs them for each signed-in user, the base classes, and one generic achievement.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using RoR2.Achievements;

namespace RoR2
{
    public class AchievementDef
    {
        public string identifier;
        public string unlockableRewardIdentifier;
        public string nameToken;
        public string descriptionToken;
        public Type type;
    }

    public static class AchievementManager
    {
        /// <summary>
        /// Only one definition is built in here, and others come in through Register; the game
        /// finds its achievement definitions by scanning for a registration attribute.
        /// </summary>
        private static readonly List<AchievementDef> achievementDefs = new List<AchievementDef>
        {
            new AchievementDef { identifier = "CollectItems", nameToken = "ACHIEVEMENT_COLLECTITEMS_NAME", descriptionToken = "ACHIEVEMENT_COLLECTITEMS_DESCRIPTION", type = typeof(CollectItemsAchievement) }
        };
        public static readonly ReadOnlyCollection<AchievementDef> allAchievementDefs = achievementDefs.AsReadOnly();
        private static readonly Dictionary<LocalUser, List<BaseAchievement>> installed = new Dictionary<LocalUser, List<BaseAchievement>>();

        public static void Register(AchievementDef achievementDef) => achievementDefs.Add(achievementDef);

        public static AchievementDef GetAchievementDefFromUnlockable(string unlockableRewardIdentifier)
        {
            return achievementDefs.Find(def => def.unlockableRewardIdentifier == unlockableRewardIdentifier);
        }

        // A signed-in user tracks every achievement their profile does not have yet.
        internal static void OnUserAdded(LocalUser localUser)
        {
            var list = new List<BaseAchievement>();
            foreach (var def in achievementDefs)
            {
                if (def.type == null || localUser.userProfile == null || localUser.userProfile.HasAchievement(def.identifier)) continue;
                var achievement = (BaseAchievement)Activator.CreateInstance(def.type);
                achievement.localUser = localUser;
                achievement.userProfile = localUser.userProfile;
                achievement.achievementDef = def;
                achievement.OnInstall();
                list.Add(achievement);
            }
            installed[localUser] = list;
        }

        internal static void OnUserRemoved(LocalUser localUser)
        {
            if (!installed.TryGetValue(localUser, out var list)) return;
            foreach (var achievement in list) achievement.OnUninstall();
            installed.Remove(localUser);
        }
    }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        public LocalUser localUser;
        public UserProfile userProfile;
        public AchievementDef achievementDef;

        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }

        // Records the achievement in the profile and hands out its reward unlockable.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Grant()
        {
            if (userProfile == null || achievementDef == null || userProfile.HasAchievement(achievementDef.identifier)) return;
            userProfile.AddAchievement(achievementDef.identifier, false);
            var reward = UnlockableCatalog.GetUnlockableDef(achievementDef.unlockableRewardIdentifier);
            if (reward) userProfile.GrantUnlockable(reward);
            OnUninstall();
        }
    }

    // The server-side half of an achievement; granting goes to the player's own achievement.
    public abstract class BaseServerAchievement
    {
        public BaseAchievement achievement;
        public NetworkUser networkUser;

        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Grant()
        {
            if (achievement != null) achievement.Grant();
        }
    }

    // Granted once the player's body holds requiredItemCount items, counted whenever its inventory changes.
    public class CollectItemsAchievement : BaseAchievement
    {
        public int requiredItemCount = 5;
        private Inventory inventory;

        public override void OnInstall() => RoR2Application.onUpdate += FollowBody;

        public override void OnUninstall()
        {
            RoR2Application.onUpdate -= FollowBody;
            Watch(null);
        }

        private void FollowBody()
        {
            var body = localUser?.cachedBody;
            Watch(body ? body.inventory : null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Watch(Inventory next)
        {
            if (inventory == next) return;
            if (inventory) inventory.onInventoryChanged -= OnInventoryChanged;
            inventory = next;
            if (inventory) inventory.onInventoryChanged += OnInventoryChanged;
        }

        private void OnInventoryChanged()
        {
            int total = 0;
            foreach (var item in ItemCatalog.allItemDefs)
                if (item) total += inventory.GetItemCount(item.itemIndex);
            if (total >= requiredItemCount) Grant();
        }
    }
}
