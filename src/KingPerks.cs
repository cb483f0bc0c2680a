/*
 * Grants the local player king-related status effects and adds the king's title to displayed
 * names. Register adds two status-effect assets to ObjectDB; the assets are created once and
 * cached. RefreshMajesty adds or removes the majesty effect on the local player. Tick first
 * re-derives the king's character id from ZNet's player list, then toggles the aura based on
 * distance to the king, and keeps the vanilla rested effect full while the king sits on a throne
 * seat. The cached king character is shared with IsKingCharacter, which both Harmony postfixes use
 * to wrap names in the title.
 */
#nullable enable
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    /// King-only benefits: the majesty buff for the king, the aura for the
    /// king's guild members near the king, the visible title, and the rested
    /// bonus for sitting on the throne.
    /// </summary>
    internal static class KingPerks
    {
        internal const string MajestyName = "SE_RoK_RoyalMajesty";
        internal const string AuraName = "SE_RoK_RoyalAura";

        /// <summary>
        /// SEMan looks effects up by these hashes, so they must come from the same strings that
        /// CreateMajesty and CreateAura assign as asset names.
        /// </summary>
        internal static readonly int MajestyHash = MajestyName.GetStableHashCode();
        internal static readonly int AuraHash = AuraName.GetStableHashCode();

        internal static ConfigEntry<bool> CE_Majesty = null!;
        internal static ConfigEntry<float> CE_MajestyHealthRegen = null!;
        internal static ConfigEntry<float> CE_MajestyStaminaRegen = null!;
        internal static ConfigEntry<bool> CE_ThroneRested = null!;
        internal static ConfigEntry<float> CE_ThroneRestedMinutes = null!;
        internal static ConfigEntry<bool> CE_Title = null!;
        internal static ConfigEntry<bool> CE_Aura = null!;
        internal static ConfigEntry<float> CE_AuraRadius = null!;
        internal static ConfigEntry<float> CE_AuraHealthRegen = null!;
        internal static ConfigEntry<float> CE_AuraStaminaRegen = null!;

        private static SE_RoyalMajesty? _majesty;
        private static SE_RoyalAura? _aura;

        // Cached from the server's player list.
        private static ZDOID _kingCharacter = ZDOID.None;

        /// <summary>
        /// Negative settings are clamped to zero (for example -2 gives 0), with no upper bound.
        /// </summary>
        internal static float MajestyHealthRegen => Mathf.Max(0f, CE_MajestyHealthRegen.Value);
        internal static float MajestyStaminaRegen => Mathf.Max(0f, CE_MajestyStaminaRegen.Value);
        internal static float AuraRadius => Mathf.Max(0f, CE_AuraRadius.Value);
        internal static float AuraHealthRegen => Mathf.Max(0f, CE_AuraHealthRegen.Value);
        internal static float AuraStaminaRegen => Mathf.Max(0f, CE_AuraStaminaRegen.Value);

        /// <summary>
        /// Only the cached king character is cleared; the next Tick rebuilds it from the player
        /// list.
        /// </summary>
        internal static void Reset()
        {
            _kingCharacter = ZDOID.None;
        }

        /// <summary>
        /// Adds the duel check that RefreshMajesty leaves out, so this can read false while the
        /// effect is still on the player.
        /// </summary>
        internal static bool MajestyActive =>
            CE_Majesty.Value && Player.m_localPlayer != null && KingClient.IsLocalKing &&
            !RealmClient.LocalInDuel;

        /// <summary>
        /// The instance is cached and reused, so Register's Contains check sees the same object on
        /// later calls and does not add it twice. An m_ttl of 0 gives the effect no timed expiry.
        /// </summary>
        private static SE_RoyalMajesty CreateMajesty()
        {
            if (_majesty != null) return _majesty;
            _majesty = ScriptableObject.CreateInstance<SE_RoyalMajesty>();
            _majesty.name = MajestyName;
            _majesty.m_name = "$rok_se_majesty";
            _majesty.m_tooltip = "$rok_se_majesty_tooltip";
            _majesty.m_icon = CastleLocation.GetSprite("ico_reign_of_kings_buff");
            _majesty.m_ttl = 0f;
            return _majesty;
        }

        private static SE_RoyalAura CreateAura()
        {
            if (_aura != null) return _aura;
            _aura = ScriptableObject.CreateInstance<SE_RoyalAura>();
            _aura.name = AuraName;
            _aura.m_name = "$rok_se_aura";
            _aura.m_tooltip = "$rok_se_aura_tooltip";
            _aura.m_icon = CastleLocation.GetSprite("ico_reign_of_kings_buff_guild");
            _aura.m_ttl = 0f;
            return _aura;
        }

        /// <summary>
        /// Each effect is added only when missing. UpdateRegisters runs only if something was
        /// added, so ObjectDB's hash lookup learns the new effects without redundant rebuilds.
        /// </summary>
        internal static void Register(ObjectDB db)
        {
            bool changed = false;

            StatusEffect majesty = CreateMajesty();
            if (!db.m_StatusEffects.Contains(majesty))
            {
                db.m_StatusEffects.Add(majesty);
                changed = true;
            }

            StatusEffect aura = CreateAura();
            if (!db.m_StatusEffects.Contains(aura))
            {
                db.m_StatusEffects.Add(aura);
                changed = true;
            }

            if (changed) db.UpdateRegisters();
        }

        private static void UpdateAura(Player player)
        {
            SEMan seMan = player.GetSEMan();
            // KingNearby skips the local character, so a king never receives the aura from
            // themself.
            bool shouldHave = CE_Aura.Value && RoKGuilds.LocalInKingGuild && KingNearby(player);
            bool has = seMan.HaveStatusEffect(AuraHash);

            // The effect is changed only on a mismatch, so repeated ticks do not re-add it or
            // reset it.
            if (shouldHave && !has) seMan.AddStatusEffect(AuraHash);
            else if (!shouldHave && has) seMan.RemoveStatusEffect(AuraHash, true);
        }

        /// <summary>
        /// Finds the first player object whose ZDOID matches the cached king and compares
        /// distances. For example, with a radius of 30 and a distance of 29.5 it returns true. If
        /// the king is not among GetAllPlayers, or no king is cached, the result is false.
        /// </summary>
        private static bool KingNearby(Player player)
        {
            if (_kingCharacter.IsNone()) return false;
            float radius = AuraRadius;

            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other == player ||
                    other.GetZDOID() != _kingCharacter) continue;

                return Vector3.Distance(other.transform.position,
                                         player.transform.position) <= radius;
            }
            return false;
        }

        internal static void RefreshMajesty()
        {
            Player? player = Player.m_localPlayer;
            if (player == null) return;

            SEMan seMan = player.GetSEMan();
            // Depends only on the option and local kingship; the presence of a player object is
            // checked just above.
            bool shouldHave = CE_Majesty.Value && KingClient.IsLocalKing;
            bool has = seMan.HaveStatusEffect(MajestyHash);

            if (shouldHave && !has) seMan.AddStatusEffect(MajestyHash);
            else if (!shouldHave && has) seMan.RemoveStatusEffect(MajestyHash, true);
        }

        internal static void Tick()
        {
            // The king's character is refreshed before UpdateAura, so the aura uses this tick's
            // lookup.
            UpdateKingCharacter();

            Player? player = Player.m_localPlayer;
            if (player == null) return;

            UpdateAura(player);

            if (!CE_ThroneRested.Value || !KingClient.IsLocalKing) return;
            if (!player.m_attached || !KingThrone.IsThroneSeat(player.m_attachPoint)) return;

            // Restart vanilla rested on the throne so the king always
            // gets the bonus while sitting in the castle.
            SEMan seMan = player.GetSEMan();
            StatusEffect? rested = seMan.GetStatusEffect(SEMan.s_statusEffectRested)
                ?? seMan.AddStatusEffect(SEMan.s_statusEffectRested, resetTime: true);
            if (rested == null) return;

            // The duration is in minutes with a one-minute floor: 0.5 gives 60 s and 20 gives 1200
            // s. Zeroing m_time restarts the clock, so each tick leaves the effect at its full
            // duration.
            rested.m_ttl = Mathf.Max(1f, CE_ThroneRestedMinutes.Value) * 60f;
            rested.m_time = 0f;
        }

        // ---------- who is the king's character ---------------

        private static void UpdateKingCharacter()
        {
            // Cleared first, so the result stays None when there is no king, ZNet is missing, or
            // the king is not in the list.
            _kingCharacter = ZDOID.None;
            if (!KingClient.HasKing || ZNet.instance == null) return;

            foreach (ZNet.PlayerInfo player in ZNet.instance.m_players)
            {
                // The first entry whose user id string equals KingClient.KingId wins.
                if (player.m_userInfo.m_id.ToString() != KingClient.KingId) continue;
                _kingCharacter = player.m_characterID;
                return;
            }
        }

        /// <summary>
        /// A disabled title option makes this false, which suppresses both title postfixes.
        /// </summary>
        internal static bool IsKingCharacter(ZDOID character) =>
            CE_Title.Value && !_kingCharacter.IsNone() && character == _kingCharacter;

        internal static string Title(string name) =>
            RoKMessages.Localize("$rok_title_king", name);
    }

    /// <summary>Shows the king's title in the king's hover name.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    internal static class Player_GetHoverName_Title
    {
        private static void Postfix(Player __instance, ref string __result)
        {
            if (KingPerks.IsKingCharacter(__instance.GetZDOID()))
                __result = KingPerks.Title(__result);
        }
    }

    /// <summary>Shows the king's title in the list of other public players.</summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.GetOtherPublicPlayers))]
    internal static class ZNet_GetOtherPublicPlayers_Title
    {
        /// <summary>
        /// PlayerInfo is a struct, so the renamed copy must be written back into the list for the
        /// change to stick.
        /// </summary>
        private static void Postfix(List<ZNet.PlayerInfo> playerList)
        {
            for (int i = 0; i < playerList.Count; i++)
            {
                ZNet.PlayerInfo player = playerList[i];
                if (!KingPerks.IsKingCharacter(player.m_characterID)) continue;
                player.m_name = KingPerks.Title(player.m_name);
                playerList[i] = player;
            }
        }
    }
}
