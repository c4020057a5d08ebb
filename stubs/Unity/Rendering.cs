// Stand-in for the engine's rendering as data: shaders that declare their properties, materials that keep
// property values, property blocks, renderers, meshes, cameras (Render fills the target texture) and Resources.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        [NonSerialized] private readonly List<(int id, string name, ShaderPropertyType type)> m_properties = new List<(int, string, ShaderPropertyType)>();
        public int renderQueue { get; private set; }

        static Shader()
        {
            var unlit = new[] { ("_BaseColor", ShaderPropertyType.Color), ("_BaseMap", ShaderPropertyType.Texture), ("_Cull", ShaderPropertyType.Float),
                ("_Surface", ShaderPropertyType.Float), ("_Blend", ShaderPropertyType.Float), ("_SrcBlend", ShaderPropertyType.Float),
                ("_DstBlend", ShaderPropertyType.Float), ("_ZWrite", ShaderPropertyType.Float), ("_AlphaClip", ShaderPropertyType.Float) };
            Create("Universal Render Pipeline/Unlit", unlit);
            Create("Universal Render Pipeline/Lit", unlit.Concat(new[] { ("_Metallic", ShaderPropertyType.Range), ("_Smoothness", ShaderPropertyType.Range) }).ToArray());
            Create("Sprites/Default", (int)RenderQueue.Transparent, ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color));
        }

        private Shader() { }

        /// <summary>Stand-in only: a loaded shader with these properties, found by Find and Resources.</summary>
        public static Shader Create(string name, params (string name, ShaderPropertyType type)[] properties) => Create(name, (int)RenderQueue.Geometry, properties);
        public static Shader Create(string name, int renderQueue, params (string name, ShaderPropertyType type)[] properties)
        {
            var s = new Shader { name = name, renderQueue = renderQueue };
            foreach (var (n, t) in properties) s.m_properties.Add((PropertyToID(n), n, t));
            return s;
        }

        public static Shader Find(string name) => s_live.OfType<Shader>().FirstOrDefault(s => s.name == name);

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        public int GetPropertyCount() => m_properties.Count;
        public string GetPropertyName(int propertyIndex) => m_properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_properties[propertyIndex].type;
        public int FindPropertyIndex(string propertyName) => m_properties.FindIndex(p => p.name == propertyName);
        internal ShaderPropertyType? TypeOf(int id)
        {
            int i = m_properties.FindIndex(p => p.id == id);
            return i >= 0 ? m_properties[i].type : null;
        }
    }

    public class Material : Object
    {
        private static Material s_default;
        [SerializeField] private Shader m_shader;
        [SerializeField] private int m_customRenderQueue = -1;
        // Values stay when the shader changes; only the shader decides which properties exist.
        [NonSerialized] private Dictionary<int, object> m_values = new Dictionary<int, object>();
        [NonSerialized] private HashSet<string> m_keywords = new HashSet<string>();
        [NonSerialized] private Dictionary<string, string> m_tags = new Dictionary<string, string>();

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader));
            m_shader = shader;
        }
        public Material(Material source)
        {
            name = source.name;
            m_shader = source.m_shader;
            m_customRenderQueue = source.m_customRenderQueue;
            m_values = new Dictionary<int, object>(source.m_values);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_tags = new Dictionary<string, string>(source.m_tags);
        }

        internal static Material DefaultMaterial => s_default != null ? s_default : s_default = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };

        public Shader shader
        {
            get => m_shader;
            set { m_shader = value; m_customRenderQueue = -1; }
        }
        public int renderQueue
        {
            get => m_customRenderQueue >= 0 ? m_customRenderQueue : m_shader != null ? m_shader.renderQueue : (int)RenderQueue.Geometry;
            set => m_customRenderQueue = value;
        }

        public bool HasProperty(int nameID) => m_shader != null && m_shader.TypeOf(nameID) != null;
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        /// <summary>
        /// A property with no stored value gives white for a shader colour, 0 for a float, a zero
        /// vector and a null texture. Unity takes such values from the defaults that the shader
        /// declares instead.
        /// </summary>
        private object Value(int id) => m_values.TryGetValue(id, out var v) ? v
            : m_shader != null && m_shader.TypeOf(id) == ShaderPropertyType.Color ? (Vector4)Color.white : null;

        public float GetFloat(int nameID) => Value(nameID) is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => m_values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => Value(nameID) is Vector4 v ? v : Vector4.zero;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => m_values[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => GetVector(nameID);
        public Color GetColor(string name) => GetVector(name);
        public void SetColor(int nameID, Color value) => SetVector(nameID, value);
        public void SetColor(string name, Color value) => SetVector(name, value);
        public Texture GetTexture(int nameID) => Value(nameID) as Texture;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => m_values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        private string MainColorName => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        public Color color { get => GetColor(MainColorName); set => SetColor(MainColorName, value); }
        private string MainTextureName => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
        public Texture mainTexture { get => GetTexture(MainTextureName); set => SetTexture(MainTextureName, value); }

        public void SetOverrideTag(string tag, string val) => m_tags[tag] = val;
        /// <summary>
        /// The searchFallbacks argument is ignored here, and only tags set through SetOverrideTag
        /// are found. Unity also returns the tags that the shader itself declares, and it searches
        /// fallback shaders when searchFallbacks is true.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => m_tags.TryGetValue(tag, out var v) && v != "" ? v : defaultValue;

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
        public string[] shaderKeywords => m_keywords.ToArray();

        internal override Object CloneAsset() => new Material(this) { name = name + "(Clone)" };
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        public bool isEmpty => m_values.Count == 0;
        public void Clear() => m_values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_values.Clear();
            if (other != null) foreach (var kv in other.m_values) m_values[kv.Key] = kv.Value;
        }

        public void SetFloat(int nameID, float value) => m_values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_values[nameID] = (Vector4)value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_values.TryGetValue(nameID, out var v) && v is Vector4 c ? c : Color.clear;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_values.TryGetValue(nameID, out var v) ? v as Texture : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        [SerializeField] private Material[] m_Materials = Array.Empty<Material>();
        // The per-renderer copies that material/materials made, by slot.
        [NonSerialized] private Material[] m_instances = Array.Empty<Material>();
        [NonSerialized] private MaterialPropertyBlock m_block;
        [NonSerialized] private readonly Dictionary<int, MaterialPropertyBlock> m_slotBlocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }
        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_Materials);
        }

        private Material Instance(int slot)
        {
            var shared = m_Materials[slot];
            if (shared == null) return null;
            if (m_instances.Length < m_Materials.Length) Array.Resize(ref m_instances, m_Materials.Length);
            if (!ReferenceEquals(m_instances[slot], shared))
                m_Materials[slot] = m_instances[slot] = new Material(shared) { name = shared.name + " (Instance)" };
            return m_Materials[slot];
        }
        public Material material => m_Materials.Length > 0 ? Instance(0) : null;
        public Material[] materials => Enumerable.Range(0, m_Materials.Length).Select(Instance).ToArray();

        private static MaterialPropertyBlock Copy(MaterialPropertyBlock b)
        {
            if (b == null || b.isEmpty) return null;
            var c = new MaterialPropertyBlock();
            c.CopyFrom(b);
            return c;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block = Copy(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var c = Copy(properties);
            if (c == null) m_slotBlocks.Remove(materialIndex);
            else m_slotBlocks[materialIndex] = c;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(m_block);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => dest.CopyFrom(m_slotBlocks.TryGetValue(materialIndex, out var b) ? b : null);
        public bool HasPropertyBlock() => m_block != null || m_slotBlocks.Count > 0;

        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>World-space box around the mesh (a unit box without one).</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                var local = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Mesh BoundsMesh => sharedMesh;
    }
    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer
    {
        public float maxParticleSize = 0.5f;
    }

    public sealed class Mesh : Object
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new Dictionary<PrimitiveType, Mesh>();
        [SerializeField] private Vector3[] m_vertices = Array.Empty<Vector3>();
        [SerializeField] private Vector3[] m_normals = Array.Empty<Vector3>();
        [SerializeField] private int[] m_triangles = Array.Empty<int>();
        public Bounds bounds;

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                value ??= Array.Empty<Vector3>();
                if (m_triangles.Any(i => i >= value.Length))
                {
                    Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                    return;
                }
                if (value.Length != m_vertices.Length) m_normals = Array.Empty<Vector3>();
                m_vertices = (Vector3[])value.Clone();
            }
        }
        public Vector3[] normals
        {
            get => (Vector3[])m_normals.Clone();
            set
            {
                value ??= Array.Empty<Vector3>();
                if (value.Length != 0 && value.Length != m_vertices.Length)
                {
                    Debug.LogError("Mesh.normals is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                    return;
                }
                m_normals = (Vector3[])value.Clone();
            }
        }
        /// <summary>Assigning triangles recalculates the bounds, as the engine does.</summary>
        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            set
            {
                value ??= Array.Empty<int>();
                if (value.Length % 3 != 0 || value.Any(i => i < 0 || i >= m_vertices.Length))
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices or the count is not a multiple of 3.");
                    return;
                }
                m_triangles = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        public void Clear()
        {
            m_vertices = Array.Empty<Vector3>();
            m_normals = Array.Empty<Vector3>();
            m_triangles = Array.Empty<int>();
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>The shared built-in mesh of a primitive: sphere of diameter 1, capsule and cylinder 2 high, cube 1, plane 10, quad 1.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (s_primitives.TryGetValue(type, out var mesh) && mesh != null) return mesh;
            var verts = new List<Vector3>();
            var quads = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    for (int i = 0; i < 8; i++) verts.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                    quads.AddRange(new[] { 0, 2, 6, 4, 1, 5, 7, 3, 0, 4, 5, 1, 2, 3, 7, 6, 0, 1, 3, 2, 4, 6, 7, 5 });
                    break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                    float h = type == PrimitiveType.Plane ? 5f : 0.5f;
                    foreach (var (a, b) in new[] { (-h, -h), (h, -h), (h, h), (-h, h) })
                        verts.Add(type == PrimitiveType.Plane ? new Vector3(a, 0, b) : new Vector3(a, b, 0));
                    quads.AddRange(new[] { 0, 3, 2, 1 });
                    break;
                default:
                    // A body of revolution around Y from (height, radius) rings.
                    var rings = new List<(float y, float r)>();
                    if (type == PrimitiveType.Cylinder) rings.AddRange(new[] { (-1f, 0f), (-1f, 0.5f), (1f, 0.5f), (1f, 0f) });
                    else
                        for (int i = 0; i <= (type == PrimitiveType.Capsule ? 9 : 8); i++)
                        {
                            int j = type == PrimitiveType.Capsule && i > 4 ? i - 1 : i;
                            float ang = Mathf.PI * j / 8f - Mathf.PI / 2f;
                            float shift = type != PrimitiveType.Capsule ? 0f : i <= 4 ? -0.5f : 0.5f;
                            rings.Add((0.5f * Mathf.Sin(ang) + shift, 0.5f * Mathf.Cos(ang)));
                        }
                    const int sides = 12;
                    foreach (var (y, r) in rings)
                        for (int s = 0; s < sides; s++)
                            verts.Add(new Vector3(r * Mathf.Cos(s * 2f * Mathf.PI / sides), y, r * Mathf.Sin(s * 2f * Mathf.PI / sides)));
                    for (int k = 0; k < rings.Count - 1; k++)
                        for (int s = 0; s < sides; s++)
                        {
                            int n = (s + 1) % sides;
                            quads.AddRange(new[] { k * sides + s, (k + 1) * sides + s, (k + 1) * sides + n, k * sides + n });
                        }
                    break;
            }
            var tris = new List<int>();
            for (int q = 0; q < quads.Count; q += 4)
                tris.AddRange(new[] { quads[q], quads[q + 1], quads[q + 2], quads[q], quads[q + 2], quads[q + 3] });
            // These meshes carry only positions and triangles, with no normals or UVs, and the
            // round shapes use just 12 sides. Unity's built-in primitive meshes come with normals
            // and UVs.
            mesh = new Mesh { name = type.ToString(), vertices = verts.ToArray() };
            mesh.triangles = tris.ToArray();
            return s_primitives[type] = mesh;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        [NonSerialized] private Mesh m_instance;

        /// <summary>This filter's own copy of its mesh, made on first use.</summary>
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null) return null;
                if (!ReferenceEquals(m_instance, sharedMesh))
                {
                    var copy = (Mesh)sharedMesh.CloneAsset();
                    copy.name = sharedMesh.name + " Instance";
                    sharedMesh = m_instance = copy;
                }
                return sharedMesh;
            }
            set => sharedMesh = value;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public Color backgroundColor = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0.019607844f);
        public RenderTexture targetTexture;

        /// <summary>Stand-in only: how many times this camera has rendered.</summary>
        public int renderCount { get; private set; }

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main => s_live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy && c.CompareTag("MainCamera"));

        /// <summary>Draws as data: the target texture is filled with the background colour.</summary>
        public void Render()
        {
            renderCount++;
            // No renderer or scene object affects the result, and only the background colour is
            // written. Unity draws the visible renderers over the cleared background. With no
            // target texture, this method only raises renderCount.
            if (targetTexture != null) Array.Fill(targetTexture.Gpu, (Color32)backgroundColor);
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: assets, inactive and hidden ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // The built-in shaders are loaded from the start.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Shader).TypeHandle);
            return Object.s_live.OfType<T>().Where(o => !o.m_destroyed).ToArray();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum TextureDimension { Unknown = -1, None, Any, Tex2D, Tex3D, Cube, Tex2DArray, CubeArray }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}
