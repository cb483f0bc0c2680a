/*
 * Holds the persisted record of the current king and the cooldowns. KingData loads it from the
 * database only after a world exists, then keeps it until Reset; before that it uses an empty
 * default. Save writes only after a successful load. Expired cooldowns are pruned on every load
 * and save. Times are absolute tick values compared with RoKTime.Now.
 */
using System;
using System.Collections.Generic;

namespace ReignOfKings
{
    public class KingSaveData
    {
        public string KingId { get; set; } = "";

        public string KingName { get; set; } = "";

        public long ReignStartTicks { get; set; }

        public int ReignStartDay { get; set; }

        public float TaxPercent { get; set; } = -1f;

        public int LastUpkeepDay { get; set; } = -1;

        public bool AdminCrowned { get; set; }

        public long LastSeenTicks { get; set; }

        /// <summary>
        /// Unlike CooldownUntilTicks, this map is not pruned by PruneCooldowns.
        /// </summary>
        public Dictionary<string, long> DuelCooldownUntilTicks { get; set; } = new Dictionary<string, long>();

        public long NextDuelTicks { get; set; }

        public long NextRevoltTicks { get; set; }

        public Dictionary<string, long> CooldownUntilTicks { get; set; } = new Dictionary<string, long>();
    }

    internal static class KingData
    {
        private const string Tag = "King";

        private static bool _loaded;

        internal static KingSaveData Current = new KingSaveData();

        internal static bool Loaded => _loaded;

        internal static string Path => _loaded ? RoKPaths.DatabaseFile : "";

        /// <summary>
        /// An empty KingId means the throne is vacant, whatever the other fields hold.
        /// </summary>
        internal static bool HasKing => Current.KingId.Length > 0;

        internal static void Reset()
        {
            Current = new KingSaveData();
            _loaded = false;
        }

        internal static bool TryLoad()
        {
            if (_loaded)
                return true;
            if (ZNet.m_world == null)
                return false;
            KingSaveData loaded = RoKDatabase.Load<KingSaveData>("king", Tag);
            if (loaded == null)
            {
                _loaded = false;
                return false;
            }
            _loaded = true;
            Current = loaded;
            // Stored data without these maps gets empty ones, so lookups never meet null.
            if (Current.CooldownUntilTicks == null)
            {
                Current.CooldownUntilTicks = new Dictionary<string, long>();
            }
            if (Current.DuelCooldownUntilTicks == null)
            {
                Current.DuelCooldownUntilTicks = new Dictionary<string, long>();
            }
            PruneCooldowns();
            return true;
        }

        internal static void Save()
        {
            // Skipping the save before a load keeps the empty default from overwriting stored
            // data.
            if (!_loaded)
                return;
            PruneCooldowns();
            RoKDatabase.Save<KingSaveData>("king", Current, Tag);
        }

        internal static double CooldownRemaining(string id)
        {
            if (!Current.CooldownUntilTicks.TryGetValue(id, out var until))
                return 0.0;
            // Cooldowns are stored as absolute ticks. Dividing by TicksPerSecond turns ticks into
            // seconds, e.g. 3E+08 ticks left is 30 s.
            return Math.Max(0.0, (until - RoKTime.Now) / (double)TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// Elapsed reign time in seconds; for example, a start 6E+09 ticks before now gives 600 s.
        /// </summary>
        internal static double ReignSeconds => HasKing ? ((RoKTime.Now - Current.ReignStartTicks) / (double)TimeSpan.TicksPerSecond) : 0.0;

        private static void PruneCooldowns()
        {
            long now = RoKTime.Now;
            // Expired keys are collected first because removing from a Dictionary while
            // enumerating it throws. An entry whose time equals now counts as expired.
            List<string> expired = new List<string>();
            foreach (KeyValuePair<string, long> kv in Current.CooldownUntilTicks)
            {
                if (kv.Value <= now)
                    expired.Add(kv.Key);
            }
            foreach (string id in expired)
                Current.CooldownUntilTicks.Remove(id);
        }
    }
}
