/*
 * Builds the hub's uGUI elements in code on a 1440 by 810 layout that WorldCanvas scales into
 * world space. Rect places every element from the top-left corner with y growing downward. Fill,
 * Text, Button, Icon, Input, Scroll and Paragraph all build on Rect and on each other. Item icons,
 * addressable sprites and the font are cached in static fields for the whole session. Clear
 * removes a parent's children so a panel can be rebuilt.
 */
using System.Collections.Generic;
using HG;
using RoR2;
using RoR2.Artifacts;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;
using RoR2.UI;

namespace RiskHub;

public static class HubUI
{
  public const float W = 1440, H = 810;
  public static readonly Color Back = new(.08f, .085f, .1f), Panel = new(.12f, .125f, .14f);
  public static readonly Color Edge = new(.48f, .48f, .49f), Gold = new(.91f, .78f, .48f);
  public static readonly Color White = new(.92f, .93f, .92f), Muted = new(.63f, .65f, .67f);
  private static readonly Dictionary<ItemDef, Sprite> itemIcons = new();

  /// <summary>
  /// Also caches a null result, so an item without an icon is looked up only once.
  /// </summary>
  public static Sprite ItemIcon(ItemDef item)
  {
    if (!itemIcons.TryGetValue(item, out var icon))
      itemIcons[item] = icon = Resolve(item.pickupIconSprite, item.pickupIconSpriteReference);
    return icon;
  }
  private static readonly Dictionary<UnityEngine.AddressableAssets.AssetReferenceT<Sprite>, Sprite> sprites = new();

  /// <summary>
  /// A sprite set directly wins. Otherwise the addressable is loaded synchronously with
  /// WaitForCompletion, blocking until it arrives, and is cached per reference.
  /// </summary>
  public static Sprite Resolve(Sprite value, UnityEngine.AddressableAssets.AssetReferenceT<Sprite> reference)
  {
    if (value) return value;
    if (reference == null || !reference.RuntimeKeyIsValid()) return null;
    if (sprites.TryGetValue(reference, out var resolved)) return resolved;
    resolved = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Sprite>(reference).WaitForCompletion();
    sprites[reference] = resolved; return resolved;
  }

  public static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
  {
    var rect = new GameObject(name, typeof(RectTransform)) { layer = LayerIndex.world.intVal }.GetComponent<RectTransform>();
    rect.SetParent(parent, false);
    // Anchors and pivot at the top-left corner, so x and y are pixel offsets from the parent's
    // top-left.
    rect.anchorMin = rect.anchorMax = new Vector2(0, 1); rect.pivot = new Vector2(0, 1);
    // y is negated so that positive values move the element down the panel.
    rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(w, h);
    return rect;
  }
  public static UnityEngine.UI.Image Fill(Transform parent, string name, float x, float y, float w, float h, Color color)
  {
    var image = Rect(parent, name, x, y, w, h).gameObject.AddComponent<UnityEngine.UI.Image>();
    // Fills ignore pointer raycasts so decorative layers don't block clicks; Button and Input
    // switch this back on.
    image.color = color; image.raycastTarget = false; return image;
  }
  public static void Border(GameObject go, Color color)
  {
    var outline = go.AddComponent<UnityEngine.UI.Outline>();
    // The outline is offset by one pixel right and down and keeps its own alpha even on
    // translucent graphics.
    outline.effectColor = color; outline.effectDistance = new Vector2(1, -1); outline.useGraphicAlpha = false;
  }
  private static TMPro.TMP_FontAsset font;

