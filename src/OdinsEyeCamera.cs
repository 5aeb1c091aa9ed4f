/*
 * Runs a placeable surveillance camera that shows a mounted monster trophy as its head and keeps
 * its pan, tilt, zoom, trophy and custom name in the networked object's data under OE_Yaw,
 * OE_Pitch, OE_Fov, OE_Trophy and OE_Name. Each frame Update reads those values and rebuilds the
 * trophy copy when the stored name differs from the cached one. It also eases the head pivot and
 * field of view toward the stored angles, but snaps instead while this client's ScryingSession is
 * viewing this camera. A disabled child Camera on the head pivot draws only when RenderToTexture
 * is called, and ScanThreats uses the same eye point and facing to list visible hostile
 * characters. Players interact to mount, swap or dismount trophies from their inventory, or hold
 * Shift to rename the camera through a text prompt whose answer arrives in SetText.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace OdinsEye
{
    /// <summary>
    /// The three game interfaces let the game show hover text, send use-key presses to Interact and
    /// return rename input to SetText.
    /// </summary>
    public class OdinsEyeCamera : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        /// <summary>
        /// Filled in OnEnable and emptied in OnDisable, so it holds only enabled cameras. Its order
        /// also supplies the numbers in default names from GetCameraName, so those numbers can
        /// shift when another camera is disabled.
        /// </summary>
        public static readonly List<OdinsEyeCamera> AllCameras = new List<OdinsEyeCamera>();
        
        // Stable camera identity: the networked object's id when available,
        // otherwise the local instance id.
        public string CameraId
        {
            get
            {
                if (m_nview != null && m_nview.IsValid())
                    return m_nview.GetZDO().m_uid.ToString();
                return GetInstanceID().ToString();
            }
        }

        private ZNetView m_nview;
        private Transform m_headPivot;
        private GameObject m_visualTrophy;
        private GameObject m_eyeGlow;
        /// <summary>
        /// Created per rebuild and destroyed in UpdateVisual, because a runtime Material is not
        /// released by destroying the renderers that use it.
        /// </summary>
        private Material m_emberMaterial;
        private Camera m_camera;
        private GameObject m_camObject;
        
        /// <summary>
        /// These are the displayed angles, which trail the stored values while easing. The 60
        /// matches the default FOV used throughout.
        /// </summary>
        private float m_currentYaw = 0f;
        private float m_currentPitch = 0f;
        private float m_currentFov = 60f;
        /// <summary>
        /// Update compares the stored OE_Trophy against this to detect a change made by any client,
        /// so the RPC is not the only path that rebuilds the visual.
        /// </summary>
        private string m_cachedTrophyName = "";

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            // Looks first for a pivot inside the imported model, then for a direct child.
            m_headPivot = transform.Find("OdinsEyeCameraModel/HeadPivot") ?? transform.Find("HeadPivot");
            
            // Without a model pivot, a bare one is made at a fixed head offset so rotation and the
            // sensor still have an anchor.
            if (m_headPivot == null)
            {
                GameObject hp = new GameObject("HeadPivot");
                hp.transform.SetParent(transform, false);
                hp.transform.localPosition = new Vector3(0f, 0.611f, 0.356f);
                hp.transform.localRotation = Quaternion.identity;
                m_headPivot = hp.transform;
            }

            // Must run after the pivot exists, because the sensor is parented to it.
            SetupCameraSensor();

            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.Register<string>("RPC_SetTrophy", RPC_SetTrophy);
            }
        }

        private void OnEnable()
        {
            // The guard means a repeated enable never adds the camera twice.
            if (!AllCameras.Contains(this))
                AllCameras.Add(this);
        }

        private void OnDisable()
        {
            AllCameras.Remove(this);
        }

        private void Start()
        {
            // Start runs after Awake, so the pivot and sensor already exist when the saved trophy
            // and pose are applied.
            RefreshFromZDO();
        }

        private void SetupCameraSensor()
        {
            // A second call keeps the existing sensor.
            if (m_camObject != null) return;
            
            // Reuses a sensor already under the pivot rather than creating a duplicate.
            var existing = m_headPivot != null ? m_headPivot.Find("SurveillanceSensor") : null;
            if (existing != null)
            {
                m_camObject = existing.gameObject;
                m_camera = m_camObject.GetComponent<Camera>();
            }
            else
            {
                m_camObject = new GameObject("SurveillanceSensor");
                m_camObject.transform.SetParent(m_headPivot != null ? m_headPivot : transform, false);
                // Moves the lens up and forward from the pivot; GetCameraEyePosition reuses the
                // same offset.
                m_camObject.transform.localPosition = new Vector3(0f, 0.134f, 0.325f);
                m_camObject.transform.localRotation = Quaternion.identity;
                
                m_camera = m_camObject.AddComponent<Camera>();
            }

            // An existing sensor object may lack a Camera component.
            if (m_camera == null)
            {
                m_camera = m_camObject.AddComponent<Camera>();
            }

            // Kept disabled so it never draws to the screen; it renders only when RenderToTexture
            // calls Render.
            m_camera.enabled = false;
            m_camera.nearClipPlane = 0.15f;
            // The far clip comes from config once that entry is bound, and defaults to 80 units
            // otherwise.
            m_camera.farClipPlane = OdinsEyePlugin.CameraFarClip != null ? OdinsEyePlugin.CameraFarClip.Value : 80f;
            m_camera.fieldOfView = 60f;
            m_camera.clearFlags = CameraClearFlags.Skybox;
            
            // Copies the main camera's layers. RenderToTexture re-syncs them later in case
            // Camera.main was missing at this point.
            if (Camera.main != null)
            {
                m_camera.cullingMask = Camera.main.cullingMask;
            }
        }

        private void Update()
        {
            // Nothing is synced for an unnetworked or invalid instance.
            if (m_nview == null || !m_nview.IsValid()) return;
            
            string prefabName = m_nview.GetZDO().GetString("OE_Trophy", "");
            // A trophy change from any client is picked up here even if its RPC never arrived.
            if (prefabName != m_cachedTrophyName)
            {
                UpdateVisual(prefabName);
            }

            // Sync PTZ from ZDO (eased for everyone not currently scrying this camera)
            float targetYaw = m_nview.GetZDO().GetFloat("OE_Yaw", 0f);
            float targetPitch = m_nview.GetZDO().GetFloat("OE_Pitch", 0f);
            float targetFov = m_nview.GetZDO().GetFloat("OE_Fov", 60f);

            // While this client is scrying this camera, snap straight to the stored
            // values instead of easing, so input responds without lag.
            bool localScrying = ScryingSession.IsActive
                && ScryingSession.CurrentCamera == this;

            if (localScrying)
            {
                m_currentYaw = targetYaw;
                m_currentPitch = targetPitch;
                m_currentFov = targetFov;
            }
            else
            {
                // Lerp with t = deltaTime * 12 closes a fixed share of the gap each frame. At 60
                // fps t is 0.2, so a 50 degree turn is still 40 degrees away after one frame and
                // about 10.5 after seven. If deltaTime exceeds 1/12 s, Lerp clamps t to 1 and the
                // value snaps.
                m_currentYaw = Mathf.Lerp(m_currentYaw, targetYaw, Time.deltaTime * 12f);
                m_currentPitch = Mathf.Lerp(m_currentPitch, targetPitch, Time.deltaTime * 12f);
                m_currentFov = Mathf.Lerp(m_currentFov, targetFov, Time.deltaTime * 12f);
            }

            // Apply visual rotation
            if (m_headPivot != null)
            {
                // Pitch becomes the X rotation and yaw the Y, relative to the body, and the sensor
                // child turns with the pivot.
                m_headPivot.localRotation = Quaternion.Euler(m_currentPitch, m_currentYaw, 0f);
            }
            if (m_camera != null)
            {
                m_camera.fieldOfView = m_currentFov;
            }
        }

        /// <summary>
        /// Applies the stored values with no easing, so a freshly loaded camera does not sweep from
        /// zero to its saved pose.
        /// </summary>
        public void RefreshFromZDO()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            
            string prefabName = m_nview.GetZDO().GetString("OE_Trophy", "");
            UpdateVisual(prefabName);
            
            m_currentYaw = m_nview.GetZDO().GetFloat("OE_Yaw", 0f);
            m_currentPitch = m_nview.GetZDO().GetFloat("OE_Pitch", 0f);
            m_currentFov = m_nview.GetZDO().GetFloat("OE_Fov", 60f);
        }

        /// <summary>
        /// An empty string means no trophy is mounted; callers test it with IsNullOrEmpty.
        /// </summary>
        public string GetTrophyPrefab()
        {
            if (m_nview == null || !m_nview.IsValid()) return "";
            return m_nview.GetZDO().GetString("OE_Trophy", "");
        }

        /// <summary>
        /// A stored custom name wins. Otherwise the name uses the camera's 1-based position in
        /// AllCameras, and a camera missing from the list gets 0 because IndexOf returns -1.
        /// </summary>
        public string GetCameraName()
        {
            if (m_nview == null || !m_nview.IsValid()) return "Camera";
            string customName = m_nview.GetZDO().GetString("OE_Name", "");
            if (!string.IsNullOrEmpty(customName))
                return customName;
                
            int idx = AllCameras.IndexOf(this) + 1;
            string prefab = GetTrophyPrefab();
            if (!string.IsNullOrEmpty(prefab))
                return $"Cam {idx} ({GetTrophyDisplayName(prefab)})";
            return $"Cam {idx} (Empty Mount)";
        }

        /// <summary>
        /// With no argument it uses the mounted trophy. It prefers the item's localized name from
        /// ObjectDB; failing that, a leading "Trophy" is cut off, so TrophyBoar becomes "Boar
        /// Head", and any other name is returned unchanged.
        /// </summary>
        public string GetTrophyDisplayName(string prefabName = null)
        {
            if (string.IsNullOrEmpty(prefabName))
                prefabName = GetTrophyPrefab();
            if (string.IsNullOrEmpty(prefabName))
                return "None";
                
            GameObject obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (obj != null)
            {
                ItemDrop itemDrop = obj.GetComponent<ItemDrop>();
                if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
                {
                    return Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_name);
                }
            }
            
            if (prefabName.StartsWith("Trophy"))
                return prefabName.Substring(6) + " Head";
            return prefabName;
        }

        /// <summary>
        /// These read the stored target rather than the eased value, so AdjustPTZ builds on where
        /// the camera is heading. Only an unnetworked camera reports its local value.
        /// </summary>
        public float GetYaw() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("OE_Yaw", 0f) : m_currentYaw;
        public float GetPitch() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("OE_Pitch", 0f) : m_currentPitch;
        public float GetFOV() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("OE_Fov", 60f) : m_currentFov;

        /// <summary>
        /// The limits are yaw -75..75, pitch -50..40 and FOV 25..75, so SetPTZ(90, -60, 10) stores
        /// 75, -50, 25. The values go to the ZDO for other clients and are also applied locally at
        /// once, so the caller sees no easing.
        /// </summary>
        public void SetPTZ(float yaw, float pitch, float fov)
        {
            yaw = Mathf.Clamp(yaw, -75f, 75f);
            pitch = Mathf.Clamp(pitch, -50f, 40f);
            fov = Mathf.Clamp(fov, 25f, 75f);

            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.GetZDO().Set("OE_Yaw", yaw);
                m_nview.GetZDO().Set("OE_Pitch", pitch);
                m_nview.GetZDO().Set("OE_Fov", fov);
            }
            
            m_currentYaw = yaw;
            m_currentPitch = pitch;
            m_currentFov = fov;
            
            if (m_headPivot != null)
            {
                m_headPivot.localRotation = Quaternion.Euler(pitch, yaw, 0f);
            }
            if (m_camera != null)
            {
                m_camera.fieldOfView = fov;
            }
        }

        public void AdjustPTZ(float deltaYaw, float deltaPitch, float deltaFov)
        {
            // Clamping happens in SetPTZ, so repeated nudges past a limit just hold there: yaw 70
            // plus 10 stores 75.
            SetPTZ(GetYaw() + deltaYaw, GetPitch() + deltaPitch, GetFOV() + deltaFov);
        }

        /// <summary>
        /// Adds the sensor's local offset to the pivot position, turned by the body's rotation
        /// rather than the pivot's, so the point ignores pan and tilt. Without a pivot it falls
        /// back to the sensor, then to the body.
        /// </summary>
        public Vector3 GetCameraEyePosition()
        {
            if (m_headPivot != null)
                return m_headPivot.position + transform.TransformDirection(new Vector3(0f, 0.134f, 0.325f));
            if (m_camObject != null)
                return m_camObject.transform.position;
            return transform.position;
        }

        /// <summary>
        /// The pivot rotation includes pan and tilt, and the sensor's local rotation is identity,
        /// so both face the same way.
        /// </summary>
        public Quaternion GetCameraEyeRotation()
        {
            if (m_headPivot != null)
                return m_headPivot.rotation;
            if (m_camObject != null)
                return m_camObject.transform.rotation;
            return transform.rotation;
        }

        /// <summary>
        /// The caller supplies the texture. The target is cleared right after the single Render
        /// call, so the sensor is not left pointed at it.
        /// </summary>
        public void RenderToTexture(RenderTexture rt)
        {
            if (m_camera == null || rt == null)
                return;

            // Sync culling layout mask with main game camera to catch all renderables (Terrain, Cliffs, Pieces, Models)
            if (Camera.main != null && m_camera.cullingMask != Camera.main.cullingMask)
            {
                m_camera.cullingMask = Camera.main.cullingMask;
            }

            m_camera.targetTexture = rt;
            m_camera.Render();
            m_camera.targetTexture = null;
        }

        /// <summary>
        /// Interact invokes this on every client; the sender id is unused.
        /// </summary>
        private void RPC_SetTrophy(long sender, string trophyName)
        {
            UpdateVisual(trophyName);
        }

        /// <summary>
        /// The previous trophy, its embers and their material are torn down first, so only one set
        /// ever exists. The name is cached before any early return, so an empty or unknown name
        /// counts as handled and Update does not retry it every frame.
        /// </summary>
        private void UpdateVisual(string trophyPrefabName)
        {
            m_cachedTrophyName = trophyPrefabName;

            if (m_visualTrophy != null)
            {
                Destroy(m_visualTrophy);
                m_visualTrophy = null;
            }
            if (m_eyeGlow != null)
            {
                Destroy(m_eyeGlow);
                m_eyeGlow = null;
            }
            if (m_emberMaterial != null)
            {
                Destroy(m_emberMaterial);
                m_emberMaterial = null;
            }

            if (string.IsNullOrEmpty(trophyPrefabName) || ObjectDB.instance == null)
                return;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(trophyPrefabName);
            if (prefab == null)
                return;

            // The copy's network view is kept from registering it, so no networked item is made.
            ZNetView.m_forceDisableInit = true;
            // The finally resets the static flag even if instantiation throws, so later spawns are
            // not left with initialization disabled.
            try { m_visualTrophy = UnityEngine.Object.Instantiate(prefab, transform); }
            finally { ZNetView.m_forceDisableInit = false; }
            m_visualTrophy.name = "Mounted_" + trophyPrefabName;

            // Physics, item and network components are stripped, leaving a purely visual copy that
            // cannot be picked up.
            var components = m_visualTrophy.GetComponentsInChildren<Component>(true);
            // Only Transforms and mesh renderers survive. Destroy is deferred to the end of the
            // frame, so the other components still exist while this loop runs.
            foreach (Component comp in components)
            {
                if (comp is Transform || comp is MeshFilter || comp is MeshRenderer || comp is SkinnedMeshRenderer)
                    continue;
                
                Destroy(comp);
            }

            // Trophies whose names contain Troll, Lox or SeekerQueen are scaled to 0.38 instead of
            // 0.75.
            float scale = 0.75f;
            if (trophyPrefabName.Contains("Troll") || trophyPrefabName.Contains("Lox") || trophyPrefabName.Contains("SeekerQueen"))
                scale = 0.38f;

            // Placed relative to the body, not the head pivot, so the trophy stays still while the
            // pivot pans.
            m_visualTrophy.transform.localPosition = new Vector3(0f, 0.98f, 0.08f);
            m_visualTrophy.transform.localRotation = Quaternion.identity;
            m_visualTrophy.transform.localScale = Vector3.one * scale;

            CreateEyeEmbers();
        }

        /// <summary>
        /// Builds two small spheres as glowing eyes under the trophy, so they are destroyed along
        /// with it; only their shared material needs separate cleanup.
        /// </summary>
        private void CreateEyeEmbers()
        {
            if (m_visualTrophy == null) return;
            
            m_eyeGlow = new GameObject("EyeEmbers");
            m_eyeGlow.transform.SetParent(m_visualTrophy.transform, false);
            m_eyeGlow.transform.localPosition = new Vector3(0f, 0.12f, 0.18f);

            GameObject leftGlow = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            leftGlow.name = "LeftEmber";
            leftGlow.transform.SetParent(m_eyeGlow.transform, false);
            leftGlow.transform.localPosition = new Vector3(-0.065f, 0f, 0f);
            leftGlow.transform.localScale = Vector3.one * 0.045f;
            // Primitives come with colliders; removing them keeps the embers out of interaction
            // and out of the threat linecast.
            UnityEngine.Object.Destroy(leftGlow.GetComponent<Collider>());

            GameObject rightGlow = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            rightGlow.name = "RightEmber";
            rightGlow.transform.SetParent(m_eyeGlow.transform, false);
            rightGlow.transform.localPosition = new Vector3(0.065f, 0f, 0f);
            rightGlow.transform.localScale = Vector3.one * 0.045f;
            UnityEngine.Object.Destroy(rightGlow.GetComponent<Collider>());

            // Shaders are tried in order, falling back to the piece shader. The material is also
            // stored in m_emberMaterial so UpdateVisual can destroy it.
            Material mat = m_emberMaterial = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Standard") ?? OdinsEyeGlb.FindPieceShader());
            Color emberColor = new Color(0.22f, 0.74f, 0.98f, 1.0f);
            if (mat.HasProperty("_Color"))
                mat.color = emberColor;
            // Emission is set only on shaders that support it, using the colour doubled to push it
            // past normal brightness.
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", emberColor * 2.0f);
            }

            leftGlow.GetComponent<Renderer>().sharedMaterial = mat;
            rightGlow.GetComponent<Renderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// Keeps living, untamed non-players within range (config, default 35) and within 55
        /// degrees of the pivot's facing, a 110 degree cone. A linecast to each one's centre must
        /// hit nothing, or hit the character or one of its children, so a creature 20 units ahead
        /// but behind a wall is skipped.
        /// </summary>
        public List<Character> ScanThreats()
        {
            List<Character> threats = new List<Character>();
            float range = OdinsEyePlugin.ThreatScanRange != null ? OdinsEyePlugin.ThreatScanRange.Value : 35f;
            Vector3 sensorPos = GetCameraEyePosition();
            Vector3 sensorForward = m_headPivot != null ? m_headPivot.forward : transform.forward;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead())
                    continue;

                Vector3 dirToChar = c.transform.position - sensorPos;
                if (dirToChar.magnitude > range)
                    continue;

                float angle = Vector3.Angle(sensorForward, dirToChar);
                if (angle > 55f)
                    continue;

                if (Physics.Linecast(sensorPos, c.GetCenterPoint(), out RaycastHit hit))
                {
                    if (hit.collider.gameObject != c.gameObject && !hit.collider.transform.IsChildOf(c.transform))
                        continue;
                }

                threats.Add(c);
            }

            return threats;
        }

        /// <summary>
        /// Localize replaces the $KEY_Use tokens in the finished text.
        /// </summary>
        public string GetHoverText()
        {
            string prefab = GetTrophyPrefab();
            string finalCamName = GetCameraName();
            var sb = new StringBuilder();
            
            sb.Append("<color=#38bdf8><b>[Odin's Eye: " + finalCamName + "]</b></color>\n");
            
            if (string.IsNullOrEmpty(prefab))
            {
                sb.Append("[<color=yellow><b>$KEY_Use</b></color>] Mount Monster Trophy from Inventory");
            }
            else
            {
                sb.Append("Mounted: <color=yellow>" + GetTrophyDisplayName(prefab) + "</color>\n");
                sb.Append("[<color=yellow><b>$KEY_Use</b></color>] Swap Trophy\n");
                sb.Append("[<color=yellow><b><Shift> + $KEY_Use</b></color>] Rename Camera\n");
                sb.Append("[<color=yellow><b><Alt> + $KEY_Use</b></color>] Dismount Trophy");
            }

            return Localization.instance.Localize(sb.ToString());
        }

        public string GetHoverName()
        {
            return "Odin's Eye Camera";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Held presses are ignored. Shift is checked first and opens the rename prompt; if no text
        /// input exists, handling falls through. Next, alt dismounts. Otherwise the first trophy
        /// found in the inventory is mounted and any current one is returned.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
                return false;

            Player player = user as Player;
            if (player == null)
                return false;

            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                if (TextInput.instance != null)
                {
                    TextInput.instance.RequestText(this, "Camera Name:", 24);
                    return true;
                }
            }

            if (alt)
            {
                string mounted = GetTrophyPrefab();
                if (!string.IsNullOrEmpty(mounted))
                {
                    ReturnTrophyToPlayer(player, mounted);
                    // Cleared in the ZDO so the change persists, and broadcast so every client
                    // removes the visual at once.
                    m_nview.GetZDO().Set("OE_Trophy", "");
                    m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetTrophy", "");
                    player.Message(MessageHud.MessageType.Center, "Dismounted trophy from camera.");
                    return true;
                }
                return false;
            }

            // Takes the first item that is trophy-typed or whose prefab name starts with "Trophy",
            // ignoring case.
            ItemDrop.ItemData trophyItem = FindTrophyInInventory(player);
            if (trophyItem == null)
            {
                player.Message(MessageHud.MessageType.Center, "You need a monster trophy in your inventory to mount!");
                return false;
            }

            string currentlyMounted = GetTrophyPrefab();
            if (!string.IsNullOrEmpty(currentlyMounted))
            {
                // When swapping, the old trophy is returned before the new one is taken.
                ReturnTrophyToPlayer(player, currentlyMounted);
            }

            // The prefab name, not the display name, is stored because every client looks it up in
            // ObjectDB.
            string prefabName = trophyItem.m_dropPrefab.name;
            player.GetInventory().RemoveOneItem(trophyItem);

            m_nview.GetZDO().Set("OE_Trophy", prefabName);
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetTrophy", prefabName);

            player.Message(MessageHud.MessageType.Center, "Mounted " + GetTrophyDisplayName(prefabName) + " onto Odin's Eye!");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        private ItemDrop.ItemData FindTrophyInInventory(Player player)
        {
            if (player == null || player.GetInventory() == null)
                return null;

            List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null || item.m_dropPrefab == null)
                    continue;

                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy ||
                    item.m_dropPrefab.name.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Gives a fresh copy built from the prefab; if the inventory refuses it, one is dropped
        /// half a unit above the player.
        /// </summary>
        private void ReturnTrophyToPlayer(Player player, string trophyPrefabName)
        {
            if (player == null || string.IsNullOrEmpty(trophyPrefabName) || ObjectDB.instance == null)
                return;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(trophyPrefabName);
            if (prefab == null)
                return;

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null)
                return;

            if (!player.GetInventory().AddItem(prefab, 1))
            {
                ItemDrop.DropItem(drop.m_itemData, 1, player.transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }

        /// <summary>
        /// The rename prompt opens filled with the current name, whether custom or generated.
        /// </summary>
        public string GetText()
        {
            return GetCameraName();
        }

        /// <summary>
        /// The text is trimmed before it is stored. An empty result clears OE_Name, so
        /// GetCameraName falls back to the generated name.
        /// </summary>
        public void SetText(string text)
        {
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.GetZDO().Set("OE_Name", text != null ? text.Trim() : "");
            }
        }
    }
}
