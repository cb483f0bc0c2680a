/*
 * Holds the configured rules for duels and revolts as configuration entries and exposes them as
 * read-only properties. Each property reads its entry on every access, so a changed setting takes
 * effect at once, and every entry must be bound before its property is first read. Settings given
 * in minutes are turned into seconds. The duel fee string is parsed into item and amount pairs
 * with the same parser the upkeep cost uses.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ReignOfKings
{
    /// <summary>
    ///     Configured rules for duels and revolts.
    /// </summary>
    internal static class RealmRules
    {
        /// <summary>
        /// Each property below dereferences one of these entries directly.
        /// </summary>
        internal static ConfigEntry<bool> CE_Duel_Enabled;
        internal static ConfigEntry<float> CE_Duel_ArrivalSeconds;
        internal static ConfigEntry<float> CE_Duel_DurationSeconds;
        internal static ConfigEntry<float> CE_Duel_LoserCooldownMinutes;
        internal static ConfigEntry<float> CE_Duel_GlobalCooldownMinutes;
        internal static ConfigEntry<string> CE_Duel_Fee;
        internal static ConfigEntry<float> CE_Duel_OutOfAreaSeconds;
        internal static ConfigEntry<bool> CE_Revolt_Enabled;
        internal static ConfigEntry<float> CE_Revolt_VotePercent;
        internal static ConfigEntry<int> CE_Revolt_MinPlayers;
        internal static ConfigEntry<float> CE_Revolt_DurationMinutes;
        internal static ConfigEntry<float> CE_Revolt_CooldownMinutes;

        internal static bool DuelEnabled { get { return CE_Duel_Enabled.Value; } }
        internal static float ArrivalSeconds { get { return CE_Duel_ArrivalSeconds.Value; } }
        internal static float DuelSeconds { get { return CE_Duel_DurationSeconds.Value; } }
        /// <summary>
        /// Minutes are turned into seconds: a 5-minute setting gives 300.
        /// </summary>
        internal static float LoserCooldownSeconds { get { return CE_Duel_LoserCooldownMinutes.Value * 60f; } }
        internal static float GlobalDuelCooldownSeconds { get { return CE_Duel_GlobalCooldownMinutes.Value * 60f; } }
        /// <summary>
        /// Parsed again on each read, so every call returns a new list. Malformed or non-positive
        /// entries in the setting are dropped.
        /// </summary>
        internal static List<KeyValuePair<string, int>> DuelFee { get { return KingUpkeep.ParseCost(CE_Duel_Fee.Value); } }
        internal static float OutOfAreaSeconds { get { return CE_Duel_OutOfAreaSeconds.Value; } }
        internal static bool RevoltEnabled { get { return CE_Revolt_Enabled.Value; } }
        /// <summary>
        /// Returned exactly as configured, with no scaling or clamping here.
        /// </summary>
        internal static float VotePercent { get { return CE_Revolt_VotePercent.Value; } }
        internal static int MinPlayers { get { return CE_Revolt_MinPlayers.Value; } }
        internal static float RevoltSeconds { get { return CE_Revolt_DurationMinutes.Value * 60f; } }
        internal static float RevoltCooldownSeconds { get { return CE_Revolt_CooldownMinutes.Value * 60f; } }
    }
}
