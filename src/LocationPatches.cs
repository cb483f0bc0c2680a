using HarmonyLib;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>Applies the configured castle placement before the locations are set up,
    /// then prepares the castle's barrier.</summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SetupLocations))]
    internal static class ZoneSystem_SetupLocations_Config
    {
        /// <summary>
        /// Runs first so the zone locations are built from the current config.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        private static void Prefix() => CastleLocation.ApplyConfig();

        [HarmonyPostfix]
        private static void Postfix(ZoneSystem __instance) => CastleLocation.PrepareBarrier(__instance);
    }

    /// <summary>Registers the castle's map icon: the bundled marker, or else the Black
    /// Forest vendor's.</summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Awake))]
    internal static class Minimap_Awake_CastleIcon
    {
        /// <summary>
        /// Low priority lets other postfixes add their icons first; with no icon found, nothing is
        /// added and the castle shows without a marker.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        [HarmonyPostfix]
        private static void Postfix(Minimap __instance)
        {
            Sprite? icon = CastleLocation.FindIcon(__instance);
            if (icon == null) return;
            __instance.m_locationIcons.Add(new Minimap.LocationSpriteData
            {
                m_name = "QUALETRO_Location_ReignOfKings",
                m_icon = icon
            });
        }
    }

    /// <summary>
    /// Every placed instance of the castle gets its throne, duel stone and treasury
    /// chest components.
    /// </summary>
    [HarmonyPatch(typeof(Location), nameof(Location.Awake))]
    internal static class Location_Awake_Attach
    {
        [HarmonyPostfix]
        private static void Postfix(Location __instance)
        {
            // Prefix match, so copies whose names carry a suffix are still recognised.
            if (!__instance.name.StartsWith("QUALETRO_Location_ReignOfKings")) return;
            Transform? throne = __instance.transform.Find("Trono");
            // Each component is added only if missing, so a repeated Awake never doubles it.
            if (throne != null && throne.GetComponent<KingThrone>() == null)
                throne.gameObject.AddComponent<KingThrone>();
            Transform? stone = __instance.transform.Find("Duel_Stone");
            if (stone != null && stone.GetComponent<DuelStone>() == null)
                stone.gameObject.AddComponent<DuelStone>();
            Transform? treasury = __instance.transform.Find("TesouroReal");
            if (treasury != null && treasury.GetComponent<TreasuryChest>() == null)
                treasury.gameObject.AddComponent<TreasuryChest>();
        }
    }
}
