/*
 * Decides whether an ore or metal item, or a whole biome, is currently locked by the BiomeLock
 * plugin. A fixed table maps item prefab names to the biome they come from. A lookup only reaches
 * the plugin's API when the item is in that table and the bridge is both enabled in config and
 * able to find the plugin loaded. In every other case the answer is "not locked". Biome names for
 * display come from BiomeSector.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    /// Optional bridge to BiomeLock.
    /// </summary>
    internal static class RoKBiomeLock
    {
        internal static ConfigEntry<bool> CE_Enabled = null;

        /// <summary>
        /// Both the config switch and the plugin's presence in the BepInEx chainloader are checked
        /// on every call; nothing is cached.
        /// </summary>
        internal static bool Available => CE_Enabled.Value && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("radamanto.BiomeLock");

        /// <summary>
        /// Keys are prefab names matched with the default case-sensitive comparer. Any prefab not
        /// listed here is never treated as locked.
        /// </summary>
        private static readonly Dictionary<string, Heightmap.Biome> _itemBiomes = new Dictionary<string, Heightmap.Biome>
            {
            { "CopperOre", Heightmap.Biome.BlackForest }, { "Copper", Heightmap.Biome.BlackForest },
            { "TinOre", Heightmap.Biome.BlackForest }, { "Tin", Heightmap.Biome.BlackForest }, { "Bronze", Heightmap.Biome.BlackForest },
			{ "CopperScrap", Heightmap.Biome.BlackForest },
			{ "IronScrap", Heightmap.Biome.Swamp }, { "IronOre", Heightmap.Biome.Swamp }, { "Iron", Heightmap.Biome.Swamp },
			{ "SilverOre", Heightmap.Biome.Mountain }, { "Silver", Heightmap.Biome.Mountain },
			{ "BlackMetalScrap", Heightmap.Biome.Plains }, { "BlackMetal", Heightmap.Biome.Plains },
			{ "FlametalOreNew", Heightmap.Biome.AshLands }, { "FlametalNew", Heightmap.Biome.AshLands },
			{ "FlametalOre", Heightmap.Biome.AshLands }, { "Flametal", Heightmap.Biome.AshLands },
        };

        /// <summary>The biome a prefab item can be mined from, if it is a mineable resource.</summary>
        internal static bool IsLocked(string prefab, out Heightmap.Biome biome)
        {
            // TryGetValue has already filled biome at this point, so a listed item reports its
            // biome even when the next line returns false because the bridge is unavailable.
            if (!_itemBiomes.TryGetValue(prefab, out biome)) return false;
            if (!Available) return false;
            return ApiLocked(biome);
        }

        internal static bool IsLocked(Heightmap.Biome biome) => Available && ApiLocked(biome);

        // The BiomeLock API is confined to this non-inlined method, so its assembly is only loaded when the mod is present.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool ApiLocked(Heightmap.Biome biome) => BiomeLockAPI.API.IsBiomeLocked(biome);

        /// <summary>
        /// Only forwards to BiomeSector's name lookup.
        /// </summary>
        internal static string BiomeName(Heightmap.Biome biome) => BiomeSector.GetBiomeName(biome);
    }
}
