using System;
using HarmonyLib;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>Aligns the decoration materials and registers the mod's effects once the
    /// scene's prefabs are known.</summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetScene_Awake_DecorationMaterials
    {
        /// <summary>
        /// Runs last so the other postfixes on this method have already finished when the scene's
        /// prefabs are read.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyPostfix]
        private static void Postfix(ZNetScene __instance)
        {
            CastleLocation.PrepareDecorationMaterials(__instance);
            RoKAssets.RegisterEffects(__instance);
        }
    }

    /// <summary>The Iron Firepit is the realm's Royal Fire: it needs no fuel and cannot be
    /// put out, regardless of rain or cover.</summary>
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.CheckEnv))]
    internal static class Fireplace_CheckEnv_RoyalFire
    {
        [HarmonyPostfix]
        private static void Postfix(Fireplace __instance)
        {
            // Matches every placed copy of the iron fire pit decoration by its name prefix.
            if (!__instance.name.StartsWith("QUALETRO_ReignOfKings_Decor_fire_pit_iron_", StringComparison.Ordinal)) return;
            __instance.m_infiniteFuel = true;
            __instance.m_canRefill = false;
            __instance.m_canTurnOff = false;
            __instance.m_checkWaterLevel = false;
            // Cleared after CheckEnv ran, so rain or a roof over the pit never counts.
            __instance.m_blocked = false;
            __instance.m_wet = false;
        }
    }

    /// <summary>The royal fire counts as burning whenever its network view is valid,
    /// whatever its fuel or the weather.</summary>
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.IsBurning))]
    internal static class Fireplace_IsBurning_RoyalFire
    {
        [HarmonyPrefix]
        private static bool Prefix(Fireplace __instance, ref bool __result)
        {
            if (!__instance.name.StartsWith("QUALETRO_ReignOfKings_Decor_fire_pit_iron_", StringComparison.Ordinal)) return true;
            // Skips the original check entirely; without a valid network view the fire reports as
            // not burning.
            __result = __instance.m_nview != null && __instance.m_nview.IsValid();
            return false;
        }
    }
}