  public static TMPro.TextMeshProUGUI Text(Transform parent, string name, string value, float x, float y, float w, float h, float size = 24, Color? color = null, TMPro.TextAlignmentOptions alignment = TMPro.TextAlignmentOptions.TopLeft)
  {
    var text = Rect(parent, name, x, y, w, h).gameObject.AddComponent<HGTextMeshProUGUI>();
    // The font search runs on the first call and again on later calls only while neither lookup
    // has found a font.
    if (!font)
    {
      // Use the game's own UI font, falling back to the TextMeshPro default.
      var fonts = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>();
      foreach (var f in fonts)
        if (f.name.IndexOf("Bombardier", System.StringComparison.OrdinalIgnoreCase) >= 0)
        { font = f; break; }
      if (!font) font = TMPro.TMP_Settings.defaultFontAsset;
    }
    if (font) text.font = font;
    // Every label passes through HubLoc.Tr, and a null result is shown as empty text.
    text.text = HubLoc.Tr(value) ?? string.Empty; text.fontSize = size;
    text.color = color ?? White; text.alignment = alignment;
    text.enableWordWrapping = true; text.richText = true; text.raycastTarget = false;
    text.overflowMode = TMPro.TextOverflowModes.Truncate;
    return text;
  }
  public static HGButton Button(Transform parent, string name, string value, float x, float y, float w, float h, System.Action clicked, bool selected = false, bool enabled = true)
  {
    // Selected buttons get a warmer fill and a gold border and label.
    var image = Fill(parent, name, x, y, w, h, selected ? new Color(.32f, .3f, .24f) : new Color(.235f, .24f, .255f));
    image.raycastTarget = true;
    Border(image.gameObject, selected ? Gold : Edge);
    image.gameObject.AddComponent<MPEventSystemLocator>();
    var button = image.gameObject.AddComponent<HGButton>();
    button.targetGraphic = image;
    // These colours multiply the image's colour, so values above 1 brighten it on hover and
    // selection and values below 1 darken it.
    button.colors = new UnityEngine.UI.ColorBlock
    {
      normalColor = Color.white,
      highlightedColor = new Color(1.45f, 1.45f, 1.45f),
      pressedColor = new Color(.65f, .65f, .65f),
      selectedColor = new Color(1.2f, 1.2f, 1.2f),
      disabledColor = new Color(.45f, .45f, .45f, .75f),
      colorMultiplier = 1,
      fadeDuration = .08f,
    };
    button.interactable = enabled;
    // The null-conditional call lets callers pass no click handler.
    button.onClick.AddListener(() => clicked?.Invoke());
    if (value.Length > 0)
      Text(image.transform, "Label", value, 8, 4, w - 16, h - 8, 24, selected ? Gold : White, TMPro.TextAlignmentOptions.Center);
    return button;
  }
  public static HGButton Icon(Transform parent, string name, Sprite sprite, Texture texture, float x, float y, float size, System.Action clicked = null, bool selected = false, bool locked = false)
  {
    var button = Button(parent, name, string.Empty, x, y, size, size, clicked, selected);
    // A sprite takes precedence over a texture; with neither, only the bare button is drawn.
    if (sprite)
    {
      var image = Fill(button.transform, "Icon", 5, 5, size - 10, size - 10, Color.white);
      image.sprite = sprite; image.preserveAspect = true;
      image.color = locked ? new Color(.35f, .35f, .35f) : Color.white;
    }
    else if (texture)
    {
      var rect = Rect(button.transform, "Portrait", 5, 5, size - 10, size - 10);
      var raw = rect.gameObject.AddComponent<UnityEngine.UI.RawImage>();
      raw.texture = texture; raw.color = locked ? new Color(.35f, .35f, .35f) : Color.white;
      raw.raycastTarget = false;
    }
    if (locked) Lock(button.transform, size);
    return button;
  }
  public static void Lock(Transform parent, float size)
  {
    // A drawn lock symbol: muted shade, lock body and shackle.
    float cx = size * .5f - 13, cy = size * .5f - 7;
    Fill(parent, "LockShade", 0, 0, size, size, new Color(0, 0, 0, .46f));
    Fill(parent, "LockBody", cx, cy, 26, 23, White);
    for (int i = 0; i < 8; i++) // one arc-shaped shackle above the body
    {
      // Eight 6-pixel squares are placed at angles from 0 to pi in steps of pi/7 along a half
      // ellipse 10 wide and 13 tall. With size 64, i = 0 lands at (39, 22) and i = 7 at (19, 22).
      float a = i * Mathf.PI / 7f;
      Fill(parent, "LockShackle", size * .5f + Mathf.Cos(a) * 10 - 3, cy - Mathf.Sin(a) * 13 - 3, 6, 6, White);
    }
    Fill(parent, "Keyhole", size * .5f - 2, cy + 7, 4, 9, Back);
  }

