/*
 * Harmony patch on CharacterDrop.GenerateDropList that withholds the royal tax from creature
 * drops. The prefix opens a tax context for the player who landed the last hit. The postfix then
 * shrinks or removes each drop by the amount TaxCollector retains. The finalizer closes the
 * context after the call, even when the call throws.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>Retains the royal tax from the drops of creatures killed by a player.</summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class CharacterDrop_GenerateDropList_Tax
    {
        private static void Prefix(CharacterDrop __instance) =>
            TaxContext.Enter(__instance.m_character?.m_lastHit?.GetAttacker() as Player, DropCategory.Creatures);

        private static void Finalizer() => TaxContext.Exit();

        /// <summary>
        /// Runs after other postfixes, so it taxes the list as they left it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ref List<KeyValuePair<GameObject, int>> __result)
        {
            // An empty list or a zero rate leaves the drops untouched.
            if (__result.Count == 0 || TaxContext.Rate <= 0f) return;
            // Walks backwards so that RemoveAt does not shift entries not yet visited.
            for (int i = __result.Count - 1; i >= 0; i--)
            {
                KeyValuePair<GameObject, int> drop = __result[i];
                if (drop.Key == null) continue;
                int taken = TaxCollector.Retain(drop.Key.name, drop.Value, TaxContext.PlayerId, TaxContext.Rate);
                if (taken <= 0) continue;
                // For example, a drop of 10 with 3 retained keeps 7, and 10 retained removes the
                // entry.
                int left = drop.Value - taken;
                if (left <= 0) __result.RemoveAt(i);
                else __result[i] = new KeyValuePair<GameObject, int>(drop.Key, left);
            }
        }
    }
}
