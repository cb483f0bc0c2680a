// The host program's world part: world objects, the game's own locations and prefabs, commands pos goto find env skiptime map.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;

public static partial class Host
{
    private static GameObject s_proxyPrefab, s_vendorPrefab, s_firePitPrefab;
    private static readonly Dictionary<string, Sprite> s_mapIcons = new Dictionary<string, Sprite>();

    static partial void BootWorld(GameObject main)
    {
        WorldGenerator.Initialize(Seed);
        main.AddComponent<EnvMan>();
        main.AddComponent<ZoneSystem>().m_locationProxyPrefab = ProxyPrefab();
        if (!Dedicated)
        {
            main.AddComponent<Minimap>();
            main.AddComponent<AudioMan>();
            var mist = new GameObject("Mist");
            mist.transform.SetParent(main.transform, false);
            mist.AddComponent<ParticleSystem>();
            mist.AddComponent<ParticleMist>();
        }
        Commands["pos"] = _ => WithPlayer(p =>
        {
            var pos = p.transform.position;
            Say(FormattableString.Invariant($"pos {pos.x:0.#} {pos.y:0.#} {pos.z:0.#} zone {ZoneSystem.GetZone(pos)} biome {WorldGenerator.instance.GetBiome(pos)}"));
        });
        Commands["goto"] = a => WithPlayer(p =>
        {
            float x = float.Parse(a[0], CultureInfo.InvariantCulture), z = float.Parse(a[1], CultureInfo.InvariantCulture);
            p.transform.position = new Vector3(x, Mathf.Max(WorldGenerator.instance.GetHeight(x, z), ZoneSystem.WaterLevel), z);
            Say(FormattableString.Invariant($"at {x:0.#} {p.transform.position.y:0.#} {z:0.#}"));
        });
        Commands["find"] = a => Find(string.Join(" ", a));
        Commands["env"] = _ =>
        {
            var env = EnvMan.instance;
            var pos = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            Say(FormattableString.Invariant($"day {env.GetDay()} time {env.GetDayFraction():0.00} biome {WorldGenerator.instance.GetBiome(pos)} env {env.m_currentEnv?.m_name ?? "-"} mist {(ParticleMist.IsInMist(pos) ? "yes" : "no")}"));
        };
        Commands["skiptime"] = a =>
        {
            EnvMan.instance.m_totalSeconds += double.Parse(a[0], CultureInfo.InvariantCulture);
            EnvMan.instance.m_nextTimeSync = 0f;
            Say("day " + EnvMan.instance.GetDay());
        };
        Commands["map"] = a =>
        {
            var map = Minimap.instance;
            if (map == null) { Say("no map"); return; }
            map.FinishGenerating();
            map.WriteMapImage(Path.GetFullPath(a[0]));
            Say("map written to " + Path.GetFullPath(a[0]));
            foreach (var kv in ZoneSystem.instance.m_locationIcons) Say(FormattableString.Invariant($"icon {kv.Value} {kv.Key.x:0} {kv.Key.z:0}"));
            foreach (var pin in map.m_pins.Concat(map.m_playerPins)) Say(FormattableString.Invariant($"pin {pin.m_type} \"{pin.m_name}\" {pin.m_pos.x:0} {pin.m_pos.z:0}"));
        };
    }

    /// <summary>The location proxy, and the iron fire pit the castle's decoration copies its look from.</summary>
    static partial void AddWorldPrefabs(List<GameObject> prefabs)
    {
        prefabs.Add(ProxyPrefab());
        if (s_firePitPrefab == null)
        {
            s_firePitPrefab = new GameObject("fire_pit_iron");
            Engine.MarkAsset(s_firePitPrefab);
            s_firePitPrefab.AddComponent<ZNetView>().m_persistent = true;
            s_firePitPrefab.AddComponent<Fireplace>();
            s_firePitPrefab.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece"));
        }
        prefabs.Add(s_firePitPrefab);
    }

    private static void Say(string s) => System.Console.WriteLine(s);

    private static void WithPlayer(Action<Player> a)
    {
        if (Player.m_localPlayer == null) Say("no player");
        else a(Player.m_localPlayer);
    }

