// Replacement of the LocationManager library: embedded asset bundles and custom locations added to the game's ZoneSystem.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LocationManager
{
    public enum ShowIcon { Never, Always, Explored }
    public enum Rotation { Fixed, Random, Slope }

    public static class PrefabManager
    {
        private static readonly Dictionary<string, AssetBundle> _bundles = new Dictionary<string, AssetBundle>();

        /// <summary>Loads the bundle embedded in the calling assembly as the resource "*.{folderName}.{assetBundleFileName}".</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle RegisterAssetBundle(string assetBundleFileName, string folderName = "assets")
        {
            var asm = Assembly.GetCallingAssembly();
            string key = asm.FullName + "/" + folderName + "/" + assetBundleFileName;
            if (_bundles.TryGetValue(key, out var loaded)) return loaded;
            string res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + folderName + "." + assetBundleFileName, StringComparison.Ordinal))
                ?? throw new FileNotFoundException($"No embedded asset bundle {folderName}/{assetBundleFileName} in {asm.GetName().Name}");
            using var stream = asm.GetManifestResourceStream(res);
            return _bundles[key] = AssetBundle.LoadFromStream(stream);
        }
    }

    /// <summary>A location from a bundle prefab; it becomes a ZoneSystem location with these settings each time the game
    /// sets up its locations.</summary>
    public class Location
    {
        private static readonly List<Location> _registered = new List<Location>();

        public readonly GameObject Prefab;
        public Heightmap.Biome Biome = Heightmap.Biome.Meadows;
        public Heightmap.BiomeArea SpawnArea = Heightmap.BiomeArea.Everything;
        public Range SpawnDistance = new Range(0f, 10000f);
        public Range SpawnAltitude = new Range(0f, 1000f);
        public int Count = 1;
        public bool Unique;
        public bool Prioritize;
        public bool ClearArea;
        public ShowIcon ShowMapIcon = ShowIcon.Never;
        public Rotation Rotation = Rotation.Random;

        public Location(AssetBundle bundle, string prefabName)
        {
            Prefab = bundle.LoadAsset<GameObject>(prefabName) ?? throw new ArgumentException($"Prefab {prefabName} not in the bundle");
            if (_registered.Count == 0) ZoneSystem.CollectLocations += AddAll;
            _registered.Add(this);
        }

        private static void AddAll(List<ZoneSystem.ZoneLocation> locations)
        {
            foreach (var l in _registered)
            {
                var loc = l.Prefab.GetComponent<global::Location>();
                locations.Add(new ZoneSystem.ZoneLocation
                {
                    m_prefabName = l.Prefab.name,
                    m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(l.Prefab),
                    m_biome = l.Biome,
                    m_biomeArea = l.SpawnArea,
                    m_minDistance = l.SpawnDistance.min,
                    m_maxDistance = l.SpawnDistance.max,
                    m_minAltitude = l.SpawnAltitude.min,
                    m_maxAltitude = l.SpawnAltitude.max,
                    m_quantity = l.Count,
                    m_unique = l.Unique,
                    m_prioritized = l.Prioritize,
                    m_iconAlways = l.ShowMapIcon == ShowIcon.Always,
                    m_iconPlaced = l.ShowMapIcon == ShowIcon.Explored,
                    m_randomRotation = l.Rotation == Rotation.Random,
                    m_exteriorRadius = loc != null ? loc.m_exteriorRadius : 10f,
                    m_interiorRadius = loc != null ? loc.m_interiorRadius : 0f,
                });
            }
        }
    }
}
