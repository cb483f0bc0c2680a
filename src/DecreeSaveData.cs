/*
 * Persisted decree state that DecreeServer loads, changes and saves. Tick values come from
 * RoKTime, and a 0 or missing key means nothing is running.
 */
using System.Collections.Generic;

namespace ReignOfKings
{
    public class DecreeSaveData
    {
        public long DropEndTicks { get; set; }
        public string DropId { get; set; } = "";
        public string DropName { get; set; } = "";
        /// <summary>
        /// One slot per DropCategory, indexed from Trees at 0 through Pickables at 3.
        /// </summary>
        public float[] DropPercents { get; set; } = new float[4];
        public Dictionary<string, long> DropCooldowns { get; set; } = new Dictionary<string, long>();
        public Dictionary<string, string> ActiveIds { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> ActiveNames { get; set; } = new Dictionary<string, string>();
        public float HarvestGrowthPercent { get; set; } = 50f;
        public string WeatherEnvironment { get; set; } = "";
        public int WeatherBiomes { get; set; }
        public bool WeatherRemoveMist { get; set; }
        public Dictionary<string, long> EndTicks { get; set; } = new Dictionary<string, long>();
        /// <summary>
        /// Cooldown ends keyed by decree id, a slash and option id, so each option cools down on
        /// its own.
        /// </summary>
        public Dictionary<string, long> NextTicks { get; set; } = new Dictionary<string, long>();
    }
}
