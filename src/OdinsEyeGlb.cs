/*
 * Loads a camera model and a console model from binary glTF files on disk and turns them into
 * Unity meshes under prefabs the caller passes in. Each public Attach call resolves a file path,
 * splits the file into its JSON and binary chunks, and hands both to a builder. The builder
 * deserializes the JSON into the private data classes, makes one material per glTF material with
 * per-call texture caching, and reads vertex, normal, UV and index data straight out of the binary
 * chunk. Each mesh becomes its own child object built from its first primitive. The camera builder
 * splits parts between a fixed base and a pivot carrying a disabled Camera, while the console
 * builder scales its parts and adds a screen quad and two point lights; failures are logged and
 * reported as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace OdinsEye
{
    /// <summary>
    /// Holds no instance state; the constants below fix where the camera head hinges and how base
    /// parts sit, and only the camera builder reads them.
    /// </summary>
    public static class OdinsEyeGlb
    {
        /// <summary>
        /// Hinge point in the model's own coordinates; head vertices are shifted by it so
        /// HeadPivot's origin is the hinge, and rotating the pivot turns the head about that point.
        /// </summary>
        private const float HingeRawX = 0.026f;
        private const float HingeRawY = 0.611f;
        private const float HingeRawZ = 0.0f;
        /// <summary>
        /// Added to the raw x of base vertices, which becomes holder z after the axis swap; with it
        /// the raw hinge (0.026, 0.611, 0) lands at holder (0, 0.611, 0.356), the spot HeadPivot is
        /// placed at, so head and base meet at rest.
        /// </summary>
        private const float WallOffsetZ = 0.33f;
        /// <summary>
        /// Mesh indices, by position in the glTF meshes array, whose parts go under HeadPivot;
        /// every other mesh index goes under StaticBase.
        /// </summary>
        private static readonly HashSet<int> HeadParts = new HashSet<int> { 1, 4, 8, 12, 13, 14, 15, 16, 17, 19, 21, 23, 24 };

        // Path resolution
        public static string ResolveModelPath()
        {
            // Candidates are tried in order and the first existing file wins; a null plugin
            // directory collapses to an empty string, so Path.Combine yields the bare file name,
            // which resolves against the process working directory.
            string[] paths = {
                Path.Combine(OdinsEyePlugin.PluginDirectory ?? "", "cam.glb"),
                Path.Combine(Paths.PluginPath ?? "", "ELVOTIA-OdinsEye", "cam.glb"),
                Path.Combine(Paths.PluginPath ?? "", "OdinsEye", "cam.glb"),
                Path.Combine(Paths.PluginPath ?? "", "cam.glb"),
                "C:\\Users\\melbero\\Documents\\MelvoVia\\OdinsEye\\cam.glb"
            };
            foreach (var p in paths)
            {
                if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
            }
            // Null makes AttachModel log a warning and return false.
            return null;
        }

        public static string ResolveConsoleModelPath()
        {
            // Same search order as ResolveModelPath, for the console file.
            string[] paths = {
                Path.Combine(OdinsEyePlugin.PluginDirectory ?? "", "console.glb"),
                Path.Combine(Paths.PluginPath ?? "", "ELVOTIA-OdinsEye", "console.glb"),
                Path.Combine(Paths.PluginPath ?? "", "OdinsEye", "console.glb"),
                Path.Combine(Paths.PluginPath ?? "", "console.glb"),
                "C:\\Users\\melbero\\Documents\\MelvoVia\\OdinsEye\\console.glb"
            };
            foreach (var p in paths)
            {
                if (!string.IsNullOrEmpty(p) && File.Exists(p)) return p;
            }
            // Null makes AttachConsoleModel log a warning and return false.
            return null;
        }

        // GLB parser
        private static bool ExtractGlbChunks(string glbPath, out string json, out byte[] binData)
        {
            // Both outs are cleared first so every false return leaves them null, as out
            // parameters must be assigned on every path.
            json = null;
            binData = null;
            if (string.IsNullOrEmpty(glbPath) || !File.Exists(glbPath)) return false;
            try
            {
                var bytes = File.ReadAllBytes(glbPath);
                // Twenty bytes covers the 12-byte header plus one 8-byte chunk header; the first
                // four bytes must match the expected file signature or the file is rejected.
                if (bytes.Length < 20 || BitConverter.ToUInt32(bytes, 0) != 0x46546C67)
                {
                    OdinsEyePlugin.Log.LogError($"Odin's Eye: {Path.GetFileName(glbPath)} is not a valid GLB file.");
                    return false;
                }

                // Chunks begin right after the 12-byte file header.
                int offset = 12;
                while (offset < bytes.Length)
                {
                    // Rounds up to the next multiple of four so each chunk header starts aligned;
                    // for example 13 becomes 16 while 16 stays 16.
                    offset = (offset + 3) & ~3;
                    // Stops when fewer than eight bytes remain, too few for a length and type
                    // pair; trailing bytes are ignored.
                    if (offset + 8 > bytes.Length) break;
                    uint cLen = BitConverter.ToUInt32(bytes, offset);
                    uint cType = BitConverter.ToUInt32(bytes, offset + 4);
                    offset += 8;
                    // Only two chunk types are kept, one decoded as UTF-8 JSON text and one copied
                    // out as raw bytes; any other chunk is stepped over by its length. A length
                    // running past the end of the file makes the read throw, and the catch turns
                    // that into a false return.
                    if (cType == 0x4E4F534A)
                        json = System.Text.Encoding.UTF8.GetString(bytes, offset, (int)cLen);
                    else if (cType == 0x004E4942)
                    {
                        binData = new byte[cLen];
                        Buffer.BlockCopy(bytes, offset, binData, 0, (int)cLen);
                    }
                    offset += (int)cLen;
                }
                // Succeeds only when both a non-empty JSON chunk and a binary chunk were found; a
                // later chunk of the same type overwrites an earlier one.
                return !string.IsNullOrEmpty(json) && binData != null;
            }
            catch (Exception ex)
            {
                OdinsEyePlugin.Log.LogError($"Odin's Eye: error reading GLB {glbPath}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a model was built; a null prefab, a missing file or an unreadable
        /// file gives false, and any exception while building is logged with its stack trace
        /// instead of escaping.
        /// </summary>
        public static bool AttachModel(GameObject camPrefab)
        {
            if (camPrefab == null) return false;
            var path = ResolveModelPath();
            if (string.IsNullOrEmpty(path)) { OdinsEyePlugin.Log.LogWarning("Odin's Eye: cam.glb not found, using fallback visual."); return false; }
            try
            {
                if (!ExtractGlbChunks(path, out string json, out byte[] binData)) { OdinsEyePlugin.Log.LogError("Odin's Eye: Failed to extract JSON/BIN from cam.glb."); return false; }
                return BuildModelHierarchy(camPrefab, json, binData);
            }
            catch (Exception ex) { OdinsEyePlugin.Log.LogError("Odin's Eye: exception building cam model: " + ex); return false; }
        }

        /// <summary>
        /// Mirrors AttachModel for the console, with the same false-on-failure contract.
        /// </summary>
        public static bool AttachConsoleModel(GameObject consolePrefab)
        {
            if (consolePrefab == null) return false;
            var path = ResolveConsoleModelPath();
            if (string.IsNullOrEmpty(path)) { OdinsEyePlugin.Log.LogWarning("Odin's Eye: console.glb not found, using fallback visual."); return false; }
            try
            {
                if (!ExtractGlbChunks(path, out string json, out byte[] binData)) { OdinsEyePlugin.Log.LogError("Odin's Eye: Failed to extract JSON/BIN from console.glb."); return false; }
                return BuildConsoleHierarchy(consolePrefab, json, binData);
            }
            catch (Exception ex) { OdinsEyePlugin.Log.LogError("Odin's Eye: exception building console model: " + ex); return false; }
        }

        /// <summary>
        /// Unlike the camera builder, this one rejects an empty meshes array; all parts share one
        /// holder and keep the file's axes, only scaled.
        /// </summary>
        private static bool BuildConsoleHierarchy(GameObject consolePrefab, string json, byte[] binData)
        {
            var root = JsonConvert.DeserializeObject<GLTFRoot>(json);
            if (root == null || root.meshes == null || root.meshes.Length == 0) { OdinsEyePlugin.Log.LogError("Odin's Eye: failed to deserialize GLTF from console.glb."); return false; }

            Shader shader = FindPieceShader();
            // Missing top-level arrays become empty ones, so the index range checks below fail
            // cleanly instead of hitting null.
            GLTFBufferView[] bufferViews = root.bufferViews ?? new GLTFBufferView[0];
            GLTFAccessor[] accessors = root.accessors ?? new GLTFAccessor[0];
            GLTFImage[] images = root.images ?? new GLTFImage[0];
            GLTFTexture[] textures = root.textures ?? new GLTFTexture[0];
            GLTFMaterial[] gmats = root.materials ?? new GLTFMaterial[0];

            // Caches textures by image index for this one build, so materials sharing an image
            // reuse one Texture2D.
            Dictionary<int, Texture2D> texCache = new Dictionary<int, Texture2D>();
            // Copies an image's encoded bytes out of its buffer view and decodes them with
            // LoadImage, which replaces the 2x2 placeholder size with the real dimensions. An
            // out-of-range index, a view running past the binary chunk, or a decode failure yields
            // null; a failed texture is destroyed rather than cached, so a later request decodes
            // again.
            Func<int, Texture2D> loadImageFunc = (imgIdx) => {
                if (imgIdx < 0 || imgIdx >= images.Length) return null;
                if (texCache.TryGetValue(imgIdx, out Texture2D ex)) return ex;
                var img = images[imgIdx];
                if (img.bufferView < 0 || img.bufferView >= bufferViews.Length) return null;
                var bv = bufferViews[img.bufferView];
                if (bv.byteOffset + bv.byteLength > binData.Length) return null;
                var imgData = new byte[bv.byteLength];
                Buffer.BlockCopy(binData, bv.byteOffset, imgData, 0, bv.byteLength);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (tex.LoadImage(imgData))
                {
                    tex.wrapMode = TextureWrapMode.Repeat; tex.filterMode = FilterMode.Bilinear;
                    texCache[imgIdx] = tex; return tex;
                }
                GameObject.Destroy(tex); return null;
            };

            // mats is indexed like the glTF materials array, so a primitive's material index can
            // be used on it directly.
            Material[] mats = new Material[gmats.Length];
            for (int m = 0; m < gmats.Length; m++)
            {
                var gm = gmats[m];
                var mat = new Material(shader);
                mat.name = gm.name ?? $"ConsoleMat_{m}";
                if (gm.pbrMetallicRoughness != null && gm.pbrMetallicRoughness.baseColorTexture != null)
                {
                    int texIdx = gm.pbrMetallicRoughness.baseColorTexture.index;
                    if (texIdx >= 0 && texIdx < textures.Length)
                    {
                        int imgIdx = textures[texIdx].source;
                        Texture2D tex = loadImageFunc(imgIdx);
                        if (tex != null)
                        {
                            mat.mainTexture = tex;
                            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
                        }
                    }
                }
                // A normal map is applied only if the shader has a _BumpMap slot, and the
                // _NORMALMAP keyword is enabled alongside so shaders that branch on it use the
                // map.
                if (gm.normalTexture != null && gm.normalTexture.index >= 0 && gm.normalTexture.index < textures.Length)
                {
                    int imgIdx = textures[gm.normalTexture.index].source;
                    Texture2D ntex = loadImageFunc(imgIdx);
                    if (ntex != null && mat.HasProperty("_BumpMap"))
                    {
                        mat.SetTexture("_BumpMap", ntex);
                        mat.EnableKeyword("_NORMALMAP");
                    }
                }
                mats[m] = mat;
            }

            GameObject holder = new GameObject("OdinsEyeConsoleModel");
            holder.transform.SetParent(consolePrefab.transform, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;

            // Only the first primitive of each mesh is built; meshes without usable positions are
            // skipped without leaving an object, so Part_ names keep the glTF mesh index.
            for (int meshIdx = 0; meshIdx < root.meshes.Length; meshIdx++)
            {
                var gltfMesh = root.meshes[meshIdx];
                if (gltfMesh.primitives == null || gltfMesh.primitives.Length == 0) continue;
                var prim = gltfMesh.primitives[0];
                if (prim.attributes == null || prim.attributes.POSITION < 0 || prim.attributes.POSITION >= accessors.Length) continue;
                Vector3[] vertices = ReadVec3Accessor(accessors[prim.attributes.POSITION], bufferViews, binData);
                if (vertices == null || vertices.Length == 0) continue;
                Vector3[] normals = prim.attributes.NORMAL >= 0 && prim.attributes.NORMAL < accessors.Length ? ReadVec3Accessor(accessors[prim.attributes.NORMAL], bufferViews, binData) : null;
                Vector2[] uvs = prim.attributes.TEXCOORD_0 >= 0 && prim.attributes.TEXCOORD_0 < accessors.Length ? ReadVec2Accessor(accessors[prim.attributes.TEXCOORD_0], bufferViews, binData) : null;
                int[] indices = prim.indices >= 0 && prim.indices < accessors.Length ? ReadIndicesAccessor(accessors[prim.indices], bufferViews, binData) : null;

                // Uniform scale applied to positions only, since normals are directions; a vertex
                // at (0.2, 0.4, -0.1) becomes (0.27, 0.54, -0.135).
                const float scale = 1.35f;
                Vector3[] worldVertices = new Vector3[vertices.Length];
                Vector3[] worldNormals = new Vector3[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                {
                    worldVertices[i] = vertices[i] * scale;
                    // Vertices without a matching normal fall back to straight up rather than
                    // zero.
                    worldNormals[i] = normals != null && i < normals.Length ? normals[i] : Vector3.up;
                }

                var mesh = new Mesh();
                mesh.name = $"ConsolePart_{meshIdx}";
                // 32-bit indices let a part exceed the 65535-vertex limit of Unity's default
                // 16-bit format.
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.vertices = worldVertices;
                mesh.normals = worldNormals;
                // UVs are applied only when there is exactly one per vertex, as Unity requires.
                if (uvs != null && uvs.Length == worldVertices.Length) mesh.uv = uvs;
                // Without an index accessor the mesh gets vertices but no triangles and draws
                // nothing.
                if (indices != null)
                {
                    int[] tris = new int[indices.Length];
                    // Swapping the second and third index of each triangle reverses its winding,
                    // which decides the side Unity treats as the front face; (0, 1, 2) becomes (0,
                    // 2, 1).
                    for (int i = 0; i < indices.Length; i += 3)
                    {
                        tris[i] = indices[i]; tris[i + 1] = indices[i + 2]; tris[i + 2] = indices[i + 1];
                    }
                    mesh.triangles = tris;
                }
                mesh.RecalculateBounds();

                GameObject child = new GameObject($"Part_{meshIdx}");
                child.transform.SetParent(holder.transform, false);
                child.transform.localPosition = Vector3.zero;
                child.transform.localRotation = Quaternion.identity;
                var mf = child.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
                var mr = child.AddComponent<MeshRenderer>();
                // An invalid or missing material index gets a fresh untextured material, one per
                // such part rather than a shared one.
                Material mApply = prim.material >= 0 && prim.material < mats.Length && mats[prim.material] != null ? mats[prim.material] : new Material(shader);
                mr.sharedMaterial = mApply;
            }

            // Injected procedural scrying screen backing quad mounted inside the plate cutout
            var screenQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            screenQuad.name = "ScryingScreenQuad";
            screenQuad.transform.SetParent(holder.transform, false);
            // The primitive comes with a collider; DestroyImmediate removes it at once, so the
            // quad takes no part in physics even within this frame.
            UnityEngine.Object.DestroyImmediate(screenQuad.GetComponent<Collider>());
            // Position, tilt and size are in holder space, which is the console's scaled model
            // space; 0.48 by 0.36 gives the quad a 4:3 shape.
            screenQuad.transform.localPosition = new Vector3(-0.18495f, 0.53055f, -0.221f);
            screenQuad.transform.localRotation = Quaternion.Euler(-24.9f, 180f, 0f);
            screenQuad.transform.localScale = new Vector3(0.48f, 0.36f, 1f);
            // An unlit shader shows whatever texture is later assigned at full brightness; the
            // piece shader is used only if the unlit one cannot be found.
            var screenMat = new Material(Shader.Find("Unlit/Texture") ?? shader) { name = "ScryingScreenMat", color = Color.white };
            screenQuad.GetComponent<MeshRenderer>().sharedMaterial = screenMat;

            // Add interior glow lights to illuminate the interior
            var glowGo = new GameObject("ScreenGlowLight");
            glowGo.transform.SetParent(holder.transform, false);
            // Same x and y as the screen quad, 0.145 further along negative z.
            glowGo.transform.localPosition = new Vector3(-0.18495f, 0.53055f, -0.366f);
            var glowLight = glowGo.AddComponent<Light>();
            glowLight.type = LightType.Point;
            glowLight.color = new Color(0.35f, 0.75f, 1.0f);
            glowLight.intensity = 0.5f;
            glowLight.range = 1.30f;
            glowLight.shadows = LightShadows.None;

            // A second, orange light on the positive-x side; at intensity 0.85 it is stronger than
            // the screen glow's 0.5 and reaches slightly farther.
            var gaugeGlowGo = new GameObject("GaugeGlowLight");
            gaugeGlowGo.transform.SetParent(holder.transform, false);
            gaugeGlowGo.transform.localPosition = new Vector3(0.3321f, 0.47655f, -0.01215f);
            var gaugeGlowLight = gaugeGlowGo.AddComponent<Light>();
            gaugeGlowLight.type = LightType.Point;
            gaugeGlowLight.color = new Color(1f, 0.42f, 0.05f);
            gaugeGlowLight.intensity = 0.85f;
            gaugeGlowLight.range = 1.40f;
            gaugeGlowLight.shadows = LightShadows.None;

            OdinsEyePlugin.Log.LogInfo("Odin's Eye: successfully built 3D console model from console.glb!");
            return true;
        }

        /// <summary>
        /// Builds under the camera prefab a holder with two branches, StaticBase for fixed parts
        /// and HeadPivot for head parts plus the sensor Camera, so rotating HeadPivot moves the
        /// head and its view together. An empty meshes array still returns true, with no parts
        /// built.
        /// </summary>
        private static bool BuildModelHierarchy(GameObject camPrefab, string json, byte[] binData)
        {
            var root = JsonConvert.DeserializeObject<GLTFRoot>(json);
            if (root == null || root.meshes == null) { OdinsEyePlugin.Log.LogError("Odin's Eye: failed to deserialize GLTF from cam.glb."); return false; }

            Shader shader = FindPieceShader();
            // Same empty-array defaults as the console builder.
            GLTFBufferView[] bufferViews = root.bufferViews ?? new GLTFBufferView[0];
            GLTFAccessor[] accessors = root.accessors ?? new GLTFAccessor[0];
            GLTFImage[] images = root.images ?? new GLTFImage[0];
            GLTFTexture[] textures = root.textures ?? new GLTFTexture[0];
            GLTFMaterial[] gmats = root.materials ?? new GLTFMaterial[0];

            // Load Materials
            Dictionary<int, Texture2D> texCache = new Dictionary<int, Texture2D>();
            Func<int, Texture2D> loadImageFunc = (imgIdx) => {
                if (imgIdx < 0 || imgIdx >= images.Length) return null;
                if (texCache.TryGetValue(imgIdx, out Texture2D existing)) return existing;
                var img = images[imgIdx];
                if (img.bufferView < 0 || img.bufferView >= bufferViews.Length) return null;
                var bv = bufferViews[img.bufferView];
                if (bv.byteOffset + bv.byteLength > binData.Length) return null;
                var imgData = new byte[bv.byteLength];
                Buffer.BlockCopy(binData, bv.byteOffset, imgData, 0, bv.byteLength);
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (tex.LoadImage(imgData)) { tex.wrapMode = TextureWrapMode.Repeat; tex.filterMode = FilterMode.Bilinear; texCache[imgIdx] = tex; return tex; }
                GameObject.Destroy(tex); return null;
            };

            Material[] mats = new Material[gmats.Length];
            for (int m = 0; m < gmats.Length; m++)
            {
                var gm = gmats[m];
                var mat = new Material(shader);
                mat.name = gm.name ?? $"Mat_{m}";
                if (gm.pbrMetallicRoughness != null && gm.pbrMetallicRoughness.baseColorTexture != null)
                {
                    int texIdx = gm.pbrMetallicRoughness.baseColorTexture.index;
                    if (texIdx >= 0 && texIdx < textures.Length)
                    {
                        int imgIdx = textures[texIdx].source;
                        Texture2D tex = loadImageFunc(imgIdx);
                        if (tex != null) { mat.mainTexture = tex; if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex); }
                    }
                }
                // EmVisor (material 15) special Nordic glow
                if (m == 15)
                {
                    // Material index 15 gets an HDR emission colour, (0.18, 0.70, 1.0) times 1.8
                    // giving about (0.32, 1.26, 1.8), with the base texture reused as the emission
                    // map so the glow follows its pattern; a file with fewer than 16 materials
                    // never reaches this branch.
                    mat.EnableKeyword("_EMISSION");
                    Color emColor = new Color(0.18f, 0.70f, 1.0f) * 1.8f;
                    if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", emColor);
                    if (mat.HasProperty("_EmissionMap") && mat.mainTexture != null) mat.SetTexture("_EmissionMap", mat.mainTexture);
                }
                mats[m] = mat;
            }

            // Build Holder
            GameObject holder = new GameObject("OdinsEyeCameraModel");
            holder.transform.SetParent(camPrefab.transform, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;

            // StaticBase sits at the holder origin, so the base vertex positions computed below
            // are holder positions directly.
            GameObject fixedBase = new GameObject("StaticBase");
            fixedBase.transform.SetParent(holder.transform, false);
            fixedBase.transform.localPosition = Vector3.zero;
            fixedBase.transform.localRotation = Quaternion.identity;

            // HeadPivot goes here so head parts, stored relative to the hinge, appear exactly
            // where the base transform would have put them.
            Vector3 hingeTarget = new Vector3(0f, HingeRawY, 0.356f);

            GameObject headPivot = new GameObject("HeadPivot");
            headPivot.transform.SetParent(holder.transform, false);
            headPivot.transform.localPosition = hingeTarget;
            headPivot.transform.localRotation = Quaternion.identity;

            // Attach actual Unity Surveillance Camera sensor as child of HeadPivot lens!
            var sensorGo = new GameObject("SurveillanceSensor");
            sensorGo.transform.SetParent(headPivot.transform, false);
            // Offset from the hinge in pivot space, so the sensor orbits with the head when
            // HeadPivot turns.
            sensorGo.transform.localPosition = new Vector3(0f, 0.134f, 0.325f);
            sensorGo.transform.localRotation = Quaternion.identity;
            var cam = sensorGo.AddComponent<Camera>();
            cam.enabled = false; // disabled until active, to save resources!
            cam.nearClipPlane = 0.15f;
            cam.farClipPlane = 80.0f;
            cam.fieldOfView = 60f;
            cam.clearFlags = CameraClearFlags.Skybox;

            // Same accessor reading as the console builder; what differs is where each part is
            // parented and the axis change applied to it.
            for (int meshIdx = 0; meshIdx < root.meshes.Length; meshIdx++)
            {
                var gltfMesh = root.meshes[meshIdx];
                if (gltfMesh.primitives == null || gltfMesh.primitives.Length == 0) continue;
                var prim = gltfMesh.primitives[0];
                if (prim.attributes == null || prim.attributes.POSITION < 0 || prim.attributes.POSITION >= accessors.Length) continue;
                Vector3[] vertices = ReadVec3Accessor(accessors[prim.attributes.POSITION], bufferViews, binData);
                if (vertices == null || vertices.Length == 0) continue;
                Vector3[] normals = prim.attributes.NORMAL >= 0 && prim.attributes.NORMAL < accessors.Length ? ReadVec3Accessor(accessors[prim.attributes.NORMAL], bufferViews, binData) : null;
                Vector2[] uvs = prim.attributes.TEXCOORD_0 >= 0 && prim.attributes.TEXCOORD_0 < accessors.Length ? ReadVec2Accessor(accessors[prim.attributes.TEXCOORD_0], bufferViews, binData) : null;
                int[] indices = prim.indices >= 0 && prim.indices < accessors.Length ? ReadIndicesAccessor(accessors[prim.indices], bufferViews, binData) : null;

                bool isHead = HeadParts.Contains(meshIdx);
                // Head parts go under HeadPivot and everything else under StaticBase, which
                // decides which vertex transform below applies.
                Transform parentTx = isHead ? headPivot.transform : fixedBase.transform;

                Vector3[] worldVertices = new Vector3[vertices.Length];
                Vector3[] worldNormals = new Vector3[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 v = vertices[i];
                    if (isHead)
                    {
                        // Head vertices are made relative to the hinge, then given the same axis
                        // turn as the base: raw (0.126, 0.711, 0.05) gives offsets (0.1, 0.1,
                        // 0.05) and ends at (-0.05, 0.1, 0.1) under HeadPivot.
                        float wx = (v.x - HingeRawX);
                        float wy = (v.y - HingeRawY);
                        float wz = (v.z - HingeRawZ);
                        worldVertices[i] = new Vector3(-wz, wy, wx);
                    }
                    else
                    {
                        // Base vertices get a quarter turn about the vertical axis, (x, y, z) to
                        // (-z, y, x), plus WallOffsetZ along the new z: raw (0.1, 0.2, 0.3)
                        // becomes (-0.3, 0.2, 0.43).
                        worldVertices[i] = new Vector3(-v.z, v.y, v.x + WallOffsetZ);
                    }

                    if (normals != null && i < normals.Length)
                    {
                        Vector3 n = normals[i];
                        // Normals take the same quarter turn but no offset, since offsets do not
                        // apply to directions.
                        worldNormals[i] = new Vector3(-n.z, n.y, n.x);
                    }
                    else worldNormals[i] = Vector3.up;
                }

                var mesh = new Mesh();
                mesh.name = $"PartMesh_{meshIdx}";
                // Unlike console parts, the index format is left at Unity's default here.
                mesh.vertices = worldVertices;
                mesh.normals = worldNormals;
                if (uvs != null && uvs.Length == worldVertices.Length) mesh.uv = uvs;
                if (indices != null)
                {
                    int[] tris = new int[indices.Length];
                    // Same winding reversal as the console builder.
                    for (int i = 0; i < indices.Length; i += 3) { tris[i] = indices[i]; tris[i+1] = indices[i+2]; tris[i+2] = indices[i+1]; }
                    mesh.triangles = tris;
                }
                mesh.RecalculateBounds();

                GameObject child = new GameObject($"Part_{meshIdx}");
                // Placement is already baked into the vertices, so each part sits at its parent's
                // origin with no rotation.
                child.transform.SetParent(parentTx, false);
                child.transform.localPosition = Vector3.zero;
                child.transform.localRotation = Quaternion.identity;
                var mf = child.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
                var mr = child.AddComponent<MeshRenderer>();
                Material mApply = prim.material >= 0 && prim.material < mats.Length && mats[prim.material] != null ? mats[prim.material] : new Material(shader);
                mr.sharedMaterial = mApply;
            }

            OdinsEyePlugin.Log.LogInfo("Odin's Eye: successfully built 3D camera model from cam.glb!");
            return true;
        }

        /// <summary>
        /// Looks shaders up by name in preference order, then scans every loaded shader for those
        /// names, then takes the first loaded shader with any name, and only then tries two
        /// built-in names; it can still return null if none resolve. Exceptions from the scan are
        /// swallowed so lookup falls through to the last step.
        /// </summary>
        public static Shader FindPieceShader()
        {
            Shader s = Shader.Find("Custom/Piece") ?? Shader.Find("Custom/StaticObject") ?? Shader.Find("Standard");
            if (s != null) return s;
            // Search cached shaders
            try
            {
                foreach (var x in Resources.FindObjectsOfTypeAll<Shader>()) if (x.name == "Custom/Piece" || x.name == "Custom/StaticObject" || x.name == "Standard") return x;
                foreach (var x in Resources.FindObjectsOfTypeAll<Shader>()) if (x != null && !string.IsNullOrEmpty(x.name)) return x;
            }
            catch {}
            return Shader.Find("Diffuse") ?? Shader.Find("Unlit/Texture");
        }

        /// <summary>
        /// The shader a screen surface shows a render texture with: unlit, so the picture is not
        /// darkened by the scene's light. Falls back to the piece shader's lookup.
        /// </summary>
        public static Shader FindScreenShader()
        {
            return Shader.Find("Unlit/Texture") ?? FindPieceShader();
        }

        /// <summary>
        /// Reads count three-float vectors starting at the view offset plus the accessor offset,
        /// with a zero byteStride meaning tightly packed at 12 bytes; with view offset 100 and
        /// accessor offset 24, element 2 starts at byte 148. Elements past the end of the binary
        /// chunk stay zero instead of throwing.
        /// </summary>
        private static Vector3[] ReadVec3Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length) return null;
            var bv = bufferViews[accessor.bufferView];
            int base_ = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            int stride = bv.byteStride > 0 ? bv.byteStride : 12;
            Vector3[] r = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                int o = base_ + i * stride;
                if (o + 12 <= binData.Length)
                    r[i] = new Vector3(BitConverter.ToSingle(binData, o), BitConverter.ToSingle(binData, o + 4), BitConverter.ToSingle(binData, o + 8));
            }
            return r;
        }

        private static Vector2[] ReadVec2Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length) return null;
            var bv = bufferViews[accessor.bufferView];
            int base_ = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            // Default 8-byte stride for two packed floats.
            int stride = bv.byteStride > 0 ? bv.byteStride : 8;
            Vector2[] r = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                int o = base_ + i * stride;
                if (o + 8 <= binData.Length)
                {
                    float u = BitConverter.ToSingle(binData, o);
                    float v = BitConverter.ToSingle(binData, o + 4);
                    // V is flipped because glTF puts the texture origin at the top left and Unity
                    // at the bottom left; v = 0.25 becomes 0.75.
                    r[i] = new Vector2(u, 1f - v);
                }
            }
            return r;
        }

        /// <summary>
        /// The component type picks the element width: the three branches read 16-bit, 32-bit and
        /// 8-bit unsigned values. Any other type returns count zeros, and out-of-range elements
        /// also stay zero.
        /// </summary>
        private static int[] ReadIndicesAccessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length) return null;
            var bv = bufferViews[accessor.bufferView];
            int base_ = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            int[] r = new int[count];
            if (accessor.componentType == 5123)
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 2;
                for (int i = 0; i < count; i++) { int o = base_ + i * stride; if (o + 2 <= binData.Length) r[i] = BitConverter.ToUInt16(binData, o); }
            }
            else if (accessor.componentType == 5125)
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 4;
                for (int i = 0; i < count; i++) { int o = base_ + i * stride; if (o + 4 <= binData.Length) r[i] = (int)BitConverter.ToUInt32(binData, o); }
            }
            else if (accessor.componentType == 5121)
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 1;
                for (int i = 0; i < count; i++) { int o = base_ + i * stride; if (o < binData.Length) r[i] = binData[o]; }
            }
            return r;
        }

        // GLTF data classes
        [Serializable] private class GLTFRoot { public GLTFNode[] nodes; public GLTFMesh[] meshes; public GLTFMaterial[] materials; public GLTFAccessor[] accessors; public GLTFBufferView[] bufferViews; public GLTFTexture[] textures; public GLTFImage[] images; }
        /// <summary>
        /// Json.NET ignores glTF keys with no matching field, so only these are kept.
        /// </summary>
        [Serializable] private class GLTFMesh { public string name; public GLTFPrimitive[] primitives; }
        /// <summary>
        /// Index fields default to -1 so a primitive without indices or material reads as absent;
        /// Json.NET leaves the initializer in place when the key is missing.
        /// </summary>
        [Serializable] private class GLTFPrimitive { public GLTFAttributes attributes; public int indices = -1; public int material = -1; }
        [Serializable] private class GLTFAttributes { public int POSITION = -1; public int NORMAL = -1; public int TEXCOORD_0 = -1; }
        [Serializable] private class GLTFNode { public string name; public int mesh = -1; public int[] children; }
        [Serializable] private class GLTFMaterial { public string name; public GLTFPBR pbrMetallicRoughness; public GLTFTextureInfo normalTexture; }
        [Serializable] private class GLTFPBR { public float[] baseColorFactor; public GLTFTextureInfo baseColorTexture; }
        [Serializable] private class GLTFTextureInfo { public int index = -1; }
        [Serializable] private class GLTFImage { public string mimeType; public int bufferView = -1; public string name; }
        [Serializable] private class GLTFTexture { public int source = -1; }
        /// <summary>
        /// Without initializers, a missing bufferView or byteOffset reads as 0.
        /// </summary>
        [Serializable] private class GLTFAccessor { public int bufferView; public int byteOffset; public int componentType; public int count; public string type; }
        /// <summary>
        /// byteStride stays 0 when absent, which the readers treat as tightly packed.
        /// </summary>
        [Serializable] private class GLTFBufferView { public int buffer; public int byteOffset; public int byteLength; public int byteStride; }
    }
}
