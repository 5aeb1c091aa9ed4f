// The web control room, asked over HTTP on the plugins' free port while the tests run frames, as a
// browser asks it while the game runs; the start settings through the example run as a process.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using MelvoVia.Web;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace OdinsEye.Tests
{
    public class WebTests
    {
        // A stream left unread is closed at once, not drained, so the server sees its viewer go.
        static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler { MaxResponseDrainSize = 0 }) { BaseAddress = new Uri($"http://127.0.0.1:{Session.WebPort}/") };

        /// <summary>Sends a request, running frames until it is answered (handlers wait for the main thread),
        /// the first one after this many milliseconds.</summary>
        static HttpResponseMessage Send(string path, string post = null, bool frames = true, int late = 0)
        {
            // The request is started before any frame runs. A body makes it a POST, and no body
            // makes it a GET.
            var task = post == null ? Http.GetAsync(path) : Http.PostAsync(path, new StringContent(post));
            // late holds the frame loop back so the handler has to wait across a slow frame; with
            // late 200 the first Engine.Frame comes about 200 ms after the request.
            Thread.Sleep(late);
            // With frames false nothing is pumped and task.Result blocks, so the caller relies on
            // the route answering without a frame.
            for (; frames && !task.IsCompleted; Thread.Sleep(1)) Engine.Frame();
            return task.Result;
        }

        /// <summary>
        /// late is passed on to Send, so the status reply is made across a slow first frame.
        /// </summary>
        static JObject Status(int late = 0) => JObject.Parse(Send("api/status", late: late).Content.ReadAsStringAsync().Result);
        static int Post(string path, string body) => (int)Send(path, body).StatusCode;
        /// <summary>
        /// id may be any JSON value, so a string can be sent to see it refused; Pick(1) posts
        /// {"id": 1}.
        /// </summary>
        static int Pick(object id) => Post("api/select", new JObject { ["id"] = JToken.FromObject(id) }.ToString());
        /// <summary>
        /// Joins the camera's yaw, pitch and fov from status with spaces, giving for example "30
        /// -10 40" after a PTZ to yaw 30, pitch -10 and fov 40.
        /// </summary>
        static string Pose(int id) => string.Join(" ", new[] { "yaw", "pitch", "fov" }.Select(k => Status()["cameras"][id][k]));

        /// <summary>Cam 1 at (0 0 2) with a boar trophy, Cam 2 at (10 0 -12), both facing +z, the sample's
        /// boar 6 m before Cam 2; no greyling (it hunts the player). A first capture (a slow frame) passes.</summary>
        static void TwoCameras(string objects = "[]")
        {
            Session.Load(w =>
            {
                var list = (JArray)w["objects"];
                // ToList comes first because removing tokens while Where still enumerates the
                // JArray would change the array under it.
                list.Where(o => (string)o["prefab"] == "Greyling").ToList().ForEach(o => o.Remove());
                foreach (var o in JArray.Parse(objects)) list.Add(o);
            });
            // Using Cam 1 while looking at it gives it the Boar trophy that status later names;
            // the 13 frames after Cam 2 is placed let the first capture happen.
            Session.Run("place DFG_OdinsEyeCam 0 0 2", "look 0 0.5 2", "use", "place DFG_OdinsEyeCam 10 0 -12", "frames 13");
        }

        /// <summary>What the camera sees: the stand-in renders its background colour.</summary>
        static Camera Sensor(int id) => OdinsEyeCamera.AllCameras[id].GetComponentsInChildren<Camera>(true).Single();

        /// <summary>
        /// Reads private static fields of OdinsEyeWebGui by name; a misspelt name gives null, and
        /// the caller's GetValue or SetValue then throws.
        /// </summary>
        static FieldInfo Field(string name) => typeof(OdinsEyeWebGui).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>No frame made yet, as right after the start.</summary>
        static void ClearFrame() => Field("s_latestJpegBytes").SetValue(null, null);

        /// <summary>Waits for the server to see a closed stream's viewer go (at its next part).</summary>
        static void NoViewers()
        {
            // Polls up to 300 times at 10 ms, about 3 s, because the server notices a closed
            // stream only when it next writes a part to it.
            for (int i = 0; i < 300 && (int)Field("s_activeStreamViewers").GetValue(null) > 0; i++) Thread.Sleep(10);
            // Checked again after the loop so that a timeout fails here.
            Assert.Equal(0, (int)Field("s_activeStreamViewers").GetValue(null));
        }

        static Texture2D Decode(byte[] jpg)
        {
            // FF D8 is the JPEG start-of-image marker, so anything other than a JPEG fails before
            // Unity tries to load it.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpg.Take(2));
            // The 2x2 size does not matter, because LoadImage resizes the texture to the image's
            // own size.
            var tex = new Texture2D(2, 2);
            Assert.True(tex.LoadImage(jpg));
            return tex;
        }

        /// <summary>
        /// Colours in the form Hue prints them, with each channel rounded to 0 or 1.
        /// </summary>
        const string Red = "1 0 0", Green = "0 1 0", Blue = "0 0 1";
        /// <summary>
        /// Pixel (240, 135) is the centre of the 480x270 frame checked in Job4; F0 rounds each
        /// channel, so JPEG noise such as 0.98 still prints as 1.
        /// </summary>
        static string Hue(Texture2D tex) { var c = tex.GetPixel(240, 135); return $"{c.r:F0} {c.g:F0} {c.b:F0}"; }

        /// <summary>
        /// No frames run, so the image is the frame already captured and not one made for this
        /// request.
        /// </summary>
        static string Snapshot() => Hue(Decode(Send("snapshot", frames: false).Content.ReadAsByteArrayAsync().Result));

        /// <summary>One part of the MJPEG stream: its headers, then the JPEG.</summary>
        static Texture2D ReadPart(Stream s)
        {
            string head = "";
            while (!head.EndsWith("\r\n\r\n"))
                if ((head += (char)(s.ReadByte() is int b && b >= 0 ? b : throw new EndOfStreamException())) == "\r\n") head = "";
            Assert.StartsWith("--frame\r\nContent-Type: image/jpeg\r\nContent-Length: ", head);
            // Content-Length sizes the buffer, so exactly one JPEG is read and the stream is left
            // at the start of the next part.
            var jpg = new byte[int.Parse(Regex.Match(head, @"Length: (\d+)").Groups[1].Value)];
            // Read may return fewer bytes than asked for, so it loops until the buffer is full.
            for (int n = 0; n < jpg.Length;) n += s.Read(jpg, n, jpg.Length - n);
            return Decode(jpg);
        }

        [Fact]
        public void Job1_PageAtRootAndIndexCarriesTheSharedHeaderWithOdinsEyeHere()
        {
            Session.Load();
            var r = Send("");
            Assert.Equal("text/html; charset=utf-8", r.Content.Headers.ContentType.ToString());
            string html = Encoding.UTF8.GetString(r.Content.ReadAsByteArrayAsync().Result);
            Assert.Contains("<title>Odin's Eye — Norse CCTV Terminal</title>", html);
            // Captures each header link's class, port and label.
            var links = Regex.Matches(html, @"<a class='(\w*)' href='http://127\.0\.0\.1:(\d+)/'>([^<]+)</a>");
            // The links must match WebNav.Links in the same order.
            Assert.Equal(WebNav.Links.Select(l => l.Port + " " + l.Label), links.Select(m => m.Groups[2] + " " + m.Groups[3]));
            // Only this page's own link has the class 'here'.
            Assert.Equal(new[] { "Odin's Eye" }, links.Where(m => m.Groups[1].Value == "here").Select(m => m.Groups[3].Value));
            // The query string is ignored, and index.html serves the same page as the root.
            Assert.Equal(html, Send("index.html?t=1").Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Job2_StatusGivesEachCameraAndTheThreatsBeforeTheSelectedOne()
        {
            TwoCameras();
            // Selecting Cam 2 puts the boar 6 m ahead of it in view.
            Assert.Equal(200, Pick(1));
            var s = Status();
            Assert.Equal(1, (int)s["activeCamera"]);
            // Cam 2 has no trophy, so its name reads Empty Mount and its trophy None; both cameras
            // start at yaw 0, pitch 0 and fov 60.
            Assert.True(JToken.DeepEquals(JArray.Parse(
                "[{id:0,name:'Cam 1 (Boar trophy)',trophy:'Boar trophy',yaw:0.0,pitch:0.0,fov:60.0}," +
                "{id:1,name:'Cam 2 (Empty Mount)',trophy:'None',yaw:0.0,pitch:0.0,fov:60.0}]"), s["cameras"]), s.ToString());
            Assert.Equal(new[] { "Boar" }, s["threats"].Values<string>());
            Assert.Matches(@"^\d\d:\d\d:\d\d$", (string)s["serverTime"]);
            // Cam 1 at z 2 faces +z, and the boar near z -6 lies behind it, so no threat is
            // listed.
            Pick(0);
            Assert.Empty(Status()["threats"]);
            // A slow frame: the answer waits for the main thread and still lists the cameras.
            Assert.Equal(2, Status(late: 200)["cameras"].Count());
        }

        [Fact]
        public void ThreatsAreUntamedLivingCreaturesInRangeInTheConeAndInSight()
        {
            // 40 m away, 84 degrees aside, dead, behind a wall; the sample's tamed piggy and the player are in the cone too.
            TwoCameras("[{prefab:'Boar',pos:[16,0,28]}, {prefab:'Boar',pos:[-2,0,-10]}, {prefab:'Boar',pos:[13,0,-4],set:{m_dead:true}}," +
                "{prefab:'Boar',pos:[16,0,-2]}, {prefab:'wood_wall',pos:[13,0,-7]}]");
            Pick(1);
            // Every placed boar is ruled out, so only the sample's boar is left; the tamed piggy
            // and the player are not listed.
            Assert.Equal(new[] { "Boar" }, Status()["threats"].Values<string>());
        }

        [Fact]
        public void Job3_SelectAndPtzPoseAndMoveTheSelectedCamera()
        {
            TwoCameras();
            Assert.Equal(200, Pick(1));
            // An absolute pose sets all three values at once.
            Assert.Equal(200, Post("api/ptz", "{\"yaw\":30,\"pitch\":-10,\"fov\":40}"));
            Assert.Equal("30 -10 40", Pose(1));
            // Moves add to the current pose: 30+5, -10+5 and 40+5.
            Assert.Equal(200, Post("api/ptz", "{\"dyaw\":5,\"dpitch\":5,\"dfov\":5}"));
            Assert.Equal("35 -5 45", Pose(1));
            // Only the selected camera moves, and Cam 1 keeps 0 0 60.
            Assert.Equal("0 0 60", Pose(0));
        }

        [Fact]
        public void PtzKeepsToTheLimitsTakesAnIncompletePoseAsMovesAndWaitsForTheMainThread()
        {
            TwoCameras();
            Pick(1);
            // Values beyond the limits are sent without running frames; the reply comes back
            // before the pose is applied.
            Send("api/ptz", "{\"yaw\":100,\"pitch\":-90,\"fov\":10}", frames: false);
            // The pose is still 0 after the reply, because the change waits for a frame.
            Assert.Equal(0f, OdinsEyeCamera.AllCameras[1].GetYaw());
            // Clamped: yaw 100 becomes 75, pitch -90 becomes -50 and fov 10 becomes 25.
            Assert.Equal("75 -50 25", Pose(1));
            // Without pitch the body is not a full pose, so it is read as moves. With no dyaw,
            // dpitch or dfov in it, nothing changes.
            Post("api/ptz", "{\"yaw\":0,\"fov\":60}");
            Assert.Equal("75 -50 25", Pose(1));
            // Moves are clamped too: yaw 75-200 stops at -75 and fov 25+80 stops at 75, while
            // pitch stays at -50.
            Post("api/ptz", "{\"dyaw\":-200,\"dfov\":80}");
            Assert.Equal("-75 -50 75", Pose(1));
        }

        [Fact]
        public void SelectNeedsAnIntegerIdAndTheCaptureTakesTheFirstCameraForOneOutOfRange()
        {
            TwoCameras();
            Pick(1);
            // A string id is refused with 500.
            Assert.Equal(500, Pick("Cam 1"));
            // An empty body still answers 200 and leaves the selection at 1.
            Assert.Equal(200, Post("api/select", "{}"));
            Assert.Equal(1, (int)Status()["activeCamera"]);
            // An id past the two cameras is accepted at first.
            Assert.Equal(200, Pick(7));
            Sensor(0).backgroundColor = Color.blue;
            // With the stored frame cleared, the next 13 frames must make a new capture; it comes
            // from Cam 1, so the selection falls back to 0 and the snapshot is Cam 1's blue.
            ClearFrame();
            Session.Run("frames 13");
            Assert.Equal(0, (int)Status()["activeCamera"]);
            Assert.Equal(Blue, Snapshot());
        }

        [Fact]
        public void Job4_SnapshotIs503UntilAFrameThenTheSelectedCamerasJpegAndStreamSendsParts()
        {
            TwoCameras();
            Pick(1);
            Sensor(1).backgroundColor = Color.red;
            ClearFrame();
            // With no frame stored, the snapshot answers 503 until a capture has run.
            Assert.Equal(503, (int)Send("snapshot", frames: false).StatusCode);
            Session.Run("frames 13");
            // The ?t=1 query is ignored, as a browser adds one to get past its cache.
            var r = Send("snapshot?t=1", frames: false);
            Assert.Equal("image/jpeg", r.Content.Headers.ContentType.ToString());
            var tex = Decode(r.Content.ReadAsByteArrayAsync().Result);
            // A 480x270 JPEG of the selected Cam 2's red background.
            Assert.Equal((480, 270, Red), (tex.width, tex.height, Hue(tex)));

            // ResponseHeadersRead returns as soon as the headers arrive, since the multipart body
            // never ends.
            var stream = Http.GetAsync("stream", HttpCompletionOption.ResponseHeadersRead).Result;
            Assert.Equal("multipart/x-mixed-replace; boundary=frame", stream.Content.Headers.ContentType.ToString());
            using (var s = stream.Content.ReadAsStreamAsync().Result)
            {
                Assert.Equal(Red, Hue(ReadPart(s)));
                Sensor(1).backgroundColor = Color.green;
                Session.Run("frames 13");
                // Parts sent before the new frame may still be on their way.
                string hue = Red;
                // Up to 25 parts are read while waiting for the green frame.
                for (int i = 0; i < 25 && hue == Red; i++) hue = Hue(ReadPart(s));
                Assert.Equal(Green, hue);
            }
            // Leaving the using block closes the stream, and NoViewers waits until the server
            // counts that viewer gone.
            NoViewers();
            Assert.Equal(404, (int)Send("nothing").StatusCode);
            // A GET to a route that takes POST gets 404.
            Assert.Equal(404, (int)Send("api/select").StatusCode);
        }

        [Fact]
        public void FramesAreCapturedAtWebStreamFpsOnlyWhileAViewerIsConnected()
        {
            TwoCameras();
            Pick(1);
            try
            {
                // A connected viewer turns capture on at the WebStreamFps rate.
                using (var stream = Http.GetAsync("stream", HttpCompletionOption.ResponseHeadersRead).Result)
                using (var s = stream.Content.ReadAsStreamAsync().Result)
                {
                    ReadPart(s);
                    Sensor(1).backgroundColor = Color.blue;
                    // Steps one frame at a time, up to 20, until the blue background has been
                    // captured.
                    for (int i = 0; i < 20 && Snapshot() != Blue; i++) Session.Run("frames 1");
                    Assert.Equal(Blue, Snapshot()); // captured in the last frame
                    OdinsEyePlugin.WebStreamFps.Value = 2; // a frame each 30 frames
                    Sensor(1).backgroundColor = Color.green;
                    // 28 frames are short of the 30-frame gap since the blue capture, so the
                    // snapshot stays blue; 3 more frames cross it.
                    Session.Run("frames 28");
                    Assert.Equal(Blue, Snapshot());
                    Session.Run("frames 3");
                    Assert.Equal(Green, Snapshot());
                }
            }
            finally { OdinsEyePlugin.WebStreamFps.Value = 5; }
            NoViewers();
            // With no viewer and a frame already stored, 40 frames capture nothing new, so the
            // snapshot is still the green frame last streamed.
            Sensor(1).backgroundColor = Color.red;
            Session.Run("frames 40");
            Assert.Equal(Green, Snapshot());
        }

        [Fact]
        public void Job5_WebPortInTheConfigFileMovesTheServer()
        {
            Session.Load();
            // The startup log must give the address with Session.WebPort, the port the tests'
            // server listens on.
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains($"Web Control Room running at http://127.0.0.1:{Session.WebPort}/"));
        }

        /// <summary>Starts the example with these settings; gives what it printed up to its status line.</summary>
        static (Process, string) StartExample(string settings)
        {
            // Each run gets its own temp game folder, so config files never clash between runs.
            string dir = Path.Combine(Path.GetTempPath(), "odinseye-web-" + Guid.NewGuid().ToString("N")), bin = AppContext.BaseDirectory;
            var config = Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config")).FullName;
            // The file is named after the plugin's GUID, and settings are given as lines such as
            // "WebPort = n\n" under the [1 - General] section.
            File.WriteAllText(Path.Combine(config, OdinsEyePlugin.PluginGUID + ".cfg"), "[1 - General]\n" + settings);
            // DOTNET_HOST_PATH, when set, names the dotnet that runs the tests; otherwise "dotnet"
            // is looked up on the PATH.
            var p = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                new[] { Path.Combine(bin, "OdinsEye.Example.dll"), "--game", dir, Path.Combine(bin, "world.json") }) { RedirectStandardInput = true, RedirectStandardOutput = true });
            // status is queued on stdin at once; its reply begins with the player line, which
            // marks the end of startup output.
            p.StandardInput.WriteLine("status");
            var output = new StringBuilder();
            // Collects lines until the "player: Ragnar" line or the end of output; that line
            // itself is not kept.
            for (string line; (line = p.StandardOutput.ReadLine()) != null && !line.StartsWith("player: Ragnar");) output.AppendLine(line);
            return (p, output.ToString());
        }

        [Fact]
        public void WithEnableWebGuiOffNoServerStartsAndOnATakenPortThePluginWarnsAndKeepsRunning()
        {
            // Binding port 0 lets the OS pick a free port, which is released again for the example
            // to use.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var (off, offLog) = StartExample($"EnableWebGui = false\nWebPort = {port}\n");
            // With EnableWebGui false nothing listens, so the connection is refused; quit is sent
            // even if the assertion fails.
            try { Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port)); }
            finally { off.StandardInput.WriteLine("quit"); }
            Assert.DoesNotContain("Web Control Room", offLog);
            Assert.Contains("Odin's Eye v1.0.0 initialized successfully.", offLog);

            // The tests' own server already holds Session.WebPort, so the example cannot bind it.
            var (taken, takenLog) = StartExample($"WebPort = {Session.WebPort}\n");
            taken.StandardInput.WriteLine("quit");
            int warning = takenLog.IndexOf($"[Warning:Odin's Eye] Odin's Eye: could not start web server on port {Session.WebPort}");
            Assert.True(warning >= 0, takenLog);
            // The unlock line comes after the warning, which shows that startup went on after the
            // bind failed.
            Assert.True(takenLog.IndexOf("unlocked Odin's Eye Camera for local player") > warning);
            // Both processes must exit within 10 s of quit.
            Assert.True(off.WaitForExit(10000) && taken.WaitForExit(10000));
        }
    }
}
