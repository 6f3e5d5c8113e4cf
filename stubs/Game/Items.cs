// Stand-in for the game's items, build pieces, crafting stations, recipes and the registries
// that know them (ZNetScene by prefab name, ObjectDB for items, recipes and terrain operations).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public float m_durability;
        public GameObject m_dropPrefab;

        /// <summary>
        /// An item in an inventory keeps its own copy of the shared data.
        /// </summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_shared = (SharedData)m_shared.MemberwiseCopy();
            copy.m_shared.m_attack = new Attack { m_attackStamina = m_shared.m_attack.m_attackStamina };
            return copy;
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_maxDurability = 100f;
            public bool m_useDurability;
            public float m_useDurabilityDrain;
            public Attack m_attack = new();
            public PieceTable m_buildPieces;
            public StatusEffect m_equipStatusEffect;
            internal object MemberwiseCopy() => MemberwiseClone();
        }
    }
}

[Serializable]
public class Attack
{
    public float m_attackStamina;
}

public class StatusEffect : ScriptableObject { }

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public CraftingStation m_craftingStation;
    public bool m_enabled = true;
    public bool m_groundPiece;
    public bool m_allowAltGroundPlacement;
    public bool m_canBeRemoved = true;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public List<Piece.PieceCategory> m_categories = new();
    public List<string> m_categoryLabels = new();
    public int m_selectedPiece;

    public Piece GetSelectedPiece() =>
        m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count && m_pieces[m_selectedPiece] ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> stations = new();
    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake() => stations.Add(this);
    private void OnDestroy() => stations.Remove(this);

    public static bool HaveBuildStationInRange(string name, Vector3 point) => stations.Any(station =>
    {
        Vector3 offset = station.transform.position - point;
        return station.m_name == name && offset.x * offset.x + offset.z * offset.z <= station.m_rangeBuild * station.m_rangeBuild;
    });
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.LastOrDefault(prefab => prefab && prefab.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<TerrainOp> m_terrainOps = new();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new();
    private List<TerrainOp> gameTerrainOps;

    private void Awake()
    {
        instance = this;
        gameTerrainOps = new List<TerrainOp>(m_terrainOps);
        UpdateRegisters();
    }

    /// <summary>
    /// Rebuilds the lookups from the game's own content; what was added from outside is dropped.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_terrainOps = new List<TerrainOp>(gameTerrainOps);
        m_terrainOpsByHash = m_terrainOps.ToDictionary(op => Utils.GetPrefabName(op.name).GetStableHashCode());
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item && item.name == name);
}
