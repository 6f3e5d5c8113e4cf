/*
 * Each fact starts from a new Game and checks one job of the plug-in only through what it leaves
 * behind: the settings file, Harmony patch owners, ObjectDB entries, HUD and log lines on the
 * captured console, terrain heights, and player or tool numbers. State such as
 * TerrainBrush.Radius, ObjectDB.instance and the Harmony registry is static, so the tests depend
 * on Game's per-test setup and teardown and on parallel runs being off.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using FenmeNia.TerrainAdjuster.Config;
using FenmeNia.TerrainAdjuster.Pieces;
using FenmeNia.TerrainAdjuster.Terrain;
using FenmeNia.TerrainAdjuster.Utilities;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FenmeNia.TerrainAdjuster.Tests;

/// <summary>
/// One test a job of the plug-in, each through the plug-in as the loader starts it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Harmony's registry is global, so only methods whose patch owners include the plug-in's Guid
    /// are counted, leaving out patches owned by other ids such as the test thrower.
    /// </summary>
    private static int PatchedByPlugin() =>
        Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));

    [Fact]
    public void LoadBindsTheSettingsClampsThemAndInstallsThePatchesUntilUnloaded()
    {
        // The stored 50 and 0.5 are out of range. Binding reads them, the Value setter clamps them
        // and Bind saves, so the file then shows MaximumRadius = 20 and EquippedSpeedMultiplier =
        // 1.
        var game = new Game("[SuperFlat]\nMaximumRadius = 50\n[Movement]\nEquippedSpeedMultiplier = 0.5\n");
        using (game)
        {
            string settings = File.ReadAllText(Game.SettingsPath);
            foreach (string line in new[] { "UseStamina = false", "UseDurability = false", "RequiresResources = false",
                "RequireWorkbench = false", "MinimumRadius = 1", "MaximumRadius = 20", "DefaultRadius = 5",
                "EnableEquippedSpeedBoost = true", "EquippedSpeedMultiplier = 1", "DebugLogging = false", "# Minimum radius in metres." })
                Assert.Contains(line, settings);
            // The count is taken while the plug-in is loaded; the check after the using block
            // shows that disposing the game removes every one of these patches.
            Assert.Equal(11, PatchedByPlugin());
            Assert.Contains("[Info: FenmeNia Terrain Adjuster] FenmeNia Terrain Adjuster 0.3.0 loaded", game.Output);
        }
        Assert.Equal(0, PatchedByPlugin());
    }

    [Fact]
    public void RegistrationAddsACraftableToolWithACopyOfTheHoeMenuOnce()
    {
        using var game = new Game();
        ItemDrop.ItemData tool = game.Equip();
        // The one recipe has no resources, so crafting the tool costs nothing.
        Assert.Empty(ObjectDB.instance.m_recipes.Single().m_resources);
        PieceTable hoeMenu = PrefabManager.Instance.GetPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        string[] hoeEntries = hoeMenu.m_pieces.Select(p => p.GetComponent<Piece>().m_name).ToArray();
        // The hoe keeps its three entries. The tool's menu is those three in the same order
        // followed by the two new entries, which shows the tool gets a copy rather than the hoe's
        // own list.
        Assert.Equal(new[] { "Raise ground", "Level ground", "Level ground (legacy)" }, hoeEntries);
        Assert.Equal(hoeEntries.Concat(new[] { "Super Flat", "Restore Terrain" }),
            tool.m_shared.m_buildPieces.m_pieces.Select(p => p.GetComponent<Piece>().m_name));
        // The hoe's attack stamina is still 5, so building the tool leaves the hoe's shared data
        // as it was.
        Assert.Equal(5f, PrefabManager.Instance.GetPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackStamina);

        ObjectDB.instance.UpdateRegisters();
        // After UpdateRegisters, looking up the stable hash of each operation's name must give
        // back the plug-in's own prefab object, not a copy.
        Assert.Same(TerrainMenu.Operation, ObjectDB.instance.m_terrainOpsByHash[TerrainMenu.SuperFlatName.GetStableHashCode()]);
        Assert.Same(RestoreTerrainAction.Operation, ObjectDB.instance.m_terrainOpsByHash[RestoreTerrainAction.PrefabName.GetStableHashCode()]);

        int items = ObjectDB.instance.m_items.Count;
        // A second vanilla-prefabs announcement must add no items and must not log the
        // registration line again.
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Assert.Equal(items, ObjectDB.instance.m_items.Count);
        Assert.Single(game.Output.Split('\n'), l => l.Contains("Restore Terrain registered."));
    }

    [Fact]
    public void RegistrationWithoutALevellingEntryLogsTheErrorAndStaysIdle()
    {
        // Removing entries 1 and 2 leaves only "Raise ground", so registration finds no template
        // to copy from.
        using var game = new Game(before: () =>
            PrefabManager.Instance.GetPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.RemoveRange(1, 2));
        Assert.Contains("[Error: FenmeNia Terrain Adjuster] FenmeNia registration failed", game.Output);
        Assert.Contains("No native leveling/smoothing template found", game.Output);
        // Assert.False on a GameObject relies on Unity's bool conversion, so the test passes only
        // when no tool prefab is registered.
        Assert.False(ObjectDB.instance.GetItemPrefab(TerrainTool.PrefabName));
        Assert.Empty(ObjectDB.instance.m_recipes);
        game.Wheel(1);
        // With registration failed, Ctrl and the wheel must not show the radius HUD.
        Assert.DoesNotContain("Super Flat Radius", game.Output);
    }

    [Fact]
    public void CtrlAndTheWheelMoveTheRadiusOneMetreANotchAndHideTheWheelFromTheGame()
    {
        using var game = new Game();
        game.Equip();
        Assert.Contains("[HUD] Super Flat Radius: 5m", game.Output);
        // Wheel returns the scroll the game still sees, so 0 means the plug-in took the notch and
        // the radius went from 5 to 6.
        Assert.Equal(0f, game.Wheel(1));
        Assert.Equal(6f, TerrainBrush.Radius);
        Assert.Contains("[HUD] Super Flat Radius: 6m", game.Output);
        game.Wheel(-20);
        // Twenty notches down from 6 would give -14, which the settings clamp to the minimum of 1.
        Assert.Equal(1f, TerrainBrush.Radius);

        // Without Ctrl the scroll reaches the game and the radius stays at 1.
        Assert.Equal(120f, game.Wheel(1, ctrl: false));
        Assert.Equal(1f, TerrainBrush.Radius);
    }

    [Fact]
    public void SuperFlatFlattensTheCircleToTheStandingHeightAndKeepsItOnRebuild()
    {
        using var game = new Game();
        game.Equip();
        game.Select("Super Flat");
        World.Stand(game.Player, 0f, 0f);
        // The heights are read before placing: one just outside the default 5 m circle and one at
        // the spot aimed at later.
        float standing = game.Player.transform.position.y, outside = Game.Height(6f, 0f), aimed = Game.Height(-10f, -10f);
        game.Place(0f, 0f);

        // Both (5,0) and (3,-4) lie exactly 5 m from the centre, so the edge of the circle counts
        // as inside.
        Assert.Equal(standing, Game.Height(5f, 0f), 4);
        Assert.Equal(standing, Game.Height(3f, -4f), 4);
        Assert.Equal(outside, Game.Height(6f, 0f), 4);
        // The flat mask is stored on the terrain's ZDO under this key. Poke(false) rebuilds the
        // heightmap, and the ground must still be flat afterwards.
        Assert.NotNull(Game.Terrain.m_nview.GetZDO().GetByteArray("fenmenia.terrainadjuster.flatmask.v1".GetStableHashCode()));
        Game.Terrain.m_hmap.Poke(false);
        Assert.Equal(standing, Game.Height(5f, 0f), 4);

        game.Place(-10f, -10f, shift: true);
        // With Shift held, the circle takes the ground height at the aim point rather than the
        // standing height. (-13,-14) is 5 m from (-10,-10), so it is on the edge and takes that
        // height.
        Assert.Equal(aimed, Game.Height(-13f, -14f), 4);
    }

    [Fact]
    public void RestoreReturnsTheGroundToItsGeneratedHeightAndPaintWhereItIsPlaced()
    {
        using var game = new Game();
        game.Equip();
        float generated = Game.Height(0f, 3f);
        // Vertex (32,35) is the same cell the test writes at index 35 * 65 + 32 in the 65-wide
        // paint arrays below.
        Color paint = Game.Terrain.m_hmap.GetPaintMask(32, 35);
        game.Select("Super Flat");
        game.Place(0f, 0f);
        TerrainComp terrain = Game.Terrain;
        terrain.m_modifiedPaint[35 * 65 + 32] = true;
        terrain.m_paintMask[35 * 65 + 32] = new Color(0f, 1f, 0f);
        terrain.m_hmap.Poke(false);
        // (0,-3) is 10 m from the restore point used next, so it must stay flat.
        float flat = Game.Height(0f, -3f);

        game.Select("Restore Terrain");
        // The restore circle around (0,7) reaches (0,3) at 4 m. Height and paint there return to
        // the generated values and must hold through another rebuild.
        game.Place(0f, 7f);
        Assert.Equal(generated, Game.Height(0f, 3f), 4);
        Assert.Equal(paint, terrain.m_hmap.GetPaintMask(32, 35));
        Assert.Equal(flat, Game.Height(0f, -3f), 4);
        terrain.m_hmap.Poke(false);
        Assert.Equal(generated, Game.Height(0f, 3f), 4);
    }

    [Fact]
    public void RestoreIsFreeWhileSuperFlatSpendsTheToolsStaminaAndDurability()
    {
        using var game = new Game();
        ItemDrop.ItemData tool = game.Equip();
        game.Set("General", "UseStamina", "true");
        game.Set("General", "UseDurability", "true");
        game.Select("Restore Terrain");
        game.Place(0f, 0f);
        // With both costs switched on, Restore Terrain still spends nothing, yet the tool keeps
        // its cost settings afterwards.
        Assert.Equal((100f, 100f), (game.Player.m_stamina, tool.m_durability));
        Assert.Equal((5f, true), (tool.m_shared.m_attack.m_attackStamina, tool.m_shared.m_useDurability));
        game.Select("Super Flat");
        game.Place(0f, 0f);
        // Super Flat takes the tool's 5 stamina and 1 durability: 100 becomes 95 and 100 becomes
        // 99.
        Assert.Equal((95f, 99f), (game.Player.m_stamina, tool.m_durability));
    }

    [Fact]
    public void SuperFlatTakesTwoStoneAndNeedsAWorkbenchAsTheSettingsSay()
    {
        using var game = new Game();
        game.Equip();
        game.Select("Super Flat");
        game.Set("SuperFlat", "RequiresResources", "true");
        game.Place(0f, 0f);
        // With resources required and no stone carried, placement is refused with a HUD message.
        Assert.Contains("[HUD] Missing requirements", game.Output);
        Inventory inventory = game.Player.GetInventory();
        inventory.AddItem(ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>(), 3);
        game.Place(0f, 0f);
        // With three stone carried, one placement takes two and leaves one.
        Assert.Equal(1, inventory.CountItems("Stone"));
        game.Set("SuperFlat", "RequiresResources", "false");
        game.Set("SuperFlat", "RequireWorkbench", "true");
        float before = Game.Height(10f, 10f);
        game.Place(10f, 10f, shift: true);
        // Resources are off again, but the workbench rule now refuses the placement.
        Assert.Contains("[HUD] Requires a Workbench nearby", game.Output);
        UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("piece_workbench"), new Vector3(5f, 0f, 5f), Quaternion.identity);
        game.Player.m_stamina = 100f;
        game.Place(10f, 10f, shift: true);
        // With a workbench at (5,5), the Shift placement at (10,10) goes through. (13,10) lies 3 m
        // from the aim and now has the aim point's earlier height, and the stone count is
        // unchanged because resources are off.
        Assert.Equal(before, Game.Height(13f, 10f), 4);
        Assert.Equal(1, inventory.CountItems("Stone"));
    }

    [Fact]
    public void UseStaminaAndUseDurabilityGiveTheToolAndEveryCopyTheHoesCosts()
    {
        using var game = new Game();
        ItemDrop.ItemData tool = game.Equip();
        ItemDrop.ItemData.SharedData prefab = ObjectDB.instance.GetItemPrefab(TerrainTool.PrefabName).GetComponent<ItemDrop>().m_itemData.m_shared;
        // By default the crafted copy has no stamina cost and no durability use.
        Assert.Equal((0f, 0f, false), (tool.m_shared.m_attack.m_attackStamina, tool.m_shared.m_useDurabilityDrain, tool.m_shared.m_useDurability));
        game.Set("General", "UseStamina", "true");
        game.Set("General", "UseDurability", "true");
        foreach (ItemDrop.ItemData.SharedData data in new[] { tool.m_shared, prefab })
            Assert.Equal((5f, 1f, true), (data.m_attack.m_attackStamina, data.m_useDurabilityDrain, data.m_useDurability));
        game.Set("General", "UseStamina", "false");
        // Turning stamina off brings the cost back to 0 on the live copy.
        Assert.Equal(0f, tool.m_shared.m_attack.m_attackStamina);
    }

    [Fact]
    public void HoldingTheToolMultipliesOnlyThePlayersSpeed()
    {
        using var game = new Game();
        var other = new GameObject("Boar").AddComponent<Character>();
        Assert.Equal(7f, game.Player.GetRunSpeed());
        game.Equip();
        // The default boost is x1.35 on a base run speed of 7, and the separate Character shows
        // that no other creature is affected.
        Assert.Equal(7f * 1.35f, game.Player.GetRunSpeed(), 4);
        Assert.Equal(7f, other.GetRunSpeed());
        game.Set("Movement", "EquippedSpeedMultiplier", "2");
        Assert.Equal(14f, game.Player.GetRunSpeed(), 4);
        game.Set("Movement", "EnableEquippedSpeedBoost", "false");
        // With the boost off, the speed is back to the base 7 even though the tool is still held.
        Assert.Equal(7f, game.Player.GetRunSpeed());
    }

    [Fact]
    public void TheGhostsRingFollowsTheBrushDiameter()
    {
        using var game = new Game();
        game.Equip();
        foreach (string entry in new[] { "Super Flat", "Restore Terrain" })
        {
            game.Select(entry);
            // The radius is static and shared, so the first entry checks 6 m against a size of 12
            // and the second checks 7 m against 14.
            game.Wheel(1);
            ParticleSystem ring = game.Player.GetPlacementGhost().transform.Find("_GhostOnly").Find("ring").GetComponent<ParticleSystem>();
            var particles = new ParticleSystem.Particle[1];
            Assert.Equal(1, ring.GetParticles(particles));
            Assert.Equal(2f * TerrainBrush.Radius, particles[0].startSize);
        }
    }

    [Fact]
    public void TheIconsAreDrawnAndSuperFlatsIsTheTemplatesInAMagentaBorder()
    {
        Sprite level;
        using (var game = new Game())
        {
            ItemDrop.ItemData tool = game.Equip();
            // The icons are compared pixel by pixel against freshly drawn ones, because each call
            // creates a new texture.
            Assert.Equal(DevelopmentIcon.Create().texture.GetPixels(), tool.m_shared.m_icons.Single().texture.GetPixels());
            Assert.Equal(RestoreIcon.Create().texture.GetPixels(), RestoreTerrainAction.Operation.GetComponent<Piece>().m_icon.texture.GetPixels());
            Texture2D bordered = TerrainMenu.Operation.GetComponent<Piece>().m_icon.texture;
            // The Super Flat icon is drawn 72 by 72: the corner pixel belongs to the border and
            // the centre pixel to the copied template.
            Assert.Equal((72, 72), (bordered.width, bordered.height));
            Color[] pixels = bordered.GetPixels();
            Assert.Equal(new Color(1f, 0f, .75f, 1f), pixels[0]);
            Assert.Equal(new Color(.3f, .6f, .25f), pixels[36 * 72 + 36]);
        }
        // On a null graphics device nothing is drawn, and the Super Flat entry reuses the
        // template's own sprite object.
        using (new Game(before: () => SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null))
        {
            level = PrefabManager.Instance.GetPrefab("mud_road_v2").GetComponent<Piece>().m_icon;
            Assert.Same(level, TerrainMenu.Operation.GetComponent<Piece>().m_icon);
        }
    }

    [Fact]
    public void DiagnosticLinesAppearOnlyWithDebugLoggingWhichIsNotSynced()
    {
        // The test runs twice, with debug logging off and then on. Each diagnostic line must
        // appear exactly when it is on, and the admin-only tags show that DebugLogging stays local
        // while UseStamina does not.
        foreach (bool debug in new[] { false, true })
        {
            using var game = new Game("[Debug]\nDebugLogging = " + (debug ? "true" : "false") + "\n");
            game.Equip();
            game.Select("Super Flat");
            game.Wheel(1);
            game.Place(0f, 0f);
            foreach (string line in new[] { "Tool equipped", "Super Flat selected", "Super Flat radius=6", "Terrain RPC sent",
                "Terrain operation applied" })
                Assert.Equal(debug, game.Output.Contains("[FenmeNia Terrain] " + line));
            Assert.Contains(game.Plugin.Config["Debug", "DebugLogging"].Description.Tags,
                tag => tag is ConfigurationManagerAttributes { IsAdminOnly: false });
            Assert.Contains(game.Plugin.Config["General", "UseStamina"].Description.Tags,
                tag => tag is ConfigurationManagerAttributes { IsAdminOnly: true });
        }
    }
}
