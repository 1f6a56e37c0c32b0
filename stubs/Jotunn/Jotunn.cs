// Replacement for Jotunn (a modding library the airship plug-in builds on): cloning a registered
// prefab, adding custom prefabs to the network scene, turning a PieceConfig into a Piece in a piece
// table, and the event raised once the scene's prefabs are registered. Small, but doing the work.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
        public static T GetOrAddComponent<T>(this GameObject go) where T : Component => go.GetComponent<T>() ?? go.AddComponent<T>();
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        public bool FixReference { get; }
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; FixReference = fixReference; }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }
        public bool FixReference { get; }
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab; FixReference = fixReference; Config = config;
            Piece = prefab.GetOrAddComponent<Piece>();
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        /// <summary>Raised once the game's network scene has registered its prefabs.</summary>
        public static event Action OnPrefabsRegistered;
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        /// <summary>The inactive holder that keeps clones out of play; it outlives each world, as prefabs do.</summary>
        private Transform Container
        {
            get
            {
                if (m_container == null)
                {
                    m_container = new GameObject("JotunnPrefabs");
                    m_container.SetActive(false);
                    Object.DontDestroyOnLoad(m_container);
                }
                return m_container.transform;
            }
        }

        /// <summary>A prefab added here, or one the game's scene or item database knows.</summary>
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject custom) && custom != null) return custom;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Debug.LogError($"[Jotunn] Prefab {baseName} not found, cannot clone {name}");
                return null;
            }
            GameObject clone = Object.Instantiate(source, Container);
            clone.name = name;
            return clone;
        }

        /// <summary>Makes the prefab spawnable by name: into the network scene now, or when it registers.</summary>
        public void AddPrefab(CustomPrefab customPrefab)
        {
            GameObject prefab = customPrefab.Prefab;
            if (m_prefabs.ContainsKey(prefab.name))
            {
                Debug.LogWarning($"[Jotunn] Prefab {prefab.name} already added");
                return;
            }
            m_prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null) Register(ZNetScene.instance, prefab);
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>Called by the game once ZNetScene.Awake has run: adds the custom prefabs and raises the event.</summary>
        public void OnZNetSceneAwake(ZNetScene scene)
        {
            foreach (GameObject prefab in m_prefabs.Values) Register(scene, prefab);
            OnPrefabsRegistered?.Invoke();
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        /// <summary>Sets the Piece's name, description, category and requirements from the config, makes the
        /// prefab spawnable and puts it in the named piece table (a tool item's table, or a table prefab).</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (m_pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Debug.LogWarning($"[Jotunn] Piece {customPiece.PiecePrefab.name} already added");
                return false;
            }
            PieceConfig config = customPiece.Config;
            Piece piece = customPiece.Piece;
            if (config.Name != null) piece.m_name = config.Name;
            if (config.Description != null) piece.m_description = config.Description;
            if (!string.IsNullOrEmpty(config.Category) && Enum.TryParse(config.Category, true, out Piece.PieceCategory category)) piece.m_category = category;
            piece.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance?.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_amountPerLevel = r.AmountPerLevel,
                m_recover = r.Recover,
            }).ToArray();
            foreach (Piece.Requirement missing in piece.m_resources.Where(r => r.m_resItem == null))
                Debug.LogWarning($"[Jotunn] A requirement item of {customPiece.PiecePrefab.name} was not found");

            PieceTable table = GetPieceTable(config.PieceTable);
            if (table == null)
            {
                Debug.LogError($"[Jotunn] Piece table {config.PieceTable} not found for {customPiece.PiecePrefab.name}");
                return false;
            }
            if (!table.m_pieces.Contains(customPiece.PiecePrefab)) table.m_pieces.Add(customPiece.PiecePrefab);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, customPiece.FixReference));
            m_pieces.Add(customPiece);
            return true;
        }

        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject tool = ObjectDB.instance?.GetItemPrefab(name);
            PieceTable table = tool?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table == null) table = PrefabManager.Instance.GetPrefab(name)?.GetComponent<PieceTable>();
            return table;
        }
    }
}
