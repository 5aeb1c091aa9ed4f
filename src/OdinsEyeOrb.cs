/*
 * Shows a live camera feed on a console build piece and lets the local player pick a feed or enter
 * a full-screen scrying view. On wake it finds or creates the screen object, allocates its own
 * render texture and gives the screen renderer a private material that displays that texture.
 * While the local player is within range, Update throttles rendering to the configured rate and
 * has the selected OdinsEyeCamera draw into the texture. The selected feed index is kept in the
 * networked ZDO when the view is valid, with a local field used otherwise. Enabled consoles are
 * listed in the static AllOrbs registry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace OdinsEye
{
    public class OdinsEyeOrb : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Registry of enabled consoles, filled in OnEnable and emptied in OnDisable, so disabled
        /// or destroyed instances drop out of it.
        /// </summary>
        public static readonly List<OdinsEyeOrb> AllOrbs = new();

        private ZNetView m_nview;
        private GameObject m_orbVisual;
        private Renderer m_orbRenderer;
        private Material m_orbMaterial;
        private RenderTexture m_renderTexture;
        /// <summary>
        /// Seconds since the last feed render; Update resets it to zero each time a render fires.
        /// </summary>
        private float m_renderTimer;
        /// <summary>
        /// Read only when the ZNetView is missing or invalid, but CycleCamera writes it on every
        /// cycle.
        /// </summary>
        private int m_selectedCameraIndex;

        public RenderTexture FeedTexture => m_renderTexture;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            SetupOrbVisual();
        }

        private void OnEnable()
        {
            // The Contains check stops a console that is disabled and re-enabled from being listed
            // twice.
            if (!AllOrbs.Contains(this))
                AllOrbs.Add(this);
        }

        private void OnDisable()
        {
            AllOrbs.Remove(this);
        }

        private void OnDestroy()
        {
            if (m_renderTexture != null)
            {
                // Unbinding the active target before Release keeps Unity from pointing at a freed
                // texture; Destroy then removes the object itself.
                if (RenderTexture.active == m_renderTexture)
                    RenderTexture.active = null;
                m_renderTexture.Release();
                Destroy(m_renderTexture);
                m_renderTexture = null;
            }
            // The material was created with new Material in SetupOrbVisual, so this instance owns
            // it and must destroy it.
            if (m_orbMaterial != null)
            {
                Destroy(m_orbMaterial);
                m_orbMaterial = null;
            }
        }

        /// <summary>
        /// Tries the console model's screen quad, then a direct child quad, then a CrystalSphere
        /// child, and finally builds a sphere primitive, so m_orbVisual is set on every path.
        /// </summary>
        private void SetupOrbVisual()
        {
            // Locate the embedded 3D model's screen quad
            Transform screenTransform = transform.Find("OdinsEyeConsoleModel/ScryingScreenQuad");
            if (screenTransform == null)
                screenTransform = transform.Find("ScryingScreenQuad");

            if (screenTransform != null)
            {
                m_orbVisual = screenTransform.gameObject;
            }
            else
            {
                // Fallback to legacy crystal sphere if model fails to load
                Transform legacyOrb = transform.Find("CrystalSphere");
                if (legacyOrb != null)
                {
                    m_orbVisual = legacyOrb.gameObject;
                }
                else
                {
                    // Absolute fallback
                    m_orbVisual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    m_orbVisual.name = "CrystalSphere";
                    m_orbVisual.transform.SetParent(transform, false);
                    m_orbVisual.transform.localPosition = new Vector3(0f, 1.05f, 0f);
                    m_orbVisual.transform.localScale = Vector3.one * 0.65f;
                    // Removing the generated sphere's collider leaves collision to the piece's own
                    // colliders.
                    Destroy(m_orbVisual.GetComponent<Collider>());
                }
            }

            // Can be null if the found object has no Renderer; the material steps below check for
            // that.
            m_orbRenderer = m_orbVisual.GetComponent<Renderer>();

            // Create render texture: 16:12 ratio (384x288)
            int width = 384;
            // 384 by 288 is a 4:3 image; the texture also gets a 16-bit depth buffer.
            int height = 288;
            m_renderTexture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32)
            {
                name = "ScryingConsoleRT_" + GetInstanceID()
            };
            m_renderTexture.wrapMode = TextureWrapMode.Clamp;
            m_renderTexture.filterMode = FilterMode.Bilinear;
            m_renderTexture.Create();

            // Prepare unique material
            Shader pieceShader = OdinsEyeGlb.FindPieceShader();
            // Copying the shared material rather than editing it keeps other objects using that
            // material from showing this console's feed.
            if (m_orbRenderer != null && m_orbRenderer.sharedMaterial != null)
            {
                m_orbMaterial = new Material(m_orbRenderer.sharedMaterial);
            }
            else
            {
                m_orbMaterial = new Material(pieceShader);
            }

            m_orbMaterial.name = "ConsoleScreenMaterial_" + GetInstanceID();
            m_orbMaterial.mainTexture = m_renderTexture;

            // The feed is set both as mainTexture and under _MainTex by name, covering shaders
            // that expose it either way.
            if (m_orbMaterial.HasProperty("_MainTex"))
                m_orbMaterial.SetTexture("_MainTex", m_renderTexture);

            // When the shader supports emission, the feed is also the emission map, tinted light
            // blue, so the screen shows its image regardless of scene lighting.
            if (m_orbMaterial.HasProperty("_EmissionColor"))
            {
                m_orbMaterial.EnableKeyword("_EMISSION");
                m_orbMaterial.SetColor("_EmissionColor", new Color(0.85f, 0.95f, 1f));
                m_orbMaterial.SetTexture("_EmissionMap", m_renderTexture);
            }

            if (m_orbRenderer != null)
            {
                m_orbRenderer.material = m_orbMaterial;
            }

            WearNTear wearNTear = GetComponent<WearNTear>();
            if (wearNTear != null)
            {
                try
                {
                    // Reads WearNTear's non-public renderer list by reflection and drops null
                    // entries; any failure is swallowed so setup still finishes.
                    var rendererListField = AccessTools.FieldRefAccess<WearNTear, List<Renderer>>("m_renderers");
                    List<Renderer> renderers = rendererListField?.Invoke(wearNTear);
                    if (renderers != null)
                    {
                        renderers.RemoveAll(r => r == null);
                    }
                }
                catch { }
            }
        }

        private void Update()
        {
            // Rendering runs only with a valid network view, a local player, and that player
            // inside the proximity distance.
            if (m_nview == null || !m_nview.IsValid()) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Distance check
            float dist = Vector3.Distance(transform.position, player.transform.position);
            // Uses 18 as the range while the config entry is not bound.
            float maxDist = OdinsEyePlugin.ProximityDistance != null ? OdinsEyePlugin.ProximityDistance.Value : 18f;
            if (dist > maxDist) return;

            // Live render interval
            int fps = OdinsEyePlugin.OrbRenderFps != null ? OdinsEyePlugin.OrbRenderFps.Value : 10;
            // Non-positive rates fall back to 10, which also avoids dividing by zero; 10 fps gives
            // an interval of 0.1 seconds.
            if (fps <= 0) fps = 10;
            float interval = 1f / fps;

            m_renderTimer += Time.deltaTime;
            if (m_renderTimer >= interval)
            {
                // Resetting to zero drops leftover time: at 10 fps with 0.07-second frames,
                // renders happen at 0.14 s, not 0.1 s.
                m_renderTimer = 0f;
                RenderActiveFeed();
            }
        }

        private void RenderActiveFeed()
        {
            OdinsEyeCamera activeCam = GetActiveCamera();
            if (activeCam != null && m_renderTexture != null)
            {
                activeCam.RenderToTexture(m_renderTexture);
            }
        }

        public OdinsEyeCamera GetActiveCamera()
        {
            if (OdinsEyeCamera.AllCameras.Count == 0) return null;

            int idx = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("DH_SelectedCamIndex", 0) : m_selectedCameraIndex;
            // A stored index that is out of range, such as 4 after the camera count drops to 3,
            // falls back to the first camera.
            if (idx < 0 || idx >= OdinsEyeCamera.AllCameras.Count) idx = 0;

            return OdinsEyeCamera.AllCameras[idx];
        }

        public void CycleCamera(int direction = 1)
        {
            if (OdinsEyeCamera.AllCameras.Count == 0) return;

            int current = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("DH_SelectedCamIndex", 0) : m_selectedCameraIndex;
            // C# remainder keeps the sign, so a negative direction can give a negative result;
            // adding the count wraps it, e.g. current 0, direction -1, count 3 gives -1, then 2.
            int next = (current + direction) % OdinsEyeCamera.AllCameras.Count;
            if (next < 0) next += OdinsEyeCamera.AllCameras.Count;

            m_selectedCameraIndex = next;
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.GetZDO().Set("DH_SelectedCamIndex", next);
            }
        }

        public string GetHoverText()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<color=#38bdf8><b>[Odin's Eye Console]</b></color>\n");

            var activeCam = GetActiveCamera();
            if (activeCam != null)
            {
                int total = OdinsEyeCamera.AllCameras.Count;
                // IndexOf is zero-based, so one is added to show positions as 1 of 3 and so on.
                int idx = OdinsEyeCamera.AllCameras.IndexOf(activeCam) + 1;
                sb.Append($"Feed [{idx}/{total}]: <color=yellow>{activeCam.GetCameraName()}</color>\n");
                sb.Append("[<color=yellow><b>$KEY_Use</b></color>] Enter Scrying View\n");
                sb.Append("[<color=yellow><b><Shift> + $KEY_Use</b></color>] Next Camera");
            }
            else
            {
                sb.Append("<i>No Odin's Eye Cameras detected in world.</i>\n");
                sb.Append("[<color=yellow><b>$KEY_Use</b></color>] Access Console");
            }

            // Localize expands the $KEY_Use tokens into the player's bound key.
            return Localization.instance.Localize(sb.ToString());
        }

        public string GetHoverName()
        {
            return "Odin's Eye Console";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold events are ignored so one press performs one action.
            if (hold) return false;

            Player player = user as Player;
            if (player == null) return false;

            // Shift + use key cycles cameras
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                // Shift is read straight from the keyboard, so this path works even when no camera
                // exists and then shows no message.
                CycleCamera(1);
                var cam = GetActiveCamera();
                if (cam != null)
                    player.Message(MessageHud.MessageType.Center, "Scrying: " + cam.GetCameraName());
                return true;
            }

            // Returning false here reports that nothing happened.
            if (OdinsEyeCamera.AllCameras.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "No Odin's Eye cameras are active to view!");
                return false;
            }

            // GetActiveCamera cannot return null here because the camera list was just checked as
            // non-empty.
            ScryingSession.StartScrying(this, GetActiveCamera());
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Items cannot be used on the console.
            return false;
        }
    }
}
