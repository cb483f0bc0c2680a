/*
 * Holds the hunt's configuration entries and the rules derived from them: the search-area radius,
 * whether the king's guild may win, which biomes hunts may use, and how biome names are parsed and
 * turned into localization keys.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ReignOfKings
{
    internal static class HuntRules
    {
        internal const float WarningSeconds = 300f;
        internal const float RevealDistance = 60f;

        internal static bool Enabled => CE_Enabled.Value;
        /// <summary>
        /// Clamped so the area is never smaller than the reveal distance or larger than 300. A
        /// configured 20 becomes 60.
        /// </summary>
        internal static float AreaRadius => Mathf.Clamp(CE_AreaRadius.Value, RevealDistance, 300f);
        internal static bool KingGuildCanWin => CE_KingGuildCanWin.Value;
        internal static List<Heightmap.Biome> Biomes => ParseBiomes(CE_Biomes.Value);
        // A hunt may name the biomes its prize pack allows; an empty list allows every
        // globally enabled one.
        internal static bool AllowsBiome(string allowed, Heightmap.Biome biome) =>
            string.IsNullOrWhiteSpace(allowed) || ParseBiomes(allowed).Contains(biome);
        /// <summary>
        /// Matches names case-insensitively and drops unknown names, the zero value and duplicates.
        /// For example, "meadows, Meadows, Foo" gives one entry.
        /// </summary>
        private static List<Heightmap.Biome> ParseBiomes(string configured)
        {
            var list = new List<Heightmap.Biome>();
            foreach (var part in configured.Split(','))
            {
                var name = part.Trim();
                if (name.Length == 0) continue;
                if (Enum.TryParse(name, true, out Heightmap.Biome biome) && biome != 0 && !list.Contains(biome)) list.Add(biome);
            }
            return list;
        }
        internal static string BiomeName(Heightmap.Biome biome) => "$biome_" + biome.ToString().ToLowerInvariant();
        /// <summary>
        /// A biome must both parse and be in the global list, even if a prize pack names it.
        /// </summary>
        internal static bool TryParseBiome(string name, out Heightmap.Biome biome) => Enum.TryParse(name, true, out biome) && Biomes.Contains(biome);

        internal static readonly Color AreaMapColor = new Color(1f, 0.84f, 0.31f, 0.20f);

        internal static ConfigEntry<bool> CE_Enabled;
        internal static ConfigEntry<float> CE_AreaRadius;
        internal static ConfigEntry<string> CE_Biomes;
        internal static ConfigEntry<bool> CE_KingGuildCanWin;
    }
}
