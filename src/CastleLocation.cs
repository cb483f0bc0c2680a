/*
 * Registers the castle location from an asset bundle and gives it the configured biomes, distance
 * range and minimum altitude, both on the LocationManager entry and directly on a game
 * ZoneLocation. Register must run first, since it loads the bundle that every later method reads;
 * if registration throws, the location stays null and ApplyConfig does nothing. Once zone and
 * scene data exist, the same bundle is used again for three jobs: lending the barrier sphere a
 * stock forcefield shader, re-aligning decoration materials with their source prefabs, and
 * supplying the map icon.
 */
using System;
using BepInEx;
using HarmonyLib;
using LocationManager;
using Range = LocationManager.Range;
using SoftReferenceableAssets;
using UnityEngine;

namespace ReignOfKings
{
    internal static class CastleLocation
    {
        /// <summary>
        /// A stock location with two uses: its prefab supplies the forcefield shader, and its map
        /// icon stands in when the bundle has no throne sprite.
        /// </summary>
        internal const string FallbackIconLocation = "Vendor_BlackForest";
        /// <summary>
        /// GetStableHashCode gives the same value on every run, unlike string.GetHashCode, so the
        /// hash can be compared across sessions and peers.
        /// </summary>
        internal static readonly int PrefabHash = "QUALETRO_Location_ReignOfKings".GetStableHashCode();
        /// <summary>
        /// The lowest allowed terrain height, shared by both ApplyConfig overloads; the
        /// LocationManager overload pairs it with an upper bound of 1000.
        /// </summary>
        internal const float MinAltitude = 3f;

        /// <summary>
        /// Null until Register succeeds, and set back to null if registration fails; ApplyConfig
        /// tests this before touching the location.
        /// </summary>
        private static LocationManager.Location? _location;
        /// <summary>
        /// Assigned first in Register, so it stays set even if audio setup or location creation
        /// throws afterwards; the later methods test only this field.
        /// </summary>
        private static AssetBundle? _bundle;
        internal static AssetBundle? Bundle => _bundle;

        internal static void Register()
        {
            // A failure while loading the bundle, setting up audio or creating the location is
            // logged here and does not propagate out of Register.
            try
            {
                _bundle = PrefabManager.RegisterAssetBundle("rd_reing", "assets");
                RoKAudio.Initialize(_bundle);
                // Fixes the settings that never change: a single prioritised instance with its
                // area cleared, an icon shown once explored, and random rotation; biome, distance
                // and altitude are left to ApplyConfig so they can be re-read.
                _location = new LocationManager.Location(_bundle, "QUALETRO_Location_ReignOfKings")
                {
                    Count = 1,
                    Unique = true,
                    Prioritize = true,
                    ClearArea = true,
                    ShowMapIcon = ShowIcon.Explored,
                    Rotation = Rotation.Random,
                    SpawnArea = Heightmap.BiomeArea.Median
                };
                ApplyConfig();
            }
            catch (Exception ex)
            {
                ReignOfKingsPlugin.Log.LogError($"[Castle] Location not registered: {ex.Message}");
                _location = null;
            }
        }

        /// <summary>
        /// Re-reads the config onto the registered location; it runs at registration and again
        /// before each SetupLocations, so edited values are picked up on the next setup.
        /// </summary>
        internal static void ApplyConfig()
        {
            if (_location == null) return;
            _location.Biome = ParseBiomes(ReignOfKingsPlugin.CE_Castle_Biomes.Value);
            _location.SpawnDistance = new Range(
                ReignOfKingsPlugin.CE_Castle_MinDistance.Value,
                ReignOfKingsPlugin.CE_Castle_MaxDistance.Value);
            _location.SpawnAltitude = new Range(MinAltitude, 1000f);
        }

        /// <summary>
        /// Writes the same values straight onto an existing game zone location; unlike the other
        /// overload it has no null guard, so the caller must pass a real location.
        /// </summary>
        internal static void ApplyConfig(ZoneSystem.ZoneLocation zoneLocation)
        {
            zoneLocation.m_biome = ParseBiomes(ReignOfKingsPlugin.CE_Castle_Biomes.Value);
            zoneLocation.m_minDistance = ReignOfKingsPlugin.CE_Castle_MinDistance.Value;
            zoneLocation.m_maxDistance = ReignOfKingsPlugin.CE_Castle_MaxDistance.Value;
            zoneLocation.m_minAltitude = MinAltitude;
        }

        internal static bool IsCastle(ZoneSystem.ZoneLocation? zoneLocation)
            => zoneLocation != null && zoneLocation.m_prefabName == "QUALETRO_Location_ReignOfKings";

        /// <summary>
        /// Splits on commas, trims each entry, parses it case-insensitively and ORs the flags
        /// together; empty entries are skipped, and unknown names are logged and skipped. Example:
        /// "Meadows, blackforest,,Foo" gives Meadows|BlackForest plus one warning for Foo.
        /// </summary>
        private static Heightmap.Biome ParseBiomes(string value)
        {
            Heightmap.Biome biomes = 0;
            foreach (string raw in value.Split(','))
            {
                string name = raw.Trim();
                if (name.Length == 0) continue;
                if (Enum.TryParse(name, true, out Heightmap.Biome biome)) biomes |= biome;
                else ReignOfKingsPlugin.Log.LogWarning($"[Castle] Unknown biome: {name}");
            }
            // An empty or wholly unrecognised list yields Meadows rather than no biome at all.
            return biomes == 0 ? Heightmap.Biome.Meadows : biomes;
        }

