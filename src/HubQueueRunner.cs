/*
 * Builds and maintains greyed "ghost" copies of queued items at the end of the game's item
 * inventory row, and applies hub loadout defaults as the lobby survivor changes. HubQueueRunner
 * polls the lobby every quarter second and calls HubQueue with the local survivor; each frame
 * during a run it also ticks the automatic pickup. HubQueueGhosts sits on an ItemInventoryDisplay
 * and clones the vanilla icon prefab for each HubQueueHud slot, rebuilding whenever
 * HubQueue.Version changes. Harmony patches installed by Patch, which must run before any display
 * lays out, add the ghosts to the icon count, position them after the real icons and raise the
 * preferred height. Each ghost's image goes through QueueIconView, which swaps in a cached grey
 * texture from QueueIconTextures and pulses a coloured glow behind the next cell.
 */
using System;
using System.Collections.ObjectModel;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RiskHub
{
    /// <summary>
    /// Applies the hub loadout default: in the lobby when the survivor changes, and once when the run is started.
    /// Also ticks the automatic pickup for the local body while a run is going and the hub is inactive.
    /// </summary>
    public sealed class HubQueueRunner : MonoBehaviour
    {
        /// <summary>
        /// Whether the previous poll saw the lobby; static, so every runner instance shares it.
        /// </summary>
        private static bool inLobby;
        /// <summary>
        /// Survivor the defaults were last applied for, shared by RunStarted and the lobby poll so
        /// the same survivor is not applied twice.
        /// </summary>
        private static SurvivorDef survivor;
        /// <summary>
        /// Unscaled time before which the lobby poll is skipped.
        /// </summary>
        private float next;

        private static SurvivorDef LocalSurvivor()
        {
            ReadOnlyCollection<LocalUser> users = LocalUserManager.readOnlyLocalUsersList;
            // Yields null when there is no local user or the first user has no network user, so
            // callers may receive null and pass it on.
            return users.Count == 0 || !users[0].currentNetworkUser ? null : users[0].currentNetworkUser.GetSurvivorPreference();
        }

        public static void RunStarted()
        {
            // Recording the survivor here means that if the lobby poll still sees the lobby
            // afterwards, current equals survivor and ApplyDefault is not repeated.
            survivor = LocalSurvivor();
            HubQueue.ApplyDefault(survivor);
        }

        private void Start()
        {
            // Each runner instance adds its own subscription, so ResolveLegacy runs once per
            // subscribed instance when the game finishes loading.
            RoR2Application.onLoad += HubQueue.ResolveLegacy;
        }

        private void Update()
        {
            // Auto pickup runs every frame, ahead of the throttle below, and only while the hub is
            // inactive and the first local user has a body.
            if (Run.instance && !Plugin.Active)
            {
                ReadOnlyCollection<LocalUser> users = LocalUserManager.readOnlyLocalUsersList;
                if (users.Count > 0 && users[0].cachedBody)
                {
                    HubQueue.AutoPickupTick(users[0].cachedBody);
                }
            }
            // The lobby check runs at most four times a second; unscaled time keeps it going while
            // the game is paused or time-scaled.
            if (Time.unscaledTime < next)
            {
                return;
            }
            next = Time.unscaledTime + 0.25f;
            // A live PreGameController is taken as being in the lobby.
            bool lobby = PreGameController.instance;
            // On entering the lobby the survivor is recorded and LobbyEntered runs instead of
            // ApplyDefault; later polls in the lobby fall to the branch below.
            if (lobby && !inLobby)
            {
                survivor = LocalSurvivor();
                HubQueue.LobbyEntered(survivor);
            }
            else if (lobby)
            {
                SurvivorDef current = LocalSurvivor();
                // Reference comparison, so a switch from null to a survivor, or back to null, also
                // counts as a change and ApplyDefault may receive null.
                if (current != survivor)
                {
                    survivor = current;
                    HubQueue.ApplyDefault(current);
                }
            }
            // Updated after the branches so the entry case fires exactly on the poll that first
            // sees the lobby.
            inLobby = lobby;
        }
    }

    /// <summary>
    /// Grey-scale + glow: a desaturated brightness texture and a soft dilated-mask glow,
    /// both derived from the already loaded item icon (RawImage.texture) via a readback.
    /// </summary>
    public static class QueueIconTextures
    {
        private const int N = 128;
        private const int Pad = 20;   // glow grid 168 covers [-20..N+20]: full dilation reach, no edge clamping
        /// <summary>
        /// G = N + 2 * Pad (128 + 40 = 168), and the kernel reach of 14 stays inside the 20 px pad.
        /// </summary>
        private const int G = 168;
        /// <summary>glow grid size relative to the icon (G / N)</summary>
        public const float GlowScale = 1.3125f;

        /// <summary>
        /// Keyed by the source texture; entries are never removed, so each icon is read back only
        /// once.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Texture, System.Collections.Generic.KeyValuePair<Texture2D, Texture2D>> cache = new System.Collections.Generic.Dictionary<Texture, System.Collections.Generic.KeyValuePair<Texture2D, Texture2D>>();

        /// <summary>grey = desaturated, mid-tone compressed icon, glow = white dilated halo of the icon's alpha.</summary>
        public static bool Get(Texture source, out Texture2D grey, out Texture2D glow)
        {
            // Both outputs start null so every false return leaves them unset.
            grey = glow = null;
            if (!source)
            {
                return false;
            }
            System.Collections.Generic.KeyValuePair<Texture2D, Texture2D> hit;
            if (cache.TryGetValue(source, out hit))
            {
                grey = hit.Key;
                glow = hit.Value;
                return true;
            }
            try
            {
                // The icon is drawn into a temporary GPU target and read back, so the source
                // texture need not be CPU-readable.
                RenderTexture rt = RenderTexture.GetTemporary(N, N, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                RenderTexture prev = RenderTexture.active;
                Graphics.Blit(source, rt);    // rescales into the 128px target
                RenderTexture.active = rt;
                Texture2D read = new Texture2D(N, N, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0, 0, N, N), 0, 0);
                read.Apply();
                // The previous active render target is restored before the temporary one is
                // released so other rendering is undisturbed.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                Color32[] px = read.GetPixels32();
                UnityEngine.Object.Destroy(read);
                Color32[] gp = new Color32[N * N];
                float[] mask = new float[N * N];
                for (int i = 0; i < px.Length; i++)
                {
                    Color32 c = px[i];
                    float l = (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;   // luminance
                    l = Mathf.Lerp(0.18f, 0.82f, l);                                 // keep the icon readable on black
                    // Example: pure white gives luminance 1, lerped to 0.82 and stored as 209;
                    // pure black gives 0.18, stored as 45.
                    byte v = (byte)(l * 255f);
                    gp[i] = new Color32(v, v, v, c.a);
                    // Alpha is kept both in the grey pixel and as a 0..1 mask that drives the
                    // glow.
                    mask[i] = c.a / 255f;
                }
                grey = new Texture2D(N, N, TextureFormat.RGBA32, false) { name = "QueueGrey", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                grey.SetPixels32(gp);
                grey.Apply();

                // Mask glow: max transfer of alpha weighted by a linear cone, onto a G-sized grid so the dilation
                // isn't clamped at the 128-px edge. Max (not sum) keeps cone overlap from flattening the halo.
                System.Collections.Generic.List<Vector3> kernel = new System.Collections.Generic.List<Vector3>();
                // Offsets step by 2 from -14 to 14 (15 x 15 = 225 candidates); only those within
                // radius 14 are kept, which thins the work per glow pixel.
                for (int dy = -14; dy <= 14; dy += 2)
                {
                    for (int dx = -14; dx <= 14; dx += 2)
                    {
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        if (d <= 14)
                        {
                            // Weight falls from 1 at the centre to 0 at radius 14; at d = 7 it is
                            // 0.5^1.6, about 0.33.
                            kernel.Add(new Vector3(dx, dy, Mathf.Pow(1f - d / 14f, 1.6f)));
                        }
                    }
                }
                Color32[] gl = new Color32[G * G];
                for (int oy = 0; oy < G; oy++)
                {
                    for (int ox = 0; ox < G; ox++)
                    {
                        float best = 0f;
                        // Glow pixel (20, 20) maps to icon pixel (0, 0), so the icon sits centred
                        // in the larger grid.
                        int srcX = ox - Pad;
                        int srcY = oy - Pad;
                        foreach (Vector3 k in kernel)
                        {
                            int sx = srcX + (int)k.x;
                            int sy = srcY + (int)k.y;
                            // Offsets that fall outside the 128 px icon have no alpha and are
                            // skipped.
                            if (sx < 0 || sy < 0 || sx >= N || sy >= N)
                            {
                                continue;
                            }
                            float a = mask[sy * N + sx] * k.z;
                            if (a > best)
                            {
                                best = a;
                                // No product can exceed 1, so once a value of almost 1 is reached
                                // the remaining offsets cannot raise it.
                                if (best >= 0.999f)
                                {
                                    break;
                                }
                            }
                        }
                        // The 1.15 boost saturates the halo near the edge: best 0.5 becomes alpha
                        // 146, and anything above about 0.87 clamps to 255.
                        gl[oy * G + ox] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(best * 1.15f) * 255f));
                    }
                }
                glow = new Texture2D(G, G, TextureFormat.RGBA32, false) { name = "QueueGlow", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                glow.SetPixels32(gl);
                glow.Apply();
                cache[source] = new System.Collections.Generic.KeyValuePair<Texture2D, Texture2D>(grey, glow);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Risk Hub] Queue-Icon: " + e.Message);
                return false;
            }
        }

        /// <summary>Synchronised breath cycle, 0..1.</summary>
        public static float Pulse()
        {
            // Sine at 4.2 rad per unscaled second gives one full cycle about every 1.5 s, shared
            // by every caller at the same moment.
            return 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4.2f);
        }
    }

    /// <summary>A greyed stand-in icon for a queued cell: the prefab instance is the vanilla ItemIcon, so its own
    /// image/stack label carry the game's layout; this swaps in the grey texture and hangs a pulsing
    /// coloured glow behind it (the glow only exists for the next cell).</summary>
    public sealed class QueueIconView
    {
        public RawImage Image;
        public RawImage Glow;
        public bool Next;
        public Color Color;
        private Texture source;

        public static QueueIconView Create(RawImage image, bool next, Color color)
        {
            // Non-next cells are dimmed to 62% alpha; the next cell stays fully opaque.
            QueueIconView v = new QueueIconView { Image = image, Next = next, Color = color };
            image.color = new Color(1f, 1f, 1f, next ? 1f : 0.62f);
            if (next)
            {
                // Glow on an invisible holder with the exact rect of the icon, placed just behind it.
                GameObject holder = new GameObject("QueueGlowHolder", typeof(RectTransform));
                holder.layer = image.gameObject.layer;
                RectTransform hr = (RectTransform)holder.transform;
                RectTransform ir = image.rectTransform;
                hr.SetParent(ir.parent, false);
                // Inserting the holder at the image's index pushes the image one place later, so
                // the glow is drawn before it and appears behind.
                hr.SetSiblingIndex(ir.GetSiblingIndex());
                hr.anchorMin = ir.anchorMin;
                hr.anchorMax = ir.anchorMax;
                hr.pivot = ir.pivot;
                hr.anchoredPosition = ir.anchoredPosition;
                hr.sizeDelta = ir.sizeDelta;
                hr.localScale = ir.localScale;

                // The 168px glow grid is GlowScale times the icon, centred on it.
                GameObject go = new GameObject("QueueGlow", typeof(RectTransform));
                go.layer = holder.layer;
                RectTransform gr = (RectTransform)go.transform;
                gr.SetParent(hr, false);
                // ex = (1.3125 - 1) / 2 = 0.15625, so anchors from -0.15625 to 1.15625 span 1.3125
                // icon widths, matching the 168 px glow grid.
                float ex = (QueueIconTextures.GlowScale - 1f) / 2f;
                gr.anchorMin = new Vector2(-ex, -ex);
                gr.anchorMax = new Vector2(1f + ex, 1f + ex);
                gr.offsetMin = gr.offsetMax = Vector2.zero;
                v.Glow = go.AddComponent<RawImage>();
                v.Glow.raycastTarget = false;
                // Stays transparent until Animate finds a glow texture.
                v.Glow.color = new Color(0f, 0f, 0f, 0f);
            }
            v.Refresh();
            return v;
        }

        public void Refresh()
        {
            if (!Image)
            {
                return;
            }
            Texture now = Image.texture;
            // source holds the grey texture just assigned, so the next call sees it as unchanged
            // and returns; if the game assigns a new icon, it is converted again.
            if (!now || now == source)
            {
                return;    // not decoded/uploaded yet (or unchanged): next frame retries
            }
            Texture2D grey, glow;
            if (!QueueIconTextures.Get(now, out grey, out glow))
            {
                return;
            }
            source = grey;
            Image.texture = grey;
            if (Glow)
            {
                Glow.texture = glow;
            }
        }

        public void Animate(float pulse)
        {
            Refresh();
            if (!Glow)
            {
                return;
            }
            // Each channel is brightened by x1.2 + 0.1 and capped at 1 (0.5 becomes 0.7); alpha
            // swings from 0.55 to 1.0 with the pulse.
            Color c = new Color(Mathf.Min(1f, Color.r * 1.2f + 0.1f), Mathf.Min(1f, Color.g * 1.2f + 0.1f), Mathf.Min(1f, Color.b * 1.2f + 0.1f), 0.55f + 0.45f * pulse);
            Glow.color = Glow.texture ? c : new Color(0f, 0f, 0f, 0f);
            // The glow grows by up to 5% at the peak of the pulse.
            float s = 1f + 0.05f * pulse;
            Glow.rectTransform.localScale = new Vector3(s, s, 1f);
        }
    }

    /// <summary>The queued icons themselves: vanilla ItemIcon prefab clones appended to the vanilla item row.
    /// Postfixes on the vanilla layout passes place the clones after the real icons and raise the preferred
    /// height so they fit.</summary>
    public sealed class HubQueueGhosts : MonoBehaviour
    {
        public ItemInventoryDisplay Display;
        /// <summary>
        /// Reports zero while hidden, so the scale and height patches ignore ghosts that are not
        /// shown.
        /// </summary>
        public int GhostCount { get { return shown ? ghosts.Count : 0; } }
        private bool shown;
        private readonly System.Collections.Generic.List<ItemIcon> ghosts = new System.Collections.Generic.List<ItemIcon>();
        private readonly System.Collections.Generic.List<QueueIconView> views = new System.Collections.Generic.List<QueueIconView>();
        /// <summary>
        /// Last HubQueue.Version built for; -1 forces the first comparison to differ.
        /// </summary>
        private int version = -1;
        /// <summary>
        /// Reflection handles filled by Patch and shared by every instance; Layout, RealCount and
        /// Rebuild rely on them being set.
        /// </summary>
        private static System.Reflection.FieldInfo iconsField, prefabField, prefabWidthField, marginField;
        private static System.Reflection.MethodInfo scaleMethod, countChanged;

        /// <summary>Copies the owned icon's image rect onto the ghost's image and onto its glow holder.</summary>
        private static void MatchImage(ItemIcon owned, ItemIcon ghost)
        {
            RawImage oi = FieldValue<RawImage>(owned, "image"), gi = FieldValue<RawImage>(ghost, "image");
            if (!oi || !gi)
            {
                return;
            }
            RectTransform ors = oi.rectTransform, grs = gi.rectTransform;
            grs.anchorMin = ors.anchorMin;
            grs.anchorMax = ors.anchorMax;
            grs.pivot = ors.pivot;
            grs.sizeDelta = ors.sizeDelta;
            grs.anchoredPosition = ors.anchoredPosition;
            grs.localScale = ors.localScale;
            // The glow holder is found by the name QueueIconView gives it, as a sibling of the
            // ghost's image.
            Transform holder = grs.parent ? grs.parent.Find("QueueGlowHolder") : null;
            if (holder)
            {
                RectTransform hr = (RectTransform)holder;
                hr.anchorMin = ors.anchorMin;
                hr.anchorMax = ors.anchorMax;
                hr.pivot = ors.pivot;
                hr.sizeDelta = ors.sizeDelta;
                hr.anchoredPosition = ors.anchoredPosition;
                hr.localScale = ors.localScale;
            }
        }

        public static void Patch(HarmonyLib.Harmony harmony)
        {
            System.Type t = typeof(ItemInventoryDisplay);
            iconsField = HarmonyLib.AccessTools.Field(t, "itemIcons");
            prefabField = HarmonyLib.AccessTools.Field(t, "itemIconPrefab");
            prefabWidthField = HarmonyLib.AccessTools.Field(t, "itemIconPrefabWidth");
            marginField = HarmonyLib.AccessTools.Field(t, "verticalMargin");
            scaleMethod = HarmonyLib.AccessTools.Method(t, "CalculateIconScale");
            countChanged = HarmonyLib.AccessTools.Method(t, "OnIconCountChanged");
            HarmonyLib.HarmonyMethod postfix = new HarmonyLib.HarmonyMethod(typeof(HubQueueGhosts), "PlacePostfix");
            // The same postfix follows both layout passes, so ghosts are repositioned whenever the
            // display lays out or reallocates its icons.
            harmony.Patch(HarmonyLib.AccessTools.Method(t, "LayoutAllIcons"), postfix: postfix);
            harmony.Patch(HarmonyLib.AccessTools.Method(t, "AllocateIcons"), postfix: postfix);
            harmony.Patch(HarmonyLib.AccessTools.Method(t, "CalculateLayoutInputVertical"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(HubQueueGhosts), "HeightPostfix"));
            harmony.Patch(scaleMethod, prefix: new HarmonyLib.HarmonyMethod(typeof(HubQueueGhosts), "ScalePrefix"));
        }

        /// <summary>Adds the ghost cells to the icon count the scale is computed for.</summary>
        private static void ScalePrefix(ItemInventoryDisplay __instance, ref int iconCount)
        {
            HubQueueGhosts g = __instance.GetComponent<HubQueueGhosts>();
            if (g)
            {
                // The scale is computed as if ghosts were real icons, so real and ghost cells
                // shrink together as the row fills.
                iconCount += g.GhostCount;
            }
        }

        private static void PlacePostfix(ItemInventoryDisplay __instance)
        {
            HubQueueGhosts g = __instance.GetComponent<HubQueueGhosts>();
            if (g)
            {
                g.Place();
            }
        }

        /// <summary>Raises the preferred height so the rows holding the queued cells fit.</summary>
        private static void HeightPostfix(ItemInventoryDisplay __instance)
        {
            HubQueueGhosts g = __instance.GetComponent<HubQueueGhosts>();
            if (g && g.GhostCount > 0)
            {
                float h = g.TotalHeight();
                if (h > __instance.preferredHeight)
                {
                    // Height is only ever raised, never lowered below what the display computed.
                    __instance.preferredHeight = h;
                }
            }
        }

        private int RealCount
        {
            get
            {
                System.Collections.IList list = iconsField.GetValue(Display) as System.Collections.IList;
                // Zero when the field holds no list.
                return list != null ? list.Count : 0;
            }
        }

        /// <summary>The vanilla grid: cell size and icon scale for the real icons (ScalePrefix adds the
        /// ghosts to the count), columns that fit the display's width, and the top-left cell's position
        /// below the top margin.</summary>
        private void Layout(out float cellSize, out int columns, out UnityEngine.Vector3 origin, out float iconScale)
        {
            // Goes through the patched method, so ScalePrefix adds GhostCount to RealCount before
            // the scale is computed.
            iconScale = (float)scaleMethod.Invoke(Display, new object[] { RealCount });
            cellSize = (float)prefabWidthField.GetValue(Display) * iconScale;
            UnityEngine.Rect rect = ((UnityEngine.RectTransform)Display.transform).rect;
            // Whole cells only, at least one: a 250-wide rect with 40-unit cells gives 6 columns.
            columns = UnityEngine.Mathf.Max(1, (int)(rect.width / cellSize));
            origin = new UnityEngine.Vector3(rect.xMin, rect.yMax - (float)marginField.GetValue(Display), 0f);
        }

        public float TotalHeight()
        {
            float cellSize;
            int columns;
            UnityEngine.Vector3 origin;
            float iconScale;
            Layout(out cellSize, out columns, out origin, out iconScale);
            int count = RealCount + GhostCount;
            // Example: 10 real and 3 ghosts in 6 columns of 40 with margin 8 gives ceil(13 / 6) =
            // 3 rows, 120 + 16 = 136.
            return cellSize * UnityEngine.Mathf.Ceil(count / (float)columns) + (float)marginField.GetValue(Display) * 2f;
        }

        public void Place()
        {
            if (!Display || ghosts.Count == 0)
            {
                return;
            }
            float cellSize;
            int columns;
            UnityEngine.Vector3 origin;
            float iconScale;
            Layout(out cellSize, out columns, out origin, out iconScale);
            int realCount = RealCount;
            // Follow the real icons' scale where it differs from the computed one.
            System.Collections.IList real = iconsField.GetValue(Display) as System.Collections.IList;
            if (real != null && real.Count > 0)
            {
                ItemIcon firstIcon = real[0] as ItemIcon;
                if (firstIcon)
                {
                    float firstScale = firstIcon.transform.localScale.x;
                    // If the real icons were scaled differently, for example 0.8 against a
                    // computed 1.0, cells shrink by 0.8 and columns are recounted for the new
                    // size.
                    if (firstScale > 0.01f && UnityEngine.Mathf.Abs(firstScale - iconScale) > 0.001f)
                    {
                        cellSize *= firstScale / iconScale;
                        iconScale = firstScale;
                        columns = UnityEngine.Mathf.Max(1, (int)(((UnityEngine.RectTransform)Display.transform).rect.width / cellSize));
                    }
                }
            }
            for (int i = 0; i < ghosts.Count; i++)
            {
                ItemIcon gh = ghosts[i];
                if (!gh)
                {
                    continue;
                }
                // Ghosts continue the real icons' index sequence, so they fill the grid right
                // after the last real icon.
                int at = realCount + i;
                UnityEngine.RectTransform rt = (UnityEngine.RectTransform)gh.transform;
                rt.localScale = new UnityEngine.Vector3(iconScale, iconScale, 1f);
                // The first real icon supplies pivot, anchors and size so clones line up with the
                // vanilla cells.
                UnityEngine.RectTransform pivotRef = real != null && real.Count > 0 ? ((ItemIcon)real[0]).transform as UnityEngine.RectTransform : null;
                if (pivotRef)
                {
                    rt.pivot = pivotRef.pivot;
                    rt.anchorMin = pivotRef.anchorMin;
                    rt.anchorMax = pivotRef.anchorMax;
                    rt.sizeDelta = pivotRef.sizeDelta;
                    // match the image and glow holder to the real icon
                    MatchImage(real[0] as ItemIcon, gh);
                }
                // Row-major placement: with 6 columns, index 7 lands one cell right and one cell
                // down from the origin.
                rt.localPosition = origin + new UnityEngine.Vector3(at % columns * cellSize, -(at / columns) * cellSize, 0f);
            }
        }

        private void LateUpdate()
        {
            if (!Display)
            {
                return;
            }
            // Ghosts show in the hub or during a run, only when the queue is non-empty and not a
            // foreign queue.
            bool want = (Plugin.Active || Run.instance) && HubQueue.Current.Count > 0 && !HubQueue.ForeignQueue;
            // Rebuilds on show/hide and on any queue version change while shown; otherwise only
            // the animation runs.
            if (want != shown || (want && version != HubQueue.Version))
            {
                shown = want;
                version = HubQueue.Version;
                Rebuild();
            }
            // One pulse value per frame keeps every glow in step.
            float pulse = QueueIconTextures.Pulse();
            foreach (QueueIconView v in views)
            {
                v.Animate(pulse);
            }
        }

        private void OnDestroy()
        {
            Clear();
        }

        private static T FieldValue<T>(object o, string name) where T : class
        {
            System.Reflection.FieldInfo f = HarmonyLib.AccessTools.Field(o.GetType(), name);
            // Null when the object's type has no such field or its value is not a T.
            return f != null ? f.GetValue(o) as T : null;
        }

        private void Clear()
        {
            foreach (ItemIcon g in ghosts)
            {
                if (g)
                {
                    Destroy(g.gameObject);
                }
            }
            ghosts.Clear();
            // The views' images belong to the destroyed clones, so the views are simply dropped.
            views.Clear();
        }

        private void Rebuild()
        {
            Clear();
            if (shown)
            {
                // Built only while shown; when hidden, the steps below still run so the display
                // relayouts without ghosts.
                GameObject prefab = prefabField.GetValue(Display) as GameObject;
                if (prefab)
                {
                    foreach (HubQueueHud.Slot slot in HubQueueHud.Slots())
                    {
                        try
                        {
                            GameObject go = Instantiate(prefab, Display.transform);
                            go.name = "RiskHubQueueGhost";
                            ItemIcon icon = go.GetComponent<ItemIcon>();
                            if (!icon)
                            {
                                Destroy(go);
                                continue;
                            }
                            ghosts.Add(icon);
                            // slot.Left is passed as the count argument, so the clone's stack
                            // label shows it.
                            icon.SetItemIndex(slot.Item.itemIndex, slot.Left);
                            // Including inactive children, every Selectable on the clone is made
                            // non-interactable so the ghosts cannot be selected like real items.
                            foreach (Selectable s in go.GetComponentsInChildren<Selectable>(true))
                            {
                                s.interactable = false;
                            }
                            RawImage glow = FieldValue<RawImage>(icon, "glowImage");
                            RawImage image = FieldValue<RawImage>(icon, "image");
                            TMPro.TextMeshProUGUI stack = FieldValue<TMPro.TextMeshProUGUI>(icon, "stackText");
                            if (glow)
                            {
                                // The vanilla icon glow is switched off; the queue uses its own
                                // glow from QueueIconView.
                                glow.enabled = false;
                            }
                            if (image)
                            {
                                views.Add(QueueIconView.Create(image, slot.Next, slot.Color));
                            }
                            if (stack)
                            {
                                // Loop slots get a cyan stack label, others a light grey.
                                stack.color = slot.Loop ? new Color(0.4f, 0.88f, 1f) : new Color(0.85f, 0.85f, 0.86f);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failing slot is logged and skipped so the remaining slots are
                            // still built.
                            Debug.LogWarning("[Risk Hub] Queue-Geist " + slot.Item.name + ": " + e);
                        }
                    }
                }
            }
            try
            {
                // Triggers the vanilla relayout; its patched passes recompute the scale with the
                // new ghost count and call Place.
                countChanged.Invoke(Display, null);    // vanilla repaint
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Risk Hub] Queue-Layout: " + e.Message);
            }
            try
            {
                // Runs the height pass so HeightPostfix can raise the preferred height; errors
                // here are swallowed.
                Display.CalculateLayoutInputVertical();
            }
            catch
            {
            }
            // Places the ghosts again in case the vanilla pass did not reach the postfix, then
            // asks the layout system to rebuild the display.
            Place();
            UnityEngine.UI.LayoutRebuilder.MarkLayoutForRebuild((RectTransform)Display.transform);
        }
    }
}
