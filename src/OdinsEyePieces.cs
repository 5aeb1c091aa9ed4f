/*
 * Builds and registers two Hammer build pieces in a "DFG" category, a camera mount and a
 * surveillance console, and unlocks them for the local player. When Jotunn signals that vanilla
 * prefabs are available, TryRegisterPrefabs clones a vanilla base piece for each, strips its old
 * behaviour, visuals, colliders and rigidbodies, attaches a 3D model, fits one box collider and
 * adds the matching component. Update, when called each frame, retries cloning and piece
 * registration once per second until both pieces are in the Hammer table, then sets names,
 * category, icon and build costs and teaches the pieces to the local player. Static flags record
 * each stage so finished steps are skipped, and Shutdown clears them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace OdinsEye
{
    internal static class OdinsEyePieces
    {
        internal const string CamPrefabName = "DFG_OdinsEyeCam";
        internal const string OrbPrefabName = "DFG_OdinsEyeOrb";

        /// <summary>
        /// Base prefabs for the camera clone, tried in order; FindSourcePrefab uses the first one
        /// found.
        /// </summary>
        private static readonly string[] BaseStandCandidates =
        {
            "itemstand_v",
            "itemstand",
            "piece_chest_wood",
            "piece_workbench"
        };

        /// <summary>
        /// Base prefabs for the console clone, tried in order the same way.
        /// </summary>
        private static readonly string[] BaseOrbCandidates =
        {
            "piece_stonecutter",
            "piece_chest_wood",
            "piece_workbench"
        };

        /// <summary>
        /// Resolved build items by prefab name; entries whose ItemDrop has since become null are
        /// looked up again.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> s_cachedRequirementItems = new();

        /// <summary>
        /// The two prefab flags mean the clone was added to Jotunn; the two piece flags mean it was
        /// also added to the Hammer table.
        /// </summary>
        private static bool s_camPrefabRegistered;
        private static bool s_orbPrefabRegistered;
        private static bool s_camPieceRegistered;
        private static bool s_orbPieceRegistered;

        private static GameObject s_camPrefab;
        private static GameObject s_orbPrefab;
        /// <summary>
        /// Countdown in seconds to the next registration attempt; zero or less means the next
        /// Update tries right away.
        /// </summary>
        private static float s_registrationTimer;
        /// <summary>
        /// Reflected Player methods are looked up once and reused.
        /// </summary>
        private static System.Reflection.MethodInfo s_addKnownPieceMethod;
        private static System.Reflection.MethodInfo s_updateAvailablePiecesListMethod;
        /// <summary>
        /// The loaded icon is reused after the first successful load.
        /// </summary>
        private static Sprite s_customIcon;

        internal static void Initialize()
        {
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
        }

        /// <summary>
        /// The flags and item cache are reset, while the cached prefabs, icon and reflected methods
        /// are kept.
        /// </summary>
        internal static void Shutdown()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            s_cachedRequirementItems.Clear();
            s_camPrefabRegistered = false;
            s_orbPrefabRegistered = false;
            s_camPieceRegistered = false;
            s_orbPieceRegistered = false;
            s_registrationTimer = 0f;
        }

        internal static void Update()
        {
            // Nothing runs while the plugin is disabled.
            if (!OdinsEyePlugin.Enabled.Value) return;
            TryRegisterContent();
            EnsureLocalPlayerKnownPieces();
        }

        private static void OnVanillaPrefabsAvailable()
        {
            // Resetting the timer lets the next Update attempt piece registration at once instead
            // of waiting.
            s_registrationTimer = 0f;
            TryRegisterPrefabs();
        }

        private static GameObject FindSourcePrefab(string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                // Jotunn's registry is checked first, then ZNetScene when it exists; null is
                // returned when no candidate exists in either.
                GameObject prefab = PrefabManager.Instance.GetPrefab(candidate);
                if (prefab == null && ZNetScene.instance != null)
                    prefab = ZNetScene.instance.GetPrefab(candidate);
                if (prefab != null)
                    return prefab;
            }
            return null;
        }

        private static void TryRegisterPrefabs()
        {
            if (!OdinsEyePlugin.Enabled.Value) return;

            if (!s_camPrefabRegistered)
            {
                try
                {
                    GameObject sourcePrefab = FindSourcePrefab(BaseStandCandidates);
                    if (sourcePrefab != null)
                    {
                        // The clone and every change below happen on the prefab, so each placed
                        // camera inherits them.
                        GameObject camPiece = PrefabManager.Instance.CreateClonedPrefab(CamPrefabName, sourcePrefab);
                        if (camPiece != null)
                        {
                            // Removing ItemStand keeps the clone from acting as an item stand.
                            ItemStand itemStand = camPiece.GetComponent<ItemStand>();
                            if (itemStand != null)
                                UnityEngine.Object.DestroyImmediate(itemStand);

                            // Base renderers, inactive ones included, are hidden before the model
                            // is attached, so the attached model's renderers are not touched by
                            // this loop.
                            Renderer[] renderers = camPiece.GetComponentsInChildren<Renderer>(true);
                            foreach (Renderer renderer in renderers)
                                renderer.enabled = false;

                            // Inject 3D model
                            OdinsEyeGlb.AttachModel(camPiece);

                            // Colliders are removed after the model is attached, so any collider
                            // the model brings is removed too, and a single box replaces them all.
                            Collider[] colliders = camPiece.GetComponentsInChildren<Collider>(true);
                            foreach (Collider collider in colliders)
                                UnityEngine.Object.DestroyImmediate(collider);

                            Rigidbody[] rbs = camPiece.GetComponentsInChildren<Rigidbody>(true);
                            foreach (Rigidbody rb in rbs)
                                UnityEngine.Object.DestroyImmediate(rb);

                            // The box is 0.35 wide, 0.98 tall and 0.48 deep; a centre height of
                            // 0.49 makes it span from 0 to 0.98, shifted 0.25 forward.
                            BoxCollider box = camPiece.AddComponent<BoxCollider>();
                            box.center = new Vector3(0f, 0.49f, 0.25f);
                            box.size = new Vector3(0.35f, 0.98f, 0.48f);
                            // NameToLayer returns -1 when the layer does not exist, so the layer
                            // is only set when "piece" is defined; box.gameObject is the piece
                            // root.
                            int pieceLayer = LayerMask.NameToLayer("piece");
                            if (pieceLayer >= 0)
                                box.gameObject.layer = pieceLayer;

                            // The piece no longer wears from missing support or from being
                            // unroofed, and its position is marked static.
                            WearNTear wearNTear = camPiece.GetComponent<WearNTear>();
                            if (wearNTear != null)
                            {
                                wearNTear.m_noSupportWear = true;
                                wearNTear.m_noRoofWear = true;
                                wearNTear.m_staticPosition = true;
                            }

                            // The guard avoids adding a second component if the base prefab
                            // already has one.
                            if (camPiece.GetComponent<OdinsEyeCamera>() == null)
                                camPiece.AddComponent<OdinsEyeCamera>();

                            // The flag is set only after AddPrefab returns; an exception anywhere
                            // above leaves it false so the next attempt tries again.
                            PrefabManager.Instance.AddPrefab(camPiece);
                            s_camPrefab = camPiece;
                            s_camPrefabRegistered = true;
                            OdinsEyePlugin.Log.LogInfo("Odin's Eye: registered prefab " + CamPrefabName + " (cloned from " + sourcePrefab.name + ")");
                        }
                    }
                }
                catch (Exception ex)
                {
                    OdinsEyePlugin.Log.LogError("Odin's Eye: failed to clone camera prefab: " + ex);
                }
            }

            if (!s_orbPrefabRegistered)
            {
                try
                {
                    GameObject sourcePrefab = FindSourcePrefab(BaseOrbCandidates);
                    if (sourcePrefab != null)
                    {
                        GameObject orbPiece = PrefabManager.Instance.CreateClonedPrefab(OrbPrefabName, sourcePrefab);
                        if (orbPiece != null)
                        {
                            // The console base may be a stonecutter, chest or workbench, so both
                            // crafting station and container behaviour are stripped.
                            CraftingStation cs = orbPiece.GetComponent<CraftingStation>();
                            if (cs != null)
                                UnityEngine.Object.DestroyImmediate(cs);

                            Container container = orbPiece.GetComponent<Container>();
                            if (container != null)
                                UnityEngine.Object.DestroyImmediate(container);

                            // As with the camera, base visuals are hidden before the console model
                            // is attached.
                            Renderer[] renderers = orbPiece.GetComponentsInChildren<Renderer>(true);
                            foreach (Renderer renderer in renderers)
                                renderer.enabled = false;

                            // Inject 3D model
                            OdinsEyeGlb.AttachConsoleModel(orbPiece);

                            // Removes every collider, the model's included, before the fitted box
                            // is added.
                            Collider[] colliders = orbPiece.GetComponentsInChildren<Collider>(true);
                            foreach (Collider collider in colliders)
                                UnityEngine.Object.DestroyImmediate(collider);

                            Rigidbody[] rbs = orbPiece.GetComponentsInChildren<Rigidbody>(true);
                            foreach (Rigidbody rb in rbs)
                                UnityEngine.Object.DestroyImmediate(rb);

                            // The box is 1.35 wide, 0.80 tall and 0.70 deep; a centre height of
                            // 0.40 makes it span from 0 to 0.80.
                            BoxCollider box = orbPiece.AddComponent<BoxCollider>();
                            box.center = new Vector3(0f, 0.40f, 0f);
                            box.size = new Vector3(1.35f, 0.80f, 0.70f);
                            int pieceLayer = LayerMask.NameToLayer("piece");
                            if (pieceLayer >= 0)
                                box.gameObject.layer = pieceLayer;

                            WearNTear wearNTear = orbPiece.GetComponent<WearNTear>();
                            if (wearNTear != null)
                            {
                                wearNTear.m_noSupportWear = true;
                                wearNTear.m_noRoofWear = true;
                                wearNTear.m_staticPosition = true;
                            }

                            // OdinsEyeOrb builds its screen in Awake, so each placed console sets
                            // up its own render texture and material.
                            if (orbPiece.GetComponent<OdinsEyeOrb>() == null)
                                orbPiece.AddComponent<OdinsEyeOrb>();

                            PrefabManager.Instance.AddPrefab(orbPiece);
                            s_orbPrefab = orbPiece;
                            s_orbPrefabRegistered = true;
                            OdinsEyePlugin.Log.LogInfo("Odin's Eye: registered prefab " + OrbPrefabName + " (cloned from " + sourcePrefab.name + ")");
                        }
                    }
                }
                catch (Exception ex)
                {
                    OdinsEyePlugin.Log.LogError("Odin's Eye: failed to clone orb prefab: " + ex);
                }
            }
        }

        private static void TryRegisterContent()
        {
            // Once both pieces are registered, this returns immediately on every later call.
            if (s_camPieceRegistered && s_orbPieceRegistered) return;

            // After a reset the timer is 0, so subtracting the frame time makes it negative, an
            // attempt runs, and the next one waits about one second.
            s_registrationTimer -= Time.deltaTime;
            if (s_registrationTimer > 0f) return;
            s_registrationTimer = 1f;

            TryRegisterPrefabs();

            // Pieces are only added once ZNetScene and ObjectDB exist, since build costs are
            // resolved through ObjectDB.
            if (ZNetScene.instance == null || ObjectDB.instance == null) return;

            PieceManager pieceManager = PieceManager.Instance;
            // The DFG category is requested on every attempt, and its id is passed on to the
            // finalize steps.
            Piece.PieceCategory categoryId = pieceManager.AddPieceCategory("DFG");

            if (!s_camPieceRegistered && s_camPrefabRegistered)
            {
                // The registry lookup covers the case where the cached reference is null.
                GameObject prefab = s_camPrefab ?? PrefabManager.Instance.GetPrefab(CamPrefabName);
                if (prefab != null)
                {
                    try
                    {
                        var config = new PieceConfig
                        {
                            Name = "Odin's Eye Camera",
                            Description = "Vigilant wall mount. Mount any monster trophy from your inventory to act as a watchful security camera.",
                            PieceTable = "Hammer",
                            Category = "DFG",
                            Enabled = true
                        };
                        pieceManager.AddPiece(new CustomPiece(prefab, fixReference: false, config));
                        pieceManager.RegisterPieceInPieceTable(prefab, "Hammer", "DFG");
                        
                        // Runs after the Jotunn calls and writes the Piece fields directly,
                        // setting the category, icon and costs.
                        FinalizeCameraPiece(prefab, categoryId);
                        s_camPieceRegistered = true;
                        OdinsEyePlugin.Log.LogInfo("Odin's Eye: added Odin's Eye Camera to Hammer in category 'DFG'.");
                    }
                    catch (Exception ex)
                    {
                        OdinsEyePlugin.Log.LogError("Odin's Eye: camera piece registration failed: " + ex);
                    }
                }
            }

            if (!s_orbPieceRegistered && s_orbPrefabRegistered)
            {
                GameObject prefab = s_orbPrefab ?? PrefabManager.Instance.GetPrefab(OrbPrefabName);
                if (prefab != null)
                {
                    try
                    {
                        var config = new PieceConfig
                        {
                            Name = "Odin's Eye Console",
                            Description = "Norse CCTV surveillance desk. Projects live camera feeds on its ice monitor; interact to enter full-screen surveillance HUD.",
                            PieceTable = "Hammer",
                            Category = "DFG",
                            Enabled = true
                        };
                        pieceManager.AddPiece(new CustomPiece(prefab, fixReference: false, config));
                        pieceManager.RegisterPieceInPieceTable(prefab, "Hammer", "DFG");
                        
                        // Sets the same fields for the console, with its own costs and ground
                        // placement.
                        FinalizeOrbPiece(prefab, categoryId);
                        s_orbPieceRegistered = true;
                        OdinsEyePlugin.Log.LogInfo("Odin's Eye: added Odin's Eye Console to Hammer in category 'DFG'.");
                    }
                    catch (Exception ex)
                    {
                        OdinsEyePlugin.Log.LogError("Odin's Eye: orb piece registration failed: " + ex);
                    }
                }
            }

            // Refreshing runs on every attempt where at least one piece is registered, including
            // attempts while the other is still pending.
            if (s_camPieceRegistered || s_orbPieceRegistered)
            {
                RefreshPieceCategories();
                EnsureLocalPlayerKnownPieces();
            }
        }

        private static void FinalizeCameraPiece(GameObject prefab, Piece.PieceCategory categoryId)
        {
            // With no Piece component this returns quietly, and the caller still marks the piece
            // as registered.
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) return;
            piece.m_name = "Odin's Eye Camera";
            piece.m_description = "Vigilant wall mount. Mount any monster trophy from your inventory to act as a watchful security camera.";
            piece.m_category = categoryId;
            // A null station means the piece can be built without a nearby workbench.
            piece.m_craftingStation = null;
            piece.m_canBeRemoved = true;
            piece.m_canRotate = true;
            piece.m_randomInitBuildRotation = false;
            piece.m_groundPiece = false;
            piece.m_allowRotatedOverlap = true;

            Sprite customIcon = GetPieceIcon();
            if (customIcon != null)
                piece.m_icon = customIcon;

            // Items that cannot be resolved are skipped with a warning, so the final cost list can
            // be shorter than listed.
            List<Piece.Requirement> costs = new List<Piece.Requirement>();
            AddRequirement(costs, "FineWood", 4);
            AddRequirement(costs, "BronzeNails", 2);
            AddRequirement(costs, "SurtlingCore", 1);
            piece.m_resources = costs.ToArray();
        }

        private static void FinalizeOrbPiece(GameObject prefab, Piece.PieceCategory categoryId)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) return;
            piece.m_name = "Odin's Eye Console";
            piece.m_description = "Norse CCTV surveillance desk. Projects live camera feeds on its ice monitor; interact to enter full-screen surveillance HUD.";
            piece.m_category = categoryId;
            piece.m_craftingStation = null;
            // Unlike the camera, the console is marked as a ground piece.
            piece.m_groundPiece = true;
            piece.m_canBeRemoved = true;
            piece.m_canRotate = true;
            piece.m_randomInitBuildRotation = false;
            piece.m_allowRotatedOverlap = true;

            Sprite customIcon = GetPieceIcon();
            if (customIcon != null)
                piece.m_icon = customIcon;

            List<Piece.Requirement> costs = new List<Piece.Requirement>();
            AddRequirement(costs, "FineWood", 6);
            AddRequirement(costs, "Stone", 4);
            AddRequirement(costs, "Copper", 2);
            AddRequirement(costs, "Crystal", 2);
            AddRequirement(costs, "SurtlingCore", 1);
            piece.m_resources = costs.ToArray();
        }

        /// <summary>
        /// Loads icon.png from the plugin folder once and shares it between both pieces; a missing
        /// or bad file returns null, leaving the base icon and retrying on the next call.
        /// </summary>
        private static Sprite GetPieceIcon()
        {
            if (s_customIcon != null) return s_customIcon;

            // A null plugin directory leaves the bare relative path "icon.png".
            string path = System.IO.Path.Combine(OdinsEyePlugin.PluginDirectory ?? "", "icon.png");
            if (System.IO.File.Exists(path))
            {
                try
                {
                    byte[] bytes = System.IO.File.ReadAllBytes(path);
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the image,
                    // and the sprite's pivot is its centre.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(tex, bytes))
                    {
                        s_customIcon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                        return s_customIcon;
                    }
                }
                catch { }
            }
            return null;
        }

        private static void RefreshPieceCategories()
        {
            try
            {
                // Calls Jotunn's non-public RefreshCategories by reflection; if the method is not
                // found, nothing happens.
                var method = typeof(PieceManager).GetMethod("RefreshCategories", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                method?.Invoke(PieceManager.Instance, null);
            }
            catch { }
        }

        private static void AddRequirement(List<Piece.Requirement> requirements, string itemName, int amount)
        {
            // Zero or negative amounts add no requirement.
            if (amount <= 0) return;
            ItemDrop resItem = ResolveRequirementItem(itemName);
            // A requirement is only usable when its item data and shared data exist.
            if (resItem == null || resItem.m_itemData == null || resItem.m_itemData.m_shared == null)
            {
                OdinsEyePlugin.Log.LogWarning("Odin's Eye: build requirement " + itemName + " could not be resolved.");
                return;
            }

            // m_recover makes the resources refundable when the piece is removed.
            requirements.Add(new Piece.Requirement
            {
                m_resItem = resItem,
                m_amount = amount,
                m_recover = true
            });
        }

        private static ItemDrop ResolveRequirementItem(string prefabName)
        {
            // The cache is checked first; a cached null is treated as a miss.
            if (s_cachedRequirementItems.TryGetValue(prefabName, out ItemDrop cached) && cached != null)
                return cached;

            if (ObjectDB.instance != null)
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (itemPrefab != null)
                {
                    ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
                    if (itemDrop != null)
                    {
                        s_cachedRequirementItems[prefabName] = itemDrop;
                        return itemDrop;
                    }
                }
            }

            // The fallback scans every loaded Piece, prefabs included, and takes the first
            // requirement whose item object name equals the wanted prefab name.
            Piece[] allPieces = Resources.FindObjectsOfTypeAll<Piece>();
            foreach (Piece candidate in allPieces)
            {
                if (candidate == null || candidate.m_resources == null) continue;
                foreach (Piece.Requirement req in candidate.m_resources)
                {
                    if (req == null || req.m_resItem == null) continue;
                    if (req.m_resItem.gameObject.name != prefabName) continue;
                    s_cachedRequirementItems[prefabName] = req.m_resItem;
                    return req.m_resItem;
                }
            }
            return null;
        }

        /// <summary>
        /// Teaches the two pieces to the local player through the Player's AddKnownPiece by
        /// reflection, then refreshes the available pieces and categories when anything was added.
        /// </summary>
        private static void EnsureLocalPlayerKnownPieces()
        {
            Player local = Player.m_localPlayer;
            if (local == null) return;

            string[] names = {CamPrefabName, OrbPrefabName};
            bool added = false;
            foreach (string name in names)
            {
                // The cached prefab is preferred, with Jotunn's registry as fallback.
                GameObject prefab = (name == CamPrefabName ? s_camPrefab : s_orbPrefab) ?? PrefabManager.Instance.GetPrefab(name);
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                // Known status is checked by the piece's display name, so only unknown pieces are
                // added.
                if (piece != null && !local.IsRecipeKnown(piece.m_name))
                {
                    // The lookup binds both public and non-public instance methods.
                    if (s_addKnownPieceMethod == null)
                        s_addKnownPieceMethod = typeof(Player).GetMethod("AddKnownPiece", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                    try
                    {
                        s_addKnownPieceMethod?.Invoke(local, new object[] { piece });
                        added = true;
                        OdinsEyePlugin.Log.LogInfo("Odin's Eye: unlocked " + piece.m_name + " for local player.");
                    }
                    catch { }
                }
            }

            // The list update and category refresh run only when at least one piece was added this
            // call.
            if (added)
            {
                if (s_updateAvailablePiecesListMethod == null)
                    s_updateAvailablePiecesListMethod = typeof(Player).GetMethod("UpdateAvailablePiecesList", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                try
                {
                    s_updateAvailablePiecesListMethod?.Invoke(local, null);
                    RefreshPieceCategories();
                }
                catch { }
            }
        }
    }
}
