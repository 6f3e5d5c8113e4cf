/*
 * Covers the edge rules behind the jobs. Hand-built payloads are sent straight into
 * TerrainComp.RPC_ApplyOperation, bypassing the placing side, so the receiver's own checks are
 * what get tested. The other facts cover the radius clamp and its reversed bounds, the wheel while
 * any UI is open, the flat-mask encoding, validation in RestoreGrid.Clear, restore next to a
 * legacy modifier, tool costs after a throwing placement, and logging of a multiplier change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FenmeNia.TerrainAdjuster.Pieces;
using FenmeNia.TerrainAdjuster.Terrain;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FenmeNia.TerrainAdjuster.Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Each operation accepts only its own value here, so a payload carrying the other one counts
    /// as an unsupported version.
    /// </summary>
    private const int SuperFlatProtocol = 0x45530101, RestoreProtocol = 0x45530201;

    /// <summary>
    /// The fields are written as position, prefab hash, protocol and radius, the order in which the
    /// receiver reads them since the valid payloads are applied. Sender 0 stands for the peer.
    /// </summary>
    private static void Send(string prefab, int protocol, float radius, Vector3 at)
    {
        var pkg = new ZPackage();
        pkg.Write(at);
        pkg.Write(prefab.GetStableHashCode());
        pkg.Write(protocol);
        pkg.Write(radius);
        Game.Terrain.RPC_ApplyOperation(0L, pkg);
    }

    [Theory]
    [InlineData(TerrainMenu.SuperFlatName, RestoreProtocol, 5f, "Super Flat RPC rejected: Unsupported Super Flat RPC version.")]
    [InlineData(TerrainMenu.SuperFlatName, SuperFlatProtocol, 25f, "Super Flat RPC rejected: Invalid Super Flat RPC radius.")]
    [InlineData(TerrainMenu.SuperFlatName, SuperFlatProtocol, float.NaN, "Super Flat RPC rejected: Invalid Super Flat RPC radius.")]
    [InlineData(RestoreTerrainAction.PrefabName, SuperFlatProtocol, 5f, "Restore Terrain RPC rejected: Unsupported restore RPC version.")]
    [InlineData(RestoreTerrainAction.PrefabName, RestoreProtocol, .5f, "Restore Terrain RPC rejected: Invalid restore radius.")]
    public void ForeignOrOutOfRangePayloadsAreRejectedAndLeaveTheTerrain(string prefab, int protocol, float radius, string error)
    {
        using var game = new Game();
        game.Equip();
        game.Select("Super Flat");
        game.Place(0f, 0f);
        float[] heights = { Game.Height(0f, 3f), Game.Height(0f, 9f) };
        // 25 is above the default maximum of 20, NaN fails every comparison, and 0.5 is below the
        // restore minimum. Each rejected payload must leave the heights at (0,3) and (0,9)
        // unchanged.
        Send(prefab, protocol, radius, new Vector3(0f, 20f, 3f));
        Assert.Equal(heights, new[] { Game.Height(0f, 3f), Game.Height(0f, 9f) });
        Assert.Contains("[Error: FenmeNia Terrain Adjuster] [FenmeNia Terrain] " + error, game.Output);
    }

    [Fact]
    public void TheReceiverClampsTheRadiusToItsOwnSettings()
    {
        using var game = new Game();
        game.Set("SuperFlat", "MaximumRadius", "3");
        float outside = Game.Height(4f, 0f);
        // The 10 m request is clamped to the receiver's 3 m, so (3,0) is raised to the sent height
        // of 20 while (4,0) keeps its height.
        Send(TerrainMenu.SuperFlatName, SuperFlatProtocol, 10f, new Vector3(0f, 20f, 0f));
        Assert.Equal(20f, Game.Height(3f, 0f), 4);
        Assert.Equal(outside, Game.Height(4f, 0f), 4);
    }

    [Fact]
    public void TheRadiusStaysWithinTheSettingsAndTheMinimumWinsWhenReversed()
    {
        using var game = new Game("[SuperFlat]\nMaximumRadius = 10\nDefaultRadius = 15\n");
        game.Equip();
        // A stored default of 15 is held to the maximum of 10.
        Assert.Equal(10f, TerrainBrush.Radius);
        game.Set("SuperFlat", "MinimumRadius", "12");
        // A minimum of 12 above the maximum of 10 wins, giving 12.
        Assert.Equal(12f, TerrainBrush.Radius);
        // A NaN value falls back to the minimum, a NaN minimum with an infinite maximum still
        // gives 20 for a request of 30, and bounds of -5 to 3 still keep 0 at 0.1.
        Assert.Equal(12f, RadiusMath.Clamp(float.NaN, 12f, 4f));
        Assert.Equal(20f, RadiusMath.Clamp(30f, float.NaN, float.PositiveInfinity));
        Assert.Equal(.1f, RadiusMath.Clamp(0f, -5f, 3f));
    }

    [Fact]
    public void AnOpenMenuChatConsoleMapOrPieceSelectionLeavesTheWheelToTheGame()
    {
        using var game = new Game();
        game.Equip();
        var chat = new GameObject("Chat").AddComponent<Chat>();
        var opens = new List<Action<bool>>
        {
            open => Console.m_open = open, open => InventoryGui.m_open = open, open => Menu.m_open = open,
            open => Minimap.m_open = open, open => TextInput.m_open = open, open => Hud.m_open = open,
            open => { Chat.instance = chat; chat.m_focus = open; }
        };
        foreach (Action<bool> open in opens)
        {
            open(true);
            // While any one of these is open, the whole notch passes to the game; at the end the
            // radius is still the default 5.
            Assert.Equal(120f, game.Wheel(1));
            open(false);
        }
        Assert.Equal(5f, TerrainBrush.Radius);
    }

    [Fact]
    public void TheMaskEncodingRoundTripsAndRefusesBadLengthsAndVersions()
    {
        bool[] mask = { true, false, false, true, true, false, false, false, true };
        byte[] bytes = FlatGrid.Encode(mask);
        // Nine flags encode to ten bytes, and decoding with the same count gives them back.
        Assert.Equal(8 + 2, bytes.Length);
        Assert.Equal(mask, FlatGrid.Decode(bytes, 9));
        // An empty array means no mask and decodes to null, while a count that does not match the
        // data throws.
        Assert.Null(FlatGrid.Decode(Array.Empty<byte>(), 9));
        Assert.Throws<InvalidDataException>(() => FlatGrid.Decode(bytes, 17));
        Assert.Throws<InvalidDataException>(() => FlatGrid.Decode(bytes, 10));
        // Changing the first byte makes the data an unknown version, which Decode refuses.
        bytes[0] = 2;
        Assert.Throws<InvalidDataException>(() => FlatGrid.Decode(bytes, 9));
        // A mask of 8 flags against 9-entry height arrays is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => FlatGrid.Apply(2, 1f, 0f, 0f, 0f, 0f, 0f, 1f,
            new float[9], new float[9], new float[9], new bool[9], new bool[8]));
    }

    [Fact]
    public void ClearRefusesABadIndexBeforeTouchingAnyArray()
    {
        float[] level = { 1f, 2f }, smooth = { 3f, 4f };
        bool[] height = { true, true }, paint = { true, true }, mask = { true, true };
        // Index 2 lies outside the two-entry arrays, and every array is checked afterwards to be
        // untouched, showing all indices are checked before any write.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            RestoreGrid.Clear(new List<int> { 0, 2 }, level, smooth, height, paint, mask, out _, out _));
        Assert.Equal(new[] { 1f, 2f, 3f, 4f }, new[] { level[0], level[1], smooth[0], smooth[1] });
        Assert.All(new[] { height, paint, mask }, flags => Assert.Equal(new[] { true, true }, flags));
    }

    [Fact]
    public void RestoreSkipsTheVerticesNearALivePlayerPlacedLegacyModifier()
    {
        using var game = new Game();
        game.Equip();
        float generated = Game.Height(0f, 5f);
        game.Select("Super Flat");
        game.Place(0f, 0f);
        float flat = Game.Height(0f, 0f);
        game.Select("Level ground (legacy)");
        game.Place(0f, 0f);
        game.Select("Restore Terrain");
        game.Place(0f, 0f);
        // The legacy level at the same spot keeps restore off the vertices near it, which is
        // logged as a warning. (0,3) stays flat while (0,5), farther out, returns to its generated
        // height.
        Assert.Contains("[Warning: FenmeNia Terrain Adjuster] [FenmeNia Terrain] Restore Terrain: skipped", game.Output);
        Assert.Equal(flat, Game.Height(0f, 3f), 4);
        Assert.Equal(generated, Game.Height(0f, 5f), 4);
    }

    [Fact]
    public void TheToolsCostsAreBackAfterAPlacementThatThrows()
    {
        using var game = new Game();
        ItemDrop.ItemData tool = game.Equip();
        game.Set("General", "UseStamina", "true");
        game.Select("Restore Terrain");
        var thrower = new Harmony("tests.thrower");
        thrower.Patch(AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacement)),
            new HarmonyMethod(typeof(RuleTests), nameof(Throw)) { priority = Priority.Last });
        try { Assert.Throws<InvalidOperationException>(() => game.Place(0f, 0f)); }
        finally { thrower.UnpatchAll(thrower.Id); }
        // Restore Terrain lifts the stamina cost while it places, and the cost of 5 must be back
        // even though placement threw.
        Assert.Equal(5f, tool.m_shared.m_attack.m_attackStamina);
    }

    private static void Throw() => throw new InvalidOperationException("placement failed");

    [Fact]
    public void AMultiplierChangeWhileBoostedIsLogged()
    {
        using var game = new Game("[Debug]\nDebugLogging = true\n");
        game.Equip();
        game.Set("Movement", "EquippedSpeedMultiplier", "2");
        // Both the default x1.35 applied at equip and the new x2 must be logged.
        Assert.Contains("Equipped speed boost applied: x1.35", game.Output);
        Assert.Contains("Equipped speed boost applied: x2", game.Output);
    }
}
