// Stand-in for the engine's built-in primitives (UnityEngine.dll): GameObject.CreatePrimitive
// gives an object with a MeshFilter (a simple mesh of the primitive's size), a MeshRenderer with
// the default Standard material, and the fitting collider.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!s_primitiveMeshes.TryGetValue(type, out var mesh) || mesh == null) s_primitiveMeshes[type] = mesh = PrimitiveMesh(type);
            if (s_defaultMaterial == null) s_defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = s_defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // Capsules and cylinders get a MeshCollider over their box mesh here, while Unity
                // gives both a CapsuleCollider; planes and quads get a MeshCollider in both.
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        /// <summary>A quad (1 by 1, facing -z), a plane (10 by 10, facing up) or, for the solids, a
        /// box of the primitive's size (a capsule and a cylinder are 2 high).</summary>
        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            var mesh = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Quad || type == PrimitiveType.Plane)
            {
                bool quad = type == PrimitiveType.Quad;
                float h = quad ? 0.5f : 5f;
                mesh.vertices = quad
                    ? new[] { new Vector3(-h, -h, 0f), new Vector3(h, -h, 0f), new Vector3(-h, h, 0f), new Vector3(h, h, 0f) }
                    : new[] { new Vector3(-h, 0f, -h), new Vector3(h, 0f, -h), new Vector3(-h, 0f, h), new Vector3(h, 0f, h) };
                Vector3 n = quad ? Vector3.back : Vector3.up;
                mesh.normals = new[] { n, n, n, n };
                mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                mesh.triangles = quad ? new[] { 0, 3, 1, 3, 0, 2 } : new[] { 0, 2, 3, 3, 1, 0 };
                return mesh;
            }
            float y = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? 1f : 0.5f;
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -y : y, (i & 4) == 0 ? -0.5f : 0.5f);
            mesh.vertices = v;
            var normals = new Vector3[8];
            for (int i = 0; i < 8; i++) normals[i] = v[i].normalized;
            mesh.normals = normals;
            mesh.triangles = new[]
            {
                0, 2, 3, 3, 1, 0,   4, 5, 7, 7, 6, 4,   0, 4, 6, 6, 2, 0,
                1, 3, 7, 7, 5, 1,   0, 1, 5, 5, 4, 0,   2, 6, 7, 7, 3, 2,
            };
            return mesh;
        }
    }
}
