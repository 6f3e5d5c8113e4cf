/*
 * Adds a prefix to messages and forwards them to the plugin's BepInEx log source, so Initialize
 * must run first. Debug messages are written at info level, and only while the debug-logging
 * config is on.
 */
using BepInEx.Logging;
using FenmeNia.TerrainAdjuster.Config;

namespace FenmeNia.TerrainAdjuster.Utilities;

internal static class Log
{
    private static ManualLogSource source;
    internal static void Initialize(ManualLogSource logger) => source = logger;
    internal static void Error(string message) { source.LogError("[FenmeNia Terrain] " + message); }
    internal static void Warn(string message) { source.LogWarning("[FenmeNia Terrain] " + message); }
    internal static void Debug(string message)
    {
        if (ModConfig.DebugLogging.Value) source.LogInfo("[FenmeNia Terrain] " + message);
    }
}
