/*
 * Resets all session state whenever a new ZNet wakes: the database connection is closed and each
 * subsystem's static state is cleared before the role is logged and, on a server, the rule tables
 * are touched.
 */
using System;
using System.Linq;
using HarmonyLib;
using LiteDB;
using UnityEngine;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.Audio;

namespace ReignOfKings
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_Reset
    {
        private static void Postfix()
        {
            // Closing first drops any connection left from the previous session, so the next Open
            // builds a new one.
            RoKDatabase.Close();
            CastleState.Reset();
            KingServer.Reset();
            KingClient.Reset();
            TaxVault.Reset();
            TaxCollector.Reset();
            TreasuryClient.Reset();
            TreasuryMenu.Close();
            RealmServer.Reset();
            CastleHitAlert.Reset();
            CastleHitAlert.Register();
            RealmClient.Reset();
            RealmMenu.Close();
            RoKGuilds.Reset();
            RoyalBuilding.Reset();
            KingPerks.Reset();
            HuntServer.Reset();
            HuntClient.Reset();
            ChronicleServer.Reset();
            ChronicleClient.Reset();
            DecreeServer.Reset();
            DecreeClient.Reset();
            RoKGuilds.RegisterAchievements();
            RoKNet.LogRole(RoKNet.IsServer);
            if (RoKNet.IsServer)
            {
                // Reading these properties on a server makes their getters run at session start
                // rather than at first use; GC.KeepAlive does nothing else with the value.
                GC.KeepAlive(HuntPrizes.All);
                GC.KeepAlive(DropBonuses.All);
                GC.KeepAlive(TreasuryBlessings.All);
                foreach (TimedDecree decree in DecreeRules.Timed)
                {
                    GC.KeepAlive(decree.Options);
                }
            }
            WebhookRules.EnsureLoaded();
        }
    }
}
