/*
 * Turns a placed build piece into a wall monitor that shows the live feed of one OdinsEyeCamera.
 * On Awake it removes station, sign, container and similar components left from its base prefab.
 * It then finds or builds a screen quad, binds it to a per-instance RenderTexture through a fresh
 * material, and clears the texture to a standby color. Each Update, while the local player is
 * within range, it redraws the texture at a throttled rate from the camera that GetActiveCamera
 * resolves, or clears it again when there is none. The camera choice is saved in the piece's ZDO
 * by name and index, with a local index as fallback, and players change it by interacting or by
 * typing a name or number through the TextReceiver dialog.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace OdinsEye
{
    public class OdinsEyeScreen : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        /// <summary>
        /// Holds every screen that is currently enabled, maintained by OnEnable and OnDisable.
        /// </summary>
        public static readonly List<OdinsEyeScreen> AllScreens = new List<OdinsEyeScreen>();

        /// <summary>
        /// Sizes the fallback quad and picks the size tier in GetHoverName; the quad only reads it
        /// when Awake builds it.
        /// </summary>
        public float ScreenScale = 1f;
        /// <summary>
        /// Used only when the RenderTexture is created; zero or negative values fall back to 512 by
        /// 384.
        /// </summary>
        public int TextureWidth = 512;
        public int TextureHeight = 384;

        private ZNetView m_nview;
        private GameObject m_screenVisual;
        private Renderer m_screenRenderer;
        private Material m_screenMaterial;
        private RenderTexture m_renderTexture;
        /// <summary>
        /// Counts seconds since the last render; Update resets it to zero instead of subtracting,
        /// so any overshoot is dropped.
        /// </summary>
        private float m_renderTimer = 0f;
        /// <summary>
        /// Local fallback selection, used when the ZDO is unavailable or its stored index is out of
        /// range.
        /// </summary>
        private int m_selectedCameraIndex = 0;

        /// <summary>
        /// Null before Awake has run and after OnDestroy.
        /// </summary>
        public RenderTexture FeedTexture => m_renderTexture;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            // Stripping must come before SetupScreenVisual, so the quad search and the WearNTear
            // renderer cleanup see the pruned hierarchy.
            StripResidualStationComponents();
            SetupScreenVisual();
        }

        private void StripResidualStationComponents()
        {
            // 1. Remove crafting/station behaviors
            var stations = GetComponentsInChildren<CraftingStation>(true);
            // DestroyImmediate removes the components at once, not at the end of the frame, so
            // later steps of this same Awake no longer find them.
            foreach (var s in stations) UnityEngine.Object.DestroyImmediate(s);

            var extensions = GetComponentsInChildren<StationExtension>(true);
            foreach (var e in extensions) UnityEngine.Object.DestroyImmediate(e);

            // 2. Remove sunken glowing standing area circles safely
            var circles = GetComponentsInChildren<CircleProjector>(true);
            foreach (var c in circles)
            {
                // On the root only the component is removed, because destroying its GameObject
                // would delete the screen itself; on a child the whole child object goes.
                if (c.gameObject == gameObject)
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(c.gameObject);
                }
            }

            // 3. Remove base prefab's leftover effect areas, signs, item stands, and containers
            var effects = GetComponentsInChildren<EffectArea>(true);
            foreach (var ea in effects) UnityEngine.Object.DestroyImmediate(ea);

            var signs = GetComponentsInChildren<Sign>(true);
            foreach (var sign in signs) UnityEngine.Object.DestroyImmediate(sign);

            var stands = GetComponentsInChildren<ItemStand>(true);
            foreach (var stand in stands) UnityEngine.Object.DestroyImmediate(stand);

            var containers = GetComponentsInChildren<Container>(true);
            foreach (var cont in containers) UnityEngine.Object.DestroyImmediate(cont);

            var hoverTexts = GetComponentsInChildren<HoverText>(true);
            foreach (var ht in hoverTexts) UnityEngine.Object.DestroyImmediate(ht);

            // 4. Void piece's built-in crafting station link cleanly
            Piece p = GetComponent<Piece>();
            if (p != null)
            {
                // Clears the piece's reference to a crafting station, so its own station
                // components are not the only thing removed.
                p.m_craftingStation = null;
            }
        }

        private void OnEnable()
        {
            // Guards against a duplicate entry if the screen is enabled while already registered.
            if (!AllScreens.Contains(this))
            {
                AllScreens.Add(this);
            }
        }

        private void OnDisable()
        {
            AllScreens.Remove(this);
        }

        private void OnDestroy()
        {
            if (m_renderTexture != null)
            {
                // Unbinds the texture as the active render target before releasing it, so later GL
                // calls do not draw into a freed texture.
                if (RenderTexture.active == m_renderTexture)
                {
                    RenderTexture.active = null;
                }
                
                m_renderTexture.Release();
                UnityEngine.Object.Destroy(m_renderTexture);
                m_renderTexture = null;
            }
            
            if (m_screenMaterial != null)
            {
                // The material was created per instance in SetupScreenVisual, so this screen owns
                // it and must destroy it.
                UnityEngine.Object.Destroy(m_screenMaterial);
                m_screenMaterial = null;
            }
        }

        private void SetupScreenVisual()
        {
            // 1. Find the visual screen slab quad transform named "ScryingScreenQuad"
            Transform meshQuad = null;
            // Includes inactive children, and the first transform with the matching name wins.
            var childTransforms = GetComponentsInChildren<Transform>(true);
            foreach (var t in childTransforms)
            {
                if (t.name == "ScryingScreenQuad")
                {
                    meshQuad = t;
                    break;
                }
            }

            // 2. Fall back if quad doesn't exist (for residual scene-spawned assets)
            if (meshQuad == null)
            {
                GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                quad.name = "ScryingScreenQuad";
                quad.transform.SetParent(transform, false);
                // CreatePrimitive adds a collider, which is removed so the quad adds no collision;
                // Destroy takes effect at the end of the frame.
                UnityEngine.Object.Destroy(quad.GetComponent<Collider>());

                quad.transform.localPosition = new Vector3(0f, 0f, 0.045f);
                quad.transform.localRotation = Quaternion.identity;
                // The quad keeps a fixed aspect of about 1.66 to 1; with ScreenScale 2 it is 2.32
                // by 1.40 local units, set 0.045 forward along local z.
                quad.transform.localScale = new Vector3(1.16f * ScreenScale, 0.70f * ScreenScale, 1f);
                meshQuad = quad.transform;
            }

            m_screenVisual = meshQuad.gameObject;
            m_screenRenderer = m_screenVisual.GetComponent<Renderer>();


            // 3. Setup RenderTexture and surface material
            if (m_renderTexture == null)
            {
                // For example, TextureWidth 0 gives 512 and TextureHeight -1 gives 384.
                int texW = TextureWidth > 0 ? TextureWidth : 512;
                int texH = TextureHeight > 0 ? TextureHeight : 384;
                // The 16-bit depth buffer lets a camera render depth-tested geometry into the
                // texture.
                m_renderTexture = new RenderTexture(texW, texH, 16, RenderTextureFormat.ARGB32);
                // The instance ID keeps the name of each screen's texture distinct.
                m_renderTexture.name = "WallMonitorRT_" + GetInstanceID();
                m_renderTexture.wrapMode = TextureWrapMode.Clamp;
                m_renderTexture.filterMode = FilterMode.Bilinear;
                m_renderTexture.Create();
            }

            Shader screenShader = OdinsEyeGlb.FindScreenShader();
            m_screenMaterial = new Material(screenShader);
            m_screenMaterial.name = "WallMonitorMaterial_" + GetInstanceID();
            
            // Set texture across all standard shader properties
            m_screenMaterial.mainTexture = m_renderTexture;
            // Setting both _MainTex and _BaseMap covers shaders that use either naming convention;
            // _Cull 0 turns off face culling, so the quad shows from both sides.
            if (m_screenMaterial.HasProperty("_MainTex")) m_screenMaterial.SetTexture("_MainTex", m_renderTexture);
            if (m_screenMaterial.HasProperty("_BaseMap")) m_screenMaterial.SetTexture("_BaseMap", m_renderTexture);
            if (m_screenMaterial.HasProperty("_Color")) m_screenMaterial.SetColor("_Color", Color.white);
            if (m_screenMaterial.HasProperty("_BaseColor")) m_screenMaterial.SetColor("_BaseColor", Color.white);
            if (m_screenMaterial.HasProperty("_Cull")) m_screenMaterial.SetInt("_Cull", 0);
            
            // Set URP/Standard emission properties so the screen surface is perfectly bright and clear
            if (m_screenMaterial.HasProperty("_EmissionColor"))
            {
                // The keyword must be enabled for the emission properties to take effect; using
                // the feed as the emission map makes the screen light itself.
                m_screenMaterial.EnableKeyword("_EMISSION");
                m_screenMaterial.SetColor("_EmissionColor", Color.white);
                m_screenMaterial.SetTexture("_EmissionMap", m_renderTexture);
            }

            if (m_screenRenderer != null)
            {
                m_screenRenderer.material = m_screenMaterial;
            }

            // Clear screen off to default sea blue state on boot
            RenderStandbyScreen();

            // Remove any null entries in WearNTear's m_renderers list left by removed children
            var wnt = GetComponent<WearNTear>();
            if (wnt != null)
            {
                try
                {
                    // m_renderers is private, so it is read through a Harmony field accessor;
                    // Unity's null check also matches destroyed renderers, and any failure is
                    // swallowed so setup still finishes.
                    var renderersList = AccessTools.FieldRefAccess<WearNTear, List<Renderer>>("m_renderers")?.Invoke(wnt);
                    renderersList?.RemoveAll(r => r == null);
                }
                catch { }
            }
        }

        private void Update()
        {
            // Nothing renders until the network view is valid and a local player exists.
            if (m_nview == null || !m_nview.IsValid()) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            float distToPlayer = Vector3.Distance(transform.position, player.transform.position);

            // Proximity Culling check
            float loadDist = OdinsEyePlugin.ProximityDistance != null ? OdinsEyePlugin.ProximityDistance.Value : 25.0f;
            if (distToPlayer > loadDist) return;

            // Optimized rendering FPS throttling
            int targetFps = OdinsEyePlugin.OrbRenderFps != null ? OdinsEyePlugin.OrbRenderFps.Value : 15;
            // At 15 fps the interval is about 0.067 s, so at a 60 fps frame rate the feed redraws
            // about every fourth frame, a little less often because of the timer reset.
            if (targetFps <= 0) targetFps = 15;
            float renderInterval = 1.0f / targetFps;

            m_renderTimer += Time.deltaTime;
            if (m_renderTimer >= renderInterval)
            {
                m_renderTimer = 0f;
                RenderActiveFeed();
            }
        }

        private void RenderActiveFeed()
        {
            // Clears to standby whenever no camera resolves or the texture is missing;
            // RenderStandbyScreen itself does nothing when the texture is null.
            OdinsEyeCamera activeCam = GetActiveCamera();
            if (activeCam != null && m_renderTexture != null)
            {
                activeCam.RenderToTexture(m_renderTexture);
            }
            else
            {
                RenderStandbyScreen();
            }
        }

        private void RenderStandbyScreen()
        {
            if (m_renderTexture == null) return;

            // Saves and restores the active target, so the clear does not change where other
            // rendering goes; color and depth are both cleared.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = m_renderTexture;
            // Clear background to default OLED blue so there is no black box stand-by
            GL.Clear(true, true, new Color(0.04f, 0.08f, 0.14f, 1.0f));
            RenderTexture.active = prev;
        }

        public OdinsEyeCamera GetActiveCamera()
        {
            // Resolves in order: the ZDO name (case-insensitive, first match), the ZDO index, the
            // local index, then the first camera. The name survives changes in list order, while
            // an index does not. For example, a stored index of 2 with two cameras falls through
            // to the local index.
            if (OdinsEyeCamera.AllCameras.Count == 0)
            {
                return null;
            }

            // Read authoritative camera selection from synchronized ZDO
            if (m_nview != null && m_nview.IsValid())
            {
                string targetName = m_nview.GetZDO().GetString("DH_TargetCamName", "");
                if (!string.IsNullOrEmpty(targetName))
                {
                    for (int i = 0; i < OdinsEyeCamera.AllCameras.Count; i++)
                    {
                        if (OdinsEyeCamera.AllCameras[i].GetCameraName().Equals(targetName, StringComparison.OrdinalIgnoreCase))
                        {
                            return OdinsEyeCamera.AllCameras[i];
                        }
                    }
                }

                int savedIdx = m_nview.GetZDO().GetInt("DH_SelectedCamIndex", 0);
                if (savedIdx >= 0 && savedIdx < OdinsEyeCamera.AllCameras.Count)
                {
                    return OdinsEyeCamera.AllCameras[savedIdx];
                }
            }

            // Fallback local field
            if (m_selectedCameraIndex >= 0 && m_selectedCameraIndex < OdinsEyeCamera.AllCameras.Count)
            {
                return OdinsEyeCamera.AllCameras[m_selectedCameraIndex];
            }

            return OdinsEyeCamera.AllCameras[0];
        }

        public void SelectCamera(int index, string explicitName = null)
        {
            // Out-of-range indices are ignored with no message, and neither the local nor the ZDO
            // selection changes.
            if (index < 0 || index >= OdinsEyeCamera.AllCameras.Count) return;

            m_selectedCameraIndex = index;
            // A null explicitName stores the camera's current name.
            string name = explicitName ?? OdinsEyeCamera.AllCameras[index].GetCameraName();

            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.GetZDO().Set("DH_SelectedCamIndex", index);
                m_nview.GetZDO().Set("DH_TargetCamName", name);
            }

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, "Camera feed set: " + name);
            }
        }

        public void CycleCamera(int direction = 1)
        {
            if (OdinsEyeCamera.AllCameras.Count == 0) return;

            OdinsEyeCamera active = GetActiveCamera();
            int idx = active != null ? OdinsEyeCamera.AllCameras.IndexOf(active) : 0;

            // C# keeps the sign in %, so with 3 cameras, idx 0 and direction -1 this gives -1,
            // which becomes 2; a camera missing from the list gives idx -1, so direction 1 selects
            // 0.
            int nextIdx = (idx + direction) % OdinsEyeCamera.AllCameras.Count;
            if (nextIdx < 0) nextIdx += OdinsEyeCamera.AllCameras.Count;

            SelectCamera(nextIdx);
        }

        // =============================================================================
        // INTERACTABLE IMPLEMENTATION
        // =============================================================================
        public string GetHoverText()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("<color=#38bdf8><b>[" + GetHoverName() + "]</b></color>\n");
            
            OdinsEyeCamera cam = GetActiveCamera();
            if (cam != null)
            {
                int totalCams = OdinsEyeCamera.AllCameras.Count;
                // One-based for display; Localize replaces $KEY_Use with the bound key.
                int currentIdx = OdinsEyeCamera.AllCameras.IndexOf(cam) + 1;
                sb.Append($"Feed [{currentIdx}/{totalCams}]: <color=yellow>{cam.GetCameraName()}</color>\n");
                sb.Append("[<color=yellow><b>$KEY_Use</b></color>] Enter Scrying View\n");
                sb.Append("[<color=yellow><b><Shift> + $KEY_Use</b></color>] Next Camera\n");
                sb.Append("[<color=yellow><b><Alt> + $KEY_Use</b></color>] Configure Camera");
            }
            else
            {
                sb.Append("<color=#94a3b8><i>No Cameras Connected</i></color>\n");
                sb.Append("[<color=yellow><b><Alt> + $KEY_Use</b></color>] Configure Camera");
            }

            return Localization.instance.Localize(sb.ToString());
        }

        public string GetHoverName()
        {
            // A ScreenScale of 3 or more reads Huge, 1.5 up to 3 reads Large, and anything smaller
            // reads plain.
            if (ScreenScale >= 3f) return "Odin's Eye Screen (Huge)";
            if (ScreenScale >= 1.5f) return "Odin's Eye Screen (Large)";
            return "Odin's Eye Screen";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held interactions are ignored, so holding the key does not cycle every frame.
            if (hold) return false;

            Player player = user as Player;
            if (player == null) return false;

            // Alt + E: Open Wall Monitor Configure dialog
            if (alt)
            {
                // If TextInput is unavailable, the alt press falls through to the shift and view
                // checks below.
                if (TextInput.instance != null)
                {
                    TextInput.instance.RequestText(this, "Target Camera (Name or #):", 24);
                    return true;
                }
            }

            // Shift + E: Instantly cycle to next/previous feed
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                CycleCamera(1);
                return true;
            }

            // E: Initiate fullscreen scrying session on this monitor's active feed
            if (OdinsEyeCamera.AllCameras.Count == 0)
            {
                // Returns false after the message, so no session starts.
                player.Message(MessageHud.MessageType.Center, "No Odin's Eye cameras are active to view!");
                return false;
            }

            ScryingSession.StartScrying(null, GetActiveCamera());
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        // =============================================================================
        // TEXTRECEIVER IMPLEMENTATION
        // =============================================================================
        public string GetText()
        {
            // Gives the dialog the current camera's name as its starting text.
            OdinsEyeCamera active = GetActiveCamera();
            return active != null ? active.GetCameraName() : "";
        }

        public void SetText(string text)
        {
            // Null or empty input is ignored with no message.
            if (string.IsNullOrEmpty(text)) return;
            
            string input = text.Trim();
            // Try parsing numeric selection first
            if (int.TryParse(input, out int numIdx))
            {
                // Numbers are one-based; an out-of-range number such as 9 with three cameras is
                // then matched as text against the names.
                if (numIdx >= 1 && numIdx <= OdinsEyeCamera.AllCameras.Count)
                {
                    SelectCamera(numIdx - 1);
                    return;
                }
            }

            // Try matching string keywords (exact match priority)
            int exactMatch = -1;
            int containsMatch = -1;

            // An exact match stops the scan, while the contains match keeps only the first hit;
            // with cameras "North Gate" and "Gate", input "gate" picks "Gate".
            for (int i = 0; i < OdinsEyeCamera.AllCameras.Count; i++)
            {
                string camName = OdinsEyeCamera.AllCameras[i].GetCameraName();
                if (camName.Equals(input, StringComparison.OrdinalIgnoreCase))
                {
                    exactMatch = i;
                    break;
                }
                else if (containsMatch < 0 && camName.IndexOf(input, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    containsMatch = i;
                }
            }

            int chosenIdx = exactMatch >= 0 ? exactMatch : containsMatch;
            if (chosenIdx >= 0)
            {
                SelectCamera(chosenIdx, OdinsEyeCamera.AllCameras[chosenIdx].GetCameraName());
            }
            else
            {
                // Unmatched input leaves the selection unchanged and only shows a message.
                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, "No camera matching '" + input + "' found");
                }
            }
        }
    }
}
