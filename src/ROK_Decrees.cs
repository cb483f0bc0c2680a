/*
 * Runs timed decrees and a drop bonus for the realm: loading decree options from .cfg files,
 * mirroring the synced decree state on clients, and applying the effects through Harmony patches.
 * On a client, the "RoK_DecreeState" handler feeds ApplyState, which stores remaining times as
 * local end times and then calls Tick and refreshes the menus. On the server, most DecreeClient
 * properties read DecreeServer instead, so the patches query one place in both modes. The patches
 * cover extra drops, a PvP lock with duel damage under King's Peace, faster growth and respawn,
 * and a forced weather environment with Mistlands mist removal. Small ZDO and collider-distance
 * helpers sit alongside.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReignOfKings;

/// <summary>
/// Helpers for finding and removing ZDOs around a world position.
/// </summary>
internal static class RoKZdos
{
	/// <summary>
	/// Returns how many zones out from the centre zone are needed to cover the radius, rounding up
	/// so a partly covered zone counts. A radius 1.5 times the zone size gives ceil(1.5) = 2, and a
	/// radius of 0 gives 0, meaning only the centre zone.
	/// </summary>
	internal static int ZoneRange(float radius)
	{
		return Mathf.CeilToInt(radius / ZoneSystem.c_ZoneSize);
	}

	/// <summary>
	/// Gathers ZDOs from a square of (2 × zoneRange + 1)² zones centred on the point's zone.
	/// Corners lie farther than the radius, so callers still need a distance check. Returns an
	/// empty list while ZDOMan does not exist yet.
	/// </summary>
	internal static List<ZDO> Around(Vector3 point, int zoneRange)
	{
		List<ZDO> zdos = new List<ZDO>();
		if (ZDOMan.instance == null)
		{
			return zdos;
		}
		Vector2s zone = ZoneSystem.GetZone(point);
		// One set is passed to every FindObjects call, so all calls share the record of sectors
		// already handled.
		HashSet<ZoneSystem.SectorIndex> doneSectors = new HashSet<ZoneSystem.SectorIndex>();
		for (int dx = -zoneRange; dx <= zoneRange; dx++)
		{
			for (int dy = -zoneRange; dy <= zoneRange; dy++)
			{
				ZDOMan.instance.FindObjects(new Vector2s(zone.x + dx, zone.y + dy), zdos, doneSectors);
			}
		}
		return zdos;
	}

	/// <summary>
	/// Sets this session as owner before DestroyZDO, so the destroy is issued as the owner. Unlike
	/// Around, this does not check ZDOMan.instance for null.
	/// </summary>
	internal static void Destroy(ZDO zdo)
	{
		zdo.SetOwner(ZDOMan.GetSessionID());
		ZDOMan.instance.DestroyZDO(zdo);
	}
}

internal static class RoKPhysics
{
	/// <summary>
	/// Returns the smallest distance from the point to the transform's position or to any enabled
	/// collider. With an empty array, that is just the distance to the transform.
	/// </summary>
	internal static float DistanceTo(Transform transform, Collider[] colliders, Vector3 point)
	{
		float distance = Vector3.Distance(point, transform.position);
		foreach (Collider? collider in colliders)
		{
			if ((collider == null) || !collider.enabled)
			{
				continue;
			}
			// Collider.ClosestPoint works only on convex mesh colliders, so a non-convex
			// MeshCollider falls back to its axis-aligned bounds, which can sit closer than the
			// real surface. A point inside a collider gives a distance of 0.
			Vector3 closest = (collider is MeshCollider { convex: false }) ? collider.bounds.ClosestPoint(point) : collider.ClosestPoint(point);
			distance = Mathf.Min(distance, Vector3.Distance(point, closest));
		}
		return distance;
	}
}

/// What every player sees about the active decree: the effects, for the HUD.
/// Filled from the synced state. In local mode the
/// RoKNet.IsServer branches below read the server's own live fields instead,
/// so the call sites (patches, HUD, shop gating) are identical in both modes.
internal static class DecreeClient
{
	/// <summary>
	/// Whether the last synced state had the drop bonus on. It counts only while _dropEnd is still
	/// in the future.
	/// </summary>
	private static bool _dropActive;

	/// <summary>
	/// Local Time.time when the drop bonus ends. It is built from the remaining seconds sent, so
	/// client and server clocks need not agree.
	/// </summary>
	private static float _dropEnd;

	private static Heightmap.Biome _weatherBiomes;

	private static bool _weatherRemoveMist;

	/// <summary>
	/// On a client, the bonus lapses by itself once _dropEnd passes, without waiting for another
	/// state packet.
	/// </summary>
	internal static bool DropActive
	{
		get
		{
			if (!RoKNet.IsServer)
			{
				if (_dropActive)
				{
					return _dropEnd > Time.time;
				}
				return false;
			}
			return DecreeServer.DropActive;
		}
	}

	/// <summary>
	/// Remaining drop-bonus time, clamped at zero after it ends.
	/// </summary>
	internal static float DropSeconds => Mathf.Max(0f, _dropEnd - Time.time);

	/// <summary>
	/// NextTime is already a local time, set in ApplyState.
	/// </summary>
	internal static float DropCooldownSeconds(DropBonus bonus)
	{
		return Mathf.Max(0f, bonus.NextTime - Time.time);
	}

	/// <summary>
	/// Off the server, returns the percent only while the bonus is active. Category values are
	/// indexes into the four-entry array, and a negative category gives 0.
	/// </summary>
	internal static float DropPercent(DropCategory category)
	{
		if (RoKNet.IsServer)
		{
			return DecreeServer.DropPercent(category);
		}
		if (DropActive && (int)category >= 0)
		{
			return _dropPercents[(int)category];
		}
		return 0f;
	}

	/// Expected value of the fractional part — never rounds a yield to zero.
	internal static int BonusAmount(int amount, float percent)
	{
		// A non-positive amount or percent returns the amount unchanged.
		if (amount <= 0 || percent <= 0f)
		{
			return amount;
		}
		// The extra is rounded up with probability equal to its fraction. Example: amount 3 at 50%
		// gives exact 1.5, so extra is 1, plus one more half the time; the result is 4 or 5,
		// averaging 4.5.
		double exact = (double)amount * percent / 100.0;
		// Clamps to int.MaxValue when amount plus extra would not fit in an int.
		if (exact >= int.MaxValue - amount)
		{
			return int.MaxValue;
		}
		int extra = (int)exact;
		if (exact - extra > 0.0 && UnityEngine.Random.value < exact - extra)
		{
			extra++;
		}
		return amount + extra;
	}

	/// <summary>
	/// Turns the growth percent into a time multiplier; 50 gives 0.5, halving grow and respawn
	/// times.
	/// </summary>
	internal static float HarvestFactor
	{
		get
		{
			if (!RoKNet.IsServer)
			{
				return _harvestGrowthPercent / 100f;
			}
			return DecreeServer.Current.HarvestGrowthPercent / 100f;
		}
	}

	/// <summary>
	/// A decree's position in DecreeRules.Timed also indexes _timedEnd and _timedNames, and matches
	/// the group order g read in ApplyState.
	/// </summary>
	private static int IndexOf(TimedDecree decree)
	{
		return Array.IndexOf(DecreeRules.Timed, decree);
	}

	/// <summary>
	/// Active only while the synced end time is still ahead of Time.time.
	/// </summary>
	internal static bool Active(TimedDecree decree)
	{
		return _timedEnd[IndexOf(decree)] > Time.time;
	}

	internal static float Seconds(TimedDecree decree)
	{
		return Mathf.Max(0f, _timedEnd[IndexOf(decree)] - Time.time);
	}

	internal static float CooldownSeconds(DecreeOption option)
	{
		return Mathf.Max(0f, option.NextTime - Time.time);
	}

	internal static string ActiveName(TimedDecree decree)
	{
		return _timedNames[IndexOf(decree)] ?? "";
	}

	internal static string WeatherEnvironment
	{
		get
		{
			if (!RoKNet.IsServer)
			{
				return _weatherEnvironment;
			}
			return DecreeServer.Current.WeatherEnvironment;
		}
	}

	internal static Heightmap.Biome WeatherBiomes
	{
		get
		{
			if (!RoKNet.IsServer)
			{
				return _weatherBiomes;
			}
			return (Heightmap.Biome)DecreeServer.Current.WeatherBiomes;
		}
	}

	/// <summary>
	/// Needs the weather decree active, the mist flag set, and Mistlands inside the decree's biome
	/// mask. All three must hold.
	/// </summary>
	internal static bool RemoveMist
	{
		get
		{
			if (WeatherActive)
			{
				if (RoKNet.IsServer ? DecreeServer.Current.WeatherRemoveMist : _weatherRemoveMist)
				{
					return (WeatherBiomes & Heightmap.Biome.Mistlands) != 0;
				}
				return false;
			}
			return false;
		}
	}

	/// A key that changes when active or cooldown state does, not with every
	/// passing second of a cooldown.
	internal static string StateKey()
	{
		// Joins the booleans with '|', for example "True|False|True|False". The key changes only
		// when a flag flips or the number of options changes, not as cooldowns count down.
		string key = DropActive.ToString();
		foreach (DropBonus bonus in DropOptions)
		{
			key = key + "|" + (DropCooldownSeconds(bonus) > 0f);
		}
		foreach (TimedDecree decree in DecreeRules.Timed)
		{
			key = key + "|" + Active(decree);
		}
		foreach (DecreeOption option in TimedOptions)
		{
			key = key + "|" + (CooldownSeconds(option) > 0f);
		}
		return key;
	}

	/// <summary>
	/// Peace reads _timedEnd in both modes, while Harvest and Weather ask DecreeServer when running
	/// as server.
	/// </summary>
	internal static bool PeaceActive => Active(DecreeRules.Peace);
	internal static bool HarvestActive => RoKNet.IsServer ? DecreeServer.Active(DecreeRules.Harvest) : Active(DecreeRules.Harvest);
	internal static bool WeatherActive => RoKNet.IsServer ? DecreeServer.Active(DecreeRules.Weather) : Active(DecreeRules.Weather);

	internal static void Register(ZRpc rpc)
	{
		// The sending peer is ignored; the package is applied as it arrives.
		rpc.Register("RoK_DecreeState", delegate(ZRpc _, ZPackage pkg)
		{
			ApplyState(pkg);
		});
	}

	/// <summary>
	/// Returns every mirrored field to its idle default (growth 50, no weather) and restores any
	/// mist emission that was turned off. Clearing _weatherShown makes the next active weather
	/// count as a change.
	/// </summary>
	internal static void Reset()
	{
		_dropActive = false;
		_dropEnd = 0f;
		DropName = "";
		Array.Clear(_dropPercents, 0, _dropPercents.Length);
		DropOptions.Clear();
		Array.Clear(_timedEnd, 0, _timedEnd.Length);
		Array.Clear(_timedNames, 0, _timedNames.Length);
		TimedOptions.Clear();
		_harvestGrowthPercent = 50f;
		_weatherEnvironment = "";
		_weatherBiomes = Heightmap.Biome.None;
		_weatherRemoveMist = false;
		DecreeWeather.Reset();
		_weatherShown = "";
	}

	/// <summary>
	/// Reads must match the writer's field order exactly. Every remaining duration is added to one
	/// `now` sample, so all end and cooldown times share a base.
	/// </summary>
	internal static void ApplyState(ZPackage pkg)
	{
		float now = Time.time;
		_dropActive = pkg.ReadBool();
		_dropEnd = now + pkg.ReadSingle();
		DropName = pkg.ReadString();
		// One percent per drop category, in the category index order.
		for (int i = 0; i < 4; i++)
		{
			_dropPercents[i] = pkg.ReadSingle();
		}
		DropOptions.Clear();
		int dropCount = pkg.ReadInt();
		// Each drop option carries id, name, cost, minutes, four category percents and its
		// remaining cooldown.
		for (int d = 0; d < dropCount; d++)
		{
			DropBonus bonus = new DropBonus
			{
				Id = pkg.ReadString(),
				Name = pkg.ReadString(),
				Cost = RoKNet.ReadAmounts(pkg),
				Minutes = pkg.ReadSingle()
			};
			for (int c = 0; c < 4; c++)
			{
				bonus.Percents[c] = pkg.ReadSingle();
			}
			bonus.NextTime = now + pkg.ReadSingle();
			DropOptions.Add(bonus);
		}
		TimedOptions.Clear();
		int groups = pkg.ReadInt();
		// One group per timed decree, in DecreeRules.Timed order. Groups past the local array are
		// still read fully, to keep the stream aligned, but are not stored.
		for (int g = 0; g < groups; g++)
		{
			float seconds = pkg.ReadSingle();
			string name = pkg.ReadString();
			if (g < _timedEnd.Length)
			{
				_timedEnd[g] = now + seconds;
				_timedNames[g] = name;
			}
			int count = pkg.ReadInt();
			for (int j = 0; j < count; j++)
			{
				DecreeOption option = new DecreeOption
				{
					Id = pkg.ReadString(),
					Name = pkg.ReadString(),
					Type = g,
					Cost = RoKNet.ReadAmounts(pkg),
					Minutes = pkg.ReadSingle(),
					GrowthPercent = pkg.ReadSingle(),
					Environment = pkg.ReadString(),
					Biomes = (Heightmap.Biome)pkg.ReadInt(),
					RemoveMist = pkg.ReadBool(),
					NextTime = now + pkg.ReadSingle()
				};
				if (g < _timedEnd.Length)
				{
					TimedOptions.Add(option);
				}
			}
		}
		_harvestGrowthPercent = pkg.ReadSingle();
		_weatherEnvironment = pkg.ReadString();
		_weatherBiomes = (Heightmap.Biome)pkg.ReadInt();
		_weatherRemoveMist = pkg.ReadBool();
		// Applies peace and weather right away, then redraws the menus that show decree state.
		Tick();
		TreasuryMenu.Refresh();
		RealmMenu.Refresh();
	}

	internal static void Tick()
	{
		// Turns off the local player's PvP under peace unless PvP is forced.
		Player? player = Player.m_localPlayer;
		if (PeaceActive && player != null && !KingClient.PvPForced && player.IsPVPEnabled())
		{
			player.SetPVP(enabled: false);
		}
		DecreeWeather.ApplyMist(ParticleMist.instance);
		// An empty string means no weather override. Otherwise environment and biomes together, so
		// changing either one counts as a change.
		string shown = (WeatherActive ? (WeatherEnvironment + "|" + WeatherBiomes) : "");
		if (shown != _weatherShown)
		{
			_weatherShown = shown;
			if (EnvMan.instance != null)
			{
				// Setting the period to -1 makes EnvMan's next period check see a change and pick
				// an environment again, which goes through the GetAvailableEnvironments patch.
				EnvMan.instance.m_environmentPeriod = -1L;
			}
		}
	}

	internal static string DropName = "";
	/// <summary>
	/// Indexed by DropCategory value.
	/// </summary>
	private static readonly float[] _dropPercents = new float[4];
	internal static readonly List<DropBonus> DropOptions = new List<DropBonus>();

	/// <summary>
	/// Sized from DecreeRules.Timed, so index i matches timed decree i and group i in the package.
	/// </summary>
	private static readonly float[] _timedEnd = new float[DecreeRules.Timed.Length];

	private static readonly string[] _timedNames = new string[DecreeRules.Timed.Length];

	internal static readonly List<DecreeOption> TimedOptions = new List<DecreeOption>();

	/// <summary>
	/// Matches the config default, so HarvestFactor is 0.5 before any state arrives.
	/// </summary>
	private static float _harvestGrowthPercent = 50f;

	private static string _weatherEnvironment = "";

	/// <summary>
	/// Weather key last acted on by Tick.
	/// </summary>
	private static string _weatherShown = "";
}

/// Decree-declared drop bonus: +N% extra items.
[HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { typeof(int) })]
internal static class DropTable_GetDropList_DropBonus
{
	// Counts copies per prefab, so the bonus applies to each prefab's total. Example: 3 of one
	// prefab at 50% appends 1 or 2 more. Null entries are skipped, and additions go after the
	// existing entries.
	[HarmonyPostfix]
	[HarmonyPriority(Priority.HigherThanNormal)]
	private static void Postfix(List<GameObject> __result)
	{
		float extra = DecreeClient.DropPercent(TaxContext.Category);
		if (extra <= 0f || __result.Count == 0)
		{
			return;
		}
		Dictionary<GameObject, int> counts = new Dictionary<GameObject, int>();
		foreach (GameObject obj in __result)
		{
			if (obj != null)
			{
				int c;
				counts.TryGetValue(obj, out c);
				counts[obj] = c + 1;
			}
		}
		foreach (KeyValuePair<GameObject, int> pair in counts)
		{
			int bonus = DecreeClient.BonusAmount(pair.Value, extra) - pair.Value;
			for (int i = 0; i < bonus; i++)
			{
				__result.Add(pair.Key);
			}
		}
	}
}

/// Forageables use single-drop packages.
[HarmonyPatch(typeof(Pickable), "Drop")]
internal static class Pickable_Drop_DropBonus
{
	/// <summary>
	/// Scales the stack before it is dropped, and only while the tax context is Pickables.
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPriority(Priority.HigherThanNormal)]
	private static void Prefix(GameObject prefab, ref int stack)
	{
		if (prefab != null && TaxContext.Category == DropCategory.Pickables)
		{
			stack = DecreeClient.BonusAmount(stack, DecreeClient.DropPercent(DropCategory.Pickables));
		}
	}
}

/// Creatures generate their loot when the corpse is spawned on the killer.
[HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
internal static class CharacterDrop_GenerateDropList_DropBonus
{
	/// <summary>
	/// Raises each entry's stack amount in place instead of appending entries; null prefabs are
	/// left as they are.
	/// </summary>
	[HarmonyPostfix]
	[HarmonyPriority(Priority.HigherThanNormal)]
	private static void Postfix(ref List<KeyValuePair<GameObject, int>> __result)
	{
		float extra = DecreeClient.DropPercent(DropCategory.Creatures);
		if (!(extra <= 0f) && __result.Count != 0)
		{
			for (int i = 0; i < __result.Count; i++)
			{
				KeyValuePair<GameObject, int> pair = __result[i];
				if (pair.Key != null)
				{
					__result[i] = new KeyValuePair<GameObject, int>(pair.Key, DecreeClient.BonusAmount(pair.Value, extra));
				}
			}
		}
	}
}

/// King's Peace keeps the local player's PvP off unless PvP is forced.
[HarmonyPatch(typeof(Player), "SetPVP")]
internal static class Player_SetPVP_Peace
{
	[HarmonyPrefix]
	private static void Prefix(Player __instance, ref bool enabled)
	{
		// Forces any SetPVP call on the local player to off while peace holds and PvP is not
		// forced.
		if (__instance == Player.m_localPlayer && DecreeClient.PeaceActive && !KingClient.PvPForced)
		{
			enabled = false;
		}
	}
}

[HarmonyPatch(typeof(Player), "CanSwitchPVP")]
internal static class Player_CanSwitchPVP_Peace
{
	[HarmonyPostfix]
	private static void Postfix(Player __instance, ref bool __result)
	{
		// Also reports the PvP switch as unavailable, so the toggle cannot turn it back on.
		if (__instance == Player.m_localPlayer && DecreeClient.PeaceActive && !KingClient.PvPForced)
		{
			__result = false;
		}
	}
}

[HarmonyPatch(typeof(InventoryGui), "UpdateCharacterStats")]
internal static class InventoryGui_UpdateCharacterStats_Peace
{
	[HarmonyPrefix]
	private static void Prefix(InventoryGui __instance)
	{
		// Unticks the UI toggle without firing its change event, so no SetPVP call is triggered.
		if (DecreeClient.PeaceActive && !KingClient.PvPForced && __instance.m_pvp.isOn)
		{
			__instance.m_pvp.SetIsOnWithoutNotify(value: false);
		}
	}
}

/// Under King's Peace the local player takes no damage from other players,
/// except from a fellow duelist during an active duel.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class Character_RPC_Damage_Peace
{
	/// <summary>
	/// Returning false skips the hit entirely. Hits to other characters, self-hits and hits from
	/// non-players pass through.
	/// </summary>
	[HarmonyPrefix]
	private static bool Prefix(Character __instance, HitData hit)
	{
		if (!DecreeClient.PeaceActive || __instance != Player.m_localPlayer)
		{
			return true;
		}
		Character attacker = hit.GetAttacker();
		if (attacker == null || attacker == __instance || !(attacker is Player otherPlayer))
		{
			return true;
		}
		// Player damage gets through only in an active duel where both the local player and the
		// attacker are duelists.
		return RealmClient.Phase == DuelPhase.Active && RealmClient.IsDuelist(Player.m_localPlayer.GetPlayerID()) && RealmClient.IsDuelist(otherPlayer.GetPlayerID());
	}
}

/// Faster maturation is implemented by scaling the grow time itself.
[HarmonyPatch(typeof(Plant), "GetGrowTime")]
internal static class Plant_GetGrowTime_Harvest
{
	/// <summary>
	/// Harmony applies this by its method name. Example: a grow time of 100 at factor 0.5 becomes
	/// 50.
	/// </summary>
	private static void Postfix(ref float __result)
	{
		if (DecreeClient.HarvestActive)
		{
			__result *= DecreeClient.HarvestFactor;
		}
	}
}

/// Matching fast respawn for non-plant forageables without growth ZDOs.
[HarmonyPatch(typeof(Pickable), "ShouldRespawn")]
internal static class Pickable_ShouldRespawn_Harvest
{
	/// <summary>
	/// Scales the shared respawn field only for this call. __state keeps the original value, and
	/// Postfix writes it back so the change never persists.
	/// </summary>
	private static void Prefix(Pickable __instance, out float __state)
	{
		__state = __instance.m_respawnTimeMinutes;
		if (DecreeClient.HarvestActive)
		{
			__instance.m_respawnTimeMinutes *= DecreeClient.HarvestFactor;
		}
	}

	private static void Postfix(Pickable __instance, float __state)
	{
		__instance.m_respawnTimeMinutes = __state;
	}
}

/// <summary>
/// One decree choice, loaded from a file on the server or sent to clients. Type indexes
/// DecreeRules.Timed, NextTime is a local time, GrowthPercent applies to harvest, and Environment,
/// Biomes and RemoveMist apply to grace.
/// </summary>
internal sealed class DecreeOption
{
	internal int Type;

	internal float Minutes;

	internal float CooldownMinutes;

	internal Heightmap.Biome Biomes;

	internal bool RemoveMist;

	internal float NextTime;

	internal string Id = "";

	internal string Name = "";

	internal List<KeyValuePair<string, int>> Cost = new List<KeyValuePair<string, int>>();

	internal float GrowthPercent = 50f;

	internal string Environment = "";
}

/// <summary>
/// One decree kind, whose options are the .cfg files in its own folder.
/// </summary>
internal sealed class TimedDecree
{
	private List<DecreeOption> _options = new List<DecreeOption>();

	/// <summary>
	/// Last write time (UTC) per file path, used to tell whether a reload is needed.
	/// </summary>
	private Dictionary<string, DateTime> _stamps = new Dictionary<string, DateTime>();

	internal readonly string Id;

	internal readonly string DefaultCost;

	internal readonly float DefaultMinutes;

	internal ConfigEntry<bool> CE_Enabled = null!;

	/// <summary>
	/// Capitalises the first letter of Id; "harvest" becomes "Harvest".
	/// </summary>
	internal string FolderName
	{
		get
		{
			return char.ToUpperInvariant(Id[0]) + Id.Substring(1);
		}
	}

	internal string FolderPath => Path.Combine(RoKPaths.ConfigFolder, "Decrees", FolderName);

	/// <summary>
	/// Each read reloads on the server. A client gets the list as it was last set.
	/// </summary>
	internal List<DecreeOption> Options
	{
		get
		{
			Reload();
			return _options;
		}
	}

	/// <summary>
	/// Builds config text that Reload can parse. Minutes use the invariant culture so 1.5 is
	/// written "1.5" on every locale, and the harvest and grace ids get their own extra section.
	/// </summary>
	internal string CreateDefault(string name, string environment = "Clear", Heightmap.Biome biomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Mountain | Heightmap.Biome.Plains, bool removeMist = false)
	{
		string text = "[Decree]\nName = " + name + "\nCost = " + DefaultCost + "\nDurationMinutes = " + DefaultMinutes.ToString(CultureInfo.InvariantCulture) + "\nCooldownMinutes = 60\n";
		if (Id == "harvest")
		{
			text += "\n[Harvest]\nGrowthPercent = 50\n";
		}
		if (Id == "grace")
		{
			text = text + "\n[Weather]\nEnvironment = " + environment + "\nBiomes = " + biomes.ToString() + "\nRemoveMist = " + (removeMist ? "true" : "false") + "\n";
		}
		return text;
	}

	/// <summary>
	/// Creates the folder, writes defaults when it has no .cfg files, and reparses only when the
	/// file set or a timestamp changes. Each bad file is logged and left out.
	/// </summary>
	private void Reload()
	{
		if (!RoKNet.IsServer)
		{
			return;
		}
		try
		{
			Directory.CreateDirectory(FolderPath);
			string[] files = Directory.GetFiles(FolderPath, "*.cfg");
			if (files.Length == 0)
			{
				// Grace defaults are taken from EnvMan's environments, so they wait until EnvMan
				// exists; the EnvMan Awake patch calls this again.
				if (Id == "grace" && EnvMan.instance == null)
				{
					return;
				}
				string defaultName = ((Id == "peace") ? "King's Peace" : ((Id == "harvest") ? "Bountiful Harvest" : "Heaven's Grace"));
				File.WriteAllText(Path.Combine(FolderPath, "default.cfg"), CreateDefault(defaultName));
				if (Id == "grace")
				{
					DecreeWeather.CreateDefaults(FolderPath, this, EnvMan.instance);
				}
				files = Directory.GetFiles(FolderPath, "*.cfg");
			}
			// Sorting fixes the option order no matter how the directory lists its files.
			Array.Sort(files, StringComparer.OrdinalIgnoreCase);
			Dictionary<string, DateTime> stamps = new Dictionary<string, DateTime>();
			// A different count means a file was added or removed, even if no timestamp changed.
			bool changed = files.Length != _stamps.Count;
			foreach (string file in files)
			{
				DateTime stamp = File.GetLastWriteTimeUtc(file);
				stamps[file] = stamp;
				if (!_stamps.TryGetValue(file, out DateTime previous) || previous != stamp)
				{
					changed = true;
				}
			}
			if (!changed)
			{
				return;
			}
			List<DecreeOption> options = new List<DecreeOption>();
			foreach (string file in files)
			{
				try
				{
					// Nothing is saved, so missing keys are not written back into the user's file.
					ConfigFile config = new ConfigFile(file, saveOnInit: false)
					{
						SaveOnConfigSet = false
					};
					DecreeOption option = new DecreeOption
					{
						Id = Path.GetFileNameWithoutExtension(file).ToLowerInvariant(),
						Name = config.Bind("Decree", "Name", Path.GetFileNameWithoutExtension(file), "").Value.Trim(),
						Type = Array.IndexOf(DecreeRules.Timed, this),
						Cost = KingUpkeep.ParseCost(config.Bind("Decree", "Cost", DefaultCost, "").Value),
						Minutes = config.Bind("Decree", "DurationMinutes", DefaultMinutes, "").Value,
						CooldownMinutes = config.Bind("Decree", "CooldownMinutes", 60f, "").Value
					};
					if (Id == "harvest")
					{
						option.GrowthPercent = config.Bind("Harvest", "GrowthPercent", 50f, "").Value;
					}
					if (Id == "grace")
					{
						option.Environment = config.Bind("Weather", "Environment", "Clear", "").Value.Trim();
						option.Biomes = DecreeWeather.ParseBiomes(config.Bind("Weather", "Biomes", "Meadows,BlackForest,Mountain,Plains", "").Value);
						option.RemoveMist = config.Bind("Weather", "RemoveMist", defaultValue: false, "").Value;
						// A weather option needs at least one biome, plus either an environment or
						// mist removal with Mistlands in its biomes.
						if (option.Biomes == Heightmap.Biome.None || (option.Environment.Length == 0 && (!option.RemoveMist || (option.Biomes & Heightmap.Biome.Mistlands) == 0)))
						{
							throw new FormatException("Weather requires an environment or Mistlands mist removal, and non-Swamp biomes.");
						}
					}
					// Limits: duration at least 1 minute, cooldown at least 0, growth from 1 to
					// 100. Non-harvest options keep a growth of 50 and pass.
					if (option.Name.Length == 0 || !Finite(option.Minutes) || option.Minutes < 1f || !Finite(option.CooldownMinutes) || option.CooldownMinutes < 0f || !Finite(option.GrowthPercent) || option.GrowthPercent < 1f || option.GrowthPercent > 100f)
					{
						throw new FormatException("Invalid duration, cooldown or growth percentage.");
					}
					options.Add(option);
				}
				catch (Exception ex)
				{
					ReignOfKingsPlugin.Log.LogError("[Decree] Failed to load " + file + ": " + ex.Message);
				}
			}
			// The list and timestamps are swapped only after a full scan. If the outer try fails,
			// the previous options stay in use.
			_options = options;
			_stamps = stamps;
		}
		catch (Exception ex)
		{
			ReignOfKingsPlugin.Log.LogError("[Decree] Failed to load " + FolderPath + ": " + ex.Message);
		}
	}

	private static bool Finite(float value)
	{
		if (!float.IsNaN(value))
		{
			return !float.IsInfinity(value);
		}
		return false;
	}

	internal TimedDecree(string id, string defaultCost, float defaultMinutes)
	{
		Id = id;
		DefaultCost = defaultCost;
		DefaultMinutes = defaultMinutes;
	}

	internal bool Enabled => CE_Enabled.Value;

	/// <summary>
	/// Localisation token for the decree, for example "$rok_decree_peace".
	/// </summary>
	internal string Key => "$rok_decree_" + Id;
}

/// <summary>
/// Keeps track of which ParticleMist has had its emission turned off, so it can be turned back on.
/// </summary>
internal static class DecreeWeather
{
	private static ParticleMist? _mist;

	private static bool _suppressed;

	/// <summary>
	/// Emission state from before suppression, restored afterwards.
	/// </summary>
	private static bool _emission;

	/// <summary>
	/// Writes one file per non-Clear environment found in non-Swamp biomes, with the biomes where
	/// it appears OR'ed together. An environment listed for both Meadows and Plains gets both. A
	/// mist-removal file is also written.
	/// </summary>
	internal static void CreateDefaults(string folder, TimedDecree decree, EnvMan envMan)
	{
		Dictionary<string, Heightmap.Biome> biomesByEnvironment = new Dictionary<string, Heightmap.Biome>();
		foreach (BiomeEnvSetup entry in envMan.m_biomes)
		{
			if (entry.m_biome == Heightmap.Biome.Swamp)
			{
				continue;
			}
			foreach (EnvEntry environment in entry.m_environments)
			{
				if (environment.m_environment != "Clear" && envMan.GetEnv(environment.m_environment) != null)
				{
					biomesByEnvironment.TryGetValue(environment.m_environment, out Heightmap.Biome biomes);
					biomesByEnvironment[environment.m_environment] = biomes | entry.m_biome;
				}
			}
		}
		foreach (KeyValuePair<string, Heightmap.Biome> kv in biomesByEnvironment)
		{
			string safeName = kv.Key;
			// Replaces characters not allowed in file names with '_'.
			foreach (char invalid in Path.GetInvalidFileNameChars())
			{
				safeName = safeName.Replace(invalid, '_');
			}
			string text = decree.CreateDefault(kv.Key, kv.Key, kv.Value);
			File.WriteAllText(Path.Combine(folder, safeName + ".cfg"), text);
		}
		File.WriteAllText(Path.Combine(folder, "mist-removal.cfg"), decree.CreateDefault("Mistlands Mist Removal", "", Heightmap.Biome.Mistlands, removeMist: true));
	}

	/// <summary>
	/// Parses a comma-separated list of biome names, ignoring case. An empty or unknown name, or a
	/// number that is not a defined value, throws. Swamp is removed, so "Meadows, Swamp" gives
	/// Meadows.
	/// </summary>
	internal static Heightmap.Biome ParseBiomes(string value)
	{
		Heightmap.Biome mask = Heightmap.Biome.None;
		foreach (string name in value.Split(','))
		{
			if (!Enum.TryParse(name.Trim(), ignoreCase: true, out Heightmap.Biome biome) || !Enum.IsDefined(typeof(Heightmap.Biome), biome))
			{
				throw new FormatException("Unknown weather biome: " + name);
			}
			mask |= biome;
		}
		return mask & ~Heightmap.Biome.Swamp;
	}

	internal static void Reset()
	{
		// Restores emission only if this code had turned it off.
		if (_suppressed && _mist != null && _mist.m_ps != null)
		{
			ParticleSystem.EmissionModule emission = _mist.m_ps.emission;
			emission.enabled = _emission;
		}
		_mist = null;
		_suppressed = false;
	}

	/// <summary>
	/// Acts only when the wanted state differs from _suppressed. A new mist instance first has the
	/// old one restored.
	/// </summary>
	internal static void ApplyMist(ParticleMist mist)
	{
		if (mist == null || mist.m_ps == null)
		{
			return;
		}
		if (_mist != mist)
		{
			Reset();
			_mist = mist;
		}
		bool remove = DecreeClient.RemoveMist;
		if (remove == _suppressed)
		{
			return;
		}
		ParticleSystem.EmissionModule emission = mist.m_ps.emission;
		if (remove)
		{
			// Saves the current emission setting before disabling it, then clears particles
			// already shown.
			_emission = emission.enabled;
			emission.enabled = false;
			mist.m_ps.Clear();
			mist.m_haveActiveMist = false;
		}
		else
		{
			emission.enabled = _emission;
		}
		_suppressed = remove;
	}
}

[HarmonyPatch(typeof(EnvMan), "Awake")]
internal static class EnvMan_Awake_Weather
{
	/// <summary>
	/// Reads Options on the server once EnvMan exists, so grace defaults can be written from its
	/// environments.
	/// </summary>
	private static void Postfix()
	{
		if (RoKNet.IsServer)
		{
			_ = DecreeRules.Weather.Options;
		}
	}
}

[HarmonyPatch(typeof(EnvMan), "GetAvailableEnvironments")]
internal static class EnvMan_GetAvailableEnvironments_Weather
{
	[HarmonyPostfix]
	private static void Postfix(EnvMan __instance, BiomeSector biome, List<EnvEntry> __result)
	{
		// Overrides only for biomes in the decree's mask, never Swamp, and only with a named
		// environment. A name EnvMan cannot find leaves the list as it is.
		if (!(DecreeClient.WeatherActive && __result != null && biome.Biome != Heightmap.Biome.Swamp && (DecreeClient.WeatherBiomes & biome.Biome) != 0) || string.IsNullOrEmpty(DecreeClient.WeatherEnvironment))
		{
			return;
		}
		EnvSetup env = __instance.GetEnv(DecreeClient.WeatherEnvironment);
		if (env != null)
		{
			// A single entry with weight 1 makes the decree's environment the only choice.
			__result.Clear();
			__result.Add(new EnvEntry
			{
				m_environment = env.m_name,
				m_env = env,
				m_weight = 1f
			});
		}
	}
}

[HarmonyPatch(typeof(ParticleMist), "Awake")]
internal static class ParticleMist_Awake_Weather
{
	private static void Postfix(ParticleMist __instance)
	{
		// A newly created mist instance takes on the current removal state.
		DecreeWeather.ApplyMist(__instance);
	}
}

[HarmonyPatch(typeof(ParticleMist), "IsInMist")]
internal static class ParticleMist_IsInMist_Weather
{
	/// <summary>
	/// Reports no mist while removal is on.
	/// </summary>
	private static bool Prefix(ref bool __result)
	{
		if (!DecreeClient.RemoveMist)
		{
			return true;
		}
		__result = false;
		return false;
	}
}

[HarmonyPatch(typeof(ParticleMist), "IsMistBlocked")]
internal static class ParticleMist_IsMistBlocked_Weather
{
	/// <summary>
	/// Reports the mist as not blocked while removal is on, skipping the original check.
	/// </summary>
	private static bool Prefix(ref bool __result)
	{
		if (!DecreeClient.RemoveMist)
		{
			return true;
		}
		__result = false;
		return false;
	}
}

/// <summary>
/// A drop-bonus choice as sent to clients. Percents holds one value per drop category.
/// </summary>
internal sealed class DropBonus
{
	internal float Minutes;

	internal float CooldownMinutes;

	internal float NextTime;

	internal string Id = "";

	internal string Name = "";

	internal List<KeyValuePair<string, int>> Cost = new List<KeyValuePair<string, int>>();

	internal float[] Percents = new float[4];
}
