/*
 * Holds the server's decree settings: the drop bonus switch and the three timed decrees.
 * AnyEnabled is true when any one of them is switched on.
 */
using BepInEx.Configuration;

namespace ReignOfKings
{
    internal static class DecreeRules
    {
        /// <summary>
        /// Must be assigned before DropBonusEnabled or AnyEnabled is read, because both dereference
        /// it.
        /// </summary>
        internal static ConfigEntry<bool> CE_DropBonusEnabled = null;

        internal static readonly TimedDecree Peace = new TimedDecree("peace", "Coins:300", 30f);
        internal static readonly TimedDecree Harvest = new TimedDecree("harvest", "Coins:300", 60f);
        internal static readonly TimedDecree Weather = new TimedDecree("grace", "Coins:200", 30f);

        /// <summary>
        /// Order matters: DecreeServer.Timed picks a decree by its index here, and the state packet
        /// lists the decrees in this order.
        /// </summary>
        internal static readonly TimedDecree[] Timed = new TimedDecree[] { Peace, Harvest, Weather };

        internal static bool DropBonusEnabled { get { return CE_DropBonusEnabled.Value; } }
        internal static bool AnyEnabled
        {
            get
            {
                if (DropBonusEnabled) return true;
                foreach (TimedDecree d in Timed) if (d.Enabled) return true;
                return false;
            }
        }
    }
}
