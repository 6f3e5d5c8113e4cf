/*
 * Converts a brush radius to its full diameter; for example, 3 becomes 6.
 */
namespace FenmeNia.TerrainAdjuster.Terrain;

internal static class PreviewRadiusMath
{
    internal static float Diameter(float radius) => radius * 2f;
}
