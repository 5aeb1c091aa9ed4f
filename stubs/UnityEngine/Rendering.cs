// Stand-in for the engine's rendering objects (UnityEngine.dll): shaders that know their
// properties, materials that hold their values, meshes, renderers, lights, render settings and
// cameras. There is no renderer: Camera.Render fills its target texture with the camera's
// background colour.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap",
                "_Parallax", "_ParallaxMap", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailAlbedoMap", "_DetailNormalMap",
                "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Diffuse"] = new[] { "_Color", "_MainTex" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color", "PixelSnap", "_AlphaTex" },
            ["UI/Default"] = new[] { "_MainTex", "_Color", "_Stencil", "_ColorMask", "_UseUIAlphaClip" },
        };
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        internal string[] m_properties = new string[0];

        Shader() { }

        /// <summary>A loaded shader of that name, else the built-in one, else null.</summary>
        public static Shader Find(string name)
        {
            var live = Live.OfType<Shader>().FirstOrDefault(s => s.name == name);
            if (live != null || name == null || !BuiltIn.TryGetValue(name, out var props)) return live;
            return new Shader { name = name, m_properties = props };
        }

        internal bool Has(string property) => Array.IndexOf(m_properties, property) >= 0;

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name ?? "", out int id)) s_ids[name ?? ""] = id = s_ids.Count + 1;
            return id;
        }

        /// <summary>Without a renderer no shader reads a global colour, so none is kept.</summary>
        public static void SetGlobalColor(int nameID, Color value) { }
    }

    public class Material : Object
    {
        // Lists rather than a dictionary, so Instantiate copies them instead of sharing them.
        List<string> m_names = new List<string>();
        List<object> m_values = new List<object>();
        List<string> m_keywords = new List<string>();

        Material() { }

        public Material(Shader shader)
        {
            this.shader = shader;
            if (shader != null && shader.Has("_Color")) SetColor("_Color", Color.white);
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_names = new List<string>(source.m_names);
            m_values = new List<object>(source.m_values);
            m_keywords = new List<string>(source.m_keywords);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => shader != null && shader.Has(name);

        object Get(string name) { int i = m_names.IndexOf(name); return i >= 0 ? m_values[i] : null; }
        void Set(string name, object value)
        {
            int i = m_names.IndexOf(name);
            if (i >= 0) m_values[i] = value;
            else { m_names.Add(name); m_values.Add(value); }
        }

        public void SetColor(string name, Color value) => Set(name, value);
        public Color GetColor(string name) => Get(name) is Color c ? c : Color.clear;
        public void SetTexture(string name, Texture value) => Set(name, value);
        public Texture GetTexture(string name) => Get(name) as Texture;
        public void SetInt(string name, int value) => Set(name, value);

        public void EnableKeyword(string keyword) { if (!m_keywords.Contains(keyword)) m_keywords.Add(keyword); }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            lo = new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z));
            hi = new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z));
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }
    }

    public class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        Vector2[] m_uv = new Vector2[0];
        int[] m_triangles = new int[0];

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set { if (indexFormat == IndexFormat.UInt32 || value.Length <= 65535 || Error("Mesh.vertices is too large for 16-bit indices")) m_vertices = (Vector3[])value.Clone(); }
        }

        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set { if (Fits(value.Length, "normals")) m_normals = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set { if (Fits(value.Length, "uv")) m_uv = (Vector2[])value.Clone(); } }

        /// <summary>Setting the triangles recalculates the bounds, as the engine does.</summary>
        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            set
            {
                if (value.Length % 3 != 0 || value.Any(i => i < 0 || i >= m_vertices.Length)) { Error("Failed setting triangles: indices out of bounds"); return; }
                m_triangles = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        bool Fits(int length, string what) => length == 0 || length == m_vertices.Length || Error("Mesh." + what + " needs as many entries as Mesh.vertices");
        static bool Error(string message) { Debug.LogError(message); return false; }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default(Bounds); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }

        /// <summary>
        /// Only a setter exists in this stub. Unity also has a getter, which gives the renderer its
        /// own copy of the shared material on first read.
        /// </summary>
        public Material material
        {
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0.019607844f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => Live.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        /// <summary>Draws into the target texture: with no renderer, the clear is all there is (the
        /// sky is the background colour). Depth-only and no clear leave the pixels.</summary>
        public void Render()
        {
            if (targetTexture != null && (clearFlags == CameraClearFlags.Skybox || clearFlags == CameraClearFlags.SolidColor))
                targetTexture.Fill(backgroundColor);
        }
    }
}
