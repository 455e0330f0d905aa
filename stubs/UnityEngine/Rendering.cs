/*
 * Keeps rendering state but draws nothing. Materials hold their properties by name, and meshes and
 * textures hold their arrays. Renderers find their world bounds by transforming the eight corners
 * of a local box, and the colliders use the same helper.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

// Stand-in for the Unity engine's rendering types. Nothing is drawn: materials, meshes, textures,
// lights, lines and renderers hold what is set on them, and renderers report their world bounds.
namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        /// <summary>Every shader name resolves: the stand-in has no shader programs to miss.</summary>
        public static Shader Find(string name)
        {
            // Unity returns null for a name it has no shader for; here an unknown name makes a new
            // shader, cached under that name.
            if (!shaders.TryGetValue(name, out Shader s)) shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        internal static Material Default => new Material(Shader.Find("Standard"));

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => properties.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => properties[name] = (float)value;
        public void SetVector(string name, Vector4 value) => properties[name] = value;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out object v) ? v as Texture : null;
        /// <summary>
        /// Always true, whereas Unity checks whether the shader declares the property.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        internal override Object CloneAsset() => new Material(this);
    }

    public enum IndexFormat { UInt16, UInt32 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        private int[] triangles = new int[0];

        /// <summary>
        /// The getter returns the stored array itself, where Unity returns a copy, so writing into
        /// it changes the mesh here.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public IndexFormat indexFormat { get; set; }
        public int subMeshCount { get; set; } = 1;
        public int vertexCount => vertices.Length;
        public Bounds bounds { get; set; }

        /// <summary>
        /// The submesh index is ignored, so one triangle list serves every submesh, unlike Unity,
        /// which keeps one list per submesh.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) { this.triangles = triangles; }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { this.triangles = triangles; if (calculateBounds) RecalculateBounds(); }
        public int[] GetTriangles(int submesh) => triangles;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// These do nothing, where Unity computes normals and tangents from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }

        /// <summary>The built-in shapes, as boxes of their size.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            Vector3 size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f)
                : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f)
                : Vector3.one;
            Vector3 e = size * 0.5f;
            var mesh = new Mesh { name = type.ToString(), vertices = new[] { -e, e } };
            mesh.RecalculateBounds();
            return mesh;
        }

        internal override Object CloneAsset()
        {
            var copy = new Mesh { vertices = (Vector3[])vertices.Clone(), normals = (Vector3[])normals.Clone(), uv = (Vector2[])uv.Clone(), bounds = bounds, subMeshCount = subMeshCount };
            copy.triangles = (int[])triangles.Clone();
            return copy;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        private static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "white" }; white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return white;
            }
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// Out-of-range coordinates are always clamped, while Unity clamps or repeats them
        /// according to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public void SetPixels32(Color32[] colors) { pixels = colors.Select(c => (Color)c).ToArray(); }
        public byte[] EncodeToPNG() => Png.Encode(width, height, pixels);

        internal bool Load(byte[] data)
        {
            if (!Png.TryDecode(data, out int w, out int h, out Color[] decoded)) return false;
            width = w;
            height = h;
            pixels = decoded;
            return true;
        }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        internal override Object CloneAsset()
        {
            var copy = new Texture2D(width, height, format, false) { name = name };
            copy.pixels = (Color[])pixels.Clone();
            return copy;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// Pivot and pixels per unit are dropped here, while Unity stores them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture?.name ?? "" };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool enabledValue = true;

        public bool enabled { get => enabledValue; set => enabledValue = value; }
        /// <summary>
        /// In Unity this tells whether any camera sees the renderer; here it only means enabled and
        /// active in the hierarchy.
        /// </summary>
        public bool isVisible => enabledValue && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set => shared = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = (Material[])value.Clone(); }

        /// <summary>The renderer's own copy of its first material, made on first use as the engine does.</summary>
        public Material material
        {
            get { MakeOwn(); return sharedMaterial; }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get { MakeOwn(); return sharedMaterials; }
            set => sharedMaterials = value;
        }

        [System.NonSerialized] private bool own;

        private void MakeOwn()
        {
            if (own) return;
            own = true;
            shared = shared.Select(m => m != null ? new Material(m) : null).ToArray();
        }

        /// <summary>The world box around what this renderer draws.</summary>
        public virtual Bounds bounds => WorldBounds(transform, LocalBounds());

        public Bounds localBounds => LocalBounds();

        internal virtual Bounds LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 e = local.extents;
            var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public int positionCount { get => points.Length; set => System.Array.Resize(ref points, value); }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public bool loop { get; set; }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { points = (Vector3[])positions.Clone(); }

        internal override Bounds LocalBounds()
        {
            if (points.Length == 0) return default;
            var b = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points) b.Encapsulate(p);
            return b;
        }

        public override Bounds bounds => useWorldSpace ? LocalBounds() : base.bounds;
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }

    public class ParticleSystemRenderer : Renderer { }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
