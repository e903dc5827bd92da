// Stand-in for Unity's UI: RectTransform, Canvas, CanvasGroup, RectTransformUtility and UnityEngine.UI (graphics and their meshes, buttons, scrolling, layout markers).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    // anchoredPosition is the truth; localPosition.xy is derived from it, the anchors, the pivot and the parent's rect.
    public class RectTransform : Transform
    {
        Vector2 min = new Vector2(.5f, .5f), max = new Vector2(.5f, .5f), piv = new Vector2(.5f, .5f), pos, size = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => min; set { min = value; Resized(); } }
        public Vector2 anchorMax { get => max; set { max = value; Resized(); } }
        public Vector2 pivot { get => piv; set { piv = value; Resized(); } }
        public Vector2 anchoredPosition { get => pos; set => pos = value; }
        public Vector2 sizeDelta { get => size; set { size = value; Resized(); } }
        public Vector2 offsetMin
        {
            get => pos - Vector2.Scale(size, piv);
            set { Vector2 d = value - offsetMin; size -= d; pos += Vector2.Scale(d, Vector2.one - piv); Resized(); }
        }
        public Vector2 offsetMax
        {
            get => pos + Vector2.Scale(size, Vector2.one - piv);
            set { Vector2 d = value - offsetMax; size += d; pos += Vector2.Scale(d, piv); Resized(); }
        }
        public Rect rect
        {
            get
            {
                Vector2 s = Vector2.Scale(ParentRect.size, max - min) + size;
                return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y);
            }
        }
        public override Vector3 localPosition
        {
            get { Vector2 p = AnchorPoint + pos; return new Vector3(p.x, p.y, base.localPosition.z); }
            set { pos = (Vector2)value - AnchorPoint; base.localPosition = value; }
        }

        Rect ParentRect => parent is RectTransform p ? p.rect : default(Rect);
        Vector2 AnchorPoint
        {
            get
            {
                Rect r = ParentRect;
                Vector2 a = min + Vector2.Scale(max - min, piv);
                return r.position + Vector2.Scale(r.size, a);
            }
        }

        void Resized()
        {
            foreach (Graphic g in GetComponents<Graphic>()) g.SetVerticesDirty();
            for (int i = 0; i < childCount; i++)
                if (GetChild(i) is RectTransform c && c.min != c.max) c.Resized();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t; t = t.parent) { Canvas c = t.GetComponent<Canvas>(); if (c) root = c; }
                return root;
            }
        }
        /// <summary>
        /// Only the queued graphic meshes are rebuilt; no layout pass runs, unlike Unity.
        /// </summary>
        public static void ForceUpdateCanvases() => Graphic.RebuildDirty();
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

        // Without a camera (overlay canvases) screen pixels are world units and the ray runs along +z.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Ray ray = cam ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, 0f), Vector3.forward);
            Vector3 normal = rect.rotation * Vector3.back;
            float facing = Vector3.Dot(ray.direction, normal);
            if (Math.Abs(facing) < 1e-6f) return false;
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / facing;
            if (distance < 0f) return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(distance));
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<Color32> colors = new List<Color32>();
        readonly List<Vector4> uvs = new List<Vector4>();
        readonly List<int> indices = new List<int>();

        public void Clear() { positions.Clear(); colors.Clear(); uvs.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { positions.Add(position); colors.Add(color); uvs.Add(uv0); }
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }

        // Four shifted copies of the mesh in the outline colour, drawn before the original.
        internal void AddOutline(Color color, Vector2 d, bool useGraphicAlpha)
        {
            int verts = positions.Count, tris = indices.Count;
            var shifts = new[] { new Vector2(d.x, d.y), new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), new Vector2(-d.x, -d.y), Vector2.zero };
            var p = new List<Vector3>(); var c = new List<Color32>(); var u = new List<Vector4>(); var ix = new List<int>();
            for (int s = 0; s < shifts.Length; s++)
            {
                for (int i = 0; i < verts; i++)
                {
                    p.Add(positions[i] + (Vector3)shifts[s]); u.Add(uvs[i]);
                    Color own = colors[i];
                    c.Add(s == 4 ? own : useGraphicAlpha ? new Color(color.r, color.g, color.b, color.a * own.a) : color);
                }
                for (int i = 0; i < tris; i++) ix.Add(indices[i] + s * verts);
            }
            Clear(); positions.AddRange(p); colors.AddRange(c); uvs.AddRange(u); indices.AddRange(ix);
        }
    }

    // Meshes are rebuilt in a batch (Canvas.ForceUpdateCanvases or the next LateUpdate), not when dirtied.
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour
    {
        static readonly List<Graphic> dirty = new List<Graphic>();
        static Material defaultMaterial;
        Color m_Color = Color.white;
        Material m_Material;
        [NonSerialized] bool queued;

        public static Material defaultGraphicMaterial
            => defaultMaterial ? defaultMaterial : (defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" });
        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual Material material { get => m_Material ? m_Material : defaultGraphicMaterial; set { m_Material = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public VertexHelper populatedMesh { get; private set; }

        public virtual void SetVerticesDirty()
        {
            if (queued) return;
            queued = true;
            dirty.Add(this);
        }

        internal static void RebuildDirty()
        {
            Graphic[] batch = dirty.ToArray();
            dirty.Clear();
            foreach (Graphic g in batch)
            {
                g.queued = false;
                if (!g || !g.IsActive()) continue;
                try { g.Rebuild(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        void Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (Outline o in GetComponents<Outline>()) o.ModifyMesh(vh);
            populatedMesh = vh;
        }

        protected override void OnEnable() => SetVerticesDirty();
        protected virtual void LateUpdate() { if (dirty.Count > 0) RebuildDirty(); }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (rectTransform) AddQuad(vh, rectTransform.rect, color);
        }

        internal static void AddQuad(VertexHelper vh, Rect r, Color32 c)
        {
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        Sprite m_Sprite;
        bool m_PreserveAspect;

        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetVerticesDirty(); } }
        public Type type { get; set; }
        public bool preserveAspect { get => m_PreserveAspect; set { m_PreserveAspect = value; SetVerticesDirty(); } }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (!rectTransform) return;
            Rect r = rectTransform.rect;
            if (m_PreserveAspect && m_Sprite && m_Sprite.rect.width > 0f && m_Sprite.rect.height > 0f)
            {
                float aspect = m_Sprite.rect.width / m_Sprite.rect.height;
                Vector2 p = rectTransform.pivot;
                if (r.width / r.height > aspect) { float w = r.height * aspect; r.x += (r.width - w) * p.x; r.width = w; }
                else { float h = r.width / aspect; r.y += (r.height - h) * p.y; r.height = h; }
            }
            // Always a single quad with UVs from 0 to 1: the sprite's texture rect and the type
            // (Sliced, Tiled, Filled) play no part here, unlike Unity.
            AddQuad(vh, r, color);
        }
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        public Texture texture { get => m_Texture; set { m_Texture = value; SetVerticesDirty(); } }
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    public class Selectable : UIBehaviour
    {
        bool m_Interactable = true;
        public Graphic targetGraphic { get; set; }
        /// <summary>
        /// Starts as a ColorBlock with every field zero and is never applied to targetGraphic,
        /// whereas Unity starts from ColorBlock.defaultColorBlock and tints the target graphic with
        /// it.
        /// </summary>
        public ColorBlock colors { get; set; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        /// <summary>
        /// Only the own flag counts here; Unity also returns false when a parent CanvasGroup has
        /// interactable switched off.
        /// </summary>
        public virtual bool IsInteractable() => m_Interactable;
        public virtual void OnSelect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        // What a click or submit does: nothing unless the button is active, enabled and interactable.
        public void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        RectTransform m_HandleRect;
        Direction m_Direction;
        float m_Value, m_Size = .2f;

        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float value { get => m_Value; set { m_Value = Mathf.Clamp01(value); UpdateVisuals(); } }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }

        // The handle's anchors cover [value·(1−size), +size] of the track along the direction.
        void UpdateVisuals()
        {
            if (!m_HandleRect) return;
            float start = m_Value * (1f - m_Size), end = start + m_Size;
            if (m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom) { float s = 1f - end; end = 1f - start; start = s; }
            bool vertical = m_Direction == Direction.BottomToTop || m_Direction == Direction.TopToBottom;
            m_HandleRect.anchorMin = vertical ? new Vector2(0f, start) : new Vector2(start, 0f);
            m_HandleRect.anchorMax = vertical ? new Vector2(1f, end) : new Vector2(end, 1f);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        RectTransform View => viewport ? viewport : (RectTransform)transform;

        // 1 shows the top of the content, 0 its bottom.
        public float verticalNormalizedPosition
        {
            get
            {
                if (!Bounds(out float contentMin, out float contentSize, out float viewMin, out float viewSize)) return 0f;
                if (contentSize <= viewSize) return viewMin > contentMin ? 1f : 0f;
                return (viewMin - contentMin) / (contentSize - viewSize);
            }
            set
            {
                if (!Bounds(out float contentMin, out float contentSize, out float viewMin, out float viewSize)) return;
                float wanted = viewMin - value * (contentSize - viewSize);
                content.anchoredPosition += new Vector2(0f, wanted - contentMin);
            }
        }

        // The content's vertical extent in the view's space; content shorter than the view counts as view-high, growing away from its pivot.
        bool Bounds(out float contentMin, out float contentSize, out float viewMin, out float viewSize)
        {
            contentMin = contentSize = viewMin = viewSize = 0f;
            if (!content) return false;
            RectTransform view = View;
            Rect v = view.rect, c = content.rect;
            float lo = ToView(content, view, c.yMin), hi = ToView(content, view, c.yMax);
            contentMin = Math.Min(lo, hi); contentSize = Math.Abs(hi - lo);
            viewMin = v.yMin; viewSize = v.height;
            if (contentSize < viewSize)
            {
                contentMin -= (viewSize - contentSize) * content.pivot.y;
                contentSize = viewSize;
            }
            return true;
        }

        static float ToView(Transform from, Transform view, float y)
        {
            for (Transform t = from; t && t != view; t = t.parent) y = t.localPosition.y + y * t.localScale.y;
            return y;
        }

        protected virtual void LateUpdate()
        {
            if (!Bounds(out float contentMin, out float contentSize, out float viewMin, out float viewSize)) return;
            if (movementType != MovementType.Unrestricted && vertical)
            {
                float top = viewMin + viewSize - (contentMin + contentSize), bottom = viewMin - contentMin;
                // The content jumps back within one LateUpdate in both Elastic and Clamped modes,
                // whereas Unity's Elastic mode springs back over time; only the vertical axis is
                // kept in bounds.
                float shift = top > .001f ? top : bottom < -.001f ? bottom : 0f;
                if (shift != 0f) content.anchoredPosition += new Vector2(0f, shift);
            }
            if (!verticalScrollbar) return;
            verticalScrollbar.size = contentSize > 0f ? viewSize / contentSize : 1f;
            verticalScrollbar.value = verticalNormalizedPosition;
            if (verticalScrollbarVisibility != ScrollbarVisibility.Permanent)
                verticalScrollbar.gameObject.SetActive(contentSize > viewSize + .01f);
        }
    }

    public class GraphicRaycaster : BaseRaycaster { }

    public class CanvasScaler : UIBehaviour
    {
        public float dynamicPixelsPerUnit = 1f;
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public static class LayoutRebuilder
    {
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (!rect) return;
            // No layout is computed here; marking only queues a mesh rebuild for every graphic
            // under rect, inactive ones included.
            foreach (Graphic g in rect.GetComponentsInChildren<Graphic>(true)) g.SetVerticesDirty();
        }
    }

    public class Outline : UIBehaviour
    {
        Color m_EffectColor = new Color(0f, 0f, 0f, .5f);
        Vector2 m_EffectDistance = new Vector2(1f, -1f);
        bool m_UseGraphicAlpha = true;

        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; Dirty(); } }
        public Vector2 effectDistance { get => m_EffectDistance; set { m_EffectDistance = value; Dirty(); } }
        public bool useGraphicAlpha { get => m_UseGraphicAlpha; set { m_UseGraphicAlpha = value; Dirty(); } }

        public void ModifyMesh(VertexHelper vh)
        {
            if (IsActive()) vh.AddOutline(m_EffectColor, m_EffectDistance, m_UseGraphicAlpha);
        }

        void Dirty()
        {
            Graphic g = GetComponent<Graphic>();
            if (g) g.SetVerticesDirty();
        }
    }

    /// <summary>
    /// Nothing is clipped by this stub; Unity's RectMask2D clips child graphics to its rect.
    /// </summary>
    public class RectMask2D : UIBehaviour { }
}
