/*
 * Charges the crown a recurring cost from the tax vault for each in-game day that passes, and
 * dethrones a king who can't pay. Tick compares today's day number with the last day paid, then
 * pays one cycle per elapsed day or dethrones on the first cycle the vault can't cover. Between
 * day changes it warns the online king of a shortfall, at most once every 30 seconds. The cost is
 * parsed from configuration again on each read.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    ///     Periodic tax the crown must pay out of the King's Treasury. Evaluated on each
    ///     in-game day change. A king who can't keep all owed cycles is dethroned and the
    ///     crown becomes vacant.
    /// </summary>
    internal static class KingUpkeep
    {
        internal static bool Enabled { get { return ReignOfKingsPlugin.CE_Upkeep_Enabled.Value; } }
        internal static List<KeyValuePair<string, int>> Cost { get { return ParseCost(ReignOfKingsPlugin.CE_Upkeep_Cost.Value); } }
        const float WarningSeconds = 30f;
        /// <summary>
        /// Starting at minus the interval means the first check passes at once, since Time.time -
        /// (-30) is at least 30 at startup.
        /// </summary>
        static float _lastWarning = -WarningSeconds;

        /// <summary>
        /// Reads comma-separated "prefab:amount" pairs. It skips malformed pairs, amounts of zero
        /// or less, and empty names, and it sums duplicates: "Wood:5, Stone:2,Wood:3" gives Wood 8
        /// and Stone 2. The checked sum throws OverflowException past int.MaxValue.
        /// </summary>
        internal static List<KeyValuePair<string, int>> ParseCost(string value)
        {
            Dictionary<string, int> costs = new Dictionary<string, int>();
            foreach (string part in value.Split(','))
            {
                string[] pair = part.Split(':');
                if (pair.Length != 2) continue;
                if (!int.TryParse(pair[1].Trim(), out int amount) || amount <= 0) continue;
                string prefab = pair[0].Trim();
                if (prefab.Length == 0) continue;
                costs.TryGetValue(prefab, out int current);
                costs[prefab] = checked(current + amount);
            }
            return new List<KeyValuePair<string, int>>(costs);
        }

        static void WarnIfShort()
        {
            if (Time.time - _lastWarning < WarningSeconds) return;
            if (TaxVault.Has(Cost)) return;
            KingRequester king = KingServer.FindOnline(KingData.Current.KingId);
            if (king == null) return;
            // The throttle is stamped only once a warning really goes out, so an offline king
            // doesn't use up the interval.
            _lastWarning = Time.time;
            List<string> costs = new List<string>();
            foreach (KeyValuePair<string, int> cost in Cost)
            {
                costs.Add(RoKItems.SharedName(cost.Key) + " " + cost.Value);
            }
            king.Message("$rok_upkeep_warning", string.Join(", ", costs));
        }

        internal static void Tick()
        {
            if (!Enabled || !KingData.HasKing || EnvMan.instance == null) return;
            // When the vault can't be loaded, this tick does nothing and the next one tries again.
            if (!TaxVault.EnsureLoaded()) return;

            KingSaveData data = KingData.Current;
            int today = EnvMan.instance.GetDay();
            // A negative day marks a reign whose upkeep clock hasn't started yet.
            if (data.LastUpkeepDay < 0)
            {
                // First evaluation: start the clock without charging.
                data.LastUpkeepDay = today;
                KingData.Save();
                return;
            }
            if (today <= data.LastUpkeepDay)
            {
                WarnIfShort();
                return;
            }

            List<KeyValuePair<string, int>> cost = Cost;
            // Each elapsed day is charged on its own. If the last day paid is 10 and today is 13,
            // three cycles run. The first cycle the vault can't cover dethrones the king and
            // returns without the save or announcement below.
            while (data.LastUpkeepDay < today)
            {
                if (!TaxVault.Has(cost))
                {
                    KingServer.Dethrone("$rok_dethrone_bankrupt");
                    return;
                }
                foreach (KeyValuePair<string, int> item in cost) TaxVault.Take(item.Key, item.Value);
                data.LastUpkeepDay++;
            }
            KingData.Save();
            KingServer.Announce("$rok_msg_upkeep_paid", data.KingName);
        }
    }
}
