/*
 * Registers the kingdom's status effects into ObjectDB after it wakes and after it copies another
 * database, through two Harmony postfixes that call the same method.
 */
using HarmonyLib;
using UnityEngine;

namespace ReignOfKings {
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDB_Awake_StatusEffects {
        private static void Postfix(ObjectDB __instance) => RoKStatusEffects.Register(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDB_CopyOtherDB_StatusEffects {
        private static void Postfix(ObjectDB __instance) => RoKStatusEffects.Register(__instance);
    }

    /// Registers the kingdom's status effects in the given ObjectDB.
    internal static class RoKStatusEffects {
        /// <summary>
        /// Runs on each patched call, so each registrar can see the same ObjectDB more than once.
        /// </summary>
        internal static void Register(ObjectDB db) {
            TaxStatus.Register(db);
            KingPerks.Register(db);
            TreasuryBlessings.Register(db);
        }
    }
}
