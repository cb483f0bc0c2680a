// Stand-in for the game's world generation: biome and height by position from the seed, no-build locations, soft asset references.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}

/// <summary>Biome and height anywhere in the world, from the world seed: land within 10 km of the centre, meadows in
/// the middle, rings of forest, swamp, plains and mist further out, mountains on high ground, ash in the far south and
/// the deep north in the far north.</summary>
public partial class WorldGenerator
{
    public const float worldSize = 10000f;
    public static WorldGenerator instance;
    private readonly int m_seed;
    private readonly float m_ox, m_oz;

    public WorldGenerator(int seed)
    {
        m_seed = seed;
        var r = new System.Random(seed);
        m_ox = r.Next(-50000, 50000);
        m_oz = r.Next(-50000, 50000);
    }

    public static void Initialize(int seed) => instance = new WorldGenerator(seed);

    private float Hash(int x, int z, int salt)
    {
        uint h = (uint)(x * 374761393 + z * 668265263 + m_seed * 982451653 + salt * 1274126177);
        h = (h ^ (h >> 13)) * 1274126177;
        return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f;
    }

    private float Noise(float x, float z, int salt)
    {
        int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
        float fx = x - ix, fz = z - iz;
        fx = fx * fx * (3 - 2 * fx);
        fz = fz * fz * (3 - 2 * fz);
        float a = Mathf.Lerp(Hash(ix, iz, salt), Hash(ix + 1, iz, salt), fx);
        float b = Mathf.Lerp(Hash(ix, iz + 1, salt), Hash(ix + 1, iz + 1, salt), fx);
        return Mathf.Lerp(a, b, fz);
    }

    /// <summary>Three octaves of value noise, 0..1, at the given scale in metres.</summary>
    private float Fbm(float wx, float wz, float scale, int salt)
    {
        float x = (wx + m_ox) / scale, z = (wz + m_oz) / scale;
        return (Noise(x, z, salt) * 4f + Noise(x * 2.03f, z * 2.03f, salt + 1) * 2f + Noise(x * 4.1f, z * 4.1f, salt + 2)) / 7f;
    }

    /// <summary>How far above sea the land rises there, below zero for sea.</summary>
    private float Land(float wx, float wz)
    {
        float dist = Mathf.Sqrt(wx * wx + wz * wz);
        float land = Fbm(wx, wz, 1800f, 1) - 0.38f;
        if (dist < 2500f) land += 0.15f * (1f - dist / 2500f);
        if (dist > 9000f) land -= (dist - 9000f) / 1000f * 0.5f;
        return land;
    }

    public float GetHeight(float wx, float wy)
    {
        float land = Land(wx, wy);
        float water = ZoneSystem.WaterLevel;
        if (land < 0f) return Mathf.Max(0f, water + land * 150f);
        return water + 1f + land * 220f + Fbm(wx, wy, 120f, 7) * 8f;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        float land = Land(wx, wy);
        if (land < 0f) return Heightmap.Biome.Ocean;
        float dist = Mathf.Sqrt(wx * wx + wy * wy) + (Fbm(wx, wy, 700f, 3) - 0.5f) * 1000f;
        if (dist < 1600f) return Heightmap.Biome.Meadows;
        if (land > 0.4f) return Heightmap.Biome.Mountain;
        float edge = 7500f + Fbm(wx, wy, 900f, 4) * 1000f;
        if (wy > edge) return Heightmap.Biome.DeepNorth;
        if (wy < -edge) return Heightmap.Biome.AshLands;
        float pick = Fbm(wx, wy, 600f, 5);
        if (dist < 3500f) return pick < 0.45f ? Heightmap.Biome.Meadows : pick < 0.62f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Swamp;
        if (dist < 6000f) return pick < 0.4f ? Heightmap.Biome.BlackForest : pick < 0.55f ? Heightmap.Biome.Swamp : Heightmap.Biome.Plains;
        return pick < 0.45f ? Heightmap.Biome.Plains : pick < 0.6f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Mistlands;
    }

    /// <summary>Median where the biome holds all around the point, Edge near another biome.</summary>
    public Heightmap.BiomeArea GetBiomeArea(Vector3 point, float radius = 64f)
    {
        var b = GetBiome(point);
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f;
            if (GetBiome(point.x + Mathf.Cos(a) * radius, point.z + Mathf.Sin(a) * radius) != b) return Heightmap.BiomeArea.Edge;
        }
        return Heightmap.BiomeArea.Median;
    }

    /// <summary>Forest density 0..1 (black forest thick, meadows in patches, plains sparse).</summary>
    public float GetForestFactor(float wx, float wy, Heightmap.Biome biome)
    {
        float f = Fbm(wx, wy, 150f, 9);
        switch (biome)
        {
            case Heightmap.Biome.BlackForest: return Mathf.Clamp01(f * 1.6f);
            case Heightmap.Biome.Meadows: return Mathf.Clamp01((f - 0.55f) * 3f);
            case Heightmap.Biome.Plains: return Mathf.Clamp01((f - 0.7f) * 2f);
            case Heightmap.Biome.Mistlands: return Mathf.Clamp01(f);
            default: return 0f;
        }
    }
}

public partial class BiomeSector
{
    public Heightmap.Biome Biome { get; }
    public BiomeSector(Heightmap.Biome biome) => Biome = biome;

    /// <summary>The biome's translation key, as the game names it ("$biome_blackforest").</summary>
    public static string GetBiomeName(Heightmap.Biome biome) => "$biome_" + biome.ToString().ToLowerInvariant();
}

/// <summary>A zone index (zones are 64 m squares).</summary>
public partial struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

/// <summary>A placed location: its no-build area, and its Awake when it spawns.</summary>
public partial class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public float m_exteriorRadius = 20f;
    public float m_interiorRadius;
    public bool m_noBuild = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => s_allLocations.Add(this);

    private void OnDestroy() => s_allLocations.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (var l in s_allLocations)
            if (l.m_noBuild && Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius) return true;
        return false;
    }
}

namespace SoftReferenceableAssets
{
    /// <summary>A reference to an asset that is loaded on demand and counted.</summary>
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private readonly T m_asset;
        private readonly int[] m_loads;
        public SoftReference(T asset) { m_asset = asset; m_loads = new int[1]; }
        public bool IsValid => m_asset != null;
        private bool IsLoaded => m_loads != null && m_loads[0] > 0;
        public T Asset => IsLoaded ? m_asset : null;
        public void Load() { if (m_loads != null) m_loads[0]++; }
        public void Release() { if (m_loads != null && m_loads[0] > 0) m_loads[0]--; }
    }

    /// <summary>Keeps soft references loaded for as long as the holder lives.</summary>
    public class ReferenceHolder : MonoBehaviour
    {
        private readonly List<SoftReference<GameObject>> m_held = new List<SoftReference<GameObject>>();
        public void HoldReferenceTo(SoftReference<GameObject> reference) { reference.Load(); m_held.Add(reference); }
        private void OnDestroy() { foreach (var r in m_held) r.Release(); m_held.Clear(); }
    }
}
