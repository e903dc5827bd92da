/*
 * Draws a command-queue board in a left column of the game HUD, plus an item picker that the board
 * can open, and shows both only while the scoreboard panel is open. LateUpdate runs every frame:
 * it opens or releases the cursor, then calls Board and Picker. Those two rebuild their children
 * only when HubQueue.Version or their own cached inputs change, and LateUpdate then animates the
 * board's icon glows with one shared pulse. Slots turns HubQueue state into the rows the board
 * lays out. A static list of live instances lets the Harmony postfix on CanSendBodyInput find the
 * HUD that belongs to a local user.
 */
using BepInEx;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RiskHub
{
    // The board is laid over the left column while the scoreboard is open, with
    // an item picker in the middle of the screen. While the pointer is on either
    // of them, movement still reaches the game.
    public sealed class HubQueueHud : MonoBehaviour
    {
        /// <summary>
        /// Taken from the same GameObject in Start; LateUpdate returns at once while it is missing.
        /// </summary>
        private RoR2.UI.HUD hud;
        private RectTransform board, picker;
        /// <summary>
        /// Values seen at the last rebuild, with -1 meaning nothing built yet; button callbacks set
        /// boardVersion or pickerVersion back to -1 so the next frame rebuilds.
        /// </summary>
        private int boardVersion = -1, boardPresets = -1, pickerVersion = -1, pickerTab = -1;
        /// <summary>
        /// True while this instance holds exactly one count in the event system's
        /// cursorOpenerCount, so SetCursor never adds or removes more than one.
        /// </summary>
        private bool cursorOpen;
        private bool pickerOpen;
        /// <summary>
        /// A 1-based tab number as matched by InTab; tab 1 is the first entry of TierNames.
        /// </summary>
        private int tierTab = 1;
        private string selectedPreset = string.Empty;
        /// <summary>
        /// Together with lastPresetAt, this detects a double click: a second click on the same
        /// preset id within 0.45 s of unscaled time loads that preset.
        /// </summary>
        private string lastPresetClick = string.Empty;
        private float lastPresetAt;
        private const float BoardWidth = 340f;
        /// <summary>
        /// Entry i is tab i + 1 in InTab; the seventh entry is the catch-all default case.
        /// </summary>
        private static readonly string[] TierNames = { "WEISS", "GRÜN", "ROT", "BOSS", "MOND", "LEERE", "ANDERE" };
        /// <summary>
        /// Every component that has run Start and not yet OnDestroy; the static InputPostfix reads
        /// it to reach instance state.
        /// </summary>
        private static readonly List<HubQueueHud> instances = new List<HubQueueHud>();

        // One row per remaining copy of each queued pickup, current first.
        public static List<Slot> Slots()
        {
            // Tiers come in the order HubQueue.Tiers yields them, and within each tier the entries
            // from TierEntries(tier, false) come before those from TierEntries(tier, true).
            var slots = new List<Slot>();
            foreach (ItemTier tier in HubQueue.Tiers())
            {
                var next = HubQueue.Next(tier);
                var color = HubQueue.TierColor(tier);
                var lane = HubQueue.TierEntries(tier, false);
                lane.AddRange(HubQueue.TierEntries(tier, true));
                foreach (var entry in lane)
                {
                    int left = HubQueue.Remaining(entry);
                    var item = HubQueue.Item(entry.Pickup);
                    // Entries with nothing remaining, or whose pickup gives no ItemDef, are
                    // dropped, so every returned slot has Left of at least 1.
                    if (left <= 0 || !item) continue;
                    // Next is true only when the entry is the same object that HubQueue.Next(tier)
                    // returned; an equal but separate entry does not count.
                    slots.Add(new Slot { Entry = entry, Item = item, Left = left, Next = ReferenceEquals(entry, next), Loop = entry.Loop, Color = color, Tier = tier });
                }
            }
            return slots;
        }

        /// <summary>
        /// A snapshot of one queue entry for drawing; every slot of one tier carries the same tier
        /// color.
        /// </summary>
        public struct Slot
        {
            public QueueDraft Entry;
            public ItemDef Item;
            public int Left;
            public bool Next, Loop;
            public Color Color;
            public ItemTier Tier;
        }

        /// <summary>
        /// Must run once with the plugin's Harmony instance before InputPostfix has any effect.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(PlayerCharacterMasterController), "CanSendBodyInput"),
                postfix: new HarmonyMethod(typeof(HubQueueHud), nameof(InputPostfix)));
        }

        // While the pointer is on this board, movement still reaches the game.
        private static void InputPostfix(LocalUser localUser, ref bool onlyAllowMovement, ref bool __result)
        {
            if (__result || localUser == null || localUser.pauseScreenController || localUser.inputPlayer == null) return;
            foreach (var self in instances)
                if (self && self.hud && ReferenceEquals(self.hud.localUserViewer, localUser) && self.OwnsPointer()) { __result = true; onlyAllowMovement = true; return; }
        }

        /// <summary>
        /// A selected object outside the board and picker always returns false. Otherwise the
        /// pointer counts as owned when the mouse is over an active board or picker, or when one of
        /// our own objects is selected even with the mouse elsewhere.
        /// </summary>
        private bool OwnsPointer()
        {
            var es = hud.localUserViewer != null ? hud.localUserViewer.eventSystem : null;
            if (!es) return false;
            var sel = es.currentSelectedGameObject;
            if (sel && !Mine(sel.transform)) return false;
            return Inside(board) || Inside(picker) || sel;
        }

        private bool Mine(Transform t)
        {
            return (board && t.IsChildOf(board)) || (picker && t.IsChildOf(picker));
        }

        /// <summary>
        /// An overlay canvas needs a null camera for RectangleContainsScreenPoint, and other render
        /// modes use the root canvas's world camera; a missing or inactive rect counts as outside.
        /// </summary>
        private static bool Inside(RectTransform rt)
        {
            if (!rt || !rt.gameObject.activeInHierarchy) return false;
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            if (canvas) canvas = canvas.rootCanvas;
            var cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, cam);
        }

        /// <summary>
        /// The GetComponent check means a second HUD component on the same inventory display adds
        /// no second HubQueueGhosts.
        /// </summary>
        private void Start()
        {
            hud = GetComponent<RoR2.UI.HUD>();
            instances.Add(this);
            if (hud && hud.itemInventoryDisplay && !hud.itemInventoryDisplay.GetComponent<HubQueueGhosts>())
            {
                var ghosts = hud.itemInventoryDisplay.gameObject.AddComponent<HubQueueGhosts>();
                ghosts.Display = hud.itemInventoryDisplay;
            }
        }

        private void LateUpdate()
        {
            if (!hud) return;
            // The board shows only when Plugin.Active is false, a run exists and
            // HubQueue.ForeignQueue is false, and then only while the scoreboard panel is active
            // in the hierarchy.
            bool show = !Plugin.Active && RoR2.Run.instance && !HubQueue.ForeignQueue;
            var holder = hud.scoreboardPanel;
            bool always = show && holder && holder.activeInHierarchy;
            // The cursor opens only when the QueueTabCursor config value is also true.
            SetCursor(always && Plugin.Instance && Plugin.Instance.QueueTabCursor.Value);

            Board(always);
            Picker(always && pickerOpen);
            float pulse = QueueIconTextures.Pulse();
            foreach (var v in boardGlows) v.Animate(pulse);

            // Forget any selection on our own buttons.
            var es = hud.localUserViewer != null ? hud.localUserViewer.eventSystem : null;
            // OwnsPointer treats a selected button of ours as holding the pointer, so clearing it
            // here ties movement-only input to where the mouse is.
            if (es && es.currentSelectedGameObject && Mine(es.currentSelectedGameObject.transform))
                es.SetSelectedGameObject(null);
        }

        /// <summary>
        /// One view per board icon; it is cleared on each board rebuild and pulsed every frame in
        /// LateUpdate.
        /// </summary>
        private readonly List<QueueIconView> boardGlows = new List<QueueIconView>();
        /// <summary>
        /// Returning the cursor count here keeps a disabled or destroyed HUD from leaving the game
        /// cursor open; OnDestroy also drops the instance so InputPostfix stops seeing it.
        /// </summary>
        private void OnDisable() { SetCursor(false); }
        private void OnDestroy() { SetCursor(false); instances.Remove(this); }

        /// <summary>
        /// Parent of the board and picker; this transform is used when the HUD has no main
        /// container.
        /// </summary>
        private Transform Root { get { return hud.mainContainer ? hud.mainContainer.transform : transform; } }

        // --- building View ---------------------------------------------------

        private void Glass(RectTransform rt, float alpha = 0.5f)
        {
            var img = rt.GetComponent<Image>();
            if (!img) img = rt.gameObject.AddComponent<Image>();
            img.raycastTarget = true;
            img.color = new Color(0.03f, 0.04f, 0.05f, alpha);
            // Reuse the first sprite found above the inventory display as a frame.
            Image frame = null;
            // The inner break leaves only the foreach; the outer loop stops on its !frame
            // condition.
            if (hud.itemInventoryDisplay)
                for (var t = hud.itemInventoryDisplay.transform; t && t != hud.transform && !frame; t = t.parent)
                    foreach (var candidate in t.GetComponents<Image>())
                        if (candidate.sprite) { frame = candidate; break; }
            if (!frame) return;
            var over = HubUI.Fill(rt, "HudFrame", 0, 0, 0, 0, frame.color);
            over.rectTransform.anchorMin = Vector2.zero; over.rectTransform.anchorMax = Vector2.one;
            over.rectTransform.offsetMin = over.rectTransform.offsetMax = Vector2.zero;
            over.sprite = frame.sprite; over.type = frame.type; over.material = frame.material;
            over.pixelsPerUnitMultiplier = frame.pixelsPerUnitMultiplier;
            // The frame copy takes no raycasts, so clicks land on the glass Image below it.
            over.raycastTarget = false;
        }

        /// <summary>
        /// Returns the button's first TMP text after resizing it, or null when the button has none.
        /// </summary>
        private static TMP_Text Small(HGButton b, float size)
        {
            var t = b.GetComponentInChildren<TMP_Text>();
            if (t) t.fontSize = size;
            return t;
        }

        /// <summary>
        /// Builds the board object once, then shows or hides it every frame. SetAsLastSibling keeps
        /// it drawn after the other children of Root. The full clear and rebuild happens only when
        /// HubQueue.Version or the preset count changed.
        /// </summary>
        private void Board(bool show)
        {
            if (!board)
            {
                board = New(Root, "RiskHubQueueBoard");
                // A 340px column on the left, from 17% to 86% of the screen height.
                board.anchorMin = new Vector2(0, 0.17f); board.anchorMax = new Vector2(0, 0.86f);
                board.pivot = new Vector2(0, 1);
                // 18 to 358 px from the left edge gives the 340 px BoardWidth.
                board.offsetMin = new Vector2(18f, 0); board.offsetMax = new Vector2(358f, 0);
                board.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            }
            board.gameObject.SetActive(show);
            if (!show) return;
            board.SetAsLastSibling();
            int presets = HubQueue.Presets.Count;
            // Before layout has given the board a real height, it estimates 69% of Root, which
            // matches the 0.17 to 0.86 anchors.
            float h = board.rect.height > 50 ? board.rect.height : ((RectTransform)Root).rect.height * 0.69f;
            if (boardVersion == HubQueue.Version && boardPresets == presets) return;
            boardVersion = HubQueue.Version; boardPresets = presets;
            Clear(board);
            boardGlows.Clear();
            Glass(board, 0.5f);
            HubUI.Text(board, "Title", "COMMAND QUEUE", 14, 10, BoardWidth - 28, 30, 22, HubUI.Gold, TextAlignmentOptions.TopLeft);
            var active = HubQueue.Preset(HubQueue.ActivePreset);
            // Empty queue, then no next entry left, then the active preset's name, else the label
            // for a custom queue, in that order.
            string state = HubQueue.Current.Count == 0 ? "Keine Queue" : (!HubQueue.HasAnyNext() ? "Queue abgeschlossen" : (active != null ? active.Name : "Eigene Queue"));
            HubUI.Text(board, "State", state, 14, 38, BoardWidth - 28, 22, 16, HubUI.Muted, TextAlignmentOptions.TopLeft);

            // Coordinates come from the real board height.
            float bottom = h - 12f;
            // Rows stack upward from the bottom. With h = 700: bottom 688, presetTop 554,
            // presetLabel 526, busyRow 482, autoRow 446, editRow 408, and an icon area of 408 − 12
            // − 66 = 330.
            float presetTop = bottom - 134f;
            float presetLabel = presetTop - 28f;
            float busyRow = presetLabel - 44f;
            float autoRow = busyRow - 36f;
            float editRow = autoRow - 38f;
            float iconsTop = 66f;
            // Kept at 40 or more so a short board never gives the scroll area a negative height.
            float iconArea = Mathf.Max(40, editRow - 12f - iconsTop);
            var area = HubUI.Scroll(board, "QueueIcons", 10, iconsTop, BoardWidth - 20, iconArea, iconArea);
            var slots = Slots();
            float x = 0, y = 4; ItemTier? lane = null;
            const float lineWidth = BoardWidth - 46f;
            int cellIndex = 0;
            foreach (var slot in slots)
            {
                // A new tier starts a new line unless the line is already empty; lines are 38
                // apart.
                if (lane != null && lane.Value != slot.Tier && x > 0) { x = 0; y += 38; }
                lane = slot.Tier;
                // Cells step 34 px inside a 294 px line, so x = 0, 34, …, 238 fit and x = 272 (272
                // + 30 = 302) wraps, giving 8 cells per line.
                if (x + 30 > lineWidth) { x = 0; y += 38; }
                var rt = HubUI.Rect(area, "Q" + (cellIndex++), 4 + x, y, 30, 30);
                var cell = rt.gameObject.AddComponent<Image>();
                cell.color = new Color(0, 0, 0, 0);
                cell.raycastTarget = true;
                // Each cell hands its own queue entry and the scroll area to its QueueDrag
                // component.
                var drag = rt.gameObject.AddComponent<QueueDrag>();
                drag.Entry = slot.Entry;
                drag.Area = area;
                var icon = HubUI.Rect(rt, "Icon", 0, 0, 30, 30);
                var raw = icon.gameObject.AddComponent<RawImage>();
                raw.raycastTarget = false;
                var tex = HubUI.ItemIcon(slot.Item); raw.texture = tex ? tex.texture : null;
                boardGlows.Add(QueueIconView.Create(raw, slot.Next, slot.Color));
                // The count shows only above 1, colored cyan for a loop, then white for the next
                // entry, else grey.
                if (slot.Left > 1)
                    HubUI.Text(rt, "Count", "×" + slot.Left, 0, 17, 32, 13, 11,
                        slot.Loop ? new Color(0.40f, 0.88f, 1f) : (slot.Next ? Color.white : new Color(0.6f, 0.6f, 0.62f)),
                        TextAlignmentOptions.BottomRight);
                x += 34;
            }
            // Content height reaches the last line's bottom plus 8 and never drops below the
            // visible area; for example, three lines end at y = 80, giving 118.
            area.sizeDelta = new Vector2(area.sizeDelta.x, Mathf.Max(iconArea, y + 30 + 8));
            // With no slots, the text says the queue is done only when the queue has entries; an
            // empty queue gets an empty string.
            if (slots.Count == 0) HubUI.Text(area, "Done", HubQueue.Current.Count > 0 ? "QUEUE ABGESCHLOSSEN" : string.Empty, 6, 6, BoardWidth - 50, 22, 15, HubUI.Muted, TextAlignmentOptions.TopLeft);
            Small(HubUI.Button(board, "Edit", pickerOpen ? "PICKER SCHLIESSEN" : "ITEMS BEARBEITEN", 14, editRow, BoardWidth - 28, 32,
                () => { pickerOpen = !pickerOpen; boardVersion = -1; pickerVersion = -1; }, pickerOpen, true), 15);
            Small(HubUI.Button(board, "Auto", HubQueue.AutoPickup ? "AUTO-AUFSAMMELN: AN" : "AUTO-AUFSAMMELN: AUS", 14, autoRow, BoardWidth - 28, 30,
                () => { HubQueue.AutoPickup = !HubQueue.AutoPickup; }, HubQueue.AutoPickup, true), 14);
            // The row is split into two halves of (340 − 34) / 2 = 153 px, at x = 14 and x = 173,
            // leaving a 6 px gap.
            Small(HubUI.Button(board, "Restart", "NEU STARTEN", 14, busyRow, (BoardWidth - 34f) / 2f, 30,
                () => HubQueue.ResetProgress(), false, HubQueue.Current.Count > 0), 14);
            Small(HubUI.Button(board, "Clear", "LEEREN", 20f + (BoardWidth - 34f) / 2f, busyRow, (BoardWidth - 34f) / 2f, 30,
                () => HubQueue.SetQueue(null, string.Empty, false), false, HubQueue.Current.Count > 0), 14);

            HubUI.Text(board, "LoadoutsLabel", "LOADOUTS", 14, presetLabel, BoardWidth - 28, 24, 17, HubUI.Muted, TextAlignmentOptions.TopLeft);
            // Falls back to the active preset when the selected id no longer names a preset.
            if (HubQueue.Preset(selectedPreset) == null) selectedPreset = HubQueue.ActivePreset;
            // Content is 42 px per preset plus 8, inside a 134 px window.
            var presetArea = HubUI.Scroll(board, "Presets", 10, presetTop, BoardWidth - 20, 134, presets * 42f + 8);
            int pi = 0; foreach (var preset in HubQueue.Presets)
            {
                // Copied so each button's closure keeps its own preset id.
                string id = preset.Id;
                var b = HubUI.Button(presetArea, "preset-" + pi, (HubQueue.ActivePreset == id ? "● " : string.Empty) + preset.Name, 4, pi * 42f + 4, BoardWidth - 46, 36,
                    () =>
                    {
                        // Clicks at 1.00 s and 1.30 s are 0.30 apart, below 0.45, so the second
                        // loads the preset. Clicks at 1.00 s and 1.50 s count as a new first
                        // click, which only selects and forces a rebuild for the highlight. After
                        // a load, lastPresetClick is emptied so a third click starts a new pair.
                        float now = Time.unscaledTime;
                        bool second = lastPresetClick == id && now - lastPresetAt < 0.45f;
                        lastPresetClick = second ? string.Empty : id; lastPresetAt = now;
                        selectedPreset = id;
                        if (second) HubQueue.LoadPreset(id, false);
                        else boardVersion = -1;
                    }, selectedPreset == id, true);
                Small(b, 16);
                pi++;
            }
            if (presets == 0) HubUI.Text(presetArea, "none", "Noch keine Loadouts gespeichert.\nSpeichern geht am Command-Queue-Monitor im Hub.", 8, 8, BoardWidth - 50, 80, 14, HubUI.Muted, TextAlignmentOptions.TopLeft);
            // Puts every child, inactive ones included, on the same UI layer that New uses.
            SetLayer(board);
        }

        // --- picker ----------------------------------------------------------

        private static bool InTab(ItemDef item, int tab)
        {
            switch (tab)
            {
                case 1: return item.tier == ItemTier.Tier1;
                case 2: return item.tier == ItemTier.Tier2;
                case 3: return item.tier == ItemTier.Tier3;
                case 4: return item.tier == ItemTier.Boss;
                case 5: return item.tier == ItemTier.Lunar;
                case 6: return item.tier.ToString().StartsWith("Void");
                default: return item.tier != ItemTier.Tier1 && item.tier != ItemTier.Tier2 && item.tier != ItemTier.Tier3 && item.tier != ItemTier.Boss && item.tier != ItemTier.Lunar && !item.tier.ToString().StartsWith("Void");
            }
        }

        /// <summary>
        /// Follows the board's pattern: built once and centered 20 px below the middle of Root. The
        /// size is updated every frame. It rebuilds only when HubQueue.Version or the tab changed.
        /// </summary>
        private void Picker(bool show)
        {
            if (!picker)
            {
                picker = New(Root, "RiskHubQueuePicker");
                picker.anchorMin = picker.anchorMax = new Vector2(0.5f, 0.5f);
                picker.pivot = new Vector2(0.5f, 0.5f);
                picker.anchoredPosition = new Vector2(0, -20);
                picker.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            }
            picker.gameObject.SetActive(show);
            if (!show) return;
            picker.SetAsLastSibling();
            var rect = ((RectTransform)Root).rect;
            // For a 1920×1080 Root: width min(1180, 1120) = 1120 and height min(700, 756) = 700.
            float width = Mathf.Min(1180f, rect.width - 800f);
            float height = Mathf.Min(700f, rect.height * 0.7f);
            picker.sizeDelta = new Vector2(width, height);
            if (pickerVersion == HubQueue.Version && pickerTab == tierTab) return;
            pickerVersion = HubQueue.Version; pickerTab = tierTab;
            Clear(picker);
            Glass(picker, 0.86f);
            HubUI.Text(picker, "Title", "ITEMS ZUR QUEUE", 18, 12, 400, 32, 24, HubUI.Gold, TextAlignmentOptions.TopLeft);
            HubUI.Text(picker, "Help", "Klick +1 · SHIFT+Klick +5 · Rechtsklick oder STRG+Klick −1 · Mittelklick oder ALT+Klick = LOOP",
                18, 44, width - 36, 22, 14, HubUI.Muted, TextAlignmentOptions.TopLeft);
            // Closing also resets the board cache so the Edit button's label changes back.
            Small(HubUI.Button(picker, "Close", "X", width - 52, 10, 40, 34, () => { pickerOpen = false; boardVersion = -1; }, false, true), 18);
            // With width 1120, each of the 7 tabs gets 1084 / 7 ≈ 154.9 px, and each button is 6
            // px narrower to leave a gap.
            float tabWidth = (width - 36) / TierNames.Length;
            for (int i = 0; i < TierNames.Length; i++)
            {
                // Copied per tab for its closure; a click changes tierTab, which no longer matches
                // pickerTab, so the next frame rebuilds.
                int tab = i + 1;
                Small(HubUI.Button(picker, "tab" + tab, TierNames[i], 18 + i * tabWidth, 74, tabWidth - 6, 34,
                    () => tierTab = tab, tierTab == tab, true), 15);
            }
            // alphabetical, categories are tabs; the cell shows the remaining queue count
            var rows = new List<ItemDef>();
            foreach (var item in ItemCatalog.allItemDefs)
                if (HubQueue.CanAdd(item) && InTab(item, tierTab) && HubUI.ItemIcon(item))
                    rows.Add(item);
            // Sorted by the localized display name, ignoring case under the current culture.
            rows.Sort((a, b) => string.Compare(Language.GetString(a.nameToken), Language.GetString(b.nameToken), StringComparison.CurrentCultureIgnoreCase));
            float pad = 18, top = 120f;
            float areaWidth = width - 36, areaHeight = height - top - 16;
            // Shrink the cells until all rows fit the area.
            float icon = 96f;
            if (rows.Count > 0)
                for (icon = 110f; icon > 30f; icon -= 2)
                {
                    int perRow = Mathf.Max(1, (int)(areaWidth / icon));
                    if (Mathf.Ceil((float)rows.Count / perRow) * icon <= areaHeight) break;
                }
            int columns = Mathf.Max(1, (int)(areaWidth / icon));
            // Centers the grid: 11 columns of 94 take 1034 px, so left = 18 + (1084 − 1034) / 2 =
            // 43.
            float left = pad + (areaWidth - columns * icon) * 0.5f;
            for (int i = 0; i < rows.Count; i++)
            {
                var item = rows[i];
                bool loop;
                int count = HubQueue.QueuedLeft(item, out loop);
                float col = left + (i % columns) * icon, row = top + (i / columns) * icon;
                // A queued item's cell uses 30% of its tier color at alpha 0.75, any other cell a
                // faint black, and each is inset 2 px.
                var cell = HubUI.Fill(picker, "cell-" + item.name, col + 2, row + 2, icon - 4, icon - 4,
                    count > 0 ? new Color(HubQueue.TierColor(item.tier).r * 0.3f, HubQueue.TierColor(item.tier).g * 0.3f, HubQueue.TierColor(item.tier).b * 0.3f, 0.75f) : new Color(0, 0, 0, 0.25f));
                cell.raycastTarget = true;
                if (count > 0) HubUI.Border(cell.gameObject, loop ? new Color(0.40f, 0.88f, 1f) : HubQueue.TierColor(item.tier));
                // The icon is inset by 8% of the cell, and unqueued items are dimmed.
                var ic = HubUI.Fill(cell.transform, "Icon", icon * 0.08f, icon * 0.08f, icon * 0.84f - 4, icon * 0.84f - 4,
                    count > 0 ? Color.white : new Color(0.55f, 0.55f, 0.57f, 0.85f));
                ic.sprite = HubUI.ItemIcon(item);
                ic.preserveAspect = true;
                if (count > 0)
                    HubUI.Text(cell.transform, "Count", "×" + count, 0, icon - 22, icon - 8, 18, 15, loop ? new Color(0.40f, 0.88f, 1f) : Color.white, TextAlignmentOptions.BottomRight);
                var hit = cell.gameObject.AddComponent<QueueCell>();
                hit.Click = button =>
                {
                    // Keyboard fallbacks: right-button touchpads and keyboards without a mouse.
                    bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                    bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                    // Alt or a middle click wins over Ctrl or a right click, and either of those
                    // wins over adding; Shift changes the amount from 1 to 5 for both add and
                    // remove.
                    if (button == PointerEventData.InputButton.Middle || alt) HubQueue.ToggleLoop(item);
                    else if (button == PointerEventData.InputButton.Right || ctrl) HubQueue.RemoveItem(item, shift ? 5 : 1);
                    else HubQueue.AddItem(item, shift ? 5 : 1);
                };
                var tip = cell.gameObject.AddComponent<TooltipProvider>();
                // The tooltip uses the item's own name and pickup tokens, with the title in the
                // tier color.
                tip.titleToken = item.nameToken; tip.bodyToken = item.pickupToken;
                tip.titleColor = HubQueue.TierColor(item.tier); tip.bodyColor = new Color(0.6f, 0.6f, 0.6f);
            }
            if (rows.Count == 0) HubUI.Text(picker, "none", "Keine Items in dieser Kategorie.", pad, top, areaWidth, 40, 18, HubUI.Muted, TextAlignmentOptions.TopLeft);
            SetLayer(picker);
        }

        /// <summary>
        /// Changes the count only when the wanted state differs, so this instance adds at most one
        /// opener, and the decrement is clamped at zero. Without an event system, it records the
        /// cursor as closed and leaves the count alone, so a later call to open tries again.
        /// </summary>
        private void SetCursor(bool open)
        {
            if (open == cursorOpen) return;
            var es = hud != null && hud.localUserViewer != null ? hud.localUserViewer.eventSystem : null;
            if (!es) { cursorOpen = false; return; }
            if (open) es.cursorOpenerCount++;
            else es.cursorOpenerCount = Mathf.Max(0, es.cursorOpenerCount - 1);
            cursorOpen = open;
        }

        private static RectTransform New(Transform parent, string name)
        {
            // Created already on the UI layer and parented without keeping world position, so
            // local anchors and offsets apply directly; scale is reset to 1.
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.gameObject.layer = LayerIndex.ui.intVal;
            rt.SetParent(parent, false);
            rt.localScale = Vector3.one;
            return rt;
        }

        private static void Clear(Transform t)
        {
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                var child = t.GetChild(i).gameObject;
                // Destroy happens at the end of the frame; hide the child now so
                // its buttons no longer take clicks in the meantime.
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }

        private static void SetLayer(Transform t)
        {
            foreach (var tr in t.GetComponentsInChildren<Transform>(true))
                tr.gameObject.layer = LayerIndex.ui.intVal;
        }
    }
}
