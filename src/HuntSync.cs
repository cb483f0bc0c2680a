/*
 * Reports a find when the local player is granted access to a hunt chest, and defines the
 * HuntPrize record that prize files are parsed into.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ReignOfKings
{
    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    internal static class Container_RPC_OpenResponse_HuntCrate
    {
        /// <summary>
        /// Runs after the game's open response. A denied open sends nothing, and the server still
        /// re-checks any report.
        /// </summary>
        private static void Postfix(Container __instance, bool granted)
        {
            if (granted && Player.m_localPlayer != null && HuntCrate.Is(__instance))
                HuntClient.ReportFound();
        }
    }

    /// <summary>
    /// Cost and Items hold name and amount pairs from KingUpkeep.ParseCost.
    /// </summary>
    internal sealed class HuntPrize
    {
        internal string Name = "";
        internal string Biomes = "";
        internal List<KeyValuePair<string, int>> Cost = new List<KeyValuePair<string, int>>();
        internal float Minutes;
        internal List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>();
        internal float CooldownMinutes;
    }
}