    /// <summary>Live objects whose name holds the text: name, position and the texts shown on them.</summary>
    private static void Find(string name)
    {
        var found = UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).Take(50).ToList();
        foreach (var g in found)
        {
            var p = g.transform.position;
            var texts = g.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => " \"" + t.text.Replace("\n", " / ") + "\"");
            Say(FormattableString.Invariant($"{g.name} {p.x:0.#} {p.y:0.#} {p.z:0.#}") + string.Concat(texts));
        }
        if (found.Count == 0) Say("nothing named " + name);
    }

    /// <summary>The networked proxy a placed location spawns from.</summary>
    private static GameObject ProxyPrefab()
    {
        if (s_proxyPrefab != null) return s_proxyPrefab;
        s_proxyPrefab = new GameObject("LocationProxy");
        Engine.MarkAsset(s_proxyPrefab);
        s_proxyPrefab.AddComponent<ZNetView>().m_persistent = true;
        s_proxyPrefab.AddComponent<LocationProxy>();
        return s_proxyPrefab;
    }

    /// <summary>The game's own locations: the Black Forest trader, whose camp holds a force field.</summary>
    internal static List<ZoneSystem.ZoneLocation> WorldLocations()
    {
        if (s_vendorPrefab == null)
        {
            s_vendorPrefab = new GameObject("Vendor_BlackForest");
            Engine.MarkAsset(s_vendorPrefab);
            s_vendorPrefab.AddComponent<Location>().m_exteriorRadius = 12f;
            var field = new GameObject("ForceField");
            field.transform.SetParent(s_vendorPrefab.transform, false);
            Engine.MarkAsset(field);
            field.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/ForceField"));
        }
        return new List<ZoneSystem.ZoneLocation>
        {
            new ZoneSystem.ZoneLocation
            {
                m_prefabName = s_vendorPrefab.name, m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(s_vendorPrefab),
                m_biome = Heightmap.Biome.BlackForest, m_biomeArea = Heightmap.BiomeArea.Median, m_minDistance = 1500f, m_maxDistance = 5000f,
                m_minAltitude = 1f, m_unique = true, m_prioritized = true, m_iconPlaced = true, m_exteriorRadius = 12f,
            }
        };
    }

    /// <summary>A plain round map marker of the given colour.</summary>
    internal static Sprite MapIcon(string name, Color color)
    {
        if (s_mapIcons.TryGetValue(name, out var s) && s != null) return s;
        var tex = new Texture2D(32, 32) { name = name };
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                float d = Mathf.Sqrt((x - 15.5f) * (x - 15.5f) + (y - 15.5f) * (y - 15.5f));
                tex.SetPixel(x, y, d > 15f ? Color.clear : d > 12f ? Color.black : color);
            }
        s = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s_mapIcons[name] = s;
    }

    /// <summary>Writes RGBA pixels (row 0 at the bottom) as a PNG with the top row first.</summary>
    internal static void WritePng(string path, Color[] pixels, int width, int height)
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
        {
            var row = new byte[width * 4 + 1];
            for (int y = height - 1; y >= 0; y--)
            {
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    row[1 + x * 4] = c.r; row[2 + x * 4] = c.g; row[3 + x * 4] = c.b; row[4 + x * 4] = c.a;
                }
                z.Write(row, 0, row.Length);
            }
        }
        using var f = File.Create(path);
        f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var hdr = new byte[13];
        BE(hdr, 0, (uint)width); BE(hdr, 4, (uint)height);
        hdr[8] = 8; hdr[9] = 6;
        Chunk(f, "IHDR", hdr);
        Chunk(f, "IDAT", raw.ToArray());
        Chunk(f, "IEND", Array.Empty<byte>());
    }

    private static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BE(head, 0, (uint)data.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        uint crc = 0xFFFFFFFF;
        foreach (var b in head.Skip(4).Concat(data))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
        }
        var tail = new byte[4];
        BE(tail, 0, ~crc);
        s.Write(head); s.Write(data); s.Write(tail);
    }
}
