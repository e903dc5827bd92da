/*
 * Keeps an ordered queue of items for command cubes and picks from it when a cube's menu opens.
 * Register loads the JSON store, patches the picker, pickup and HUD methods, and clears per-tier
 * consumption at each run start. Each tier reads its own entries: a consumption counter walks
 * through the one-time entries, then cycles through the loop entries (Next). Hand edits first fold
 * consumption into the counts (Materialize), then drop the preset link (Edited). DisplayPrefix and
 * AutoPickupTick spend queue entries at cubes, and ChoiceMade plus InstantGrant hand the spawned
 * pickup to the chooser. Presets and survivor defaults live in one file per config folder, split
 * by profile, and Version is bumped on most changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskHub
{
    // The item queue for command cubes: presets, per-tier consumption and the
    // picker patches that choose the next queued item.
    public static class HubQueue
    {
        /// <summary>
        /// Read by Load and written by Save; the file lives in the BepInEx config folder.
        /// </summary>
        static string StorePath
        {
            get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "RiskHub.CommandQueue.json"); }
        }

        /// <summary>
        /// List order matters only within a tier: every lookup filters by tier, so entries of
        /// different tiers may interleave freely.
        /// </summary>
        public static readonly List<QueueDraft> Current = new List<QueueDraft>();
        /// <summary>
        /// Id of the preset the queue came from; empty after any hand edit or when no preset is
        /// loaded.
        /// </summary>
        public static string ActivePreset = string.Empty;
        // A preset that loaded this queue on its own (lobby default); any edit by hand makes it manual.
        public static bool Automatic=true;
        /// <summary>
        /// Incremented on changes to the queue, consumption, presets, defaults and the auto-pickup
        /// setting; nothing here reads it.
        /// </summary>
        public static int Version;
        /// <summary>
        /// Set in Register when another loaded plugin's GUID contains "commandqueue"; DisplayPrefix
        /// and AutoPickupTick then do nothing.
        /// </summary>
        public static bool ForeignQueue;

        // Consumption per tier: reset by a new run or a new queue only.
        static readonly Dictionary<ItemTier, int> consumed = new Dictionary<ItemTier, int>();
        /// <summary>
        /// Non-null once Load has run; every preset and default method assumes that.
        /// </summary>
        static QueueStoreData store;
        // A store file that exists but can't be read is left as it is, not saved over.
        static bool unreadable;
        /// <summary>
        /// The picker's private options array, read by DisplayPrefix and CubeTier.
        /// </summary>
        static FieldInfo optionsField;

        /// <summary>
        /// Order used by TierRank and so by Tiers(); tiers missing from it sort after all of these.
        /// </summary>
        public static readonly ItemTier[] TierOrder =
        {
            ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Lunar, ItemTier.Boss,
            ItemTier.VoidTier1, ItemTier.VoidTier2, ItemTier.VoidTier3, ItemTier.VoidBoss
        };

        /// <summary>
        /// Load runs before the patches, so the store exists before any patched method or preset
        /// call can reach it.
        /// </summary>
        public static void Register(Harmony harmony, GameObject host)
        {
            // Any match counts, and the flag is never cleared again.
            foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                if (info.Metadata.GUID.IndexOf("commandqueue", StringComparison.OrdinalIgnoreCase) >= 0)
                    ForeignQueue = true;

            Load();
            // Must be set before the picker patches run, since DisplayPrefix and CubeTier read it
            // without a null check.
            optionsField = AccessTools.Field(typeof(PickupPickerController), "options");
            harmony.Patch(AccessTools.Method(typeof(PickupPickerController), "OnDisplayBegin"),
                prefix: new HarmonyMethod(typeof(HubQueue), "DisplayPrefix"));
            harmony.Patch(AccessTools.Method(typeof(PickupPickerController), "OnEnable"),
                postfix: new HarmonyMethod(typeof(HubQueue), "PickerOn"));
            harmony.Patch(AccessTools.Method(typeof(GenericPickupController), "Start"),
                postfix: new HarmonyMethod(typeof(HubQueue), "InstantGrant"));
            harmony.Patch(AccessTools.Method(typeof(PickupPickerController), "HandlePickupSelected"),
                prefix: new HarmonyMethod(typeof(HubQueue), "ChoiceMade"));
            harmony.Patch(AccessTools.Method(typeof(PickupPickerController), "OnDisable"),
                postfix: new HarmonyMethod(typeof(HubQueue), "PickerOff"));
            harmony.Patch(AccessTools.Method(typeof(HUD), "Awake"),
                postfix: new HarmonyMethod(typeof(HubQueue), "HudAwake"));
            host.AddComponent<HubQueueRunner>();
            HubQueueGhosts.Patch(harmony);
            HubQueueHud.Patch(harmony);
            // Clears only the consumption counters, so the same queue plays again from its first
            // entry in each new run.
            Run.onRunStartGlobal += _ => { consumed.Clear(); Version++; HubQueueRunner.RunStarted(); };
        }

        /// <summary>
        /// Resolves a pickup's internal name to its ItemDef; null for unknown names and for pickups
        /// with no item index, which is how the rest of this class skips such entries.
        /// </summary>
        public static ItemDef Item(string pickup)
        {
            var def = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(pickup));
            return def != null && def.itemIndex != ItemIndex.None ? ItemCatalog.GetItemDef(def.itemIndex) : null;
        }

        /// <summary>
        /// Inverse of Item; when the item has no pickup def the fallback string matches no stored
        /// entry.
        /// </summary>
        public static string PickupName(ItemDef item)
        {
            var def = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(item.itemIndex));
            return def != null ? def.internalName : "ItemIndex." + item.name;
        }

        /// <summary>
        /// Falls back to the raw pickup string when it does not resolve to an item.
        /// </summary>
        public static string Name(string pickup)
        {
            var item = Item(pickup);
            return item ? Language.GetString(item.nameToken) : pickup;
        }

        /// <summary>
        /// Hidden items and items without a tier can't be queued; RemoveItem and ToggleLoop don't
        /// apply this check.
        /// </summary>
        public static bool CanAdd(ItemDef item)
        {
            return item && !item.hidden && item.tier != ItemTier.NoTier;
        }

        public static int TierRank(ItemTier tier)
        {
            int i = Array.IndexOf(TierOrder, tier);
            // Listed tiers rank 0 to 8; others get 100 plus their enum value, so they follow the
            // list and keep enum order. Example: Tier3 ranks 2, an unlisted tier with value 5
            // ranks 105.
            return i >= 0 ? i : 100 + (int)tier;
        }

        public static Color TierColor(ItemTier tier)
        {
            var def = ItemTierCatalog.GetItemTierDef(tier);
            return def ? ColorCatalog.GetColor(def.colorIndex) : Color.white;
        }

        /// <summary>
        /// Replaces the queue with copies of the plan's entries, so later edits never change the
        /// caller's list or a stored preset.
        /// </summary>
        public static void SetQueue(IEnumerable<QueueDraft> plan, string preset, bool automatic)
        {
            Current.Clear();
            // Null drafts, counts of zero or less and pickups that are not items are dropped.
            if (plan != null)
                foreach (var draft in plan)
                    if (draft != null && draft.Count > 0 && Item(draft.Pickup))
                        Current.Add(new QueueDraft { Pickup = draft.Pickup, Count = draft.Count, Loop = draft.Loop });
            ActivePreset = preset ?? string.Empty;
            Automatic=automatic;
            // A new queue starts with nothing consumed in any tier.
            consumed.Clear();
            Version++;
        }

        public static void ResetProgress()
        {
            consumed.Clear();
            Version++;
        }

        // Normal entries play in order and are spent for good; a loop entry is
        // cycled and never spent. The displayed amount of a loop is its size.
        public static List<QueueDraft> TierEntries(ItemTier tier, bool loop)
        {
            // Returns the live entry objects, not copies, so Materialize can lower their counts
            // through this list.
            var result = new List<QueueDraft>();
            foreach (var entry in Current)
            {
                var item = Item(entry.Pickup);
                if (item && item.tier == tier && entry.Loop == loop && entry.Count > 0)
                    result.Add(entry);
            }
            return result;
        }

        public static int Consumed(ItemTier tier)
        {
            int c;
            // A tier never consumed reads as zero.
            return consumed.TryGetValue(tier, out c) ? c : 0;
        }

        public static QueueDraft Next(ItemTier tier)
        {
            // The counter is a position across the tier's one-time entries followed by its loop
            // cycle. Example: one-time A×2, B×1, loop C×1, D×2, consumed 5: 5−2=3, 3−1=2, cycle 3,
            // 2%3=2, C leaves 1, D is returned.
            int index = Consumed(tier);
            var once = TierEntries(tier, false);
            foreach (var entry in once)
            {
                if (index < entry.Count)
                    return entry;
                index -= entry.Count;
            }
            var loops = TierEntries(tier, true);
            int cycle = 0;
            foreach (var entry in loops)
                cycle += entry.Count;
            // All one-time entries spent and no loop entry: the tier is exhausted and callers fall
            // back to normal behavior.
            if (cycle <= 0)
                return null;
            index %= cycle;
            foreach (var entry in loops)
            {
                if (index < entry.Count)
                    return entry;
                index -= entry.Count;
            }
            return null;
        }

        /// <summary>
        /// For a one-time entry, earlier entries of the same tier absorb consumption first.
        /// Example: A×2, B×3 with 3 consumed: A gets clamp(2−3)=0 and leaves 1, B gets 3−1=2.
        /// Entries are matched by reference; one not in the queue gives 0.
        /// </summary>
        public static int Remaining(QueueDraft entry)
        {
            var item = Item(entry.Pickup);
            if (!item)
                return 0;
            // A loop entry is never spent, so its full size is reported.
            if (entry.Loop)
                return entry.Count;
            int left = Consumed(item.tier);
            foreach (var e in TierEntries(item.tier, false))
            {
                if (e == entry)
                    return Mathf.Clamp(e.Count - left, 0, e.Count);
                left = Mathf.Max(0, left - e.Count);
            }
            return 0;
        }

        public static bool HasAnyNext()
        {
            // True when at least one tier still has a one-time item left or a loop entry.
            foreach (var tier in Tiers())
                if (Next(tier) != null)
                    return true;
            return false;
        }

        public static List<ItemTier> Tiers()
        {
            // Distinct tiers of the entries that resolve to items, sorted by TierRank.
            var result = new List<ItemTier>();
            foreach (var entry in Current)
            {
                var item = Item(entry.Pickup);
                if (item && !result.Contains(item.tier))
                    result.Add(item.tier);
            }
            result.Sort((a, b) => TierRank(a).CompareTo(TierRank(b)));
            return result;
        }

        public static void Consume(ItemTier tier)
        {
            // Counts one more item taken from the tier; Next moves on accordingly.
            consumed[tier] = Consumed(tier) + 1;
            Version++;
        }

        // Editing a queue counts what is already gone into the entries (it then
        // reads exactly as left) and hands the rewritten counters back to zero.
        static void Materialize()
        {
            // Example: one-time A×2, B×3, loop C×2, consumed 6: A drops to 0, B to 0, draw 1,
            // cycle 2, counter becomes 1, so Next still points at the second loop item as before.
            foreach (var tier in Tiers())
            {
                int draw = Consumed(tier);
                foreach (var e in TierEntries(tier, false))
                {
                    int take = Mathf.Min(draw, e.Count);
                    e.Count -= take;
                    draw -= take;
                }
                int cycle = 0;
                foreach (var e in TierEntries(tier, true))
                    cycle += e.Count;
                // Only the position inside the loop cycle survives; with no loop entries the
                // counter goes back to zero.
                consumed[tier] = cycle > 0 ? draw % cycle : 0;
            }
            // Spent one-time entries disappear from the queue.
            Current.RemoveAll(e => e.Count <= 0);
        }

        /// <summary>
        /// Called after every hand edit: the queue no longer matches a preset and is marked manual,
        /// so ApplyDefault leaves it alone.
        /// </summary>
        static void Edited()
        {
            ActivePreset = string.Empty;
            Automatic=false;
            Version++;
        }

        public static void AddItem(ItemDef item, int count)
        {
            // Rejects what CanAdd rejects and non-positive counts, without touching consumption.
            if (!CanAdd(item) || count <= 0)
                return;
            // Folds consumption in first, so the tier's counter only holds a loop position and
            // can't skip into the new entry.
            Materialize();
            string pickup = PickupName(item);
            // A run of the tier's ONE-TIME entries collects its new item; a loop
            // run stays a loop run, so the item belongs after the last of those.
            QueueDraft target = null;
            // Ends with the tier's last one-time entry, or null when the tier has only loops or
            // nothing.
            foreach (var entry in Current)
            {
                var def = Item(entry.Pickup);
                if (def && def.tier == item.tier && !entry.Loop)
                    target = entry;
            }
            // Adding the same item as that last one-time entry just raises its count instead of
            // making a second entry.
            if (target != null && target.Pickup == pickup)
                target.Count += count;
            else
            {
                // Otherwise the entry goes right after the tier's last one-time entry, or at the
                // end. Example: [A(T1), C(T2), B(T1 loop)] plus D(T1) becomes [A, D, C, B].
                int at = Current.Count;
                if (target != null)
                    at = Current.IndexOf(target) + 1;
                Current.Insert(at, new QueueDraft { Pickup = pickup, Count = count });
            }
            Edited();
        }

        /// <summary>
        /// Removes up to count items; asking for more than is queued removes every entry of the
        /// item.
        /// </summary>
        public static void RemoveItem(ItemDef item, int count)
        {
            if (!item || count <= 0)
                return;
            Materialize();
            string pickup = PickupName(item);
            // One entry per item in practice (adding to an existing entry keeps
            // the same pickup), so one entry is taken down at a time.
            while (count > 0)
            {
                // One-time entries are taken down before loop entries, the last one first.
                int index = Current.FindLastIndex(e => e.Pickup == pickup && !e.Loop);
                if (index < 0)
                    index = Current.FindLastIndex(e => e.Pickup == pickup);
                if (index < 0)
                    break;
                int take = Mathf.Min(count, Current[index].Count);
                Current[index].Count -= take;
                count -= take;
                // An entry whose count reaches zero is removed instead of kept at zero.
                if (Current[index].Count <= 0)
                    Current.RemoveAt(index);
            }
            Edited();
        }

        /// <summary>
        /// An item not yet queued is first added once, as a one-time entry, then toggled.
        /// </summary>
        public static void ToggleLoop(ItemDef item)
        {
            if (!item)
                return;
            Materialize();
            string pickup = PickupName(item);
            bool present = Current.Exists(e => e.Pickup == pickup);
            if (!present)
                AddItem(item, 1);
            // The new flag is on unless some entry of the item already loops, so an item with
            // mixed entries becomes all one-time.
            bool loop = !Current.Exists(e => e.Pickup == pickup && e.Loop);
            // All entries of the item take the new flag and move together:
            // turning the loop off puts them before this tier's first loop
            // entry, turning it on moves them to the end of the queue.
            foreach (var entry in Current)
                if (entry.Pickup == pickup)
                    entry.Loop = loop;
            // Example: toggling L off in [A(T1), L(T1 loop), M(T1 loop), X] removes L, then
            // inserts it before M, the tier's first loop entry; with no such entry it goes to the
            // end.
            var group = Current.FindAll(e => e.Pickup == pickup);
            Current.RemoveAll(e => e.Pickup == pickup);
            int insertAt = Current.Count;
            if (!loop)
            {
                int after = Current.FindIndex(e =>
                {
                    var d = Item(e.Pickup);
                    return d && d.tier == item.tier && e.Loop;
                });
                if (after >= 0)
                    insertAt = after;
            }
            Current.InsertRange(insertAt, group);
            Edited();
        }

        /// <summary>
        /// Places entry just before or after target; both must still be queued.
        /// </summary>
        public static void MoveEntry(QueueDraft entry, QueueDraft target, bool after)
        {
            if (entry == null || target == null || entry == target)
                return;
            // Materialize can remove spent entries, so the membership check comes after it.
            Materialize();
            if (!Current.Contains(entry) || !Current.Contains(target))
                return;
            Current.Remove(entry);
            int index = Current.IndexOf(target) + (after ? 1 : 0);
            // The clamp keeps the index within the list after the removal.
            Current.Insert(Mathf.Clamp(index, 0, Current.Count), entry);
            Edited();
        }

        // Left for one item in the queue, loop entries counting as a stock.
        public static int QueuedLeft(ItemDef item, out bool loop)
        {
            // Sums Remaining over every entry of the item; a loop entry adds its size, and the out
            // flag is set when any entry loops.
            string pickup = PickupName(item);
            int left = 0;
            loop = false;
            foreach (var entry in Current)
            {
                if (entry.Pickup != pickup)
                    continue;
                left += Remaining(entry);
                if (entry.Loop)
                    loop = true;
            }
            return left;
        }

        // Before a command cube's menu opens, the next queued item of the cube's
        // tier is chosen for the user instead; queued entries the cube does not
        // offer are spent and skipped.
        static bool DisplayPrefix(PickupPickerController __instance, LocalUser localUser)
        {
            try
            {
                // Returning true lets the original method run and show the menu; only command cube
                // pickers are handled.
                if (ForeignQueue || !__instance || localUser == null || __instance.name.IndexOf("CommandCube", StringComparison.OrdinalIgnoreCase) < 0)
                    return true;
                // Shift held while opening leaves the menu as it is.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                    return true;
                // Without options there is nothing to choose, so the menu opens as usual.
                var options = optionsField.GetValue(__instance) as PickupPickerController.Option[];
                if (options == null || options.Length == 0)
                    return true;
                // The cube's tier is read from its first option that is an item.
                ItemTier? tier = null;
                foreach (var option in options)
                {
                    var def = PickupCatalog.GetPickupDef(option.pickup.pickupIndex);
                    if (def != null && def.itemIndex != ItemIndex.None)
                    {
                        tier = ItemCatalog.GetItemDef(def.itemIndex).tier;
                        break;
                    }
                }
                if (tier == null)
                    return true;
                // The matching option is submitted one frame later and the menu is not shown.
                for (int guard = 0; guard < 64; guard++)
                {
                    // Each pass spends one queue item of the tier, offered or not, so unoffered
                    // items are skipped for good; after 64 passes, or when the tier runs dry, the
                    // menu opens normally.
                    var next = Next(tier.Value);
                    if (next == null)
                        return true;
                    var wanted = PickupCatalog.FindPickupIndex(next.Pickup);
                    int index = -1;
                    for (int i = 0; i < options.Length; i++)
                    {
                        if (options[i].available && options[i].pickup.pickupIndex == wanted)
                        {
                            index = i;
                            break;
                        }
                    }
                    // Consumption happens before the submit, so it counts even if the delayed
                    // submit later finds the picker gone.
                    Consume(tier.Value);
                    if (index < 0)
                        continue; // not offered by this cube: next entry
                    // Returning false skips the original method, so the menu never appears; Submit
                    // chooses the option on the next frame.
                    Plugin.Instance.StartCoroutine(Submit(__instance, index));
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception falls through to true, so the player still gets the normal menu.
                Debug.LogWarning("[Risk Hub] Command Queue: " + ex);
            }
            return true;
        }

        static void PickerOn(PickupPickerController __instance)
        {
            // Only command cube pickers are tracked for AutoPickupTick.
            if (__instance && __instance.name.IndexOf("CommandCube", StringComparison.OrdinalIgnoreCase) >= 0)
                Cubes.Add(__instance);
        }

        static void PickerOff(PickupPickerController __instance)
        {
            // Also drops the cube's retry time, so a re-enabled cube can be tried at once.
            Cubes.Remove(__instance);
            tried.Remove(__instance);
        }

        public static bool AutoPickup
        {
            // Stored in the plugin's config entry; false while no plugin instance exists.
            get { return Plugin.Instance && Plugin.Instance.QueueAutoPickup.Value; }
            set
            {
                if (!Plugin.Instance)
                    return;
                Plugin.Instance.QueueAutoPickup.Value = value;
                // Setting the value saves the config file at once.
                Plugin.Instance.Config.Save();
                Version++;
            }
        }

        /// <summary>
        /// Command cube pickers currently enabled, filled by PickerOn and emptied by PickerOff.
        /// </summary>
        public static readonly HashSet<PickupPickerController> Cubes = new HashSet<PickupPickerController>();

        /// <summary>
        /// Time of the last automatic attempt per cube, for the retry back-off.
        /// </summary>
        static readonly Dictionary<PickupPickerController, float> tried = new Dictionary<PickupPickerController, float>();
        /// <summary>
        /// Reach in world units, compared squared: 4.5² = 20.25.
        /// </summary>
        public const float AutoRange = 4.5f;

        // The tier a cube sells, read from its first item option.
        public static ItemTier? CubeTier(PickupPickerController cube)
        {
            // Same tier rule as DisplayPrefix; null when the cube offers no item option.
            var options = optionsField.GetValue(cube) as PickupPickerController.Option[];
            if (options == null)
                return null;
            foreach (var option in options)
            {
                var def = PickupCatalog.GetPickupDef(option.pickup.pickupIndex);
                if (def != null && def.itemIndex != ItemIndex.None)
                    return ItemCatalog.GetItemDef(def.itemIndex).tier;
            }
            return null;
        }

        // A cube within reach of the body is opened automatically when a queued
        // item of its tier is waiting, through the body's normal interaction.
        public static void AutoPickupTick(CharacterBody body)
        {
            // Nothing happens when the option is off, another queue plugin is present or no cube
            // is enabled.
            if (!AutoPickup || ForeignQueue || !body || Cubes.Count == 0)
                return;
            // Shift held: no automatic opening.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                return;
            // Opening goes through the body's own Interactor, so the normal interaction and its
            // patched picker path run.
            var interactor = body.GetComponent<Interactor>();
            if (!interactor)
                return;
            float now = Time.time;
            foreach (var cube in Cubes)
            {
                if (!cube || !cube.available)
                    continue;
                // Distance is measured from the body's core to the cube's transform.
                if ((cube.transform.position - body.corePosition).sqrMagnitude > AutoRange * AutoRange)
                    continue;
                float at;
                // A cube tried less than 1.2 s ago is skipped, so a failed or slow opening is not
                // retried every frame.
                if (tried.TryGetValue(cube, out at) && now - at < 1.2f)
                    continue; // tried recently: back off before retrying
                var tier = CubeTier(cube);
                // Only cubes whose tier still has a queued item are opened.
                if (tier == null || Next(tier.Value) == null)
                    continue;
                // The time is recorded before the attempt, so the back-off holds even if the
                // interaction fails.
                tried[cube] = now;
                interactor.AttemptInteraction(cube.gameObject);
                // At most one cube is opened per call.
                break;
            }
        }

        static IEnumerator Submit(PickupPickerController picker, int index)
        {
            // Waits one frame before submitting; the picker may be gone by then, hence the check.
            yield return null;
            if (picker)
                picker.SubmitChoice(index);
        }

        // The chooser and the cube's position are remembered when a choice is
        // made, so the pickup spawning there can be granted to them at once.
        static readonly FieldInfo promptField =
            AccessTools.Field(typeof(PickupPickerController), "networkUIPromptController");

        /// <summary>
        /// Read to find which master is using the picker's prompt.
        /// </summary>
        static readonly MethodInfo participantGetter =
            AccessTools.PropertyGetter(typeof(NetworkUIPromptController), "currentParticipantMaster");

        /// <summary>
        /// Invoked by reflection with the chooser's body to hand the pickup over.
        /// </summary>
        static readonly MethodInfo attemptGrant =
            AccessTools.Method(typeof(GenericPickupController), "AttemptGrant");

        /// <summary>
        /// Recent command cube choices, kept for 1.5 s.
        /// </summary>
        static readonly List<PendingChoice> pending = new List<PendingChoice>();

        /// <summary>
        /// Where the cube stood, who chose and when.
        /// </summary>
        sealed class PendingChoice
        {
            public Vector3 Position;
            public CharacterMaster Master;
            public float At;
        }

        static void ChoiceMade(PickupPickerController __instance)
        {
            try
            {
                // Runs on the server only, and only for command cube pickers.
                if (!NetworkServer.active || !__instance || __instance.name.IndexOf("CommandCube", StringComparison.OrdinalIgnoreCase) < 0)
                    return;
                var prompt = promptField != null ? promptField.GetValue(__instance) as NetworkUIPromptController : null;
                var master = prompt && participantGetter != null ? participantGetter.Invoke(prompt, null) as CharacterMaster : null;
                if (!master)
                    return; // no chooser: nothing to remember
                // Entries older than 1.5 s are pruned before the new one is added.
                pending.RemoveAll(p => Time.time - p.At > 1.5f);
                pending.Add(new PendingChoice { Position = __instance.transform.position, Master = master, At = Time.time });
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Risk Hub] Essenz-Wahl: " + ex.Message);
            }
        }

        // A pickup that starts close to a recent choice is granted to the
        // chooser right away, if their body is alive.
        static void InstantGrant(GenericPickupController __instance)
        {
            try
            {
                // Server only; nothing to do without a recent choice.
                if (!NetworkServer.active || !__instance || pending.Count == 0)
                    return;
                PendingChoice hit = null;
                // Squared distance: the closest fresh choice within 3 m wins, and on a tie the
                // later entry replaces the earlier.
                float best = 9f; // 3 m, measured from where the cube stood
                foreach (var p in pending)
                {
                    if (Time.time - p.At > 1.5f)
                        continue;
                    float d = (__instance.transform.position - p.Position).sqrMagnitude;
                    if (d <= best)
                    {
                        best = d;
                        hit = p;
                    }
                }
                if (hit == null)
                    return;
                // The choice is used up even when its chooser has no living body, so it can't
                // match a second pickup.
                pending.Remove(hit);
                var body = hit.Master ? hit.Master.GetBody() : null;
                if (!body || !body.healthComponent || !body.healthComponent.alive)
                    return;
                // A dead or missing chooser leaves the pickup on the ground as normal.
                attemptGrant.Invoke(__instance, new object[] { body });
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Risk Hub] Sofort-Aufsammeln: " + ex.Message);
            }
        }

        static void HudAwake(HUD __instance)
        {
            // The guard keeps one HubQueueHud per HUD.
            if (!__instance.GetComponent<HubQueueHud>())
                __instance.gameObject.AddComponent<HubQueueHud>();
        }

        // The presets of the current profile.
        public static List<QueuePresetData> Presets
        {
            get
            {
                // Filters the whole store by the current profile and returns a new list each time.
                string me = ProfileName();
                return store.Presets.FindAll(p => MinePreset(p, me));
            }
        }

        // A preset the game cannot attribute (empty profile) is a first-boot
        // import: whoever runs their profile first owns them, and nobody else
        // sees them.
        static bool MinePreset(QueuePresetData p, string profile)
        {
            // With no profile loaded yet, only presets with no profile are shown.
            if (profile.Length == 0)
                return string.IsNullOrEmpty(p.Profile);
            // The first call with a profile claims store ownership and saves. Example: Owner
            // empty, profile "a" leads to Owner "a", and presets with no profile are then shown
            // only to "a".
            if (string.IsNullOrEmpty(store.Owner))
            {
                store.Owner = profile;
                Save();
            }
            return p.Profile == profile || (string.IsNullOrEmpty(p.Profile) && store.Owner == profile);
        }

        public static QueuePresetData Preset(string id)
        {
            // Looks the id up across all profiles; empty or null ids give null.
            return string.IsNullOrEmpty(id) ? null : store.Presets.Find(p => p.Id == id);
        }

        public static List<QueueDraft> Plan(QueuePresetData preset)
        {
            // Returns fresh drafts, so editing the queue never changes the stored preset.
            var result = new List<QueueDraft>();
            if (preset != null)
                foreach (var entry in preset.Entries)
                    result.Add(new QueueDraft { Pickup = entry.Pickup, Count = entry.Count, Loop = entry.Loop });
            return result;
        }

        /// <summary>
        /// Saves the plan under this name for the current profile and returns the preset's id.
        /// </summary>
        public static string SavePreset(string name, List<QueueDraft> plan)
        {
            string me = ProfileName();
            // An existing preset of this profile with the same name, ignoring case, is overwritten
            // and keeps its id.
            var p = store.Presets.Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) && MinePreset(x, me));
            if (p == null)
            {
                // A new preset gets a fresh GUID id and the current profile, which may be empty.
                p = new QueuePresetData { Id = Guid.NewGuid().ToString("N"), Name = name, Profile = me };
                store.Presets.Add(p);
            }
            p.Entries.Clear();
            // Entries with a count of zero or less are not stored; Current and ActivePreset are
            // left as they are.
            foreach (var draft in plan)
                if (draft.Count > 0)
                    p.Entries.Add(new QueueEntryData { Pickup = draft.Pickup, Count = draft.Count, Loop = draft.Loop });
            Save();
            Version++;
            return p.Id;
        }

        public static void DeletePreset(string id)
        {
            store.Presets.RemoveAll(p => p.Id == id);
            // Survivor defaults that point to the preset are removed for every profile.
            store.Defaults.RemoveAll(d => d.Preset == id);
            if (ActivePreset == id)
                ActivePreset = string.Empty;
            Save();
            Version++;
        }

        public static void LoadPreset(string id, bool automatic)
        {
            // An unknown id leaves the queue unchanged.
            var preset = Preset(id);
            if (preset != null)
                SetQueue(Plan(preset), id, automatic);
        }

        static string ProfileName()
        {
            var users = LocalUserManager.readOnlyLocalUsersList;
            // The first local user's profile file name; empty when no user or profile is loaded
            // yet.
            var profile = users.Count > 0 ? users[0].userProfile : null;
            return profile != null && !string.IsNullOrEmpty(profile.fileName) ? profile.fileName : string.Empty;
        }

        // An entry without a profile is a first-boot import the game could not
        // attribute (profiles can load later), so it belongs to whoever runs
        // their profile first.
        static bool Mine(QueueDefaultData d, string profile)
        {
            // Unlike presets, no default matches while no profile is loaded.
            if (profile.Length == 0)
                return false;
            // Same first-claim rule as MinePreset, sharing one Owner field.
            if (string.IsNullOrEmpty(store.Owner))
            {
                store.Owner = profile;
                Save();
            }
            return d.Profile == profile || (string.IsNullOrEmpty(d.Profile) && store.Owner == profile);
        }

        public static string DefaultFor(SurvivorDef survivor)
        {
            if (!survivor)
                return string.Empty;
            string me = ProfileName();
            // Survivors are matched by cached name; a default whose preset no longer exists reads
            // as none.
            var entry = store.Defaults.Find(d => d.Survivor == survivor.cachedName && Mine(d, me));
            return entry != null && Preset(entry.Preset) != null ? entry.Preset : string.Empty;
        }

        // Survivors whose default is this preset, by display name.
        public static List<string> SurvivorsUsing(string id)
        {
            // Falls back to the stored survivor name when the catalog has no such survivor.
            var names = new List<string>();
            string me = ProfileName();
            foreach (var d in store.Defaults)
            {
                if (d.Preset != id || !Mine(d, me))
                    continue;
                var s = SurvivorCatalog.FindSurvivorDef(d.Survivor);
                names.Add(s ? Language.GetString(s.displayNameToken) : d.Survivor);
            }
            return names;
        }

        public static void SetDefault(SurvivorDef survivor, string id)
        {
            if (!survivor)
                return;
            string me = ProfileName();
            // Any existing default of this profile for the survivor is replaced; an empty id only
            // removes it.
            store.Defaults.RemoveAll(d => d.Survivor == survivor.cachedName && Mine(d, me));
            if (!string.IsNullOrEmpty(id))
                store.Defaults.Add(new QueueDefaultData { Survivor = survivor.cachedName, Preset = id, Profile = me });
            Save();
            Version++;
        }

        // A new lobby drops the queue and loads the survivor's default; with
        // none configured, an automatic queue is cleared.
        public static void LobbyEntered(SurvivorDef survivor)
        {
            // The queue is cleared and marked automatic first, so ApplyDefault always applies on
            // lobby entry.
            SetQueue(null, string.Empty, true);
            ApplyDefault(survivor);
        }

        public static void ApplyDefault(SurvivorDef survivor)
        {
            // A hand-edited queue is kept as it is.
            if (!Automatic)
                return;
            // The default's preset is loaded as an automatic queue; with none, a non-empty
            // automatic queue is cleared.
            string id = DefaultFor(survivor);
            if (id.Length > 0)
                LoadPreset(id, true);
            else if (Current.Count > 0 || ActivePreset.Length > 0)
                SetQueue(null, string.Empty, true);
        }

        // one file, loaded once at start-up
        static void Load()
        {
            // Set on a read failure; Save then writes nothing for the rest of the session.
            unreadable = false;
            try
            {
                // A missing file leaves store null, and a fresh store is made below.
                if (System.IO.File.Exists(StorePath))
                    store = UnityEngine.JsonUtility.FromJson<QueueStoreData>(System.IO.File.ReadAllText(StorePath));
            }
            catch (Exception e) { unreadable = true; UnityEngine.Debug.LogWarning("[Risk Hub] Queue-Datei unlesbar: " + e.Message); }
            // Null lists from the file or a fresh store are filled in, so later code can use them
            // without checks.
            if (store == null)
                store = new QueueStoreData();
            if (store.Presets == null)
                store.Presets = new List<QueuePresetData>();
            if (store.Defaults == null)
                store.Defaults = new List<QueueDefaultData>();
            // The import runs once; the flag is saved with the store, unless Save is blocked by an
            // unreadable file.
            if (!store.LegacyImported)
            {
                ImportLegacy();
                store.LegacyImported = true;
                Save();
            }
        }

        static void Save()
        {
            if (unreadable)
                return;
            // Writes indented JSON; failures are logged and the in-memory store stays as it is.
            try { System.IO.File.WriteAllText(StorePath, UnityEngine.JsonUtility.ToJson(store, true)); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Risk Hub] Queue-Datei nicht gespeichert: " + e.Message); }
        }

        // Presets of the retired mod: one-time import, plan and repeat list only.
        static void ImportLegacy()
        {
            try
            {
                // A missing file means there is nothing to import.
                string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "commandQueueRemastered.presets.json");
                if (!System.IO.File.Exists(path))
                    return;
                var data = UnityEngine.JsonUtility.FromJson<LegacyStore>(System.IO.File.ReadAllText(path));
                if (data == null || data.Presets == null)
                    return;
                // Presets with the same name, entries and repeated tiers are imported only once.
                var seen = new HashSet<string>();
                foreach (var preset in data.Presets)
                {
                    if (preset == null || preset.Document == null || preset.Document.Queue == null)
                        continue;
                    string fingerprint = preset.Name + "|";
                    foreach (var e in preset.Document.Queue)
                        fingerprint += e.Pickup + "x" + e.Count + ";";
                    foreach (var tier in (preset.Document.RepeatedTiers ?? new List<string>()))
                        fingerprint += tier;
                    if (!seen.Add(fingerprint))
                        continue;
                    // Keeps the source id when present, else a new GUID; the missing profile makes
                    // it go to the first profile that claims the store.
                    var p = new QueuePresetData { Id = string.IsNullOrEmpty(preset.Id) ? Guid.NewGuid().ToString("N") : preset.Id, Name = string.IsNullOrEmpty(preset.Name) ? "Import" : preset.Name };
                    foreach (var e in preset.Document.Queue)
                        if (e != null && e.Count > 0)
                            p.Entries.Add(new QueueEntryData { Pickup = e.Pickup, Count = e.Count });
                    // Loop flags can't be set yet, since items may not resolve; tier names are
                    // kept for ResolveLegacy.
                    if (preset.Document.RepeatedTiers != null && preset.Document.RepeatedTiers.Count > 0)
                        pendingLegacy[p.Id] = new List<string>(preset.Document.RepeatedTiers);
                    store.Presets.Add(p);
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Risk Hub] CommandQueue-Import fehlgeschlagen: " + e.Message); }
        }

        // loop flags of an import by tier name: "Void" spans every void tier
        static readonly Dictionary<string, List<string>> pendingLegacy = new Dictionary<string, List<string>>();

        // RepeatedTiers became Loop flags: translated once the catalogs exist
        // (the items start loading after the plugin hook), then saved.
        public static void ResolveLegacy()
        {
            // Nothing to do unless ImportLegacy found repeated tiers in this session.
            if (pendingLegacy.Count == 0)
                return;
            bool changed = false;
            foreach (var p in store.Presets)
            {
                List<string> tiers;
                // Only presets that were imported with repeated tiers are touched.
                if (!pendingLegacy.TryGetValue(p.Id, out tiers))
                    continue;
                foreach (var e in p.Entries)
                {
                    var item = Item(e.Pickup);
                    if (!item)
                        continue;
                    // Maps the item's tier to the import's tier names; every tier whose enum name
                    // starts with "Void" maps to "Void".
                    string name = item.tier == ItemTier.Tier1 ? "White"
                        : item.tier == ItemTier.Tier2 ? "Green"
                        : item.tier == ItemTier.Tier3 ? "Red"
                        : item.tier == ItemTier.Boss ? "Boss"
                        : item.tier == ItemTier.Lunar ? "Lunar"
                        : item.tier.ToString().StartsWith("Void") ? "Void" : item.tier.ToString();
                    if (tiers.Contains(name))
                    {
                        e.Loop = true;
                        changed = true;
                    }
                }
            }
            // Cleared whether or not anything matched, so the translation runs at most once per
            // import; the file is saved only when a flag changed.
            pendingLegacy.Clear();
            if (changed)
                Save();
        }
    }
}
