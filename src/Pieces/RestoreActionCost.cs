/*
 * Zeroes the equipped item's attack stamina and turns off its durability use while the player's
 * placement update runs with the restore piece selected, then puts the saved values back. The
 * prefix keeps the shared item data and its original values in a per-call state object that
 * Harmony passes to the finalizer, which restores them even if the update throws.
 */
using HarmonyLib;

namespace FenmeNia.TerrainAdjuster.Pieces;

[HarmonyPatch]
internal static class RestoreActionCost
{
    private sealed class CostState
    {
        internal ItemDrop.ItemData.SharedData Data;
        internal float Stamina;
        internal bool Durability;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    private static void BeforePlacement(Player __instance, out CostState __state)
    {
        // A null state tells the finalizer there is nothing to restore.
        __state = null;
        if (!TerrainTool.IsEquipped(__instance)) return;
        Piece selected = __instance.GetSelectedPiece();
        if (!selected || !RestoreTerrainAction.IsRestore(selected.gameObject)) return;
        ItemDrop.ItemData item = __instance.RightItem;
        if (item?.m_shared?.m_attack == null) return;
        __state = new CostState { Data = item.m_shared, Stamina = item.m_shared.m_attack.m_attackStamina,
            Durability = item.m_shared.m_useDurability };
        item.m_shared.m_attack.m_attackStamina = 0f;
        item.m_shared.m_useDurability = false;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    private static void AfterPlacement(CostState __state)
    {
        if (__state == null) return;
        __state.Data.m_attack.m_attackStamina = __state.Stamina;
        __state.Data.m_useDurability = __state.Durability;
    }
}
