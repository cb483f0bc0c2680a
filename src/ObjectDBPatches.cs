/*
 * Harmony postfixes on ObjectDB's Awake and CopyOtherDB pass the database to TaxStatus,
 * TreasuryBlessings and KingPerks registration, so each one runs both when the database wakes and
 * after it copies another. KingProfile gives fixed numbers to three profiles. TreasuryBiomeLock
 * maps ore and metal prefabs to biomes and, while its config toggle is on, asks the BiomeLock API
 * whether the biome is locked.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ReignOfKings;

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDB_Awake_TaxStatus
{
	/// <summary>
	/// Runs after the original Awake has finished, with the patched ObjectDB passed in as
	/// __instance.
	/// </summary>
	private static void Postfix(ObjectDB __instance) => TaxStatus.Register(__instance);
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class ObjectDB_CopyOtherDB_TaxStatus
{
	private static void Postfix(ObjectDB __instance) => TaxStatus.Register(__instance);
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDB_Awake_Blessings
{
	private static void Postfix(ObjectDB __instance) => TreasuryBlessings.Register(__instance);
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class ObjectDB_CopyOtherDB_Blessings
{
	private static void Postfix(ObjectDB __instance) => TreasuryBlessings.Register(__instance);
}

public enum KingProfile
{
	Custom = 0,
	Arena = 1,
	Chaos = 2,
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDB_Awake_Majesty
{
	private static void Postfix(ObjectDB __instance) => KingPerks.Register(__instance);
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class ObjectDB_CopyOtherDB_Majesty
{
	private static void Postfix(ObjectDB __instance) => KingPerks.Register(__instance);
}

// BiomeLock (optional) integration.
internal static class TreasuryBiomeLock
{
	// item prefab -> biome.
	private static readonly Dictionary<string, Heightmap.Biome> _itemBiomes = new()
	{
		{ "CopperOre", Heightmap.Biome.BlackForest }, { "Copper", Heightmap.Biome.BlackForest },
		{ "TinOre", Heightmap.Biome.BlackForest }, { "Tin", Heightmap.Biome.BlackForest },
		{ "Bronze", Heightmap.Biome.BlackForest }, { "CopperScrap", Heightmap.Biome.BlackForest },

		{ "IronScrap", Heightmap.Biome.Swamp }, { "IronOre", Heightmap.Biome.Swamp }, { "Iron", Heightmap.Biome.Swamp },

		{ "SilverOre", Heightmap.Biome.Mountain }, { "Silver", Heightmap.Biome.Mountain },

		{ "BlackMetalScrap", Heightmap.Biome.Plains }, { "BlackMetal", Heightmap.Biome.Plains },

		{ "FlametalOreNew", Heightmap.Biome.AshLands }, { "FlametalNew", Heightmap.Biome.AshLands },

		{ "FlametalOre", Heightmap.Biome.AshLands }, { "Flametal", Heightmap.Biome.AshLands },
	};

	/// <summary>
	/// Starts null, so it must be bound before Available or IsLocked is read, since both read its
	/// Value.
	/// </summary>
	internal static ConfigEntry<bool> CE_Enabled = null;

	/// <summary>
	/// True only when the toggle is on and a plugin with that GUID is loaded; the toggle is read
	/// first.
	/// </summary>
	internal static bool Available { get => CE_Enabled.Value && Chainloader.PluginInfos.ContainsKey("examplemodder.BiomeLock"); }

	internal static bool IsLocked(string prefab, out Heightmap.Biome biome)
	{
		// Unmapped prefabs return false, with biome left at its default value. For example,
		// "IronOre" maps to Swamp and goes on to the lock check.
		if (!_itemBiomes.TryGetValue(prefab, out biome))
		{
			return false;
		}

		// Because && short-circuits, the BiomeLock API is only called while the toggle is on.
		return CE_Enabled.Value && BiomeLockAPI.API.IsBiomeLocked(biome);
	}

	internal static string BiomeName(Heightmap.Biome biome) => BiomeSector.GetBiomeName(biome);
}
