// Stand-in for UnityEngine's rendering holders (Renderer, Mesh, Material, Shader, Texture2D, Sprite, Light, LineRenderer...): they keep what is set, draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0], uv2 = new Vector2[0];
        public Color[] colors = new Color[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds;
        public bool isReadable = true;
        public IndexFormat indexFormat;
        [Serializable] public class SubMesh { public int[] tris = new int[0]; }
        [SerializeField] List<SubMesh> _subs = new List<SubMesh> { new SubMesh() };

        public int vertexCount => vertices.Length;
        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count < value) _subs.Add(new SubMesh()); if (value >= 1 && _subs.Count > value) _subs.RemoveRange(value, _subs.Count - value); }
        }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in _subs) all.AddRange(s.tris); return all.ToArray(); }
            set { _subs = new List<SubMesh> { new SubMesh { tris = (int[])value.Clone() } }; }
        }
        public int[] GetTriangles(int submesh) => (int[])_subs[submesh].tris.Clone();
        public void SetTriangles(int[] triangles, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _subs[submesh].tris = (int[])triangles.Clone(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else uv2 = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = (Vector2[])uvs.Clone(); else uv2 = (Vector2[])uvs.Clone(); }
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(channel == 0 ? uv : uv2); }
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; tangents = new Vector4[0]; uv = new Vector2[0]; uv2 = new Vector2[0]; colors = new Color[0]; boneWeights = new BoneWeight[0]; _subs = new List<SubMesh> { new SubMesh() }; bounds = default; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        /// <summary>
        /// Every tangent becomes (1, 0, 0, 1) in this stub, unlike Unity, which derives tangents
        /// from the mesh's normals and UVs.
        /// </summary>
        public void RecalculateTangents()
        {
            tangents = new Vector4[vertices.Length];
            for (int i = 0; i < tangents.Length; i++) tangents[i] = new Vector4(1f, 0f, 0f, 1f);
        }

        // A unit box about the origin, the look of a blank placeholder model.
        public static Mesh Box(string name)
        {
            var m = new Mesh { name = name };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            m.vertices = v.ToArray();
            m.uv = new Vector2[8];
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> _all = new Dictionary<string, Shader>();
        static readonly List<string> _ids = new List<string>();
        /// <summary>
        /// Any name gives a shader in this stub, created on first lookup and reused after that,
        /// unlike Unity, which returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!_all.TryGetValue(name, out var s)) _all[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            int i = _ids.IndexOf(name);
            if (i < 0) { _ids.Add(name); i = _ids.Count - 1; }
            return i;
        }
        public static string NameOf(int id) => _ids[id];
        /// <summary>
        /// Always true here, whereas in Unity it depends on whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Every shader reports the same fixed Material.Common list here, whereas Unity lists the
        /// properties that the shader itself declares.
        /// </summary>
        public int GetPropertyCount() => Material.Common.Length;
        public string GetPropertyName(int propertyIndex) => Material.Common[propertyIndex];
    }

    // Named values kept as serializable entries (so Instantiate copies them, as Unity's serialization does).
    [Serializable]
    public struct Prop { public string key; public int kind; public float f; public Color color; public Vector4 vector; public Texture texture; }

    [Serializable]
    public class Props
    {
        public List<Prop> list = new List<Prop>();
        int Find(string k) => list.FindIndex(p => p.key == k);
        public bool Has(string k) => Find(k) >= 0;
        public Props Copy() => new Props { list = new List<Prop>(list) };
        public void Set(string k, object v)
        {
            var p = new Prop { key = k };
            switch (v)
            {
                case Color c: p.kind = 1; p.color = c; break;
                case Vector4 x: p.kind = 2; p.vector = x; break;
                case Vector2 x: p.kind = 2; p.vector = new Vector4(x.x, x.y, 0f, 0f); break;
                case Texture t: p.kind = 3; p.texture = t; break;
                case bool b: p.f = b ? 1f : 0f; break;
                case int n: p.f = n; break;
                case float f: p.f = f; break;
            }
            int i = Find(k);
            if (i < 0) list.Add(p); else list[i] = p;
        }
        public T Get<T>(string k, T d)
        {
            int i = Find(k);
            if (i < 0) return d;
            var p = list[i];
            object r = typeof(T) == typeof(Color) ? p.color : typeof(T) == typeof(Vector4) ? p.vector : typeof(T) == typeof(Vector2) ? new Vector2(p.vector.x, p.vector.y)
                : typeof(T) == typeof(bool) ? p.f != 0f : typeof(T) == typeof(int) ? (int)p.f : typeof(T) == typeof(float) ? p.f : p.texture;
            return r is T t ? t : d;
        }
    }

    public class Material : Object
    {
        // Properties every stand-in shader has; others exist once set.
        public static readonly string[] Common = { "_Color", "_MainTex", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_Cutoff" };
        public Shader shader;
        public int renderQueue = 2000;
        public string[] shaderKeywords = new string[0];
        [SerializeField] Props _p = new Props();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            shaderKeywords = (string[])source.shaderKeywords.Clone();
            _p = source._p.Copy();
        }

        /// <summary>
        /// True for any Common name or any name set earlier, whatever the shader, whereas Unity
        /// answers from the shader's declared properties.
        /// </summary>
        public bool HasProperty(string name) => _p.Has(name) || Array.IndexOf(Common, name) >= 0;
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public void SetColor(string name, Color value) => _p.Set(name, value);
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => _p.Get(name, name == "_Color" ? Color.white : new Color(0f, 0f, 0f, 0f));
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => _p.Set(name, value);
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => _p.Get(name, 0f);
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetInt(string name, int value) => _p.Set(name, (float)value);
        public void SetTexture(string name, Texture value) => _p.Set(name, value);
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => _p.Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void SetTextureScale(string name, Vector2 value) => _p.Set(name + "_ST.scale", value);
        public Vector2 GetTextureScale(string name) => _p.Get(name + "_ST.scale", Vector2.one);
        public void SetTextureOffset(string name, Vector2 value) => _p.Set(name + "_ST.offset", value);
        public string[] GetTexturePropertyNames()
        {
            // These four names start the list for every material, and textures set under other
            // names are appended; Unity instead lists the shader's texture properties.
            var l = new List<string> { "_MainTex", "_BumpMap", "_EmissionMap", "_MetallicGlossMap" };
            foreach (var p in _p.list) if (p.kind == 3 && !l.Contains(p.key)) l.Add(p.key);
            return l.ToArray();
        }
        public void EnableKeyword(string keyword) { if (Array.IndexOf(shaderKeywords, keyword) < 0) { var l = new List<string>(shaderKeywords) { keyword }; shaderKeywords = l.ToArray(); } }
        public void DisableKeyword(string keyword) { var l = new List<string>(shaderKeywords); l.Remove(keyword); shaderKeywords = l.ToArray(); }
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public bool isReadable = true;
        // Real pixels, row by row from the bottom, as Unity keeps them.
        public Color32[] pixels = new Color32[0];
        protected void Alloc(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        public Color32 Sample(float u, float v)
        {
            if (pixels.Length == 0) return new Color32(255, 255, 255, 255);
            int x = Mathf.Clamp((int)(u * width), 0, width - 1), y = Mathf.Clamp((int)(v * height), 0, height - 1);
            return pixels[y * width + x];
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format;
        static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) _white.pixels[i] = new Color32(255, 255, 255, 255); }
                return _white;
            }
        }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The format is kept, but mipChain and linear are ignored in this stub.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { format = textureFormat; Alloc(width, height); }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public Color[] GetPixels()
        {
            var c = new Color[pixels.Length];
            for (int i = 0; i < c.Length; i++) c[i] = pixels[i];
            return c;
        }
        // The block of pixels from (x, y), row by row.
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var c = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++) c[row * blockWidth + col] = pixels[(y + row) * width + x + col];
            return c;
        }
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Nothing is uploaded here. With makeNoLongerReadable only the flag changes and the pixels
        /// can still be read through GetPixels, whereas Unity frees the CPU copy and then refuses
        /// reads.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        public bool Reinitialize(int width, int height) { Alloc(width, height); return true; }
        // Copies from RenderTexture.active at (source.x, source.y) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture this stub copies nothing, unlike Unity, which then
            // reads from the screen. Source or target pixels out of range are skipped silently,
            // where Unity reports an error.
            var rt = RenderTexture.active;
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height && sx >= 0 && sy >= 0)
                        pixels[dy * width + dx] = rt.pixels[sy * rt.width + sx];
                }
        }
        public byte[] EncodeToPNG() => Png.Encode(this);
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { Alloc(width, height); }
        /// <summary>
        /// Each call makes a new render texture and ReleaseTemporary does nothing, unlike Unity,
        /// which pools temporaries for reuse. Depth, format and colour space are ignored.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the target, resampled to its size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Each target pixel takes the nearest source pixel through Texture.Sample, with
            // clamping and no regard for filterMode or wrapMode, whereas Unity samples with the
            // source's filter and wrap settings.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => Png.Decode(tex, data);
        public static byte[] EncodeToPNG(Texture2D tex) => Png.Encode(tex);
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect, textureRect;
        public Vector2 pivot;
        public float pixelsPerUnit = 100f;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, textureRect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    public class Renderer : Component
    {
        [SerializeField] bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        /// <summary>
        /// Only the enabled flag and the active state count here, whereas Unity's isVisible means
        /// that some camera currently sees the renderer.
        /// </summary>
        public bool isVisible => _enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; else sharedMaterials = (Material[])sharedMaterials.Clone(); sharedMaterials[0] = value; }
        }
        bool _own;
        // Per-renderer copies, made on first use, as Unity does.
        public Material[] materials
        {
            get
            {
                if (!_own) { _own = true; var m = (Material[])sharedMaterials.Clone(); for (int i = 0; i < m.Length; i++) if (m[i] != null) m[i] = new Material(m[i]) { name = m[i].name + " (Instance)" }; sharedMaterials = m; }
                return (Material[])sharedMaterials.Clone();
            }
            set { _own = true; sharedMaterials = (Material[])value.Clone(); }
        }
        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set { _own = true; sharedMaterial = value; }
        }
        protected virtual Bounds LocalMeshBounds() => new Bounds(Vector3.zero, Vector3.zero);
        // World-space box around the mesh's local bounds.
        public Bounds bounds
        {
            get
            {
                var b = LocalMeshBounds();
                var t = transform;
                Vector3 c = b.center, e = b.extents;
                Vector3 p0 = t.TransformPoint(c - e);
                var w = new Bounds(p0, Vector3.zero);
                for (int i = 1; i < 8; i++)
                    w.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 1 ? e.x : -e.x, (i & 2) == 2 ? e.y : -e.y, (i & 4) == 4 ? e.z : -e.z)));
                return w;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds LocalMeshBounds() { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.LocalMeshBounds(); }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        [SerializeField] Bounds _local;
        [SerializeField] bool _hasLocal;
        public Bounds localBounds { get => _hasLocal ? _local : sharedMesh != null ? sharedMesh.bounds : default; set { _local = value; _hasLocal = true; } }
        protected override Bounds LocalMeshBounds() => localBounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        // Unity's mesh hands out the filter's own copy once read.
        bool _own;
        public Mesh mesh
        {
            get { if (!_own && sharedMesh != null) { _own = true; sharedMesh = Instantiate(sharedMesh); } return sharedMesh; }
            set { _own = true; sharedMesh = value; }
        }
    }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        [SerializeField] LOD[] _lods = new LOD[0];
        [SerializeField] bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public float size = 1f;
        public int lodCount => _lods.Length;
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    public static class GeometryUtility
    {
        public static Bounds CalculateBounds(Vector3[] positions, Matrix4x4 transform)
        {
            if (positions.Length == 0) return default;
            var b = new Bounds(transform.MultiplyPoint3x4(positions[0]), Vector3.zero);
            foreach (var p in positions) b.Encapsulate(transform.MultiplyPoint3x4(p));
            return b;
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] _pts = new Vector3[0];
        public bool useWorldSpace = true;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        public LineTextureMode textureMode;
        public int positionCount { get => _pts.Length; set => Array.Resize(ref _pts, value); }
        public void SetPosition(int index, Vector3 position) => _pts[index] = position;
    }
}
