// Stand-in for the game's EnvMan (world time, days, weather per biome), ParticleMist (Mistlands mist) and AudioMan (mixer).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

[Serializable]
public partial class EnvSetup : UnityEngine.Object
{
    public string m_name = "";
}

[Serializable]
public partial class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
}

[Serializable]
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    public double m_environmentDuration = 600;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    /// <summary>World time in seconds; a new world starts on the morning of day 1.</summary>
    public double m_totalSeconds;
    /// <summary>The weather period the current environment was picked for; -1 picks again on the next update.</summary>
    public long m_environmentPeriod = -1;
    public EnvSetup m_currentEnv;
    public Heightmap.Biome m_currentBiome;
    private string m_forceEnv = "";
    private object m_rpcOwner;
    /// <summary>When the server next sends its world time to the clients (0: now).</summary>
    public float m_nextTimeSync;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_totalSeconds = m_dayLengthSec * 1.25;
        foreach (var env in new[] { "Clear", "Misty", "Rain", "ThunderStorm", "DeepForest Mist", "SwampRain", "Snow", "SnowStorm", "Twilight_Clear", "Mistlands_clear", "Ashrain" })
            m_environments.Add(new EnvSetup { m_name = env });
        void Biome(Heightmap.Biome b, params (string env, float w)[] envs) => m_biomes.Add(new BiomeEnvSetup
        {
            m_name = b.ToString(), m_biome = b,
            m_environments = envs.Select(e => new EnvEntry { m_environment = e.env, m_env = GetEnv(e.env), m_weight = e.w }).ToList()
        });
        Biome(Heightmap.Biome.Meadows, ("Clear", 5f), ("Rain", 1f), ("Misty", 1f), ("ThunderStorm", 0.3f));
        Biome(Heightmap.Biome.BlackForest, ("DeepForest Mist", 3f), ("Rain", 1f), ("Misty", 1f), ("ThunderStorm", 0.5f));
        Biome(Heightmap.Biome.Swamp, ("SwampRain", 1f));
        Biome(Heightmap.Biome.Mountain, ("Snow", 2f), ("SnowStorm", 1f), ("Clear", 1f));
        Biome(Heightmap.Biome.Plains, ("Clear", 4f), ("Misty", 1f), ("ThunderStorm", 0.5f));
        Biome(Heightmap.Biome.Ocean, ("Clear", 2f), ("Rain", 1f), ("ThunderStorm", 1f));
        Biome(Heightmap.Biome.Mistlands, ("Mistlands_clear", 2f), ("Rain", 1f));
        Biome(Heightmap.Biome.DeepNorth, ("Twilight_Clear", 1f), ("SnowStorm", 1f));
        Biome(Heightmap.Biome.AshLands, ("Ashrain", 1f));
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public int GetDay() => (int)(m_totalSeconds / m_dayLengthSec);
    /// <summary>The time of day, 0 at midnight to 1.</summary>
    public float GetDayFraction() => (float)(m_totalSeconds % m_dayLengthSec / m_dayLengthSec);

    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);

    /// <summary>The environments the biome can roll (a fresh list the caller may change).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome) =>
        m_biomes.Where(b => b.m_biome == biome.Biome).SelectMany(b => b.m_environments).ToList();

    /// <summary>Forces the named environment until an empty name gives the weather back to the biomes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueEnvironment(string name)
    {
        m_forceEnv = name ?? "";
        m_environmentPeriod = -1;
    }

    private void Update()
    {
        m_totalSeconds += Time.deltaTime;
        SyncTime();
        var player = Player.m_localPlayer;
        var gen = WorldGenerator.instance;
        var biome = player != null && gen != null ? gen.GetBiome(player.transform.position) : Heightmap.Biome.Meadows;
        long period = (long)(m_totalSeconds / m_environmentDuration);
        if (period == m_environmentPeriod && biome == m_currentBiome) return;
        m_environmentPeriod = period;
        m_currentBiome = biome;
        m_currentEnv = m_forceEnv.Length > 0 ? GetEnv(m_forceEnv) : Pick(GetAvailableEnvironments(new BiomeSector(biome)), period);
    }

    /// <summary>The server's world time reaches the clients every few seconds.</summary>
    private void SyncTime()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null || ZNet.instance == null) return;
        if (m_rpcOwner != rpc)
        {
            m_rpcOwner = rpc;
            rpc.Register<ZPackage>("WorldTime", (sender, pkg) => { if (!ZNet.instance.IsServer()) m_totalSeconds = pkg.ReadDouble(); });
        }
        if (!ZNet.instance.IsServer() || Time.time < m_nextTimeSync) return;
        m_nextTimeSync = Time.time + 5f;
        var p = new ZPackage();
        p.Write(m_totalSeconds);
        rpc.InvokeRoutedRPC(0L, "WorldTime", p);
    }

    /// <summary>A weighted pick, the same for every peer in the same period.</summary>
    private EnvSetup Pick(List<EnvEntry> entries, long period)
    {
        float total = entries.Sum(e => e.m_weight);
        if (entries.Count == 0 || total <= 0f) return GetEnv("Clear");
        float roll = (float)new System.Random((int)period ^ Host.Seed).NextDouble() * total;
        foreach (var e in entries)
            if ((roll -= e.m_weight) <= 0f) return e.m_env ?? GetEnv(e.m_environment);
        return entries[entries.Count - 1].m_env;
    }
}

/// <summary>The Mistlands mist around the local player.</summary>
public partial class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;
    public ParticleSystem m_ps;
    public bool m_haveActiveMist;
    /// <summary>Mist lies in the lowlands: ground this far above the sea is clear.</summary>
    public float m_mistMaxAltitude = 60f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_ps = GetComponent<ParticleSystem>() ?? gameObject.AddComponent<ParticleSystem>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        var player = Player.m_localPlayer;
        m_haveActiveMist = m_ps.emission.enabled && player != null && IsInMist(player.transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInMist(Vector3 p0)
    {
        var gen = WorldGenerator.instance;
        return instance != null && gen != null && gen.GetBiome(p0) == Heightmap.Biome.Mistlands && !IsMistBlocked(p0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsMistBlocked(Vector3 pos)
    {
        var gen = WorldGenerator.instance;
        return instance == null || gen == null || gen.GetHeight(pos.x, pos.z) - ZoneSystem.WaterLevel > instance.m_mistMaxAltitude;
    }
}

/// <summary>The game's sound: a master mixer with its groups.</summary>
public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixer m_masterMixer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_masterMixer = new AudioMixer("Master", "SFX", "Music", "GUI") { name = "MasterMixer" };
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}
