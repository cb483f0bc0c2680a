/*
 * Defines the data for a chronicle of reigns. Each entry records one reign's start and end as
 * world-clock ticks and as game days, with a reason key and who caused it. ChronicleRules holds
 * the enable switch, the reason key prefix and the current game day.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ReignOfKings
{
    // One reign. Times are world-clock ticks.
    public class ChronicleEntry
    {
        public string King { get; set; } = "";
        public string Guild { get; set; } = "";
        public long StartTicks { get; set; }
        public long EndTicks { get; set; }
        public int StartDay { get; set; }
        public int EndDay { get; set; }
        public string Reason { get; set; } = "";  // a $rok_dethrone_* key
        public string By { get; set; } = "";
    }

    public class ChronicleFile
    {
        public List<ChronicleEntry> Reigns { get; set; } = new List<ChronicleEntry>();
    }

    internal static class ChronicleRules
    {
        internal static ConfigEntry<bool> CE_Enabled;
        internal static bool Enabled => CE_Enabled.Value;

        internal const string ReasonPrefix = "$rok_dethrone_";

        /// <summary>
        /// Falls back to day 0 while EnvMan has no instance.
        /// </summary>
        internal static int GameDay => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
    }
}