  public static TMPro.TMP_InputField Input(Transform parent, string name, string value, float x, float y, float w, float h, System.Action<string> changed)
  {
    var image = Fill(parent, name, x, y, w, h, new Color(.19f, .20f, .22f));
    image.raycastTarget = true;
    Border(image.gameObject, Edge);
    var field = image.gameObject.AddComponent<TMPro.TMP_InputField>();
    // The displayed text goes through Text's translation, while field.text holds the raw value;
    // changed must not be null.
    var text = Text(image.transform, "Input", value, 10, 5, w - 20, h - 10, 22);
    field.textViewport = image.rectTransform;
    field.textComponent = text; field.text = value;
    field.onValueChanged.AddListener(v => changed(v));
    return field;
  }
  public static RectTransform Scroll(Transform parent, string name, float x, float y, float w, float h, float contentHeight)
  {
    // Visible, drag-able overflow: a themed scrollbar.
    var outer = Rect(parent, name, x, y, w, h);
    var back = outer.gameObject.AddComponent<UnityEngine.UI.Image>();
    back.color = new Color(.07f, .075f, .085f, .35f);
    var scrollRect = outer.gameObject.AddComponent<UnityEngine.UI.ScrollRect>();
    // The viewport is 14 pixels narrower than the outer rect, leaving room for the 7-pixel track
    // placed at w - 9.
    var viewport = Rect(outer, "Viewport", 0, 0, w - 14, h);
    viewport.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();
    // The content is never shorter than the visible area; callers add children to the returned
    // rect and may resize it.
    var content = Rect(viewport, "Content", 0, 0, w - 18, Mathf.Max(h, contentHeight));
    scrollRect.viewport = viewport; scrollRect.content = content;
    scrollRect.horizontal = false; scrollRect.vertical = true;
    scrollRect.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;
    scrollRect.scrollSensitivity = 42;

    var track = Fill(outer, "Scrollbar", w - 9, 0, 7, h, new Color(.04f, .045f, .05f));
    track.raycastTarget = true;
    var area = Rect(track.transform, "SlidingArea", 0, 0, 7, h);
    var grip = Fill(area, "Handle", 0, 0, 0, 0, Muted);
    // The grip must stretch along its track; with a freshly-created Image its
    // anchor/size defaults never make it visible.
    grip.rectTransform.anchorMin = Vector2.zero;
    grip.rectTransform.anchorMax = Vector2.one;
    grip.rectTransform.pivot = new Vector2(.5f, .5f);
    grip.rectTransform.anchoredPosition = Vector2.zero;
    grip.rectTransform.sizeDelta = Vector2.zero;
    grip.raycastTarget = true;
    var scrollbar = track.gameObject.AddComponent<UnityEngine.UI.Scrollbar>();
    scrollbar.targetGraphic = grip;
    scrollbar.handleRect = grip.rectTransform;
    scrollbar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
    scrollRect.verticalScrollbar = scrollbar;
    // The bar hides itself whenever the content fits in the viewport.
    scrollRect.verticalScrollbarVisibility = UnityEngine.UI.ScrollRect.ScrollbarVisibility.AutoHide;
    return content;
  }
  public static void Paragraph(Transform parent, string name, string text, float x, float y, float w, float h, float size = 23)
  {
    var content = Scroll(parent, name, x, y, w, h, h);
    var label = Text(content, "Description", text, 12, 8, w - 50, 2000, size);
    // Measures the wrapped text at width w - 50 and adds 26 pixels of padding. For example, with h
    // = 300 and a measured height of 500, the content becomes 526 tall and the label 510.
    float needed = Mathf.Max(h, label.GetPreferredValues(label.text, w - 50, 2000).y + 26);
    content.sizeDelta = new Vector2(content.sizeDelta.x, needed);
    label.rectTransform.sizeDelta = new Vector2(w - 50, needed - 16);
    // With the label sized to fit, overflow replaces Text's truncation so no line gets cut off.
    label.overflowMode = TMPro.TextOverflowModes.Overflow;
  }
  public static Canvas WorldCanvas(Transform parent, string name, Vector3 position, Quaternion rotation, float width, float height)
  {
    var rect = new GameObject(name, typeof(RectTransform)) { layer = LayerIndex.world.intVal }.GetComponent<RectTransform>();
    rect.SetParent(parent, false); rect.localPosition = position; rect.localRotation = rotation;
    // The canvas is laid out at the fixed 1440 by 810 units and scaled so its world size is width
    // by height. For example, a width of 2.88 gives a scale of 0.002 per unit.
    rect.sizeDelta = new Vector2(W, H);
    rect.localScale = new Vector3(width / W, height / H, 1);
    var canvas = rect.gameObject.AddComponent<Canvas>();
    canvas.renderMode = RenderMode.WorldSpace; canvas.sortingOrder = 20;
    canvas.gameObject.AddComponent<UnityEngine.UI.CanvasScaler>().dynamicPixelsPerUnit = 1;
    return canvas;
  }
  public static void Clear(Transform parent)
  {
    for (int i = parent.childCount - 1; i >= 0; i--)
    {
      var child = parent.GetChild(i).gameObject;
      // Destroy is deferred to end-of-frame; deactivate now so the old
      // children stop reacting before they are gone.
      child.SetActive(false);
      Object.Destroy(child);
    }
  }
}
