/*
 * BepInEx entry point. Awake sets up logging and config, resets the brush, installs every Harmony
 * patch in the assembly, and waits for Jotunn's vanilla-prefab event to register the tool and
 * pieces. Update polls the per-frame helpers, but skips those that need registered content until
 * registration succeeds and those that need a player while there is no local player.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using FenmeNia.TerrainAdjuster.Config;
using FenmeNia.TerrainAdjuster.Pieces;
using FenmeNia.TerrainAdjuster.Terrain;
using FenmeNia.TerrainAdjuster.Utilities;

namespace FenmeNia.TerrainAdjuster;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.jotunn.jotunn", "2.30.0")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "fenmenia.valheim.terrainadjuster";
    public const string Name = "FenmeNia Terrain Adjuster";
    public const string Version = "0.3.0";

    private Harmony patches;
    private bool registered;

    private void Awake()
    {
        Log.Initialize(Logger);
        ModConfig.Initialize(Config);
        TerrainBrush.Reset();
        patches = new Harmony(Guid);
        patches.PatchAll(typeof(Plugin).Assembly);
        PrefabManager.OnVanillaPrefabsAvailable += RegisterContent;
        Logger.LogInfo(Name + " " + Version + " loaded: Harmony patches installed; waiting for vanilla prefabs.");
    }

    private void RegisterContent()
    {
        // Once registration has succeeded, later event calls do nothing.
        if (registered) return;
        try
        {
            TerrainTool.Register();
            registered = true;
            Logger.LogInfo("FenmeNia tool, native Hoe menu, Super Flat and Restore Terrain registered.");
        }
        catch (System.Exception exception)
        {
            // A failure is logged and leaves registered false, so a later event call tries again.
            Logger.LogError("FenmeNia registration failed: " + exception);
        }
    }

    private void Update()
    {
        EquippedSpeed.Update();
        RestoreTerrainAction.UpdateSelection();
        if (!registered) return;
        TerrainMenu.RefreshSettings();
        if (!Player.m_localPlayer) return;
        TerrainTool.RefreshLocalSettings();
        TerrainBrush.Update();
    }

    private void OnDestroy()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterContent;
        // The null-conditional covers an Awake that stopped before patches was created.
        patches?.UnpatchSelf();
    }
}
