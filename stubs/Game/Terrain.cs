// Stand-in for the game's terrain: a generated heightmap rebuilt at once by Poke, the terrain
// component with its deltas and network view, terrain operations sent through a package to the
// terrain owner, legacy terrain modifiers, and the game's hash and name helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that is the same on every run and machine (FNV-1a).
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class Utils
{
    /// <summary>
    /// The prefab's name without the "(Clone)" suffix that instantiation adds.
    /// </summary>
    public static string GetPrefabName(string name)
    {
        int suffix = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return suffix < 0 ? name : name[..suffix];
    }
}

public sealed class ZPackage
{
    private readonly MemoryStream stream = new();
    private long readPosition;

    public void Write(int value) => Append(writer => writer.Write(value));
    public void Write(float value) => Append(writer => writer.Write(value));
    public void Write(Vector3 value) => Append(writer => { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); });
    public int ReadInt() => Read(reader => reader.ReadInt32());
    public float ReadSingle() => Read(reader => reader.ReadSingle());
    public Vector3 ReadVector3() => Read(reader => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));

    private void Append(Action<BinaryWriter> write)
    {
        stream.Seek(0, SeekOrigin.End);
        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
        write(writer);
    }

    private T Read<T>(Func<BinaryReader, T> read)
    {
        stream.Position = readPosition;
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
        T value = read(reader);
        readPosition = stream.Position;
        return value;
    }
}

public sealed class ZDO
{
    private readonly Dictionary<int, byte[]> byteArrays = new();
    public uint DataRevision { get; set; }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => byteArrays.GetValueOrDefault(hash, defaultValue);
    public void Set(int hash, byte[] value) => byteArrays[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new();
    public bool m_owner = true;
    /// <summary>
    /// Always true here, because the ZDO field is never cleared. In the game a view drops its ZDO
    /// when its object is destroyed and then reports invalid.
    /// </summary>
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_owner;
    public ZDO GetZDO() => m_zdo;
}

public static class HeightmapBuilder
{
    public sealed class HMBuildData
    {
        public List<float> m_baseHeights;
        public Color[] m_baseMask;
    }
}

/// <summary>
/// A square of (m_width + 1)^2 vertices, m_scale apart, centred on its position; heights are local
/// to the position's y.
/// </summary>
public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> heightmaps = new();
    public int m_width = 64;
    public float m_scale = 1f;
    internal HeightmapBuilder.HMBuildData m_buildData;
    private List<float> m_heights;
    private Color[] m_paint;

    private void Awake()
    {
        heightmaps.Add(this);
        int side = m_width + 1;
        m_buildData = new HeightmapBuilder.HMBuildData { m_baseHeights = new List<float>(), m_baseMask = new Color[side * side] };
        for (int z = 0; z < side; z++)
        {
            for (int x = 0; x < side; x++)
            {
                Vector3 point = VertexPosition(x, z);
                // Base heights come from this fixed wave formula of x and z rather than from the
                // game's world generation.
                float height = 3f * Mathf.Sin(point.x * .21f) + 2f * MathF.Cos(point.z * .17f) + .05f * point.x;
                m_buildData.m_baseHeights.Add(height);
                m_buildData.m_baseMask[z * side + x] = new Color(Math.Clamp(height / 5f, 0f, 1f), 0f, 0f, 1f);
            }
        }
        Poke(true);
    }

    private void OnDestroy() => heightmaps.Remove(this);

    private Vector3 VertexPosition(int x, int z)
    {
        Vector3 center = transform.position;
        return new Vector3(center.x + (x - m_width * .5f) * m_scale, center.y, center.z + (z - m_width * .5f) * m_scale);
    }

    /// <summary>
    /// Rebuilds at once: the base heights and paint, then the terrain component's changes.
    /// </summary>
    public void Poke(bool waitForCompletion)
    {
        m_heights = new List<float>(m_buildData.m_baseHeights);
        m_paint = (Color[])m_buildData.m_baseMask.Clone();
        TerrainComp compiler = GetComponent<TerrainComp>();
        if (compiler) compiler.ApplyToHeightmap(m_heights, m_paint);
    }

    public float GetHeight(int x, int z) => m_heights[z * (m_width + 1) + x];
    public Color GetPaintMask(int x, int z) => m_paint[z * (m_width + 1) + x];

    /// <summary>
    /// The world height at a point, between the four vertices around it.
    /// </summary>
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        foreach (Heightmap heightmap in heightmaps)
        {
            Vector3 origin = heightmap.VertexPosition(0, 0);
            float fx = (worldPos.x - origin.x) / heightmap.m_scale, fz = (worldPos.z - origin.z) / heightmap.m_scale;
            if (fx < 0f || fz < 0f || fx > heightmap.m_width || fz > heightmap.m_width) continue;
            int x = Math.Min((int)fx, heightmap.m_width - 1), z = Math.Min((int)fz, heightmap.m_width - 1);
            float tx = fx - x, tz = fz - z;
            float near = heightmap.GetHeight(x, z) * (1f - tx) + heightmap.GetHeight(x + 1, z) * tx;
            float far = heightmap.GetHeight(x, z + 1) * (1f - tx) + heightmap.GetHeight(x + 1, z + 1) * tx;
            height = heightmap.transform.position.y + near * (1f - tz) + far * tz;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Adds the heightmaps that a circle touches.
    /// </summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap heightmap in Heightmap.heightmaps)
        {
            float half = heightmap.m_width * heightmap.m_scale * .5f;
            Vector3 center = heightmap.transform.position;
            if (Math.Abs(point.x - center.x) <= half + radius && Math.Abs(point.z - center.z) <= half + radius)
                heightmaps.Add(heightmap);
        }
    }
}

