/*
 * Builds the tool's piece table by cloning the native Hoe table and copying its piece, category
 * and label lists. It then appends a Super Flat piece cloned from the first Hoe entry whose
 * terrain op or modifier levels or smooths, and finally lets Restore Terrain append itself. The
 * Super Flat clone ends up with a TerrainOp instead of TerrainModifiers, with settings built from
 * the configured default radius, and it is registered in ObjectDB by hash. RefreshSettings, polled
 * each frame by the plugin, switches the piece between free and a stone-plus-workbench cost
 * according to config.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using FenmeNia.TerrainAdjuster.Config;
using FenmeNia.TerrainAdjuster.Terrain;
using FenmeNia.TerrainAdjuster.Utilities;
using UnityEngine;

namespace FenmeNia.TerrainAdjuster.Pieces;

[HarmonyPatch]
internal static class TerrainMenu
{
    internal const string TableName = "TalraNor_Table";
    internal const string SuperFlatName = "TalraNor_SuperFlat";
    /// <summary>
    /// Null until Register succeeds, which makes RefreshSettings a no-op before then.
    /// </summary>
    private static Piece superFlat;
    /// <summary>
    /// Built once in Register; RefreshSettings swaps between this array and an empty one.
    /// </summary>
    private static Piece.Requirement[] paidRequirements;
    private static CraftingStation workbench;
    internal static TerrainOp Operation { get; private set; }

    internal static PieceTable Register(Sprite fallbackIcon)
    {
        PrefabManager manager = PrefabManager.Instance;
        PieceTable nativeHoeTable = manager.GetPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        if (!nativeHoeTable || nativeHoeTable.m_pieces.Count == 0) throw new System.InvalidOperationException("Current Hoe table is missing.");
        // FirstOrDefault takes the earliest matching entry, so table order decides the template;
        // if none matches, the exception lists every entry through DescribeTemplate.
        GameObject template = nativeHoeTable.m_pieces.FirstOrDefault(IsLevelingTemplate);
        if (!template) throw new System.InvalidOperationException(
            "No native leveling/smoothing template found. Hoe entries: " +
            string.Join("; ", nativeHoeTable.m_pieces.Select(DescribeTemplate)));

        GameObject tableObject = manager.CreateClonedPrefab(TableName, nativeHoeTable.gameObject);
        PieceTable table = tableObject.GetComponent<PieceTable>();
        // Copying the lists gives the clone its own collections, so the Adds below leave the
        // native Hoe table unchanged.
        table.m_pieces = new System.Collections.Generic.List<GameObject>(nativeHoeTable.m_pieces);
        table.m_categories = new System.Collections.Generic.List<Piece.PieceCategory>(nativeHoeTable.m_categories);
        table.m_categoryLabels = new System.Collections.Generic.List<string>(nativeHoeTable.m_categoryLabels);
        manager.AddPrefab(tableObject);

        GameObject prefab = manager.CreateClonedPrefab(SuperFlatName, template);
        superFlat = prefab.GetComponent<Piece>();
        superFlat.m_name = "Super Flat";
        superFlat.m_description =
            "Flatten the full circle to your standing level. Hold Shift for aimed height. Ctrl + wheel adjusts radius.";
        superFlat.m_enabled = true;
        superFlat.m_groundPiece = true;
        superFlat.m_allowAltGroundPlacement = true;
        superFlat.m_canBeRemoved = false;
        // The fallback icon is used only when the bordered copy comes back null.
        superFlat.m_icon = BorderedIcon.Create(template.GetComponent<Piece>().m_icon) ?? fallbackIcon;
        Operation = prefab.GetComponent<TerrainOp>();
        // A template that has only a TerrainModifier gets a new TerrainOp, which keeps the
        // modifier's placed effect, and its ZNetView is destroyed.
        if (!Operation)
        {
            if (prefab.activeInHierarchy) throw new System.InvalidOperationException("Super Flat template must be inactive during registration.");
            TerrainModifier source = prefab.GetComponent<TerrainModifier>();
            Operation = prefab.AddComponent<TerrainOp>();
            if (source) Operation.m_onPlacedEffect = source.m_onPlacedEffect;
            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view) Object.DestroyImmediate(view);
        }
        Operation.m_settings = SuperFlatNetworking.NewSettings(ModConfig.DefaultRadius.Value);
        Operation.m_spawnOnPlaced = null;

        SuperFlatPreview.Configure(prefab);
        // Every TerrainModifier is removed after the preview is configured, so placement is left
        // to the TerrainOp.
        foreach (TerrainModifier modifier in prefab.GetComponents<TerrainModifier>())
        {
            Object.DestroyImmediate(modifier);
        }

        paidRequirements = new[]
        {
            new Piece.Requirement
            {
                m_resItem = manager.GetPrefab("Stone").GetComponent<ItemDrop>(),
                m_amount = 2,
                m_recover = false
            }
        };
        workbench = manager.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
        RefreshSettings();

        manager.AddPrefab(prefab);
        table.m_pieces.Add(prefab);
        // Called directly so the op is registered even if ObjectDB.UpdateRegisters has already
        // run.
        RegisterOperation(ObjectDB.instance);
        RestoreTerrainAction.Register(table, prefab);
        Log.Debug("Copied " + nativeHoeTable.m_pieces.Count + " native Hoe entries; appended Super Flat and Restore Terrain. Leveling template: " + template.name);
        return table;
    }

    internal static bool IsSuperFlat(GameObject prefab)
    {
        return prefab && Utils.GetPrefabName(prefab.name) == SuperFlatName;
    }

    private static bool IsLevelingTemplate(GameObject prefab)
    {
        if (!prefab || !prefab.GetComponent<Piece>()) return false;
        TerrainOp op = prefab.GetComponent<TerrainOp>();
        // When a TerrainOp is present its settings decide; the modifier is checked only when there
        // is no TerrainOp.
        if (op) return op.m_settings != null && (op.m_settings.m_level || op.m_settings.m_smooth);
        TerrainModifier modifier = prefab.GetComponent<TerrainModifier>();
        return modifier && (modifier.m_level || modifier.m_smooth);
    }

    private static string DescribeTemplate(GameObject prefab)
    {
        if (!prefab) return "<missing>";
        TerrainOp op = prefab.GetComponent<TerrainOp>();
        TerrainModifier modifier = prefab.GetComponent<TerrainModifier>();
        return prefab.name + " TerrainOp=" + (bool)op +
               " level=" + (op && op.m_settings != null && op.m_settings.m_level) +
               " smooth=" + (op && op.m_settings != null && op.m_settings.m_smooth) +
               " TerrainModifier=" + (bool)modifier;
    }

    internal static void RefreshSettings()
    {
        if (!superFlat) return;
        superFlat.m_resources = ModConfig.RequiresResources.Value ? paidRequirements : System.Array.Empty<Piece.Requirement>();
        superFlat.m_craftingStation = ModConfig.RequireWorkbench.Value ? workbench : null;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
    private static void RegisterOperation(ObjectDB __instance)
    {
        if (!__instance || !Operation) return;
        // Uses the same hash-keyed registration as Restore Terrain, so a different op under this
        // key throws.
        int hash = SuperFlatName.GetStableHashCode();
        if (__instance.m_terrainOpsByHash.TryGetValue(hash, out TerrainOp old) && old != Operation)
            throw new System.InvalidOperationException("Super Flat TerrainOp hash collision.");
        if (!__instance.m_terrainOps.Contains(Operation)) __instance.m_terrainOps.Add(Operation);
        __instance.m_terrainOpsByHash[hash] = Operation;
    }
}
