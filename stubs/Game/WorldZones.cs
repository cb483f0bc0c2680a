// Stand-in for the game's ZoneSystem and LocationProxy: locations placed on a new world, spawned near players, saved with the world.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public const float WaterLevel = 30f;
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;

    /// <summary>Where libraries (LocationManager) add their locations when the game sets its locations up.</summary>
    public static event Action<List<ZoneLocation>> CollectLocations;

    public enum SpawnMode { Full, Client, Ghost }

    /// <summary>A zone as a key of zone sets.</summary>
    public partial struct SectorIndex
    {
        public int x, y;
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_quantity = 1;
        public bool m_prioritized, m_unique, m_iconAlways, m_iconPlaced, m_randomRotation = true;
        public string m_group = "", m_groupMax = "";
        public float m_minDistance, m_maxDistance = WorldGenerator.worldSize;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_exteriorRadius = 10f, m_interiorRadius;
        public int Hash => m_prefabName.GetStableHashCode();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public float m_waterLevel = WaterLevel;
    public int m_activeArea = 2;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public GameObject m_locationProxyPrefab;
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public Dictionary<string, List<LocationInstance>> m_locationIDCache = new Dictionary<string, List<LocationInstance>>();
    public Dictionary<string, List<LocationInstance>> m_locationGroupCache = new Dictionary<string, List<LocationInstance>>();
    public Dictionary<string, List<LocationInstance>> m_locationMaxGroupCache = new Dictionary<string, List<LocationInstance>>();
    /// <summary>Map icons of the world's locations (position, prefab name), as the server sent them.</summary>
    public Dictionary<Vector3, string> m_locationIcons = new Dictionary<Vector3, string>();

    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private readonly HashSet<Vector2s> m_checkedZones = new HashSet<Vector2s>();
    private readonly HashSet<long> m_iconPeers = new HashSet<long>();
    private bool m_loaded, m_dirty;
    private float m_nextZoneCheck;

    /// <summary>
    /// This stub keeps the world time, location settings, location instances and generated zones in
    /// one text file, and the path has no world name, so every world shares it. The game writes
    /// locations and generated zones into the world's own save.
    /// </summary>
    private static string SavePath => Path.Combine(Host.Root, "worlds", "locations.txt");

    private void Awake() => instance = this;

    private void Start() => SetupLocations();

    private void OnDestroy()
    {
        if (m_loaded) Save();
        if (instance == this) instance = null;
    }

    /// <summary>The game's own locations, then those libraries add.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLocations()
    {
        m_locations.Clear();
        m_locations.AddRange(Host.WorldLocations());
        var extra = new List<ZoneLocation>();
        CollectLocations?.Invoke(extra);
        m_locations.AddRange(extra);
    }

    public ZoneLocation GetLocation(string name) => m_locations.FirstOrDefault(l => l.m_prefabName == name);
    public ZoneLocation GetLocation(int hash) => m_locations.FirstOrDefault(l => l.Hash == hash);

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);

    public int CountNrOfLocation(ZoneLocation location) =>
        m_locationIDCache.TryGetValue(location.m_prefabName, out var list) ? list.Count : 0;

    private void RebuildCaches()
    {
        m_locationIDCache.Clear();
        m_locationGroupCache.Clear();
        m_locationMaxGroupCache.Clear();
        void Add(Dictionary<string, List<LocationInstance>> d, string key, LocationInstance li)
        {
            if (key.Length == 0) return;
            if (!d.TryGetValue(key, out var l)) d[key] = l = new List<LocationInstance>();
            l.Add(li);
        }
        foreach (var li in m_locationInstances.Values)
        {
            Add(m_locationIDCache, li.m_location.m_prefabName, li);
            Add(m_locationGroupCache, li.m_location.m_group, li);
            Add(m_locationMaxGroupCache, li.m_location.m_groupMax, li);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        var zone = GetZone(pos);
        if (m_locationInstances.ContainsKey(zone))
        {
            UnityEngine.Debug.LogWarning("Location already in zone " + zone);
            return;
        }
        m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
        RebuildCaches();
        m_dirty = true;
    }

    /// <summary>Forgets every location not yet spawned, so they can be placed again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearNonPlacedLocations()
    {
        foreach (var zone in m_locationInstances.Where(kv => !kv.Value.m_placed).Select(kv => kv.Key).ToList())
            m_locationInstances.Remove(zone);
        RebuildCaches();
        m_dirty = true;
    }

    /// <summary>Places every location that has fewer instances than its quantity (all of them on a new world).</summary>
    public void GenerateLocations()
    {
        var rnd = new System.Random(Host.Seed);
        foreach (var loc in m_locations.Where(l => l.m_enable).OrderByDescending(l => l.m_prioritized))
        {
            var run = Place(loc, rnd, null, null);
            while (run.MoveNext()) { }
        }
    }

    public IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage iterationsPkg) =>
        Place(location, new System.Random(), timeSliceStopwatch, iterationsPkg);

    /// <summary>Tries random spots in the location's distance ring until its quantity is reached: a free zone, the
    /// right biome and biome area, and an altitude above water within range. Yields when the time slice is spent.</summary>
    private IEnumerator Place(ZoneLocation loc, System.Random rnd, Stopwatch slice, ZPackage iterationsPkg)
    {
        var gen = WorldGenerator.instance;
        int count = CountNrOfLocation(loc), attempts = 0;
        int need = loc.m_unique && count > 0 ? 0 : loc.m_quantity - count;
        float min = loc.m_minDistance, max = loc.m_maxDistance > 0f ? loc.m_maxDistance : WorldGenerator.worldSize;
        float margin = Mathf.Min(Mathf.Max(loc.m_exteriorRadius, loc.m_interiorRadius), c_ZoneSize / 2f);
        while (need > 0 && attempts < 100000)
        {
            attempts++;
            if (slice != null && slice.ElapsedMilliseconds > 15)
            {
                yield return null;
                slice.Restart();
            }
            float angle = (float)rnd.NextDouble() * Mathf.PI * 2f;
            float dist = Mathf.Sqrt(Mathf.Lerp(min * min, max * max, (float)rnd.NextDouble()));
            var p = new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
            var zone = GetZone(p);
            if (m_locationInstances.ContainsKey(zone) || IsZoneGenerated(zone)) continue;
            var c = GetZonePos(zone);
            p.x = Mathf.Clamp(p.x, c.x - c_ZoneSize / 2f + margin, c.x + c_ZoneSize / 2f - margin);
            p.z = Mathf.Clamp(p.z, c.z - c_ZoneSize / 2f + margin, c.z + c_ZoneSize / 2f - margin);
            dist = Mathf.Sqrt(p.x * p.x + p.z * p.z);
            if (dist < min || dist > max) continue;
            // This stub tests only the free zone, distance, biome, biome area and altitude. The
            // game's placement also checks terrain steepness, distance from similar locations and
            // further conditions.
            if ((gen.GetBiome(p) & loc.m_biome) == 0 || (gen.GetBiomeArea(p) & loc.m_biomeArea) == 0) continue;
            p.y = gen.GetHeight(p.x, p.z);
            float alt = p.y - m_waterLevel;
            if (alt < loc.m_minAltitude || alt > loc.m_maxAltitude) continue;
            RegisterLocation(loc, p, false);
            need--;
        }
        iterationsPkg?.Write(attempts);
        if (need > 0) UnityEngine.Debug.LogWarning($"Failed to place all {loc.m_prefabName}, {need} left after {attempts} tries");
    }

    /// <summary>Spawns a location. Full: a networked proxy that spawns the location on every peer; otherwise the
    /// location alone, here only (added to spawnedGhostObjects).</summary>
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool localOnly)
    {
        // The seed argument is not used in this stub. The game seeds Unity's Random with it before
        // the location's contents spawn.
        if (mode == SpawnMode.Full && !localOnly)
        {
            var go = Instantiate(m_locationProxyPrefab, pos, rot);
            go.GetComponent<LocationProxy>().SetLocation(location.Hash);
            return go;
        }
        location.m_prefab.Load();
        var ghost = Instantiate(location.m_prefab.Asset, pos, rot);
        location.m_prefab.Release();
        spawnedGhostObjects.Add(ghost);
        return ghost;
    }

    /// <summary>Reads the world's locations and generated zones; a new world gets its locations placed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        m_locationInstances.Clear();
        m_generatedZones.Clear();
        bool changed = false;
        if (File.Exists(SavePath))
        {
            foreach (var line in File.ReadAllLines(SavePath))
            {
                var w = line.Split(' ');
                if (w[0] == "zone") m_generatedZones.Add(new Vector2s(int.Parse(w[1]), int.Parse(w[2])));
                else if (w[0] == "time" && EnvMan.instance != null) EnvMan.instance.m_totalSeconds = double.Parse(w[1], CultureInfo.InvariantCulture);
                else if (w[0] == "setup" && GetLocation(w[1]) is ZoneLocation l && Setup(l) != w[2]) changed = true;
                else if (w[0] == "loc" && GetLocation(w[1]) is ZoneLocation loc)
                {
                    var p = new Vector3(F(w[2]), F(w[3]), F(w[4]));
                    m_locationInstances[GetZone(p)] = new LocationInstance { m_location = loc, m_position = p, m_placed = w[5] == "1" };
                }
            }
        }
        RebuildCaches();
        m_loaded = true;
        // Locations whose placement settings changed since the save are placed again where not yet spawned.
        if (changed) ClearNonPlacedLocations();
        GenerateLocations();
        Save();
        SendLocationIcons(0L);
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static string Setup(ZoneLocation l) => FormattableString.Invariant($"{(int)l.m_biome},{l.m_minDistance},{l.m_maxDistance},{l.m_minAltitude},{l.m_maxAltitude}");

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
        var lines = new List<string>();
        if (EnvMan.instance != null) lines.Add("time " + EnvMan.instance.m_totalSeconds.ToString("R", CultureInfo.InvariantCulture));
        lines.AddRange(m_locations.Select(l => "setup " + l.m_prefabName + " " + Setup(l)));
        lines.AddRange(m_locationInstances.Values.Select(li => FormattableString.Invariant(
            $"loc {li.m_location.m_prefabName} {li.m_position.x} {li.m_position.y} {li.m_position.z} {(li.m_placed ? 1 : 0)}")));
        lines.AddRange(m_generatedZones.Select(z => $"zone {z.x} {z.y}"));
        File.WriteAllLines(SavePath, lines);
        m_dirty = false;
    }

    private void Update()
    {
        var net = ZNet.instance;
        if (net == null) return;
        if (!net.IsServer()) return;
        if (!m_loaded) Load();
        foreach (var peer in net.GetPeers())
            if (peer.IsReady() && m_iconPeers.Add(peer.m_uid)) SendLocationIcons(peer.m_uid);
        if (Time.time >= m_nextZoneCheck)
        {
            m_nextZoneCheck = Time.time + 0.5f;
            var refs = net.GetPeers().Select(p => p.m_refPos).ToList();
            if (Player.m_localPlayer != null) refs.Add(Player.m_localPlayer.transform.position);
            foreach (var pos in refs)
            {
                var z = GetZone(pos);
                for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
                    for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
                        CreateZone(new Vector2s(z.x + dx, z.y + dy));
            }
        }
        if (m_dirty || EnvMan.instance != null && Time.frameCount % 1500 == 0) Save();
    }

    /// <summary>A zone near a player: generated once; its location spawns if not yet placed, or again if its proxy is
    /// gone (a world saved without its objects).</summary>
    private void CreateZone(Vector2s zone)
    {
        // Creating a zone here only marks it as generated and spawns its location. The game's zone
        // creation also builds the zone's terrain and spawns its vegetation.
        if (m_generatedZones.Add(zone)) m_dirty = true;
        if (!m_locationInstances.TryGetValue(zone, out var li)) return;
        if (li.m_placed && (!m_checkedZones.Add(zone) || ProxyExists(li))) return;
        var rot = li.m_location.m_randomRotation ? Quaternion.Euler(0f, (li.m_position.GetHashCode() & 15) * 22.5f, 0f) : Quaternion.identity;
        SpawnLocation(li.m_location, li.m_position.GetHashCode(), li.m_position, rot, SpawnMode.Full, new List<GameObject>(), false);
        m_checkedZones.Add(zone);
        if (li.m_placed) return;
        li.m_placed = true;
        m_locationInstances[zone] = li;
        RebuildCaches();
        m_dirty = true;
        SendLocationIcons(0L);
    }

    private bool ProxyExists(LocationInstance li)
    {
        if (ZDOMan.instance == null) return false;
        var zdos = new List<ZDO>();
        int cursor = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(m_locationProxyPrefab.name, zdos, ref cursor)) { }
        int hash = li.m_location.Hash;
        return zdos.Any(z => z.GetInt(ZDOVars.s_location, 0) == hash && Utils.DistanceXZ(z.GetPosition(), li.m_position) < 1f);
    }

    /// <summary>Sends the icons of locations shown on the map (always, or once placed) to a peer (0: everyone).</summary>
    public void SendLocationIcons(long peer)
    {
        var pkg = new ZPackage();
        var icons = m_locationInstances.Values.Where(li => li.m_location.m_iconAlways || li.m_location.m_iconPlaced && li.m_placed).ToList();
        pkg.Write(icons.Count);
        foreach (var li in icons)
        {
            pkg.Write(li.m_position);
            pkg.Write(li.m_location.m_prefabName);
        }
        if (peer == 0L) SetIcons(icons.ToDictionary(li => li.m_position, li => li.m_location.m_prefabName));
        ZRoutedRpc.instance?.InvokeRoutedRPC(peer, "LocationIcons", pkg);
    }

    /// <summary>Called by ZNet as soon as ZRoutedRpc exists, before the server can send the icons.</summary>
    internal void RegisterRPCs() => ZRoutedRpc.instance.Register<ZPackage>("LocationIcons", RPC_LocationIcons);

    private void RPC_LocationIcons(long sender, ZPackage pkg)
    {
        var icons = new Dictionary<Vector3, string>();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) icons[pkg.ReadVector3()] = pkg.ReadString();
        SetIcons(icons);
    }

    private void SetIcons(Dictionary<Vector3, string> icons) => m_locationIcons = icons;
}

/// <summary>The networked stand-in of a placed location: on every peer it spawns the location prefab its ZDO names.</summary>
public class LocationProxy : MonoBehaviour
{
    private ZNetView m_nview;
    private GameObject m_instance;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        SpawnLocation();
    }

    public void SetLocation(int location)
    {
        // This stub stores only the location hash in the ZDO. The game's proxy also stores a seed
        // that is used when the location spawns.
        m_nview.GetZDO().Set(ZDOVars.s_location, location);
        SpawnLocation();
    }

    /// <summary>The location may be named only once the ZDO's data arrives.</summary>
    private void Update()
    {
        if (m_instance == null) SpawnLocation();
    }

    private void SpawnLocation()
    {
        if (m_instance != null || m_nview == null || !m_nview.IsValid() || ZoneSystem.instance == null) return;
        var loc = ZoneSystem.instance.GetLocation(m_nview.GetZDO().GetInt(ZDOVars.s_location, 0));
        if (loc == null || !loc.m_prefab.IsValid) return;
        loc.m_prefab.Load();
        m_instance = Instantiate(loc.m_prefab.Asset, transform.position, transform.rotation, transform);
        m_instance.name = loc.m_prefabName;
        loc.m_prefab.Release();
    }
}
