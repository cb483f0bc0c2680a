/*
 * Loads a fixed list of effect and sound prefabs from the asset bundle, points their materials at
 * the game's own shaders, and adds them to ZNetScene so they can be spawned by name like game
 * prefabs. RegisterEffects drives the flow: AddAsset collects what loads, NeededShaders gathers
 * the prefix-stripped shader names, GameShaders scans the scene's existing prefabs once for
 * matching shaders, then FixShaders and Register run per effect. Nested classes hold the name
 * constants used for icons, the treasure crate, sounds, the bundle and the location.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ReignOfKings
{
    internal static class RoKAssets
    {
        /// <summary>
        /// Prefab names loaded from the bundle; a name that isn't in the bundle is logged and
        /// skipped, not fatal. The last two entries are the same names as Sounds.KingConquest and
        /// Sounds.FinishDuel.
        /// </summary>
        private static readonly string[] Effects = new string[]
		{
			"vfx_king_place_wood_wall",
			"sfx_king_build_hammer_wood",
			"sfx_king_wood_destroyed",
			"vfx_king_saw_dust",
			"sfx_king_door_open",
			"sfx_king_door_close",
			"vfx_king_place_wood_pole",
			"sfx_king_build_hammer_default",
			"vfx_king_fire_add_fuel",
			"sfx_king_fire_add_fuel",
			"vfx_king_fire_work_surtling_core",
			"vfx_king_fire_work_black_core",
			"vfx_king_firework_rocket",
			"sfx_king_firework_explode",
			"vfx_king_firework_rocket_blue",
			"vfx_king_firework_rocket_cyan",
			"vfx_king_firework_rocket_green",
			"vfx_king_firework_rocket_purple",
			"vfx_king_firework_rocket_red",
			"vfx_king_firework_rocket_yellow",
			"vfx_king_fire_work_thunder_stone",
			"fx_king_cinder_fire_burn",
			"fx_king_house_fire",
			"sfx_king_build_cultivator",
			"fx_king_smoke_ball_turbulent",
			"vfx_king_place_mud_road",
			"fx_king_cinder_hit",
			"fx_king_fire",
			"fx_king_burn",
			"fx_king_cinder",
			"sfx_king_metal_blocked",
			"vfx_king_hit_sparks",
			"fx_king_smoke_ball",
			"fx_king_jute_carpet_red_destruction",
			"sfx_king_fire_loop",
			"vfx_king_fire_pit_high",
			"vfx_king_fire_pit_low",
			"sfx_king_conquest",
			"sfx_king_finish_duel"
		};

		private const string EffectShaderPrefix = "CALDEBEX/Effects/";

		internal static void RegisterEffects(ZNetScene scene)
		{
			AssetBundle bundle = CastleLocation.Bundle;
			// With no bundle nothing is loaded or registered and no warning is written.
			if (bundle != null)
			{
				List<GameObject> effects = new List<GameObject>();
				foreach (string name in Effects)
				{
					AddAsset(bundle, name, effects);
				}
				// The treasure crate is loaded alongside the effects so it gets the same shader
				// fix and scene registration.
				AddAsset(bundle, Prefabs.TreasureCrate, effects);
				// Shaders are collected once for all effects, so the scene's prefabs are scanned a
				// single time rather than once per effect.
				Dictionary<string, Shader> shaders = GameShaders(scene, NeededShaders(effects));
				foreach (GameObject effect in effects)
				{
					FixShaders(effect, shaders);
					Register(scene, effect);
				}
			}
		}

		private static void AddAsset(AssetBundle bundle, string name, List<GameObject> assets)
		{
			GameObject asset = bundle.LoadAsset<GameObject>(name);
			if (asset != null)
			{
				assets.Add(asset);
			}
			else
			{
				ReignOfKingsPlugin.Log.LogWarning("[Effects] Prefab not found in bundle: " + name);
			}
		}

		private static string ShaderName(Material material)
		{
			string name = material.shader.name;
			// Bundle shaders carry this prefix; removing it gives the name the game shader goes
			// by, e.g. "CALDEBEX/Effects/X" becomes "X".
			return name.StartsWith(EffectShaderPrefix, StringComparison.Ordinal) ? name.Substring(EffectShaderPrefix.Length) : name;
		}

		/// <summary>
		/// Returns the distinct stripped shader names used by any material on any renderer of the
		/// assets, inactive children included; null material slots are skipped.
		/// </summary>
		private static HashSet<string> NeededShaders(List<GameObject> assets)
		{
			HashSet<string> names = new HashSet<string>();
			foreach (GameObject asset in assets)
			{
				Renderer[] renderers = asset.GetComponentsInChildren<Renderer>(true);
				foreach (Renderer renderer in renderers)
				{
					foreach (Material material in renderer.sharedMaterials)
					{
						if (material != null && material.shader != null)
						{
							names.Add(ShaderName(material));
						}
					}
				}
			}
			return names;
		}

		/// <summary>
		/// Maps each needed name to the first game shader found with exactly that name, searching
		/// networked prefabs before non-networked ones. Names absent from the scene are simply
		/// missing from the result.
		/// </summary>
		private static Dictionary<string, Shader> GameShaders(ZNetScene scene, HashSet<string> needed)
		{
			Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
			List<List<GameObject>> lists = new List<List<GameObject>>
			{
				scene.m_prefabs,
				scene.m_nonNetViewPrefabs
			};
			foreach (List<GameObject> list in lists)
			{
				foreach (GameObject prefab in list)
				{
					// Stops scanning once every needed name has a shader; with an empty set this
					// holds at once and an empty map is returned.
					if (shaders.Count == needed.Count)
					{
						return shaders;
					}
					Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
					foreach (Renderer renderer in renderers)
					{
						foreach (Material material in renderer.sharedMaterials)
						{
							if (material != null && material.shader != null)
							{
								string name = material.shader.name;
								if (needed.Contains(name) && !shaders.ContainsKey(name))
								{
									shaders.Add(name, material.shader);
								}
							}
						}
					}
				}
			}
			return shaders;
		}

		private static void FixShaders(GameObject effect, Dictionary<string, Shader> shaders)
		{
			Renderer[] renderers = effect.GetComponentsInChildren<Renderer>(true);
			foreach (Renderer renderer in renderers)
			{
				foreach (Material material in renderer.sharedMaterials)
				{
					if (material != null && material.shader != null)
					{
						string shaderName = ShaderName(material);
						// A shader taken from a game prefab wins; otherwise Shader.Find looks it
						// up by name, and if both fail the material keeps its bundle shader.
						Shader shader = shaders.TryGetValue(shaderName, out Shader gameShader) ? gameShader : Shader.Find(shaderName);
						if (shader != null)
						{
							material.shader = shader;
						}
						else
						{
							ReignOfKingsPlugin.Log.LogWarning("[Effects] Shader not found: " + shaderName);
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds the effect under the stable hash of its name. If the hash already maps to the same
		/// object nothing changes, so running registration twice is harmless; a different object is
		/// left in place and only a warning is logged.
		/// </summary>
		private static void Register(ZNetScene scene, GameObject effect)
		{
			int hash = effect.name.GetStableHashCode();
			if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject existing))
			{
				if (existing != effect)
				{
					ReignOfKingsPlugin.Log.LogWarning("[Effects] Prefab name collision: " + effect.name);
				}
			}
			else
			{
				// Objects with a ZNetView go in the networked prefab list, all others in the
				// non-networked list, the same two lists GameShaders reads.
				if (effect.GetComponent<ZNetView>() != null)
				{
					scene.m_prefabs.Add(effect);
				}
				else
				{
					scene.m_nonNetViewPrefabs.Add(effect);
				}
				// Lookups by name hash go through this map, so the effect becomes findable by name
				// only once this entry exists.
				scene.m_namedPrefabs.Add(hash, effect);
			}
		}

		internal static class Icons
		{
			internal const string Throne = "ico_reign_of_kings_throne";

			internal const string Tax = "ico_reign_of_kings_tax";

			internal const string Menu = "ico_reign_of_kings_menu";

			internal const string Majesty = "ico_reign_of_kings_buff";

			internal const string Aura = "ico_reign_of_kings_buff_guild";

			internal const string Vigor = "ico_reign_of_kings_vigor";

			internal const string Abundance = "ico_king_effect_weigth";

			internal const string Guard = "ico_king_effect_protect";

			internal const string Swiftness = "ico_king_effect_speed";

			internal const string Wisdom = "ico_king_effect_skill";

			internal const string Balm = "ico_king_effect_health";

			internal const string Eitr = "ico_king_effect_eitr";

			internal const string Treasure = "ico_reign_of_kings_treasure";
		}

		internal static class Prefabs
		{
			internal const string TreasureCrate = "RDR_RoyalTreasure";
		}

		internal static class Sounds
		{
			internal const string KingConquest = "sfx_king_conquest";

			internal const string FinishDuel = "sfx_king_finish_duel";
		}

		internal const string Bundle = "rd_reing";

		internal const string Location = "RDR_Location_ReignOfKings";
    }
}
