/*
 * Builds one isolated game per test. The working folder moves to a new temp folder so the relative
 * settings path resolves inside it, and any settings text is written there first. Console output
 * is captured, the world is created, and the single plug-in is loaded, told the vanilla prefabs
 * exist and stepped once. The helpers drive the player and step the engine after each action, so
 * per-frame work has run before a test asserts. Dispose undoes this setup, and because the folder
 * and Console.Out are process-wide, the assembly turns off parallel tests.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using FenmeNia.TerrainAdjuster;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenmeNia.TerrainAdjuster.Tests;

/// <summary>
/// A new stand-in world in a fresh working folder, with the plug-in loaded through the loader and
/// the vanilla prefabs announced; standard output is captured.
/// </summary>
internal sealed class Game : IDisposable
{
    private readonly string previousFolder = Directory.GetCurrentDirectory();
    private readonly string folder = Directory.CreateTempSubdirectory("terrainadjuster").FullName;
    private readonly TextWriter previousOut = System.Console.Out;
    private readonly StringWriter output = new();
    internal readonly Player Player;
    internal readonly BaseUnityPlugin Plugin;

    /// <summary>
    /// before runs once the world exists and before the plug-in loads, so a test can change the
    /// prefabs or device the plug-in registers against.
    /// </summary>
    internal Game(string settings = null, Action before = null)
    {
        Directory.SetCurrentDirectory(folder);
        if (settings != null)
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText(SettingsPath, settings);
        }
        System.Console.SetOut(output);
        Player = World.Create();
        before?.Invoke();
        // Single fails the test unless the assembly yields exactly one plug-in.
        Plugin = Chainloader.Load(typeof(TerrainAdjuster.Plugin).Assembly).Single();
        PrefabManager.RaiseVanillaPrefabsAvailable();
        EngineLoop.Step();
    }

    internal const string SettingsPath = "BepInEx/config/fenmenia.valheim.terrainadjuster.cfg";
    internal string Output => output.ToString();

    internal static TerrainComp Terrain
    {
        get
        {
            var found = new System.Collections.Generic.List<Heightmap>();
            Heightmap.FindHeightmap(Vector3.zero, 0f, found);
            return found.Single().GetComponent<TerrainComp>();
        }
    }

    internal void Set(string section, string key, string value)
    {
        // An unbound section or key throws KeyNotFoundException, and the text goes through the
        // same conversion and range clamp as a value read from the file.
        Plugin.Config[section, key].SetSerializedValue(value);
        EngineLoop.Step();
    }

    internal ItemDrop.ItemData Equip()
    {
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.m_itemData.m_shared.m_name == TerrainAdjuster.Plugin.Name);
        Assert.True(Player.Craft(recipe));
        // The freshly crafted tool is taken to be the last inventory item.
        ItemDrop.ItemData tool = Player.GetInventory().GetAllItems().Last();
        Player.EquipItem(tool);
        EngineLoop.Step();
        return tool;
    }

    internal void Select(string name)
    {
        Player.SetSelectedPiece(Player.GetBuildTool().m_pieces.FindIndex(p => p.GetComponent<Piece>().m_name == name));
        EngineLoop.Step();
    }

    internal float Wheel(int notches, bool ctrl = true) => World.Wheel(notches, ctrl);
    internal void Place(float x, float z, bool shift = false) => World.Place(Player, x, z, shift);

    internal static float Height(float x, float z)
    {
        Assert.True(Heightmap.GetHeight(new Vector3(x, 0f, z), out float height));
        return height;
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Plugin.gameObject);
        System.Console.SetOut(previousOut);
        Directory.SetCurrentDirectory(previousFolder);
        Directory.Delete(folder, true);
    }
}
