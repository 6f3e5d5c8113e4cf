/*
 * Builds the Restore Terrain piece as a clone of the Super Flat prefab, adds it to the given piece
 * table, and keeps its TerrainOp registered in ObjectDB's terrain-op lists. Register needs the
 * Super Flat prefab first, and it calls the ObjectDB postfix directly so the op is registered
 * whether or not UpdateRegisters has run yet. UpdateSelection is polled each frame and logs only
 * when the selection switches onto this piece.
 */
using HarmonyLib;
using Jotunn.Managers;
using FenmeNia.TerrainAdjuster.Config;
using FenmeNia.TerrainAdjuster.Terrain;
using FenmeNia.TerrainAdjuster.Utilities;
using UnityEngine;

namespace FenmeNia.TerrainAdjuster.Pieces;

[HarmonyPatch]
internal static class RestoreTerrainAction
{
    internal const string PrefabName = "TalraNor_RestoreTerrain";
    /// <summary>
    /// Holds the previous frame's result, so the debug line fires once per switch into selection.
    /// </summary>
    private static bool wasSelected;
    internal static TerrainOp Operation { get; private set; }

    internal static bool IsRestore(GameObject prefab)
    {
        return prefab && Utils.GetPrefabName(prefab.name) == PrefabName;
    }

    internal static void Register(PieceTable table, GameObject superFlatPrefab)
    {
        PrefabManager manager = PrefabManager.Instance;
        GameObject prefab = manager.CreateClonedPrefab(PrefabName, superFlatPrefab);
        // The clone must be inactive so its components can be edited before it becomes live.
        if (!prefab || prefab.activeInHierarchy) throw new System.InvalidOperationException(
            "Restore Terrain needs an inactive native template.");
        Piece piece = prefab.GetComponent<Piece>();
        piece.m_name = "Restore Terrain";
        piece.m_description = "Restore terrain within the selected radius to its original state.";
        piece.m_icon = RestoreIcon.Create();
        piece.m_resources = System.Array.Empty<Piece.Requirement>();
        piece.m_craftingStation = null;
        piece.m_allowAltGroundPlacement = false;
        Operation = prefab.GetComponent<TerrainOp>();
        Operation.m_settings = RestoreTerrainNetworking.NewSettings(TerrainBrush.EffectiveRadius);
        Operation.m_spawnOnPlaced = null;
        manager.AddPrefab(prefab);
        table.m_pieces.Add(prefab);
        RegisterOperation(ObjectDB.instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
    private static void RegisterOperation(ObjectDB __instance)
    {
        if (!__instance || !Operation) return;
        // The stable hash of the prefab name is the lookup key; if a different op already holds
        // that key, registration throws instead of overwriting it.
        int hash = PrefabName.GetStableHashCode();
        if (__instance.m_terrainOpsByHash.TryGetValue(hash, out TerrainOp old) && old != Operation)
            throw new System.InvalidOperationException("Restore Terrain prefab hash collision.");
        // The Contains check stops repeated UpdateRegisters calls from adding duplicates.
        if (!__instance.m_terrainOps.Contains(Operation)) __instance.m_terrainOps.Add(Operation);
        __instance.m_terrainOpsByHash[hash] = Operation;
    }

    internal static void UpdateSelection()
    {
        Player player = Player.m_localPlayer;
        Piece selected = player && TerrainTool.IsEquipped(player) ? player.GetSelectedPiece() : null;
        bool isRestore = selected && IsRestore(selected.gameObject);
        if (isRestore && !wasSelected) Log.Debug("Restore Terrain selected");
        wasSelected = isRestore;
    }
}
