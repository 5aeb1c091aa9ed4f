// Replacement for the members of the Jotunn modding library that the mod calls: its plugin
// (Main.ModGuid, which the mod depends on), PrefabManager (the vanilla-prefabs-ready event, cloning,
// registering prefabs with the game's ZNetScene) and PieceManager (piece categories, adding a
// custom piece to the hammer's piece table), with PieceConfig and CustomPiece.
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    /// <summary>The library's own plugin: each frame it checks whether the game's prefabs exist yet.</summary>
    [BepInPlugin(ModGuid, "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        void Update() => PrefabManager.Instance.CheckVanillaPrefabs();
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public bool Enabled { get; set; } = true;
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }
        public string Category { get; set; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            Category = pieceConfig.Category;
            if (Piece == null) return;
            if (pieceConfig.Name != null) Piece.m_name = pieceConfig.Name;
            if (pieceConfig.Description != null) Piece.m_description = pieceConfig.Description;
            Piece.enabled = pieceConfig.Enabled;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        static PrefabManager s_instance;
        public static PrefabManager Instance => s_instance ?? (s_instance = new PrefabManager());

        /// <summary>Raised once, when the game's ZNetScene and ObjectDB first exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        GameObject m_container;
        ZNetScene m_scene;
        bool m_raised;

        /// <summary>Each world's new ZNetScene and ObjectDB get the held prefabs and pieces again.</summary>
        internal void CheckVanillaPrefabs()
        {
            if (ZNetScene.instance == null || ObjectDB.instance == null) return;
            if (ZNetScene.instance != m_scene)
            {
                m_scene = ZNetScene.instance;
                foreach (var prefab in m_prefabs.Values) m_scene.AddPrefab(prefab);
                PieceManager.Instance.RegisterInPieceTables();
            }
            if (m_raised) return;
            m_raised = true;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>A prefab this manager holds, or else one of the game's.</summary>
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out var prefab) && prefab != null) return prefab;
            if (ZNetScene.instance != null && (prefab = ZNetScene.instance.GetPrefab(name)) != null) return prefab;
            return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        /// <summary>A copy of a prefab under a new name, kept inactive so none of its scripts run.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (m_container == null)
            {
                m_container = new GameObject("_JotunnPrefabs");
                m_container.SetActive(false);
                Object.DontDestroyOnLoad(m_container);
            }
            var clone = Object.Instantiate(baseObject, m_container.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Holds a prefab and makes it known to the game's ZNetScene, so it can be placed; a
        /// name already held keeps its prefab.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (m_prefabs.TryGetValue(prefab.name, out var held) && held != null) return;
            m_prefabs[prefab.name] = prefab;
            ZNetScene.instance?.AddPrefab(prefab);
        }
    }

    public class PieceManager
    {
        static PieceManager s_instance;
        public static PieceManager Instance => s_instance ?? (s_instance = new PieceManager());

        readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();
        readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        /// <summary>A category of its own for a name, numbered after the game's categories.</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!m_categories.TryGetValue(name, out var category))
                m_categories[name] = category = Piece.PieceCategory.Max + 1 + m_categories.Count;
            return category;
        }

        public bool AddPiece(CustomPiece customPiece)
        {
            if (m_pieces.Exists(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) return false;
            m_pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }

        /// <summary>The game's items are made anew with each world here, so a held piece's costs are
        /// pointed at this world's items of the same names.</summary>
        internal void RegisterInPieceTables()
        {
            foreach (var piece in m_pieces)
            {
                foreach (var req in piece.Piece != null ? piece.Piece.m_resources : new Piece.Requirement[0])
                    if ((object)req.m_resItem != null && req.m_resItem == null)
                        req.m_resItem = ObjectDB.instance.GetItemPrefab(req.m_resItem.m_itemData.m_dropPrefab.name)?.GetComponent<ItemDrop>();
                if (piece.PieceTable != null && GetPieceTable(piece.PieceTable) != null)
                    RegisterPieceInPieceTable(piece.PiecePrefab, piece.PieceTable, piece.Category);
            }
        }

        /// <summary>Puts a piece in the named tool's piece table ("Hammer") under a category, unless
        /// the table has a piece of that name.</summary>
        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category = null)
        {
            var table = GetPieceTable(pieceTable);
            if (table == null) throw new Exception("Could not find piece table " + pieceTable);
            var piece = prefab.GetComponent<Piece>();
            if (piece != null && category != null) piece.m_category = AddPieceCategory(category);
            if (!table.m_pieces.Exists(p => p != null && p.name == prefab.name)) table.m_pieces.Add(prefab);
            if (piece != null && !table.m_categories.Contains(piece.m_category)) table.m_categories.Add(piece.m_category);
        }

        /// <summary>The piece table of the tool item of that name.</summary>
        public PieceTable GetPieceTable(string name)
        {
            var tool = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            return tool != null ? tool.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
        }
    }
}

namespace Jotunn.Utils
{
    /// <summary>The namespace of the library's utilities, which the mod imports.</summary>
    internal static class Namespace { }
}
