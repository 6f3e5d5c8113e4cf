/*
 * Helpers for a square terrain vertex grid stored row by row, with width+1 points per side. Apply
 * writes a flattening offset into every vertex inside a circle and marks it in the mask. Encode
 * and Decode pack that boolean mask into a versioned bit array and back.
 */
using System;
using System.IO;

namespace FenmeNia.TerrainAdjuster.Terrain;

internal static class FlatGrid
{
    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    internal static int Apply(int width, float scale, float originX, float originZ,
        float centerX, float centerZ, float targetLocalY, float radius,
        float[] baseline, float[] level, float[] smooth, bool[] modified, bool[] mask)
    {
        int side = width + 1, count = side * side, changed = 0;
        if (baseline.Length != count || level.Length != count ||
            smooth.Length != count || modified.Length != count || mask.Length != count)
            throw new ArgumentException("Terrain grid size mismatch.");
        // NaN, infinity, and a non-positive radius or scale are rejected before any array is
        // written.
        if (!Finite(targetLocalY) || !Finite(radius) || radius <= 0f || !Finite(scale) || scale <= 0f)
            throw new ArgumentException("Invalid terrain grid parameters.");

        for (int z = 0; z <= width; z++)
        {
            for (int x = 0; x <= width; x++)
            {
                float dx = originX + x * scale - centerX, dz = originZ + z * scale - centerZ;
                // The small epsilon keeps vertices lying exactly on the rim despite float
                // rounding; for example, with scale 1 and radius 2, a vertex at dx=2, dz=0 is
                // kept.
                if (dx * dx + dz * dz > radius * radius + .0001f) continue;
                int index = z * side + x;
                // Level is stored relative to the baseline height, so baseline plus level equals
                // targetLocalY.
                level[index] = targetLocalY - baseline[index];
                smooth[index] = 0f;
                modified[index] = mask[index] = true;
                changed++;
            }
        }
        return changed;
    }

    internal static byte[] Encode(bool[] mask)
    {
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream))
        {
            // Layout is an int32 version 1, an int32 count, then one byte per 8 entries, least
            // significant bit first; 10 entries take 8 + 2 bytes.
            writer.Write(1);
            writer.Write(mask.Length);
            for (int i = 0; i < mask.Length; i += 8)
            {
                byte bits = 0;
                for (int bit = 0; bit < 8 && i + bit < mask.Length; bit++)
                    if (mask[i + bit]) bits |= (byte)(1 << bit);
                writer.Write(bits);
            }
        }
        return stream.ToArray();
    }

    internal static bool[] Decode(byte[] bytes, int count)
    {
        // Null or empty input means no mask and returns null instead of throwing.
        if (bytes == null || bytes.Length == 0) return null;
        // The length must match the 8-byte header plus the packed bits exactly.
        if (count < 1 || bytes.Length != 8 + (count + 7) / 8)
            throw new InvalidDataException("Invalid Super Flat mask length.");
        using BinaryReader reader = new(new MemoryStream(bytes));
        if (reader.ReadInt32() != 1 || reader.ReadInt32() != count)
            throw new InvalidDataException("Unsupported Super Flat mask version/grid.");
        bool[] result = new bool[count];
        for (int i = 0; i < count; i += 8)
        {
            byte bits = reader.ReadByte();
            for (int bit = 0; bit < 8 && i + bit < count; bit++)
                result[i + bit] = (bits & (1 << bit)) != 0;
        }
        return result;
    }
}
