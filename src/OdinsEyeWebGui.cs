/*
 * Runs a localhost-only HTTP server for the plugin that serves a dashboard page, a live MJPEG
 * feed, single JPEG snapshots, a JSON status report and POST endpoints that choose a camera and
 * pan, tilt or zoom it. Frames come from CaptureFrameOnMainThread, which renders the selected
 * camera into a 480x270 texture, encodes it as JPEG and publishes the bytes under a lock. A
 * background thread accepts connections and hands each request to the thread pool, where handlers
 * only read the published bytes. Handlers queue any work on cameras or game objects through
 * OdinsEyePlugin.RunOnMainThread. The static fields share the selected camera index, viewer count
 * and latest frame between the main thread and every request thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using Newtonsoft.Json;
using System.IO;

namespace OdinsEye
{
    /// <summary>
    /// One instance owns one listener, but the frame, textures and selected camera are static, so
    /// they are shared by every instance and by the static capture method.
    /// </summary>
    public class OdinsEyeWebGui
    {
        private readonly int m_port;
        private HttpListener m_listener;
        private Thread m_listenerThread;
        /// <summary>
        /// Volatile because Stop writes it while the listener thread and stream handlers on pool
        /// threads read it in their loop conditions.
        /// </summary>
        private volatile bool m_running;

        /// <summary>
        /// Guards the swap of s_latestJpegBytes. A capture installs a new array rather than filling
        /// the old one, so readers copy the reference under the lock and write it out after
        /// releasing the lock.
        /// </summary>
        private static readonly object s_frameLock = new object();
        private static byte[] s_latestJpegBytes = null;
        /// <summary>
        /// Index into OdinsEyeCamera.AllCameras. HandleSelectCamera stores any posted integer
        /// without a range check, so each reader checks bounds, and the capture path resets it to 0
        /// when it is out of range.
        /// </summary>
        private static int s_activeWebCamIndex = 0;
        /// <summary>
        /// Count of open /stream connections, changed only through Interlocked. While it is zero,
        /// capture stops once a first frame exists.
        /// </summary>
        private static volatile int s_activeStreamViewers = 0;

        /// <summary>
        /// Created on first capture, reused on every later one, and released in Stop.
        /// </summary>
        private static RenderTexture s_webRenderTexture;
        private static Texture2D s_webTexture;
        /// <summary>
        /// Seconds accumulated since the last capture, compared against 1/fps.
        /// </summary>
        private static float s_frameCaptureTimer;

        public OdinsEyeWebGui(int port)
        {
            m_port = port;
        }

        /// <summary>
        /// If the listener cannot start, for example because the port is taken, the exception is
        /// logged and m_running stays false. No listener thread is created in that case.
        /// </summary>
        public void Start()
        {
            try
            {
                m_listener = new HttpListener();
                m_listener.Prefixes.Add($"http://127.0.0.1:{m_port}/");
                m_listener.Start();
                m_running = true;

                // Background thread, so it does not keep the process alive on exit. GetContext
                // blocks inside it.
                m_listenerThread = new Thread(ListenLoop) { IsBackground = true };
                m_listenerThread.Start();

                OdinsEyePlugin.Log.LogInfo($"Odin's Eye: Web Control Room running at http://127.0.0.1:{m_port}/");
            }
            catch (Exception ex)
            {
                m_running = false;
                OdinsEyePlugin.Log.LogWarning($"Odin's Eye: could not start web server on port {m_port}: {ex.Message}");
            }
        }

        /// <summary>
        /// Clearing m_running first makes the stream loops exit on their next pass. Stopping the
        /// listener makes the blocked GetContext throw, which ends ListenLoop. Errors from stopping
        /// the listener are ignored so the textures are still released.
        /// </summary>
        public void Stop()
        {
            m_running = false;
            try
            {
                m_listener?.Stop();
                m_listener = null;
            }
            catch { }

            if (s_webRenderTexture != null)
            {
                s_webRenderTexture.Release();
                UnityEngine.Object.Destroy(s_webRenderTexture);
                s_webRenderTexture = null;
            }
            if (s_webTexture != null)
            {
                UnityEngine.Object.Destroy(s_webTexture);
                s_webTexture = null;
            }
        }

        /// <summary>
        /// Advances a timer by Time.deltaTime on each call, so frames come at the configured rate
        /// only when this runs once per Unity frame. It reads and writes Unity textures, hence the
        /// main-thread requirement.
        /// </summary>
        public static void CaptureFrameOnMainThread()
        {
            // Skips the work when nobody is streaming, but only after one frame exists. /snapshot
            // and the status page then get that older frame until a viewer connects.
            if (s_activeStreamViewers <= 0 && s_latestJpegBytes != null)
            {
                return;
            }

            if (OdinsEyeCamera.AllCameras.Count == 0)
            {
                return;
            }

            // The rate falls back to 5 when the config entry is null or not positive. With 5 fps
            // the interval is 0.2 s, so a game at 60 fps captures on about every 12th call.
            int fps = OdinsEyePlugin.WebStreamFps != null ? OdinsEyePlugin.WebStreamFps.Value : 5;
            if (fps <= 0)
            {
                fps = 5;
            }
            float interval = 1.0f / fps;

            s_frameCaptureTimer += Time.deltaTime;
            if (s_frameCaptureTimer < interval)
            {
                return;
            }
            // Resetting to zero rather than subtracting the interval drops the leftover time, so
            // the real rate can fall slightly below the target.
            s_frameCaptureTimer = 0f;

            if (s_activeWebCamIndex < 0 || s_activeWebCamIndex >= OdinsEyeCamera.AllCameras.Count)
            {
                s_activeWebCamIndex = 0;
            }

            // A null entry skips this capture but keeps the timer reset, so the next try waits a
            // full interval.
            OdinsEyeCamera cam = OdinsEyeCamera.AllCameras[s_activeWebCamIndex];
            if (cam == null) return;

            if (s_webRenderTexture == null)
            {
                // Fixed 480x270 (16:9) target with a 16-bit depth buffer. The ReadPixels rectangle
                // and the Texture2D size below must match these numbers.
                s_webRenderTexture = new RenderTexture(480, 270, 16, RenderTextureFormat.ARGB32)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                s_webRenderTexture.Create();
            }

            if (s_webTexture == null)
            {
                s_webTexture = new Texture2D(480, 270, TextureFormat.RGB24, false);
            }

            // Renders the chosen camera into the shared target before its pixels are read back.
            cam.RenderToTexture(s_webRenderTexture);

            // ReadPixels copies from whichever RenderTexture is active, so the capture target is
            // made active for the copy and the previous one is restored afterwards.
            RenderTexture prevActive = RenderTexture.active;
            RenderTexture.active = s_webRenderTexture;
            s_webTexture.ReadPixels(new Rect(0, 0, 480, 270), 0, 0);
            s_webTexture.Apply();
            RenderTexture.active = prevActive;

            // JPEG quality 68 on Unity's 1–100 scale. Encoding happens here on the main thread, so
            // request threads only copy finished bytes.
            byte[] jpgBytes = s_webTexture.EncodeToJPG(68);

            lock (s_frameLock)
            {
                s_latestJpegBytes = jpgBytes;
            }
        }

        /// <summary>
        /// Each accepted request goes to the thread pool, so a long-lived /stream connection does
        /// not block other requests. HttpListenerException, which the listener throws when stopped,
        /// ends the loop. Other errors are logged only while running, and accepting continues.
        /// </summary>
        private void ListenLoop()
        {
            while (m_running && m_listener != null && m_listener.IsListening)
            {
                try
                {
                    HttpListenerContext ctx = m_listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => HandleRequest(ctx));
                }
                catch (HttpListenerException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (m_running)
                    {
                        OdinsEyePlugin.Log.LogError("Odin's Eye: Web listener exception: " + ex.Message);
                    }
                }
            }
        }

        private void HandleRequest(HttpListenerContext ctx)
        {
            try
            {
                // Drops any query string, so "/snapshot?t=1" routes as "/snapshot". A null RawUrl
                // is treated as the dashboard.
                string path = (ctx.Request.RawUrl ?? "/").Split('?')[0];

                if (path == "/" || path == "/index.html")
                {
                    ServeDashboard(ctx);
                }
                else if (path == "/stream")
                {
                    ServeMjpegStream(ctx);
                }
                else if (path == "/snapshot")
                {
                    ServeSnapshot(ctx);
                }
                else if (path == "/api/status")
                {
                    ServeStatusJson(ctx);
                }
                else if (path == "/api/select" && ctx.Request.HttpMethod == "POST")
                {
                    HandleSelectCamera(ctx);
                }
                else if (path == "/api/ptz" && ctx.Request.HttpMethod == "POST")
                {
                    HandlePtzCommand(ctx);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            }
            catch (Exception ex)
            {
                // The response may already be partly sent or closed, so setting 500 and closing
                // are guarded. The full exception is still logged.
                try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
                OdinsEyePlugin.Log.LogError("Odin's Eye: error handling request: " + ex);
            }
        }

        /// <summary>
        /// Builds the page anew on each request. Setting ContentLength64 before writing sends a
        /// fixed-length body.
        /// </summary>
        private void ServeDashboard(HttpListenerContext ctx)
        {
            string html = BuildDashboardHtml();
            byte[] bytes = Encoding.UTF8.GetBytes(html);
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private void ServeSnapshot(HttpListenerContext ctx)
        {
            byte[] jpg;
            lock (s_frameLock)
            {
                jpg = s_latestJpegBytes;
            }

            // 503 until the first capture has completed, for example before any camera exists.
            if (jpg == null || jpg.Length == 0)
            {
                ctx.Response.StatusCode = 503;
                ctx.Response.Close();
                return;
            }

            ctx.Response.ContentType = "image/jpeg";
            ctx.Response.ContentLength64 = jpg.Length;
            ctx.Response.OutputStream.Write(jpg, 0, jpg.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// The increment comes first so the next capture call sees a viewer and starts producing
        /// fresh frames. The finally block undoes it however the loop ends.
        /// </summary>
        private void ServeMjpegStream(HttpListenerContext ctx)
        {
            Interlocked.Increment(ref s_activeStreamViewers);
            try
            {
                ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=frame";
                ctx.Response.SendChunked = true;
                Stream s = ctx.Response.OutputStream;

                int fps = OdinsEyePlugin.WebStreamFps != null ? OdinsEyePlugin.WebStreamFps.Value : 5;
                if (fps <= 0) fps = 5;
                // Delay is 1000/fps ms in integer division, clamped to 100–500. For example, 5 fps
                // gives 200 ms, 30 fps gives 33 and is raised to 100, and 1 fps gives 1000 and is
                // cut to 500. The loop may resend an unchanged frame or skip frames when its pace
                // differs from the capture rate.
                int delay = Mathf.Clamp(1000 / fps, 100, 500);

                // In practice the loop ends when a write throws after the client disconnects, or
                // when Stop clears m_running.
                while (m_running && ctx.Response.OutputStream.CanWrite)
                {
                    byte[] jpg;
                    lock (s_frameLock)
                    {
                        jpg = s_latestJpegBytes;
                    }

                    if (jpg != null && jpg.Length > 0)
                    {
                        // Each part starts with the "--frame" boundary declared in the content
                        // type, then its own headers and a blank line. A trailing CRLF follows the
                        // JPEG bytes.
                        string header = $"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {jpg.Length}\r\n\r\n";
                        byte[] head = Encoding.ASCII.GetBytes(header);
                        s.Write(head, 0, head.Length);
                        s.Write(jpg, 0, jpg.Length);
                        byte[] tail = Encoding.ASCII.GetBytes("\r\n");
                        s.Write(tail, 0, tail.Length);
                        s.Flush();
                    }

                    Thread.Sleep(delay);
                }
            }
            catch
            {
                // Connection closed by client
            }
            finally
            {
                Interlocked.Decrement(ref s_activeStreamViewers);
                try { ctx.Response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Camera data is read inside a main-thread callback. This pool thread waits for that
        /// callback before it serializes the lists.
        /// </summary>
        private void ServeStatusJson(HttpListenerContext ctx)
        {
            var cameras = new List<object>();
            var threatNames = new List<string>();
            var filled = new ManualResetEvent(false);

            OdinsEyePlugin.RunOnMainThread(() =>
            {
                for (int i = 0; i < OdinsEyeCamera.AllCameras.Count; i++)
                {
                    var cam = OdinsEyeCamera.AllCameras[i];
                    if (cam == null) continue;

                    // Anonymous objects serialize with these property names (id, name, trophy,
                    // yaw, pitch, fov), which the dashboard script reads. id is the list index
                    // that /api/select expects, and null entries are skipped without renumbering.
                    cameras.Add(new
                    {
                        id = i,
                        name = cam.GetCameraName(),
                        trophy = cam.GetTrophyDisplayName(null),
                        yaw = cam.GetYaw(),
                        pitch = cam.GetPitch(),
                        fov = cam.GetFOV()
                    });
                }

                // Threats are reported only for the selected camera. Each creature name is passed
                // through the game's localization before it is sent.
                if (s_activeWebCamIndex >= 0 && s_activeWebCamIndex < OdinsEyeCamera.AllCameras.Count)
                {
                    var cam = OdinsEyeCamera.AllCameras[s_activeWebCamIndex];
                    var threats = cam?.ScanThreats();
                    if (threats != null)
                    {
                        foreach (var c in threats)
                        {
                            if (c != null) threatNames.Add(Localization.instance.Localize(c.m_name));
                        }
                    }
                }
            });

            // The queue runs in order and goes on past a failing action, so this marks the lists
            // as filled (or the callback as failed), however long the main thread takes.
            OdinsEyePlugin.RunOnMainThread(() => filled.Set());
            // Blocks this request thread until the queued marker action has run on the main
            // thread.
            filled.WaitOne();
            filled.Close();

            // activeCamera is read here, outside the main-thread callback, so it can differ from
            // the index used for the threat scan. serverTime uses the local clock in 24-hour form.
            var status = new
            {
                activeCamera = s_activeWebCamIndex,
                cameras = cameras,
                threats = threatNames,
                serverTime = DateTime.Now.ToString("HH:mm:ss")
            };

            string json = JsonConvert.SerializeObject(status);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>
        /// Expects a body like {"id":2}. Malformed JSON throws and becomes a 500 in HandleRequest.
        /// A body without "id" still gets 200 and changes nothing.
        /// </summary>
        private void HandleSelectCamera(HttpListenerContext ctx)
        {
            using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding))
            {
                string body = reader.ReadToEnd();
                var data = JsonConvert.DeserializeObject<Dictionary<string, int>>(body);
                if (data != null && data.TryGetValue("id", out int id))
                {
                    s_activeWebCamIndex = id;
                }
            }
            ctx.Response.StatusCode = 200;
            ctx.Response.Close();
        }

        /// <summary>
        /// When yaw, pitch and fov are all present, SetPTZ sets them as absolute values. Otherwise
        /// the d-keys are deltas, with missing keys counted as 0. {"dyaw":5} becomes
        /// AdjustPTZ(5,0,0), while {"yaw":10,"pitch":0} lacks fov and becomes AdjustPTZ(0,0,0).
        /// </summary>
        private void HandlePtzCommand(HttpListenerContext ctx)
        {
            using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding))
            {
                string body = reader.ReadToEnd();
                var data = JsonConvert.DeserializeObject<Dictionary<string, float>>(body);
                if (data != null)
                {
                    // The change is only queued. The camera index is read again when the action
                    // runs on the main thread, so a select arriving in between redirects it.
                    OdinsEyePlugin.RunOnMainThread(() =>
                    {
                        if (s_activeWebCamIndex >= 0 && s_activeWebCamIndex < OdinsEyeCamera.AllCameras.Count)
                        {
                            var cam = OdinsEyeCamera.AllCameras[s_activeWebCamIndex];
                            if (cam != null)
                            {
                                if (data.TryGetValue("yaw", out float yaw) &&
                                    data.TryGetValue("pitch", out float pitch) &&
                                    data.TryGetValue("fov", out float fov))
                                {
                                    cam.SetPTZ(yaw, pitch, fov);
                                }
                                else
                                {
                                    float dyaw = data.ContainsKey("dyaw") ? data["dyaw"] : 0f;
                                    float dpitch = data.ContainsKey("dpitch") ? data["dpitch"] : 0f;
                                    float dfov = data.ContainsKey("dfov") ? data["dfov"] : 0f;
                                    cam.AdjustPTZ(dyaw, dpitch, dfov);
                                }
                            }
                        }
                    });
                }
            }
            // The 200 is sent before the queued change has run, so a status fetch made right after
            // the response may still show the old angles.
            ctx.Response.StatusCode = 200;
            ctx.Response.Close();
        }

        /// <summary>
        /// The page's script polls /api/status every 1500 ms and redraws the camera buttons,
        /// overlay, sliders and threat panel. Arrow and zoom buttons post deltas of 5, the center
        /// button and sliders post absolute values, and each post refreshes status. Names pass
        /// through escapeHtml before they reach innerHTML. Doubled quotes inside the verbatim
        /// strings produce single quote characters in the page.
        /// </summary>
        private string BuildDashboardHtml()
        {
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html lang='en'>\n<head>\n<meta charset='utf-8'>");
            sb.Append("<meta name='viewport' content='width=device-width, initial-scale=1.0'>");
            sb.Append("<title>Odin's Eye — Norse CCTV Terminal</title>\n<style>\n");
            sb.Append("nav.top{position:sticky;top:0;z-index:20;font-family:Segoe UI,Arial,sans-serif;background:#0d1219;border-bottom:1px solid #2b3b4c;padding:6px 14px;display:flex;align-items:center;gap:6px;flex-wrap:wrap}\nnav.top .brand{color:#7f8fa0;font-size:11px;text-transform:uppercase;letter-spacing:.6px;margin-right:8px}\nnav.top a{color:#9fc3dd;text-decoration:none;font-size:13px;padding:4px 9px;border-radius:5px}\nnav.top a:hover{background:#1a2530}\nnav.top a.here{background:#3a2b4c;border:1px solid #55406b;color:#efe0ff}\n");
            sb.Append(@"
body { margin: 0; background: #0b0f15; color: #cbd5e1; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; }
.container { max-width: 1200px; margin: 20px auto; padding: 0 16px; }
.header-box { display: flex; align-items: center; justify-content: space-between; border-bottom: 2px solid #1e293b; padding-bottom: 12px; margin-bottom: 20px; }
.title { font-size: 22px; font-weight: 700; color: #38bdf8; display: flex; align-items: center; gap: 10px; }
.rec-badge { background: #ef4444; color: white; font-size: 11px; padding: 3px 8px; border-radius: 4px; font-weight: 700; letter-spacing: 1px; animation: pulse 1.5s infinite; }
@keyframes pulse { 0%, 100% { opacity: 1; } 50% { opacity: 0.4; } }
.grid { display: grid; grid-template-columns: 2fr 1fr; gap: 20px; }
@media (max-width: 860px) { .grid { grid-template-columns: 1fr; } }
.video-card { background: #131b26; border: 1px solid #1e293b; border-radius: 8px; overflow: hidden; position: relative; }
.video-screen { width: 100%; aspect-ratio: 16/9; background: #05070a; display: flex; align-items: center; justify-content: center; }
.video-screen img { width: 100%; height: 100%; object-fit: contain; }
.video-overlay { position: absolute; top: 12px; left: 14px; background: rgba(0,0,0,0.65); padding: 4px 10px; border-radius: 4px; font-family: monospace; font-size: 13px; color: #38bdf8; }
.panel { background: #131b26; border: 1px solid #1e293b; border-radius: 8px; padding: 18px; margin-bottom: 18px; }
.panel-title { font-size: 14px; font-weight: 600; text-transform: uppercase; letter-spacing: 1px; color: #94a3b8; margin-top: 0; margin-bottom: 14px; border-bottom: 1px solid #1e293b; padding-bottom: 6px; }
.cam-list { display: flex; flex-direction: column; gap: 8px; }
.cam-btn { background: #1e293b; border: 1px solid #334155; color: #cbd5e1; padding: 10px 14px; border-radius: 6px; text-align: left; cursor: pointer; transition: 0.15s; font-size: 13px; display: flex; justify-content: space-between; align-items: center; }
.cam-btn:hover { background: #334155; border-color: #38bdf8; }
.cam-btn.active { background: #0369a1; border-color: #38bdf8; color: white; font-weight: 600; }
.ptz-grid { display: grid; grid-template-columns: repeat(3, 1fr); gap: 8px; max-width: 200px; margin: 0 auto 16px auto; }
.ptz-btn { background: #1e293b; border: 1px solid #334155; color: #e2e8f0; font-size: 16px; padding: 12px; border-radius: 6px; cursor: pointer; display: flex; align-items: center; justify-content: center; user-select: none; }
.ptz-btn:hover { background: #38bdf8; color: #0f172a; border-color: #38bdf8; }
.zoom-bar { display: flex; gap: 10px; margin-bottom: 16px; }
.zoom-btn { flex: 1; background: #1e293b; border: 1px solid #334155; color: white; padding: 8px; border-radius: 6px; cursor: pointer; font-weight: 600; }
.zoom-btn:hover { background: #0284c7; }
.slider-group { margin-bottom: 12px; }
.slider-group label { display: flex; justify-content: space-between; font-size: 12px; color: #94a3b8; margin-bottom: 4px; }
.slider-group input { width: 100%; accent-color: #38bdf8; }
.threat-box { background: rgba(239, 68, 68, 0.15); border: 1px solid #ef4444; border-radius: 6px; padding: 12px; color: #fca5a5; font-size: 13px; }
");
            // Closes the style block opened above. Both the inline nav rules and the verbatim
            // stylesheet must come before this line.
            sb.Append("</style>\n</head>\n<body>\n");
            // The feed image loads /stream and switches its source to /snapshot on error, a single
            // still that does not refresh.
            sb.Append(MelvoVia.Web.WebNav.Html("odinseye"))
              .Append(
@"
<div class='container'>
  <div class='header-box'>
    <div class='title'>
      <span>👁️ Odin's Eye</span>
      <span class='rec-badge'>LIVE</span>
    </div>
    <div style='color: #64748b; font-size: 13px;'>Local CCTV Terminal (Port 8794)</div>
  </div>

  <div class='grid'>
    <!-- Left: Video Stream -->
    <div>
      <div class='video-card'>
        <div class='video-screen'>
          <img id='streamImg' src='/stream' alt='Live Surveillance Stream' onerror='this.src=""/snapshot""'>
        </div>
        <div class='video-overlay' id='camOverlay'>LIVE • FEED ACTIVE</div>
      </div>

      <div class='panel' style='margin-top: 18px;'>
        <div class='panel-title'>Threat Radar & Motion Sensors</div>
        <div id='threatSection'>
          <div style='color: #64748b; font-size: 13px;'>No hostiles detected in camera sector.</div>
        </div>
      </div>
    </div>

    <!-- Right: Controls -->
    <div>
      <!-- Camera Selection -->
      <div class='panel'>
        <div class='panel-title'>Base Cameras</div>
        <div class='cam-list' id='camList'>
          <div style='color: #64748b; font-size: 13px;'>Loading cameras...</div>
        </div>
      </div>

      <!-- PTZ Controls -->
      <div class='panel'>
        <div class='panel-title'>PTZ Remote Swivel</div>
        <div class='ptz-grid'>
          <div></div>
          <button class='ptz-btn' onclick='movePTZ(0, 5, 0)' title='Tilt Up'>▲</button>
          <div></div>
          <button class='ptz-btn' onclick='movePTZ(-5, 0, 0)' title='Pan Left'>◄</button>
          <button class='ptz-btn' onclick='setPTZ(0, 0, 60)' title='Center Head'>⟲</button>
          <button class='ptz-btn' onclick='movePTZ(5, 0, 0)' title='Pan Right'>►</button>
          <div></div>
          <button class='ptz-btn' onclick='movePTZ(0, -5, 0)' title='Tilt Down'>▼</button>
          <div></div>
        </div>

        <div class='zoom-bar'>
          <button class='zoom-btn' onclick='movePTZ(0, 0, -5)'>🔍 Zoom In</button>
          <button class='zoom-btn' onclick='movePTZ(0, 0, 5)'>🔍 Zoom Out</button>
        </div>

        <div class='slider-group'>
          <label><span>Pan (Yaw)</span><span id='valYaw'>0°</span></label>
          <input type='range' min='-75' max='75' value='0' id='sliderYaw' oninput='applySlider()'>
        </div>
        <div class='slider-group'>
          <label><span>Tilt (Pitch)</span><span id='valPitch'>0°</span></label>
          <input type='range' min='-50' max='40' value='0' id='sliderPitch' oninput='applySlider()'>
        </div>
        <div class='slider-group'>
          <label><span>Field of View</span><span id='valFov'>60°</span></label>
          <input type='range' min='25' max='75' value='60' id='sliderFov' oninput='applySlider()'>
        </div>
      </div>
    </div>
  </div>
</div>

<script>
let currentCamId = 0;

function escapeHtml(s) {
  return String(s).replace(/[&<>""']/g, ch => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '""': '&quot;', ""'"": '&#39;' })[ch]);
}

function fetchStatus() {
  fetch('/api/status')
    .then(r => r.json())
    .then(data => {
      currentCamId = data.activeCamera;
      renderCameras(data.cameras, data.activeCamera);
      renderThreats(data.threats);
    })
    .catch(() => {});
}

function renderCameras(cams, activeId) {
  const container = document.getElementById('camList');
  if (!cams || cams.length === 0) {
    container.innerHTML = '<div style=""color: #64748b; font-size: 13px;"">No Odin&apos;s Eye cameras mounted yet.</div>';
    return;
  }

  let html = '';
  cams.forEach(c => {
    const isAct = c.id === activeId;
    if (isAct) {
      document.getElementById('camOverlay').innerText = `CAM [${c.id+1}]: ${c.name.toUpperCase()} (${c.trophy})`;
      document.getElementById('sliderYaw').value = Math.round(c.yaw);
      document.getElementById('sliderPitch').value = Math.round(c.pitch);
      document.getElementById('sliderFov').value = Math.round(c.fov);
      document.getElementById('valYaw').innerText = Math.round(c.yaw) + '°';
      document.getElementById('valPitch').innerText = Math.round(c.pitch) + '°';
      document.getElementById('valFov').innerText = Math.round(c.fov) + '°';
    }
    html += `<button class='cam-btn ${isAct ? 'active' : ''}' onclick='selectCamera(${c.id})'>
      <span><b>${escapeHtml(c.name)}</b> <small style=""opacity:0.75"">(${escapeHtml(c.trophy)})</small></span>
      <span>${Math.round(c.yaw)}°</span>
    </button>`;
  });
  container.innerHTML = html;
}

function renderThreats(threats) {
  const sec = document.getElementById('threatSection');
  if (!threats || threats.length === 0) {
    sec.innerHTML = '<div style=""color: #64748b; font-size: 13px;"">No hostiles detected in camera sector.</div>';
  } else {
    sec.innerHTML = `<div class='threat-box'>
      <b>⚠ WARNING: ${threats.length} HOSTILE(S) IN VIEW</b><br>
      ${threats.map(t => escapeHtml(t)).join(', ')}
    </div>`;
  }
}

function selectCamera(id) {
  fetch('/api/select', {
    method: 'POST',
    headers: { 'Content-Type': 'application/json' },
    body: JSON.stringify({ id: id })
  }).then(() => fetchStatus());
}

function movePTZ(dyaw, dpitch, dfov) {
  fetch('/api/ptz', {
    method: 'POST',
    headers: { 'Content-Type': 'application/json' },
    body: JSON.stringify({ dyaw: dyaw, dpitch: dpitch, dfov: dfov })
  }).then(() => fetchStatus());
}

function setPTZ(yaw, pitch, fov) {
  fetch('/api/ptz', {
    method: 'POST',
    headers: { 'Content-Type': 'application/json' },
    body: JSON.stringify({ yaw: yaw, pitch: pitch, fov: fov })
  }).then(() => fetchStatus());
}

function applySlider() {
  const yaw = parseFloat(document.getElementById('sliderYaw').value);
  const pitch = parseFloat(document.getElementById('sliderPitch').value);
  const fov = parseFloat(document.getElementById('sliderFov').value);
  document.getElementById('valYaw').innerText = yaw + '°';
  document.getElementById('valPitch').innerText = pitch + '°';
  document.getElementById('valFov').innerText = fov + '°';
  setPTZ(yaw, pitch, fov);
}

setInterval(fetchStatus, 1500);
fetchStatus();
</script>
</body>
</html>");

            // Returns the complete document. Nothing in it depends on the current camera state,
            // which the page fetches itself.
            return sb.ToString();
        }
    }
}
