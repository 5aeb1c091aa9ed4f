/*
 * Runs a remote-camera viewing mode in which, while a session is active, the game camera is placed
 * at a chosen OdinsEyeCamera and player input is blocked. StartScrying records the orb and camera,
 * copies that camera's yaw, pitch and FOV into static fields, and locks the cursor. Update reads
 * keys, mouse and scroll wheel, clamps the fields and pushes them to the camera through SetPTZ,
 * while OnGUI draws the HUD from the same state. Harmony patches read IsActive to override
 * GameCamera.LateUpdate and to suppress PlayerController and Player input. StopScrying clears the
 * state and restores the cursor and field of view.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace OdinsEye
{
    public static class ScryingSession
    {
        /// <summary>
        /// Single flag read by Update, OnGUI and every patch below; only StartScrying sets it true.
        /// </summary>
        public static bool IsActive { get; private set; }
        public static OdinsEyeCamera CurrentCamera { get; private set; }
        public static OdinsEyeOrb ActiveOrb { get; private set; }
        
        /// <summary>
        /// Working copies of the camera's pan, tilt and FOV. Each SetPTZ call sends all three, so
        /// they must be reloaded whenever CurrentCamera changes, or the new camera would jump to
        /// the old one's pose.
        /// </summary>
        private static float s_currentYaw;
        private static float s_currentPitch;
        private static float s_currentFov;
        /// <summary>
        /// Seconds since StartScrying; it only drives the blink of the LIVE badge.
        /// </summary>
        private static float s_sessionTimer;

        // Cyberpunk UI styles
        private static GUIStyle s_headerStyle;
        private static GUIStyle s_telemetryStyle;
        private static GUIStyle s_alertStyle;
        /// <summary>
        /// A 1x1 texture, tinted through GUI.color, used for the bars, crosshair and alert box.
        /// </summary>
        private static Texture2D s_blackTex;

        public static void StartScrying(OdinsEyeOrb orb, OdinsEyeCamera cam)
        {
            // With no camera given, the first registered one is used; if none exist, the call
            // returns and no session starts.
            if (cam == null && OdinsEyeCamera.AllCameras.Count > 0)
            {
                cam = OdinsEyeCamera.AllCameras[0];
            }
            if (cam == null) return;

            ActiveOrb = orb;
            CurrentCamera = cam;
            IsActive = true;
            s_sessionTimer = 0f;

            // Seeding from the camera's current pose makes the first mouse delta continue from
            // where it points instead of snapping.
            s_currentYaw = cam.GetYaw();
            s_currentPitch = cam.GetPitch();
            s_currentFov = cam.GetFOV();

            // Locking and hiding the cursor keeps it still, so mouse motion arrives only through
            // the axes read in Update.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        public static void StopScrying()
        {
            IsActive = false;
            CurrentCamera = null;
            ActiveOrb = null;

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // The LateUpdate prefix overwrote fieldOfView during the session, so it is reset from
            // the game camera's m_fov here.
            if (Camera.main != null && GameCamera.instance != null)
            {
                Camera.main.fieldOfView = GameCamera.instance.m_fov;
            }
        }

        public static void Update()
        {
            if (!IsActive) return;

            s_sessionTimer += Time.deltaTime;

            // A destroyed or disabled camera is swapped for the first listed one, whose yaw, pitch
            // and FOV are loaded as when cycling.
            if (CurrentCamera == null || !CurrentCamera.isActiveAndEnabled)
            {
                if (OdinsEyeCamera.AllCameras.Count > 0)
                {
                    CurrentCamera = OdinsEyeCamera.AllCameras[0];
                    s_currentYaw = CurrentCamera.GetYaw();
                    s_currentPitch = CurrentCamera.GetPitch();
                    s_currentFov = CurrentCamera.GetFOV();
                }
                else
                {
                    // With no cameras left, the session ends and the rest of the frame is skipped.
                    StopScrying();
                    return;
                }
            }
            
            // Exit key triggers (Esc, Space and Enter)
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return))
            {
                // Returning right away keeps later steps from calling SetPTZ on CurrentCamera,
                // which StopScrying has set to null.
                StopScrying();
                return;
            }

            // Camera cycling
            if (Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.LeftArrow))
            {
                // The else-if gives Q/Left priority when both directions are pressed in one frame.
                CycleCamera(-1);
            }
            else if (Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.RightArrow))
            {
                CycleCamera(1);
            }

            // Center inputs
            if (Input.GetKeyDown(KeyCode.R))
            {
                // Resets to 0 pan, 0 tilt and 60 FOV, which OnGUI shows as 1.0x zoom.
                s_currentYaw = 0f;
                s_currentPitch = 0f;
                s_currentFov = 60f;
                CurrentCamera.SetPTZ(0f, 0f, 60f);
            }

            // Mouse panning
            float deltaX = Input.GetAxis("Mouse X");
            float deltaY = Input.GetAxis("Mouse Y");

            // Tiny axis noise is ignored, so SetPTZ is only called on real movement.
            if (Mathf.Abs(deltaX) > 0.001f || Mathf.Abs(deltaY) > 0.001f)
            {
                // Each axis unit moves 2.2 degrees, so deltaX 5 adds 11 degrees. Yaw stays within
                // ±75 and pitch within -50..40. The Y delta is subtracted, so a positive deltaY
                // lowers the pitch value.
                s_currentYaw = Mathf.Clamp(s_currentYaw + (deltaX * 2.2f), -75f, 75f);
                s_currentPitch = Mathf.Clamp(s_currentPitch - (deltaY * 2.2f), -50f, 40f);
                CurrentCamera.SetPTZ(s_currentYaw, s_currentPitch, s_currentFov);
            }

            // Mouse scrolling zoom
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            if (Mathf.Abs(scroll) > 0.001f)
            {
                // Scroll 0.1 takes 2 degrees off the FOV, narrowing the view. Clamping to 25..75
                // bounds the HUD zoom to 0.8x..2.4x.
                s_currentFov = Mathf.Clamp(s_currentFov - (scroll * 20f), 25f, 75f);
                CurrentCamera.SetPTZ(s_currentYaw, s_currentPitch, s_currentFov);
            }
        }

        public static void CycleCamera(int dir)
        {
            if (OdinsEyeCamera.AllCameras.Count == 0) return;

            // IndexOf gives -1 when CurrentCamera is not in the list, so a step of +1 lands on
            // index 0.
            int currentIndex = OdinsEyeCamera.AllCameras.IndexOf(CurrentCamera);
            // C# % keeps the dividend's sign. With 3 cameras, index 0 and dir -1 give -1, which
            // the next line corrects to 2.
            currentIndex = (currentIndex + dir) % OdinsEyeCamera.AllCameras.Count;
            if (currentIndex < 0) currentIndex += OdinsEyeCamera.AllCameras.Count;

            CurrentCamera = OdinsEyeCamera.AllCameras[currentIndex];

            s_currentYaw = CurrentCamera.GetYaw();
            s_currentPitch = CurrentCamera.GetPitch();
            s_currentFov = CurrentCamera.GetFOV();
            
            // Sync the active orb
            if (ActiveOrb != null)
            {
                // The orb is passed the same direction after the session has already switched its
                // own camera.
                ActiveOrb.CycleCamera(dir);
            }
        }

        public static void OnGUI()
        {
            // Both checks are needed: StopScrying can run mid-frame, and CurrentCamera is
            // dereferenced below.
            if (!IsActive || CurrentCamera == null) return;

            // Styles are built here rather than at start because GUI.skin is only usable inside an
            // OnGUI call.
            InitStyles();

            int width = Screen.width;
            int height = Screen.height;

            // Render semi-transparent HUD header and footer bars
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            // A 46-pixel header and a 52-pixel footer; the labels below are placed inside these
            // bands.
            GUI.DrawTexture(new Rect(0, 0, width, 46), s_blackTex);
            GUI.DrawTexture(new Rect(0, height - 52, width, 52), s_blackTex);
            GUI.color = Color.white;

            // Get state metrics
            int totalCameras = OdinsEyeCamera.AllCameras.Count;
            // One-based for display; it shows 0 if the camera has left the list.
            int camIndex = OdinsEyeCamera.AllCameras.IndexOf(CurrentCamera) + 1;
            string camName = CurrentCamera.GetCameraName();
            string trophyName = CurrentCamera.GetTrophyDisplayName(null);

            // Live recording badge
            string liveBadge = ((int)(s_sessionTimer * 2f)) % 2 == 0 ? "<color=#ef4444>● LIVE</color>" : "<color=#7f1d1d>○ LIVE</color>";

            // Game time display
            float dayFrac = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;
            // The day fraction maps onto 24 hours: 0.7 gives 16.8, so 16 hours and 0.8×60 = 48
            // minutes, shown as 16:48. Without EnvMan the value falls back to 0.5, shown as 12:00.
            int hours = (int)(dayFrac * 24f);
            int minutes = (int)((dayFrac * 24f - hours) * 60f);
            string gameTime = string.Format("{0:D2}:{1:D2}", hours, minutes);

            string headerLine = string.Format("{0}   |   <b>CAM [{1}/{2}] {3}</b>   |   TROPHY: {4}   |   VALHEIM TIME: {5}", 
                liveBadge, camIndex, totalCameras, camName.ToUpper(), trophyName, gameTime);
            
            GUI.Label(new Rect(20, 10, width - 40, 30), headerLine, s_headerStyle);

            // Render footer telemetry stats
            float zoomX = 60f / Mathf.Max(s_currentFov, 1f);
            // Zoom is 60 divided by FOV, so FOV 30 reads 2.0x. The Max guard avoids division by
            // zero. The three-part format prints an explicit sign, for example +12.5 or -3.0.
            string stats = string.Format("PAN: {0:+0.0;-0.0;0.0}°   TILT: {1:+0.0;-0.0;0.0}°   ZOOM: {2:0.0}x (FOV {3:0}°)   |   [Mouse] Pan/Tilt   [Scroll] Zoom   [Q/E] Switch Cam   [R] Center   [Space/Esc] Exit", 
                s_currentYaw, s_currentPitch, zoomX, s_currentFov);
            
            GUI.Label(new Rect(20, height - 42, width - 40, 32), stats, s_telemetryStyle);

            // Subtle center cyan crosshair
            float centerX = width * 0.5f;
            float centerY = height * 0.5f;
            GUI.color = new Color(0.22f, 0.74f, 0.98f, 0.45f);
            // Horizontal line
            GUI.DrawTexture(new Rect(centerX - 18, centerY - 1, 36, 2), s_blackTex);
            // Vertical line
            GUI.DrawTexture(new Rect(centerX - 1, centerY - 18, 2, 36), s_blackTex);
            GUI.color = Color.white;

            // Threat scanner warning indicator
            List<Character> threats = CurrentCamera.ScanThreats();
            // Threats are scanned on every OnGUI pass. One threat shows its localized name, and
            // more show a count, for example "3 HOSTILES".
            if (threats.Count > 0)
            {
                float alertW = 420f;
                float alertH = 34f;
                // Centred horizontally and placed 60 pixels down, just below the 46-pixel header.
                Rect alertRect = new Rect((width - alertW) * 0.5f, 60, alertW, alertH);
                
                GUI.color = new Color(0.7f, 0.1f, 0.1f, 0.75f);
                GUI.DrawTexture(alertRect, s_blackTex);
                GUI.color = Color.white;
                
                string alertName = threats.Count == 1 ? Localization.instance.Localize(threats[0].m_name) : $"{threats.Count} HOSTILES";
                GUI.Label(alertRect, "⚠ WARNING: " + alertName.ToUpper() + " DETECTED IN SECTOR", s_alertStyle);
            }
        }

        /// <summary>
        /// Each object is created only while its field is null, so repeated calls cost only null
        /// checks. Apply uploads the single SetPixel change.
        /// </summary>
        private static void InitStyles()
        {
            if (s_blackTex == null)
            {
                s_blackTex = new Texture2D(1, 1);
                s_blackTex.SetPixel(0, 0, Color.black);
                s_blackTex.Apply();
            }

            if (s_headerStyle == null)
            {
                s_headerStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15,
                    fontStyle = FontStyle.Normal,
                    alignment = TextAnchor.MiddleLeft
                };
                s_headerStyle.normal.textColor = new Color(0.85f, 0.92f, 1f);
            }

            if (s_telemetryStyle == null)
            {
                s_telemetryStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 13,
                    fontStyle = FontStyle.Normal,
                    alignment = TextAnchor.MiddleLeft
                };
                s_telemetryStyle.normal.textColor = new Color(0.75f, 0.85f, 0.95f);
            }

            if (s_alertStyle == null)
            {
                s_alertStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 14,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
                s_alertStyle.normal.textColor = new Color(1f, 0.9f, 0.2f);
            }
        }
    }

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    [HarmonyPatchCategory(OdinsEyePlugin.PluginGUID)]
    public static class GameCamera_LateUpdate_Patch
    {
        /// <summary>
        /// Looked up by name once; it may be null, which the conditional invoke below tolerates.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_updateListner = 
            AccessTools.Method(typeof(GameCamera), "UpdateListner");

        /// <summary>
        /// Each frame, the game camera takes the eye position, rotation and FOV of the current
        /// scrying camera. Returning false skips the original LateUpdate, and outside a session the
        /// original runs unchanged.
        /// </summary>
        public static bool Prefix(GameCamera __instance)
        {
            if (ScryingSession.IsActive && ScryingSession.CurrentCamera != null)
            {
                // Override position, rotation, and FOV
                __instance.transform.position = ScryingSession.CurrentCamera.GetCameraEyePosition();
                __instance.transform.rotation = ScryingSession.CurrentCamera.GetCameraEyeRotation();

                Camera mainCam = __instance.GetComponent<Camera>();
                if (mainCam != null)
                {
                    mainCam.fieldOfView = ScryingSession.CurrentCamera.GetFOV();
                }

                // Also adjust skybox camera if present to sync distant world
                if (__instance.m_skyCamera != null)
                {
                    // The sky camera gets the same FOV so the distant view matches the main view.
                    __instance.m_skyCamera.fieldOfView = ScryingSession.CurrentCamera.GetFOV();
                }

                // Skip rest of vanilla update since we handled orientation and FOV
                try
                {
                    // The original LateUpdate is skipped, so UpdateListner is invoked here by
                    // reflection. Any exception is swallowed, so the override still returns false.
                    s_updateListner?.Invoke(__instance, null);
                }
                catch { }

                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    [HarmonyPatchCategory(OdinsEyePlugin.PluginGUID)]
    public static class PlayerController_TakeInput_Patch
    {
        public static bool Prefix(ref bool __result)
        {
            if (ScryingSession.IsActive)
            {
                // Skipping the original with a false result means the controller reports no input
                // taken.
                __result = false;
                return false; // Skip vanilla input processing completely
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
    [HarmonyPatchCategory(OdinsEyePlugin.PluginGUID)]
    public static class PlayerController_InInventoryEtc_Patch
    {
        public static void Postfix(ref bool __result)
        {
            if (ScryingSession.IsActive)
            {
                // As a postfix this runs after the original and overrides whatever it computed.
                __result = true; // Treat the player as busy while scrying
            }
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    [HarmonyPatchCategory(OdinsEyePlugin.PluginGUID)]
    public static class Player_TakeInput_Patch
    {
        public static bool Prefix(ref bool __result)
        {
            if (ScryingSession.IsActive)
            {
                // The same suppression is applied to Player.TakeInput as to the controller.
                __result = false;
                return false;
            }
            return true;
        }
    }
}
