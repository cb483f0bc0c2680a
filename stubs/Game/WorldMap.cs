// Stand-in for the game's Minimap: map texture, forest mask, explored area, location icons, pins, and a PNG of what it shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_checked, m_doubleSize;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        /// <summary>World size in metres of an area pin (its icon fills it); 0 for an icon of fixed size.</summary>
        public float m_worldSize;
    }

    [Serializable]
    public class LocationSpriteData
    {
        public string m_name = "";
        public Sprite m_icon;
    }

    public static Minimap instance;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public float m_exploreRadius = 100f;
    public Texture2D m_mapTexture, m_forestMaskTexture;
    public bool m_hasGenerated;
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public List<PinData> m_pins = new List<PinData>();
    /// <summary>The other public players, with their names, as the network lists them.</summary>
    public List<PinData> m_playerPins = new List<PinData>();
    private readonly List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();
    private bool[] m_explored;
    private Task<(Color32[] map, Color32[] forest)> m_generating;

    private static string MapDataPath => Path.Combine(Host.Root, "worlds", "map_" + Host.PlayerId + ".bin");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_mapTexture = new Texture2D(m_textureSize, m_textureSize) { name = "_MapTexture" };
        m_forestMaskTexture = new Texture2D(m_textureSize, m_textureSize) { name = "_ForestMaskTexture" };
        m_explored = new bool[m_textureSize * m_textureSize];
        m_locationIcons.Add(new LocationSpriteData { m_name = "Vendor_BlackForest", m_icon = Host.MapIcon("mapicon_trader", new Color(1f, 0.8f, 0.2f)) });
    }

    private void OnDestroy()
    {
        if (m_hasGenerated) SaveMapData();
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (!m_hasGenerated && m_generating == null && WorldGenerator.instance != null) m_generating = GenerateWorldMap(WorldGenerator.instance);
        if (!m_hasGenerated && m_generating != null && m_generating.IsCompleted) FinishGenerating();
        if (Player.m_localPlayer != null) Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
        UpdatePlayerPins();
    }

    /// <summary>Waits for the map being generated and shows it (the map is ready after this).</summary>
    public void FinishGenerating()
    {
        if (m_hasGenerated) return;
        m_generating ??= GenerateWorldMap(WorldGenerator.instance);
        var (map, forest) = m_generating.Result;
        m_mapTexture.SetPixels32(map);
        m_forestMaskTexture.SetPixels32(forest);
        m_mapTexture.Apply();
        m_forestMaskTexture.Apply();
        m_hasGenerated = true;
        LoadMapData();
    }

    private void UpdatePlayerPins()
    {
        m_tempPlayerInfo.Clear();
        ZNet.instance?.GetOtherPublicPlayers(m_tempPlayerInfo);
        m_playerPins.Clear();
        foreach (var info in m_tempPlayerInfo)
            m_playerPins.Add(new PinData { m_type = PinType.Player, m_name = info.m_name, m_pos = info.m_position, m_icon = Host.MapIcon("mapicon_otherplayer", Color.blue) });
    }

    /// <summary>Paints the map by biome and height, and the forest mask (red: forest density), in 2x2 pixel blocks
    /// on a worker thread.</summary>
    private Task<(Color32[] map, Color32[] forest)> GenerateWorldMap(WorldGenerator gen)
    {
        int size = m_textureSize;
        float pixel = m_pixelSize;
        return Task.Run(() =>
        {
            var map = new Color32[size * size];
            var forest = new Color32[size * size];
            Parallel.For(0, size / 2, by =>
            {
                for (int bx = 0; bx < size / 2; bx++)
                {
                    float wx = (bx * 2 + 1 - size / 2) * pixel, wz = (by * 2 + 1 - size / 2) * pixel;
                    float h = gen.GetHeight(wx, wz) - ZoneSystem.WaterLevel;
                    var biome = gen.GetBiome(wx, wz);
                    Color c = BiomeColor(biome);
                    c = biome == Heightmap.Biome.Ocean ? Color.Lerp(c, new Color(0.05f, 0.12f, 0.3f), Mathf.Clamp01(-h / 40f)) : c * Mathf.Lerp(0.85f, 1.1f, Mathf.Clamp01(h / 120f));
                    c.a = 1f;
                    Color32 f = new Color(gen.GetForestFactor(wx, wz, biome), 0f, 0f, 1f);
                    for (int i = 0; i < 4; i++)
                    {
                        int at = (by * 2 + i / 2) * size + bx * 2 + i % 2;
                        map[at] = c;
                        forest[at] = f;
                    }
                }
            });
            return (map, forest);
        });
    }

    private static Color BiomeColor(Heightmap.Biome b)
    {
        switch (b)
        {
            case Heightmap.Biome.Meadows: return new Color32(145, 165, 70, 255);
            case Heightmap.Biome.BlackForest: return new Color32(95, 110, 55, 255);
            case Heightmap.Biome.Swamp: return new Color32(150, 110, 85, 255);
            case Heightmap.Biome.Mountain: return new Color32(225, 225, 235, 255);
            case Heightmap.Biome.Plains: return new Color32(225, 195, 105, 255);
            case Heightmap.Biome.Mistlands: return new Color32(120, 120, 140, 255);
            case Heightmap.Biome.AshLands: return new Color32(135, 50, 40, 255);
            case Heightmap.Biome.DeepNorth: return new Color32(210, 230, 250, 255);
            default: return new Color32(40, 80, 140, 255);
        }
    }

    public void WorldToPixel(Vector3 p, out int mx, out int my)
    {
        mx = Mathf.RoundToInt(p.x / m_pixelSize + m_textureSize / 2);
        my = Mathf.RoundToInt(p.z / m_pixelSize + m_textureSize / 2);
    }

    public void Explore(Vector3 p, float radius)
    {
        WorldToPixel(p, out int cx, out int cy);
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        for (int y = Math.Max(0, cy - r); y <= Math.Min(m_textureSize - 1, cy + r); y++)
            for (int x = Math.Max(0, cx - r); x <= Math.Min(m_textureSize - 1, cx + r); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) m_explored[y * m_textureSize + x] = true;
    }

    /// <summary>Reads this player's explored area of this world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadMapData()
    {
        // This stub keeps the explored map in a file per player under the worlds folder, written
        // when the map is destroyed. The game keeps the explored map in the player profile.
        if (!File.Exists(MapDataPath)) return;
        var bits = File.ReadAllBytes(MapDataPath);
        for (int i = 0; i < m_explored.Length && i / 8 < bits.Length; i++) m_explored[i] |= (bits[i / 8] & (1 << (i % 8))) != 0;
    }

    private void SaveMapData()
    {
        var bits = new byte[(m_explored.Length + 7) / 8];
        for (int i = 0; i < m_explored.Length; i++) if (m_explored[i]) bits[i / 8] |= (byte)(1 << (i % 8));
        Directory.CreateDirectory(Path.GetDirectoryName(MapDataPath));
        File.WriteAllBytes(MapDataPath, bits);
    }

    /// <summary>
    /// This AddPin leaves m_icon null, so WriteMapImage never draws a pin added through it. The
    /// game's AddPin gives the new pin the sprite of its type.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, Splatform.PlatformUserID author)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    /// <summary>The map as shown: terrain darkened by forest, fog over what this player has not explored, location
    /// icons, pins and the player's marker; written as a PNG with north up.</summary>
    public void WriteMapImage(string path)
    {
        int size = m_textureSize;
        var map = m_mapTexture.GetPixels32();
        var forest = m_forestMaskTexture.GetPixels32();
        var img = new Color[size * size];
        var fog = new Color(0.3f, 0.3f, 0.32f);
        for (int i = 0; i < img.Length; i++)
        {
            Color c = Color.Lerp(map[i], (Color)map[i] * 0.6f, forest[i].r / 255f);
            img[i] = m_explored[i] ? c : Color.Lerp(c, fog, 0.8f);
        }
        if (ZoneSystem.instance != null)
            foreach (var kv in ZoneSystem.instance.m_locationIcons)
            {
                var icon = m_locationIcons.FirstOrDefault(l => l.m_name == kv.Value)?.m_icon;
                if (icon != null) Draw(img, icon, kv.Key, 10);
            }
        foreach (var pin in m_pins.Concat(m_playerPins))
        {
            int px = pin.m_worldSize > 0f ? Mathf.RoundToInt(pin.m_worldSize / m_pixelSize) : pin.m_doubleSize ? 20 : 10;
            if (pin.m_icon != null) Draw(img, pin.m_icon, pin.m_pos, px);
        }
        if (Player.m_localPlayer != null) Draw(img, Host.MapIcon("mapicon_player", Color.red), Player.m_localPlayer.transform.position, 6);
        Host.WritePng(path, img, size, size);
    }

    /// <summary>Draws a sprite centred on a world position, scaled to px pixels, blended by its alpha.</summary>
    private void Draw(Color[] img, Sprite sprite, Vector3 pos, int px)
    {
        WorldToPixel(pos, out int cx, out int cy);
        var tex = sprite.texture;
        var r = sprite.rect;
        px = Math.Max(px, 2);
        for (int y = 0; y < px; y++)
            for (int x = 0; x < px; x++)
            {
                int ix = cx - px / 2 + x, iy = cy - px / 2 + y;
                if (ix < 0 || iy < 0 || ix >= m_textureSize || iy >= m_textureSize) continue;
                Color s = tex.GetPixel((int)(r.x + (x + 0.5f) * r.width / px), (int)(r.y + (y + 0.5f) * r.height / px));
                img[iy * m_textureSize + ix] = Color.Lerp(img[iy * m_textureSize + ix], s, s.a);
            }
    }
}