        /// <summary>Gives the Haldor barrier sphere the shader of Valheim's forcefield so
        /// it takes on its shield look.</summary>
        internal static void PrepareBarrier(ZoneSystem zoneSystem)
        {
            if (_bundle == null) return;
            GameObject bundled = _bundle.LoadAsset<GameObject>("QUALETRO_Location_ReignOfKings");
            MeshRenderer? barrier = bundled.transform.Find("HaldorBarrier")?.GetComponent<MeshRenderer>();
            // The barrier ships disabled; an enabled renderer means an earlier call already
            // prepared it, so repeated setups skip the work, and a missing barrier is left alone.
            if (barrier == null || barrier.enabled) return;

            // Only the first location with the fallback name is examined: success returns from
            // inside the loop, and every other path breaks out to the warning.
            foreach (ZoneSystem.ZoneLocation location in zoneSystem.m_locations)
            {
                if (location.m_prefabName != FallbackIconLocation) continue;
                // The Load and Release pair brackets the read of Asset; the finally block releases
                // the prefab on all three paths: return, break and exception.
                location.m_prefab.Load();
                try
                {
                    GameObject source = location.m_prefab.Asset;
                    if (source == null) break;
                    foreach (MeshRenderer renderer in source.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (renderer.name != "ForceField") continue;
                        // The castle asset holds a reference to the source prefab, so the asset
                        // behind the borrowed shader stays referenced after the Release below.
                        ReferenceHolder holder = bundled.GetComponent<ReferenceHolder>()
                            ?? bundled.AddComponent<ReferenceHolder>();
                        holder.HoldReferenceTo(location.m_prefab);
                        // The bundled material is copied, keeping its textures and properties, and
                        // only the shader is swapped in; the bundle's own material is not
                        // modified.
                        Material material = new(barrier.sharedMaterial)
                        {
                            shader = renderer.sharedMaterial.shader
                        };
                        barrier.sharedMaterial = material;
                        barrier.enabled = true;
                        return;
                    }
                }
                finally
                {
                    location.m_prefab.Release();
                }
                break;
            }

            // Reached when there is no fallback location, its asset is missing, or it has no
            // ForceField renderer; the barrier renderer then stays disabled.
            ReignOfKingsPlugin.Log.LogWarning("[Castle] Haldor barrier material not found; monster protection remains active.");
        }

        /// <summary>
        /// Re-aligns each decoration copy's materials to those of its source prefab
        /// while keeping the copied textures.
        /// </summary>
        internal static void PrepareDecorationMaterials(ZNetScene scene)
        {
            if (_bundle == null) return;
            GameObject bundled = _bundle.LoadAsset<GameObject>("QUALETRO_Location_ReignOfKings");
            Transform? decoration = bundled.transform.Find("Decoration");
            if (decoration == null) return;

            // Children are named prefix + source prefab name + "_" + suffix;
            // "QUALETRO_ReignOfKings_Decor_fire_pit_iron_1" looks up "fire_pit_iron". A name with
            // no "_" after the prefix makes LastIndexOf return -1 and Substring throw.
            foreach (Transform stand in decoration)
            {
                if (!stand.name.StartsWith("QUALETRO_ReignOfKings_Decor_", StringComparison.Ordinal)) continue;
                string sourceName = stand.name.Substring("QUALETRO_ReignOfKings_Decor_".Length);
                sourceName = sourceName.Substring(0, sourceName.LastIndexOf('_'));
                GameObject? source = scene.GetPrefab(sourceName);
                if (source == null)
                {
                    ReignOfKingsPlugin.Log.LogWarning($"[Castle] Decoration source missing: {sourceName}");
                    continue;
                }

                // Each renderer's path relative to the stand finds its counterpart in the source
                // prefab: a child at "Base/Flame" looks up source "Base/Flame", and a renderer on
                // the stand itself has an empty path, which maps to the source root.
                foreach (Renderer copy in stand.GetComponentsInChildren<Renderer>(true))
                {
                    string path = "";
                    for (Transform current = copy.transform; current != stand; current = current.parent)
                        path = current.name + (path.Length == 0 ? "" : "/" + path);
                    Transform? matched = path.Length == 0 ? source.transform : source.transform.Find(path);
                    if (matched == null) continue;
                    Renderer? sourceRenderer = matched.GetComponent<Renderer>();
                    if (sourceRenderer == null) continue;

                    Material[] copies = copy.sharedMaterials;
                    Material[] originals = sourceRenderer.sharedMaterials;
                    // Only slots present on both sides are aligned; extra slots on either side are
                    // left as they are.
                    for (int index = 0; index < copies.Length && index < originals.Length; ++index)
                    {
                        if (copies[index] == null || originals[index] == null) continue;
                        // Shader, keywords, render queue and instancing come from the original,
                        // while textures and other properties of the copy stay.
                        copies[index].shader = originals[index].shader;
                        copies[index].shaderKeywords = originals[index].shaderKeywords;
                        copies[index].renderQueue = originals[index].renderQueue;
                        copies[index].enableInstancing = originals[index].enableInstancing;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no bundle was loaded.
        /// </summary>
        internal static Sprite? GetSprite(string name)
            => _bundle != null ? _bundle.LoadAsset<Sprite>(name) : null;

        /// <summary>The bundled throne map marker, else the stock Black Forest vendor
        /// icon.</summary>
        internal static Sprite? FindIcon(Minimap minimap)
        {
            // The bundled throne sprite is preferred; otherwise the first minimap icon registered
            // under the fallback location is used, and null means neither exists.
            Sprite? throne = _bundle != null
                ? _bundle.LoadAsset<Sprite>("ico_reign_of_kings_throne") : null;
            if (throne != null) return throne;

            foreach (Minimap.LocationSpriteData data in minimap.m_locationIcons)
            {
                if (data.m_name == FallbackIconLocation) return data.m_icon;
            }
            return null;
        }
    }
}
