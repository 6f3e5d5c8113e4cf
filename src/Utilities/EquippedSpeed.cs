/*
 * Multiplies movement speed by the configured factor through a postfix on the status-effect speed
 * step, but only while a living, non-teleporting player holds the tool and the boost is enabled.
 * Update keeps last frame's state only to log debug messages when the equip state, boost state or
 * multiplier changes.
 */
using HarmonyLib;
using FenmeNia.TerrainAdjuster.Config;
using FenmeNia.TerrainAdjuster.Pieces;
using UnityEngine;

namespace FenmeNia.TerrainAdjuster.Utilities;

[HarmonyPatch]
internal static class EquippedSpeed
{
    private static bool previousEquipped;
    private static bool previousBoost;
    private static float previousMultiplier;

    internal static bool Holding(Player player)
    {
        return player && !player.IsDead() && !player.IsTeleporting() && TerrainTool.IsEquipped(player);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
    private static void Apply(Character ___m_character, ref float speed)
    {
        // Applies to any player that passes Holding, not only the local one.
        if (___m_character is Player player && Holding(player) && ModConfig.EnableEquippedSpeedBoost.Value)
            speed *= ModConfig.EquippedSpeedMultiplier.Value;
    }

    internal static void Update()
    {
        bool equipped = Holding(Player.m_localPlayer);
        bool boost = equipped && ModConfig.EnableEquippedSpeedBoost.Value;
        if (equipped != previousEquipped)
            Log.Debug(equipped ? "Tool equipped" : "Tool unequipped");
        if (boost != previousBoost || (boost && previousMultiplier != ModConfig.EquippedSpeedMultiplier.Value))
            Log.Debug(boost ? "Equipped speed boost applied: x" + ModConfig.EquippedSpeedMultiplier.Value
                : "Equipped speed boost removed");
        previousEquipped = equipped;
        previousBoost = boost;
        previousMultiplier = ModConfig.EquippedSpeedMultiplier.Value;
    }
}
