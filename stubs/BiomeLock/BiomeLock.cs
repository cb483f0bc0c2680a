// Stand-in for the optional BiomeLock mod: the locked biomes come from its own config entry.
using System;
using BepInEx;
using BepInEx.Configuration;

namespace BiomeLockAPI
{
    [BepInPlugin("radamanto.BiomeLock", "BiomeLock", "1.0.0")]
    public class BiomeLockPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<string> LockedBiomes;

        private void Awake()
        {
            LockedBiomes = Config.Bind("General", "LockedBiomes", "",
                "Comma-separated biomes that are still locked (e.g. Swamp, Mountain, Plains). Empty = none.");
        }

        private void OnDestroy() { if (LockedBiomes?.ConfigFile == Config) LockedBiomes = null; }
    }

    public static class API
    {
        public static bool IsBiomeLocked(Heightmap.Biome biome)
        {
            string text = BiomeLockPlugin.LockedBiomes?.Value;
            if (string.IsNullOrWhiteSpace(text) || biome == Heightmap.Biome.None) return false;
            foreach (var name in text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (Enum.TryParse(name, true, out Heightmap.Biome locked) && (locked & biome) != 0) return true;
            return false;
        }
    }
}
