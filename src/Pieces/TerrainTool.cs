/*
 * Registers the custom tool item as a runtime clone of the vanilla Hoe that carries the custom
 * piece table, a recipe with no resource cost at station level 1, and stamina and durability taken
 * from config. The clone's vanilla stamina and durability-drain values are saved before editing so
 * ApplyItemSettings can restore them when config turns costs back on. RefreshLocalSettings is
 * polled each frame and reapplies those settings to the template and to inventory items with the
 * tool's display name. IsEquipped recognises the tool by the name of the active build table.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using FenmeNia.TerrainAdjuster.Config;
using FenmeNia.TerrainAdjuster.Utilities;
using UnityEngine;

namespace FenmeNia.TerrainAdjuster.Pieces;

internal static class TerrainTool
{
    internal const string PrefabName = "TalraNor";
    private const string DisplayName = "FenmeNia Terrain Adjuster";
    private static CustomItem tool;
    private static Recipe recipe;
    /// <summary>
    /// Zero until Register runs; ApplyItemSettings reads them back.
    /// </summary>
    private static float vanillaStamina;
    private static float vanillaDrain;

    internal static bool IsEquipped(Player player)
    {
        return player && !player.IsDead() && !player.IsTeleporting() && player.GetBuildTool() &&
            player.GetBuildTool().name == TerrainMenu.TableName;
    }

    internal static void Register()
    {
        Sprite developmentIcon = DevelopmentIcon.Create();
        PieceTable table = TerrainMenu.Register(developmentIcon);

        // Keep the native Hoe item and replace only its isolated clone's
        // piece table.
        tool = new CustomItem(PrefabName, "Hoe");
        if (!tool.ItemPrefab) throw new InvalidOperationException("Vanilla Hoe prefab unavailable.");

        ItemDrop.ItemData.SharedData data = tool.ItemDrop.m_itemData.m_shared;
        ItemDrop.ItemData.SharedData vanilla =
            PrefabManager.Instance.GetPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared;
        // If the shared data or attack object were shared with the vanilla Hoe, the edits below
        // would change the vanilla item too, so registration aborts.
        if (data == vanilla || data.m_attack == vanilla.m_attack)
            throw new InvalidOperationException("Vanilla hoe clone did not isolate mutable item settings.");
        vanillaStamina = data.m_attack.m_attackStamina;
        vanillaDrain = data.m_useDurabilityDrain;
        data.m_name = DisplayName;
        data.m_description = "Vanilla Hoe tools plus Super Flat. Hold Ctrl and scroll to adjust Super Flat radius.";
        data.m_icons = new[] { developmentIcon };
        data.m_buildPieces = table;
        data.m_maxQuality = 1;
        data.m_equipStatusEffect = null;
        // Points drops at the cloned prefab rather than the vanilla Hoe.
        tool.ItemDrop.m_itemData.m_dropPrefab = tool.ItemPrefab;

        recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_TalraNor";
        recipe.m_item = tool.ItemDrop;
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_minStationLevel = 1;
        // The standalone hoe must remain independently craftable without
        // changing requirements for the native workbench Hoe.
        recipe.m_resources = System.Array.Empty<Piece.Requirement>();
        tool.Recipe = new CustomRecipe(recipe, false, false);

        ApplyItemSettings(data);
        if (!ItemManager.Instance.AddItem(tool)) throw new InvalidOperationException("Could not register FenmeNia tool.");
        Log.Debug("Vanilla Hoe cloned at runtime; standalone FenmeNia tool and recipe registered.");
    }

    private static void ApplyItemSettings(ItemDrop.ItemData.SharedData data)
    {
        data.m_useDurability = ModConfig.UseDurability.Value;
        // With durability off, the drain is zeroed as well.
        data.m_useDurabilityDrain = ModConfig.UseDurability.Value ? vanillaDrain : 0f;
        data.m_attack.m_attackStamina = ModConfig.UseStamina.Value ? vanillaStamina : 0f;
    }

    internal static void RefreshLocalSettings()
    {
        if (tool == null) return;
        ApplyItemSettings(tool.ItemDrop.m_itemData.m_shared);
        // Matching by display name also updates item instances already in the inventory.
        foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
            if (item.m_shared.m_name == DisplayName) ApplyItemSettings(item.m_shared);
    }
}
