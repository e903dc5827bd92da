// Stand-in for Unity's rendering types: shaders, materials (property values by name), textures with
// CPU-side pixels, sprites, meshes, cameras, lights, renderers and the global render settings.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public CameraType cameraType = CameraType.Game;
        /// <summary>
        /// Both sizes are settable here and default to 1920 by 1080, whereas Unity's pixelWidth and
        /// pixelHeight are read-only and follow the screen or the target texture.
        /// </summary>
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;
        /// <summary>
        /// Unity lets aspect be set; here it is always derived from the pixel size, and is 1 when
        /// the height is zero.
        /// </summary>
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        // Perspective only; the ray starts on the near plane.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((2f * pos.x / pixelWidth - 1f) * tan * aspect, (2f * pos.y / pixelHeight - 1f) * tan, 1f);
            Quaternion rot = transform.rotation;
            return new Ray(transform.position + rot * (local * nearClipPlane), rot * local);
        }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        public Bounds bounds => LocalBounds(out Bounds local) ? WorldBounds(transform.localToWorldMatrix, local) : new Bounds(transform.position, Vector3.zero);
        internal virtual bool LocalBounds(out Bounds local) { local = default; return false; }

        internal static Bounds WorldBounds(Matrix4x4 m, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var b = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
            return b;
        }
    }

    // Properties a shader declares; Material.HasProperty asks the shader, Set*/Get* work for any name.
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        readonly List<KeyValuePair<string, ShaderPropertyType>> properties = new List<KeyValuePair<string, ShaderPropertyType>>();
        public int renderQueue { get; private set; }

        static Shader()
        {
            Register("Standard", (int)RenderQueue.Geometry, ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
                ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Range), ("_EmissionColor", ShaderPropertyType.Color));
            Register("UI/Default", (int)RenderQueue.Transparent, ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color),
                ("_StencilComp", ShaderPropertyType.Float), ("_Stencil", ShaderPropertyType.Float), ("_ColorMask", ShaderPropertyType.Float));
            Register("Sprites/Default", (int)RenderQueue.Transparent, ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color));
            Register("Skybox/Procedural", (int)RenderQueue.Background, ("_SunSize", ShaderPropertyType.Range), ("_AtmosphereThickness", ShaderPropertyType.Range),
                ("_SkyTint", ShaderPropertyType.Color), ("_GroundColor", ShaderPropertyType.Color), ("_Exposure", ShaderPropertyType.Range));
        }

        public static Shader Register(string name, int renderQueue, params (string name, ShaderPropertyType type)[] properties)
        {
            var s = new Shader { name = name, renderQueue = renderQueue };
            foreach (var p in properties) { s.properties.Add(new KeyValuePair<string, ShaderPropertyType>(p.name, p.type)); PropertyToID(p.name); }
            shaders[name] = s;
            return s;
        }
        /// <summary>
        /// Only the four shaders registered in the static constructor, and any added through
        /// Register, can be found; Unity's Shader.Find searches all the shaders available to the
        /// project, though unknown names give null in both.
        /// </summary>
        public static Shader Find(string name) => name != null && shaders.TryGetValue(name, out var s) ? s : null;
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { id = ids.Count; ids[name] = id; }
            return id;
        }
        public int GetPropertyCount() => properties.Count;
        public int GetPropertyNameId(int index) => PropertyToID(properties[index].Key);
        public ShaderPropertyType GetPropertyType(int index) => properties[index].Value;
        public int FindPropertyIndex(string name) => properties.FindIndex(p => p.Key == name);
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        readonly HashSet<string> keywords = new HashSet<string>();
        int queue = -1;
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }
        internal static Material DefaultMaterial => defaultMaterial != null ? defaultMaterial : (defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" });
        static Material defaultMaterial;

        public Material(Material source)
        {
            name = source.name; shader = source.shader; queue = source.queue;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.ints) ints[p.Key] = p.Value;
            foreach (var p in source.textures) textures[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }

        public int renderQueue { get => queue >= 0 ? queue : shader != null ? shader.renderQueue : (int)RenderQueue.Geometry; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => shader != null && shader.FindPropertyIndex(name) >= 0;
        public void SetColor(string name, Color value) => colors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : Color.white;
        public void SetFloat(string name, float value) => floats[Shader.PropertyToID(name)] = value;
        public void SetInt(string name, int value) => ints[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => textures[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(Shader.PropertyToID(name), out var t) ? t : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Bounds bounds;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // Concatenates all instances into one vertex/index list (one sub-mesh is all this stand-in keeps).
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var t = new List<int>();
            foreach (var c in combine)
            {
                if (c.mesh == null) continue;
                int offset = v.Count;
                foreach (var p in c.mesh.verts) v.Add(useMatrices ? c.transform.MultiplyPoint3x4(p) : p);
                foreach (var i in c.mesh.tris) t.Add(i + offset);
            }
            if (indexFormat == IndexFormat.UInt16 && v.Count > 65535) throw new ArgumentException("Mesh.CombineMeshes: more than 65535 vertices need IndexFormat.UInt32");
            verts = v.ToArray(); tris = t.ToArray();
            RecalculateBounds();
        }

        static Mesh cube;
        // Only the cube is built (the one primitive src asks for); other types get an empty mesh.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (type != PrimitiveType.Cube) return new Mesh { name = type.ToString() };
            if (cube == null) cube = Cube();
            return cube;
        }

        static Mesh Cube()
        {
            var v = new List<Vector3>(); var t = new List<int>();
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var n in normals)
            {
                Vector3 a = new Vector3(n.y, n.z, n.x), b = Vector3.Cross(n, a);
                int o = v.Count;
                v.Add((n - a - b) * 0.5f); v.Add((n - a + b) * 0.5f); v.Add((n + a + b) * 0.5f); v.Add((n + a - b) * 0.5f);
                t.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
            }
            var m = new Mesh { name = "Cube", verts = v.ToArray(), tris = t.ToArray() };
            m.RecalculateBounds();
            return m;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
        public FilterMode filterMode = FilterMode.Bilinear;
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        internal virtual Color32[] Pixels => null;

        internal Color32 Sample(float u, float v)
        {
            var px = Pixels;
            if (px == null || width == 0 || height == 0) return new Color32(0, 0, 0, 0);
            // The coordinates are clamped to the edge pixel whatever wrapMode says, and filterMode
            // is ignored, so sampling is always nearest-pixel; Unity honours both settings.
            int x = Math.Min(width - 1, Math.Max(0, (int)(u * width))), y = Math.Min(height - 1, Math.Max(0, (int)(v * height)));
            return px[y * width + x];
        }
    }

    // Pixels are kept row by row from the bottom, as Unity does.
    public class Texture2D : Texture
    {
        Color32[] pixels;
        static Texture2D white;
        public TextureFormat format { get; private set; }
        internal override Color32[] Pixels => pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        /// <summary>
        /// No mip chain is kept, so miplevel is ignored and the base level is always returned; the
        /// same holds for SetPixels32 and SetPixels.
        /// </summary>
        public Color32[] GetPixels32(int miplevel = 0) => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: array size does not match the texture");
            Array.Copy(colors, pixels, colors.Length);
        }
        public void SetPixels(Color[] colors, int miplevel = 0)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture");
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }
        /// <summary>
        /// Empty because the pixel array is the only copy; Unity uploads to the GPU here, and after
        /// makeNoLongerReadable it fails later CPU reads, which this stub never does.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies from RenderTexture.active (the screen when none is active: nothing to copy there).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int rx = sx + x, ry = sy + y, dx = destX + x, dy = destY + y;
                    if (rx < 0 || ry < 0 || rx >= rt.width || ry >= rt.height || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = rt.Pixels[ry * rt.width + rx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        Color32[] pixels;
        int w, h;
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public int depth { get; private set; }
        public RenderTextureFormat format { get; private set; }
        internal override Color32[] Pixels => pixels;
        public override int width { get => w; set { w = value; pixels = new Color32[w * h]; } }
        public override int height { get => h; set { h = value; pixels = new Color32[w * h]; } }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            w = width; h = height; this.depth = depth; this.format = format; pixels = new Color32[w * h];
        }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            int i = pool.FindIndex(r => r != null && r.w == width && r.h == height && r.depth == depthBuffer && r.format == format);
            if (i < 0) return new RenderTexture(width, height, depthBuffer, format);
            var rt = pool[i]; pool.RemoveAt(i); return rt;
        }
        /// <summary>
        /// The pool is never trimmed, whereas Unity frees temporaries that have gone unused for a
        /// few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !pool.Contains(temp)) pool.Add(temp); }
        internal void Fill(Texture source)
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = source.Sample((x + 0.5f) / w, (y + 0.5f) / h);
        }
    }

    public static class Graphics
    {
        // Nearest-sample copy of the source, rescaled to the target (no shader pass).
        public static void Blit(Texture source, RenderTexture dest) { if (source != null && dest != null) dest.Fill(source); }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// markNonReadable is ignored and the format given to the constructor stays, whereas Unity
        /// makes the texture unreadable on request and switches its format to match the decoded
        /// image.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(image.Width, image.Height);
            var px = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int s = ((image.Height - 1 - y) * image.Width + x) * 4;
                    px[y * image.Width + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            tex.SetPixels32(px);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public LightShadows shadows = LightShadows.None;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Renderer
    {
        internal override bool LocalBounds(out Bounds local)
        {
            var filter = GetComponent<MeshFilter>();
            local = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
            return filter != null && filter.sharedMesh != null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override bool LocalBounds(out Bounds local) { local = sharedMesh != null ? sharedMesh.bounds : default; return sharedMesh != null; }
    }

    public class SpriteRenderer : Renderer
    {
        static Material spritesDefault;
        public Sprite sprite;
        public Color color = Color.white;
        internal override bool LocalBounds(out Bounds local)
        {
            local = default;
            if (sprite == null) return false;
            float ppu = sprite.pixelsPerUnit > 0f ? sprite.pixelsPerUnit : 100f;
            Vector2 size = sprite.rect.size / ppu, center = size * 0.5f - sprite.pivot / ppu;
            local = new Bounds(center, new Vector3(size.x, size.y, 0f));
            return true;
        }
        public SpriteRenderer() { if (spritesDefault == null) spritesDefault = new Material(Shader.Find("Sprites/Default")); sharedMaterial = spritesDefault; }
    }
}
namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }
}
namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444, RGB24, RGBA32, ARGB32 }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}
namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum IndexFormat { UInt16, UInt32 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
