// Stand-in for RoR2's in-run HUD: the HUD built for a camera rig and the pieces src reads (money and coin counters, bars, level, skill and equipment icons, item row, context prompt, scoreboard).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        // Rewired action that holds the scoreboard open.
        public const int InfoAction = 19;
        static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();

        public CameraRigController cameraRigController;
        public GameObject mainContainer, scoreboardPanel, lunarCoinContainer, voidCoinContainer;
        public MoneyText moneyText;
        public ItemInventoryDisplay itemInventoryDisplay;
        public HealthBar healthBar;
        public BuffDisplay buffDisplay;
        public ExpBar expBar;
        public LevelText levelText;
        public SkillIcon[] skillIcons = new SkillIcon[0];
        public EquipmentIcon[] equipmentIcons = new EquipmentIcon[0];
        public ContextManager contextManager;

        public GameObject targetBodyObject => cameraRigController ? cameraRigController.target : null;
        public LocalUser localUserViewer => cameraRigController ? cameraRigController.localUserViewer : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Awake() => SetScoreboardState(false);

        // A HUD made during a run is one of the run's UI instances.
        void OnEnable() { instancesList.Add(this); if (Run.instance) Run.instance.uiInstances.Add(gameObject); }
        void OnDisable() { instancesList.Remove(this); if (Run.instance) Run.instance.uiInstances.Remove(gameObject); }

        void Update()
        {
            if (mainContainer && cameraRigController) mainContainer.SetActive(cameraRigController.isHudAllowed);
            var player = localUserViewer?.inputPlayer;
            if (player != null) SetScoreboardState(player.GetButton(InfoAction));
            CharacterBody body = targetBodyObject ? targetBodyObject.GetComponent<CharacterBody>() : null;
            if (itemInventoryDisplay) itemInventoryDisplay.SetSubscribedInventory(body ? body.inventory : null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetScoreboardState(bool shouldDisplayScoreboard)
        {
            if (scoreboardPanel && scoreboardPanel.activeSelf != shouldDisplayScoreboard) scoreboardPanel.SetActive(shouldDisplayScoreboard);
        }

        // The HUD a rig creates: built inactive so Awake sees the filled-in fields.
        internal static HUD Create(CameraRigController rig)
        {
            // The whole HUD is built in code from bare objects: the canvas, the named slots and
            // the item icon template. The game instead creates its HUD from a prefab that carries
            // the artwork, so nothing here is drawn apart from item icons and text.
            var root = new GameObject("HUDSimple", typeof(RectTransform));
            root.SetActive(false);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            root.AddComponent<GraphicRaycaster>();
            // An overlay canvas covers the screen (1920×1080), one unit a pixel.
            ((RectTransform)root.transform).sizeDelta = new Vector2(1920f, 1080f);
            root.transform.position = new Vector3(960f, 540f, 0f);
            var provider = root.AddComponent<MPEventSystemProvider>();
            provider.eventSystem = rig.localUserViewer?.eventSystem;
            provider.fallBackToMainEventSystem = true;
            var hud = root.AddComponent<HUD>();
            hud.cameraRigController = rig;
            var main = Child(root, "MainContainer");
            ((RectTransform)main.transform).anchorMin = Vector2.zero;
            ((RectTransform)main.transform).anchorMax = Vector2.one;
            ((RectTransform)main.transform).sizeDelta = Vector2.zero;
            hud.mainContainer = main;
            var templates = Child(root, "Templates");
            templates.SetActive(false);

            var upperLeft = Child(main, "UpperLeftCluster");
            hud.moneyText = Label(Child(upperLeft, "MoneyRoot"), "ValueText").gameObject.AddComponent<MoneyText>();
            hud.lunarCoinContainer = Child(upperLeft, "LunarCoinRoot");
            hud.voidCoinContainer = Child(upperLeft, "VoidCoinRoot");

            var bottomLeft = Child(main, "BottomLeftCluster");
            hud.healthBar = Child(bottomLeft, "HealthBar").AddComponent<HealthBar>();
            hud.buffDisplay = Child(bottomLeft, "BuffDisplay").AddComponent<BuffDisplay>();
            hud.expBar = Child(bottomLeft, "ExpBar").AddComponent<ExpBar>();
            hud.levelText = Label(bottomLeft, "LevelText").gameObject.AddComponent<LevelText>();

            var bottomRight = Child(main, "BottomRightCluster");
            var skills = Child(bottomRight, "Skills");
            hud.skillIcons = new SkillIcon[4];
            for (int i = 0; i < hud.skillIcons.Length; i++) hud.skillIcons[i] = Child(skills, "Skill" + (i + 1)).AddComponent<SkillIcon>();
            var equipment = Child(bottomRight, "EquipmentSlots");
            hud.equipmentIcons = new[] { Child(equipment, "EquipmentSlot").AddComponent<EquipmentIcon>(), Child(equipment, "AltEquipmentSlot").AddComponent<EquipmentIcon>() };

            var items = Child(Child(main, "ItemInventoryDisplayRoot"), "ItemInventoryDisplay");
            ((RectTransform)items.transform).sizeDelta = new Vector2(640f, 48f);
            hud.itemInventoryDisplay = items.AddComponent<ItemInventoryDisplay>();
            hud.itemInventoryDisplay.itemIconPrefab = ItemIcon.CreateTemplate(templates);

            var context = Child(main, "ContextNotification");
            context.AddComponent<MPEventSystemLocator>();
            hud.contextManager = context.AddComponent<ContextManager>();
            var display = Child(context, "ContextDisplay");
            display.SetActive(false);
            hud.contextManager.contextDisplay = display;
            hud.contextManager.glyphTMP = Label(display, "GlyphText");
            hud.contextManager.descriptionTMP = Label(display, "DescriptionText");

            hud.scoreboardPanel = Child(main, "ScoreboardPanel");
            root.SetActive(true);
            return hud;
        }

        internal static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        internal static TextMeshProUGUI Label(GameObject parent, string name) => Child(parent, name).AddComponent<HGTextMeshProUGUI>();
    }

    /// <summary>
    /// MoneyText, HealthBar, BuffDisplay, ExpBar, LevelText, SkillIcon and EquipmentIcon have empty
    /// bodies, so those counters, bars and icons never show or update anything. The game's
    /// components with these names refresh their displays from the watched body.
    /// </summary>
    public class MoneyText : MonoBehaviour { }
    public class HealthBar : MonoBehaviour { }
    public class BuffDisplay : MonoBehaviour { }
    public class ExpBar : MonoBehaviour { }
    public class LevelText : MonoBehaviour { }
    public class SkillIcon : MonoBehaviour { }
    public class EquipmentIcon : MonoBehaviour { }

    public class ContextManager : MonoBehaviour
    {
        public GameObject contextDisplay;
        public TextMeshProUGUI glyphTMP, descriptionTMP;
    }

    public class ItemIcon : MonoBehaviour
    {
        public RawImage image, glowImage;
        public TextMeshProUGUI stackText;
        public ItemIndex itemIndex = ItemIndex.None;
        public int itemCount;

        /// <summary>
        /// This sets only the picture and the stack count and leaves the glow image untouched. It
        /// also fills no tooltip, which the game's item icon does for the item it shows.
        /// </summary>
        public void SetItemIndex(ItemIndex newItemIndex, int newItemCount)
        {
            itemIndex = newItemIndex;
            itemCount = newItemCount;
            ItemDef def = ItemCatalog.GetItemDef(itemIndex);
            if (image) image.texture = def && def.pickupIconSprite ? def.pickupIconSprite.texture : null;
            if (stackText)
            {
                stackText.enabled = itemCount > 1;
                stackText.text = "x" + itemCount;
            }
        }

        // An icon (image, glow, stack count) kept under an inactive parent as the display's prefab.
        internal static GameObject CreateTemplate(GameObject parent)
        {
            var go = HUD.Child(parent, "ItemIcon");
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(48f, 48f);
            var icon = go.AddComponent<ItemIcon>();
            icon.glowImage = HUD.Child(go, "GlowImage").AddComponent<RawImage>();
            icon.image = HUD.Child(go, "Image").AddComponent<RawImage>();
            icon.stackText = HUD.Label(go, "StackText");
            return go;
        }
    }

    public class ItemInventoryDisplay : UnityEngine.EventSystems.UIBehaviour
    {
        public GameObject itemIconPrefab;
        public float itemIconPrefabWidth = 48f;
        public float verticalMargin = 4f;
        public float maxHeight = 104f;
        /// <summary>
        /// preferredHeight is only a field that CalculateLayoutInputVertical fills. This class is
        /// not an ILayoutElement, so Unity's layout system never reads it, unlike the game's
        /// display, which takes part in layout.
        /// </summary>
        public float preferredHeight;
        public List<ItemIcon> itemIcons = new List<ItemIcon>();
        float iconScale = 1f;

        Rect rect => ((RectTransform)transform).rect;
        Inventory inventory;

        // The bar shows the inventory's items that are not hidden, in catalog order, each with its count.
        public void SetSubscribedInventory(Inventory newInventory)
        {
            if (inventory == newInventory) return;
            if (inventory) inventory.onInventoryChanged -= UpdateDisplay;
            inventory = newInventory;
            if (inventory) inventory.onInventoryChanged += UpdateDisplay;
            UpdateDisplay();
        }

        protected override void OnDestroy()
        {
            if (inventory) inventory.onInventoryChanged -= UpdateDisplay;
        }

        void UpdateDisplay()
        {
            var items = new List<ItemDef>();
            if (inventory)
                foreach (ItemDef item in ItemCatalog.allItemDefs)
                    if (item && !item.hidden && inventory.GetItemCount(item.itemIndex) > 0) items.Add(item);
            AllocateIcons(items.Count);
            for (int i = 0; i < items.Count; i++) itemIcons[i].SetItemIndex(items[i].itemIndex, inventory.GetItemCount(items[i].itemIndex));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AllocateIcons(int desiredItemCount)
        {
            if (desiredItemCount == itemIcons.Count) return;
            while (itemIcons.Count > desiredItemCount)
            {
                ItemIcon last = itemIcons[itemIcons.Count - 1];
                itemIcons.RemoveAt(itemIcons.Count - 1);
                if (last) Destroy(last.gameObject);
            }
            while (itemIcons.Count < desiredItemCount)
                itemIcons.Add(Instantiate(itemIconPrefab, transform).GetComponent<ItemIcon>());
            OnIconCountChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnIconCountChanged()
        {
            iconScale = CalculateIconScale(itemIcons.Count);
            LayoutAllIcons();
            CalculateLayoutInputVertical();
        }

        // The largest scale (1 at most) at which iconCount icons fit the width in rows no taller than maxHeight.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CalculateIconScale(int iconCount)
        {
            float width = rect.width, room = maxHeight - 2f * verticalMargin;
            for (int columns = Mathf.Max(1, (int)(width / itemIconPrefabWidth)); ; columns++)
            {
                float scale = Mathf.Min(1f, width / (columns * itemIconPrefabWidth));
                int rows = Mathf.CeilToInt(iconCount / (float)columns);
                if (rows * itemIconPrefabWidth * scale <= room || columns >= Mathf.Max(1, iconCount)) return scale;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LayoutAllIcons()
        {
            float cell = itemIconPrefabWidth * iconScale;
            int columns = Mathf.Max(1, (int)(rect.width / cell));
            var origin = new Vector3(rect.xMin, rect.yMax - verticalMargin, 0f);
            for (int i = 0; i < itemIcons.Count; i++)
            {
                if (!itemIcons[i]) continue;
                Transform icon = itemIcons[i].transform;
                icon.localScale = new Vector3(iconScale, iconScale, 1f);
                icon.localPosition = origin + new Vector3(i % columns * cell, -(i / columns) * cell, 0f);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalculateLayoutInputVertical()
        {
            float cell = itemIconPrefabWidth * iconScale;
            int columns = Mathf.Max(1, (int)(rect.width / cell));
            preferredHeight = Mathf.CeilToInt(itemIcons.Count / (float)columns) * cell + 2f * verticalMargin;
        }
    }
}
