/*
 * Declares every mod setting and binds it to the BepInEx config file through the Jotunn BindConfig
 * extension, grouped into General, SuperFlat, Movement and Debug sections. Each field holds a null
 * placeholder until Initialize runs, so Initialize must be called before any other code reads a
 * Value. The three radius entries share the same 1 to 20 metre accepted range, and the brush code
 * reads the minimum and maximum each frame to bound its radius.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Extensions;

namespace FenmeNia.TerrainAdjuster.Config
{
    internal static class ModConfig
    {
        /// <summary>
        /// All entries start as null placeholders and are assigned only inside Initialize, so
        /// reading one earlier throws.
        /// </summary>
        internal static ConfigEntry<bool> UseStamina = null!;
        internal static ConfigEntry<bool> UseDurability = null!;
        internal static ConfigEntry<bool> RequiresResources = null!;
        internal static ConfigEntry<bool> RequireWorkbench = null!;
        internal static ConfigEntry<bool> DebugLogging = null!;
        internal static ConfigEntry<bool> EnableEquippedSpeedBoost = null!;

        internal static ConfigEntry<float> MinimumRadius = null!;
        internal static ConfigEntry<float> MaximumRadius = null!;
        internal static ConfigEntry<float> DefaultRadius = null!;
        internal static ConfigEntry<float> EquippedSpeedMultiplier = null!;

        internal static void Initialize(ConfigFile config)
        {
            UseStamina = config.BindConfig(
                "General",
                "UseStamina",
                false,
                "Use vanilla Hoe action stamina costs on the FenmeNia tool only.");

            UseDurability = config.BindConfig(
                "General",
                "UseDurability",
                false,
                "Enable FenmeNia tool durability.");

            RequiresResources = config.BindConfig(
                "SuperFlat",
                "RequiresResources",
                false,
                "Require two Stone per Super Flat action when enabled. Normal Hoe entries keep their native costs.");

            RequireWorkbench = config.BindConfig(
                "SuperFlat",
                "RequireWorkbench",
                false,
                "Require a workbench for Super Flat when enabled.");

            // Minimum and maximum are bound independently with the same range, so nothing here
            // stops the minimum from exceeding the maximum.
            MinimumRadius = config.BindConfig(
                "SuperFlat",
                "MinimumRadius",
                1f,
                "Minimum radius in metres.",
                acceptableValues: new AcceptableValueRange<float>(1f, 20f));

            MaximumRadius = config.BindConfig(
                "SuperFlat",
                "MaximumRadius",
                20f,
                "Maximum radius; minimum wins if the range is reversed.",
                acceptableValues: new AcceptableValueRange<float>(1f, 20f));

            // Read by TerrainBrush.Reset as the starting radius, and the brush re-bounds it to the
            // minimum and maximum on its next update.
            DefaultRadius = config.BindConfig(
                "SuperFlat",
                "DefaultRadius",
                5f,
                "Initial radius, clamped to the allowed range.",
                acceptableValues: new AcceptableValueRange<float>(1f, 20f));

            EnableEquippedSpeedBoost = config.BindConfig(
                "Movement",
                "EnableEquippedSpeedBoost",
                true,
                "Enable movement/sprint boost only while holding the FenmeNia tool.");

            // Accepted range is 1 to 3, so a value of 1 means no speed change and 3 means triple
            // speed.
            EquippedSpeedMultiplier = config.BindConfig(
                "Movement",
                "EquippedSpeedMultiplier",
                1.35f,
                "1.35 means +35% speed. Does not change sprint stamina.",
                acceptableValues: new AcceptableValueRange<float>(1f, 3f));
            // The only entry bound with synced set to false, while every other entry takes the
            // extension's default for that argument.
            DebugLogging = config.BindConfig(
                "Debug",
                "DebugLogging",
                false,
                "Local diagnostic logging.",
                synced: false);
        }
    }
}