/// <summary>
/// The terrain's changes: level and smooth deltas and paint per vertex, kept on its owner.
/// </summary>
public class TerrainComp : MonoBehaviour
{
    public Heightmap m_hmap;
    public ZNetView m_nview;
    public bool m_initialized;
    public float[] m_levelDelta, m_smoothDelta;
    public bool[] m_modifiedHeight, m_modifiedPaint;
    public Color[] m_paintMask;
    public int m_operations;
    public Vector3 m_lastOpPoint;
    public float m_lastOpRadius;

    private void Awake()
    {
        m_hmap = GetComponent<Heightmap>();
        m_nview = GetComponent<ZNetView>();
        int count = (m_hmap.m_width + 1) * (m_hmap.m_width + 1);
        m_levelDelta = new float[count];
        m_smoothDelta = new float[count];
        m_modifiedHeight = new bool[count];
        m_modifiedPaint = new bool[count];
        m_paintMask = new Color[count];
        m_initialized = true;
    }

    /// <summary>
    /// Sends the operation to the terrain's owner; with one peer the owner's handler is called
    /// directly.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyOperation(TerrainOp modifier)
    {
        var pkg = new ZPackage();
        pkg.Write(modifier.transform.position);
        modifier.m_settings.Serialize(pkg, modifier.gameObject);
        RPC_ApplyOperation(0L, pkg);
    }

    public void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        if (!m_nview.IsOwner()) return;
        Vector3 pos = pkg.ReadVector3();
        TerrainOp.Settings settings = TerrainOp.Settings.Deserialize(pkg);
        if (settings == null) return;
        DoOperation(pos, settings);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        InternalDoOperation(pos, modifier);
        m_nview.GetZDO().DataRevision++;
        m_hmap.Poke(false);
    }

    /// <summary>
    /// The game's own operation: levels the vertices within m_levelRadius to the point's height.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InternalDoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        // Only m_level is acted on, and always over a circle. The raise, smooth, paint-clear and
        // square settings are ignored here, while the game's operation also raises, smooths and
        // paints and can level a square.
        if (!modifier.m_level) return;
        List<float> baseHeights = m_hmap.m_buildData.m_baseHeights;
        int side = m_hmap.m_width + 1;
        Vector3 center = m_hmap.transform.position;
        for (int z = 0; z < side; z++)
        {
            for (int x = 0; x < side; x++)
            {
                float dx = center.x + (x - m_hmap.m_width * .5f) * m_hmap.m_scale - pos.x;
                float dz = center.z + (z - m_hmap.m_width * .5f) * m_hmap.m_scale - pos.z;
                if (dx * dx + dz * dz > modifier.m_levelRadius * modifier.m_levelRadius) continue;
                int index = z * side + x;
                m_levelDelta[index] = pos.y - center.y - baseHeights[index];
                m_smoothDelta[index] = 0f;
                m_modifiedHeight[index] = true;
            }
        }
        m_operations++;
        m_lastOpPoint = pos;
        m_lastOpRadius = modifier.m_levelRadius;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ApplyToHeightmap(List<float> heights, Color[] paint)
    {
        if (!m_initialized) return;
        for (int i = 0; i < heights.Count; i++)
        {
            if (m_modifiedHeight[i]) heights[i] += m_levelDelta[i] + m_smoothDelta[i];
            if (m_modifiedPaint[i]) paint[i] = m_paintMask[i];
        }
    }
}

public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
    public Settings m_settings = new();
    public EffectList m_onPlacedEffect = new();
    public GameObject m_spawnOnPlaced;

    /// <summary>
    /// Applies the operation to each terrain it touches, then removes itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        var touched = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, m_settings.m_levelRadius, touched);
        foreach (Heightmap heightmap in touched)
        {
            TerrainComp compiler = heightmap.GetComponent<TerrainComp>();
            if (compiler) compiler.ApplyOperation(this);
        }
        Destroy(gameObject);
    }

    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public bool m_smooth;
        public bool m_paintCleared;
        public bool m_rotation;
        public bool m_halfOffset;

        /// <summary>
        /// Writes the prefab's stable name hash; the receiver looks the settings up by it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Serialize(ZPackage pkg, GameObject prefab) => pkg.Write(Utils.GetPrefabName(prefab.name).GetStableHashCode());

        /// <summary>
        /// Reads the hash and returns the registered op's own Settings object, which is shared
        /// rather than copied, or null for an unknown hash. The game writes and reads each setting
        /// field instead of a prefab hash.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Settings Deserialize(ZPackage pkg) =>
            ObjectDB.instance.m_terrainOpsByHash.TryGetValue(pkg.ReadInt(), out TerrainOp op) ? op.m_settings : null;
    }
}

/// <summary>
/// The game's older terrain tool, which stays in the world as an object.
/// </summary>
public class TerrainModifier : MonoBehaviour
{
    private static readonly List<TerrainModifier> instances = new();
    public bool m_level, m_smooth, m_paintCleared, m_playerModifiction;
    public float m_levelRadius = 2f;
    public EffectList m_onPlacedEffect = new();

    private void Awake() => instances.Add(this);
    private void OnDestroy() => instances.Remove(this);
    public static List<TerrainModifier> GetAllInstances() => instances;
    public float GetRadius() => m_levelRadius;
}

/// <summary>
/// Holds no effects here, unlike the game's list, which names effect prefabs to create when it is
/// triggered.
/// </summary>
[Serializable]
public class EffectList { }
