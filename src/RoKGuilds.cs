/*
 * Connects the Guilds mod to the king's reign: guild perks for the king's guild, plus guild
 * achievements. Whether the mod is present is found out once and cached, and each API call runs
 * inside a try/catch so any failure falls back to "no guild". On the server, ServerTick works out
 * the king's guild and broadcasts it when it changes. It also banks reign seconds and tax for that
 * guild and turns them into achievement progress at every flush. On the client, ClientTick caches
 * the local player's guild and officer status, and the Local* properties combine that with the
 * king state from KingClient.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReignOfKings
{
    // Opt-in bridge to the Guilds mod. Every call is wrapped:
    // the guilds mod not being installed is treated the same as it being disabled.
    internal static class RoKGuilds
    {
        internal const string AchCrowned = "RoK Crowned";
        internal const string AchReign = "RoK Reign";
        internal const string AchUsurpers = "RoK Usurpers";
        internal const string AchDefenders = "RoK Defenders";
        internal const string AchTax = "RoK Royal Coffers";

        /// <summary>
        /// 900 seconds, i.e. fifteen minutes between timed flushes.
        /// </summary>
        private const float FlushSeconds = 900f;
        /// <summary>
        /// Guild ranks are compared as numbers, and any rank at or below this value counts as an
        /// officer.
        /// </summary>
        private const int OfficerRank = 2;

        internal static ConfigEntry<bool> CE_Enabled = null;
        internal static ConfigEntry<float> CE_TaxPercent = null;
        internal static ConfigEntry<bool> CE_RevoltExclude = null;
        internal static ConfigEntry<bool> CE_BlockChallenges = null;
        internal static ConfigEntry<bool> CE_OfficerDeposit = null;
        internal static ConfigEntry<bool> CE_OfficerWithdraw = null;
        internal static ConfigEntry<bool> CE_Achievements = null;

        /// <summary>
        /// Null means the check has not run yet. Once set, the result holds for the rest of the
        /// process.
        /// </summary>
        private static bool? _available;
        private static bool _achievementsRegistered;

        /// <summary>
        /// The server's view of the king's guild; 0 means none.
        /// </summary>
        private static int _serverGuildId;
        private static string _serverGuildName = "";

        /// <summary>
        /// The client's view of its own player, filled by ClientTick.
        /// </summary>
        private static int _localGuildId;
        private static bool _localOfficer;

        // Reign time and tax are banked here and flushed every quarter-hour or when the guild changes.
        private static int _pendingGuild;
        /// <summary>
        /// The guild that the banked reign time and tax belong to may lag one ServerTick behind
        /// _serverGuildId; that lag is what lets a guild change flush the old guild's totals first.
        /// </summary>
        private static float _pendingReignSeconds;
        private static long _pendingTax;
        private static float _lastFlush;

        internal static bool Available {
            get {
                // False is stored before the probe, so a throw inside ApiLoaded still leaves a
                // definite cached answer.
                if (_available == null) {
                    _available = false;
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.guilds")) {
                        try { _available = ApiLoaded(); }
                        catch { _available = false; }   // assembly version mismatch
                    }
                }
                return _available.Value;
            }
        }

        internal static bool Enabled => Available && CE_Enabled.Value;
        /// <summary>
        /// The percent is clamped to 0–100 and then turned into a fraction: 12.5 gives 0.125, 150
        /// gives 1, and -5 gives 0.
        /// </summary>
        internal static float TaxFactor => Mathf.Clamp(CE_TaxPercent.Value, 0f, 100f) / 100f;

        internal static int ServerGuildId => _serverGuildId;
        internal static string ServerGuildName => _serverGuildName;

        internal static void Reset()
        {
            _serverGuildId = 0;
            _serverGuildName = "";
            _localGuildId = 0;
            _localOfficer = false;
            _pendingGuild = 0;
            _pendingReignSeconds = 0f;
            _pendingTax = 0L;
            // Starting the timer at the current time means the first timed flush happens a full
            // FlushSeconds after a reset.
            _lastFlush = Time.time;
        }

        internal static int GuildOf(string id, string name, out string guildName, out bool officer)
        {
            guildName = "";
            officer = false;
            // An empty id returns guild 0 at once without calling the API.
            if (!Enabled || id.Length == 0) return 0;
            try { return GuildOfApi(id, name, out guildName, out officer); }
            catch { return 0; }   // assembly version mismatch
        }

        internal static int GuildOf(string id, string name) { return GuildOf(id, name, out _, out _); }

        internal static Sprite Icon(int guildId)
        {
            if (!Enabled || guildId == 0) return null;
            try { return IconApi(guildId); }
            catch { return null; }   // assembly version mismatch
        }

        /// <summary>
        /// Returns true when either the guild id or the guild name changed, so a renamed guild is
        /// broadcast as well. With no king the guild becomes 0.
        /// </summary>
        internal static bool UpdateKingGuild()
        {
            int guild = 0;
            string guildName = "";
            if (KingData.HasKing) guild = GuildOf(KingData.Current.KingId, KingData.Current.KingName, out guildName, out _);
            bool changed = guild != _serverGuildId || guildName != _serverGuildName;
            _serverGuildId = guild;
            _serverGuildName = guildName;
            return changed;
        }

        /// <summary>
        /// The king is excluded, so the king never counts as a member of the king's guild for these
        /// perks.
        /// </summary>
        internal static bool InKingGuild(string id, string name)
            => _serverGuildId != 0 && id != KingData.Current.KingId && GuildOf(id, name) == _serverGuildId;

        internal static bool ChallengeBlocked(KingRequester q) => CE_BlockChallenges.Value && InKingGuild(q.Id, q.Name);
        internal static bool RevoltExcluded(string id, string name) => CE_RevoltExclude.Value && InKingGuild(id, name);

        internal static bool OfficerMay(KingRequester q, TreasuryOp op)
        {
            // Opening the treasury is allowed when officers may either deposit or withdraw; any
            // other operation is refused.
            bool may = op switch {
                TreasuryOp.Open => CE_OfficerDeposit.Value || CE_OfficerWithdraw.Value,
                TreasuryOp.Deposit => CE_OfficerDeposit.Value,
                TreasuryOp.Withdraw => CE_OfficerWithdraw.Value,
                _ => false
            };
            // Returns false for the king and whenever the king has no guild, before any API lookup
            // is made.
            if (!(may && _serverGuildId != 0) || q.Id == KingData.Current.KingId) return false;
            return GuildOf(q.Id, q.Name, out _, out bool officer) == _serverGuildId && officer;
        }

        // Local client UI state.
        internal static bool LocalInKingGuild => KingClient.HasKing && KingClient.KingGuildId != 0
            && !KingClient.IsLocalKing && _localGuildId == KingClient.KingGuildId;
        internal static bool LocalRevoltExcluded => LocalInKingGuild && CE_RevoltExclude.Value;
        internal static bool LocalChallengeBlocked => LocalInKingGuild && CE_BlockChallenges.Value;
        internal static bool LocalCanDeposit => LocalInKingGuild && _localOfficer && CE_OfficerDeposit.Value;
        internal static bool LocalCanWithdraw => LocalInKingGuild && _localOfficer && CE_OfficerWithdraw.Value;

        /// <summary>
        /// Polls the local player's guild on every call. TaxStatus is refreshed only when the guild
        /// or the officer flag actually changes, and guild 0 is used while the feature is off or no
        /// player exists.
        /// </summary>
        internal static void ClientTick()
        {
            int guild = 0;
            bool officer = false;
            var player = Player.m_localPlayer;
            if (Enabled && player != null && Game.instance != null)
                guild = GuildOf(KingClient.LocalUserId, player.GetPlayerName(), out _, out officer);
            if (guild == _localGuildId && officer == _localOfficer) return;
            _localGuildId = guild;
            _localOfficer = officer;
            TaxStatus.Refresh();
        }

        /// <summary>
        /// The order matters: the guild is updated first, then banked totals are flushed under the
        /// old guild, and only after that is the pending guild moved to the new one. For example,
        /// if guild 7 reigns for 600 s and the king's guild then becomes 9, guild 7 gets 600/3600 ≈
        /// 0.167 hours before banking switches to 9.
        /// </summary>
        internal static void ServerTick()
        {
            if (!RoKNet.IsServer || !KingData.Loaded) return;
            if (UpdateKingGuild()) KingNetwork.BroadcastState();
            if (_pendingGuild != _serverGuildId) Flush();
            _pendingGuild = _serverGuildId;
            // Reign time builds up only while the king belongs to a guild, one server tick length
            // per call.
            if (_serverGuildId != 0) _pendingReignSeconds += KingServer.TickSeconds;
            if (Time.time - _lastFlush >= FlushSeconds) Flush();
        }

        /// <summary>
        /// Tax is banked only when the pending guild and the current guild agree, so it is always
        /// credited to the same guild as the pending reign time.
        /// </summary>
        internal static void AddTax(long amount) { if (_serverGuildId != 0 && _pendingGuild == _serverGuildId) _pendingTax += amount; }

        /// <summary>
        /// The counters are always cleared, even when the guild is 0, so time and tax gathered
        /// without a guild are thrown away. For example, 5400 banked seconds report 1.5 hours, and
        /// tax is passed on as a float amount.
        /// </summary>
        internal static void Flush()
        {
            _lastFlush = Time.time;
            int guild = _pendingGuild;
            float hours = _pendingReignSeconds / 3600f;
            long tax = _pendingTax;
            _pendingReignSeconds = 0f;
            _pendingTax = 0L;
            if (guild == 0) return;
            if (hours > 0f) Progress(guild, AchReign, hours);
            if (tax > 0) Progress(guild, AchTax, tax);
        }

        // Server-only.
        internal static void Progress(int guildId, string achievement, float amount = 1f)
        {
            // Zero or negative amounts are ignored, and nothing is sent from a client.
            if (!Enabled || !CE_Achievements.Value || guildId == 0 || amount <= 0f) return;
            if (!RoKNet.IsServer) return;
            try { ProgressApi(guildId, achievement, amount); }
            catch (Exception e) { ReignOfKingsPlugin.Log.LogWarning("[Guilds] Achievement " + achievement + " failed: " + e.Message); }
        }

        /// <summary>
        /// Resolves the player's guild first; a player with no guild gives 0, which Progress
        /// ignores.
        /// </summary>
        internal static void Progress(string playerId, string playerName, string achievement)
        {
            Progress(GuildOf(playerId, playerName), achievement);
        }

        internal static void RegisterAchievements()
        {
            // The flag is set before the attempt, so a registration that fails is not tried again.
            if (_achievementsRegistered || !Available) return;
            _achievementsRegistered = true;
            try { RegisterAchievementsApi(); }
            catch (Exception e) { ReignOfKingsPlugin.Log.LogWarning("[Guilds] Could not register achievements: " + e.Message); }
        }

        // Every Guilds API type is confined to these non-inlined methods, so the guilds assembly
        // is only loaded when the mod is present.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ApiLoaded() => Guilds.API.IsLoaded();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GuildOfApi(string id, string name, out string guildName, out bool officer)
        {
            guildName = "";
            officer = false;
            // A null name is replaced with an empty string before the API call.
            var player = new Guilds.PlayerReference { id = id, name = name ?? "" };
            var guild = Guilds.API.GetPlayerGuild(player);
            if (guild == null) return 0;
            guildName = guild.Name;
            // A player counts as an officer only when found among the guild's members with a rank
            // of OfficerRank or lower.
            officer = guild.Members.TryGetValue(player, out var member) && (int)member.rank <= OfficerRank;
            return guild.General.id;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Sprite IconApi(int guildId)
        {
            var guild = Guilds.API.GetGuild(guildId);
            return guild != null ? Guilds.API.GetGuildIcon(guild) : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ProgressApi(int guildId, string achievement, float amount)
        {
            var guild = Guilds.API.GetGuild(guildId);
            if (guild != null) Guilds.API.IncreaseAchievementProgress(guild, achievement, amount);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterAchievementsApi()
        {
            // Each threshold list is paired with a level list of the same length (three). Reign
            // thresholds are in hours, matching what Flush reports, and tax thresholds are in coin
            // amounts.
            Register(AchCrowned, "$rok_ach_crowned", "$rok_ach_crowned_desc", "HaldorFound.png",
                new List<float> { 1, 5, 25 }, new List<int> { 1, 1, 2 });
            Register(AchReign, "$rok_ach_reign", "$rok_ach_reign_desc", "TakeOnSim.png",
                new List<float> { 5, 25, 100 }, new List<int> { 1, 2, 3 });
            Register(AchUsurpers, "$rok_ach_usurpers", "$rok_ach_usurpers_desc", "TakeOn.png",
                new List<float> { 1, 5, 15 }, new List<int> { 1, 1, 2 });
            Register(AchDefenders, "$rok_ach_defenders", "$rok_ach_defenders_desc", "TakeOn.png",
                new List<float> { 1, 5, 15 }, new List<int> { 1, 1, 2 });
            Register(AchTax, "$rok_ach_tax", "$rok_ach_tax_desc", "SpendCoinsTrader.png",
                new List<float> { 1000, 10000, 100000 }, new List<int> { 1, 2, 3 });
        }

        /// <summary>
        /// Names and descriptions are localized once, at the moment of registration.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Register(string key, string name, string description, string icon,
            List<float> progress, List<int> level)
            => Guilds.API.RegisterAchievement(key, new Guilds.AchievementConfig {
                name = RoKMessages.Localize(name), description = RoKMessages.Localize(description),
                icon = icon, progress = progress, level = level,
            });
    }
}
