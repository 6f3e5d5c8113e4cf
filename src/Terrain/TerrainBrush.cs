/*
 * Handles the Super Flat brush radius for the local player and takes over the mouse wheel while
 * Control is held with the tool equipped. Update runs at most once per frame: it first re-bounds
 * the radius to the current config limits, then shows the radius when the tool is newly equipped
 * and logs when Super Flat is newly selected. Only after that does it read the wheel and step the
 * radius. The Harmony prefix hides the same wheel input from the game under the same CanAdjust and
 * ModifierHeld conditions, while Update reads the wheel straight from the Input System device, so
 * the brush still sees it.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using FenmeNia.TerrainAdjuster.Config;
using FenmeNia.TerrainAdjuster.Pieces;
using FenmeNia.TerrainAdjuster.UI;
using FenmeNia.TerrainAdjuster.Utilities;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
namespace FenmeNia.TerrainAdjuster.Terrain
{
    /// <summary>
    /// Marks the class so Harmony picks up the ReserveWheel prefix below.
    /// </summary>
    [HarmonyPatch]
    internal static class TerrainBrush
    {
        /// <summary>
        /// Frame number of the last Update pass, starting at -1 so the first call is never skipped.
        /// </summary>
        private static int updatedFrame = -1;
        /// <summary>
        /// Values from the previous pass, used to react only when equipping or Super Flat selection
        /// switches from false to true.
        /// </summary>
        private static bool wasEquipped;
        private static bool wasSuperFlat;

        internal static float Radius { get; private set; }

        internal static float EffectiveRadius =>
            RadiusMath.Clamp(
                Radius,
                ModConfig.MinimumRadius.Value,
                ModConfig.MaximumRadius.Value);

        /// <summary>
        /// Sets the radius back to the configured default without bounding it; Update bounds it on
        /// the next frame.
        /// </summary>
        internal static void Reset()
        {
            Radius = ModConfig.DefaultRadius.Value;
        }

        /// <summary>
        /// True only for a living local player holding the tool while no console, focused chat,
        /// inventory, menu, open map, text input or piece selection panel is showing.
        /// </summary>
        internal static bool CanAdjust()
        {
            Player player = Player.m_localPlayer;

            return player
                && !player.IsDead()
                && TerrainTool.IsEquipped(player)
                && !Console.IsVisible()
                && (!Chat.instance || !Chat.instance.HasFocus())
                && !InventoryGui.IsVisible()
                && !Menu.IsVisible()
                && !Minimap.IsOpen()
                && !TextInput.IsVisible()
                && !Hud.IsPieceSelectionVisible();
        }

        internal static bool ModifierHeld()
        {
            return ZInput.GetKey(KeyCode.LeftControl, false)
                || ZInput.GetKey(KeyCode.RightControl, false);
        }

        internal static void Update()
        {
            // Stops a second call in the same frame from applying the wheel step twice.
            if (updatedFrame == Time.frameCount)
            {
                return;
            }

            updatedFrame = Time.frameCount;
            // Re-bounding every frame makes changed minimum or maximum settings take effect
            // without any scrolling.
            Radius = EffectiveRadius;

            bool equipped = TerrainTool.IsEquipped(Player.m_localPlayer);

            if (equipped && !wasEquipped)
            {
                RadiusDisplay.Show(Radius);
            }

            wasEquipped = equipped;

            Piece selectedPiece = equipped
                ? Player.m_localPlayer.GetSelectedPiece()
                : null;

            bool superFlat = selectedPiece
                && TerrainMenu.IsSuperFlat(selectedPiece.gameObject);

            if (superFlat && !wasSuperFlat)
            {
                Log.Debug("Super Flat selected");
            }

            wasSuperFlat = superFlat;

            if (!CanAdjust() || !ModifierHeld() || Mouse.current == null)
            {
                return;
            }

            float rawScroll = Mouse.current.scroll.ReadValue().y;

            // A frame with no wheel movement leaves the radius and the display unchanged.
            if (rawScroll == 0f)
            {
                return;
            }

            // Steps by exactly one metre per frame whatever the scroll amount, using only its
            // sign. For example, a radius of 5 with a scroll of -120 becomes 4 before the config
            // limits are applied.
            Radius = RadiusMath.Clamp(
                Radius + Mathf.Sign(rawScroll),
                ModConfig.MinimumRadius.Value,
                ModConfig.MaximumRadius.Value);

            RadiusDisplay.Show(Radius);
        }

        /// <summary>
        /// Replaces the game's wheel value with 0 and skips the original method while adjusting, so
        /// zoom and other wheel uses stay still. Returning true otherwise lets the game read the
        /// wheel normally.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
        private static bool ReserveWheel(ref float __result)
        {
            if (!CanAdjust() || !ModifierHeld())
            {
                return true;
            }

            __result = 0f;
            return false;
        }
    }
}
