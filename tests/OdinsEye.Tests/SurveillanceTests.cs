// The surveillance plugin: camera and console pieces from the hammer, their models, mounting and
// naming, the console's feed, the scrying view, the WearNTear fixes, Enabled and
// OnDestroy; played through input lines on worlds made from the sample one.
using System.Net.Sockets;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace OdinsEye.Tests
{
    public class SurveillanceTests
    {
        /// <summary>
        /// Cameras are taken by index in AllCameras; the tests expect index 0 to be the first one
        /// placed, named Cam 1.
        /// </summary>
        static OdinsEyeCamera Cam(int i = 0) => OdinsEyeCamera.AllCameras[i];
        /// <summary>
        /// Single throws on zero or several consoles, so every test that uses this places exactly
        /// one.
        /// </summary>
        static OdinsEyeOrb Orb => OdinsEyeOrb.AllOrbs.Single();
        /// <summary>
        /// The piece's networked data, where the tests read and write the OE_ keys.
        /// </summary>
        static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// Prefab name and stack joined without a space, such as Wood40, with the items separated
        /// by spaces in inventory order.
        /// </summary>
        static string Inventory => string.Join(" ", Player.m_localPlayer.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + i.m_stack));
        /// <summary>
        /// Every text drawn in the last GUI frame, one per line, for Contains checks.
        /// </summary>
        static string Screen => string.Join("\n", GUIRecord.LastFrame.Select(c => c.Text));

        /// <summary>
        /// ReadPixels copies from the active render target, so the feed texture is made active for
        /// the read and reset to null afterwards so that later rendering is not sent to it. The
        /// colour returned is the feed's corner pixel.
        /// </summary>
        static Color Feed(OdinsEyeOrb orb)
        {
            var pixel = new Texture2D(1, 1);
            RenderTexture.active = orb.FeedTexture;
            pixel.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
            RenderTexture.active = null;
            return pixel.GetPixel(0, 0);
        }

        /// <summary>The sample world with only its pieces and these objects, building for free, with
        /// this inventory if one is given.</summary>
        static void Load(string inventory = null, params object[] objects) => Session.Load(w =>
        {
            // Keeps only the sample world's objects whose prefab starts with piece_, drops the
            // rest, and appends the given objects; anonymous objects serialise to their prefab and
            // pos fields.
            w["objects"] = new JArray(((JArray)w["objects"]).Where(o => ((string)o["prefab"]).StartsWith("piece_")).Concat(objects.Select(JToken.FromObject)));
            // Replaces the player's settings with no placement cost, so placing pieces uses no
            // materials.
            w["player"]["set"] = new JObject { ["m_noPlacementCost"] = true };
            // The inventory is replaced only when one is given; otherwise the sample world's
            // inventory stays.
            if (inventory != null) w["player"]["inventory"] = JArray.Parse(inventory);
        });

        [Fact]
        public void CameraAndConsoleAreClonedStrippedAndBuiltFromTheHammer()
        {
            // A plain load, so placement costs apply here.
            Session.Load();
            var cam = ZNetScene.instance.GetPrefab("DFG_OdinsEyeCam");
            var orb = ZNetScene.instance.GetPrefab("DFG_OdinsEyeOrb");
            // The cloned prefabs are expected to lose the item stand and crafting station
            // components.
            Assert.Null(cam.GetComponent<ItemStand>());
            Assert.Null(orb.GetComponent<CraftingStation>());
            foreach (var prefab in new[] { cam, orb })
            {
                var piece = prefab.GetComponent<Piece>();
                Assert.Contains(piece, Player.m_localPlayer.GetBuildPieces());
                // AddPieceCategory is called here only to get the DFG category value for the
                // comparison.
                Assert.Equal(PieceManager.Instance.AddPieceCategory("DFG"), piece.m_category);
                Assert.Equal(6, piece.m_icon.texture.width);
                // Counting inactive children too, each piece has exactly one collider, and it is a
                // box.
                Assert.IsType<BoxCollider>(prefab.GetComponentsInChildren<Collider>(true).Single());
                Assert.True(prefab.GetComponent<WearNTear>().m_noSupportWear && prefab.GetComponent<WearNTear>().m_noRoofWear);
            }
            Assert.Equal("Odin's Eye Camera", cam.GetComponent<Piece>().m_name);
            Session.Run("place DFG_OdinsEyeCam 0 0 3", "place DFG_OdinsEyeOrb 2 0 2");
            Assert.Single(OdinsEyeCamera.AllCameras);
            Assert.Equal("Odin's Eye Console", Orb.GetComponent<Piece>().m_name);
            // With costs on, this is what the inventory holds after both pieces are paid for.
            Assert.Equal("Hammer1 SwordBronze1 Wood40 FineWood10 BronzeNails8 SurtlingCore1 Stone6 Copper2 Crystal2 TrophyBoar2 TrophyDeer1", Inventory);
        }

        [Fact]
        public void ModelsHangTheHeadFromItsPivotWithTheSensorAndGiveTheConsoleItsScreenAndLights()
        {
            Load();
            Session.Run("place DFG_OdinsEyeCam 0 0 3", "place DFG_OdinsEyeOrb 2 0 2");
            var model = Cam().transform.Find("OdinsEyeCameraModel");
            var basePart = model.Find("StaticBase/Part_0");
            var headPart = model.Find("HeadPivot/Part_1");
            Assert.NotNull(model.Find("HeadPivot/SurveillanceSensor").GetComponent<Camera>());
            // Both parts are the same triangle: at rest the head lines up with the base.
            var v = basePart.GetComponent<MeshFilter>().sharedMesh.vertices;
            var h = headPart.GetComponent<MeshFilter>().sharedMesh.vertices;
            // Compares the two meshes vertex by vertex in world space, within 1e-4.
            for (int i = 0; i < v.Length; i++)
                Assert.True(Vector3.Distance(basePart.TransformPoint(v[i]), headPart.TransformPoint(h[i])) < 1e-4f);
            var console = Orb.transform.Find("OdinsEyeConsoleModel");
            Assert.NotNull(console.Find("Part_0").GetComponent<MeshRenderer>());
            Assert.Null(console.Find("ScryingScreenQuad").GetComponent<Collider>());
            // The screen shows the very render texture the console's feed draws into.
            Assert.Same(Orb.FeedTexture, console.Find("ScryingScreenQuad").GetComponent<Renderer>().sharedMaterial.mainTexture);
            Assert.Equal(2, console.GetComponentsInChildren<Light>().Length);
        }

        [Fact]
        public void AMissingShortOrWrongMagicModelFileIsLoggedAndBuildsNothing()
        {
            string path = Path.Combine(Paths.PluginPath, "cam.glb");
            byte[] good = File.ReadAllBytes(path);
            var go = new GameObject("probe");
            try
            {
                File.Delete(path);
                // With the file gone, AttachModel returns false and logs the fallback line.
                Assert.False(OdinsEyeGlb.AttachModel(go));
                Assert.Contains("cam.glb not found, using fallback visual.", BepInEx.Logging.Logger.Lines.Last());
                // Two broken files: the first 19 bytes only, and the whole file with its first
                // byte changed, which spoils the glTF magic.
                var bad = new[] { good.Take(19).ToArray(), good.Select((b, i) => i == 0 ? (byte)'x' : b).ToArray() };
                foreach (var bytes in bad)
                {
                    File.WriteAllBytes(path, bytes);
                    Assert.False(OdinsEyeGlb.AttachModel(go));
                    // The invalid-file line is the second to last line of the log, not the last.
                    Assert.Contains("cam.glb is not a valid GLB file.", BepInEx.Logging.Logger.Lines[^2]);
                }
                // No failed attempt leaves a child on the probe.
                Assert.Equal(0, go.transform.childCount);
            }
            finally { File.WriteAllBytes(path, good); Object.DestroyImmediate(go); }
        }

        [Fact]
        public void UseMountsSwapsAndDismountsTrophiesAndShiftUseNamesTheCamera()
        {
            // Json.NET reads the single-quoted keys.
            Load("[{item:'Hammer'},{item:'TrophyBoar'},{item:'TrophyDeer'}]");
            Session.Run("place DFG_OdinsEyeCam 0 0 3", "look 0 1 3");
            // The mounted copy makes no ZDO: the next new one follows straight on from this one.
            uint next = ZDOMan.instance.CreateNewZDO(Vector3.zero).m_uid.ID + 1;
            // The first use mounts the boar, which comes before the deer in the inventory, and
            // removes it from the inventory.
            Assert.Contains("Mounted Boar trophy onto Odin's Eye!", Session.Run("use"));
            Assert.Equal(next, ZDOMan.instance.CreateNewZDO(Vector3.zero).m_uid.ID);
            Assert.Equal("Hammer1 TrophyDeer1", Inventory);
            var embers = Cam().transform.Find("Mounted_TrophyBoar/EyeEmbers");
            // The mounted trophy gets two ember children, left and then right.
            Assert.Equal(new[] { "LeftEmber", "RightEmber" }, embers.Cast<Transform>().Select(t => t.name));
            // A second use swaps: the deer is mounted and the boar goes back to the inventory.
            Session.Run("use");
            Assert.Equal("TrophyDeer", Zdo(Cam()).GetString("OE_Trophy"));
            Assert.Equal("Hammer1 TrophyBoar1", Inventory);
            Assert.Contains("Mounted: <color=yellow>Deer trophy</color>", Cam().GetHoverText());
            // Use alt dismounts and returns the deer, so both trophies are carried again.
            Assert.Contains("Dismounted trophy from camera.", Session.Run("use alt"));
            Assert.Equal("Hammer1 TrophyBoar1 TrophyDeer1", Inventory);
            Assert.Null(Cam().transform.Find("Mounted_TrophyDeer"));
            // Shift and use opens the name input; the typed name goes in on Return.
            Session.Run("hold LeftShift", "use", "release LeftShift", "type Gate", "key Return");
            Assert.StartsWith("<color=#38bdf8><b>[Odin's Eye: Gate]", Cam().GetHoverText());
            Session.Run("hold LeftShift", "use", "release LeftShift", "key Backspace", "key Return");
            // After one Backspace and Return the camera is expected to show the default name
            // again.
            Assert.Equal("Cam 1 (Empty Mount)", Cam().GetCameraName());
        }

        [Fact]
        public void WithoutATrophyNothingMountsAndAFullInventoryDropsTheSwappedTrophy()
        {
            Load("[{item:'Hammer'},{item:'Wood'}]");
            Session.Run("place DFG_OdinsEyeCam 0 0 3", "look 0 1 3");
            // With no trophy carried, use only reports it and mounts nothing.
            Assert.Contains("You need a monster trophy in your inventory to mount!", Session.Run("use"));
            Assert.Equal("", Cam().GetTrophyPrefab());
            var inventory = Player.m_localPlayer.GetInventory();
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("TrophyBoar"), 1);
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("TrophyDeer"), 1);
            Session.Run("use");
            while (inventory.HaveEmptySlot()) inventory.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 50);
            Session.Run("use");
            Assert.Equal("TrophyDeer", Cam().GetTrophyPrefab());
            // Only a drop without a parent counts, which tells the loose boar trophy apart from
            // any drop hung under the camera.
            var dropped = ItemDrop.GetInstances().Single(d => d.m_itemData.m_dropPrefab.name == "TrophyBoar" && d.transform.parent == null);
            // The player stands at the origin, and the trophy lands 0.5 above it.
            Assert.Equal(new Vector3(0f, 0.5f, 0f), dropped.transform.position);
        }

        [Fact]
        public void TheConsoleShowsItsCameraNearbyAndShiftUseCyclesTheFeed()
        {
            Load();
            Session.Run("place DFG_OdinsEyeCam 0 0 3", "place DFG_OdinsEyeCam 3 0 0", "place DFG_OdinsEyeOrb 2 0 2", "look 2 0.5 2");
            Assert.Contains("Feed [1/2]: <color=yellow>Cam 1 (Empty Mount)</color>", Orb.GetHoverText());
            // Shift and use moves the feed from camera 1 to camera 2.
            Assert.Contains("Scrying: Cam 2 (Empty Mount)", Session.Run("hold LeftShift", "use", "release LeftShift"));
            Assert.Contains("Feed [2/2]: <color=yellow>Cam 2 (Empty Mount)</color>", Orb.GetHoverText());
            var sensor = Cam(1).GetComponentInChildren<Camera>();
            // Only the second sensor clears to red, so a red feed shows the console renders
            // through that camera.
            sensor.backgroundColor = Color.red;
            Session.Run("frames 7");
            Assert.Equal(Color.red, Feed(Orb));
        }

        [Fact]
        public void TheConsoleListsEnabledCamerasAndRendersOnlyNearThePlayerAtItsFrameRate()
        {
            Load();
            // Lowers the render rate to 2; the finally block puts back 10.
            OdinsEyePlugin.OrbRenderFps.Value = 2;
            try
            {
                Session.Run("place DFG_OdinsEyeCam 0 0 3", "place DFG_OdinsEyeOrb 30 0 0", "place DFG_OdinsEyeOrb 2 0 2", "look 2 0.5 2");
                Cam().GetComponentInChildren<Camera>().backgroundColor = Color.red;
                // AllOrbs is in placement order: the orb 30 away from the player first, then the
                // near one.
                var (far, near) = (OdinsEyeOrb.AllOrbs[0], OdinsEyeOrb.AllOrbs[1]);
                Session.Run("frames 20");
                // After 20 frames at this rate the near feed has not yet rendered red; after 40 it
                // has.
                Assert.NotEqual(Color.red, Feed(near));
                Session.Run("frames 20");
                Assert.Equal(Color.red, Feed(near));
                // The far orb never renders.
                Assert.NotEqual(Color.red, Feed(far));
                Cam().gameObject.SetActive(false);
                // With its one camera disabled, use reports no active camera and scrying does not
                // start.
                Assert.Contains("No Odin's Eye cameras are active to view!", Session.Run("use"));
                Assert.False(ScryingSession.IsActive);
            }
            finally { OdinsEyePlugin.OrbRenderFps.Value = 10; }
        }

        [Fact]
        public void TheScryingViewLooksThroughTheCameraAndItsHudReportsIt()
        {
            Session.Load();
            Session.Run("place DFG_OdinsEyeCam 0 0 3", "place DFG_OdinsEyeOrb 2 0 2", "look 2 0.5 2", "use");
            Assert.True(ScryingSession.IsActive);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            // The game camera sits at the camera's eye.
            Assert.Equal(Cam().GetCameraEyePosition(), GameCamera.instance.transform.position);
            // From the starting field of view of 60, one scroll step gives 58, and mouse 10 5
            // becomes pan +22 and tilt +11, 2.2 degrees a unit on each axis.
            Session.Run("mouse 10 5", "scroll 1");
            Assert.Equal(58f, Camera.main.fieldOfView, 3);
            Assert.Equal(Cam().GetCameraEyeRotation(), GameCamera.instance.transform.rotation);
            Assert.Contains("<b>CAM [1/1] CAM 1 (EMPTY MOUNT)</b>   |   TROPHY: None   |   VALHEIM TIME: 16:48", Screen);
            Assert.Contains("PAN: +22.0°   TILT: +11.0°   ZOOM: 1.0x (FOV 58°)", Screen);
            // The sample world's greyling shows up in the sector warning.
            Assert.Contains("⚠ WARNING: GREYLING DETECTED IN SECTOR", Screen);
            Session.Run("key Escape");
            Assert.False(ScryingSession.IsActive);
            // On Escape the game camera gets back its field of view of 65 and the cursor is freed.
            Assert.Equal(65f, Camera.main.fieldOfView);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
        }

        [Fact]
        public void ScryingKeysCycleWithTheConsoleAndCentreWhileThePlayersInputIsOff()
        {
            // Two deer placed in front of the first camera, which stands at 0 0 3.
            Load(null, new { prefab = "Deer", pos = new[] { 0, 0, 12 } }, new { prefab = "Deer", pos = new[] { 1, 0, 14 } });
            Session.Run("place DFG_OdinsEyeCam 0 0 3", "place DFG_OdinsEyeCam 3 0 0", "place DFG_OdinsEyeOrb 2 0 2", "look 2 0.5 2", "use");
            // Two creatures give the plural warning with their count.
            Assert.Contains("⚠ WARNING: 2 HOSTILES DETECTED IN SECTOR", Screen);
            // Q moves to the second camera, and the console's active camera follows.
            Session.Run("key Q");
            Assert.Same(Cam(1), ScryingSession.CurrentCamera);
            Assert.Same(Cam(1), Orb.GetActiveCamera());
            // With two cameras, RightArrow from the second goes back to the first.
            Session.Run("key RightArrow");
            Assert.Same(Cam(0), ScryingSession.CurrentCamera);
            Assert.Same(Cam(0), Orb.GetActiveCamera());
            var look = Player.m_localPlayer.GetLookDir();
            // Mouse, scroll and W all reach the scrying view; the player neither moves nor turns.
            Session.Run("mouse 500 -500", "scroll -30", "hold W", "frames 10", "release W");
            Assert.Equal(Vector3.zero, Player.m_localPlayer.transform.position);
            Assert.Equal(look, Player.m_localPlayer.GetLookDir());
            Session.Run("key R");
            // R resets yaw and pitch to 0 and the field of view to 60 in the ZDO.
            Assert.Equal(new[] { 0f, 0f, 60f }, new[] { "OE_Yaw", "OE_Pitch", "OE_Fov" }.Select(k => Zdo(Cam()).GetFloat(k)));
            Session.Run("key Space");
            Assert.False(ScryingSession.IsActive);
            // Another player turns the second camera: this one eases to it through the ZDO.
            Zdo(Cam(1)).Set("OE_Yaw", 30f);
            Session.Run("frames 60");
            // The head's local yaw matches within one decimal place.
            Assert.Equal(30f, Cam(1).transform.Find("OdinsEyeCameraModel/HeadPivot").localEulerAngles.y, 1);
        }

        [Fact]
        public void APieceWhoseRenderersWereDestroyedWakesAndUpdatesItsBiome()
        {
            Load();
            Session.Run("place DFG_OdinsEyeOrb 2 0 2");
            var wear = Orb.GetComponent<WearNTear>();
            // Removes the console's first mesh renderer.
            Object.DestroyImmediate(Orb.GetComponentInChildren<MeshRenderer>());
            // Takes the exception count and the biome update count before waiting.
            int errors = Engine.Exceptions.Count, updates = wear.m_biomeUpdates;
            Session.Run("wait 10");
            Assert.Equal(errors, Engine.Exceptions.Count);
            // No new exception, and exactly one more biome update.
            Assert.Equal(updates + 1, wear.m_biomeUpdates);
        }

        [Fact]
        public void DisabledTheModStopsScryingButRunsQueuedWorkAndOnDestroyStopsOnlyItself()
        {
            Load();
            Session.Run("place DFG_OdinsEyeCam 0 0 3", "place DFG_OdinsEyeOrb 2 0 2", "look 2 0.5 2", "use");
            bool ran = false;
            OdinsEyePlugin.Enabled.Value = false;
            try
            {
                // Queued work still runs while the mod is disabled.
                OdinsEyePlugin.RunOnMainThread(() => ran = true);
                Session.Run("key Escape");
                Assert.True(ran);
                // While disabled, Escape does not end the session, and nothing is drawn.
                Assert.True(ScryingSession.IsActive);
                Assert.Empty(GUIRecord.LastFrame);
                Session.Load();
                // A load while disabled leaves the camera out of the build pieces.
                Assert.DoesNotContain(Player.m_localPlayer.GetBuildPieces(), p => p.name == "DFG_OdinsEyeCam");
            }
            finally { OdinsEyePlugin.Enabled.Value = true; }
            Session.Run("frames 1");
            // One frame after Enabled is back, the session that was open is gone.
            Assert.False(ScryingSession.IsActive);

            // The web port accepts a connection before the plugin is destroyed.
            new TcpClient("127.0.0.1", Session.WebPort).Dispose();
            var plugin = Chainloader.PluginInfos[OdinsEyePlugin.PluginGUID];
            // Destroying the plugin's GameObject runs its OnDestroy, which is what the rest of the
            // test observes.
            Object.DestroyImmediate(plugin.Instance.gameObject);
            Chainloader.PluginInfos.Remove(OdinsEyePlugin.PluginGUID);
            // Log lines from here on are the reload's own.
            int seen = BepInEx.Logging.Logger.Lines.Length;
            try
            {
                // After OnDestroy, the web port refuses connections.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", Session.WebPort));
                Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(GameCamera), "LateUpdate")).Owners);
                // The menu plugin's patch survives; only the surveillance plugin's own patch is
                // gone.
                Assert.Contains("OdinsEye", Harmony.GetPatchInfo(AccessTools.Method(typeof(TextInput), nameof(TextInput.IsVisible))).Owners);
            }
            finally { Chainloader.LoadPlugins(plugin.Location); }
            Session.Load();
            Assert.Contains(BepInEx.Logging.Logger.Lines.Skip(seen), l => l.Contains("registered prefab DFG_OdinsEyeCam"));
        }
    }
}
